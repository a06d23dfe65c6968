using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// What the men of the front rank choose to do in the battle's line of battle - the choices only.
/// Every move is spent for <see cref="Seconds"/> before the man is planned for again.
/// </summary>
public static class FrontRankMen
{
    /// <summary>The distance within which a foe counts as close (metres).</summary>
    public const float FoeWithinMetres = 9.0f;

    /// <summary>The distance within which a friend counts as close (metres).</summary>
    public const float FriendWithinMetres = 5.0f;

    /// <summary>The distance at which a friend stands beside a man (metres).</summary>
    public const float BesideMetres = 1.4f;

    /// <summary>The gap to the man in front that makes stepping in worth it (metres).</summary>
    public const float GapFromMetres = 2.2f;

    /// <summary>The longest single step (metres).</summary>
    public const float LongestStepMetres = 2.0f;

    /// <summary>How far in front a man stands (metres).</summary>
    public const float InFrontMetres = 0.7f;

    /// <summary>Shortest time a move is spent on.</summary>
    public const float ShortestSeconds = 1.5f;

    /// <summary>Longest time a move is spent on.</summary>
    public const float LongestSeconds = 4.0f;

    /// <summary>A move's spell, from a roll.</summary>
    /// <param name="roll">A value in <c>[0, 1)</c>; values outside are clamped.</param>
    /// <returns>Seconds - between <see cref="ShortestSeconds"/> and <see cref="LongestSeconds"/>.</returns>
    public static float Seconds(float roll)
        => ShortestSeconds + ((LongestSeconds - ShortestSeconds) * Math.Max(0.0f, Math.Min(1.0f, roll)));

    /// <summary>
    /// The move a man of the front rank makes. The roll splits 50/20/18/12 between press, hold,
    /// close up and step in; close up falls back to pressing without a friend, step in without a gap.
    /// </summary>
    /// <param name="roll">A value in <c>[0, 1)</c>.</param>
    /// <param name="friend">Whether a friend is close.</param>
    /// <param name="gap">Whether there is a gap to step into.</param>
    /// <returns>The move.</returns>
     public static FrontRankMove Choose(float roll, bool friend, bool gap)
     {
        //   [0, 0.5)     -> Press
        //   [0.5, 0.7)   -> Hold
        //   [0.7, 0.88)  -> CloseUp : with a friend close, else Press.
        //   [0.88, 1.0)  -> StepIn  : with a gap, else Press.
        if (roll < 0.5f)
        {
            return FrontRankMove.Press;
        }

        // Choose does not clamp its roll the way Seconds does. A negative roll presses. As an
        // example of the spell, a roll of 0.5 gives 1.5 + 2.5 * 0.5 = 2.75 seconds.
        if (roll < 0.7f)
        {
            return FrontRankMove.Hold;
        }

        if (roll < 0.88f)
        {
            // With no friend close, this slice falls to Press.
            return friend ? FrontRankMove.CloseUp : FrontRankMove.Press;
        }

        // Rolls of 1 or more, and NaN, which fails every comparison above, end here. With neither
        // a friend nor a gap, Press takes 80% of the rolls.
        return gap ? FrontRankMove.StepIn : FrontRankMove.Press;
    }
}
