using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Battlefield;

namespace JalleDex.Core.Mapping;

/// <summary>
/// Every loaded troop pack, merged in order: the input to <see cref="CultureMapper"/>. Packs merge by culture, later
/// overriding earlier troop by troop; champion tiers are carried whole when a later pack states any.
/// </summary>
public sealed class TroopPackSet
{
    private readonly IReadOnlyDictionary<string, TroopPackCulture> _cultures;

    private TroopPackSet(
        IReadOnlyList<TroopPack> packs,
        IReadOnlyDictionary<string, TroopPackCulture> cultures)
    {
        Packs = packs;
        _cultures = cultures;
    }

    /// <summary>The packs this set was merged from, in apply order. Empty when nothing loaded.</summary>
    public IReadOnlyList<TroopPack> Packs { get; }

    /// <summary>The packs whose equipment profile applies in <paramref name="era"/>, through <see cref="ForYear"/>.</summary>
    public TroopPackSet ForEra(EquipmentEra era) => ForYear(EquipmentEras.FromYear(era));

    /// <summary>
    /// The packs whose equipment profile applies in <paramref name="year"/> (never earlier than 867), oldest first,
    /// merged anew.
    /// </summary>
    public TroopPackSet ForYear(int year)
    {
        // Years before 867 count as 867. OrderBy is stable, so packs of the same era keep their
        // load order and later ones still win in the merge.
        var effectiveYear = Math.Max(867, year);
        return Merge(Packs
            .Where(p => EquipmentEras.FromYear(p.From) <= effectiveYear)
            .OrderBy(p => EquipmentEras.FromYear(p.From))
            .ToList());
    }

    /// <summary>True when nothing is loaded: every culture falls back.</summary>
    public bool IsEmpty => _cultures.Count == 0;

    /// <summary>The culture ids with a mapping.</summary>
    public IEnumerable<string> CultureIds => _cultures.Keys;

    /// <summary>One culture's mapping, or <c>null</c> when none of the loaded packs maps it.</summary>
    public TroopPackCulture? Culture(string id) =>
        id is not null && _cultures.TryGetValue(id, out var culture) ? culture : null;

