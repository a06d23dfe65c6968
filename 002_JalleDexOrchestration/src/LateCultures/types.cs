using JalleDex.Core.Localization;

namespace JalleDex.Orchestration.LateCultures;

/// <summary>One source mod the fork is built from, with the release it was built against.</summary>
public sealed record LateCulturesSource(string Id, string Directory, string Version);

/// <summary>Whether the fork's pack is on the player's disk and intact.</summary>
/// <param name="Full">True once the full fork is built, not just the current pack.</param>
public sealed record LateCulturesStatus(
    bool Ready,
    string Message,
    string? ModuleDirectory,
    IReadOnlyList<LateCulturesSource> SourceModules,
    bool Full = false);

/// <summary>What the fork's pack - and the whole fork, if built - is taking on the player's disk.</summary>
public sealed record LateCulturesSpace(long Pack, long FullPack, long Sources);

/// <summary>Raised for every build problem, carrying its own sentence.</summary>
public sealed class LateCulturesBuildException : Exception
{
    /// <summary>
    /// Set only through From, so the message can be rendered again in another language; Message
    /// holds the current-culture ToString form.
    /// </summary>
    private readonly FormattableString? template;

    public LateCulturesBuildException(string message) : base(message)
    {
    }

    private LateCulturesBuildException(FormattableString message) : base(message.ToString())
    {
        template = message;
    }

    public static LateCulturesBuildException From(FormattableString message)
    {
        return new LateCulturesBuildException(message);
    }

    /// <summary>
    /// A templated message is re-interpolated for the language; a plain one is looked up as a
    /// literal.
    /// </summary>
    public string LocalizedMessage(string language)
    {
        if (template != null)
        {
            return DomainText.For("Setup", language).Interpolated(template);
        }
        return DomainText.For("Setup", language).Literal(Message);
    }
}
