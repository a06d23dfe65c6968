namespace JalleDex.Orchestration.Installs;

/// <summary>One copy of a module: its folder, manifest fields, the game release it is made for and the modules it needs.</summary>
public sealed record ModuleCopy(string Folder, string ModuleId, string Name, string Version, Version? MadeFor,
    bool FromWorkshop, IReadOnlyList<string> Needs);

/// <summary>A copy to set aside, and the copy that loads instead.</summary>
public sealed record ModuleCopySetAside(ModuleCopy Copy, ModuleCopy Instead);

/// <summary>A module left out of a start; <see cref="Needing"/> names the left-out module it needs, or null when it is made for a newer game.</summary>
public sealed record ModuleLeftOut(ModuleCopy Copy, string? Needing);

/// <summary>A set-aside manifest put back; <see cref="Problem"/> is null on success.</summary>
public sealed record ModuleCopyPutBack(string Name, string SetAsideFile, string? Problem);

public enum ModuleVersionGap { None, ModuleNewer, ModuleOlder, Unordered }

public enum OptionalModOutcome { SwitchedOff, NotInstalled, NoCopyForThisGame, NeedsAMod, Loads }

public enum OldHarmonyStep { Nothing, RemoveOld, SubscribeToButr, WaitForButr }

public enum OldHarmonyOutcome { Subscribed, Removed, AutoUnsubscribeOff }

public sealed record VlandianLancesStatus(bool Ready, string Message, string Module, string? Version = null);

public sealed record VlandianLancesPack(string Path, long Size, string Sha256);

public sealed class VlandianLancesInstallException(string message) : Exception(message);
