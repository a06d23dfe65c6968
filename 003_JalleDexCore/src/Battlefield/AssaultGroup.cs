namespace JalleDex.Core.Battlefield;

/// <summary>One of the warband's parties being put in at a wall - its place in line, how many men, whether it lays the ladders.</summary>
public sealed record AssaultGroup(int Slot, int Men, bool Crew, bool KeptBack, bool Ranged);
