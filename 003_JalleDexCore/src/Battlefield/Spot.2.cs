/*
 * Immutable two-dimensional point or direction, in metres, with value equality.
 */
namespace JalleDex.Core.Battlefield;

public readonly record struct Spot(float X, float Y);
