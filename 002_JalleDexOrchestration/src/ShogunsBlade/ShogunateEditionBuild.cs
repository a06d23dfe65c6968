namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// What the builder is doing, as a stage and the fraction of it already done.
/// </summary>
public sealed record ShogunateEditionBuildProgress(ShogunateEditionBuildStage Stage, double Fraction);

/// <summary>
/// What a build produced, for the confirmation to say: its roster, its menu, its art, its armoury.
/// </summary>
public sealed record ShogunateEditionBuildResult(string Module, int Troops, int Tabs, int ArtResources) {
    /// <summary>The armoury's count.</summary>
    public int Armoury { get; init; }
}

/// <summary>
/// The addon's art: its items' tpac plan, its clips and its particles.
/// </summary>
public sealed record ShogunateEditionArtPlan(TpacPlan Items, IReadOnlyList<string> Clips, IReadOnlyList<string> Particles);
