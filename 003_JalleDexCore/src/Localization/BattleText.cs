namespace JalleDex.Core.Localization;

/// <summary>
/// Battle phrases, looked up in the <c>Battle</c> text domain.
/// </summary>
public static class BattleText
{
    /// <summary>Battle phrases in <paramref name="language"/>.</summary>
    public static DomainText For(string? language) => DomainText.For("Battle", language);
}
