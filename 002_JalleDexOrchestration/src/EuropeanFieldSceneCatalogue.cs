/*
 * Picks a native battle scene for a CK3 battle fought in Europe. A fixed table maps each region to
 * a shortlist of scene ids. Resolve finds the first region that contains the province, then keeps
 * only the installed open-field scenes whose terrain matches the battle and whose id is on that
 * shortlist. Choose calls Resolve and can append extra scenes. It then takes the scene returned by
 * the caller's deal function, or else one picked by hashing the battle id, so the same battle id
 * and list always give the same scene.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JalleDex.Ck3;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration;

/// <summary>The native battle-field scenes of one historical European source
/// region. The region's shortlist is intersected with the currently installed
/// game's scenes of matching terrain before choosing.</summary>
public sealed record EuropeanFieldPool(
    string Region,
    string SourceGroup,
    IReadOnlyList<BattleScene> Scenes);

/// <summary>One region's fixed shortlist of scene ids, before it meets the installed game.</summary>
public sealed record EuropeanFieldSceneCatalogue(string Region, string SourceGroup, IReadOnlyList<string> SceneIds);

/// <summary>
/// Pools are built once and never change, so every lookup reads shared immutable data.
/// </summary>
public static class EuropeanFieldScenes
{
    /// <summary>
    /// The id set compares case-insensitively, so a scene id matches its shortlist entry whatever
    /// its letter case.
    /// </summary>
    private sealed record RegionPool(string Region, string SourceGroup, HashSet<string> SceneIds);

    /// <summary>
    /// Repeated ids in the arguments collapse into one entry, and so do ids that differ only in
    /// case.
    /// </summary>
    private static RegionPool Pool(string region, string sourceGroup, params string[] ids) =>
        new(region, sourceGroup, new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase));

    private static RegionPool[] BuildPools()
    {
        // Regions may share ids: the Iberia and Italy lists are identical, and the Eastern list
        // repeats all eight Britain ids.
        var direct = new[]
        {
            Pool("world_europe_west_britannia", "Britain",
                "battle_terrain_026", "battle_terrain_J", "battle_terrain_025", "battle_terrain_z",
                "battle_terrain_032", "battle_terrain_m", "battle_terrain_L", "battle_terrain_O"),
            Pool("world_europe_west_francia", "France",
                "battle_terrain_biome_094", "battle_terrain_biome_096", "battle_terrain_biome_097", "battle_terrain_biome_107",
                "battle_terrain_f", "battle_terrain_n", "battle_terrain_v", "battle_terrain_t", "battle_terrain_028",
                "battle_terrain_biome_098"),
            Pool("world_europe_west_iberia", "Spain",
                "battle_terrain_biome_088", "battle_terrain_biome_114", "battle_terrain_biome_131", "battle_terrain_017",
                "battle_terrain_014", "battle_terrain_biome_034", "battle_terrain_s", "battle_terrain_u", "battle_terrain_031",
                "battle_terrain_biome_097", "battle_terrain_015", "battle_terrain_011"),
            Pool("world_europe_north", "Northern Europe",
                "battle_terrain_biome_128", "battle_terrain_biome_130", "battle_terrain_033", "battle_terrain_biome_028",
                "battle_terrain_biome_050", "battle_terrain_i", "battle_terrain_k", "battle_terrain_biome_044",
                "battle_terrain_biome_047", "battle_terrain_019", "battle_terrain_biome_025", "battle_terrain_003",
                "battle_terrain_a", "battle_terrain_biome_149", "nord_battle_terrain_a", "nord_battle_terrain_b",
                "nord_battle_terrain_c", "nord_battle_terrain_d", "nord_battle_terrain_e", "nord_battle_terrain_f",
                "nord_battle_terrain_g", "nord_battle_terrain_h", "nord_battle_terrain_i", "nord_battle_terrain_j",
                "nord_battle_terrain_k", "nord_battle_terrain_l", "nord_battle_terrain_n", "nord_battle_terrain_o",
                "nord_battle_terrain_p", "nord_battle_terrain_r"),
            Pool("world_europe_east", "Eastern Europe",
                "battle_terrain_005", "battle_terrain_033", "battle_terrain_biome_022", "battle_terrain_biome_025",
                "battle_terrain_biome_027", "battle_terrain_biome_044", "battle_terrain_biome_046", "battle_terrain_biome_047",
                "battle_terrain_biome_048", "battle_terrain_biome_050", "battle_terrain_biome_092", "battle_terrain_biome_106",
                "battle_terrain_biome_128", "battle_terrain_biome_130", "battle_terrain_biome_028", "battle_terrain_026",
                "battle_terrain_i", "battle_terrain_k", "battle_terrain_J", "battle_terrain_025", "battle_terrain_z",
                "battle_terrain_032", "battle_terrain_m", "battle_terrain_019", "battle_terrain_003", "battle_terrain_L",
                "battle_terrain_a", "battle_terrain_biome_149", "battle_terrain_O"),
            Pool("world_europe_south_italy", "Mediterranean",
                "battle_terrain_biome_088", "battle_terrain_biome_114", "battle_terrain_biome_131", "battle_terrain_017",
                "battle_terrain_014", "battle_terrain_biome_034", "battle_terrain_s", "battle_terrain_u", "battle_terrain_031",
                "battle_terrain_biome_097", "battle_terrain_015", "battle_terrain_011")
        };

        // Merges the id sets of the named direct pools. The group names are matched with ordinary
        // exact string equality, so a label must match a SourceGroup exactly. Germania, for
        // example, ends up with France's ten ids plus all of Northern Europe's.
        RegionPool Transition(string region, string label, string[] sourceGroups) => new(
            region, label,
            new HashSet<string>(direct.Where(p => sourceGroups.Contains(p.SourceGroup)).SelectMany(p => p.SceneIds),
                StringComparer.OrdinalIgnoreCase));

        // Transitions come last, so Resolve picks them only for a province that no direct region
        // claims.
        return direct.Concat(new[]
        {
            Transition("world_europe_west_germania", "France + Northern Europe (JalleDex transition)", ["France", "Northern Europe"]),
            Transition("world_europe_south_east", "Mediterranean + Eastern Europe (JalleDex transition)", ["Mediterranean", "Eastern Europe"])
        }).ToArray();
    }

    /// <summary>
    /// Static initializers run in textual order, and Catalogues reads Pools. Pools must therefore
    /// stay declared before Catalogues.
    /// </summary>
    private static readonly RegionPool[] Pools = BuildPools();

    /// <summary>The fixed region catalogue, each with its scene ids sorted
    /// case-insensitively.</summary>
    public static IReadOnlyList<EuropeanFieldSceneCatalogue> Catalogues { get; } = Array.AsReadOnly(Pools
        .Select(p => new EuropeanFieldSceneCatalogue(p.Region, p.SourceGroup,
            Array.AsReadOnly(p.SceneIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray()))).ToArray());

    /// <summary>True for the Nordic battle terrains, which belong to a regional
    /// pool only.</summary>
    public static bool IsRegionalOnly(string sceneId) =>
        sceneId is not null && sceneId.StartsWith("nord_battle_terrain_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when Resolve finds no region or no matching scene. Otherwise returns one scene
    /// with a text explanation of how it was chosen.
    /// </summary>
    public static ChosenScene? Choose(
        IReadOnlyList<BattleScene> scenes,
        int? province,
        string? rawTerrain,
        string battleId,
        Ck3Regions? regions,
        Ck3Titles? titles,
        IReadOnlyList<BattleScene>? also = null,
        Func<IReadOnlyList<BattleScene>, BattleScene?>? deal = null)
    {
        var pool = Resolve(scenes, province, rawTerrain, regions, titles);
        if (pool == null || pool.Scenes.Count == 0) return null;
        // Extra scenes go after the regional ones without removing overlaps. The count in the
        // explanation includes them, duplicates and all.
        IReadOnlyList<BattleScene> pickFrom = also is { Count: > 0 }
            ? pool.Scenes.Concat(also).ToList()
            : pool.Scenes;

        // The deal function sees the combined list. When it returns null, or is absent, the hash
        // choice is used instead.
        var dealt = deal?.Invoke(pickFrom);
        // The index is safe because Resolve's list is non-empty here, and appending only grows it.
        var scene = dealt ?? pickFrom[Index(battleId, pickFrom.Count)];
        // The scene name is passed when there is one. The ground value is passed only when the
        // name is null.
        return new ChosenScene(scene.Id, scene.Terrain,
            $"Native regional field: CK3 province {province} in {pool.Region}; terrain '{rawTerrain}' -> {scene.Terrain}; " +
            $"AD1259 {pool.SourceGroup} shortlist intersected with installed Bannerlord name-refined terrain: {scene.Label}, " +
            $"1 of {pickFrom.Count}{SceneChooser.Shared(also)}{(dealt == null ? string.Empty : ", dealt in turn")}.",
            false, scene.NameOrNull, scene.NameOrNull == null ? scene.Ground : null);
    }

    /// <summary>Resolves the regional shortlist for a province, restricted to the
    /// installed open-field scenes of the battle's terrain.</summary>
    public static EuropeanFieldPool? Resolve(IReadOnlyList<BattleScene> scenes, int? province, string? rawTerrain,
        Ck3Regions? regions, Ck3Titles? titles)
    {
        // The terrain is classified before the guard, because plain and naval battles are never
        // given a regional field.
        var terrain = Ck3Terrain.Of(rawTerrain?.Trim());
        // A null, zero or negative province returns null, as do missing regions or a missing scene
        // list.
        if (province is not { } p || p <= 0 || regions is null || scenes is null ||
            terrain == TerrainKind.Plain || Ck3Terrain.IsNaval(terrain)) return null;
        // Without titles the de jure chain is empty, so region membership must be settled from the
        // province alone.
        var chain = titles?.DeJureOfProvince(p) ?? Array.Empty<string>();
        // The first matching region in array order wins, and regions the loaded data does not know
        // are skipped.
        var pool = Pools.FirstOrDefault(r => regions.Knows(r.Region) && regions.Contains(r.Region, p, chain));
        if (pool is null) return null;
        // Candidates are sorted by id case-insensitively, then ordinally, then by name, before
        // duplicates are removed. This makes the kept copy independent of input order. Given
        // "Battle_Terrain_J" and "battle_terrain_J", ordinal order puts 'B' (66) before 'b' (98),
        // so "Battle_Terrain_J" is kept.
        var open = scenes
            .Where(s => s.OpenField && !s.SiegeMap && !s.VillageMap && !Ck3Terrain.IsNaval(s.Terrain) && s.Terrain == terrain && pool.SceneIds.Contains(s.Id))
            .OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Id, StringComparer.Ordinal).ThenBy(s => s.Name, StringComparer.Ordinal)
            // The native scene key is the identity.
            .DistinctBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The scene list may be empty. Choose treats an empty list the same as no region.
        return new EuropeanFieldPool(pool.Region, pool.SourceGroup, open.AsReadOnly());
    }

    /// <summary>Deterministic, stable choice from the battle id.</summary>
    private static int Index(string battleId, int count)
    {
        // Each character is XORed into the hash and the result multiplied, wrapping on overflow,
        // so equal ids always map to the same index.
        uint h = 2166136261;
        // A null battle id hashes like an empty one: with count 3, the starting value 2166136261
        // leaves remainder 1, giving index 1.
        var id = battleId ?? string.Empty;
        for (var i = 0; i < id.Length; i++) { unchecked { h = (h ^ id[i]) * 16777619; } }
        // The remainder is below count, which is itself an int, so the cast cannot overflow.
        return (int)(h % (uint)count);
    }
}
