namespace JalleDex.Core.Battlefield;

/// <summary>
/// The gear a culture fights its trait's contests in, from the trait's own availability clauses
/// (FocusStat.cs:ApplyEvents, Phase 6 step 6.4 - FOCAL_POINT_PLAN.md §6g): the culture's trained
/// sparring sword and its formal sparring shield. An unknown or missing culture gets the vlandia
/// pair.
/// </summary>
public static class TournamentKit
{
    /// <summary>
    /// This must stay a key of ByCulture, or the fallback in For throws KeyNotFoundException.
    /// </summary>
    public const string DefaultCulture = "vlandia";

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Sturgia" falls back to the vlandia pair, as null
    /// does.
    /// </summary>
    public static (string Weapon, string Shield) For(string? culture) =>
        culture is not null && ByCulture.TryGetValue(culture, out var kit) ? kit : ByCulture[DefaultCulture];

    public static IReadOnlyDictionary<string, (string Weapon, string Shield)> ByCulture { get; } = new Dictionary<string, (string Weapon, string Shield)>(StringComparer.Ordinal)
    {
        ["sturgia"] = ("sturgia_sword_1_t2_blunt", "northern_round_sparring_shield"),
        ["battania"] = ("battania_sword_1_t2_blunt", "battania_targe_b_sparring"),
        ["vlandia"] = ("vlandia_sword_1_t2_blunt", "western_kite_sparring_shield"),
        ["empire"] = ("empire_sword_1_t2_blunt", "western_kite_sparring_shield"),
        ["aserai"] = ("aserai_sword_1_t2_blunt", "bound_desert_round_sparring_shield"),
        ["khuzait"] = ("khuzait_sword_1_t2_blunt", "eastern_wicker_sparring_shield"),
    };
}
