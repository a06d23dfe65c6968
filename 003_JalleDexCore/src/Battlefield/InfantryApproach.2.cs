/*
 * Plans how an infantry body closes on and makes contact with a target body, treating each body as
 * a rectangle that hangs back from its front edge along its facing. Plan picks a span on one face
 * of the target that stays clear of other claims, optionally within a lane and a shift budget. It
 * then returns a bounded turn step, a move to a staging point or a move to the contact, or it
 * refuses with the held pose and records a reason in an optional diagnostic. ClashGoal and
 * DressingGoal build per-step goals through FormedGoalWithBlockage, which caps forward travel and
 * accepts a goal only when the collision and route checks pass. Every collision test goes through
 * ClearTurnWithBlocker, which projects the corners of the body before and after the move against
 * each obstacle.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// A body occupies Front to Front − Facing·Depth along its facing, and Width/2 to either side of
/// that line; Facing need not be normalised because every use goes through Unit.
/// </summary>
public static class InfantryApproach
{
    /// <summary>
    /// Compared in radians (3·π/180 ≈ 0.0524); a turn at or under this counts as already facing the
    /// desired way.
    /// </summary>
    public const float FacingToleranceDegrees = 3f;
    public const float CentredMetres = 1f;

    /// <summary>
    /// Distance outward from the chosen contact point at which Plan places the staging goal before
    /// the final closing move.
    /// </summary>
    private const float StageMetres = 5.5f;

    /// <summary>
    /// Computes one bounded turn step towards desiredFacing. It returns false, leaving the out
    /// values at the current pose, on invalid input, when the turn is within tolerance, or when the
    /// swept area hits a friend.
    /// </summary>
    public static bool TryDressAt(AdvanceBody own, Spot desiredFacing, float seconds, float pace,
        IReadOnlyList<AdvanceBody> friends, out Spot place, out Spot facing)
    {
        place = own.Front;
        facing = own.Facing;
        if (!Body(own) || !Finite(desiredFacing) || !Finite(Length(desiredFacing)) || Length(desiredFacing) < .5f
            || !Finite(seconds) || seconds <= 0 || !Finite(pace) || pace <= 0) return false;
        Spot current = Unit(own.Facing);
        Spot desired = Unit(desiredFacing);
        // Signed angle from current to desired in (−π, π]: the cross product gives the sine and
        // the dot gives the cosine, so a positive value is a counter-clockwise turn and matches
        // Rotate.
        float turn = (float)Math.Atan2(current.X * desired.Y - current.Y * desired.X, Dot(current, desired));
        if (Math.Abs(turn) <= FacingToleranceDegrees * Math.PI / 180) return false;
        // Half the footprint diagonal, which is the radius the corners sweep about the pivot; the
        // corner path, not the front, limits how far one step may turn.
        float radius = (float)Math.Sqrt(own.Width * own.Width + own.Depth * own.Depth) / 2;
        Spot pivot = Add(own.Front, Scale(current, -own.Depth / 2));
        if (!Finite(radius) || radius <= 0 || !Finite(pivot)) return false;
        // The corner may travel at most 2 m, and at most one second of pace, whatever the value of
        // seconds.
        float travel = Math.Min(2, pace * Math.Min(seconds, 1));
        // The turn angle at which the corner chord equals travel is 2·asin(travel/2r). Example:
        // width 10 and depth 4 give r ≈ 5.385; pace 1.5 for 0.5 s gives travel 0.75, so at most
        // about 0.139 rad (8°) is turned, with the sign of turn.
        float willBeTurned = Math.Min(Math.Abs(turn),
            2 * (float)Math.Asin(Math.Min(1, travel / (2 * radius)))) * Math.Sign(turn);
        Spot aim = Rotate(current, willBeTurned);
        // Front is re-derived from the pivot so that the body rotates about the point half its
        // depth behind the front, rather than about the front edge.
        var step = own with { Front = Add(pivot, Scale(aim, own.Depth / 2)), Facing = aim };
        // The padding adds the arc's sagitta r(1−cos(θ/2)), which is how far the corner path
        // bulges past the chord between the two poses; for the example above that is about 0.013 +
        // 0.03 m.
        if (!Body(step)
            || !ClearTurn(own, step, friends, radius * (1 - (float)Math.Cos(willBeTurned / 2)) + 0.03f)) return false;
        place = step.Front;
        facing = aim;
        return true;
    }

    public static Spot FormedGoal(AdvanceBody own, AdvanceBody target, Spot pose, Spot facing, float lookAhead,
        IReadOnlyList<AdvanceBody> friends)
        => FormedGoalWithBlockage(own, target, pose, facing, lookAhead, friends, out _);

    /// <summary>
    /// Moves forward along the current facing by at most lookAhead, stopping short of the target
    /// front's projection, and sideways fully onto pose's lateral line. Example: front (0,0),
    /// facing (0,1), lookAhead 2, target front (1,10) and pose (3,5) give (3,2). It returns
    /// own.Front, with blocked true, when the goal is rejected.
    /// </summary>
    private static Spot FormedGoalWithBlockage(AdvanceBody own, AdvanceBody target, Spot pose, Spot facing,
        float lookAhead, IReadOnlyList<AdvanceBody> friends, out bool blocked)
    {
        // Starts true, so the invalid-input exit also reports a blockage.
        blocked = true;
        if (!Body(own) || !Body(target) || !Finite(pose) || !Finite(facing) || !Finite(lookAhead) || lookAhead <= 0)
            return own.Front;
        Spot advance = Unit(own.Facing);
        Spot lateral = Right(advance);
        // Clamped at zero, so a target front that is already behind yields no forward advance and
        // never a backward one.
        float gap = Math.Max(0, Dot(Subtract(target.Front, own.Front), advance));
        float lead = Dot(Subtract(pose, own.Front), lateral);
        Spot destination = Add(own.Front, Add(Scale(advance, Math.Min(lookAhead, gap)), Scale(lateral, lead)));
        var step = own with { Front = destination, Facing = facing };
        // True when the new facing has any component across the current advance; a pure reversal
        // or an unchanged heading skips the sweep check.
        bool turns = Math.Abs(Dot(lateral, Unit(facing))) > 1e-5f;
        // The goal must pass three checks in turn: the body at the goal is clear of friends, the
        // sweep from the current pose is clear when the heading changes, and
        // LocalFootAssault.ClearRoute accepts the path.
        bool clear = Body(step) && ClearTurn(step, step, friends, 0.03f)
                     && (!turns || ClearTurn(own, step, friends, 0.03f))
                     && LocalFootAssault.ClearRoute(own, destination, friends);
        blocked = !clear;
        return clear ? destination : own.Front;
    }

    /// <summary>
    /// Only for a Front contact does it shorten the look-ahead, so that the remaining turn can
    /// finish before the body reaches the contact; every other case passes lookAhead through
    /// unchanged to FormedGoal.
    /// </summary>
    public static Spot DressingGoal(AdvanceBody own, AdvanceBody target, InfantryContactFace face, Spot pose,
        Spot facing, float seconds, float pace, float lookAhead, IReadOnlyList<AdvanceBody> friends)
    {
        float speed = lookAhead;
        if (face == InfantryContactFace.Front && Body(own) && Body(target)
            && Finite(seconds) && seconds > 0 && Finite(pace) && pace > 0)
        {
            // The heading needed to face the target's front squarely, which is the reverse of the
            // target's facing.
            Spot front = Scale(Unit(target.Facing), -1);
            Spot advance = Unit(own.Facing);
            float turn = Math.Max(0,
                (float)Math.Acos(Math.Max(-1, Math.Min(1, Dot(advance, front)))) - FacingToleranceDegrees
                * (float)Math.PI / 180);
            float radius = (float)Math.Sqrt(own.Width * own.Width + own.Depth * own.Depth) / 2;
            float travel = Math.Min(2, pace * Math.Min(seconds, 1));
            // The branch applies only when the chord that the corner covers over the remaining
            // turn is longer than one look-ahead step.
            if (Finite(radius) && radius > 0 && 2 * radius * Math.Sin(turn / 2) > lookAhead)
            {
                float willBeTurned = 2
                    * (float)Math.Asin(Math.Min(1, travel / (2 * radius)));
                // The number of steps needed times seconds. Example: r 5.385 and travel 1.5 give
                // about 0.279 rad per step, so a remaining turn of 1 rad takes about 3.58 s when
                // seconds is 1.
                float time = willBeTurned > 1e-6f
                    ? turn / willBeTurned * seconds
                    : 0;
                // Slow the advance so the turn completes before the remaining
                // distance to the contact is used up.
                float remaining = Dot(Subtract(target.Front, own.Front), front)
                    - 4.5f - 0.5f;
                // Continuing the example with remaining 5 m and pace 1.5: 5/3.58 ≈ 1.40 < 1.5, so
                // the minimum is max(0.75, 1.40) = 1.40 and speed becomes min(lookAhead, 1.40).
                // The half-pace floor keeps the advance from stalling.
                if (remaining > 0 && time > seconds && remaining / time < pace)
                {
                    float minimum = Math.Max(pace * seconds * .5f, remaining / time * seconds);
                    speed = Math.Min(lookAhead, minimum);
                }
            }
        }
        return FormedGoal(own, target, pose, facing, speed, friends);
    }

    public static InfantryApproachPlan ClashGoal(AdvanceBody own, AdvanceBody target, InfantryContactFace face,
        InfantryContactSpan? admitted, float lookAhead, IReadOnlyList<AdvanceBody> friends)
        => ClashGoalWithBlockage(own, target, face, admitted, lookAhead, friends, out _);

    /// <summary>
    /// Places the body square against the chosen face of the target. The contact centre comes from
    /// a matching admitted span, or else from the body's own offset along the face. It is clamped
    /// so that a contact as wide as the body fits the face, and the step goal comes from
    /// FormedGoalWithBlockage. The stage is Clashing even when that goal is own.Front because the
    /// path is blocked.
    /// </summary>
    public static InfantryApproachPlan ClashGoalWithBlockage(AdvanceBody own, AdvanceBody target,
        InfantryContactFace face, InfantryContactSpan? admitted, float lookAhead, IReadOnlyList<AdvanceBody> friends,
        out bool blocked)
    {
        Spot defender = Unit(target.Facing);
        Spot defenderRight = Right(defender);
        // `frontal` is true for the Right and Left faces; for those, positions run along the
        // target's facing axis, from the front corner (0) back to −Depth.
        bool frontal = face == InfantryContactFace.Right || face == InfantryContactFace.Left;
        Spot outward = face switch
        {
            InfantryContactFace.Right => defenderRight,
            InfantryContactFace.Left => Scale(defenderRight, -1),
            InfantryContactFace.Rear => Scale(defender, -1),
            _ => defender,
        };
        Spot across = frontal ? defender : defenderRight;
        Spot center = target.Front;
        if (face == InfantryContactFace.Rear)
        {
            // The Rear face lies Depth behind the front edge, since Corners places the tail there.
            center = Add(center, Scale(defender, -target.Depth));
        }
        else if (frontal)
        {
            // Right/Left targets are finite segments at the adjacent front
            // corner, not an unbounded line along the front.
            float outboardFromFront = face == InfantryContactFace.Right
                ? target.Width / 2 : -target.Width / 2;
            center = Add(center, Scale(defenderRight, outboardFromFront));
        }
        float minimum = frontal ? -target.Depth : -target.Width / 2;
        float maximum = frontal ? 0 : target.Width / 2;
        // Use the individual footprint's own edge, never the wider rank
        // spacing.
        float width = Math.Min(own.Width, maximum - minimum);
        // Without a matching span, the current offset is the projection of own.Front onto the face
        // axis, measured from the face centre.
        float alongCurrent = admitted is { Target: var admittedTarget, Face: var admittedFace } span
            && admittedTarget == target.Id && admittedFace == face
            ? (span.Minimum + span.Maximum) / 2
            : Dot(Subtract(own.Front, center), across);
        // An admitted span is held only for this target and face, and its
        // centre is kept inside the face.
        float desired = Math.Max(minimum + width / 2, Math.Min(maximum - width / 2, alongCurrent));
        Spot destination = Add(center, Scale(across, desired));
        Spot facing = Scale(outward, -1);
        // Anchoring a copy of the target at the destination makes gap the forward distance to the
        // contact point itself. Because the own copy already carries the final facing, lateral is
        // exactly perpendicular to facing, so the sweep check in FormedGoalWithBlockage is
        // skipped.
        var anchored = target with { Front = destination };
        var front = own with { Facing = facing };
        Spot geometric = FormedGoalWithBlockage(front, anchored, destination, facing, lookAhead, friends,
            out blocked);
        return new InfantryApproachPlan(geometric, facing, InfantryApproachStage.Clashing,
            new InfantryContactSpan(target.Id, face, desired - width / 2, desired + width / 2));
    }

    /// <summary>When the approach withholds capture, capture is allowed only
    /// once at least half of the front files are near.</summary>
    public static bool MayCapture(InfantryApproachPlan? approach, int nearFrontFiles, int totalFrontFiles)
        => approach is not { AllowsCapture: false } || totalFrontFiles > 0 && nearFrontFiles > 0
            && nearFrontFiles * 2 >= totalFrontFiles;

    /// <summary>Claims the span of the face that a body touches, or null when
    /// it touches none.</summary>
    public static InfantryContactSpan? ClaimFor(AdvanceBody own, AdvanceBody target)
    {
        // Uses the same face geometry as Plan and ClashGoalWithBlockage, so the spans it returns
        // share their coordinates with Plan's claims.
        if (!Body(own) || !Body(target)) return null;
        var face = FaceFrom(own, target);
        Spot defender = Unit(target.Facing);
        Spot across = Right(defender);
        bool frontal = face is InfantryContactFace.Left or InfantryContactFace.Right;
        Spot axis = frontal ? defender : across;
        Spot center = target.Front;
        if (face == InfantryContactFace.Rear) center = Add(center, Scale(defender, -target.Depth));
        else if (frontal) center = Add(center,
            Scale(across, face == InfantryContactFace.Right ? target.Width / 2 : -target.Width / 2));
        float minimum = frontal ? -target.Depth : -target.Width / 2;
        float maximum = frontal ? 0 : target.Width / 2;
        Spot forward = Unit(own.Facing);
        // The position along the face axis of the point half the body's depth behind its front.
        float sternCenter = Dot(Subtract(Add(own.Front, Scale(forward, -own.Depth / 2)), center), axis);
        // Half the length of the body's rectangle projected onto the face axis. A body squarely
        // facing the Front face projects only its half width; one turned 90° projects its half
        // depth.
        float extent = Math.Abs(Dot(Right(forward), axis)) * own.Width / 2
                       + Math.Abs(Dot(forward, axis)) * own.Depth / 2;
        float lower = Math.Max(minimum, sternCenter - extent);
        float upper = Math.Min(maximum, sternCenter + extent);
        // The projected interval is clipped to the face. Example: a face from −10 to 10 and a body
        // 8 wide centred at 8 give 4 to 10. An interval that falls wholly outside the face gives
        // null.
        return upper > lower ? new InfantryContactSpan(target.Id, face, lower, upper) : null;
    }

    /// <summary>
    /// Plans one step of the approach to a face. In order it validates the input, resolves the face
    /// geometry, narrows the contact by the lane, cuts claimed spans out of the face, picks the
    /// legal centre nearest preferredFront, and checks the final body. It then either turns in
    /// place, moves to staging or moves to contact. Every failure returns the held plan and records
    /// the reason when a diagnostic is given.
    /// </summary>
    public static InfantryApproachPlan Plan(
        AdvanceBody own, AdvanceBody target, InfantryContactFace face, Spot preferredFront,
        float seconds, float pace, IReadOnlyList<AdvanceBody> obstacles,
        IReadOnlyList<InfantryContactSpan> claims,
        float allowedAcrossShift = float.PositiveInfinity, InfantryApproachLane? lane = null,
        InfantryApproachDiagnostic? diagnostic = null)
    {
        // The held plan keeps the body where it is with a zero span; after a span is chosen,
        // refusals carry that span instead.
        diagnostic?.Reset();
        var held = new InfantryApproachPlan(own.Front, own.Facing, InfantryApproachStage.Blocked,
            new InfantryContactSpan(target.Id, face, 0, 0));
        // seconds may be zero, unlike pace; a zero step then turns by nothing.
        if (!Body(own) || !Body(target) || !Finite(preferredFront) || !Finite(seconds) || seconds < 0
            || !Finite(pace) || pace <= 0 || float.IsNaN(allowedAcrossShift) || allowedAcrossShift < 0)
            return Refuse(held, diagnostic, InfantryApproachRefusal.InvalidInput);
        Spot defender = Unit(target.Facing);
        Spot defenderRight = Right(defender);
        Spot targetCenter;
        Spot outward;
        Spot across;
        float minimum;
        float maximum;
        switch (face)
        {
            case InfantryContactFace.Right:
                targetCenter = Add(target.Front, Scale(defenderRight, target.Width / 2));
                outward = defenderRight;
                across = defender;
                minimum = -target.Depth;
                maximum = 0;
                break;
            case InfantryContactFace.Left:
                targetCenter = Add(target.Front, Scale(defenderRight, -target.Width / 2));
                outward = Scale(defenderRight, -1);
                across = defender;
                minimum = -target.Depth;
                maximum = 0;
                break;
            case InfantryContactFace.Rear:
                targetCenter = Add(target.Front, Scale(defender, -target.Depth));
                outward = Scale(defender, -1);
                across = defenderRight;
                minimum = -target.Width / 2;
                maximum = target.Width / 2;
                break;
            default:
                targetCenter = target.Front;
                outward = defender;
                across = defenderRight;
                minimum = -target.Width / 2;
                maximum = target.Width / 2;
                break;
        }
        // A face shorter than 0.5 m is refused before any span is sought.
        if (maximum - minimum < .5f) return Refuse(held, diagnostic, InfantryApproachRefusal.FaceTooSmall);
        // Bodies have physical breadth, not center-point size: the contact
        // segment is as wide as the body, capped by the face itself.
        float width = Math.Min(own.Width, maximum - minimum);
        float preferredAcross = Dot(Subtract(preferredFront, targetCenter), across);
        if (diagnostic is not null)
        {
            diagnostic.ContactWidth = width;
            diagnostic.DesiredCentre = preferredAcross;
        }
        // An optional lane further limits where the contact centre may fall.
        float constrainedMin = float.NegativeInfinity, constrainedMax = float.PositiveInfinity;
        if (lane is { } requestedLane)
        {
            Spot lineUnit = Unit(requestedLane.Across);
            Spot sideOutward = Scale(outward, -1);
            // The offset from the lane origin of the body's centre point when its front sits at
            // the face centre facing inward, which is the reference for chosen = 0.
            Spot ownStern = Subtract(Add(targetCenter, Scale(sideOutward, -own.Depth / 2)), requestedLane.Origin);
            // Footprint extent along the lane at the final heading.
            float ownHalf = Math.Abs(Dot(Right(sideOutward), lineUnit)) * own.Width / 2
                + Math.Abs(Dot(sideOutward, lineUnit)) * own.Depth / 2;
            if (!Finite(requestedLane.Origin) || !Finite(requestedLane.Across) || !Finite(Length(requestedLane.Across))
                || Length(requestedLane.Across) < .5f || float.IsNaN(requestedLane.Minimum)
                || float.IsNaN(requestedLane.Maximum) || float.IsPositiveInfinity(requestedLane.Minimum)
                || float.IsNegativeInfinity(requestedLane.Maximum) || requestedLane.Minimum > requestedLane.Maximum)
                return Refuse(held, diagnostic, InfantryApproachRefusal.InvalidLane);
            // The lane must hold the body's full projected length, with 0.001 of slack.
            if (requestedLane.Maximum - requestedLane.Minimum + 0.001f < ownHalf * 2)
                return Refuse(held, diagnostic, InfantryApproachRefusal.LaneTooNarrow);
            float ownCenter = Dot(ownStern, lineUnit);
            // How far the body moves along the lane for each metre of shift along the face. Near
            // zero the lane runs square to the face, so a shift cannot change the fit and only a
            // fixed-position check applies.
            float componentPerUnit = Dot(across, lineUnit);
            // Returned span coordinates are square to `outward`, not 1:1 along
            // the public lane vector.
            if (Math.Abs(componentPerUnit) < 0.0001f)
            {
                if (ownCenter - ownHalf < requestedLane.Minimum || ownCenter + ownHalf > requestedLane.Maximum)
                    return Refuse(held, diagnostic, InfantryApproachRefusal.OutsideLane);
            }
            else
            {
                // Solves for the face offsets at which the body's ends meet the lane ends.
                // Example: factor −1, lane −10 to 10, half 2 and centre 3 give a = 11 and b = −5,
                // so the contact centre is limited to −5 to 11.
                float a = (requestedLane.Minimum + ownHalf - ownCenter) / componentPerUnit;
                float b = (requestedLane.Maximum - ownHalf - ownCenter) / componentPerUnit;
                constrainedMin = Math.Min(a, b);
                constrainedMax = Math.Max(a, b);
            }
        }
        // Each claim on the same target and face removes its span plus 3 m on both sides. Example:
        // a face from −10 to 10 with a claim from −1 to 1 leaves windows −10 to −4 and 4 to 10.
        var allowed = new List<(float Minimum, float Maximum)> { (minimum, maximum) };
        foreach (InfantryContactSpan claim in claims)
        {
            if (claim.Target != target.Id || claim.Face != face) continue;
            // The loop walks backwards because it removes the current window; pieces appended at
            // the end are not revisited, and they already lie clear of this claim.
            for (int i = allowed.Count - 1; i >= 0; i--)
            {
                var current = allowed[i];
                float claimed = claim.Minimum - 3f;
                float claimedEnd = claim.Maximum + 3f;
                if (claimedEnd <= current.Minimum || claimed >= current.Maximum) continue;
                allowed.RemoveAt(i);
                if (claimed > current.Minimum) allowed.Add((current.Minimum, Math.Min(current.Maximum, claimed)));
                if (claimedEnd < current.Maximum) allowed.Add((Math.Max(current.Minimum, claimedEnd), current.Maximum));
            }
        }
        if (diagnostic is not null)
        {
            var windows = new InfantryApproachWindow[allowed.Count];
            for (int i = 0; i < allowed.Count; i++) windows[i] = new(allowed[i].Minimum, allowed[i].Maximum);
            diagnostic.AvailableWindows = windows;
        }
        float chosen = float.NaN;
        float bestCost = float.MaxValue;
        foreach ((float movingMin0, float movingMax0) in allowed)
        {
            // For each window wide enough for the body, the centre may range over the window
            // shrunk by half the width and intersected with the lane limits, and the preferred
            // centre is clamped into that range.
            if (movingMax0 - movingMin0 + 0.01f < width) continue;
            float movingMin = Math.Max(movingMin0 + width / 2, constrainedMin);
            float movingMax = Math.Min(movingMax0 - width / 2, constrainedMax);
            if (movingMin > movingMax + 0.001f) continue;
            float candidate = Math.Max(movingMin, Math.Min(movingMax, preferredAcross));
            // Skip windows that would shift the contact further than allowed.
            if (Math.Abs(candidate - preferredAcross) > allowedAcrossShift + 0.01f) continue;
            float cost = Math.Abs(candidate - preferredAcross);
            // A strictly lower cost wins, so on a tie the earlier window stays chosen. Example:
            // windows −10 to −4 and 4 to 10, width 5 and preferred 1 give candidates −6.5 (cost
            // 7.5) and 6.5 (cost 5.5), so 6.5 is chosen; with allowedAcrossShift 5 both are
            // skipped and NoLegalSpan follows.
            if (cost < bestCost) { chosen = candidate; bestCost = cost; }
        }
        if (float.IsNaN(chosen)) return Refuse(held, diagnostic, InfantryApproachRefusal.NoLegalSpan);
        var span = new InfantryContactSpan(target.Id, face, chosen - width / 2, chosen + width / 2);
        var heldPlan = held with { Span = span };
        Spot outwardFromContact = Scale(outward, -1);
        Spot contact = Add(targetCenter, Scale(across, chosen));
        // The staging point sits StageMetres outward from the contact, where the body forms up
        // before closing.
        Spot staging = Add(contact, Scale(outward, StageMetres));
        if (diagnostic is not null)
        {
            diagnostic.SelectedCentre = chosen;
            diagnostic.Contact = contact;
            diagnostic.Staging = staging;
        }
        var destinationRank = own with { Front = contact, Facing = outwardFromContact };
        // The final body, at the contact facing inward, must be clear before any movement is
        // planned.
        if (!ClearTurnWithBlocker(destinationRank, destinationRank, obstacles, 0.03f, out int? contactBlocker))
            return Refuse(heldPlan, diagnostic, InfantryApproachRefusal.FinalBodyBlocked, contactBlocker);
        Spot startFacing = Unit(own.Facing);
        float turn = (float)Math.Atan2(startFacing.X * outwardFromContact.Y - startFacing.Y * outwardFromContact.X,
            Dot(startFacing, outwardFromContact));
        bool turned = Math.Abs(turn) <= FacingToleranceDegrees * Math.PI / 180;
        // Only the offset along the face is compared, within 1 m; the distance outward from the
        // face is not tested.
        bool alreadySettled = Math.Abs(Dot(Subtract(own.Front, targetCenter), across) - chosen) <= 1;
        if (!turned)
        {
            // Turn in place about the rear centre first; advance only once
            // the heading is close enough.
            Spot ownStart = Unit(own.Facing);
            Spot pivot = Add(own.Front, Scale(ownStart, -own.Depth / 2));
            float dressRadius = (float)Math.Sqrt(own.Width * own.Width + own.Depth * own.Depth) / 2;
            if (!Finite(pivot) || !Finite(dressRadius) || dressRadius <= 0)
                return Refuse(heldPlan, diagnostic, InfantryApproachRefusal.InvalidTurnGeometry);
            // Same bounded turn as TryDressAt, but each failure has its own refusal and the result
            // is a Dressing plan rather than a bool.
            float travel = Math.Min(2, pace * Math.Min(seconds, 1));
            float willBeTurned = Math.Min(Math.Abs(turn),
                2 * (float)Math.Asin(Math.Min(1, travel / (2 * dressRadius)))) * Math.Sign(turn);
            Spot aim = Rotate(ownStart, willBeTurned);
            Spot heldDestination = Add(pivot, Scale(aim, own.Depth / 2));
            var turningTail = own with { Front = heldDestination, Facing = aim };
            if (!Body(turningTail))
                return Refuse(heldPlan, diagnostic, InfantryApproachRefusal.InvalidTurnBody);
            float swept = dressRadius * (1 - (float)Math.Cos(willBeTurned / 2)) + 0.03f;
            if (!ClearTurnWithBlocker(own, turningTail, obstacles, swept, out int? turningBlocker))
                return Refuse(heldPlan, diagnostic, InfantryApproachRefusal.TurnSweepBlocked, turningBlocker);
            return new InfantryApproachPlan(heldDestination, aim, InfantryApproachStage.Dressing, span);
        }

        // A body already aligned along the face goes straight to contact; otherwise it first goes
        // to staging.
        Spot destination = alreadySettled ? contact : staging;
        if (diagnostic is not null) diagnostic.Destination = destination;
        var cleared = own with { Front = destination, Facing = outwardFromContact };
        if (!ClearTurnWithBlocker(cleared, cleared, obstacles, 0.03f, out int? destinationBlocker))
            return Refuse(heldPlan, diagnostic, InfantryApproachRefusal.DestinationBlocked, destinationBlocker);
        // An invalid present obstacle refuses rather than reaching the route
        // check.
        foreach (AdvanceBody friend in obstacles)
            if (friend.Men > 0 && !Body(friend))
                return Refuse(heldPlan, diagnostic, InfantryApproachRefusal.InvalidObstacle, friend.Id);
        if (!LocalFootAssault.ClearRoute(own, destination, obstacles))
        {
            int? routeBlocker = null;
            // Only when a diagnostic is given does it test each obstacle alone to name the first
            // that blocks the route; if only a combination blocks, no blocker is named.
            if (diagnostic is not null)
                foreach (AdvanceBody friend in obstacles)
                    if (!LocalFootAssault.ClearRoute(own, destination, [friend]))
                    {
                        routeBlocker = friend.Id;
                        break;
                    }
            return Refuse(heldPlan, diagnostic, InfantryApproachRefusal.RouteBlocked, routeBlocker);
        }
        // The stage is Clashing when heading straight to contact, otherwise Dressing towards
        // staging.
        return new InfantryApproachPlan(destination, outwardFromContact,
            alreadySettled ? InfantryApproachStage.Clashing : InfantryApproachStage.Dressing, span);
    }

    /// <summary>
    /// Classifies which face of the target the body's front lies against. Example: a target at
    /// (0,0) facing (0,1), width 10 and depth 4: own front (2,−6) is Rear, because −6 &lt; −4 and
    /// |2| &lt; 5, while (7,−2) is Right.
    /// </summary>
    public static InfantryContactFace FaceFrom(AdvanceBody own, AdvanceBody target)
    {
        Spot axis = Unit(target.Facing);
        Spot right = Right(axis);
        Spot relative = Subtract(own.Front, target.Front);
        float ahead = Dot(relative, axis);
        float side = Dot(relative, right);
        if (ahead >= 0 && Math.Abs(side) <= target.Width / 2 + own.Width / 2) return InfantryContactFace.Front;
        if (ahead < -target.Depth && Math.Abs(side) < target.Width / 2) return InfantryContactFace.Rear;
        return side >= 0 ? InfantryContactFace.Right : InfantryContactFace.Left;
    }

    private static bool ClearTurn(AdvanceBody before, AdvanceBody after, IReadOnlyList<AdvanceBody> obstacles,
        float padding) => ClearTurnWithBlocker(before, after, obstacles, padding, out _);

    /// <summary>
    /// Separating-axis test of the hull spanned by both poses' corners against each obstacle that
    /// has men; it returns the first obstacle, in list order, that overlaps or is malformed.
    /// </summary>
    private static bool ClearTurnWithBlocker(AdvanceBody before, AdvanceBody after, IReadOnlyList<AdvanceBody> obstacles,
        float padding, out int? blocker)
    {
        blocker = null;
        Spot[] a = Corners(before);
        Spot[] b = Corners(after);
        // Non-finite own corners fail with no blocker named.
        foreach (Spot p in a) if (!Finite(p)) return false;
        foreach (Spot p in b) if (!Finite(p)) return false;
        foreach (AdvanceBody stationary in obstacles)
        {
            // Obstacles with no men are ignored entirely.
            if (stationary.Men <= 0) continue;
            if (!Body(stationary))
            {
                blocker = stationary.Id;
                return false;
            }
            Spot[] c = Corners(stationary);
            if (Array.Exists(c, p => !Finite(p)))
            {
                blocker = stationary.Id;
                return false;
            }
            bool separated = false;
            // Six candidate axes: the long and short axes of the before pose, the after pose and
            // the obstacle.
            foreach (Spot axis in new[]
            {
                Unit(before.Facing), Right(Unit(before.Facing)),
                Unit(after.Facing), Right(Unit(after.Facing)),
                Unit(stationary.Facing), Right(Unit(stationary.Facing)),
            })
            {
                float firstMin = float.MaxValue; float firstMax = float.MinValue;
                foreach (Spot p in a) { float dot = Dot(p, axis); firstMin = Math.Min(firstMin, dot); firstMax = Math.Max(firstMax, dot); }
                foreach (Spot p in b) { float dot = Dot(p, axis); firstMin = Math.Min(firstMin, dot); firstMax = Math.Max(firstMax, dot); }
                float secondMin = float.MaxValue; float secondMax = float.MinValue;
                foreach (Spot p in c) { float dot = Dot(p, axis); secondMin = Math.Min(secondMin, dot); secondMax = Math.Max(secondMax, dot); }
                // A separation counts only when the gap on some axis exceeds padding; touching
                // within padding counts as overlap.
                if (firstMax + padding < secondMin || secondMax + padding < firstMin) { separated = true; break; }
            }
            if (!separated) { blocker = stationary.Id; return false; }
        }
        return true;
    }

    /// <summary>
    /// Records the reason and any blocking id when a diagnostic is given, and returns the given
    /// plan unchanged.
    /// </summary>
    private static InfantryApproachPlan Refuse(InfantryApproachPlan held,
        InfantryApproachDiagnostic? diagnostic, InfantryApproachRefusal refusal, int? blocker = null)
    {
        if (diagnostic is not null)
        {
            diagnostic.Refusal = refusal;
            diagnostic.BlockingFriendId = blocker;
        }
        return held;
    }

    /// <summary>
    /// Returns front-right, front-left, tail-right and tail-left, with the tail Depth behind the
    /// front.
    /// </summary>
    private static Spot[] Corners(AdvanceBody body)
    {
        Spot a = Unit(body.Facing);
        Spot half = Scale(Right(a), body.Width / 2);
        Spot tail = Add(body.Front, Scale(a, -body.Depth));
        return [Add(body.Front, half), Subtract(body.Front, half), Add(tail, half), Subtract(tail, half)];
    }

    /// <summary>
    /// Depth may be zero but Width must be positive, and Facing must be longer than 0.5 so that
    /// Unit does not fall back.
    /// </summary>
    private static bool Body(AdvanceBody b)
        => Finite(b.Front) && Finite(b.Facing) && Length(b.Facing) > .5f && Finite(Length(b.Facing))
           && Finite(b.Width) && b.Width > 0 && Finite(b.Depth) && b.Depth >= 0;
    private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    private static bool Finite(Spot p) => Finite(p.X) && Finite(p.Y);
    /// <summary>
    /// A zero, tiny or non-finite vector normalises to (0,1) instead of producing NaN.
    /// </summary>
    private static Spot Unit(Spot p) { float n = Length(p); return !Finite(n) || n <= .0001f ? new(0, 1) : Scale(p, 1 / n); }
    private static float Length(Spot p) => (float)Math.Sqrt(Dot(p, p));
    private static float Dot(Spot a, Spot b) => a.X * b.X + a.Y * b.Y;
    /// <summary>
    /// Maps (x, y) to (y, −x), a quarter turn clockwise when Y points up.
    /// </summary>
    private static Spot Right(Spot p) => new(p.Y, -p.X);
    private static Spot Add(Spot a, Spot b) => new(a.X + b.X, a.Y + b.Y);
    private static Spot Subtract(Spot a, Spot b) => new(a.X - b.X, a.Y - b.Y);
    private static Spot Scale(Spot p, float n) => new(p.X * n, p.Y * n);
    /// <summary>
    /// Standard rotation matrix; a positive angle turns counter-clockwise, matching the sign of the
    /// Atan2 turn.
    /// </summary>
    private static Spot Rotate(Spot p, float a) => new(
        p.X * (float)Math.Cos(a) - p.Y * (float)Math.Sin(a),
        p.X * (float)Math.Sin(a) + p.Y * (float)Math.Cos(a));
}
