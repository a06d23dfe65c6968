/*
 * Plans and drives reserve tasks: finding a route round the end of a friendly line, judging
 * whether a task is still worth keeping, and turning it into move or charge orders each tick.
 * RoundTheEnd and RearIsClear place trial bodies and test them for gaps and clear routes against
 * the shared _inTheWay, _wayOut and _taskGrounds lists. FillInTheWay must refill those lists
 * before they are read, which is why StillOnItsTask calls FillFriends and FillInTheWay before
 * WhyNotWorthIt. Task timers hold NaN while idle. Because any comparison with NaN is false, a
 * timer that has not started never passes its 6, 8 or 15 second limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Finds a slot beside the end of ahead's front line on the given side, and a route to it,
        /// with an optional waypoint behind the line. Positions are measured in ahead's frame:
        /// along forward, where negative depth means behind his front, and along right. With farEnd
        /// the route length is not capped.
        /// </summary>
        private EdgeRoute? RoundTheEnd(AdvanceBody own, AdvanceBody ahead, int side, bool farEnd = false)
        {
            var forward = Unit(ahead.Facing);
            // (Y, -X) turns forward a quarter turn clockwise, so forward (0,1) gives right (1,0).
            var right = new Spot(forward.Y, -forward.X);
            var offset = Minus(own.Front, ahead.Front);
            var across = Dot(offset, right);
            // Capped at 0, so the search depth never starts in front of ahead's front.
            var start = Math.Min(0f, Dot(offset, forward));
            // Clears ahead's half width, a 6 gap and own's half width. For example, ahead width 40
            // and own width 20 give 20 + 6 + 10 = 36, times side.
            var lateral = side * (ahead.Width / 2f + 6f + own.Width / 2f);
            // The shorter sideways move to either end, plus how far own already stands behind the
            // front. The route may be at most 30 longer than this.
            var nearest = Math.Min(Math.Abs(across - lateral), Math.Abs(across + lateral)) - start;
            var longest = farEnd ? float.MaxValue : nearest + 30f;

            // Obstacles for routing are the bodies in the way that are at least 3 from own and are
            // not themselves heading round this same end.
            _wayOut.Clear();
            foreach (var other in _inTheWay)
            {
                if (RegimentAdvance.Gap(own, other) >= 3f && !GoingRoundThisEnd(other, ahead, right, side))
                    _wayOut.Add(other);
            }

            var passedTaskGround = false;
            // Each blocked slot pushes lateral past its blocker and retries. There is at most one
            // attempt per body in the way, plus one.
            for (int attempt = 0; attempt <= _inTheWay.Count; attempt++)
            {
                var depth = start;
                // Pulls depth back until a box sweeping from own's sideways position to the slot
                // at that depth touches no obstacle. Each pass settles just behind a touching
                // obstacle: its far edge along forward, less 4.
                for (int pass = 0; pass <= _wayOut.Count; pass++)
                {
                    var leftSide = Math.Min(across, lateral) - own.Width / 2f;
                    var rightSide = Math.Max(across, lateral) + own.Width / 2f;
                    var sweep = new AdvanceBody(
                        Along(Along(ahead.Front, right, (leftSide + rightSide) / 2f), forward, depth),
                        forward, rightSide - leftSide, own.Depth, own.Men, 0, false, 0f);
                    var deepest = depth;
                    foreach (var other in _wayOut)
                    {
                        if (RegimentAdvance.Gap(sweep, other) < 3f)
                            deepest = Math.Min(deepest,
                                Dot(Minus(Centre(other), ahead.Front), forward) - HalfAlong(other, forward) - 4f);
                    }
                    // No obstacle forced the sweep further back, so depth is settled.
                    if (deepest >= depth)
                        break;
                    depth = deepest;
                }

                var edge = Along(ahead.Front, right, lateral);
                // The slot stretches back by the sweep depth, which is negative or zero, so it
                // also covers the lane the unit comes up.
                var slot = new AdvanceBody(edge, forward, own.Width, own.Depth - depth, own.Men, 0, false, 0f);
                AdvanceBody? blocker = null;
                foreach (var other in _inTheWay)
                {
                    if (RegimentAdvance.Gap(slot, other) < 3f)
                    {
                        blocker = other;
                        break;
                    }
                }

                if (blocker != null)
                {
                    var holder = blocker.Value;
                    // A neighbouring task's planned ground may be stepped past once. A second one
                    // ends the search.
                    if (_taskGrounds.Contains(holder))
                    {
                        if (passedTaskGround)
                            return null;
                        passedTaskGround = true;
                    }
                    // Places the slot just outside the blocker. For example, blocker centre at 40
                    // across, half extent 15, own width 20 and side +1 give 40 + 15 + 6 + 10 = 71.
                    lateral = Dot(Minus(Centre(holder), ahead.Front), right) +
                              side * (HalfAlong(holder, right) + 6f + own.Width / 2f);
                    continue;
                }

                var ground = own;
                ground.Front = edge;
                ground.Facing = forward;
                if (!InItsSector(ground) || WideOfTheFight(ground))
                    return null;

                if (LocalFootAssault.ClearRoute(own, edge, _wayOut) && OverTheGround(own.Front, edge, own.Width))
                {
                    var straight = Distance(own.Front, edge);
                    // Written as a negated <=, so a NaN length is also rejected.
                    if (!(straight <= longest))
                        return null;
                    return new EdgeRoute(null, edge, forward, straight, ground);
                }

                // Waypoint behind the obstacles at the swept depth. backOfHim is the point just
                // behind ahead's own depth.
                var behind = Along(edge, forward, depth);
                var backOfHim = Along(edge, forward, -(ahead.Depth + 4f));
                var viaBack = false;
                // backOfHim is used only when it lies forward of the swept waypoint, giving a
                // shallower detour, and both of its legs are clear and passable.
                if (Dot(Minus(backOfHim, behind), forward) > 0f && LocalFootAssault.ClearRoute(own, backOfHim, _wayOut))
                {
                    var atBack = own;
                    atBack.Front = backOfHim;
                    atBack.Facing = forward;
                    if (LocalFootAssault.ClearRoute(atBack, edge, _wayOut) &&
                        OverTheGround(own.Front, backOfHim, own.Width) &&
                        OverTheGround(backOfHim, edge, own.Width))
                    {
                        behind = backOfHim;
                        viaBack = true;
                    }
                }

                if (!viaBack &&
                    (!OverTheGround(own.Front, behind, own.Width) || !OverTheGround(behind, edge, own.Width)))
                    return null;

                // The second leg, waypoint to edge, is checked only over the ground, not against
                // obstacles.
                var length = Distance(own.Front, behind) + Distance(behind, edge);
                if (!(length <= longest) || !LocalFootAssault.ClearRoute(own, behind, _wayOut))
                    return null;
                return new EdgeRoute(behind, edge, forward, length, ground);
            }

            // Every attempt hit a blocker.
            return null;
        }

        /// <summary>
        /// True when the planned ground would stand more than 15 outside the last body at that end
        /// of the army's line, or more than 15 behind that body's rear. With no end body it is
        /// never too wide.
        /// </summary>
        private bool WideOfTheFight(AdvanceBody ground)
        {
            var side = ArmySide(ground.Front);
            var end = EndOfTheLine(side);
            if (end == null)
                return false;
            var last = end.Value;
            // Sideways gap between the two bodies' facing edges in the army's Right frame, signed
            // so that outward along side is positive.
            var outside = side * Dot(Minus(Centre(ground), Centre(last)), Right) -
                          HalfAlong(last, Right) - HalfAlong(ground, Right);
            var ahead = Dot(Minus(last.Front, ground.Front), _forward) - last.Depth;
            return outside > 15f || ahead > 15f;
        }

        /// <summary>
        /// Checks a route over the ground along three parallel lines: the centre and each side
        /// inset 1 from the half width. Two clear lines are enough. With no ground test, or a move
        /// under 0.5, it passes.
        /// </summary>
        private bool OverTheGround(Spot from, Spot to, float width)
        {
            var clear = _groundClear;
            if (clear == null || Distance(from, to) < 0.5f)
                return true;
            var way = Toward(from, to);
            var across = new Spot(way.Y, -way.X);
            // For width 20 the lines lie at 0, +9 and -9. With width 2 or less all three lines
            // coincide.
            var half = Math.Max(0f, width / 2f - 1f);
            var open = 0;
            foreach (var shift in new[] { 0f, half, -half })
            {
                open += clear(Along(from, across, shift), Along(to, across, shift)) ? 1 : 0;
                if (open >= 2)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches the snapshot friend to one of our regiments by Id and by a front within 0.01. It
        /// is true only if that regiment's edge task is still before its last leg, not charging,
        /// and its route edge lies on side of ahead.
        /// </summary>
        private bool GoingRoundThisEnd(AdvanceBody friend, AdvanceBody ahead, Spot right, int side)
        {
            foreach (var own in _own)
            {
                Block block;
                if (own.Id != friend.Id || Distance(own.Front, friend.Front) >= 0.01f ||
                    !_blocks.TryGetValue(own.Id, out block))
                    continue;
                var task = block.EdgeTask;
                EdgeRoute route;
                if (task != null && task.Route.HasValue)
                {
                    route = task.Route.Value;
                    if (task.Leg < 2 && !task.Charging)
                        return Dot(Minus(route.Edge, ahead.Front), right) * side > 0f;
                }
            }
            return false;
        }

        /// <summary>
        /// First, any readable foot body of at least 4 men, other than the foe, that lies across
        /// the straight line to aim blocks it. Beyond a gap of 30 a full ClearRoute against
        /// _inTheWay is needed; closer in, only a line-crossing test is made.
        /// </summary>
        private bool CanGetAt(AdvanceBody from, AdvanceBody foe, Spot aim, float gap)
        {
            foreach (var other in _bodies)
            {
                if (other.Id == foe.Id || other.Riders || other.Men < 4 || !Readable(other))
                    continue;
                if (RegimentAdvance.Crosses(from.Front, aim, other))
                    return false;
            }

            if (gap > 30f)
                return LocalFootAssault.ClearRoute(from, aim, _inTheWay);

            foreach (var other in _inTheWay)
                if (RegimentAdvance.Crosses(from.Front, aim, other))
                    return false;
            return true;
        }

        /// <summary>
        /// Against a foe already fighting ours only range counts: 30 or less. No path test is made.
        /// </summary>
        private bool CanTake(AdvanceBody from, AdvanceBody foe, Spot aim, float gap, bool fightingOurs)
        {
            if (!fightingOurs)
                return CanGetAt(from, foe, aim, gap);
            return gap <= 30f;
        }

        /// <summary>
        /// Needs both a clear route to the foe's front and the CanGetAt test toward his nearest
        /// point.
        /// </summary>
        private bool OpenTo(AdvanceBody own, AdvanceBody foe)
        {
            if (!LocalFootAssault.ClearRoute(own, foe.Front, _inTheWay))
                return false;
            return CanGetAt(own, foe, NearestOfIt(foe, own.Front), RegimentAdvance.Gap(own, foe));
        }

        /// <summary>
        /// The first body in the way within 3 of the ground, and not fighting in its own front
        /// block, starts the timer. It counts as taken after 6 s. The timer is not restarted when a
        /// different body is found.
        /// </summary>
        private bool GroundTaken(ReserveTask task, AdvanceBody ground)
        {
            foreach (var other in _inTheWay)
            {
                if (RegimentAdvance.Gap(ground, other) >= 3f || InItsFight(other))
                    continue;
                task.GroundTakenBy = other.Id;
                task.GroundTakenSince = float.IsNaN(task.GroundTakenSince) ? _now : task.GroundTakenSince;
                return _now - task.GroundTakenSince >= 6f;
            }

            // With nothing on the ground the timer goes back to idle.
            task.GroundTakenSince = float.NaN;
            return false;
        }

        /// <summary>
        /// Keeps since as the time the unit began going away, or NaN when it is not. NaN makes the
        /// 6 s test false.
        /// </summary>
        private bool HaveLeft(int id, ref float since)
        {
            since = !GoingAway(id) ? float.NaN
                : float.IsNaN(since) ? _now : since;
            return _now - since >= 6f;
        }

        /// <summary>
        /// The first regiment matching by Id and position decides: it is fighting in a Front role
        /// block.
        /// </summary>
        private bool InItsFight(AdvanceBody friend)
        {
            foreach (var own in _own)
            {
                if (own.Id != friend.Id || Distance(own.Front, friend.Front) >= 0.01f)
                    continue;
                Block block;
                return own.Fighting && _blocks.TryGetValue(own.Id, out block) && block.Role == ArrayRole.Front;
            }

            return false;
        }

        /// <summary>
        /// An idle anchor, a move of more than 3 from it, or an enemy in melee within 8 resets the
        /// anchor to the current spot. Only 8 s without any of these counts as stuck.
        /// </summary>
        private bool StoppedOnItsWay(ReserveTask task, AdvanceBody own)
        {
            var stopped = task.MovedFrom == null ||
                          Distance(task.MovedFrom.Value, own.Front) > 3f ||
                          _melee.Any(enemy => RegimentAdvance.Gap(own, enemy.Body) <= 8f);
            if (stopped)
            {
                task.MovedFrom = own.Front;
                task.MovedFromAt = _now;
                return false;
            }

            return _now - task.MovedFromAt >= 8f;
        }

        /// <summary>
        /// Returns null while the task is worth keeping, or else a reason. The checks run in order
        /// and the first hit wins, so earlier reasons take precedence.
        /// </summary>
        private string WhyNotWorthIt(ReserveTask task, AdvanceBody own, AdvanceBody? backedFront)
        {
            if (!float.IsNaN(task.FaceBlockedSince) &&
                _now - task.FaceBlockedSince >= 6f)
                return "its contact face has stayed occupied";

            if (task.Leg < 2 && !task.Charging && task.Route != null && StoppedOnItsWay(task, own))
                return string.Format("it has not got on from where it stands in {0:0} s", 8f);

            if (task.Kind == ReserveTaskKind.HoldsTheFlank)
            {
                if (task.Leg < 2 && task.Route != null && GroundTaken(task, task.Route.Value.Ground))
                    return string.Format("ours have taken the ground at the end of the line (group {0})", task.GroundTakenBy % 100 + 1);
                // The backed front has moved more than 30 past the edge along the line facing.
                if (task.Route != null && backedFront != null &&
                    Dot(Minus(backedFront.Value.Front, task.Route.Value.Edge), task.Route.Value.LineFacing) > 30f)
                    return "its line has gone on";
                return null;
            }

            AdvanceBody? foe = null;
            foreach (var other in _bodies)
                if (other.Id == task.Target) foe = other;
            if (foe == null || foe.Value.Men < 4)
                return "it has gone";

            // Skipped for CoverHorse and while charging.
            if (task.Kind != ReserveTaskKind.CoverHorse && !task.Charging && HaveLeft(foe.Value.Id, ref task.LeavingSince))
                return "his men are walking away from ours";

            if (task.Charging)
            {
                if (!RegimentAdvance.Catchable(foe.Value))
                    return "they ride too fast to be caught";

                // A charge is kept for 15 s. For Close it is also kept while the backed front is
                // within 8 of the foe.
                return _now - task.ChargedAt < 15f ||
                       (task.Kind == ReserveTaskKind.Close && backedFront != null &&
                        RegimentAdvance.Gap(backedFront.Value, foe.Value) <= 8f)
                    ? null
                    : "its charge ran on without meeting him";
            }

            if (task.Route == null)
            {
                if (!RegimentAdvance.Catchable(foe.Value))
                    return "they ride too fast to be caught";
                // CutsOff may reach 135. Other kinds reach 45.
                if (RegimentAdvance.Gap(own, foe.Value) > (task.Kind == ReserveTaskKind.CutsOff ? 135f : 45f))
                    return "it is out of reach";
                if (task.Kind != ReserveTaskKind.Close)
                    return OpenTo(own, foe.Value) ? null : "ours are in the way";
                if (backedFront == null)
                    return "the front it was backing has gone";
                return ThroughAnother(own, foe.Value, backedFront.Value)
                    ? "another holding unit is in the way"
                    : null;
            }

            var edge = task.Route.Value;
            if (task.Kind == ReserveTaskKind.CoverHorse)
            {
                if (GoingAway(foe.Value.Id))
                    return "his horse are riding off";
                // While he still threatens the slot, the all-clear timer is reset. After 6 s
                // unthreatened the task ends, with a reason that depends on whether friends are
                // engaged with him.
                if (Threatens(foe.Value, RegimentAdvance.Gap(edge.Ground, foe.Value)))
                {
                    task.ClearSince = float.NaN;
                    return null;
                }
                task.ClearSince = float.IsNaN(task.ClearSince) ? _now : task.ClearSince;
                if (_now - task.ClearSince < 6f)
                    return null;
                return MenOn(foe.Value) > 0
                    ? "his horse are in a fight away from that end"
                    : "his horse no longer threaten that end";
            }

            if (!RegimentAdvance.Catchable(foe.Value))
                return "they ride too fast to be caught";

            // Before the last leg, only the ground and a 150 reach are tested.
            if (task.Leg < 2)
            {
                if (GroundTaken(task, edge.Ground))
                    return string.Format("ours have taken the ground at the end of the line (group {0})", task.GroundTakenBy % 100 + 1);
                return RegimentAdvance.Gap(edge.Ground, foe.Value) > 150f ? "it is out of reach" : null;
            }

            var aim = NearestOfIt(foe.Value, own.Front);
            var gap = RegimentAdvance.Gap(own, foe.Value);
            // Flank and Gap against a foe already engaged by friends need only a 45 reach.
            if ((task.Kind == ReserveTaskKind.Flank || task.Kind == ReserveTaskKind.Gap) && MenOn(foe.Value) > 0)
                return gap > 45f ? "it is out of reach" : null;
            if (gap > 150f)
                return "it is out of reach";
            return CanGetAt(own, foe.Value, aim, gap)
                ? null
                : "it cannot be got at with nobody in the way";
        }

        /// <summary>
        /// Issues this tick's order for the task and advances task.Leg. Leg 0 heads for the Behind
        /// waypoint, leg 1 heads for the edge, and leg 2 holds or engages. Each branch emits
        /// exactly one order and returns.
        /// </summary>
        private void CarryOut(Block block, in BrainRegiment regiment, ReserveTask task)
        {
            var own = BodyOf(in regiment);
            if (task.Kind == ReserveTaskKind.HoldsTheFlank)
            {
                if (task.Route != null)
                {
                    var edge = task.Route.Value;

                    // PastTheCorner is true when Behind is null, so leg 0 survives only while a
                    // waypoint exists and Behind.Value can be read. The -1 passes a foe Id for
                    // which no target is excused.
                    if (task.Leg == 0 && PastTheCorner(own, edge, edge.Edge, -1))
                        task.Leg = 1;
                    block.Target = -1;
                    if (task.Leg == 0)
                    {
                        Emit(block, ArmyOrderKind.Move, edge.Behind.Value,
                            Toward(edge.Behind.Value, edge.Edge), false, -1, false, true);
                        return;
                    }
                    if (task.Leg == 1 && Distance(regiment.Front, edge.Edge) <= 8f)
                        task.Leg = 2;
                    // Only on leg 2 is the flag passed as holding, and the last flag as its
                    // opposite.
                    var holding = task.Leg == 2;
                    Emit(block, ArmyOrderKind.Move, edge.Edge, edge.LineFacing, holding, -1, false, !holding);
                    return;
                }
            }

            AdvanceBody? target = null;
            foreach (var other in _bodies)
                if (other.Id == task.Target) target = other;
            if (target == null)
                return;

            var foe = target.Value;

            // With a route, the unit aims at the foe's nearest point. Without one it aims at his
            // front.
            var aim = task.Route == null ? foe.Front : NearestOfIt(foe, regiment.Front);
            var facing = Toward(regiment.Front, aim);
            var gap = RegimentAdvance.Gap(own, foe);

            if (task.Route != null)
            {
                var edge = task.Route.Value;
                if (task.Kind == ReserveTaskKind.CoverHorse)
                {
                    if (task.Leg == 0 && PastTheCorner(own, edge, edge.Edge, -1))
                        task.Leg = 1;
                    if (task.Leg == 1 && Distance(regiment.Front, edge.Edge) <= 8f)
                        task.Leg = 2;
                    block.Target = -1;
                    if (task.Leg == 0)
                    {
                        Emit(block, ArmyOrderKind.Move, edge.Behind.Value,
                            Toward(edge.Behind.Value, edge.Edge), false, -1, false, true);
                        return;
                    }
                    var holding = task.Leg == 2;
                    // On arrival at the end, it faces the enemy horse.
                    Emit(block, ArmyOrderKind.Move, edge.Edge, Toward(edge.Edge, foe.Front), holding, -1, false, !holding);
                    return;
                }

                var setting = WhereItGoesIn(task, foe, own, edge);
                var closing = task.Kind == ReserveTaskKind.Flank || task.Kind == ReserveTaskKind.Gap;
                var rearRoad = AtItsOwnWidth(block, own);
                // Whether the unit could go straight to its entry point from AtItsOwnWidth's body
                // and reach the foe from there.
                var assembly = LocalFootAssault.ClearRoute(rearRoad, setting.At, _inTheWay)
                               && CanGetAt(rearRoad, foe, aim, RegimentAdvance.Gap(rearRoad, foe));
                var relieverEdge = edge.Edge;
                // Leg 0 continues to the waypoint unless the corner is passed. For Flank and Gap,
                // or when no direct approach exists, the direct approach does not cut the detour
                // short.
                if (task.Leg == 0 && !PastTheCorner(own, edge, relieverEdge, foe.Id) &&
                    !(!closing && assembly))
                {
                    Emit(block, ArmyOrderKind.Move, edge.Behind.Value,
                        Toward(edge.Behind.Value, relieverEdge), false, -1, false, true);
                    return;
                }

                task.Leg = Math.Max(task.Leg, 1);
                if (task.Leg == 1)
                {
                    // Leg 2 once the unit is level with or past the edge along the line facing,
                    // within 8 of it, or, outside Flank and Gap, able to approach directly.
                    if (Dot(Minus(regiment.Front, edge.Edge), edge.LineFacing) >= 0f ||
                        Distance(regiment.Front, edge.Edge) <= 8f ||
                        (!closing && assembly))
                        task.Leg = 2;
                }
                block.Target = foe.Id;
                // Outside Flank and Gap, leg 2 falls through to the general approach below.
                if (!closing)
                {
                    if (task.Leg == 1)
                    {
                        Emit(block, ArmyOrderKind.Move, edge.Edge,
                            Toward(edge.Edge, aim), false, -1, false, true);
                        return;
                    }
                }
                else
                {
                    // Contact requires a gap of 30 or less, the planned face, and, for a side
                    // face, our front behind his front along his facing. For Gap it also needs the
                    // edge within 8 or a gap of 8 or less.
                    var inContact = gap <= 30f &&
                                    InfantryApproach.FaceFrom(own, foe) == setting.Face &&
                                    (setting.Face != InfantryContactFace.Right &&
                                     setting.Face != InfantryContactFace.Left ||
                                     Dot(Minus(own.Front, foe.Front), Unit(foe.Facing)) < 0f) &&
                                    (task.Kind != ReserveTaskKind.Gap ||
                                     Distance(regiment.Front, edge.Edge) <= 8f ||
                                     gap <= 8f);
                    if (task.Charging || inContact)
                    {
                        // ChargedAt is stamped only when the charge starts, so the 15 s limit in
                        // WhyNotWorthIt runs from there.
                        if (!task.Charging)
                        {
                            task.ChargedAt = _now;
                            task.Leg = 2;
                        }
                        Emit(block, ArmyOrderKind.Charge, default(Spot), facing, false, foe.Id);
                        return;
                    }

                    if (setting.Corner != null)
                    {
                        var corner = setting.Corner.Value;
                        if (!task.RoundHisCorner)
                        {
                            // Goes to the corner first only when it is more than 8 away and a
                            // straight move, already faced to the entry facing, would run into the
                            // foe. RoundHisCorner then stops this check repeating.
                            if (Distance(regiment.Front, corner) > 8f)
                            {
                                var para = own;
                                para.Facing = setting.Facing;
                                if (!LocalFootAssault.ClearRoute(para, setting.At, new[] { foe }))
                                {
                                    Emit(block, ArmyOrderKind.Move, corner,
                                        Toward(corner, setting.At), false, -1, false, true);
                                    return;
                                }
                            }
                            task.RoundHisCorner = true;
                        }
                    }

                    Emit(block, ArmyOrderKind.Move, setting.At, setting.Facing, false, -1, false, true);
                    return;
                }
            }

            block.Target = foe.Id;
            var faceForced = block.GaveUpForFace && block.GaveUpOn == foe.Id;
            if (!task.Charging)
            {
                var face = task.Kind != ReserveTaskKind.Gap ? null : task.Face;
                // Only the Gap kind forces a face. 45 is the approach limit.
                if (TryApproach(block, in regiment, foe.Id, false, face, 45f, faceForced))
                {
                    // While the approach is going round a corner, FaceBlockedSince runs the 6 s
                    // face-occupied check in WhyNotWorthIt.
                    if (_approaches[regiment.Id].Stage == InfantryApproachStage.RoundCorner)
                    {
                        if (float.IsNaN(task.FaceBlockedSince))
                            task.FaceBlockedSince = _now;
                    }
                    else
                        task.FaceBlockedSince = float.NaN;
                    return;
                }
            }
            task.FaceBlockedSince = float.NaN;

            var backing = task.Charging || task.Kind == ReserveTaskKind.Close;
            // Close and ongoing charges charge at any range. Others charge within 30.
            if (backing || gap <= 30f)
            {
                if (!task.Charging)
                    task.ChargedAt = _now;
                Emit(block, ArmyOrderKind.Charge, default(Spot), facing, false, foe.Id);
                return;
            }

            // Moves to leave a gap of 27, 3 inside charge range. A gap of 50 gives a move of 23.
            Emit(block, ArmyOrderKind.Move,
                Along(regiment.Front, facing, gap - 30f + 3f), facing,
                false, -1, false, true);
        }

        /// <summary>
        /// True once there is no waypoint or the body is within 8 of it. Otherwise the way to next
        /// must clear the bodies in the way and every readable foot target of at least 4 men except
        /// foe.
        /// </summary>
        private bool PastTheCorner(AdvanceBody body, EdgeRoute route, Spot next, int foe)
        {
            if (route.Behind == null || Distance(body.Front, route.Behind.Value) <= 8f)
                return true;

            if (!LocalFootAssault.ClearRoute(body, next, _inTheWay))
                return false;

            foreach (var other in _targets)
                if (other.Id != foe && !other.Riders && other.Men >= 4 && Readable(other) &&
                    !LocalFootAssault.ClearRoute(body, next, new[] { other }))
                    return false;
            return true;
        }

        private (Spot At, Spot Facing, InfantryContactFace Face, Spot? Corner)
            WhereItGoesIn(ReserveTask task, AdvanceBody foe, AdvanceBody own, EdgeRoute route)
            => WhereItGoesIn(task.Kind, task.Face, foe, own, route);

        /// <summary>
        /// Picks the entry point, facing, contact face and optional corner. Gap holds the route
        /// edge. Flank goes to his rear or his side. Other kinds move straight in to leave a gap of
        /// 27.
        /// </summary>
        private (Spot At, Spot Facing, InfantryContactFace Face, Spot? Corner) WhereItGoesIn(
            ReserveTaskKind kind, InfantryContactFace? face, AdvanceBody foe, AdvanceBody own,
            EdgeRoute route)
        {
            if (kind == ReserveTaskKind.Gap)
            {
                return (route.Edge,
                    route.LineFacing,
                    face ?? InfantryApproach.FaceFrom(own, foe),
                    null);
            }

            var wheel = Unit(foe.Facing);
            var normal = new Spot(wheel.Y, -wheel.X);
            // +1 when the route edge lies on his right-hand side by this normal, else -1.
            var outward = Dot(Minus(route.Edge, foe.Front), normal) >= 0f ? 1 : -1;
            if (kind == ReserveTaskKind.Flank)
            {
                if (RearIsClear(foe, own, outward, route, out var rear, out var corner))
                    return (rear, wheel, InfantryContactFace.Rear, corner);
                // Beside him, facing back across him: -normal times outward. The face is Right
                // when outward is +1.
                return (BesideHim(foe, outward, own.Width), new Spot(-normal.X * outward, -normal.Y * outward),
                    outward > 0 ? InfantryContactFace.Right : InfantryContactFace.Left, null);
            }

            var nearest = NearestOfIt(foe, own.Front);
            var toward = Toward(own.Front, nearest);
            var gap = RegimentAdvance.Gap(own, foe);
            return (Along(own.Front, toward, gap - 30f + 3f), toward,
                InfantryApproach.FaceFrom(own, foe), null);
        }

        /// <summary>
        /// Places own behind the foe, at his rear and at the corner just off his flank, and tests
        /// both spots and the way there.
        /// </summary>
        private bool RearIsClear(AdvanceBody foe, AdvanceBody own, int side, EdgeRoute route,
            out Spot rear, out Spot? corner)
        {
            var wheel = Unit(foe.Facing);
            var normal = new Spot(wheel.Y, -wheel.X);
            var behind = Along(foe.Front, wheel, -(foe.Depth + 3f));
            // Shifted outward so that own's outer edge lines up with his. For example, foe width
            // 40 and own width 20 give 10; if own is wider there is no shift.
            rear = Along(behind, normal, side * Math.Max(0f, (foe.Width - own.Width) / 2f));
            // Foe half width, a gap of 3 and own half width: 20 + 3 + 10 = 33 in the same example.
            var cornerSpot = Along(behind, normal, side * (foe.Width / 2f + 3f + own.Width / 2f));
            corner = cornerSpot;

            var inner = own;
            inner.Front = rear;
            inner.Facing = wheel;
            var full = own;
            full.Front = cornerSpot;
            full.Facing = wheel;
            if (Touches(inner, _inTheWay) || Touches(full, _inTheWay))
                return false;

            var edge = own;
            edge.Front = route.Edge;
            if (!LocalFootAssault.ClearRoute(edge, cornerSpot, new[] { foe }))
                return false;

            foreach (var other in _bodies)
            {
                if (other.Id == foe.Id || other.Men < 4 || !Readable(other))
                    continue;
                // Bodies whose centre lies further back than the foe's depth are the next in his
                // chain, so any of them within 30 of the rear spot rules it out.
                var inChain = Dot(Minus(Centre(other), foe.Front), wheel) < -foe.Depth;
                if (RegimentAdvance.Gap(full, other) <= 3f ||
                    RegimentAdvance.Gap(inner, other) <= 3f ||
                    (inChain && RegimentAdvance.Gap(inner, other) <= 30f))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false with no task. Otherwise it refills the shared lists for this block and
        /// tests them.
        /// </summary>
        private bool StillOnItsTask(Block block, in BrainRegiment regiment)
        {
            var task = block.EdgeTask;
            if (task == null)
                return false;
            FillFriends(regiment.Id);
            FillInTheWay(block);
            return WhyNotWorthIt(task, BodyOf(in regiment), TheFrontItBacks(block, in regiment, false)) == null;
        }

        /// <summary>
        /// Rebuilds _inTheWay from friends with enough men and our other archers not walked
        /// through. Other blocks' planned route grounds are added both as obstacles and as
        /// _taskGrounds, which RoundTheEnd may step past once.
        /// </summary>
        private void FillInTheWay(Block block)
        {
            _inTheWay.Clear();
            foreach (var body in _friends)
            {
                if (body.Men < FewestForATask)
                    continue;
                _inTheWay.Add(body);
            }

            foreach (var own in _own)
            {
                if (own.Kind == ArrayKind.Archers && own.Id != block.Id && !WalkedThrough(in own) &&
                    own.Men >= FewestForATask)
                    _inTheWay.Add(BodyOf(in own));
            }

            var onFoot = false;
            foreach (var own in _own)
            {
                if (own.Id != block.Id)
                    continue;
                onFoot = IsFoot(in own);
                break;
            }

            _taskGrounds.Clear();
            foreach (var other in _blocks.Values)
            {
                EdgeRoute neighbour, lordsRoute;
                if (other != block)
                {
                    var neighbourRoute = other.EdgeTask?.Route;
                    if (neighbourRoute != null)
                    {
                        neighbour = neighbourRoute.GetValueOrDefault();
                        _inTheWay.Add(neighbour.Ground);
                        _taskGrounds.Add(neighbour.Ground);
                    }
                }

                // Lords' route grounds count only for a block that is not on foot.
                if (!onFoot && other != block && other.LordsOn >= 0 &&
                    other.LordsRoute != null)
                {
                    lordsRoute = other.LordsRoute.GetValueOrDefault();
                    _inTheWay.Add(lordsRoute.Ground);
                    _taskGrounds.Add(lordsRoute.Ground);
                }
            }
        }

        /// <summary>
        /// Only uncatchable horse threaten: within 40, or moving at 5 or more within 10 times a
        /// speed capped at 15. For example, speed 8 threatens up to 80.
        /// </summary>
        private static bool Threatens(AdvanceBody horse, float gap)
        {
            var speed = Math.Min(horse.Speed, 15f);
            return !RegimentAdvance.Catchable(horse) &&
                   (gap <= 40f || (speed >= 5f && gap <= speed * 10f));
        }

        /// <summary>
        /// The first body with that Id decides: engaged by friends, catchable, and within 100 of
        /// the edge ground.
        /// </summary>
        private bool CaughtNear(int horse, EdgeRoute edge) {
            foreach (var other in _bodies)
                if (other.Id == horse)
                    return MenOn(other) > 0 && RegimentAdvance.Catchable(other) &&
                           RegimentAdvance.Gap(edge.Ground, other) <= 100f;
            return false;
        }

        private int MenOn(AdvanceBody enemy)
        {
            return MenOn(enemy, _friends);
        }

        /// <summary>
        /// Sums the men of every friend within 8 of the enemy.
        /// </summary>
        private static int MenOn(AdvanceBody enemy, List<AdvanceBody> friends) {
            int men = 0;
            foreach (var friend in friends)
                men += RegimentAdvance.Gap(friend, enemy) <= 8f ? friend.Men : 0;
            return men;
        }

        /// <summary>
        /// A 6 s rest after giving up. A NaN GaveUpAt gives false.
        /// </summary>
        private bool Rests(Block block) {
            return !float.IsNaN(block.GaveUpAt) && _now - block.GaveUpAt < 6f;
        }

        /// <summary>
        /// A 15 s window after giving up on this enemy. The GaveUpBacking flag separates this from
        /// JustGaveUpBacking.
        /// </summary>
        private bool JustGaveUp(Block block, int enemy) {
            return !block.GaveUpBacking && block.GaveUpOn == enemy && _now - block.GaveUpAt < 15f;
        }

        private bool JustGaveUpBacking(Block block, int enemy) {
            return block.GaveUpBacking && block.GaveUpOn == enemy && _now - block.GaveUpAt < 15f;
        }
    }
}
