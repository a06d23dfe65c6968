namespace JalleDex.Core.Battlefield;

using System;

/// <summary>
/// Owner-local existence, cadence and reservation contract for bounded
/// contact refinement.
/// </summary>
public static class InfantryContactReach
{
    public const float SliceShare = 0.03F;
    public const float SliceMilliseconds = 0.5F;
    public const float MostSliceMilliseconds = 1.5F;
    public const float OwnerFreshSeconds = 5F;
    public const float FrontMetresASecond = 3F;
    public const float LeastFrontShift = 0.75F;
    public const float MostFrontShift = 3F;
    public const float SlackMetres = 15F;

    /// <summary>
    /// 3% of a visually valid frame, in the supplied Engine's
    /// floating-point millisecond loading unit.
    /// </summary>
    public static float SliceFor(float frameSeconds)
    {
        // For example, a 1/60 s frame gives 0.5 ms, a 1/30 s frame gives 1.0 ms, and 0.1 s is
        // capped at 1.5 ms. NaN fails the comparison and gives 0.5.
        var sliceMilliseconds = frameSeconds * 1000F * SliceShare;
        return sliceMilliseconds >= SliceMilliseconds
            ? Math.Min(sliceMilliseconds, MostSliceMilliseconds)
            : SliceMilliseconds;
    }

    public static float FrontShiftFor(float seconds)
    {
        // For example, 0.1 s gives the 0.75 floor, 0.5 s gives 1.5, and 2 s is capped at 3. NaN
        // gives 0.75.
        var shift = seconds * FrontMetresASecond;
        return shift >= LeastFrontShift
            ? Math.Min(shift, MostFrontShift)
            : LeastFrontShift;
    }

    /// <summary>
    /// Conservative world-footprint separation test; every true witness
    /// keeps both participants owner-fresh.
    /// </summary>
    public static bool MayTouch(
        Spot own,
        float ownWidth,
        float ownDepth,
        Spot other,
        float otherWidth,
        float otherDepth)
    {
        var dx = own.X - other.X;
        var dy = own.Y - other.Y;
        // Two 10 by 4 footprints each add about 5.39, plus 4.5 and the slack, for a reach of about
        // 30.3.
        var reach =
            HalfDiagonal(ownWidth, ownDepth) +
            HalfDiagonal(otherWidth, otherDepth) +
            4.5F + SlackMetres;
        // The negated comparison makes a NaN distance count as may-touch.
        return !(dx * dx + dy * dy > reach * reach);
    }

    private static float HalfDiagonal(float width, float depth)
    {
        return (float)Math.Sqrt(width * width + depth * depth) / 2F;
    }
}
