using System;
using System.Collections.Generic;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// A landed biome, as the kind of ground a battle is fought over.
/// </summary>
public static class Ck3Terrain
{
    /// <summary>
    /// The kind of ground per biome; a biome not listed here is <see cref="TerrainKind.Unknown"/>.
    /// </summary>
    private static readonly Dictionary<string, TerrainKind> Map =
        new Dictionary<string, TerrainKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["plains"] = TerrainKind.Plain,
            ["farmlands"] = TerrainKind.Plain,
            ["drylands"] = TerrainKind.Plain,
            ["hills"] = TerrainKind.Hills,
            ["mountains"] = TerrainKind.Hills,
            ["terraced_hills"] = TerrainKind.Hills,
            ["forest"] = TerrainKind.Forest,
            ["taiga"] = TerrainKind.Forest,
            ["jungle"] = TerrainKind.Forest,
            ["steppe"] = TerrainKind.Steppe,
            ["desert"] = TerrainKind.Desert,
            ["oasis"] = TerrainKind.Desert,
            ["desert_mountains"] = TerrainKind.Desert,
            ["wetlands"] = TerrainKind.Swamp,
            ["floodplains"] = TerrainKind.Swamp,
            ["sea"] = TerrainKind.OpenSea,
            ["coastal_sea"] = TerrainKind.CoastalSea,
        };

    /// <summary>
    /// A null biome gives Unknown without reaching the dictionary. Lookup ignores case, so "Plains"
    /// matches. An unlisted biome is Unknown, not Plain.
    /// </summary>
    public static TerrainKind Of(string? ck3Terrain) =>
        ck3Terrain is not null && Map.TryGetValue(ck3Terrain, out var kind) ? kind : TerrainKind.Unknown;

    /// <summary>The biomes this reading knows.</summary>
    public static IEnumerable<string> KnownKeys => Map.Keys;

    /// <summary>
    /// Whether a kind of ground is water — a coastal strip or the open sea.
    /// </summary>
    public static bool IsNaval(TerrainKind kind) => kind is TerrainKind.CoastalSea or TerrainKind.OpenSea;
}
