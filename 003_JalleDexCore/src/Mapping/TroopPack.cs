using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Mapping;

/// <summary>
/// One loaded troop pack: its cultures, the equipment era it is for, whether its remaps hold only until a later
/// era's pack states the culture again, the module it came from, and the troops it must not field.
/// </summary>
public sealed record TroopPack(
    string Name,
    IReadOnlyDictionary<string, TroopPackCulture> Cultures,
    EquipmentEra From,
    bool DatesRemaps = false,
    string? Module = null,
    IReadOnlyCollection<string>? SittingOut = null)
{
    public IReadOnlyCollection<string> SittingOut { get; init; } = SittingOut ?? Array.Empty<string>();

    public TroopPack WithSittingOut(IReadOnlyCollection<string> sittingOut) => this with { SittingOut = sittingOut ?? Array.Empty<string>() };

    /// <summary>Whether this pack, of a later era than <paramref name="earlier"/>, states the culture without a remap.</summary>
    public bool EndsRemap(string cultureId, TroopPack earlier) =>
        earlier.DatesRemaps && EquipmentEras.FromYear(From) > EquipmentEras.FromYear(earlier.From)
        && Cultures.TryGetValue(cultureId, out var culture) && culture.RemapTo is null;
}

/// <summary>One culture of a pack: CK3 troop key to Bannerlord troop, champion and guard ladders, banner overrides.</summary>
public sealed class TroopPackCulture
{
    public TroopPackCulture(
        string id,
        IReadOnlyDictionary<string, string> troops,
        IReadOnlyList<HeroTier> champions,
        IReadOnlyDictionary<string, string> bannerOverrides,
        IReadOnlyList<KingsGuardTier>? kingsGuard = null,
        IReadOnlyList<string>? statedKeys = null,
        string? remapTo = null)
    {
        Id = id;
        Troops = troops;
        Champions = champions ?? Array.Empty<HeroTier>();
        BannerOverrides = bannerOverrides ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        KingsGuard = kingsGuard ?? Array.Empty<KingsGuardTier>();
        StatedKeys = statedKeys ?? troops.Keys.ToList();
        RemapTo = string.IsNullOrWhiteSpace(remapTo) ? null : remapTo!.Trim();
    }

    public string Id { get; }
    public IReadOnlyDictionary<string, string> Troops { get; }
    public IReadOnlyList<HeroTier> Champions { get; }
    public IReadOnlyDictionary<string, string> BannerOverrides { get; }
    public IReadOnlyList<KingsGuardTier> KingsGuard { get; }
    public IReadOnlyList<string> StatedKeys { get; }
    public string? RemapTo { get; }

    /// <summary>Whether the culture names a troop for every CK3 base type that has a pack key.</summary>
    public bool AnswersEveryBaseType =>
        ((Ck3UnitBaseType[])Enum.GetValues(typeof(Ck3UnitBaseType)))
        .Select(Ck3UnitBaseTypes.PackKeysFor).Where(keys => keys.Count > 0)
        .All(keys => keys.Any(key => Troop(key) is not null));

    /// <summary>The troop for a CK3 key, or null.</summary>
    public string? Troop(string key) => key is not null && Troops.TryGetValue(key, out var troop) ? troop : null;
}
