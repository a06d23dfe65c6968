using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Finds clear ground for a body that crowds one of the army's other bodies: it steps out five metres
/// at a time to sixty, sixteen ways around at each distance, and takes a candidate that crowds no
/// other body and that the walkable test, when given, allows. When no candidate passes, the body
/// stands where it was ordered.
/// </summary>
public static class ClearGround
{
    /// <summary>The room one body keeps clear of the others, in metres.</summary>
    public const float RoomMetres = 1f;

    /// <summary>How far sideways a body steps on rough ground, in metres.</summary>
    public const float KeptMetres = 5f;

    /// <summary>How far apart the tested distances are, in metres.</summary>
    public const float StepMetres = 5f;

    /// <summary>How far from the body's own ground the search looks, in metres.</summary>
    public const float MostMetres = 60f;

    /// <summary>How many ways around each distance tests.</summary>
    public const int Ways = 16;

    /// <summary>
    /// The body's ground: its ordered front when it crowds no other body, or the nearest clear ground
    /// found around it.
    /// </summary>
    /// <param name="front">Where the horse wants its front.</param>
    /// <param name="forward">Which way the horse faces; a zero, non-finite or unknown facing is no body.</param>
    /// <param name="width">From one hip to the other, in metres.</param>
    /// <param name="depth">Nose to haunches, in metres.</param>
    /// <param name="ours">The same army's other live bodies.</param>
    /// <param name="walkable">Whether the way from the front to a candidate can be walked, or null to allow every candidate.</param>
    /// <param name="inside">Which of <paramref name="ours"/> the body crowds at its front, or -1.</param>
    public static Spot Of(
        Spot front,
        Spot forward,
        float width,
        float depth,
        IReadOnlyList<AdvanceBody> ours,
        Func<Spot, Spot, bool>? walkable,
        out int inside)
    {
        // The crowding check at the ordered front keeps only RoomMetres clear; inside is set
        // before any early return.
        inside = Among(front, forward, width, depth, ours, RoomMetres);
        if (inside < 0)
        {
            return front;
        }
        // Among already answers -1 for a facing with no direction, so here this only unwraps the
        // unit facing.
        if (Unit(forward) is not { } facing)
        {
            return front;
        }
        // The first pass tries every distance before the second begins, so a clear spot that is
        // not ahead at 60 m beats a clear spot ahead at 5 m.
        foreach (bool left in new[] { true, false })
        {
            // Twelve rings: 5, 10 … 60 m. The small margin keeps the 60 m ring if the float sum
            // drifts.
            for (float distance = StepMetres; distance <= MostMetres + 0.001f; distance += StepMetres)
            {
                Spot? chosen = null;
                float betterPull = float.MaxValue;

                // Sixteen directions 22.5° apart; on the 5 m ring neighbouring candidates are
                // about 1.95 m apart.
                for (int step = 0; step < Ways; step++)
                {
                    double angle = 2.0 * Math.PI * step / Ways;
                    Spot around = new(
                        (float)Math.Cos(angle) * distance,
                        (float)Math.Sin(angle) * distance);

                    // The first pass takes only candidates that do not lie ahead of the body, the
                    // second only those that do; within a pass the lowest pull wins.
                    float pull = Dot(around, facing);
                    if (left ? pull > 0.001f : pull <= 0.001f)
                    {
                        continue;
                    }
                    // On equal pull the first direction tested keeps its place.
                    if (pull >= betterPull)
                    {
                        continue;
                    }
                    // A candidate must keep StepMetres (5 m) clear of every body, far more than
                    // the 1 m checked at the front.
                    if (Among(
                            new Spot(front.X + around.X, front.Y + around.Y),
                            facing,
                            width,
                            depth,
                            ours,
                            StepMetres) >= 0
                        || walkable is not null && !walkable(front, new Spot(front.X + around.X, front.Y + around.Y)))
                    {
                        continue;
                    }
                    chosen = new Spot(front.X + around.X, front.Y + around.Y);
                    betterPull = pull;
                }
                // The nearest ring with any passing candidate ends the search.
                if (chosen is { } clear)
                {
                    return clear;
                }
            }
        }
        // When nothing passes, inside still names the crowded body.
        return front;
    }

