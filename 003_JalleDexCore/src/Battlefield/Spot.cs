namespace JalleDex.Core.Battlefield;

/// <summary>
/// A point on the ground, as a pair of planar coordinates.
/// </summary>
public readonly record struct Spot(float X, float Y);
