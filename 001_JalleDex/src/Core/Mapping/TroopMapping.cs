using System.Text.Json;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Mapping;

/// <summary>
/// The built-in troop mapping: which Bannerlord culture a CK3 culture (by key, else by heritage) fights as, and
/// each Bannerlord culture's troops. Read from JSON (<c>cultureByKey</c>, <c>heritageByKey</c>, <c>cultures</c>).
/// </summary>
public sealed class TroopMapping
{
    public TroopMapping(string defaultCulture, IReadOnlyDictionary<string, string> cultureByKey,
        IReadOnlyDictionary<string, string> heritageByKey, IReadOnlyDictionary<string, CultureTroops> cultures)
    {
        DefaultCulture = defaultCulture;
        CultureByKey = cultureByKey;
        HeritageByKey = heritageByKey;
        Cultures = cultures;
    }

    public string DefaultCulture { get; }
    public IReadOnlyDictionary<string, string> CultureByKey { get; }
    public IReadOnlyDictionary<string, string> HeritageByKey { get; }
    public IReadOnlyDictionary<string, CultureTroops> Cultures { get; }

    /// <summary>The Bannerlord culture for a CK3 culture: by its key, then by its name, then by its heritage.</summary>
    public bool TryResolveCulture(string? cultureName, string? heritageKey, out string bannerlord, string? cultureKey = null)
    {
        foreach (var (table, key) in new[] { (CultureByKey, cultureKey), (CultureByKey, cultureName), (HeritageByKey, heritageKey) })
        {
            if (!string.IsNullOrWhiteSpace(key) && table.TryGetValue(key!, out var found) && Cultures.ContainsKey(found))
            {
                bannerlord = found;
                return true;
            }
        }
        bannerlord = DefaultCulture;
        return false;
    }

    /// <summary>A Bannerlord culture's troops, else the default culture's.</summary>
    public CultureTroops Troops(string? bannerlord) =>
        bannerlord is not null && Cultures.TryGetValue(bannerlord, out var troops) ? troops : Cultures[DefaultCulture];

    public static TroopMapping Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        Dictionary<string, string> Table(string name)
        {
            var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty(name, out var element))
                foreach (var pair in element.EnumerateObject()) table[pair.Name] = pair.Value.GetString()!;
            return table;
        }
        var cultures = new Dictionary<string, CultureTroops>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in root.GetProperty("cultures").EnumerateObject())
        {
            var c = culture.Value;
            var byBaseType = new Dictionary<Ck3UnitBaseType, string>();
            if (c.TryGetProperty("byBaseType", out var types))
                foreach (var pair in types.EnumerateObject())
                    byBaseType[(Ck3UnitBaseType)Enum.Parse(typeof(Ck3UnitBaseType), pair.Name, true)] = pair.Value.GetString()!;
            var ladder = new List<HeroTier>();
            if (c.TryGetProperty("heroLadder", out var tiers))
                foreach (var tier in tiers.EnumerateArray())
                    ladder.Add(new HeroTier(tier.GetProperty("minProwess").GetInt32(), tier.GetProperty("troopId").GetString()!));
            cultures[culture.Name] = new CultureTroops(c.GetProperty("levies").GetString()!, c.GetProperty("fallback").GetString()!, byBaseType, ladder);
        }
        var fallback = root.GetProperty("defaultCulture").GetString()!;
        if (!cultures.ContainsKey(fallback))
            throw new FormatException("the default culture '" + fallback + "' has no troops");
        return new TroopMapping(fallback, Table("cultureByKey"), Table("heritageByKey"), cultures);
    }
}
