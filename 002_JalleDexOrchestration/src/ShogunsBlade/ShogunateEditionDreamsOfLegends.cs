namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// The expansion with Dreams of Legends' kits in the roster: the version its lock names, and
/// the installation it may be built into.
/// </summary>
public static class ShogunateEditionDreamsOfLegends {
    /// <summary>The expansion's version as its lock names it, or <c>null</c> without a lock.</summary>
    public static string? LockedVersion(ShogunateEditionInputs inputs) =>
        inputs.DreamsOfLegendsLock is { } lockPath && File.Exists(lockPath)
            ? ShogunateEditionBuilder.Json(File.ReadAllBytes(lockPath), "the Dreams of Legends lock")["version"] as string
            : null;

    /// <summary>
    /// The installation, where its version is the one the expansion's lock names and the
    /// expansion's roster exists; any other yields <c>null</c>.
    /// </summary>
    public static ShokuhoInstall? Use(ShokuhoInstall? installed, ShogunateEditionInputs inputs) =>
        installed is not null && installed.Version == LockedVersion(inputs)
            && inputs.DreamsOfLegendsRoster is { } roster && File.Exists(roster)
            ? installed : null;
}
