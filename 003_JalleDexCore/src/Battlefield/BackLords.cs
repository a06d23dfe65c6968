/*
 * Immutable value record: target id, position, facing, depth, two flags.
 */
using System.Numerics;

namespace JalleDex.Core.Battlefield;
public readonly record struct BackLords(
    int Target, Spot Middle, Spot Facing,
    float Depth, bool Riders, bool Charging);
