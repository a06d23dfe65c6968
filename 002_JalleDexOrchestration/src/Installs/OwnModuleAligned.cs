namespace JalleDex.Orchestration.Installs;

/// <summary>
/// A module, by id and name, with the problem found with it.
/// </summary>
public sealed record OwnModuleAligned(string ModuleId, string Name, string Problem);
