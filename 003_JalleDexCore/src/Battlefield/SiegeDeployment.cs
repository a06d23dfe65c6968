namespace JalleDex.Core.Battlefield;

// --------------------------------------------------------------------------
// Siege defender deployment — where each role stands on a built castle.
//
// Nothing here is random, and nothing here touches game state — it only
// computes positions.
// --------------------------------------------------------------------------

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// An oriented rectangle on the ground. Width is the span straight across the
/// castle; Depth the span straight back from its Front face.
/// </summary>
public sealed record SiegeFootprint(
    (float X, float Y) Front,
    (float X, float Y) Forward,
    float Width,
    float Depth)
{
    public OpeningSpacing? Spacing { get; init; }

    public float PositionMargin { get; init; }

    /// <summary>The middle of the castle's floor.</summary>
    public (float X, float Y) Centre => PointAt(0f, Depth / 2f);

    /// <summary>A point in the footprint's own frame — across from the Front's middle, and back from it — turned to the ground. Across is signed, back positive.</summary>
    public (float X, float Y) PointAt(float across, float back)
    {
        // A Forward of zero or non-finite length has no direction, so the point is NaN rather than
        // a division by zero.
        var length = Math.Sqrt((Forward.X * Forward.X) + (Forward.Y * Forward.Y));
        if (length < 1e-4 || double.IsNaN(length) || double.IsInfinity(length))
            return (float.NaN, float.NaN);

        var ux = (float)(Forward.X / length);
        var uy = (float)(Forward.Y / length);
        // Across runs along Forward turned a quarter left; back runs against Forward. With Front
        // (0,0) and Forward (0,1), PointAt(2, 3) is (-2, -3).
        return (Front.X - (uy * across) - (ux * back), Front.Y + (ux * across) - (uy * back));
    }

    /// <summary>The four corners, wound around the rectangle.</summary>
    public IReadOnlyList<(float X, float Y)> Corners => [
        PointAt(-Width / 2f, 0f), PointAt(Width / 2f, 0f),
        PointAt(Width / 2f, Depth), PointAt(-Width / 2f, Depth)];

    /// <summary>
    /// Whether two footprints collide, separating axis by axis, keeping the
    /// given clearance between them.
    /// </summary>
    public bool Overlaps(SiegeFootprint other, float clearance = 2.0f)
    {
        if (other is null) throw new ArgumentNullException(nameof(other));

        var ours = Corners;
        var theirs = other.Corners;
        var widen = Math.Max(0f, clearance);

        // For two rectangles, testing each one's forward axis and its perpendicular is enough to
        // find any separating axis.
        foreach (var axis in new (float X, float Y)[] { Forward, (-Forward.Y, Forward.X), other.Forward, (-other.Forward.Y, other.Forward.X) })
        {
            var length = Math.Sqrt((axis.X * axis.X) + (axis.Y * axis.Y));
            // A degenerate axis cannot separate anything, so the pair is treated as colliding.
            if (length < 1e-4 || double.IsNaN(length) || double.IsInfinity(length))
                return true;

            var ux = (float)(axis.X / length);
            var uy = (float)(axis.Y / length);

            var oLow = float.PositiveInfinity;
            var oHigh = float.NegativeInfinity;
            var tLow = float.PositiveInfinity;
            var tHigh = float.NegativeInfinity;
            for (var i = 0; i < 4; i++)
            {
                var o = (ours[i].X * ux) + (ours[i].Y * uy);
                var t = (theirs[i].X * ux) + (theirs[i].Y * uy);
                oLow = Math.Min(oLow, o); oHigh = Math.Max(oHigh, o);
                tLow = Math.Min(tLow, t); tHigh = Math.Max(tHigh, t);
            }

            // Footprints count as apart only when the gap on this axis is at least the clearance.
            // A negative clearance was already clamped to zero.
            if (oHigh + widen <= tLow || tHigh + widen <= oLow)
                return false;
        }

        return true;
    }
}

/// <summary>
/// One defender's post: its slot, role and duty, the anchor it stands at, its
/// footprint, and optionally the order width and spacing.
/// </summary>
public sealed record SiegePlacement(
    int Slot,
    OpeningRole Role,
    SiegeDuty Duty,
    string? AnchorName,
    SiegeFootprint Footprint,
    float? OrderWidth = null,
    OpeningSpacing? Spacing = null);

