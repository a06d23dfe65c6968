using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How a body is spoken about while some of its men are still coming up behind it: its middle is
/// taken from the men already there rather than from every man of the body.
/// </summary>
public static class ComingUp
{
    /// <summary>How close a man has to be to where his body stands to count as having reached it, in metres.</summary>
    public const float ArrivedMetres = 10f;

    /// <summary>
    /// How long the men coming up may be treated as waiting to arrive, in seconds.
    /// </summary>
    public const float MostSeconds = 150f;

    /// <summary>
    /// The fewest men a body needs already there to be placed by them once the men coming up are left
    /// out of the count.
    /// </summary>
    public const int FewestOldMen = 10;

    /// <summary>
    /// The least share, per man still coming up, of men that must already be there.
    /// </summary>
    public const float LeastOldShare = 0.1f;

    /// <summary>
    /// Whether a body has men coming up and still has enough men already there once the
    /// <paramref name="coming"/> men are left out of its count.
    /// </summary>
    public static bool StandsWithoutThem(int men, int coming)
        => coming > 0 && men - coming >= Math.Max(ArrivedMetres, coming * LeastOldShare);

    /// <summary>
    /// The middle of the men already there, worked back from <paramref name="average"/>, the middle of
    /// all <paramref name="men"/>, and <paramref name="comingMiddle"/>, the middle of the
    /// <paramref name="coming"/> men still on their way. The average itself when no man is coming up
    /// or no man is left once they are taken out.
    /// </summary>
    public static Spot MiddleWithoutThem(Spot average, int men, Spot comingMiddle, int coming)
    {
        int old = men - coming;
        // This guard also keeps share from dividing by zero when every man is still coming.
        if (coming <= 0 || old <= 0)
        {
            return average;
        }
        // Example: average (10, 0) over 30 men, with 10 still coming whose middle is at (40, 0).
        // Then old = 20 and share = 0.5, giving 10 + (10 − 40) × 0.5 = −5, which is the middle of
        // the 20 already there.
        float share = (float)coming / old;
        return new Spot(
            average.X + (average.X - comingMiddle.X) * share,
            average.Y + (average.Y - comingMiddle.Y) * share);
    }

    /// <summary>
    /// Whether a man has reached his body: within half its width plus <see cref="ArrivedMetres"/>
    /// either side, no more than <see cref="ArrivedMetres"/> ahead of its front, and no more than its
    /// depth plus <see cref="ArrivedMetres"/> behind it.
    /// </summary>
    public static bool HasArrived(Spot man, Spot front, Spot facing, float width, float depth)
    {
        float length = (float)Math.Sqrt(facing.X * facing.X + facing.Y * facing.Y);
        // A zero or non-finite facing means no man counts as arrived.
        if (length < 1e-4f || float.IsNaN(length) || float.IsInfinity(length))
        {
            return false;
        }
        Spot unit = new(facing.X / length, facing.Y / length);
        float dx = man.X - front.X;
        float dy = man.Y - front.Y;
        // Positive means ahead of the front along the facing.
        float forward = dx * unit.X + dy * unit.Y;
        // Example: width 20 and depth 8 allow up to 20 m either side, 10 m ahead and 18 m behind
        // the front.
        return Math.Abs(dx * unit.Y - dy * unit.X) <= width / 2f + ArrivedMetres
            && forward <= ArrivedMetres
            && forward >= -(depth + ArrivedMetres);
    }
}
