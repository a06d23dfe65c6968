namespace JalleDex.Core.Contract;

/// <summary>Per-killer tally of fatal strikes against a victim.</summary>
public sealed record FatalAttribution(string KillerId, string VictimId, int Count);
