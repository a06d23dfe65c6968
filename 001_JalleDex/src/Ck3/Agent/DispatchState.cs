namespace JalleDex.Ck3.Agent;

/// <summary>The action-dispatch section as the probe reports it (spec/ACTION.md §8). <see cref="Sequence"/> is the last issued command and <see cref="Ack"/> the last one the probe executed.</summary>
public sealed record DispatchState(
    DispatchCommand Command, uint Sequence, uint Ack, bool Enabled, uint Applied, uint Refused,
    long EntryRva, bool EntryArmed, bool EntryFired, bool EntryFailed, byte EntryOriginal,
    ulong Runs, ulong LastRunTick, ulong StubAddress, DispatchItem[] Items, bool EntryMismatch = false);
