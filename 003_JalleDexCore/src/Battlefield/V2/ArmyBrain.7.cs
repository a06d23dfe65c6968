/*
 * Steers a foot block of this army through a local detour when its formed charge on an enemy is
 * blocked, and orders foot blocks on the defensive stand and in flank assaults.
 * KeepFootChargeFormed is the entry: it starts a handoff toward one enemy, asks the approach
 * planners for a formed goal, and only when no forward progress is possible falls back to a
 * side-step waypoint (TryFootHandoffRoute), a cached route around friends
 * (TryFootHandoffAroundFriend) or close support. CarryFootHandoffRecovery then walks that cached
 * route leg by leg on later ticks. All of this state lives on the Block (FootHandoff* fields), is
 * checked against the current obstacle snapshot by SameFootRecoveryField, and is cleared by
 * EndFootHandoffRecovery, ResetFootHandoffState or ClearFootHandoff.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield.V2
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Returns true when it has issued this tick's order for the block, false to let the caller
        /// choose another order. It acts only on an idle own foot regiment that is not holding,
        /// fighting or covering, against a readable foot enemy of at least 4 men that is more than
        /// 4.5 m away but within the 60 m handoff range.
        /// </summary>
        private bool KeepFootChargeFormed(Block block, in BrainRegiment regiment, AdvanceBody enemy,
                                          Spot aim, bool begin)
        {
            if (_asDrawnUp || _betweenWaves || !regiment.Ours || regiment.Held
                || regiment.Fighting || !IsFoot(in regiment) || Covers(in regiment) || enemy.Riders
                || enemy.Men < 4 || !Readable(enemy))
            {
                return false;
            }
            AdvanceBody body = BodyOf(in regiment);
            float gap = RegimentAdvance.Gap(body, enemy);
            // A gap of 4.5 m or less is contact range, which this method leaves to the charge
            // itself.
            if (gap <= 4.5f || OutsideFootHandoffRange(block, body, enemy))
                return false;
            // A new enemy target is only taken up by a reserve block, on the tick the charge
            // begins, and from more than 45 m; otherwise an existing handoff must already name
            // this enemy.
            if (block.FootHandoffTarget != enemy.Id)
            {
                if (block.Role != ArrayRole.Reserve || !begin || gap <= 45f)
                    return false;
                // ResetFootHandoffState does not touch FootHandoffSince or FootHandoffSide, so
                // both are set here; FootHandoffSince starts the 6 s wait before
                // TryFootHandoffRoute may choose a new side-step.
                ResetFootHandoffState(block);
                block.FootHandoffTarget = enemy.Id;
                block.FootHandoffSince = _now;
                block.FootHandoffWaypoint = null;
                block.FootHandoffSide = 0f;
            }
            // Cleared each tick so that only a refusal raised during this tick's route checks can
            // send the block to close support below.
            block.FootDetourRefused = false;
            // The direct approach to the enemy, capped at 60 m, wins whenever it succeeds; the
            // rest of the method runs only when it fails.
            if (TryApproach(block, in regiment, enemy.Id, false, null, 60f, false))
                return true;
            FillApproachFriends(in regiment);
            // The approach friends must be filled before TryDressAt and FormedGoal read
            // _approachObstacles.
            Spot towards = Toward(regiment.Front, aim);
            Spot place = regiment.Front, facing = regiment.Facing;
            bool inPlace = InfantryApproach.TryDressAt(body, towards, _approachSeconds, regiment.Pace,
                                                      _approachObstacles, out place, out facing);
            AdvanceBody goalEnemy = enemy;
            goalEnemy.Front = aim;
            // The goal is built against a copy of the enemy moved to aim, so the formed goal
            // points at the aim spot rather than at the enemy's own front.
            Spot goal = InfantryApproach.FormedGoal(body, goalEnemy, place, facing, 12f,
                                                    _approachObstacles);
            // Progress is measured along the regiment's facing: the goal counts as a move only if
            // it lies more than 0.01 m further forward than the dressed place, or than the current
            // front when the dressed place is behind it, and is a distinct spot. For example, with
            // the place 2 m ahead and the goal 1.5 m ahead, moved is false.
            bool moved = Dot(Minus(goal, regiment.Front), Unit(regiment.Facing))
                       > Math.Max(0f, Dot(Minus(place, regiment.Front), Unit(regiment.Facing))) + 0.01f
                   && Distance(goal, place) > 0.01f;
            // Unable to advance but able to dress: the block stands on its dressed place.
            if (!moved && inPlace)
                goal = place;
            if (!moved && !inPlace)
            {
                // Neither advancing nor able to dress, so a side-step waypoint is tried; backing
                // off behind the line (egress) is allowed only when the regiment has no supported
                // foot target.
                if (TryFootHandoffRoute(block, body, enemy, false,
                                        !regiment.SupportedFootTarget.HasValue, out Spot handoff))
                {
                    Emit(block, ArmyOrderKind.Move, handoff, regiment.Facing, false, -1, false, true, true);
                    return true;
                }
            }
            if (!moved && !inPlace && !regiment.SupportedFootTarget.HasValue
                && TryFootHandoffAroundFriend(block, body, enemy, out Spot localHandoff))
            {
                Emit(block, ArmyOrderKind.Move, localHandoff, regiment.Facing, false, -1, false, true, true);
                return true;
            }
            // FootDetourRefused is set by the route checks above when a reserve's detour would
            // stray too far from the front it backs; in that case the handoff is dropped and the
            // block closes up behind that front instead.
            if (!moved && !inPlace && block.FootDetourRefused
                && TheFrontItBacks(block, in regiment).HasValue)
            {
                ClearFootHandoff(block);
                if (OrderCloseSupport(block, in regiment))
                    return true;
            }
            // A standing block whose last given order was a charge, but whose facing or place now
            // differs, has its given order forgotten so the move below is taken as new.
            if (inPlace && block.HasGiven && block.GivenKind == ArmyOrderKind.Charge
                && (Dot(facing, block.GivenFacing) < 0.9999999f
                    || Distance(goal, block.GivenPlace) > 0.01f))
            {
                block.HasGiven = false;
            }
            Emit(block, ArmyOrderKind.Move, goal, facing, false, -1, false, moved, !moved);
            return true;
        }

        /// <summary>
        /// Builds, or reuses while SameFootRecoveryField holds, a friendly route from the block
        /// toward the enemy front and turns its first point into the block's waypoint. Fails if an
        /// enemy is within 8 m, the current pose is not clear, no usable route exists, or the first
        /// point cannot be reached directly.
        /// </summary>
        private bool TryFootHandoffAroundFriend(Block block, AdvanceBody body, AdvanceBody enemy,
                                                out Spot corner)
        {
            corner = body.Front;
            if (EnemyNearFootHandoff(body) || !ClearFootHandoffRoute(body, body.Front))
                return false;
            // The cached route is kept as long as the obstacles, the block's pose and the goal are
            // unchanged; otherwise it is searched again.
            if (!SameFootRecoveryField(block, body, enemy.Front))
            {
                IReadOnlyList<Spot> route = InfantryFriendlyRoute.Find(body, enemy.Front,
                                                                      _approachObstacles);
                block.FootHandoffRecoveryEndTask = false;
                if (route == null)
                {
                    // With no route to the enemy front itself, a route to an approach position 12
                    // m out is tried; FootHandoffRecoveryEndTask marks that the path ends at such
                    // a position and the recovery finishes on reaching it.
                    route = InfantryFriendlyRoute.FindApproach(body, enemy, _approachObstacles, 12f);
                    block.FootHandoffRecoveryEndTask = route != null;
                }
                // A route that takes a reserve too far from the front it backs is refused and
                // recorded, which lets KeepFootChargeFormed turn to close support.
                if (route != null && !LocalReserveRoute(block, body, route))
                {
                    block.FootDetourRefused = true;
                    route = null;
                }
                // A one-point route to the enemy front is not kept, since CarryFootHandoffRecovery
                // does not walk the final point of such a route.
                block.FootHandoffRecoveryPath = route != null && (block.FootHandoffRecoveryEndTask
                                                                  || route.Count > 1)
                    ? route : null;
                block.FootHandoffRecoveryLeg = 0;
                // The obstacle list is copied so later ticks can compare it element by element
                // with the live list.
                block.FootHandoffRecoveryField = _approachObstacles.ToArray();
                block.FootHandoffRecoveryPose = body;
                block.FootHandoffRecoveryGoal = enemy.Front;
            }
            IReadOnlyList<Spot> path = block.FootHandoffRecoveryPath;
            if (path == null || path.Count == 0)
                return false;
            corner = path[0];
            if (!ClearFootHandoffRoute(body, corner))
                return false;
            block.FootHandoffRecovery = true;
            // The origin is set only once per handoff, so OutsideFootHandoffRange keeps measuring
            // from where the detour began.
            block.FootHandoffRecoveryOrigin ??= body;
            block.FootHandoffWaypoint = corner;
            // A corner more than 0.01 m behind the block's front along its facing is an egress:
            // the block steps back, which later checks cancel if an enemy comes near.
            block.FootHandoffEgress = Dot(Minus(corner, body.Front), Unit(body.Facing)) < -0.01f;
            return true;
        }

        /// <summary>
        /// Out of range means more than 60 m from the enemy, measured from the recovery origin when
        /// one exists, so a detour that carries the block away does not cut the handoff short;
        /// anything within 4.5 m is always in range.
        /// </summary>
        private bool OutsideFootHandoffRange(Block block, AdvanceBody body, AdvanceBody enemy)
        {
            if (RegimentAdvance.Gap(body, enemy) <= 4.5f)
                return false;
            return block.FootHandoffRecoveryOrigin is {} origin
                ? RegimentAdvance.Gap(origin, enemy) > 60f
                : RegimentAdvance.Gap(body, enemy) > 60f;
        }

        /// <summary>
        /// Advances an active recovery by one tick. Returns true when it emitted a move (to a
        /// waypoint, the next path point or the current front) and false when recovery has ended
        /// and the caller should order the block another way. mayReplan allows one fresh route
        /// search per call when the next leg is blocked.
        /// </summary>
        private bool CarryFootHandoffRecovery(Block block, in BrainRegiment regiment, AdvanceBody body,
                                              AdvanceBody enemy, bool mayReplan = true)
        {
            FillApproachFriends(in regiment);
            // Recovery stops when the regiment has a supported foot target, an enemy comes within
            // 4.5 m, or an enemy is within 8 m while the block is backing away.
            if (regiment.SupportedFootTarget.HasValue || EnemyNearFootHandoff(body, 4.5f)
                || block.FootHandoffEgress && EnemyNearFootHandoff(body, 8f))
            {
                EndFootHandoffRecovery(block);
                return false;
            }
            if (ClearFootHandoffRoute(body, body.Front) && OutsideFootHandoffRange(block, body, enemy))
            {
                EndFootHandoffRecovery(block);
                return false;
            }
            // If both the current pose and a pose at the enemy front are clear, nothing blocks the
            // direct approach any more and the detour is done.
            if (ClearFootHandoffRoute(body, body.Front)
                && ClearFootHandoffRoute(body, enemy.Front))
            {
                EndFootHandoffRecovery(block);
                return false;
            }
            // A pending waypoint is followed while it is more than 1 m off and reachable;
            // otherwise it is dropped and the path is consulted.
            if (block.FootHandoffWaypoint is {} waypoint)
            {
                if (Distance(body.Front, waypoint) > 1f && ClearFootHandoffRoute(body, waypoint))
                {
                    Emit(block, ArmyOrderKind.Move, waypoint, regiment.Facing, false, -1, false, true, true);
                    return true;
                }
                block.FootHandoffWaypoint = null;
                block.FootHandoffEgress = false;
            }
            // A blocked current pose takes a side-step first; with none available the block holds
            // on its own front.
            if (!ClearFootHandoffRoute(body, body.Front))
            {
                if (TryFootHandoffRoute(block, body, enemy, false, true, out Spot replacement))
                {
                    Emit(block, ArmyOrderKind.Move, replacement, regiment.Facing, false, -1, false, true, true);
                    return true;
                }
                Emit(block, ArmyOrderKind.Move, body.Front, regiment.Facing, false, -1, false, false, true);
                return true;
            }
            // With no path and a changed field the route is searched again as in
            // TryFootHandoffAroundFriend; with no path and an unchanged field no new search is
            // made, so recovery ends below.
            if (block.FootHandoffRecoveryPath == null)
            {
                if (!SameFootRecoveryField(block, body, enemy.Front))
                {
                    block.FootHandoffRecoveryPath = InfantryFriendlyRoute.Find(body, enemy.Front,
                                                                              _approachObstacles);
                    block.FootHandoffRecoveryEndTask = false;
                    if (block.FootHandoffRecoveryPath == null)
                    {
                        block.FootHandoffRecoveryPath = InfantryFriendlyRoute.FindApproach(
                            body, enemy, _approachObstacles, 12f);
                        block.FootHandoffRecoveryEndTask = block.FootHandoffRecoveryPath != null;
                    }
                    block.FootHandoffRecoveryLeg = 0;
                    block.FootHandoffRecoveryField = _approachObstacles.ToArray();
                    block.FootHandoffRecoveryPose = body;
                    block.FootHandoffRecoveryGoal = enemy.Front;
                }
            }
            if (block.FootHandoffRecoveryPath == null)
            {
                EndFootHandoffRecovery(block);
                return false;
            }
            if (block.FootHandoffRecoveryPath is {} path)
            {
                // Legs run up to path.Count - 1 for a route to the enemy front, leaving its last
                // point unwalked, and up to path.Count for an approach route. For a 3-point route
                // to the front, legs 0 and 1 are walked; for a 3-point approach route, legs 0 to
                // 2.
                int finalLeg = block.FootHandoffRecoveryEndTask ? 0 : 1;
                while (block.FootHandoffRecoveryLeg < path.Count - finalLeg)
                {
                    Spot next = path[block.FootHandoffRecoveryLeg];
                    // On an approach route, standing within 1 m of the last point ends the
                    // recovery.
                    if (block.FootHandoffRecoveryEndTask
                        && block.FootHandoffRecoveryLeg == path.Count - 1
                        && Distance(body.Front, next) <= 1f)
                    {
                        EndFootHandoffRecovery(block);
                        return false;
                    }
                    // The following point is clamped to the last index, so on the final leg it is
                    // the same as next.
                    Spot after = path[Math.Min(block.FootHandoffRecoveryLeg + 1, path.Count - 1)];
                    bool atNext = Distance(body.Front, next) <= 1f;
                    // Within 1 m of the current point, the leg index moves on as soon as the
                    // following point is reachable.
                    if (atNext && ClearFootHandoffRoute(body, after))
                    {
                        block.FootHandoffRecoveryLeg++;
                        continue;
                    }
                    // A reachable point that is still more than 1 m away becomes the waypoint and
                    // is marched to, unless it means backing away with an enemy within 8 m.
                    if (!atNext && ClearFootHandoffRoute(body, next))
                    {
                        block.FootHandoffWaypoint = next;
                        block.FootHandoffEgress = Dot(Minus(next, body.Front),
                                                      Unit(body.Facing)) < -0.01f;
                        if (block.FootHandoffEgress && EnemyNearFootHandoff(body))
                        {
                            EndFootHandoffRecovery(block);
                            return false;
                        }
                        Emit(block, ArmyOrderKind.Move, next, regiment.Facing, false, -1, false, true, true);
                        return true;
                    }
                    // Neither advancing nor reaching the point: the path is discarded and searched
                    // once more by a recursive call with mayReplan false, which breaks out here
                    // instead of recursing again.
                    block.FootHandoffRecoveryPath = null;
                    block.FootHandoffRecoveryField = null;
                    block.HasGiven = false;
                    if (!mayReplan)
                        break;
                    return CarryFootHandoffRecovery(block, in regiment, body, enemy, false);
                }
                // The walk is finished once the leg index reaches the last point and the enemy
                // front is open; otherwise the path is dropped and the block holds this tick.
                if (block.FootHandoffRecoveryLeg >= path.Count - 1
                    && ClearFootHandoffRoute(body, enemy.Front))
                {
                    EndFootHandoffRecovery(block);
                    return false;
                }
                block.FootHandoffRecoveryPath = null;
                block.FootHandoffRecoveryField = null;
                block.HasGiven = false;
            }
            Emit(block, ArmyOrderKind.Move, body.Front, regiment.Facing, false, -1, false, false, true);
            return true;
        }

        /// <summary>
        /// True only when the cached obstacle snapshot has the same count and order as
        /// _approachObstacles, the goal is unchanged and the stored pose still matches the block.
        /// </summary>
        private bool SameFootRecoveryField(Block block, AdvanceBody body, Spot goal)
        {
            AdvanceBody[] field = block.FootHandoffRecoveryField;
            if (field == null || field.Length != _approachObstacles.Count
                || block.FootHandoffRecoveryGoal != goal
                || block.FootHandoffRecoveryPose == null
                || !SameFootRecoveryBody(block.FootHandoffRecoveryPose.Value, body))
            {
                return false;
            }
            for (int i = 0; i < field.Length; i++)
            {
                if (!SameFootRecoveryBody(field[i], _approachObstacles[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Bodies match on id, front, facing, width, depth and whether they still have men; a
        /// change in the number of men alone keeps the cache valid.
        /// </summary>
        private static bool SameFootRecoveryBody(AdvanceBody a, AdvanceBody b)
        {
            return a.Id == b.Id
                && a.Front == b.Front
                && a.Facing == b.Facing
                && a.Width == b.Width
                && a.Depth == b.Depth
                && (a.Men > 0) == (b.Men > 0);
        }

        /// <summary>
        /// Ends the detour walk but keeps the handoff target, origin, pose, goal and leg index;
        /// only ResetFootHandoffState clears those.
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
        /// Chooses a side-step destination for the block into place. An existing waypoint is kept
        /// while usable; with retainOnly, or within 6 s of the handoff starting, nothing new is
        /// chosen. New candidates are tried in order: the preferred side against all obstacles,
        /// then each side against each obstacle alone, and last a backward egress when allowsEgress
        /// holds and no enemy is within 8 m.
        /// </summary>
        private bool TryFootHandoffRoute(Block block, AdvanceBody body, AdvanceBody enemy,
                                         bool retainOnly, bool allowsEgress, out Spot place)
        {
            place = body.Front;
            if (block.FootHandoffWaypoint is {} waypoint)
            {
                // A backing-away waypoint is cancelled as soon as egress is not allowed or an
                // enemy is within 8 m.
                if (block.FootHandoffEgress && (!allowsEgress || EnemyNearFootHandoff(body)))
                {
                    block.FootHandoffWaypoint = null;
                    block.FootHandoffEgress = false;
                    block.HasGiven = false;
                    return false;
                }
                if (Distance(body.Front, waypoint) > 1f
                    && ClearFootHandoffRoute(body, waypoint))
                {
                    place = waypoint;
                    return true;
                }
                block.FootHandoffWaypoint = null;
            }
            if (retainOnly || _now - block.FootHandoffSince < 6f)
                return false;
            Spot across = Toward(body.Front, enemy.Front);
            // The right-hand perpendicular of the facing: a facing of (0, 1) gives (1, 0).
            // AdmitFootHandoffEnd uses it as the lateral axis.
            Spot side = new Spot(Unit(body.Facing).Y, -Unit(body.Facing).X);
            float chosenSide = block.FootHandoffSide;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The second attempt flips the side left by the first: a side still at 0 becomes
                // -1, otherwise it is negated. Place may change the side through ref, so the flip
                // starts from what it returned.
                if (attempt > 0)
                    chosenSide = chosenSide == 0f ? -1f : -chosenSide;
                Spot candidateChosen = RegimentAdvance.Place(body, across,
                                          RegimentAdvance.Gap(body, enemy), _approachObstacles,
                                          6f, ref chosenSide, out bool chosenBlocked,
                                          out _);
                if (AdmitFootHandoffEnd(block, body, candidateChosen, side, chosenSide, out place))
                    return true;
            }
            // Placing against each obstacle alone can find a gap that placing against all
            // obstacles together does not.
            foreach (AdvanceBody obstacle in _approachObstacles)
            {
                if (!Readable(obstacle))
                    continue;
                for (int attempt = -1; attempt <= 1; attempt += 2)
                {
                    chosenSide = attempt;
                    Spot candidate = RegimentAdvance.Place(
                        body, across, RegimentAdvance.Gap(body, enemy),
                        new[] { obstacle }, 6f, ref chosenSide,
                        out _, out _);
                    if (AdmitFootHandoffEnd(block, body, candidate, side, chosenSide, out place))
                        return true;
                }
            }
            if (!allowsEgress || EnemyNearFootHandoff(body))
                return false;
            Spot frontAxis = Unit(body.Facing);
            // Starts at 0 and only decreases, so it ends up as the most negative coordinate along
            // the facing needed to back out of every overlap.
            float furthestOwnFrontCoordinate = 0f;
            foreach (AdvanceBody obstacle in _approachObstacles)
            {
                if (!Readable(obstacle) || !FootBodiesOverlap(body, obstacle))
                    continue;
                // Only overlapping obstacles whose centre lies ahead of the block's centre are
                // backed away from.
                if (Dot(Minus(Centre(obstacle), Centre(body)), frontAxis) <= 0f)
                    continue;
                // The distance along the facing from the block's front to the near edge of the
                // obstacle, less a 3 m margin. An obstacle whose centre is 10 m ahead with a 6 m
                // half-depth gives 10 - 6 - 3 = 1; one whose near edge is 2 m behind the front
                // gives -5, a 5 m step back.
                float furthest = Dot(Minus(Centre(obstacle), body.Front), frontAxis)
                               - HalfAlong(obstacle, frontAxis);
                furthestOwnFrontCoordinate = Math.Min(furthestOwnFrontCoordinate,
                                                      furthest - 3f);
            }
            if (float.IsNaN(furthestOwnFrontCoordinate) || float.IsInfinity(furthestOwnFrontCoordinate))
            {
                return false;
            }
            Spot blockedLocalEscape = Along(body.Front, frontAxis, furthestOwnFrontCoordinate);
            // A non-negative coordinate means no backward step was found; that, or a blocked step,
            // hands over to TryFootHandoffSeparation.
            if (furthestOwnFrontCoordinate >= 0f
                || !ClearFootHandoffRoute(body, blockedLocalEscape))
            {
                if (!TryFootHandoffSeparation(body, out blockedLocalEscape))
                    return false;
            }
            // The egress becomes the waypoint and starts a recovery; any approach target and span
            // are cleared so the approach planner does not pull the block back.
            block.FootHandoffWaypoint = place = blockedLocalEscape;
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
        /// For a block overlapping a readable obstacle, tries four spots around each obstacle,
        /// offset on both of its axes by the obstacle's half-size, the block's half-extent on that
        /// axis and 3 m, and keeps the nearest one that lies behind the block's front, has a clear
        /// route and passes FootEscapeStaysClearOfEnemies. Returns false when the block overlaps
        /// nothing or no spot qualifies.
        /// </summary>
        private bool TryFootHandoffSeparation(AdvanceBody body, out Spot escape)
        {
            escape = body.Front;
            Spot frontward = Unit(body.Facing);
            // Each candidate is the cleared centre moved half the block's depth along its facing.
            Spot penetrationReach = Along(default, frontward, body.Depth / 2f);
            bool stacked = false;
            foreach (AdvanceBody obstacle in _approachObstacles)
            {
                if (Readable(obstacle) && FootBodiesOverlap(body, obstacle))
                {
                    stacked = true;
                    break;
                }
            }
            if (!stacked)
                return false;
            float best = float.MaxValue;
            foreach (AdvanceBody obstacle in _approachObstacles)
            {
                if (!Readable(obstacle))
                    continue;
                Spot obstacleSide = Unit(obstacle.Facing);
                Spot obstacleFront = new Spot(obstacleSide.Y, -obstacleSide.X);
                float sideClearance = obstacle.Width / 2f + HalfAlong(body, obstacleFront)
                                    + 3f;
                float frontClearance = obstacle.Depth / 2f + HalfAlong(body, obstacleSide)
                                     + 3f;
                for (int frontSign = -1; frontSign <= 1; frontSign += 2)
                {
                    for (int sideSign = -1; sideSign <= 1; sideSign += 2)
                    {
                        Spot clearCentre = Along(Along(Centre(obstacle), obstacleFront,
                                                      frontSign * sideClearance),
                                                 obstacleSide, sideSign * frontClearance);
                        Spot candidate = new Spot(clearCentre.X + penetrationReach.X,
                                                  clearCentre.Y + penetrationReach.Y);
                        float distance = Distance(body.Front, candidate);
                        if (distance >= best || Dot(Minus(candidate, body.Front),
                                                    frontward) >= -0.01f
                            || !ClearFootHandoffRoute(body, candidate)
                            || !FootEscapeStaysClearOfEnemies(body, candidate))
                        {
                            continue;
                        }
                        escape = candidate;
                        best = distance;
                    }
                }
            }
            // best stays at float.MaxValue only when no candidate passed.
            return best < float.MaxValue;
        }

        /// <summary>
        /// Samples the straight line from the front to goal at the midpoints of 32 equal segments
        /// and fails if any body in _bodies is within 8 m plus half a segment at a sample, or if a
        /// gap is NaN or infinite.
        /// </summary>
        private bool FootEscapeStaysClearOfEnemies(AdvanceBody body, Spot goal)
        {
            // Half a segment length: a 64 m line gives 2 m segments and step 1, so samples fall at
            // 1, 3, ... 63 m and any gap of 9 m or less fails.
            float step = Distance(body.Front, goal) / 64f;
            for (int i = 0; i < 32; i++)
            {
                float ratio = (i + 0.5f) / 32f;
                AdvanceBody sample = body;
                sample.Front = new Spot(body.Front.X + (goal.X - body.Front.X) * ratio,
                                        body.Front.Y + (goal.Y - body.Front.Y) * ratio);
                foreach (AdvanceBody enemy in _bodies)
                {
                    float gap = RegimentAdvance.Gap(sample, enemy);
                    if (float.IsNaN(gap) || float.IsInfinity(gap)
                        || gap - step <= 8f)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True if any body in _bodies is within metres of the given pose; an empty _bodies gives
        /// false.
        /// </summary>
        private bool EnemyNearFootHandoff(AdvanceBody body, float metres = 8f)
        {
            foreach (AdvanceBody enemy in _bodies)
            {
                if (RegimentAdvance.Gap(body, enemy) <= metres)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts candidate as the side-step end, or a lateral substitute for it, and records it
        /// as the waypoint. A candidate within 1 m of the front or not reachable is replaced by a
        /// step along across.
        /// </summary>
        private bool AdmitFootHandoffEnd(Block block, AdvanceBody body, Spot candidate,
                                         Spot across, float side, out Spot place)
        {
            place = body.Front;
            float lateral = Dot(Minus(candidate, body.Front), across);
            if (Distance(candidate, body.Front) <= 1f
                || !ClearFootHandoffRoute(body, candidate))
            {
                // The side to step to is the given side or, when that is 0, the side the candidate
                // lay on. With side 0 and a lateral of -1.2 m the step is 3 m to the negative
                // side; a lateral of exactly 0 gives no side and fails.
                float sideSign = side == 0f ? Math.Sign(lateral) : side;
                if (sideSign == 0f)
                    return false;
                // The step is at least 3 m; if that spot is blocked, exactly 3 m is tried before
                // giving up.
                candidate = Along(body.Front, across, sideSign * Math.Max(Math.Abs(lateral),
                                                       3f));
                if (!ClearFootHandoffRoute(body, candidate))
                {
                    candidate = Along(body.Front, across, sideSign * 3f);
                    if (!ClearFootHandoffRoute(body, candidate))
                        return false;
                }
            }
            // The reserve distance check applies only when the block stands clear now; a block
            // already stuck inside other bodies may take the step however far it strays.
            if (ClearFootHandoffRoute(body, body.Front)
                && !LocalReserveRoute(block, body, new[] { candidate }))
            {
                block.FootDetourRefused = true;
                return false;
            }
            // The side is remembered so the next search starts on the side that worked, and the
            // cached recovery path and approach target are dropped in favour of this waypoint.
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
        /// Separating-axis test of two rotated rectangles on both bodies' front and side axes.
        /// Comparisons are strict, so bodies whose edges only touch do not overlap.
        /// </summary>
        private static bool FootBodiesOverlap(AdvanceBody one, AdvanceBody other)
        {
            Spot oneAlong = Unit(one.Facing), otherAlong = Unit(other.Facing);
            Spot offset = Minus(Centre(other), Centre(one));
            Spot oneAcross = new Spot(oneAlong.Y, -oneAlong.X);
            Spot otherAcross = new Spot(otherAlong.Y, -otherAlong.X);
            return Math.Abs(Dot(offset, oneAlong)) < HalfAlong(one, oneAlong) + HalfAlong(other, oneAlong)
                && Math.Abs(Dot(offset, oneAcross)) < HalfAlong(one, oneAcross) + HalfAlong(other, oneAcross)
                && Math.Abs(Dot(offset, otherAlong)) < HalfAlong(one, otherAlong) + HalfAlong(other, otherAlong)
                && Math.Abs(Dot(offset, otherAcross)) < HalfAlong(one, otherAcross) + HalfAlong(other, otherAcross);
        }

        /// <summary>
        /// A spot is clear when the block posed there fits among _approachObstacles and the route
        /// from its present pose to that spot is open.
        /// </summary>
        private bool ClearFootHandoffRoute(AdvanceBody body, Spot place)
        {
            AdvanceBody posed = body;
            posed.Front = place;
            return InfantryFrontage.ClearCohortEnvelope(posed, posed, _approachObstacles)
                && LocalFootAssault.ClearRoute(body, place, _approachObstacles);
        }

        /// <summary>
        /// Limits how far a reserve may detour from the front it backs. Non-reserves, reserves in
        /// their own fight, and reserves that back nothing or have no matching regiment in _own
        /// always pass.
        /// </summary>
        private bool LocalReserveRoute(Block block, AdvanceBody body, IReadOnlyList<Spot> path)
        {
            if (block.Role != ArrayRole.Reserve || block.OwnFight)
                return true;
            foreach (BrainRegiment own in _own)
            {
                if (own.Id != block.Id)
                    continue;
                if (TheFrontItBacks(block, in own) is not {} protectedOwn)
                    continue;
                Spot frontAxis = Unit(protectedOwn.Facing);
                Spot sideAxis = new Spot(frontAxis.Y, -frontAxis.X);
                Spot offset = Minus(body.Front, protectedOwn.Front);
                // The allowance is the lateral shift still needed to clear the protected front's
                // flank (its half width, 6 m and the block's half width, less the present lateral
                // offset, taken as absolute) plus how far the block stands behind that front.
                // Protected width 40, block width 20, lateral offset 10 and 5 m behind: |20 + 6 +
                // 10 - 10| + 5 = 31.
                float extra = Math.Abs(protectedOwn.Width / 2f + 6f
                                       + body.Width / 2f - Math.Abs(Dot(offset, sideAxis)))
                            + Math.Max(0f, -Dot(offset, frontAxis));
                float routed = 0f;
                Spot from = body.Front;
                foreach (Spot leg in path)
                {
                    routed += Distance(from, leg);
                    from = leg;
                }
                // The route length from the block's front through every leg must not exceed the
                // allowance plus 30 m; with the allowance of 31 above, routes up to 61 m pass.
                return routed <= extra + 30f;
            }
            return true;
        }

        /// <summary>
        /// Does nothing when no handoff target is set; otherwise it also drops the block's advance,
        /// target and approach so nothing points it at the old enemy.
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

        /// <summary>
        /// FootHandoffSince and FootHandoffSide are left as they were; callers starting a new
        /// handoff set them themselves.
        /// </summary>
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

        /// <summary>The line's answer to the stand: where each block forms the line.</summary>
        private void OrderOnTheStand(Block block, in BrainRegiment regiment)
        {
            // near is -1 when there are no targets, which makes the gap float.MaxValue so no
            // distance rule triggers.
            AdvanceBody body = BodyOf(in regiment);
            int near = RegimentAdvance.Nearest(body, _targets);
            float gap = near < 0 ? float.MaxValue : RegimentAdvance.Gap(body, _targets[near]);
            bool asArray = block.Role == ArrayRole.MenAtArms || block.Role == ArrayRole.FlankGuard;
            TheStand stand = Stand;

            if (block.State == BlockState.Fought)
                Free(block);   // It has fought; the line may press it on again.

            // Once drawn up, blocks outside the men-at-arms and flank-guard roles are pushed on by
            // their own rule rather than by the stand.
            bool pushOn = _asDrawnUp && !asArray;

            // A square stops any free or charging block and pulls it back into line.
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
                // A pushed-on block goes for anything within 15 m, or for any target once it is
                // committed and the stand is fighting; every other block asks the stand.
                bool goes = pushOn ? gap <= 15f || block.Committed && stand.Fighting(_now)
                                   : stand.GoesFor(_now, gap, asArray);

                // A flank assault, when OrderAssault accepts one, overrides every other order for
                // the block.
                if ((asArray || block.Committed || goes) && OrderAssault(block, in regiment))
                    return;
                // A charge that still goes keeps running for 15 s unless its target is gone, with
                // no new order this tick.
                if (block.State == BlockState.Charging && goes
                    && !EnemyGone(block.Target) && _now - block.ChargedAt < 15f)
                {
                    return;
                }
                if (block.State == BlockState.Free || block.State == BlockState.Charging)
                {
                    if (goes || StillOnItsTask(block, in regiment))
                    {
                        OrderFree(block, in regiment);        // Re-point it at the new target.
                        return;
                    }
                    block.State = BlockState.InLine;
                    block.EdgeTask = null;
                    block.Advance = null;
                    // A block returning to the line stays committed only while the army is not
                    // drawn up.
                    block.Committed = block.Committed && !_asDrawnUp;
                }
                else if (_fightBegun)
                {
                    // A block in line is released to free action once the fight has begun, if it
                    // goes or if it is pushed on while the stand fights and ReserveGoes allows.
                    if (goes || pushOn && stand.Fighting(_now) && ReserveGoes())
                    {
                        block.Committed = block.Committed || pushOn;   // Not again refused from here.
                        NoteReserveGoneIf(block);
                        Free(block);
                        OrderFree(block, in regiment);
                        return;
                    }
                }
            }

            // A block within 10 m of its slot counts as on the stand; one that is not, but has
            // foot within 60 m, forms up where it is.
            Spot slot = Slot(block.Across, block.Ahead);
            bool onTheStand = HoldTheGround.Distance(regiment.Front, slot) <= 10f;
            if (!onTheStand && FootWithin(in regiment, 60f))
            {
                JoinHere(block, in regiment, null, null);
                slot = regiment.Front;
                onTheStand = true;                       // Formed up with its squadrons: there.
            }
            // While the enemy is coming round, the facing is reset from the block's own facing
            // before the rules below adjust it.
            if (!_asDrawnUp && _comingRound)
            {
                block.StandFacing = FacingOf(block);
            }
            if (_asDrawnUp)
            {
                if (EnemyRoundItsFront(block, in regiment) is {} round)
                {
                    block.StandFacing = HoldTheGround.Towards(regiment.Front, round);
                }
            }
            else if (near >= 0)
            {
                // The shield-wall faces whatever is before it, so long as something is.
                block.StandFacing = HoldTheGround.Facing(block.StandFacing, regiment.Front, _targets[near].Front);
            }
            // The block is only held fast when it is on the stand and its regiment is not in a
            // foot assault.
            Emit(block, ArmyOrderKind.Move, slot, block.StandFacing, onTheStand && !regiment.AssaultFoot,
                 -1, false, !onTheStand);
        }

        /// <summary>
        /// Runs a local flank assault for a men-at-arms block on an outer end of the line. Returns
        /// true when it emitted an order, false to let OrderOnTheStand continue.
        /// </summary>
        private bool OrderAssault(Block block, in BrainRegiment regiment)
        {
            if (!regiment.AssaultFoot || regiment.Kind != ArrayKind.MenAtArms
                || block.Role != ArrayRole.MenAtArms || !_fightBegun || _betweenWaves)
                return false;

            // Only the outermost men-at-arms blocks assault: -1 for the left end, 1 for the right
            // end, 0 for all others.
            int begin = AssaultSideOf(block);
            if (begin == 0)
                return false;

            // The assault needs fighting nearby: another non-assaulting foot regiment within 45 m
            // that is fighting or within 8 m of a melee enemy, or an allied fight.
            bool engaged = false;
            AdvanceBody aimAt = BodyOf(in regiment);
            foreach (BrainRegiment brigade in _own)
            {
                if (brigade.Id == regiment.Id || !IsFoot(in brigade) || brigade.AssaultFoot
                    || RegimentAdvance.Gap(BodyOf(in brigade), aimAt) > 45f) continue;
                engaged = engaged || brigade.Fighting;
                foreach (BrainEnemy close in _melee)
                    engaged = engaged || RegimentAdvance.Gap(BodyOf(in brigade),
                                                              close.Body) <= 8f;
            }
            engaged = engaged || AlliedFightNearby();
            if (!engaged)
                return false;

            FillFriends(regiment.Id);
            block.Assault ??= new LocalFootAssault();
            // The assault object persists on the block across ticks, so Tick sees its own earlier
            // state.
            AdvanceOrder order = block.Assault.Tick(aimAt, PlaceOf(block), _forward, _friends,
                                                    _targets, begin);
            // On release, an open route to the nearest target ends the assault with no order,
            // leaving the block to its stand orders.
            if (order.Kind == AdvanceOrderKind.Release)
            {
                int opposite = RegimentAdvance.Nearest(aimAt, _targets);
                if (opposite >= 0 && LocalFootAssault.ClearRoute(
                        aimAt, _targets[opposite].Front, _friends))
                {
                    block.StopsBacking();
                    return false;
                }
                // A defending army sends the released block to close support; otherwise the
                // assault is dropped and the block freed.
                if (Defending)
                {
                    return OrderCloseSupport(block, in regiment);
                }

                block.Assault = null;
                if (block.State == BlockState.FighterRole)
                    Free(block);
                OrderFree(block, in regiment);
                return true;
            }
            // The assault's order replaces any advance and backing duty: a charge at the given
            // target, or a move to the given place and facing.
            block.Advance = null;
            block.StopsBacking();
            block.Target = order.Target;
            if (order.Kind == AdvanceOrderKind.Charge)
            {
                block.State = BlockState.Charging;
                block.ChargedAt = _now;
                Emit(block, ArmyOrderKind.Charge, default, _forward, false, order.Target);
            }
            else
            {
                block.State = BlockState.Free;
                Emit(block, ArmyOrderKind.Move, order.Place, order.Facing);
            }
            return true;
        }

        /// <summary>
        /// Picks the two men-at-arms foot blocks with the lowest and highest Across, ties broken by
        /// Id. With a single such block, it is both and gets -1, since the left end is checked
        /// first.
        /// </summary>
        private int AssaultSideOf(Block block)
        {
            Block begins = null, onTheRight = null;
            foreach (BrainRegiment b in _own)
            {
                if (!IsFoot(in b) || !_blocks.TryGetValue(b.Id, out Block candidate)
                    || candidate.Role != ArrayRole.MenAtArms) continue;
                if (begins == null || candidate.Across < begins.Across
                    || candidate.Across == begins.Across && candidate.Id < begins.Id)
                    begins = candidate;
                if (onTheRight == null || candidate.Across > onTheRight.Across
                    || candidate.Across == onTheRight.Across && candidate.Id > onTheRight.Id)
                    onTheRight = candidate;
            }
            return ReferenceEquals(block, begins) ? -1 : ReferenceEquals(block, onTheRight) ? 1 : 0;
        }
    }
}
