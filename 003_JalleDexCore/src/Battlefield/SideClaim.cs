namespace JalleDex.Core.Battlefield;

/// <summary>One commitment of a side: the enemy it is set against, the men it commits,
/// and whether that covers the whole of it.</summary>
public record struct SideClaim(int Enemy, int Men, bool Covers = false);
