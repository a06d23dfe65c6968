namespace JalleDex.Orchestration.Installs;

/// <summary>What installing a flavour's sources finished with: the modules installed, and the modules
/// left out of the selection (<see cref="ModuleCopies.ToLeaveOut"/>).</summary>
public sealed record FlavourSourcesInstalled(IReadOnlyList<string> Installed, IReadOnlyList<string> LeftOut);
