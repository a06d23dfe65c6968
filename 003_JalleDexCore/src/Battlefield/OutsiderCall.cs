namespace JalleDex.Core.Battlefield;

/// <summary>What to tell one group outside the plan, and why.</summary>
public sealed record OutsiderCall(
    int Slot, OutsiderMove Move, int? LeaderSlot, string Why);
