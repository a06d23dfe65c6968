namespace JalleDex.Core.Battlefield;

// ADR-027, Cavalry a commanders who is not with them (#690). A place and a place to face: what a
// cavalry wing is standing at and the way it is facing.

/// <summary>
/// Where a cavalry wing is standing and the way it is facing.
/// </summary>
public readonly record struct WingPost(Spot Place, Spot Facing);
