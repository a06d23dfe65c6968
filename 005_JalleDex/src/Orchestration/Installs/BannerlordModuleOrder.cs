namespace JalleDex.Orchestration.Installs;

/// <summary>
/// The modules the game should load, in load order, and what was changed on the
/// way from the launcher's own list.
/// </summary>
/// <param name="Ids">The modules to load, in load order.</param>
/// <param name="FromLauncher">Whether the order started from the launcher's list
/// rather than from the fallback.</param>
/// <param name="AddedJalleDex">Whether the module had to be added because the
/// launcher's list lacked it.</param>
public sealed record BannerlordModuleOrder(
    IReadOnlyList<string> Ids,
    bool FromLauncher,
    bool AddedJalleDex)
{
    /// <summary>Add-ons the launcher had on that were not chosen.</summary>
    public IReadOnlyList<string> SwitchedOff { get; init; } = Array.Empty<string>();

    /// <summary>Modules the launcher had on whose feature this module supplies.</summary>
    public IReadOnlyList<string> FoldedIn { get; init; } = Array.Empty<string>();

    /// <summary>Source modules the launcher had on, which stay off.</summary>
    public IReadOnlyList<string> NeverLoaded { get; init; } = Array.Empty<string>();

    /// <summary>Chosen add-ons left out because a Burning Empires source module is on.</summary>
    public IReadOnlyList<string> BlockedByBurningEmpires { get; init; } = Array.Empty<string>();
}
