/*
 * Immutable records describe an extra scene and a selected scene paired with text giving the
 * reason for its choice.
 */
using JalleDex.Core;

namespace JalleDex.Orchestration;

/// <summary>
/// Omitted trailing members default to null; record equality checks the list members with their own
/// Equals, which for arrays and List means reference.
/// </summary>
public sealed record ExtraScene(
    string Id,
    string Name,
    string Kind,
    IReadOnlyList<string> Regions,
    IReadOnlyList<string> Terrains,
    IReadOnlyList<int> Provinces,
    string SourceModule,
    string Permission,
    bool Ready,
    int? TowerLanes = null,
    IReadOnlyList<int>? UpgradeLevels = null,
    IReadOnlyList<string>? RequiredFeatures = null);

public sealed record ExtraSceneChoice(
    ExtraScene Scene,
    string Why);
