using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Mapping;

/// <summary>
/// Turns CK3 cultures and regiments into Bannerlord troops: the loaded troop packs answer first (the culture's own
/// pack, then its Bannerlord culture's), clans before cultures, and the built-in mapping last.
/// </summary>
public sealed class TroopResolver
{
    private readonly TroopPackSet _packs;
    private readonly IReadOnlyDictionary<string, string>? _iconByType;
    private readonly Func<string, string>? _heritageOf;
    private readonly Func<string, string?>? _regionOf;
    private readonly IReadOnlyDictionary<string, ClanTroops>? _clans;

    public TroopResolver(TroopMapping mapping, TroopPackSet? packs = null,
        IReadOnlyDictionary<string, string>? iconByType = null, Func<string, string>? heritageOf = null,
        Func<string, string?>? regionOf = null, IReadOnlyDictionary<string, ClanTroops>? clans = null,
        TraitSets? traitSets = null)
    {
        Mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
        _packs = packs ?? TroopPackSet.Empty;
        _iconByType = iconByType;
        _heritageOf = heritageOf;
        _regionOf = regionOf;
        _clans = clans;
        TraitSets = traitSets;
    }

    public TroopMapping Mapping { get; }

    public TraitSets? TraitSets { get; }

    /// <summary>The key a clan's troops are filed under.</summary>
    public static string ClanKey(string name) => (name ?? string.Empty).Trim().ToLowerInvariant();

    public SideCulture ResolveCulture(string? cultureKey, string? cultureName, string? heritageKey)
    {
        var mapped = Mapping.TryResolveCulture(cultureName, heritageKey, out var bannerlord, cultureKey);
        string? packId = null, fightsAs = null, remap = null;
        if (!string.IsNullOrWhiteSpace(cultureKey) && _packs.Culture(cultureKey!) is not null)
        {
            remap = _packs.RemapOf(cultureKey!);
            packId = remap ?? cultureKey;
        }
        else if (!string.IsNullOrWhiteSpace(heritageKey) && _heritageOf is not null)
        {
            // A culture no pack knows fights as a packed culture of its heritage.
            fightsAs = _packs.CultureIds.OrderBy(id => id, StringComparer.Ordinal)
                .FirstOrDefault(id => string.Equals(_heritageOf(id), heritageKey, StringComparison.OrdinalIgnoreCase));
            packId = fightsAs;
        }
        if (!mapped && packId is not null && _packs.Culture(packId) is not null
            && Mapping.TryResolveCulture(null, null, out var viaPack, packId))
            bannerlord = viaPack;
        var region = string.IsNullOrWhiteSpace(cultureKey) ? null : _regionOf?.Invoke(cultureKey!);
        return new SideCulture(packId, bannerlord, mapped || packId is not null, fightsAs, remap, region);
    }

    public string ResolveTroop(SideCulture culture, string key, Ck3UnitBaseType baseType) =>
        PackTroop(culture, key) ?? Fallback(culture, baseType);

    public (string TroopId, bool Elephant) ResolveRegiment(SideCulture culture, Ck3Regiment regiment, bool elephants, string? dynasty)
    {
        if (Clan(dynasty)?.Regiments is { } regiments
            && (regiments.TryGetValue(regiment.TypeKey ?? regiment.RawBaseType, out var clanTroop)
                || regiments.TryGetValue(regiment.RawBaseType, out clanTroop)))
            return (clanTroop, false);
        if (elephants && regiment.BaseType == Ck3UnitBaseType.ElephantCavalry)
            return (WarElephants.RiderKeys.Select(key => PackTroop(culture, key)).FirstOrDefault(t => t is not null)
                ?? Fallback(culture, Ck3UnitBaseType.HeavyCavalry), true);
        var keys = new List<string>();
        if (regiment.TypeKey is { Length: > 0 } typeKey)
        {
            keys.Add(typeKey);
            if (_iconByType is not null && _iconByType.TryGetValue(typeKey, out var icon)) keys.Add(icon);
        }
        keys.AddRange(Ck3UnitBaseTypes.PackKeysFor(regiment.BaseType));
        return (keys.Select(key => PackTroop(culture, key)).FirstOrDefault(t => t is not null)
            ?? Fallback(culture, regiment.BaseType), false);
    }

    /// <summary>The culture's levies, in the armoured band's kit where one is written or known.</summary>
    public string ResolveLevies(SideCulture culture, ArmouredLevyBand band)
    {
        var levies = PackTroop(culture, "levy") ?? PackTroop(culture, "levies") ?? Mapping.Troops(culture.Bannerlord).Levies;
        if (band == ArmouredLevyBand.None) return levies;
        return ArmouredLevies.RowIn(Chain(culture), band)?.Troop ?? ArmouredLevies.For(levies, band) ?? levies;
    }

    /// <summary>The champion for a prowess: the pack's ladder, else the mapping's, else the fallback troop.</summary>
    public string ResolveHero(SideCulture culture, int prowess)
    {
        foreach (var pack in Chain(culture))
            if (pack.Champions.Where(t => t.MinProwess <= prowess).OrderByDescending(t => t.MinProwess).FirstOrDefault() is { } tier)
                return tier.TroopId;
        var troops = Mapping.Troops(culture.Bannerlord);
        return troops.HeroLadder.FirstOrDefault(t => t.MinProwess <= prowess)?.TroopId ?? troops.Fallback;
    }

    /// <summary>A pack's king's guard for the level, or null when no pack has one.</summary>
    public string? PackKingsGuard(SideCulture culture, int level)
    {
        foreach (var pack in Chain(culture))
            if (pack.KingsGuard.Where(t => t.MinLevel <= level).OrderByDescending(t => t.MinLevel).FirstOrDefault() is { } tier)
                return tier.TroopId;
        return null;
    }

    /// <summary>The king's guard: a pack's, else the built-in mapping's heavy infantry.</summary>
    public string ResolveKingsGuard(SideCulture culture, int level) =>
        PackKingsGuard(culture, level) ?? Fallback(culture, Ck3UnitBaseType.HeavyInfantry);

    public string? ClanHero(string? clan, int prowess) => Step(Clan(clan)?.Champions, prowess);

    public string? ClanKingsGuard(string? dynasty, int level) => Step(Clan(dynasty)?.Guard, level);

    private ClanTroops? Clan(string? name) =>
        !string.IsNullOrWhiteSpace(name) && _clans is not null && _clans.TryGetValue(ClanKey(name!), out var clan) ? clan : null;

    private static string? Step(IReadOnlyDictionary<int, string>? steps, int value) =>
        steps?.Where(s => s.Key <= value).OrderByDescending(s => s.Key).Select(s => s.Value).FirstOrDefault();

    private IEnumerable<TroopPackCulture> Chain(SideCulture culture) =>
        new[] { culture.PackId, culture.Bannerlord }.Where(id => id is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(id => _packs.Culture(id!)).Where(c => c is not null)!;

    private string? PackTroop(SideCulture culture, string key)
    {
        foreach (var pack in Chain(culture))
        {
            if (culture.Region is { } region && pack.Troop(key + "@" + region) is { } regional) return regional;
            if (pack.Troop(key) is { } troop) return troop;
        }
        return null;
    }

    private string Fallback(SideCulture culture, Ck3UnitBaseType baseType)
    {
        var troops = Mapping.Troops(culture.Bannerlord);
        return troops.ByBaseType.TryGetValue(baseType, out var troop) ? troop : troops.Fallback;
    }
}