/// <summary>
/// Where every role stands: the placed slots, the slots left unplaced, and the
/// gate assault slot, if any.
/// </summary>
public sealed record SiegeDeploymentPlan(
    bool Organised,
    IReadOnlyList<SiegePlacement> Places,
    IReadOnlyList<int> UnplacedSlots,
    int? GateAssaultSlot);

/// <summary>A convex boundary on the ground, telling inside from outside.</summary>
public sealed class SiegeBoundary
{
    private readonly (float X, float Y)[] hull;

    /// <summary>The convex hull of the given points; non-finite points are
    /// dropped. Fewer than three non-collinear points give a boundary that
    /// contains nothing.</summary>
    public SiegeBoundary(IReadOnlyList<(float X, float Y)> points)
    {
        if (points is null) throw new ArgumentNullException(nameof(points));

        // The monotone chain needs points sorted by X, then Y. Removing duplicates keeps repeated
        // points from entering the chain.
        var finite = points.Where(p => Finite(p.X) && Finite(p.Y)).Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (finite.Count < 3)
        {
            hull = [];
            return;
        }

        // Andrew's monotone chain.
        var chain = new List<(float X, float Y)>();
        // The first pass builds the lower hull. The reversed pass builds the upper hull.
        foreach (var pass in new[] { finite, finite.AsEnumerable().Reverse().ToList() })
        {
            // Popping stops at this pass's start, so the upper pass never removes lower-hull
            // points.
            var start = chain.Count;
            foreach (var p in pass)
            {
                // A turn of zero or less is popped. This drops collinear points and leaves the
                // hull counter-clockwise.
                while (chain.Count >= start + 2 && Turn(chain[chain.Count - 2], chain[chain.Count - 1], p) <= 0)
                    chain.RemoveAt(chain.Count - 1);
                chain.Add(p);
            }
            // Each pass's last point is the next pass's first, so it is removed to avoid listing
            // it twice.
            chain.RemoveAt(chain.Count - 1);
        }

        // When every point is collinear, only two survive, and the boundary stays empty.
        hull = chain.Count >= 3 ? chain.ToArray() : [];
    }

    public bool IsValid => hull.Length >= 3;
    public IReadOnlyList<(float X, float Y)> Points => Array.AsReadOnly(hull);

    public bool Contains((float X, float Y) point)
    {
        if (!IsValid || !Finite(point.X) || !Finite(point.Y)) return false;
        for (var i = 0; i < hull.Length; i++)
            if (Turn(hull[i], hull[(i + 1) % hull.Length], point) < -1e-4) return false;
        return true;
    }

    /// <summary>Returns the point itself when it lies inside, otherwise the nearest point on the boundary.</summary>
    public (float X, float Y) Nearest((float X, float Y) point)
    {
        if (!IsValid || !Finite(point.X) || !Finite(point.Y)) return (float.NaN, float.NaN);
        if (Contains(point)) return point;

        var best = hull[0];
        var bestSquared = double.PositiveInfinity;
        for (var i = 0; i < hull.Length; i++)
        {
            var from = hull[i];
            var to = hull[(i + 1) % hull.Length];
            var dx = (double)to.X - from.X;
            var dy = (double)to.Y - from.Y;
            var span = (dx * dx) + (dy * dy);
            // The projection is clamped to the segment. A near-zero edge uses its start point
            // instead of dividing by zero.
            var t = span < 1e-9 ? 0d : Math.Max(0d, Math.Min(1d, ((((double)point.X - from.X) * dx) + (((double)point.Y - from.Y) * dy)) / span));
            var candidateX = from.X + (t * dx);
            var candidateY = from.Y + (t * dy);
            var squared = ((candidateX - point.X) * (candidateX - point.X)) + ((candidateY - point.Y) * (candidateY - point.Y));
            if (squared < bestSquared) { bestSquared = squared; best = ((float)candidateX, (float)candidateY); }
        }
        return best;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static double Turn((float X, float Y) a, (float X, float Y) b, (float X, float Y) c) => (((double)b.X - a.X) * ((double)c.Y - a.Y)) - (((double)b.Y - a.Y) * ((double)c.X - a.X));
}
