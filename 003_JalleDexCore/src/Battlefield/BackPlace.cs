/*
 * Immutable value record pairing a position with a facing, compared by value.
 */
using System.Numerics;

namespace JalleDex.Core.Battlefield;
public readonly record struct BackPlace(Spot At, Spot Facing);
