using System;

namespace JalleDex.Core.Localization;

/// Host-authored text passed into a consumer's sentences, so it is rendered in the
/// consumer's language when the sentence is formatted.
public static class HostWords
{
    /// A word or phrase to join into a host sentence.
    public static TextArgument Part(string english) => new("HostMessages", english);

    /// A complete sentence, formatted in its English order.
    public static TextArgument Sentence(FormattableString english) => new("HostMessages", english);

    /// A complete host line, returned as it is.
    public static FormattableString Line(FormattableString english) => english;
}
