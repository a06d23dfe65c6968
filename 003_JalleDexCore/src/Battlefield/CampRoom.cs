using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How much room the pitched camp has, measured from where the army sits. It is how far the
/// army can go in each of the four directions before it is outside the camp boundary.
/// </summary>
public sealed record CampRoom(float Left, float Right, float Ahead, float Behind)
{
    /// <summary>
    /// Shared tolerance for lengths that count as zero, for edges parallel to a walk, and for the
    /// slack allowed at an edge's ends.
    /// </summary>
    const float Epsilon = 0.0001f;

    /// <summary>
    /// How wide the room is across, from one edge to the other.
    /// </summary>
    public float Width => Left + Right;

    /// <summary>
    /// Where a line of men can sit across. It takes where they would stand if nothing were
    /// in the way and how wide the line is.
    /// </summary>
    /// <remarks>
    /// Half the frontage is kept off each edge, so no part of the line is pushed past an
    /// edge. When the camp is narrower than the line needs, the line is put through the
    /// middle instead of being pinned against whichever edge it drifts toward.
    /// </remarks>
    public float Fit(float across, float frontage)
    {
        // Math.Max passes NaN through, so NaN is caught first and read as no frontage. A negative
        // frontage also reads as none.
        float half = double.IsNaN(frontage) ? 0f : Math.Max(0f, frontage) / 2f;
        // With Left 30, Right 10 and frontage 20, the line's middle is held between 0 and 20. A
        // frontage of 40 or more puts it at 10, the middle of the span. At exactly the width both
        // branches give the same spot.
        return 2f * half >= Width
            ? (Left - Right) / 2f
            : Math.Min(Math.Max(across, half - Right), Left - half);
    }

    /// <summary>
    /// The room within a boundary of points, from the point the army sits at and facing the
    /// way it points.
    /// </summary>
    /// <remarks>
    /// Each of the four directions is walked from the point the army sits at. The distance
    /// travelled before the walk leaves the boundary is the room that way. The boundary is
    /// read as the convex shape that holds every point of it. Nothing is given when either
    /// direction has no length, when the boundary has fewer than three usable points, or
    /// when a walk never leaves the shape.
    /// </remarks>
    public static CampRoom Measure(
        IReadOnlyList<(float X, float Y)> boundary,
        (float X, float Y) at,
        (float X, float Y) forward,
        (float X, float Y) left)
    {
        // Directions are scaled to length one so that Reach gives distances in metres.
        if (boundary == null || !Unit(forward, out var ahead) || !Unit(left, out var sideways))
        {
            return null;
        }

        // Fewer than three hull points enclose no area. Points all on one line leave two.
        var hull = Hull(boundary);
        if (hull.Count < 3)
        {
            return null;
        }

        var toBehind = (-ahead.X, -ahead.Y);
        var toRight = (-sideways.X, -sideways.Y);
        // Left is walked along the given left direction and right along its reverse, in the order
        // the record takes them.
        var reach = Reach(hull, at, sideways);
        var right = Reach(hull, at, toRight);
        var front = Reach(hull, at, ahead);
        var rear = Reach(hull, at, toBehind);
        // If any direction fails, as when the army sits outside the shape, there is no room at all
        // rather than a partial one.
        if (reach == null || right == null || front == null || rear == null)
        {
            return null;
        }

        return new CampRoom(reach.Value, right.Value, front.Value, rear.Value);
    }

    /// <summary>
    /// The spot an allied troop is put at, measured from the player's army, for the start
    /// it asks for.
    /// </summary>
    /// <remarks>
    /// Behind puts the troop back by the player's depth plus twenty metres. Front puts it
    /// ahead by its own depth plus twenty metres, where the camp has room for that.
    /// Otherwise the troop goes ten metres beside the player's army. It goes left when
    /// there is room there, then right, and behind when neither side has room.
    /// </remarks>
    public static CampSpot PlaceTheAlly(AllyStart wanted, CampRoom room,
        float playerAcross, float playerFrontage, float playerDepth,
        float allyFrontage, float allyDepth)
    {
        // Built first because it is both the answer for Behind and the last resort for the other
        // starts.
        var behind = new CampSpot(
            CampPlace.Behind, room?.Fit(playerAcross, allyFrontage) ?? playerAcross, -(playerDepth + 20f));
        if (wanted == AllyStart.Behind)
        {
            return behind;
        }

        if (wanted == AllyStart.Front)
        {
            var forward = allyDepth + 20f;
            // With no room known, the front is always granted.
            if (room == null || forward <= room.Ahead)
            {
                return new CampSpot(
                    CampPlace.Ahead, room?.Fit(playerAcross, allyFrontage) ?? playerAcross, forward);
            }
        }

        // Left is the positive side. With the player at 0, player frontage 40 and ally frontage
        // 30, the ally's middle is at 20 + 10 + 15 = 45 and its far edge is at 60, which must not
        // pass Left.
        var across = playerAcross + playerFrontage / 2f + 10f + allyFrontage / 2f;
        if (room == null || across + allyFrontage / 2f <= room.Left)
        {
            return new CampSpot(CampPlace.Left, across, 0f);
        }

        across = playerAcross - playerFrontage / 2f - 10f - allyFrontage / 2f;
        // Room is never null here, since a null room returned at the left test. The ally's far
        // edge lies allyFrontage/2 - across to the right.
        if (allyFrontage / 2f - across <= room.Right)
        {
            return new CampSpot(CampPlace.Right, across, 0f);
        }

        return behind;
    }

