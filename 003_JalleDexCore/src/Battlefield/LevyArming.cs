using JalleDex.Core.Mapping;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Both tests reduce to whether ArmouredLevies yields any band other than None. Which band it is
/// gets dropped here.
/// </summary>
public static class LevyArming
{
    /// <summary>
    /// Carried forward, somewhere after the assessment is cut (ADR-0608).
    /// </summary>
    public const int ArmedFromYear = 1050;

    public static bool Armoured(LevyStrength strength, EquipmentEra era)
        => ArmouredLevies.BandFor(strength, era) != ArmouredLevyBand.None;

    /// <summary>
    /// This is the same test keyed by calendar year instead of equipment era, so ArmedFromYear and
    /// era boundaries are ArmouredLevies' concern, not this class's.
    /// </summary>
    public static bool ArmouredForYear(LevyStrength strength, int year)
        => ArmouredLevies.BandForYear(strength, year) != ArmouredLevyBand.None;

    /// <summary>
    /// The choice is only meaningful on a battle that carries the armour pack. On a vanilla build there is no
    /// rich armour for a levy to be issued, so the stored value is ignored and the body is mustered as
    /// declared: it is the same thing the player picks, stated plainly enough that no launch checks a
    /// verb-shaped variable.
    /// </summary>
    public static LevyStrength Resolve(LevyStrength strength, bool rbmLoaded)
        => strength == LevyStrength.WhenRbmIsOn ? (rbmLoaded ? LevyStrength.ByEra : LevyStrength.AsDeclared) : strength;
}