    /// <summary>
    /// The culture at the end of <paramref name="id"/>'s remap chain; <c>null</c> when the culture is not remapped,
    /// the chain loops, or it leads back to <paramref name="id"/>.
    /// </summary>
    public string? RemapOf(string id)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? origin = null;
        var current = Culture(id)?.RemapTo;
        // A revisited culture fails seen.Add and leaves current non-null, so any loop returns
        // null. Example: A remaps to B, B to C, and C is not remapped, so the result is C.
        while (current is not null && seen.Add(current))
        {
            origin = current;
            current = Culture(current)?.RemapTo;
        }
        return current is null && !string.Equals(origin, id, StringComparison.OrdinalIgnoreCase) ? origin : null;
    }

    /// <summary>
    /// Merge packs in order: troops by later key, banners by later entry, champions whole-tier when later states any.
    /// </summary>
    public static TroopPackSet Merge(IReadOnlyList<TroopPack> packs)
    {
        if (packs is null) throw new ArgumentNullException(nameof(packs));

        // Every table ignores case, so culture ids and troop or banner keys that differ only in
        // case merge into one.
        var troops = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var banners = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var champions = new Dictionary<string, IReadOnlyList<HeroTier>>(StringComparer.OrdinalIgnoreCase);
        var guards = new Dictionary<string, IReadOnlyList<KingsGuardTier>>(StringComparer.OrdinalIgnoreCase);
        var stated = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var remaps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in packs)
        {
            foreach (var entry in pack.Cultures)
            {
                var id = entry.Key;
                var culture = entry.Value;
                // A remap that no pack ends re-points the culture and drops the troops, champions and guards
                // mapped for it so far.
                if (pack.DatesRemaps && culture.RemapTo is not null
                    && !packs.Any(later => later.EndsRemap(id, pack)))
                {
                    remaps[id] = culture.RemapTo;
                    troops.Remove(id);
                    champions.Remove(id);
                    guards.Remove(id);
                }
                // A remap above removed this culture's troop table, so this branch also starts its
                // banners and stated keys afresh. The remap entry itself is only ever overwritten,
                // never removed, for the rest of the merge.
                if (!troops.TryGetValue(id, out var byRow))
                {
                    byRow = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    troops[id] = byRow;
                    banners[id] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    stated[id] = new List<string>();
                }
                foreach (var key in culture.StatedKeys)
                {
                    if (!stated[id].Contains(key, StringComparer.OrdinalIgnoreCase)) stated[id].Add(key);
                }
                var gone = pack.SittingOut;
                foreach (var troop in culture.Troops)
                {
                    // Troops the pack sits out are not mapped.
                    if (gone.Contains(troop.Value)) continue;
                    // Armoured levy rows are skipped when a pack ends this culture's remap.
                    if (ArmouredLevies.IsRowKey(troop.Key)
                        && packs.Any(later => later.EndsRemap(id, pack))) continue;
                    byRow[troop.Key] = troop.Value;
                }
                foreach (var banner in culture.BannerOverrides) banners[id][banner.Key] = banner.Value;
                // Champion tiers carry whole; a tier whose troop sits out falls back to an earlier pack's tier.
                if (culture.Champions.Count > 0)
                {
                    // With nothing sitting out, the ladder is taken as stated without copying.
                    var stands = gone.Count == 0 ? culture.Champions
                        : FallBack(culture.Champions,
                            champions.TryGetValue(id, out var previous) ? previous : null, gone,
                            tier => tier.MinProwess, tier => tier.TroopId,
                            (tier, troop) => new HeroTier(tier.MinProwess, troop));
                    // If every tier sat out and none fell back, the earlier pack's ladder stays in
                    // place rather than being cleared.
                    if (stands.Count > 0) champions[id] = stands;
                }
                // Guard tiers fall back the same way.
                if (culture.KingsGuard.Count > 0)
                {
                    var stands = gone.Count == 0 ? culture.KingsGuard
                        : FallBack(culture.KingsGuard,
                            guards.TryGetValue(id, out var previous) ? previous : null, gone,
                            tier => tier.MinLevel, tier => tier.TroopId,
                            (tier, troop) => new KingsGuardTier(tier.MinLevel, troop));
                    if (stands.Count > 0) guards[id] = stands;
                }
            }
        }

        // Every culture id met in any pack gets a troop table, so it appears here even when no
        // troop of it survived.
        var merged = new Dictionary<string, TroopPackCulture>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in troops)
        {
            var id = entry.Key;
            merged[id] = new TroopPackCulture(
                id,
                entry.Value,
                champions.TryGetValue(id, out var allChampions) ? allChampions : new List<HeroTier>(),
                banners[id],
                guards.TryGetValue(id, out var allGuards) ? allGuards : null,
                stated[id],
                remaps.TryGetValue(id, out var remap) ? remap : null);
        }
        return new TroopPackSet(packs, merged);
    }

    /// <summary>Each tier whose troop sits out takes the troop of the highest earlier tier at or below its own
    /// threshold; with no such tier it is dropped.</summary>
    private static IReadOnlyList<T> FallBack<T>(
        IReadOnlyList<T> ladder, IReadOnlyList<T>? before, IReadOnlyCollection<string> sitsOut,
        Func<T, int> threshold, Func<T, string> troop, Func<T, string, T> with)
        where T : class
    {
        var resolved = new List<T>(ladder.Count);
        foreach (var tier in ladder)
        {
            if (!sitsOut.Contains(troop(tier)))
            {
                resolved.Add(tier);
                continue;
            }

            // Example: earlier tiers sit at 0, 8 and 14. A sitting-out tier at 10 takes the troop
            // of the tier at 8 and keeps its own threshold of 10. A tier at -1 finds none and is
            // dropped, as is every sitting-out tier when there is no earlier ladder.
            var earlier = before?.OrderByDescending(threshold)
                .FirstOrDefault(earlier => threshold(tier) >= threshold(earlier));
            if (earlier is not null) resolved.Add(with(tier, troop(earlier)));
        }
        return resolved;
    }

    /// <summary>No packs: every culture falls back.</summary>
    public static readonly TroopPackSet Empty = new(
        new List<TroopPack>(),
        new Dictionary<string, TroopPackCulture>(StringComparer.OrdinalIgnoreCase));
}
