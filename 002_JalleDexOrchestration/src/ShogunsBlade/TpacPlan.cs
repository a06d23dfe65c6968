namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// The meshes, materials, named variants and bodies a build needs per item, with its scene needs.
/// </summary>
public sealed record TpacPlan(
    IReadOnlyDictionary<string, List<string>> Meshes,
    IReadOnlyDictionary<string, List<string>> Materials,
    IReadOnlyDictionary<string, List<string>> NamedVariants,
    IReadOnlyDictionary<string, List<string>> Bodies,
    MapNeeds Scenes);
