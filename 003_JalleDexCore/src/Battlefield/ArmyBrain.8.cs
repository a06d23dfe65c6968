/*
 * Steers one of our foot regiments toward a chosen enemy body when the direct approach is blocked,
 * and decides what a regiment holding the stand or assaulting from reserve does each tick.
 * KeepFootChargeFormed claims a handoff target on the Block, then tries sideways detours
 * (TryFootHandoffRoute), routes around friends (TryFootHandoffAroundFriend) or a rearward escape.
 * CarryFootHandoffRecovery resumes that progress on later ticks from the waypoint, path, leg index
 * and obstacle snapshot stored on the Block. ResetFootHandoffState wipes all of that state, while
 * EndFootHandoffRecovery clears only the recovery part. OrderOnTheStand and OrderAssault pick
 * between holding a slot, going free, charging and a local assault, which only the outermost
 * reserves may make.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Returns false when the handoff does not apply, leaving the tick to other logic. Returns
        /// true once it has issued an order, or once TryApproach has handled the regiment. An
        /// existing claim on this enemy is continued; a new claim is made only for a reserve block
        /// when begin is set and the gap exceeds 45.
        /// </summary>
        private bool KeepFootChargeFormed(Block block, in BrainRegiment regiment, AdvanceBody enemy,
            Spot aim, bool begin)
        {
            // The handoff applies only to our own foot that is not held, not fighting and not
            // covering, facing a readable foot enemy of at least 4 men.
            if (_asDrawnUp || _betweenWaves || !regiment.Ours || regiment.Held ||
                regiment.Fighting || !IsFoot(regiment) || Covers(regiment) ||
                enemy.Riders || enemy.Men < 4 || !Readable(enemy))
                return false;

            var body = BodyOf(regiment);
            var gap = RegimentAdvance.Gap(body, enemy);
            // A gap of 4.5 or less counts as contact, so the handoff stops.
            // OutsideFootHandoffRange drops it once the enemy is more than 60 away.
            if (gap <= 4.5f || OutsideFootHandoffRange(block, body, enemy))
                return false;
            if (block.FootHandoffTarget != enemy.Id)
            {
                // Example: a reserve at gap 30 with no current claim gets false here, while the
                // same reserve at gap 50 with begin set claims the enemy.
                if (block.Role != ArrayRole.Reserve || !begin || gap <= 45f)
                    return false;
                // Wiping first keeps waypoints, paths or an origin left from an earlier target
                // from steering the new claim.
                ResetFootHandoffState(block);
                block.FootHandoffTarget = enemy.Id;
                block.FootHandoffSince = _now;
                block.FootHandoffWaypoint = null;
                block.FootHandoffSide = 0;
            }

            // Reset on each call so the flag reflects only the detour attempts made in this tick;
            // AdmitFootHandoffEnd and TryFootHandoffAroundFriend set it.
            block.FootDetourRefused = false;
            if (TryApproach(block, regiment, enemy.Id, false))
                return true;
            // Fills _approachObstacles, which TryDressAt, FormedGoal and every route check below
            // read.
            FillApproachFriends(regiment);
            var intent = Toward(regiment.Front, aim);
            var place = regiment.Front;
            var facing = regiment.Facing;
            var clear = InfantryApproach.TryDressAt(body, intent, _approachSeconds, regiment.Pace,
                _approachObstacles, out place, out facing);
            // AdvanceBody is a value type (it is used through Nullable .Value), so this copy can
            // take the aim point as its front without altering enemy.
            var aimedEnemy = enemy;
            aimedEnemy.Front = aim;
            var goal = InfantryApproach.FormedGoal(body, aimedEnemy, place, facing, 12f, _approachObstacles);
            // True when the formed goal lies further forward along our facing than the dressed
            // place, by more than 0.01, and is a different point. Example: goal 10 ahead and place
            // 4 ahead gives 10 > 4.01, so the dressing stopped short. A place behind the front
            // counts as 0 through Math.Max.
            var friendlyBlocked = Dot(Minus(goal, regiment.Front), Unit(regiment.Facing))
                > Math.Max(0f, Dot(Minus(place, regiment.Front), Unit(regiment.Facing))) + 0.01f &&
                Distance(goal, place) > 0.01f;
            // An unblocked, clear dressing is used directly as the move target.
            if (!friendlyBlocked && clear)
                goal = place;
            if (!friendlyBlocked && !clear)
            {
                // Fallbacks run in a fixed order: keep or find a sideways detour, then a route
                // around friends, then close support. Egress is allowed only while the regiment
                // supports no other foot target.
                if (TryFootHandoffRoute(block, body, enemy, false, regiment.SupportedFootTarget == null, out place))
                {
                    Emit(block, ArmyOrderKind.Move, place, regiment.Facing, false, -1, false, true, true);
                    return true;
                }
            }
            if (!friendlyBlocked && !clear)
            {
                if (regiment.SupportedFootTarget == null
                    && TryFootHandoffAroundFriend(block, body, enemy, out place))
                {
                    Emit(block, ArmyOrderKind.Move, place, regiment.Facing, false, -1, false, true, true);
                    return true;
                }
            }
            // FootDetourRefused is set when a detour was found but rejected by LocalReserveRoute
            // or TakesItBackRoundOurs. Only then does a block backing a front drop the handoff and
            // offer close support.
            if (!friendlyBlocked && !clear && block.FootDetourRefused)
            {
                if (TheFrontItBacks(block, regiment) != null)
                {
                    ClearFootHandoff(block);
                    if (OrderCloseSupport(block, regiment))
                        return true;
                }
            }
            // The previous Move is marked as not given when a clear move differs from it in facing
            // (dot below 0.9999999) or in place (more than 0.01 away).
            if (clear && block.HasGiven && block.GivenKind == ArmyOrderKind.Move &&
                (Dot(facing, block.GivenFacing) < 0.9999999f || Distance(goal, block.GivenPlace) > 0.01f))
                block.HasGiven = false;
            Emit(block, ArmyOrderKind.Move, goal, facing, false, -1, false, friendlyBlocked, !friendlyBlocked);
            return true;
        }

        /// <summary>
        /// Builds a route around friends and caches it on the Block. The route is rebuilt only when
        /// SameFootRecoveryField reports that the pose, goal or obstacles changed. On success it
        /// returns the route's first point as the corner and starts recovery toward it.
        /// </summary>
        private bool TryFootHandoffAroundFriend(Block block, AdvanceBody body,
            AdvanceBody enemy, out Spot corner)
        {
            corner = body.Front;
            // No route around friends is tried while any enemy is within 8, or while the current
            // spot itself is not clear.
            if (EnemyNearFootHandoff(body) || !ClearFootHandoffRoute(body, body.Front))
                return false;
            if (!SameFootRecoveryField(block, body, enemy.Front))
            {
                var route = InfantryFriendlyRoute.Find(body, enemy.Front, _approachObstacles);
                block.FootHandoffRecoveryEndTask = false;
                if (route == null)
                {
                    // When no route to the enemy front exists, an approach route is tried with
                    // 12f. Such a route ends the task when its last point is reached.
                    route = InfantryFriendlyRoute.FindApproach(body, enemy, _approachObstacles,
                        12f);
                    block.FootHandoffRecoveryEndTask = route != null;
                }
                // A route that strays too far for a reserve, or that takes the regiment back round
                // our own line, is discarded and counted as a refused detour.
                if (route != null && (!LocalReserveRoute(block, body, route) ||
                    TakesItBackRoundOurs(block, body.Front, route, enemy)))
                {
                    block.FootDetourRefused = true;
                    route = null;
                }
                // A plain route must have more than one point. CarryFootHandoffRecovery never
                // walks the last point of a non-ending route, so a one-point route would have no
                // legs.
                block.FootHandoffRecoveryPath = route != null &&
                    (block.FootHandoffRecoveryEndTask || route.Count > 1) ? route : null;
                block.FootHandoffRecoveryLeg = 0;
                // The snapshot copies the obstacles into an array so later ticks can compare them
                // one by one.
                block.FootHandoffRecoveryField = _approachObstacles.ToArray();
                block.FootHandoffRecoveryPose = body;
                block.FootHandoffRecoveryGoal = enemy.Front;
            }
            var recoveryPath = block.FootHandoffRecoveryPath;
            if (recoveryPath == null || recoveryPath.Count <= 0)
                return false;
            corner = recoveryPath[0];
            if (!ClearFootHandoffRoute(body, corner))
                return false;
            block.FootHandoffRecovery = true;
            // The origin is set only when recovery first starts. Range checks stay measured from
            // where the detour began.
            block.FootHandoffRecoveryOrigin ??= body;
            block.FootHandoffWaypoint = corner;
            // The corner counts as egress when it lies more than 0.01 behind the front along the
            // facing.
            block.FootHandoffEgress = Dot(Minus(corner, body.Front), Unit(body.Facing)) < -0.01f;
            return true;
        }

        /// <summary>
        /// Past contact range (4.5), the 60 limit is measured from the recovery origin when one
        /// exists. Example: origin 50 from the enemy and current body 65 away still counts as in
        /// range.
        /// </summary>
        private bool OutsideFootHandoffRange(Block block, AdvanceBody body, AdvanceBody enemy)
        {
            if (RegimentAdvance.Gap(body, enemy) <= 4.5f)
                return false;
            return block.FootHandoffRecoveryOrigin != null
                ? RegimentAdvance.Gap(block.FootHandoffRecoveryOrigin.Value, enemy) > 60f
                : RegimentAdvance.Gap(body, enemy) > 60f;
        }

        /// <summary>
        /// Continues a recovery on each tick, in this order: end checks, the saved waypoint, escape
        /// from a blocked spot, then the legs of the stored path. Returns false once recovery has
        /// ended. mayReplan allows a single recursive replan when a leg fails.
        /// </summary>
        private bool CarryFootHandoffRecovery(Block block, in BrainRegiment regiment,
            AdvanceBody body, AdvanceBody enemy, bool mayReplan = true)
        {
            FillApproachFriends(regiment);
            // Because && binds tighter than ||, the third test is egress with an enemy within 8,
            // while any enemy within 4.5 ends recovery regardless.
            if (regiment.SupportedFootTarget != null || EnemyNearFootHandoff(body,
                4.5f) || block.FootHandoffEgress &&
                EnemyNearFootHandoff(body)) {
                EndFootHandoffRecovery(block);
                return false;
            }
            // Once the regiment stands clear and is out of range, detouring further is not kept
            // up.
            if (ClearFootHandoffRoute(body, body.Front) && OutsideFootHandoffRange(block, body, enemy))
            {
                EndFootHandoffRecovery(block);
                return false;
            }
            // Clear both where it stands and at the enemy front, the regiment no longer needs the
            // recovery route.
            if (ClearFootHandoffRoute(body, body.Front) && ClearFootHandoffRoute(body, enemy.Front))
            {
                EndFootHandoffRecovery(block);
                return false;
            }
            if (block.FootHandoffWaypoint != null)
            {
                var waypoint = block.FootHandoffWaypoint.Value;
                // A waypoint within 1 counts as reached. A reached or blocked waypoint is dropped,
                // and the path logic below takes over.
                if (Distance(body.Front, waypoint) > 1f && ClearFootHandoffRoute(body, waypoint))
                {
                    Emit(block, ArmyOrderKind.Move, waypoint, regiment.Facing, false, -1,
                        false, true, true);
                    return true;
                }
                block.FootHandoffWaypoint = null;
                block.FootHandoffEgress = false;
            }
            // When the current spot is blocked, a sidestep or escape is sought. Failing that, the
            // order is to hold at the current front.
            if (!ClearFootHandoffRoute(body, body.Front))
            {
                if (TryFootHandoffRoute(block, body, enemy, false, true, out var separation))
                {
                    Emit(block, ArmyOrderKind.Move, separation, regiment.Facing, false, -1,
                        false, true, true);
                    return true;
                }
                Emit(block, ArmyOrderKind.Move, body.Front, regiment.Facing, false, -1,
                    false, false, true);
                return true;
            }
            // Recomputed only when no path is stored and the snapshot has changed. A null path
            // with an unchanged snapshot means the last search found nothing, so recovery ends
            // below.
            if (block.FootHandoffRecoveryPath == null &&
                !SameFootRecoveryField(block, body, enemy.Front))
            {
                block.FootHandoffRecoveryPath = InfantryFriendlyRoute.Find(body, enemy.Front,
                    _approachObstacles);
                block.FootHandoffRecoveryEndTask = false;
                if (block.FootHandoffRecoveryPath == null)
                {
                    block.FootHandoffRecoveryPath = InfantryFriendlyRoute.FindApproach(body, enemy,
                        _approachObstacles, 12f);
                    block.FootHandoffRecoveryEndTask = block.FootHandoffRecoveryPath != null;
                }
                block.FootHandoffRecoveryLeg = 0;
                block.FootHandoffRecoveryField = _approachObstacles.ToArray();
                block.FootHandoffRecoveryPose = body;
                block.FootHandoffRecoveryGoal = enemy.Front;
            }
            if (block.FootHandoffRecoveryPath == null)
            {
                EndFootHandoffRecovery(block);
                return false;
            }
            var path = block.FootHandoffRecoveryPath;
            // For a plain route the final point is excluded from the legs; for an ending route
            // every point is a leg. Example: three points give legs 0 and 1, or 0 to 2 when the
            // route ends the task.
            while (block.FootHandoffRecoveryLeg <
                path.Count - (!block.FootHandoffRecoveryEndTask ? 1 : 0))
            {
                var leg = path[block.FootHandoffRecoveryLeg];
                // Reaching the last leg of an ending route finishes the recovery.
                if (block.FootHandoffRecoveryEndTask &&
                    block.FootHandoffRecoveryLeg == path.Count - 1 &&
                    Distance(body.Front, leg) <= 1f)
                {
                    EndFootHandoffRecovery(block);
                    return false;
                }
                // The next point is clamped to the last index so the lookahead never runs past the
                // path.
                var farther = path[Math.Min(block.FootHandoffRecoveryLeg + 1, path.Count - 1)];
                var reached = Distance(body.Front, leg) <= 1f;
                // A reached leg with a clear next point advances the index, and the loop carries
                // on in the same tick. A reached leg with a blocked next point, or an unreachable
                // leg, discards the path.
                if (reached && ClearFootHandoffRoute(body, farther))
                    block.FootHandoffRecoveryLeg++;
                else if (reached || !ClearFootHandoffRoute(body, leg))
                {
                    block.FootHandoffRecoveryPath = null;
                    block.FootHandoffRecoveryField = null;
                    block.HasGiven = false;
                    // The recursive call passes false, so at most one replan happens per tick. The
                    // nulled field makes SameFootRecoveryField fail, which forces a fresh search.
                    if (mayReplan)
                        return CarryFootHandoffRecovery(block, regiment, body, enemy, false);
                    break;
                }
                else
                {
                    // The leg becomes the current waypoint. A leg lying behind the front counts as
                    // egress and is abandoned when an enemy is within 8.
                    block.FootHandoffWaypoint = leg;
                    block.FootHandoffEgress =
                        Dot(Minus(leg, body.Front), Unit(body.Facing)) < -0.01f;
                    if (block.FootHandoffEgress && EnemyNearFootHandoff(body))
                    {
                        EndFootHandoffRecovery(block);
                        return false;
                    }
                    Emit(block, ArmyOrderKind.Move, leg, regiment.Facing, false, -1,
                        false, true, true);
                    return true;
                }
            }
            // Having reached the last leg with the enemy front clear, recovery ends. Any other
            // exit, including the break after a failed replan, clears the path and holds in place.
            if (block.FootHandoffRecoveryLeg >= path.Count - 1 &&
                ClearFootHandoffRoute(body, enemy.Front))
            {
                EndFootHandoffRecovery(block);
                return false;
            }
            block.FootHandoffRecoveryPath = null;
            block.FootHandoffRecoveryField = null;
            block.HasGiven = false;
            Emit(block, ArmyOrderKind.Move, body.Front, regiment.Facing, false, -1,
                false, false, true);
            return true;
        }

        /// <summary>
        /// Compares the stored snapshot with the present: obstacle count, goal, pose, and each
        /// obstacle in order. A missing field or pose never matches, so it forces a rebuild.
        /// </summary>
        private bool SameFootRecoveryField(Block block, AdvanceBody body, Spot goal)
        {
            var field = block.FootHandoffRecoveryField;
            if (field == null || field.Length != _approachObstacles.Count)
                return false;
            if (block.FootHandoffRecoveryGoal != goal ||
                block.FootHandoffRecoveryPose == null ||
                !SameFootRecoveryBody(block.FootHandoffRecoveryPose.Value, body))
                return false;
            for (var f = 0; f < field.Length; f++)
                if (!SameFootRecoveryBody(field[f], _approachObstacles[f]))
                    return false;
            return true;
        }

        /// <summary>
        /// Positions and sizes are compared exactly, so any movement triggers a replan. Men is
        /// compared only as zero or nonzero, because relational operators bind tighter than ==.
        /// </summary>
        private static bool SameFootRecoveryBody(AdvanceBody a, AdvanceBody b) =>
            a.Id == b.Id && a.Front == b.Front && a.Facing == b.Facing &&
            a.Width == b.Width && a.Depth == b.Depth && a.Men > 0 == b.Men > 0;

        /// <summary>
        /// Unlike ResetFootHandoffState, this keeps the target, origin, pose, goal, leg index and
        /// refusal flag, so the claim on the enemy survives.
        /// </summary>
        private static void EndFootHandoffRecovery(Block block)
        {
            block.FootHandoffRecovery = false;
            block.FootHandoffRecoveryEndTask = false;
            block.FootHandoffRecoveryPath = null;
            block.FootHandoffRecoveryField = null;
            block.FootHandoffWaypoint = null;
            block.FootHandoffEgress = false;
            block.HasGiven = false;
        }

        /// <summary>
        /// Keeps a still-useful waypoint. Otherwise, after 6 seconds since the claim, it tries a
        /// sideways placement, then placements around each obstacle alone, then a rearward escape.
        /// retainOnly limits it to keeping the existing waypoint.
        /// </summary>
        private bool TryFootHandoffRoute(Block block, AdvanceBody body, AdvanceBody enemy,
            bool retainOnly, bool allowsEgress, out Spot place)
        {
            place = body.Front;
            if (block.FootHandoffWaypoint != null)
            {
                var waypoint = block.FootHandoffWaypoint.Value;
                if (block.FootHandoffEgress)
                {
                    // A stored egress waypoint is dropped when egress is not allowed now or an
                    // enemy is within 8.
                    if (!allowsEgress || EnemyNearFootHandoff(body))
                    {
                        block.FootHandoffWaypoint = null;
                        block.FootHandoffEgress = false;
                        block.HasGiven = false;
                        return false;
                    }
                }
                if (Distance(body.Front, waypoint) > 1f &&
                    ClearFootHandoffRoute(body, waypoint))
                {
                    place = waypoint;
                    return true;
                }
                block.FootHandoffWaypoint = null;
            }
            // During the first 6 seconds of a claim, no new detour is searched.
            if (retainOnly || _now - block.FootHandoffSince < 6f)
                return false;
            var across = Unit(body.Facing);
            // right is the facing rotated a quarter turn and serves as the lateral axis for
            // AdmitFootHandoffEnd.
            var right = new Spot(across.Y, -across.X);
            var direction = Toward(body.Front, enemy.Front);
            var side = block.FootHandoffSide;
            // The second pass flips the side. Example: a stored side of 0 becomes -1, and 1
            // becomes -1.
            for (var pass = 0; pass < 2; pass++)
            {
                if (pass > 0)
                    side = side == 0f ? -1f : -side;
                var candidate = RegimentAdvance.Place(body, direction,
                    RegimentAdvance.Gap(body, enemy), _approachObstacles,
                    6f, ref side, out _, out _);
                if (AdmitFootHandoffEnd(block, body, enemy, candidate, right, side, out place))
                    return true;
            }
            // Each readable obstacle is tried alone on both sides, which can find a gap that the
            // combined set hides.
            foreach (var obstacle in _approachObstacles)
            {
                if (!Readable(obstacle))
                    continue;
                for (var aside = -1; aside <= 1; aside += 2)
                {
                    side = aside;
                    var candidate = RegimentAdvance.Place(body, direction,
                        RegimentAdvance.Gap(body, enemy),
                        new[] { obstacle }, 6f, ref side, out _, out _);
                    if (AdmitFootHandoffEnd(block, body, enemy, candidate, right, side, out place))
                        return true;
                }
            }
            if (!allowsEgress || EnemyNearFootHandoff(body))
                return false;
            // required starts at 0 and only decreases. For each overlapping body whose centre is
            // ahead, available is its near edge measured from our front. Example: centre 5 ahead
            // with half-length 4 gives available 1, so required is -2 and the escape point lies 2
            // back from the front.
            var backward = Unit(body.Facing);
            var required = 0f;
            foreach (var other in _approachObstacles)
            {
                if (!Readable(other) || !FootBodiesOverlap(body, other) ||
                    Dot(Minus(Centre(other), Centre(body)), backward) <= 0f)
                    continue;
                var available = Dot(Minus(Centre(other), body.Front), backward) -
                    HalfAlong(other, backward);
                required = Math.Min(required, available - 3f);
            }
            // Guards against non-finite extents reaching the escape point.
            if (float.IsNaN(required) || float.IsInfinity(required))
                return false;
            var escape = Along(body.Front, backward, required);
            // When no body ahead forces a backward step (required stays 0), or that step is
            // blocked, the search falls back to separation points around the obstacles.
            if (required >= 0f || !ClearFootHandoffRoute(body, escape))
            {
                if (!TryFootHandoffSeparation(body, out escape))
                    return false;
            }
            // The escape becomes an egress waypoint and starts recovery. The approach target is
            // dropped so the approach logic does not pull against it.
            block.FootHandoffWaypoint = place = escape;
            block.FootHandoffEgress = true;
            block.FootHandoffRecovery = true;
            block.FootHandoffRecoveryOrigin ??= body;
            block.FootHandoffRecoveryPath = null;
            block.FootHandoffRecoveryField = null;
            block.ApproachTarget = -1;
            block.ApproachSpan = null;
            return true;
        }

        /// <summary>
        /// Used only when we overlap a readable obstacle. For each obstacle it tests four diagonal
        /// points, 3 beyond the combined half extents and shifted by half our depth along our
        /// facing. It keeps the nearest point that lies behind our front, is clear, and keeps away
        /// from enemies.
        /// </summary>
        private bool TryFootHandoffSeparation(AdvanceBody body, out Spot escape)
        {
            escape = body.Front;
            var forward = Unit(body.Facing);
            var clearance = Along(default, forward, body.Depth / 2f);
            var crowd = false;
            foreach (var obstacle in _approachObstacles)
            {
                if (!Readable(obstacle) || !FootBodiesOverlap(body, obstacle))
                    continue;
                crowd = true;
                break;
            }
            if (!crowd)
                return false;
            var best = float.MaxValue;
            foreach (var target in _approachObstacles)
            {
                if (!Readable(target))
                    continue;
                var across = Unit(target.Facing);
                var aisle = new Spot(across.Y, -across.X);
                var beyondWidth = target.Width / 2f + HalfAlong(body, aisle) + 3f;
                var beyondDepth = target.Depth / 2f + HalfAlong(body, across) + 3f;
                for (var acrossSign = -1; acrossSign <= 1; acrossSign += 2)
                for (var forwardSign = -1; forwardSign <= 1; forwardSign += 2)
                {
                    var candidate = Along(Along(Centre(target), aisle, acrossSign * beyondWidth),
                        across, forwardSign * beyondDepth);
                    candidate = new Spot(candidate.X + clearance.X,
                        candidate.Y + clearance.Y);
                    var distance = Distance(body.Front, candidate);
                    // Candidates no nearer than the best so far, or not at least 0.01 behind the
                    // front, are skipped.
                    if (distance >= best || Dot(Minus(candidate, body.Front), forward) >= -0.01f)
                        continue;
                    if (ClearFootHandoffRoute(body, candidate) &&
                        FootEscapeStaysClearOfEnemies(body, candidate))
                    {
                        escape = candidate;
                        best = distance;
                    }
                }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Samples the straight move at 32 segment midpoints. padding is half a segment, and each
        /// sampled pose must keep its gap minus padding above 8 from every body in _bodies.
        /// Example: a 64-long move gives padding 1, so each gap must exceed 9.
        /// </summary>
        private bool FootEscapeStaysClearOfEnemies(AdvanceBody body, Spot goal)
        {
            const int samples = 32;
            var padding = Distance(body.Front, goal) / (samples * 2f);
            for (var part = 0; part < samples; part++)
            {
                var fraction = (part + 0.5f) / samples;
                var stepped = body;
                stepped.Front = new Spot(
                    body.Front.X + (goal.X - body.Front.X) * fraction,
                    body.Front.Y + (goal.Y - body.Front.Y) * fraction);
                foreach (var enemy in _bodies)
                {
                    var gap = RegimentAdvance.Gap(stepped, enemy);
                    if (float.IsNaN(gap) || float.IsInfinity(gap) ||
                        gap - padding <= 8f)
                        return false;
                }
            }
            return true;
        }

        private bool EnemyNearFootHandoff(AdvanceBody body,
            float metres = 8f)
        {
            foreach (var enemy in _bodies)
                if (RegimentAdvance.Gap(body, enemy) <= metres)
                    return true;
            return false;
        }

        /// <summary>
        /// A candidate within 1 of the front, or not clear, is replaced by a lateral step of at
        /// least 3 toward the given side, or toward the sign of the intended offset when side is 0.
        /// Example: intended 1.5 with side 0 steps 3 to the right.
        /// </summary>
        private bool AdmitFootHandoffEnd(Block block, AdvanceBody body, AdvanceBody enemy, Spot candidate,
            Spot across, float side, out Spot place)
        {
            place = body.Front;
            var intended = Dot(Minus(candidate, body.Front), across);
            if (Distance(candidate, body.Front) <= 1f || !ClearFootHandoffRoute(body, candidate))
            {
                var signed = side == 0f ? Math.Sign(intended) : side;
                if (signed == 0)
                    return false;
                candidate = Along(body.Front, across, signed * Math.Max(Math.Abs(intended), 3f));
                if (!ClearFootHandoffRoute(body, candidate))
                {
                    candidate = Along(body.Front, across, signed * 3f);
                    if (!ClearFootHandoffRoute(body, candidate))
                        return false;
                }
            }
            // The reserve-distance and round-our-line checks run only when the current spot is
            // clear. A regiment that is already blocked may take any clear step.
            if (ClearFootHandoffRoute(body, body.Front) &&
                (!LocalReserveRoute(block, body, new[] { candidate }) ||
                TakesItBackRoundOurs(block, body.Front, candidate, enemy)))
            {
                block.FootDetourRefused = true;
                return false;
            }
            // The side is stored so the next search starts from it.
            block.FootHandoffSide = side;
            block.FootHandoffWaypoint = place = candidate;
            block.FootHandoffEgress = false;
            block.FootHandoffRecoveryPath = null;
            block.FootHandoffRecoveryField = null;
            block.ApproachTarget = -1;
            block.ApproachSpan = null;
            return true;
        }

        /// <summary>
        /// Separating-axis test on both bodies' forward and lateral axes: they overlap only when
        /// their projections overlap on all four. Touching extents count as apart because the
        /// comparisons are strict.
        /// </summary>
        private static bool FootBodiesOverlap(AdvanceBody one, AdvanceBody other)
        {
            var oneForward = Unit(one.Facing);
            var otherForward = Unit(other.Facing);
            var offset = Minus(Centre(other), Centre(one));
            var oneAside = new Spot(oneForward.Y, -oneForward.X);
            var otherAside = new Spot(otherForward.Y, -otherForward.X);
            return Math.Abs(Dot(offset, oneForward)) < HalfAlong(one, oneForward) +
                    HalfAlong(other, oneForward) &&
                Math.Abs(Dot(offset, oneAside)) < HalfAlong(one, oneAside) +
                    HalfAlong(other, oneAside) &&
                Math.Abs(Dot(offset, otherForward)) < HalfAlong(one, otherForward) +
                    HalfAlong(other, otherForward) &&
                Math.Abs(Dot(offset, otherAside)) < HalfAlong(one, otherAside) +
                    HalfAlong(other, otherAside);
        }

        /// <summary>
        /// Needs both a clear envelope at the destination and a clear route to it. Passing the
        /// current front checks whether the spot we stand on is clear.
        /// </summary>
        private bool ClearFootHandoffRoute(AdvanceBody body, Spot place)
        {
            var placed = body;
            placed.Front = place;
            return InfantryFrontage.ClearCohortEnvelope(placed, placed,
                       _approachObstacles) &&
                LocalFootAssault.ClearRoute(body, place, _approachObstacles);
        }

        /// <summary>
        /// Limits the length of a reserve's detour to the distance it takes to get clear of the
        /// front it backs, plus 30. Blocks fighting on their own, or with no backed front, are not
        /// limited.
        /// </summary>
        private bool LocalReserveRoute(Block block, AdvanceBody body, IReadOnlyList<Spot> path)
        {
            if (block.Role != ArrayRole.Reserve || block.OwnFight)
                return true;
            foreach (var other in _own)
            {
                if (other.Id != block.Id)
                    continue;
                var front = TheFrontItBacks(block, other);
                if (front == null)
                    continue;
                var fighter = front.Value;
                var forward = Unit(fighter.Facing);
                var across = new Spot(forward.Y, -forward.X);
                var offset = Minus(body.Front, fighter.Front);
                // Example: fighter width 40, ours 20, lateral offset 10 gives |20 + 6 + 10 - 10| =
                // 26; standing 5 behind the fighter's front adds 5, so the path may be up to 61
                // long.
                var lateral = Math.Abs(fighter.Width / 2f + 6f +
                    body.Width / 2f - Math.Abs(Dot(offset, across))) +
                    Math.Max(0f, -Dot(offset, forward));
                var distance = 0f;
                var previous = body.Front;
                foreach (var waypoint in path)
                {
                    distance += Distance(previous, waypoint);
                    previous = waypoint;
                }
                return distance <= lateral + 30f;
            }
            return true;
        }

        /// <summary>
        /// Does nothing without a claimed target. Otherwise it also drops the advance, the target
        /// and the approach so the block starts afresh.
        /// </summary>
        private static void ClearFootHandoff(Block block)
        {
            if (block.FootHandoffTarget < 0)
                return;
            ResetFootHandoffState(block);
            block.Advance = null;
            block.Target = block.ApproachTarget = -1;
            block.ApproachSpan = null;
            block.HasGiven = false;
        }

        private static void ResetFootHandoffState(Block block)
        {
            block.FootHandoffTarget = -1;
            block.FootHandoffWaypoint = null;
            block.FootHandoffEgress = false;
            block.FootHandoffRecovery = false;
            block.FootHandoffRecoveryEndTask = false;
            block.FootHandoffRecoveryOrigin = null;
            block.FootHandoffRecoveryPath = null;
            block.FootHandoffRecoveryField = null;
            block.FootHandoffRecoveryPose = null;
            block.FootHandoffRecoveryGoal = null;
            block.FootHandoffRecoveryLeg = 0;
            block.FootDetourRefused = false;
        }

        /// <summary>
        /// Chooses between going free, assaulting, staying on a charge, and holding the block's
        /// slot. A regiment in square is put back in line. An off-slot regiment may join where it
        /// stands. The facing follows a flanking enemy while drawn up, and the nearest target
        /// otherwise.
        /// </summary>
        private void OrderOnTheStand(Block block, in BrainRegiment regiment)
        {
            var body = BodyOf(regiment);
            var index = RegimentAdvance.Nearest(body, _targets);
            // With no target, nearest stays at float.MaxValue, so any distance test fails.
            var nearest = index < 0 ? float.MaxValue :
                RegimentAdvance.Gap(body, _targets[index]);
            var nearReserve = block.Role == ArrayRole.Reserve ||
                block.Role == ArrayRole.FlankGuard;
            var stand = Stand;
            if (block.State == BlockState.Fought)
                Free(block);
            // True only while drawn up and for blocks that are neither reserve nor flank guard.
            var thereIsSomethingToCharge = _asDrawnUp && !nearReserve;
            bool goes;
            if (regiment.Square)
            {
                if (block.State == BlockState.Free || block.State == BlockState.Charging)
                {
                    block.State = BlockState.InLine;
                    block.EdgeTask = null;
                    block.Advance = null;
                }
            }
            else
            {
                // While drawn up, such a block goes when a target is within 15, or when it is
                // committed and the stand is fighting.
                goes = thereIsSomethingToCharge
                    ? nearest <= 15f || (block.Committed && stand.Fighting(_now))
                    : stand.GoesFor(_now, nearest, nearReserve);
                if ((nearReserve || block.Committed || goes) && OrderAssault(block, regiment))
                    return;
                // A charge younger than 15 seconds at a target still present is left running with
                // no new order.
                if (block.State == BlockState.Charging && goes && !EnemyGone(block.Target) &&
                    _now - block.ChargedAt < 15f)
                    return;
                if (block.State == BlockState.Free || block.State == BlockState.Charging)
                {
                    if (goes || StillOnItsTask(block, in regiment))
                    {
                        OrderFree(block, in regiment);
                        return;
                    }
                    block.State = BlockState.InLine;
                    block.EdgeTask = null;
                    block.Advance = null;
                    // Commitment is kept only outside the drawn-up state.
                    block.Committed = block.Committed && !_asDrawnUp;
                }
                else if (_fightBegun && (goes || (thereIsSomethingToCharge && stand.Fighting(_now) &&
                    ReserveGoes())))
                {
                    block.Committed |= thereIsSomethingToCharge;
                    NoteReserveGoneIf(block);
                    Free(block);
                    OrderFree(block, in regiment);
                    return;
                }
            }
            var place = Slot(block.Across, block.Ahead);
            // Within 10 of its slot the block counts as on it.
            var onIt = HoldTheGround.Distance(regiment.Front, place) <= 10f;
            // Off the slot, but with FootWithin(regiment, 60f) true, the block takes its current
            // front as the place to hold.
            if (!onIt && FootWithin(regiment, 60f))
            {
                JoinHere(block, in regiment);
                place = regiment.Front;
                onIt = true;
            }
            if (!_asDrawnUp && _comingRound)
                block.StandFacing = FacingOf(block);
            if (_asDrawnUp)
            {
                var enemyFront = EnemyRoundItsFront(block, regiment);
                if (enemyFront != null)
                    block.StandFacing = HoldTheGround.Towards(regiment.Front, enemyFront.Value);
            }
            else if (index >= 0)
                block.StandFacing = HoldTheGround.Facing(block.StandFacing, regiment.Front,
                    _targets[index].Front);
            Emit(block, ArmyOrderKind.Move, place, block.StandFacing, onIt && !regiment.AssaultFoot,
                -1, false, !onIt);
        }

        /// <summary>
        /// Limited to assault foot men-at-arms in reserve, after the fight has begun and not
        /// between waves. AssaultSideOf must place the block at an outer edge, and a nearby fight
        /// must show commitment. Returns false to let the caller go on.
        /// </summary>
        private bool OrderAssault(Block block, in BrainRegiment regiment)
        {
            if (!regiment.AssaultFoot || regiment.Kind != ArrayKind.MenAtArms ||
                block.Role != ArrayRole.Reserve || !_fightBegun || _betweenWaves)
                return false;
            var side = AssaultSideOf(block);
            if (side == 0)
                return false;
            var commitment = false;
            foreach (var other in _own)
            {
                // Only non-assault foot friends within 45 count. One that is fighting, or within 8
                // of any melee enemy, commits the assault.
                if (other.Id == regiment.Id || !IsFoot(other) || other.AssaultFoot ||
                    RegimentAdvance.Gap(BodyOf(other), BodyOf(regiment)) > 45f)
                    continue;
                commitment = commitment || other.Fighting;
                foreach (var enemy in _melee)
                    commitment = commitment ||
                        RegimentAdvance.Gap(BodyOf(other), enemy.Body) <= 8f;
            }
            commitment = commitment || AlliedFightNearby();
            if (!commitment)
                return false;
            var body = BodyOf(regiment);
            FillFriends(regiment.Id);
            block.Assault ??= new LocalFootAssault();
            var order = block.Assault.Tick(body, PlaceOf(block), _forward, _friends, _targets, side);
            // On release, a clear route to the nearest target hands control back (false).
            // Otherwise a defending army uses close support, and any other army drops the assault
            // and goes free.
            if (order.Kind == AdvanceOrderKind.Release)
            {
                var nearest = RegimentAdvance.Nearest(body, _targets);
                if (nearest >= 0 &&
                    LocalFootAssault.ClearRoute(body, _targets[nearest].Front, _friends))
                {
                    block.StopsBacking();
                    return false;
                }
                if (Defending)
                    return OrderCloseSupport(block, regiment);
                block.Assault = null;
                if (block.State == BlockState.Free)
                    Free(block);
                OrderFree(block, in regiment);
                return true;
            }
            block.Advance = null;
            block.StopsBacking();
            block.Target = order.Target;
            if (order.Kind == AdvanceOrderKind.Charge)
            {
                block.State = BlockState.Charging;
                block.ChargedAt = _now;
                Emit(block, ArmyOrderKind.Charge, default, _forward, target: order.Target);
            }
            else
            {
                block.State = BlockState.Free;
                Emit(block, ArmyOrderKind.Move, order.Place, order.Facing);
            }
            return true;
        }

        /// <summary>
        /// Among foot regiments with reserve blocks, low has the smallest Across (ties go to the
        /// lowest Id) and high the largest (ties go to the highest Id). Returns -1 for low, 1 for
        /// high, 0 otherwise. A lone reserve is both and gets -1, since low is checked first.
        /// </summary>
        private int AssaultSideOf(Block block)
        {
            Block low = null;
            Block high = null;
            foreach (var regiment in _own)
            {
                if (!IsFoot(regiment) || !_blocks.TryGetValue(regiment.Id, out var other) ||
                    other.Role != ArrayRole.Reserve)
                    continue;
                if (low == null || other.Across < low.Across ||
                    (other.Across == low.Across && other.Id < low.Id))
                    low = other;
                if (high == null || other.Across > high.Across ||
                    (other.Across == high.Across && other.Id > high.Id))
                    high = other;
            }
            if (ReferenceEquals(block, low))
                return -1;
            return ReferenceEquals(block, high) ? 1 : 0;
        }
    }
}
