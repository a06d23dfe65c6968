/*
 * Records that plan heraldry assets: each source texture and where it resolved, each mask channel
 * placed at a column and row of a numbered atlas material, and each atlas grouping its masks in a
 * fixed grid.
 */
using System.Collections.Generic;

namespace JalleDex.Ck3;

// Ck3HeraldryAssetKind and Ck3HeraldryMaskChannel: the copies in HeraldryActionManifest.cs are the ones used.

public sealed record Ck3HeraldryAssetPlan(
    Ck3HeraldryAssetKind Kind,
    string Texture,
    string? SourcePath,
    long? SourceBytes,
    IReadOnlyList<string> ReferencedByDefinitionKeys
)
{
    /// <summary>
    /// Only SourcePath decides resolution; SourceBytes is not consulted.
    /// </summary>
    public bool SourceResolved => SourcePath is not null;
}

public sealed record Ck3HeraldryMaskPlan(
    Ck3HeraldryAssetKind SourceKind,
    string SourceTexture,
    Ck3HeraldryMaskChannel Channel,
    int IconId,
    int AtlasIndex,
    string MaterialName,
    int TextureIndex,
    int AtlasColumn,
    int AtlasRow
);

public sealed record Ck3HeraldryAtlasPlan(
    int AtlasIndex,
    string MaterialName,
    IReadOnlyList<Ck3HeraldryMaskPlan> Masks
)
{
    public const int Columns = 4;
    public const int Rows = 4;
    /// <summary>
    /// 4 × 4 gives 16 slots, so an atlas holding 10 masks reports 6 empty slots.
    /// </summary>
    public const int Capacity = Columns * Rows;

    public int UsedSlots => Masks.Count;
    public int EmptySlots => Capacity - UsedSlots;
}