    /// <summary>
    /// Which of the army's other bodies the body standing at the front and facing this way overlaps,
    /// with <paramref name="room"/> kept between them. -1 when no body is crowded.
    /// </summary>
    /// <param name="front">Where the horse wants its front.</param>
    /// <param name="forward">Which way the horse faces; a zero, non-finite or unknown facing is no body.</param>
    /// <param name="width">From one hip to the other, in metres.</param>
    /// <param name="depth">Nose to haunches, in metres.</param>
    /// <param name="ours">The same army's other live bodies.</param>
    /// <param name="room">The room each body keeps clear of the other, in metres.</param>
    /// <returns>Which of <paramref name="ours"/> crowds it, or -1.</returns>
    public static int Among(
        Spot front,
        Spot forward,
        float width,
        float depth,
        IReadOnlyList<AdvanceBody> ours,
        float room = RoomMetres)
    {
        if (ours is null)
        {
            throw new ArgumentNullException(nameof(ours));
        }
        // A body with no direction, or with a non-finite front, crowds nothing.
        if (Unit(forward) is not { } facing || !Finite(front))
        {
            return -1;
        }
        Spot facingSide = new(facing.Y, -facing.X);
        // A non-finite width or depth counts as 0, and so does a negative one.
        float facingHalfWidth = Math.Max(0f, Sane(width)) / 2f;
        float facingHalfDepth = Math.Max(0f, Sane(depth)) / 2f;
        // Half the depth behind the front: the middle of the rectangle, which every later test
        // measures from.
        Spot facingCorner = new(
            front.X - facing.X * facingHalfDepth,
            front.Y - facing.Y * facingHalfDepth);
        for (int index = 0; index < ours.Count; index++)
        {
            AdvanceBody body = ours[index];
            // Other bodies with no men, or with non-finite or directionless data, are skipped
            // rather than sanitised.
            if (body.Men <= 0 || !Finite(body.Front) || Unit(body.Facing) is not { } bodyFacing
                || !Finite(body.Width) || !Finite(body.Depth))
            {
                continue;
            }
            Spot bodySide = new(bodyFacing.Y, -bodyFacing.X);
            float bodyHalfWidth = Math.Max(0f, body.Width) / 2f;
            float bodyHalfDepth = Math.Max(0f, body.Depth) / 2f;
            Spot bodyCorner = new(
                body.Front.X - bodyFacing.X * bodyHalfDepth,
                body.Front.Y - bodyFacing.Y * bodyHalfDepth);
            Spot between = new(bodyCorner.X - facingCorner.X, bodyCorner.Y - facingCorner.Y);

            // Two bodies overlap exactly when no straight line separates them (the separating axis
            // theorem): one test per side of both bodies, with the room added to the gap.
            bool clear = false;
            foreach (Spot axis in new[] { facing, facingSide, bodyFacing, bodySide })
            {
                // The two rectangles' half extents projected on the axis. For example, two bodies
                // side by side and facing the same way, each 4 m wide, reach 2 + 2 = 4 m on the
                // side axis, so with 1 m of room their middles must be at least 5 m apart.
                float reach =
                    Math.Abs(Dot(axis, facing)) * facingHalfDepth
                    + Math.Abs(Dot(axis, facingSide)) * facingHalfWidth
                    + Math.Abs(Dot(axis, bodyFacing)) * bodyHalfDepth
                    + Math.Abs(Dot(axis, bodySide)) * bodyHalfWidth;
                // A gap exactly equal to reach plus room counts as clear.
                if (Math.Abs(Dot(between, axis)) >= reach + room)
                {
                    clear = true;
                    break;
                }
            }
            if (!clear)
            {
                // The lowest crowded index is reported, even when several bodies are crowded.
                return index;
            }
        }
        return -1;
    }

    private static Spot? Unit(Spot value)
    {
        float length = (float)Math.Sqrt(value.X * value.X + value.Y * value.Y);
        // A length of 1e-4 or less counts as no direction.
        return Finite(value) && length > 1e-4f ? new Spot(value.X / length, value.Y / length) : null;
    }

    private static float Dot(Spot one, Spot other) => one.X * other.X + one.Y * other.Y;

    private static bool Finite(Spot value) => Finite(value.X) && Finite(value.Y);

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static float Sane(float value) => Finite(value) ? value : 0f;
}
