/*
 * Immutable result of planning a heraldry asset pack: definition keys, asset, mask and atlas
 * plans, coverage counts and any issues found.
 */
using System.Collections.Generic;
using JalleDex.Core;

namespace JalleDex.Ck3;

public sealed record Ck3HeraldryAssetPackPlan(
    IReadOnlyList<string> DefinitionKeys,
    IReadOnlyList<Ck3HeraldryAssetPlan> Assets,
    IReadOnlyList<Ck3HeraldryMaskPlan> Masks,
    IReadOnlyList<Ck3HeraldryAtlasPlan> Atlases,
    Ck3HeraldryAssetPackCoverage Coverage,
    IReadOnlyList<Issue> Issues);
