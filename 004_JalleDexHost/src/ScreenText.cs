using JalleDex.Core.Localization;

namespace JalleDex.Host;

// The text on the host's screens, in the language the player chose.
//
// The host cannot borrow the detected game's language: most of its screens appear when no game is detected, so its
// language is a preference of its own.
internal static class ScreenText
{
    /// <summary>The language the screens render in. Set once at start-up, from the settings.</summary>
    internal static string Language { get; set; } = "english";

    /// <summary>The family the current language's own writing is drawn in.</summary>
    internal static string FontFamily => TitleFont.For(Language);

    /// <summary>
    /// This is looked up on every use, not cached here, so a change to Language applies from the
    /// next string.
    /// </summary>
    private static DomainText Text => DomainText.For("Screens", Language);

    /// <summary>The text to show, in the current language.</summary>
    internal static string L(string source) => Text.Literal(source);

    /// <summary>The text to show for an interpolated string, in the current language.</summary>
    internal static string F(FormattableString source) => Text.Interpolated(source);

    /// <summary>The same, and what it would have been in English.</summary>
    internal static string L(string source, out string english)
    {
        // The English copy is the untranslated source text itself.
        english = source;
        return L(source);
    }

    /// <summary>The same, and what it would have been in English.</summary>
    internal static string F(FormattableString source, out string english)
    {
        // The English copy is formatted with the current culture, not the invariant one, so its
        // numbers and dates read the way the player's culture writes them.
        english = source.ToString(System.Globalization.CultureInfo.CurrentCulture);
        return F(source);
    }

    // A piece of the host's own text handed to another text as an argument, so it is translated along with it.
    internal static object A(string source) => new TextArgument("Screens", source);
}
