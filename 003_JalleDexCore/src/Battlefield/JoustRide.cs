using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The passage toward the middle while the trumpet is sounding.
/// </summary>
public static class JoustRide
{
    /// <summary>
    /// How far down the lane a side has to be before it sets off.
    /// </summary>
    public const float SetOffDistance = 1.5f;

    /// <summary>
    /// The way a side has come since it was ready, measured along the lane.
    /// </summary>
    public static float Progress(
        (float X, float Y) readyAt,
        (float X, float Y) laneStart,
        (float X, float Y) laneMiddle,
        (float X, float Y) now)
    {
        float dx = laneMiddle.X - laneStart.X;
        float dy = laneMiddle.Y - laneStart.Y;
        float length = (float)Math.Sqrt(dx * dx + dy * dy);
        // A lane shorter than a thousandth, or with a non-finite length, has no direction, so
        // progress is zero and the side never sets off.
        if (length < 0.001f || float.IsNaN(length) || float.IsInfinity(length)) return 0f;
        // Movement since ready, projected on the lane: lane (0,0) to (0,10), ready (0,0), now
        // (0,2) gives 20/10 = 2, past SetOffDistance; riding backward goes negative.
        float value = ((now.X - readyAt.X) * dx + (now.Y - readyAt.Y) * dy) / length;
        return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
    }

    /// <summary>
    /// Whether the side sets off: it is in the lane and far enough down it.
    /// </summary>
    public static bool SetOff(
        bool inLane,
        (float X, float Y) readyAt,
        (float X, float Y) laneStart,
        (float X, float Y) laneMiddle,
        (float X, float Y) now)
        => inLane && Progress(readyAt, laneStart, laneMiddle, now) >= SetOffDistance;
}
