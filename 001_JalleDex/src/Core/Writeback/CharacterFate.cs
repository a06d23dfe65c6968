/*
 * Holds one character's battle result and the campaign outcome chosen for them, and turns those
 * fields into readable text. Observed describes what the battle reported, Planned describes the
 * field-decided or rolled outcome, and Line joins the two with an arrow, using Name. Detail and
 * WoundKind summarise the maim and wound rank for those strings.
 */
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Writeback;

public sealed record CharacterFate(
    SideRole Side,
    string Id,
    string Name,
    int Prowess,
    bool IsPlayer,
    HeroState BattleState,
    CharacterOutcome Outcome,
    int? WoundRank,
    double DeathChance,
    bool? Landed = null,
    int? Handle = null,
    HeroRole Role = HeroRole.Unknown,
    int? Kills = null,
    RequestHeroSource? Source = null,
    string? DownedBy = null,
    int? DownedByHandle = null,
    string? Maim = null,
    string? LegacyWoundKind = null,
    bool DecidedInBannerlord = false,
    bool Decapitated = false,
    bool Captured = false,
    bool GotAway = false)
{
    /// <summary>
    /// Maim wins over WoundRank, and any non-null Maim counts here, even an empty one.
    /// LegacyWoundKind is used only when neither is set.
    /// </summary>
    public string? WoundKind => Maim is not null
        ? "maimed"
        : WoundRank.HasValue
            ? "wounded"
            : LegacyWoundKind;

    public int? KillerHandle => DownedByHandle;

    /// <summary>
    /// Only a non-empty Maim counts here: Maim "x" with WoundRank 2 gives "x and wounded_2",
    /// WoundRank 2 alone gives "wounded_2", and neither gives "nothing".
    /// </summary>
    public string Detail =>
        Maim is { Length: > 0 } maim && WoundRank.HasValue
            ? $"{maim} and wounded_{WoundRank.Value}"
            : Maim is { Length: > 0 }
                ? Maim
                : WoundRank.HasValue
                    ? $"wounded_{WoundRank.Value}"
                    : "nothing";

    public string Line => $"{Name} {Observed} → {Planned}";

    public string Observed
    {
        get
        {
            // The killer's name is added only when DownedBy is non-empty, and any other state
            // falls to the not-reported text.
            var f = BattleState switch
            {
                HeroState.Unharmed => "came through Bannerlord unharmed",
                HeroState.Wounded => DownedBy is { Length: > 0 } k
                    ? $"was knocked unconscious by {k} in Bannerlord" : "was knocked unconscious in Bannerlord",
                HeroState.Slain => DownedBy is { Length: > 0 } k
                    ? $"was killed by {k} in Bannerlord" : "was killed in Bannerlord",
                _ => "was not reported on by Bannerlord",
            };
            // Captured takes precedence over GotAway when both are true.
            return f + (Captured ? " and taken prisoner" : GotAway ? " and got away" : string.Empty);
        }
    }

    /// <summary>
    /// The arms are tried in order, so DecidedInBannerlord beats DeathChance &gt; 0, which beats
    /// the plain wound roll. P0 prints the fraction as a whole percent, e.g. 0.25 as 25%, in the
    /// current culture's format.
    /// </summary>
    public string Planned => Outcome switch
    {
        CharacterOutcome.Died => DecidedInBannerlord
            ? $"killed on the field, at {DeathChance:P0} risk of death"
            : $"{DeathChance:P0} death roll: died",
        CharacterOutcome.Wounded when DecidedInBannerlord =>
            $"went down at {DeathChance:P0} risk of death and carries {Detail}",
        CharacterOutcome.Wounded when DeathChance > 0 =>
            $"{DeathChance:P0} death roll: lived → wound roll: {WoundKind ?? "wounded"}",
        CharacterOutcome.Wounded =>
            "wound roll: " + (WoundKind ?? "wounded"),
        CharacterOutcome.Survived when DecidedInBannerlord =>
            $"went down at {DeathChance:P0} risk of death and got up unmarked",
        CharacterOutcome.Survived when DeathChance > 0 =>
            $"{DeathChance:P0} death roll: lived → wound roll: unmarked",
        CharacterOutcome.Survived => "wound roll: unmarked",
        _ => "no campaign casualty",
    };
}
