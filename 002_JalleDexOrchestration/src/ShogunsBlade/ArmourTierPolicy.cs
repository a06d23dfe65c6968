/*
 * Loads an armour-balance policy from a JSON resource embedded in the assembly, once, on first use
 * of the class. It answers two questions from that policy: which champion tier a prowess value
 * earns in an era, and how an item's per-region armour shrinks to a slot's tier cap. The static
 * fields initialise in declaration order, so the bytes are read before they are parsed, and the
 * parse finishes before tier_caps is taken out of it.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// The culture pack's armour-balance policy, exactly as the package carries it.
/// </summary>
internal static class ArmourTierPolicy
{
    private static readonly string[] Regions = ["head_armor", "body_armor", "arm_armor", "leg_armor"];
    private static readonly byte[] Source = ReadSource();
    private static readonly PyDict Policy = (PyDict)PyJson.Loads(Source);
    private static readonly PyDict TierCaps = (PyDict)Policy["tier_caps"];

    /// <summary>
    /// Returning a copy keeps callers from altering the shared array the policy was parsed from.
    /// </summary>
    public static byte[] SourceBytes => (byte[])Source.Clone();

    /// <summary>Fief troops and raider retinues share the equipment-roster tier.</summary>
    public static int TribalRegularTier
        => Convert.ToInt32(Policy["tribal_regular_tier"], System.Globalization.CultureInfo.InvariantCulture);

    public static bool IsArmourSlot(string slot)
        => TierCaps.Any(p => p.Key == slot);

    public static int ChampionTier(string era, long prowess)
    {
        if (((PyDict?)Policy["champion_tiers"])![era] is not PyDict bands || bands.Count == 0)
            throw new ShogunsBladeBuildException(era + " has no authored champion policy.");
        // Band keys are prowess floors stored as strings, and the highest floor at or below the
        // prowess wins; prowess is clamped to 0 first. With bands 0→1, 40→2 and 80→3, prowess 55
        // gives tier 2 and prowess -5 gives tier 1.
        return bands.Select(p => (Floor: long.Parse(p.Key, System.Globalization.CultureInfo.InvariantCulture),
            Tier: Convert.ToInt32(p.Value, System.Globalization.CultureInfo.InvariantCulture)))
            .Where(p => p.Floor <= Math.Max(0L, prowess))
            .OrderByDescending(p => p.Floor)
            .First().Tier;
    }

    /// <summary>Each region's tranche — its share of the item's own peak, scaled to the cap.</summary>
    public static IReadOnlyDictionary<string, int> TierArmour(EtElement element, string slot, int tier)
    {
        if (!IsArmourSlot(slot) || tier is < 1 or > 5)
            throw new ShogunsBladeBuildException($"Unknown armour slot/tier: {slot}, {tier}");
        EtElement armour = element.Find("./ItemComponent/Armor")
            ?? throw new ShogunsBladeBuildException(element.Get("id") + " is worn on " + slot + " but has no armour to tier.");
        Dictionary<string, int> regions = Regions.ToDictionary(r => r, r =>
            int.Parse(armour.Get(r) ?? "0", System.Globalization.CultureInfo.InvariantCulture), StringComparer.Ordinal);
        if (regions.Values.Any(v => v < 0))
            throw new ShogunsBladeBuildException(element.Get("id") + " has negative armour");
        int peak = regions.Values.Max();
        List<object?> caps = (List<object?>)TierCaps[slot]!;
        int ceiling = Math.Min(Convert.ToInt32(caps[tier - 1], System.Globalization.CultureInfo.InvariantCulture), peak);
        // Each nonzero region becomes value × ceiling / peak, rounded half up and kept at least 1.
        // For example, body 30, arm 10 and leg 5 against a cap of 20 give 20, 7 and 3. When the
        // cap is at or above the peak, every value stays unchanged.
        return regions.ToDictionary(p => p.Key,
            p => p.Value > 0 && peak > 0 ? Math.Max(1, (int)((p.Value * (long)ceiling + peak / 2) / peak)) : 0,
            StringComparer.Ordinal);
    }

    private static byte[] ReadSource()
    {
        using Stream? manifest = typeof(ArmourTierPolicy).Assembly
            .GetManifestResourceStream("JalleDex.ArmourBalance.json")
            ?? throw new InvalidOperationException("The culture-pack armour balance policy is missing.");
        using MemoryStream buffer = new();
        manifest.CopyTo(buffer);
        return buffer.ToArray();
    }
}