    /// <summary>
    /// The direction scaled to a length of one. Gives nothing when the direction has no
    /// usable length.
    /// </summary>
    static bool Unit((float X, float Y) direction, out (float X, float Y) unit)
    {
        var size = (float)Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        if (float.IsNaN(size) || float.IsInfinity(size) || size < Epsilon)
        {
            unit = (0, 0);
            return false;
        }

        unit = (direction.X / size, direction.Y / size);
        return true;
    }

    /// <summary>
    /// The points that no other points lie out past, in order round the shape. They are
    /// found by the monotone chain walk. Points that are not finite numbers are left out.
    /// </summary>
    static List<(float X, float Y)> Hull(IReadOnlyList<(float X, float Y)> points)
    {
        var distinct = points
            .Where(p => !float.IsNaN(p.X) && !float.IsNaN(p.Y)
                && !float.IsInfinity(p.X) && !float.IsInfinity(p.Y))
            .Distinct()
            .OrderBy(p => p.X)
            .ThenBy(p => p.Y)
            .ToList();
        // Fewer than three distinct points are handed back as they are, and the caller rejects
        // them.
        if (distinct.Count < 3)
        {
            return distinct;
        }

        var hull = new List<(float X, float Y)>();
        // The lower chain is walked by rising X, and the upper chain by the same points reversed.
        foreach (var chain in new[] { distinct, distinct.AsEnumerable().Reverse().ToList() })
        {
            // Each chain only pops its own points, never those of the chain before it.
            var start = hull.Count;
            foreach (var point in chain)
            {
                // A turn that is not strictly counterclockwise is dropped, so points in line along
                // an edge are left out.
                while (hull.Count >= start + 2 && Cross(
                    Minus(hull[hull.Count - 1], hull[hull.Count - 2]), Minus(point, hull[hull.Count - 2])) <= 0f)
                {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(point);
            }

            // Each chain's last point begins the other chain, so it is dropped to keep it from
            // being listed twice.
            hull.RemoveAt(hull.Count - 1);
        }

        return hull;
    }

    /// <summary>
    /// How far along the ray the shape is reached, the starting point being inside it.
    /// </summary>
    /// <remarks>
    /// The nearest crossing ahead of the starting point counts. A direction that never
    /// crosses an edge gives nothing, whether it runs along an edge or away from the shape.
    /// </remarks>
    static float? Reach(
        List<(float X, float Y)> hull,
        (float X, float Y) at,
        (float X, float Y) direction)
    {
        float? reach = null;
        for (var i = 0; i < hull.Count; i++)
        {
            var start = hull[i];
            var side = Minus(hull[(i + 1) % hull.Count], start);
            var across = Cross(direction, side);
            if (Math.Abs(across) < Epsilon)
            {
                continue;
            }

            var relative = Minus(start, at);
            // Distance along the ray. It is in metres because the direction has length one.
            var along = Cross(relative, side) / across;
            // Where the crossing falls on the edge, from 0 at its start to 1 at its end. The slack
            // keeps hits that land on a corner.
            var places = Cross(relative, direction) / across;
            // Written negated so a NaN result is skipped too.
            if (!(along >= 0f && places >= -Epsilon && places <= 1f + Epsilon))
            {
                continue;
            }

            // At a corner two edges give the same crossing, and the nearest is kept.
            if (reach == null || along < reach.Value)
            {
                reach = along;
            }
        }

        return reach;
    }

    static (float X, float Y) Minus((float X, float Y) a, (float X, float Y) b)
        => (a.X - b.X, a.Y - b.Y);

    static float Cross((float X, float Y) a, (float X, float Y) b) => a.X * b.Y - a.Y * b.X;
}
