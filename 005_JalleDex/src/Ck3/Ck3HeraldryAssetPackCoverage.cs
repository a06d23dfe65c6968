/*
 * Immutable record of counts for a planned heraldry asset pack, covering definitions, assets,
 * masks and atlas slots, with total resolved source size kept as a long.
 */
namespace JalleDex.Ck3;

public sealed record Ck3HeraldryAssetPackCoverage(
    int CatalogDefinitionCount,
    int SelectedDefinitionCount,
    int FullyResolvedDefinitionCount,
    int DefinitionsWithMissingAssets,
    int UniquePatternCount,
    int UniqueColoredEmblemCount,
    int UniqueAssetCount,
    int ResolvedAssetCount,
    int MissingAssetCount,
    int PatternMaskCount,
    int ColoredEmblemMaskCount,
    int PlannedMaskCount,
    int AtlasCount,
    int UsedAtlasSlots,
    int EmptyAtlasSlots,
    long ResolvedSourceBytes,
    int TemplateListCount = 0,
    int WantedOnlyAssetCount = 0,
    int DroppedWantedAssetCount = 0);
