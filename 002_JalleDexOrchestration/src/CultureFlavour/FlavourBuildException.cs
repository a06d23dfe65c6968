namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// A build failure whose text is shown to the player.
/// </summary>
/// <remarks>Kept structured rather than pre-rendered so each surface chooses its own language; the
/// message itself stays the English text.</remarks>
public sealed class FlavourBuildException : Exception
{
    readonly FormattableString template;

    /// <summary>
    /// The base message is the English text rendered once, and LocalizedMessage renders the kept
    /// template again.
    /// </summary>
    FlavourBuildException(FormattableString message) : base(message.ToString()) => template = message;

    /// <summary>
    /// The only way to build one, so every message keeps its format and arguments apart.
    /// </summary>
    public static FlavourBuildException From(FormattableString message) => new(message);

    /// <summary>This problem in the given language, from the Setup text.</summary>
    public string LocalizedMessage(string? language) => JalleDex.Core.Localization.DomainText.For("Setup", language).Interpolated(template);

    /// <summary>The text to show for any exception: this type's in the given language, any other's
    /// own message.</summary>
    public static string Said(Exception failure, string? language) =>
        failure is FlavourBuildException flavour ? flavour.LocalizedMessage(language) : failure.Message;
}
