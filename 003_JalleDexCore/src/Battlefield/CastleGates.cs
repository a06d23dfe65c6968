using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The gate of the castle or the walled town the player's army is waiting at, in the form
/// an order reads it.
/// </summary>
public sealed record GateStanding(bool Shut, bool Open, bool Weaken, bool Storm);

/// <summary>
/// Reads a gate's state into the orders it should be given.
/// </summary>
public static class CastleGates
{
    /// <summary>
    /// The radius, in metres, within which an enemy counts as being at the gate.
    /// </summary>
    public const float EnemyReach = 20f;

    /// <summary>
    /// The seconds an enemy has to be at the gate before the gate reads as weakening.
    /// </summary>
    public const float WeakenSeconds = 45f;

    /// <summary>
    /// The fewest men the defenders must count for the forces at the gate to count as
    /// equal.
    /// </summary>
    public const int StormMen = 8;

    /// <param name="enemiesNear">
    /// Whether an enemy is at the gate.
    /// </param>
    /// <param name="open">
    /// Whether the gate stands open at the moment of reading.
    /// </param>
    /// <param name="destroyed">
    /// Whether it has been broken down. If it has, nothing is asked of it.
    /// </param>
    /// <param name="secondsAtIt">
    /// How long an enemy has been standing at it, or <c>-1</c> where no timer is running.
    /// </param>
    /// <param name="theAssaultsOwnGate">
    /// Whether the gate is the one the settlement's assault is set against. That gate is
    /// never stormed.
    /// </param>
    public static GateStanding Look(bool enemiesNear, bool open, bool destroyed,
        float secondsAtIt, bool theAssaultsOwnGate)
    {
        if (destroyed)
        {
            // A broken gate is asked for nothing.
            return new GateStanding(false, false, false, false);
        }

        if (!enemiesNear)
        {
            // With no enemy near, the only order is to open the gate, and only when it is shut.
            return new GateStanding(false, !open, false, false);
        }

        // The -1 given when no timer runs never reaches the threshold, so a gate with no timer
        // never weakens.
        var weaken = secondsAtIt >= WeakenSeconds;
        // Shut is asked only of an open gate and storming only of a shut one, so the two never
        // come together.
        var stand = new GateStanding(open, false, weaken, !open && !theAssaultsOwnGate);
        return stand;
    }

    /// <summary>
    /// How long the enemy has been at the gate, counted from when it came. Gives <c>-1</c>
    /// when it has not come.
    /// </summary>
    public static float SecondsAtIt(float? came, float now)
        => came.HasValue ? Math.Max(0f, now - came.Value) : -1f;
}
