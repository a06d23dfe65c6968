using JalleDex.Core.Mapping;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// A troop's fighting level (TroopLevel, stuck at 30 since the trait's 2.0 re-clock): the level the Contract's request
/// card or the author declares - the player's, and a tournament's authored levels - counts up by its
/// era's share, so an army need not equal its declared level and can climb to Elite troops' (Chapter
/// 6.4). The bonus is game data at the battle: applied at the equip alongside the HourOfDay and
/// HarshTimeOfDay settings of the battle's scene, which are battle settings rather than declared
/// terms (Chapter 6.2, FF#19). Core keeps the arithmetic, <c>TroopLevelSource.ByEra</c>'s table, so
/// a shell - and the headless tests - agree with the battle.
/// </summary>
public static class TroopLevel
{
    /// <summary>What each era step adds to a declared level.</summary>
    public const int PerEra = 5;

    /// <summary>The highest level the game generates troops at (Bannerlord's own ceiling).</summary>
    public const int Ceiling = 35;

    /// <summary>
    /// The era's share, by the era's opening year: the fight is a level contest with eleven contests
    /// between a player tier and the next tier up, so without the era share a low-tier start always
    /// drew the rebellion (Epic run, 1178). Over-dressed troops are reduced (EraDressed), which this
    /// meets halfway at.
    /// </summary>
    public static int BonusFor(EquipmentEra era) => BonusForYear(EquipmentEras.FromYear(era));

    /// <summary>The bonus for the year the bout is played at: none before 900, one share from 900, two from 1050, three from 1178.</summary>
    public static int BonusForYear(int year) => year < 1178
        ? year < 1050
            ? year < 900 ? 0 : PerEra
            : 2 * PerEra
        : 3 * PerEra;

    /// <summary>The level an army of a declared level fights at, under a per-soldier bonus, capped at the generator's ceiling.</summary>
    public static int? For(int declared, int? bonus) => bonus is { } given
        ? Math.Min(Ceiling, Math.Max(0, declared) + Math.Max(0, given))
        : null;

    /// <summary>The per-soldier bonus the player's declared troop level adds under <c>source</c> - zero for a number = a level, null where the source is unsettled (ByEra awaiting Phase 6, FF#20).</summary>
    public static int? BonusFor(TroopLevelSource source, EquipmentEra era) => source switch
    {
        TroopLevelSource.AsDeclared => 0,
        TroopLevelSource.ByEra => BonusFor(era),
        _ => null,
    };

    /// <summary>A tournament opponent's bonus under <c>source</c> at the year the bout is played - ByEra is that year's era share, AsDeclared none, and null where the source is unsettled.</summary>
    public static int? BonusForYear(TroopLevelSource source, int year) => source switch
    {
        TroopLevelSource.ByEra => BonusForYear(year),
        TroopLevelSource.AsDeclared => 0,
        _ => null,
    };

    /// <summary>0 up to level 5, then +1 per five levels, capped at tier 7 - the author's a-priori tiers (DOC section 9.14).</summary>
    public static int TierOf(int level) => Math.Min(Ceiling / PerEra,
        Math.Max(0, (int)Math.Ceiling((double)(level - PerEra) / PerEra)));
}
