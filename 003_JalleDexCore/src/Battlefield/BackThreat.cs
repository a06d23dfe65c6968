/*
 * Immutable value record of one threat's id, shape, men, speed and motion.
 */
using System;

namespace JalleDex.Core.Battlefield;
/// <summary>
/// Unset LordsStrengthOnIt stays NaN, so it differs from zero strength.
/// </summary>
public readonly record struct BackThreat(
    int Id,
    Spot Middle, Spot Facing, float Width, float Depth,
    int Men, bool Melee, float TopSpeed,
    int LordsOnIt = 0, float Power = 0,
    int HeldByOurs = 0,
    bool Riders = false, Spot Velocity = default, float LordsStrengthOnIt = Single.NaN,
    BackSeen? Before = default);
