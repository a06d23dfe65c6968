namespace JalleDex.Core.Writeback;

/// <summary>
/// Chances are fractions of one, so a WoundChance of 0.25 means one character in four.
/// </summary>
public sealed record WritebackOptions(
    /// <summary>Even with the player on the losing side, prefer not to kill the player.</summary>
    bool PlayerCanDie = false,
    /// <summary>Chance a character is wounded rather than unharmed when their side loses.</summary>
    double WoundChance = 0.25,
    /// <summary>Death chance for a prowess-0 character on the losing side.</summary>
    double DeathChanceAtNoProwess = 0.45,
    /// <summary>Death chance for a high-prowess character on the losing side.</summary>
    double DeathChanceAtHighProwess = 0.15,
    /// <summary>Prowess at which <see cref="DeathChanceAtHighProwess"/> applies.</summary>
    int HighProwess = 30,
    /// <summary>
    /// Commanders and knights of named regiments may be killed. When false, only
    /// anonymous troops and levies die.
    /// </summary>
    bool ChampionsCanDie = true)
{
    /// <summary>
    /// Shared instance holding every default; the record is immutable, so variants come from a with
    /// expression.
    /// </summary>
    public static readonly WritebackOptions Default = new();
}
