/*
 * Helpers for reserve and backing foot blocks: they find the outer end of our fighting line, plan
 * a route round it, test whether an enemy body can be reached, decide each update whether a
 * block's ReserveTask still holds, turn that task into move or charge orders, and build the
 * sentences that report it. They share the per-update collections _own, _blocks, _bodies,
 * _friends, _inTheWay, _taskGrounds and _wayOut, together with the clock _now. _inTheWay must be
 * rebuilt by FillInTheWay, after FillFriends, before RoundTheEnd or WhyNotWorthIt read it. Timers
 * are floats kept at NaN while idle; a timer fires once _now has moved a fixed span past the
 * moment it was set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Battlefield.V2;
using static JalleDex.Core.Battlefield.RegimentAdvance;

namespace JalleDex.Core.Battlefield.V2
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// True when a readable ally of at least 4 men stands just outside the end of our line on
        /// the given side (1 or -1). It must lie outward along Right, with its edge no more than 60
        /// beyond our end block's edge and its centre within 60 forward or back. Example: with side
        /// 1, centres 100 apart along Right and half-extents 20 and 25, the gap is 100-20-25 = 55,
        /// which passes.
        /// </summary>
        private bool AllyBeside(int side)
        {
            if (_allies == null)
            {
                return false;
            }

            // No line block on that side means there is no end for an ally to stand beside.
            AdvanceBody? advanceBody = EndOfTheLine(side);
            if (!advanceBody.HasValue)
            {
                return false;
            }

            AdvanceBody value = advanceBody.GetValueOrDefault();
            foreach (AdvanceBody item in _allies)
            {
                if (item.Men < 4 || !Readable(item))
                {
                    continue;
                }

                Spot spot = Minus(Centre(item), Centre(value));
                // Multiplying by side turns "further out on this side" into a positive number on
                // either flank.
                float num = (float)side * Dot(spot, Right);
                if (num > 0f && num - HalfAlong(value, Right) - HalfAlong(item, Right) <= 60f && Math.Abs(Dot(spot, _forward)) <= 60f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the foot regiment of ours, with a block whose Role is 0, whose front lies furthest
        /// toward the given side from _anchor along Right; side -1 picks the leftmost. The first of
        /// any tied regiments is kept, and null is returned when none qualify.
        /// </summary>
        private AdvanceBody? EndOfTheLine(int side)
        {
            AdvanceBody? result = null;
            float num = float.MinValue;
            foreach (BrainRegiment item in _own)
            {
                if (!IsFoot(in item) || !item.Ours || !_blocks.TryGetValue(item.Id, out var value) || value.Role != 0)
                {
                    continue;
                }

                float num2 = (float)side * Dot(Minus(item.Front, _anchor), Right);
                if (num2 > num)
                {
                    num = num2;
                    result = BodyOf(in item);
                }
            }
            return result;
        }

        /// <summary>
        /// Plans a move for own to the side end of ahead's line, staying inside a distance budget
        /// unless farEnd is set. It first finds a lane behind the line clear of _wayOut bodies,
        /// then tests the ground at the end; when that ground is blocked it shifts the target one
        /// blocker outward and tries again. The route is direct, or runs through a waypoint in the
        /// lane. Null means no sector-valid, clear route within budget.
        /// </summary>
        private EdgeRoute? RoundTheEnd(AdvanceBody own, AdvanceBody ahead, int side, bool farEnd = false)
        {
            Spot spot = Unit(ahead.Facing);
            // A unit vector across ahead's facing; with side it measures how far along the line a
            // point lies.
            Spot spot2 = new Spot(spot.Y, -spot.X);
            Spot spot3 = Minus(own.Front, ahead.Front);
            float num = Dot(spot3, spot2);
            // Only distance behind the front counts; this is zero or negative.
            float val = Math.Min(0f, Dot(spot3, spot));
            // Lateral offset of the first end slot: half of ahead, a 6 spacing, then half of own.
            // Example: widths 100 and 40 give 50+6+20 = 76.
            float num2 = (float)side * (ahead.Width / 2f + 6f + own.Width / 2f);
            // Budget is the lateral distance to the nearer end plus the distance own stands behind
            // the front, with 30 added. Example: own 10 across and 20 behind, slot 76: min(66, 86)
            // + 20 + 30 = 116.
            float num3 = Math.Min(Math.Abs(num - num2), Math.Abs(num + num2)) - val;
            num3 += 30f;
            float num4 = (farEnd ? float.MaxValue : num3);
            _wayOut.Clear();
            // Obstacles for the lane: bodies not already touching own (gap of at least 3) and not
            // already heading round this same end, since their route will move them away.
            foreach (AdvanceBody item in _inTheWay)
            {
                if (Gap(own, item) >= 3f && !GoingRoundThisEnd(item, ahead, spot2, side))
                {
                    _wayOut.Add(item);
                }
            }
            bool flag = false;
            // One attempt per body in _inTheWay plus one, since each failed attempt steps past one
            // blocker.
            for (int num5 = 0; num5 <= _inTheWay.Count; num5++)
            {
                float num6 = val;
                // Pushes the lane depth back until a box spanning own's lateral reach and the slot
                // touches no obstacle. Each pass moves it behind the rear of a touching body, less
                // 4, and it stops once a pass moves nothing.
                for (int num7 = 0; num7 <= _wayOut.Count; num7++)
                {
                    float num8 = Math.Min(num, num2) - own.Width / 2f;
                    float num9 = Math.Max(num, num2) + own.Width / 2f;
                    // The lane box: centred between own and the slot across the line, num6 along
                    // the facing, as wide as that span and as deep as own.
                    AdvanceBody advanceBody = new AdvanceBody(Along(Along(ahead.Front, spot2, (num8 + num9) / 2f), spot, num6), spot, num9 - num8, own.Depth, own.Men, 0, Riders: false);
                    float num10 = num6;
                    foreach (AdvanceBody item2 in _wayOut)
                    {
                        if (Gap(advanceBody, item2) < 3f)
                        {
                            num10 = Math.Min(num10, Dot(Minus(Centre(item2), ahead.Front), spot) - HalfAlong(item2, spot) - 4f);
                        }
                    }
                    if (num10 >= num6)
                    {
                        break;
                    }
                    num6 = num10;
                }
                // Candidate end slot on ahead's front line; the ground tested below reaches back
                // from there to the lane.
                Spot a = Along(ahead.Front, spot2, num2);
                AdvanceBody advanceBody2 = new AdvanceBody(a, spot, own.Width, own.Depth - num6, own.Men, 0, Riders: false);
                AdvanceBody? advanceBody3 = null;
                foreach (AdvanceBody inTheWay in _inTheWay)
                {
                    if (Gap(advanceBody2, inTheWay) < 3f)
                    {
                        advanceBody3 = inTheWay;
                        break;
                    }
                }
                if (!advanceBody3.HasValue)
                {
                    // own is a struct, so this copy moved to the slot and turned to the line's
                    // facing leaves the caller's value untouched.
                    AdvanceBody obj = own;
                    obj.Front = a;
                    obj.Facing = spot;
                    AdvanceBody advanceBody4 = obj;
                    if (!InItsSector(advanceBody4))
                    {
                        return null;
                    }

                    // A straight run to the slot needs no waypoint.
                    if (LocalFootAssault.ClearRoute(own, a, _wayOut))
                    {
                        float num11 = Distance(own.Front, a);
                        if (!(num11 <= num4))
                        {
                            return null;
                        }

                        return new EdgeRoute(null, a, spot, num11, advanceBody4);
                    }
                    // Otherwise the route goes first to the lane point behind the slot, and its
                    // length is the sum of both legs.
                    Spot spot4 = Along(a, spot, num6);
                    float num12 = Distance(own.Front, spot4) + Distance(spot4, a);
                    if (!(num12 <= num4) || !LocalFootAssault.ClearRoute(own, spot4, _wayOut))
                    {
                        return null;
                    }

                    return new EdgeRoute(spot4, a, spot, num12, advanceBody4);
                }
                AdvanceBody value = advanceBody3.Value;
                // Ground claimed by another block's task may be stepped past once; a second
                // claimed blocker ends the search.
                if (_taskGrounds.Contains(value))
                {
                    if (flag)
                    {
                        return null;
                    }

                    flag = true;
                }
                // Next slot sits just beyond this blocker: its centre offset, its half-extent, the
                // 6 spacing and half of own, signed by side.
                num2 = Dot(Minus(Centre(value), ahead.Front), spot2) + (float)side * (HalfAlong(value, spot2) + 6f + own.Width / 2f);
            }
            return null;
        }

        /// <summary>
        /// True when friend is one of our regiments, matched by Id and by a front within 0.01,
        /// whose block is still on the first two legs of an edge route, not charging, to an edge on
        /// this side of ahead.
        /// </summary>
        private bool GoingRoundThisEnd(AdvanceBody friend, AdvanceBody ahead, Spot right, int side)
        {
            foreach (BrainRegiment item in _own)
            {
                if (item.Id == friend.Id && Distance(item.Front, friend.Front) < 0.01f && _blocks.TryGetValue(item.Id, out var value))
                {
                    ReserveTask edgeTask = value.EdgeTask;
                    if (edgeTask != null && edgeTask.Route.HasValue)
                    {
                        EdgeRoute value2 = edgeTask.Route.GetValueOrDefault();
                        if (edgeTask.Leg < 2 && !edgeTask.Charging)
                        {
                            return Dot(Minus(value2.Edge, ahead.Front), right) * (float)side > 0f;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Blocked if the straight line to aim crosses any readable foot body, other than foe, of
        /// at least 4 men; beyond a gap of 30 a full ClearRoute check against _inTheWay decides,
        /// while closer only straight-line crossings of _inTheWay are tested.
        /// </summary>
        private bool CanGetAt(AdvanceBody from, AdvanceBody foe, Spot aim, float gap)
        {
            foreach (AdvanceBody item in _bodies)
            {
                if (item.Id != foe.Id && !item.Riders && item.Men >= 4 && Readable(item) && Crosses(from.Front, aim, item))
                {
                    return false;
                }
            }
            if (gap > 30f)
            {
                return LocalFootAssault.ClearRoute(from, aim, _inTheWay);
            }
            foreach (AdvanceBody item2 in _inTheWay)
            {
                if (Crosses(from.Front, aim, item2))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A foe already fighting ours counts as takeable only within 30, and no path is checked
        /// for it.
        /// </summary>
        private bool CanTake(AdvanceBody from, AdvanceBody foe, Spot aim, float gap, bool fightingOurs)
        {
            if (fightingOurs)
            {
                return gap <= 30f;
            }

            return CanGetAt(from, foe, aim, gap);
        }

        /// <summary>
        /// Needs a clear route to the foe's front and then an unobstructed line to the nearest
        /// point of that front.
        /// </summary>
        private bool OpenTo(AdvanceBody own, AdvanceBody foe)
        {
            if (!LocalFootAssault.ClearRoute(own, foe.Front, _inTheWay))
            {
                return false;
            }
            Spot aim = NearestOfIt(foe, own.Front);
            float gap = Gap(own, foe);
            return CanGetAt(own, foe, aim, gap);
        }

        /// <summary>
        /// Starts or keeps task.GroundTakenSince while any _inTheWay body comes within 3 of ground,
        /// and reports true only after 6 on the clock; free ground resets the timer to NaN. Calling
        /// it therefore changes the task.
        /// </summary>
        private bool GroundTaken(ReserveTask task, AdvanceBody ground)
        {
            foreach (AdvanceBody item in _inTheWay)
            {
                if (Gap(ground, item) < 3f)
                {
                    task.GroundTakenSince = (float.IsNaN(task.GroundTakenSince) ? _now : task.GroundTakenSince);
                    return _now - task.GroundTakenSince >= 6f;
                }
            }
            task.GroundTakenSince = float.NaN;
            return false;
        }

        /// <summary>
        /// Keeps since running while the body goes away and NaN otherwise; NaN makes the
        /// subtraction NaN, so the test is false.
        /// </summary>
        private bool HaveLeft(int id, ref float since)
        {
            since = (GoingAway(id) ? (float.IsNaN(since) ? _now : since) : float.NaN);
            return _now - since >= 6f;
        }

        /// <summary>
        /// Returns null to keep the task, or a reason to drop it. Checks run in a fixed order and
        /// the first hit wins, and several update timers on the task, so each call has side
        /// effects. Reaches and delays are in the units of positions and _now.
        /// </summary>
        private string WhyNotWorthIt(ReserveTask task, AdvanceBody own, AdvanceBody? backedFront)
        {
            if (!float.IsNaN(task.FaceBlockedSince) && _now - task.FaceBlockedSince >= 6f)
            {
                return "its contact face has stayed occupied";
            }

            if (task.Kind == ReserveTaskKind.HoldsTheFlank)
            {
                // Before the last leg, the flank ground counts as lost once something of ours has
                // stood on it for 6.
                if (task.Leg < 2 && task.Route.HasValue && GroundTaken(task, task.Route.GetValueOrDefault().Ground))
                {
                    return "ours have taken the ground at the end of the line";
                }

                // The backed front has moved more than 30 forward of the route's edge.
                if (task.Route.HasValue && backedFront.HasValue && Dot(Minus(backedFront.Value.Front, task.Route.GetValueOrDefault().Edge), _forward) > 30f)
                {
                    return "its line has gone on";
                }

                return null;
            }
            AdvanceBody? advanceBody = null;
            // The last body with the target's Id wins.
            foreach (AdvanceBody item in _bodies)
            {
                if (item.Id == task.Target)
                {
                    advanceBody = item;
                }
            }
            if (!advanceBody.HasValue || advanceBody.Value.Men < 4)
            {
                return "it has gone";
            }

            AdvanceBody value = advanceBody.Value;
            // Cover tasks and charges are not dropped for a target walking away.
            if (task.Kind != ReserveTaskKind.CoverHorse && !task.Charging && HaveLeft(value.Id, ref task.LeavingSince))
            {
                return "his men are walking away from ours";
            }

            if (task.Charging)
            {
                // A charge is kept for 15 after ChargedAt, then dropped as having run past.
                if (Catchable(value))
                {
                    if (!(_now - task.ChargedAt >= 15f))
                    {
                        return null;
                    }

                    return "its charge ran on without meeting him";
                }
                return "they ride too fast to be caught";
            }
            if (!task.Route.HasValue)
            {
                if (!Catchable(value))
                {
                    return "they ride too fast to be caught";
                }

                // Direct tasks have reach by kind: CutsOff 135, Gap 90, every other kind 45.
                float reach = task.Kind == ReserveTaskKind.CutsOff ? 135f : (task.Kind == ReserveTaskKind.Gap ? 90f : 45f);
                if (Gap(own, value) > reach)
                {
                    return "it is out of reach";
                }

                if (task.Kind == ReserveTaskKind.Gap)
                {
                    // A gap task holds while an open side remains, or once it is within 8 and
                    // already on him.
                    if (OpenSideOf(own, value).HasValue || !(Gap(own, value) > 8f))
                    {
                        return null;
                    }

                    return "the gap has closed";
                }

                if (task.Kind != ReserveTaskKind.BackUp)
                {
                    if (OpenTo(own, value))
                    {
                        return null;
                    }

                    return "ours are in the way";
                }

                if (!backedFront.HasValue)
                {
                    return "the front it was backing has gone";
                }

                // A backing task holds until another holding unit lies between own and the target.
                if (!ThroughAnother(own, value, backedFront.Value))
                {
                    return null;
                }

                return "another holding unit is in the way";
            }
            EdgeRoute value2 = task.Route.GetValueOrDefault();
            if (task.Kind == ReserveTaskKind.CoverHorse)
            {
                if (GoingAway(value.Id))
                {
                    return "his horse are riding off";
                }

                // Threat is measured from the route's ground, so the cover holds while the horse
                // can still strike that end.
                if (Threatens(value, Gap(value2.Ground, value)))
                {
                    task.ClearSince = float.NaN;
                    return null;
                }
                // With no threat, the cover is dropped after 6; the reason depends on whether our
                // men are engaged with the horse.
                task.ClearSince = float.IsNaN(task.ClearSince) ? _now : task.ClearSince;
                if (!(_now - task.ClearSince < 6f))
                {
                    if (MenOn(value) <= 0)
                    {
                        return "his horse no longer threaten that end";
                    }

                    return "his horse are in a fight away from that end";
                }
                return null;
            }
            if (!Catchable(value))
            {
                return "they ride too fast to be caught";
            }
            // On the way to the edge, the task ends if the ground is taken or the target is more
            // than 150 from it.
            if (task.Leg < 2)
            {
                if (GroundTaken(task, value2.Ground))
                {
                    return "ours have taken the ground at the end of the line";
                }

                if (!(Gap(value2.Ground, value) > 150f))
                {
                    return null;
                }

                return "it is out of reach";
            }
            Spot spot2 = NearestOfIt(value, own.Front);
            AdvanceBody own3 = own;
            float num2 = Gap(own3, value);
            // A flank attack on a body already engaged has only 45 of reach; otherwise 150 of
            // reach with an unobstructed approach.
            if (task.Kind == ReserveTaskKind.Flank && MenOn(value) > 0)
            {
                if (!(num2 > 45f))
                {
                    return null;
                }

                return "it is out of reach";
            }
            if (!(num2 > 150f))
            {
                if (CanGetAt(own3, value, spot2, num2))
                {
                    return null;
                }

                return "it cannot be got at with nobody in the way";
            }
            return "it is out of reach";
        }

        /// <summary>
        /// Turns the task into one order for this update. Route tasks step through legs: 0 to the
        /// waypoint behind the line, 1 to the edge, 2 the attack. A leg advances within 8 of its
        /// point, or when there is no waypoint. Without a route, or at leg 2, the block approaches,
        /// charges or closes on its target.
        /// </summary>
        private void CarryOut(Block block, in BrainRegiment regiment, ReserveTask task)
        {
            if (task.Kind == ReserveTaskKind.HoldsTheFlank && task.Route.HasValue)
            {
                EdgeRoute value = task.Route.GetValueOrDefault();
                if (task.Leg == 0 && (!value.Behind.HasValue || Distance(regiment.Front, value.Behind.Value) <= 8f))
                {
                    task.Leg = 1;
                }

                // Holding a flank has no enemy target.
                block.Target = -1;
                if (task.Leg == 0)
                {
                    Emit(block, ArmyOrderKind.Move, value.Behind.Value, value.LineFacing, charge: false, -1, false, true, riding: false, 0f, forceFormation: false);
                    return;
                }
                if (task.Leg == 1 && Distance(regiment.Front, value.Edge) <= 8f)
                {
                    task.Leg = 2;
                }

                bool charge = task.Leg == 2;
                // At leg 2 the block moves onto the edge with charge set.
                Emit(block, ArmyOrderKind.Move, value.Edge, value.LineFacing, charge, -1, false, !charge, riding: false, 0f, forceFormation: false);
                return;
            }
            AdvanceBody? advanceBody = null;
            foreach (AdvanceBody item in _bodies)
            {
                if (item.Id == task.Target)
                {
                    advanceBody = item;
                }
            }
            AdvanceBody target;
            if (advanceBody.HasValue)
            {
                target = advanceBody.GetValueOrDefault();
            }
            else
            {
                // No order is issued when the target body is gone.
                return;
            }
            if (task.Route.HasValue)
            {
                EdgeRoute value2 = task.Route.GetValueOrDefault();
                if (task.Leg == 0 && (!value2.Behind.HasValue || Distance(regiment.Front, value2.Behind.Value) <= 8f))
                {
                    task.Leg = 1;
                }

                if (task.Leg == 0)
                {
                    Emit(block, ArmyOrderKind.Move, value2.Behind.Value, value2.LineFacing, charge: false, -1, false, true, riding: false, 0f, forceFormation: false);
                    return;
                }
                if (task.Leg == 1 && Distance(regiment.Front, value2.Edge) <= 8f)
                {
                    task.Leg = 2;
                }

                if (task.Kind == ReserveTaskKind.CoverHorse)
                {
                    bool flag = task.Leg == 2;
                    block.Target = -1;
                    // Cover holds the edge facing the horse rather than the line, charging once at
                    // leg 2.
                    Emit(block, ArmyOrderKind.Move, value2.Edge, Toward(value2.Edge, target.Front), flag, -1, false, !flag, riding: false, 0f, forceFormation: false);
                    return;
                }
                if (task.Leg == 1)
                {
                    Emit(block, ArmyOrderKind.Move, value2.Edge, value2.LineFacing, charge: false, -1, false, true, riding: false, 0f, forceFormation: false);
                    return;
                }
            }
            // With a route the aim is the nearest point of the target's front; otherwise its front
            // centre.
            Spot spot = ((!task.Route.HasValue) ? target.Front : NearestOfIt(target, regiment.Front));
            Spot spot2 = Toward(regiment.Front, spot);
            float num = Gap(BodyOf(in regiment), target);
            block.Target = target.Id;
            // A gap task first steps into the open side point while more than 8 from it and from
            // the target.
            if (task.Kind == ReserveTaskKind.Gap && !task.Charging)
            {
                (Spot, InfantryContactFace)? val = OpenSideOf(BodyOf(in regiment), target);
                if (val.HasValue)
                {
                    var value3 = val.GetValueOrDefault();
                    if (Distance(regiment.Front, value3.Item1) > 8f && num > 8f)
                    {
                        Emit(block, ArmyOrderKind.Move, value3.Item1, Toward(value3.Item1, Centre(target)), charge: false, -1, false, true, riding: false, 0f, forceFormation: false);
                        return;
                    }
                }
            }
            bool giveUp = block.GaveUpForFace && block.GaveUpOn == target.Id;
            if (!task.Charging)
            {
                Block block2 = block;
                BrainRegiment regiment2 = regiment;
                int target2 = target.Id;
                bool giveUpBacking = false;
                InfantryContactFace? forceFace;
                // Flank tasks force the face seen from the regiment; gap tasks force the task's
                // stored face.
                if (task.Kind == ReserveTaskKind.Flank)
                {
                    InfantryContactFace? face = InfantryApproach.FaceFrom(BodyOf(in regiment), target);
                    forceFace = face;
                }
                else
                {
                    forceFace = ((task.Kind == ReserveTaskKind.Gap) ? task.Face : null);
                }
                if (TryApproach(block2, in regiment2, target2, giveUpBacking, forceFace, 45f, giveUp))
                {
                    // When the approach reports Continue, the face-blocked timer starts only if
                    // not already running, so WhyNotWorthIt can drop the task after 6.
                    if (_approaches[regiment.Id].Stage == InfantryApproachStage.Continue)
                    {
                        if (float.IsNaN(task.FaceBlockedSince))
                        {
                            task.FaceBlockedSince = _now;
                        }
                    }
                    else
                    {
                        task.FaceBlockedSince = float.NaN;
                    }
                    return;
                }
            }
            task.FaceBlockedSince = float.NaN;
            // Charges when already charging, when backing up, or within 30, recording ChargedAt on
            // the first charge.
            if (task.Charging || task.Kind == ReserveTaskKind.BackUp || num <= 30f)
            {
                if (!task.Charging)
                {
                    task.ChargedAt = _now;
                }
                Emit(block, ArmyOrderKind.Charge, default(Spot), spot2, charge: false, target.Id, false, null, riding: false, 0f, forceFormation: false);
            }
            else
            {
                // Otherwise moves forward to leave a gap of about 27, within charge distance.
                // Example: gap 50 gives a step of 23.
                Emit(block, ArmyOrderKind.Move, Along(regiment.Front, spot2, num - 30f + 3f), spot2, charge: false, -1, false, true, riding: false, 0f, forceFormation: false);
            }
        }

        /// <summary>
        /// FillFriends must run before FillInTheWay, which copies _friends into _inTheWay.
        /// </summary>
        private bool StillOnItsTask(Block block, in BrainRegiment regiment)
        {
            ReserveTask edgeTask = block.EdgeTask;
            if (edgeTask == null)
            {
                return false;
            }

            FillFriends(regiment.Id);
            FillInTheWay(block);
            return WhyNotWorthIt(edgeTask, BodyOf(in regiment), TheFrontItBacks(block, in regiment)) == null;
        }

        /// <summary>
        /// _inTheWay gets friends, our archers other than this block except those whose block is
        /// behind a fight, and the route ground of every other block's edge task or lords route.
        /// _taskGrounds records that ground so RoundTheEnd can tell claimed ground from standing
        /// bodies.
        /// </summary>
        private void FillInTheWay(Block block)
        {
            _inTheWay.Clear();
            _inTheWay.AddRange(_friends);
            foreach (BrainRegiment item in _own)
            {
                if (item.Kind != ArrayKind.Archers || item.Id == block.Id)
                {
                    continue;
                }

                if (!_blocks.TryGetValue(item.Id, out var value) || !value.BehindAFight)
                {
                    _inTheWay.Add(BodyOf(in item));
                }
            }
            _taskGrounds.Clear();
            foreach (Block value2 in _blocks.Values)
            {
                if (value2 != block && value2.EdgeTask?.Route is EdgeRoute value3)
                {
                    _inTheWay.Add(value3.Ground);
                    _taskGrounds.Add(value3.Ground);
                }
                if (value2 != block && value2.LordsOn >= 0 && value2.LordsRoute is EdgeRoute value4)
                {
                    _inTheWay.Add(value4.Ground);
                    _taskGrounds.Add(value4.Ground);
                }
            }
        }

        /// <summary>
        /// Only uncatchable horse threaten: within 40, or, at speed 5 or more, within ten times
        /// speed capped at 15. Example: speed 12 reaches 120; speed 30 reaches 150; speed 4 only
        /// 40.
        /// </summary>
        private static bool Threatens(AdvanceBody horse, float gap)
        {
            float num = Math.Min(horse.Speed, 15f);
            return !Catchable(horse) && (gap <= 40f || (num >= 5f && gap <= num * 10f));
        }

        /// <summary>
        /// The first body with that Id decides: engaged by our men, catchable and within 100 of the
        /// edge ground.
        /// </summary>
        private bool CaughtNear(int horse, EdgeRoute edge)
        {
            foreach (AdvanceBody body in _bodies)
            {
                if (body.Id == horse)
                {
                    if (MenOn(body) > 0 && Catchable(body))
                    {
                        return Gap(edge.Ground, body) <= 100f;
                    }
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sums the men of every friend within 8 of the enemy.
        /// </summary>
        private int MenOn(AdvanceBody enemy)
        {
            int num = 0;
            foreach (AdvanceBody friend in _friends)
            {
                num += ((Gap(friend, enemy) <= 8f) ? friend.Men : 0);
            }
            return num;
        }

        /// <summary>
        /// A block rests for 6 after giving up; a NaN GaveUpAt means it never gave up.
        /// </summary>
        private bool Rests(Block block)
        {
            if (!float.IsNaN(block.GaveUpAt))
            {
                return _now - block.GaveUpAt < 6f;
            }
            return false;
        }

        /// <summary>
        /// Give-ups on an attack and on backing are told apart by GaveUpBacking; each lasts 15.
        /// </summary>
        private bool JustGaveUp(Block block, int enemy)
        {
            if (!block.GaveUpBacking && block.GaveUpOn == enemy)
            {
                return _now - block.GaveUpAt < 15f;
            }
            return false;
        }

        private bool JustGaveUpBacking(Block block, int enemy)
        {
            if (block.GaveUpBacking && block.GaveUpOn == enemy)
            {
                return _now - block.GaveUpAt < 15f;
            }
            return false;
        }

        /// <summary>
        /// Checks other blocks' cover tasks first, then CoveredByItsSide.
        /// </summary>
        private bool Covered(int horse, Block block)
        {
            foreach (Block value in _blocks.Values)
            {
                if (value != block && value.EdgeTask?.Kind == ReserveTaskKind.CoverHorse && value.EdgeTask.Target == horse)
                {
                    return true;
                }
            }
            return CoveredByItsSide(horse);
        }

        /// <summary>
        /// Cover tasks do not claim an enemy, so a block may still attack a horse another covers.
        /// </summary>
        private bool Claimed(int enemy, Block block)
        {
            foreach (Block value in _blocks.Values)
            {
                if (value != block && value.EdgeTask != null && value.EdgeTask.Target == enemy && value.EdgeTask.Kind != ReserveTaskKind.CoverHorse)
                {
                    return true;
                }
            }
            return TakenByItsSide(enemy);
        }

        /// <summary>
        /// A point exactly on the anchor line counts as right.
        /// </summary>
        private int ArmySide(Spot spot)
        {
            if (!(Dot(Minus(spot, _anchor), Right) >= 0f))
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Clamps the lateral projection of from onto the body's front to half its width on either
        /// side. Example: width 40, projection 35 gives 20.
        /// </summary>
        private static Spot NearestOfIt(AdvanceBody body, Spot from)
        {
            Spot spot = Unit(body.Facing);
            Spot spot2 = new Spot(spot.Y, -spot.X);
            float val = Dot(Minus(from, body.Front), spot2);
            float val2 = Math.Min(body.Width / 2f, val);
            return Along(body.Front, spot2, Math.Max(-body.Width / 2f, val2));
        }

        /// <summary>
        /// Names the first friend within 8 of the enemy, or "our line".
        /// </summary>
        private string WhoFights(int enemy)
        {
            foreach (AdvanceBody body in _bodies)
            {
                if (body.Id == enemy)
                {
                    foreach (AdvanceBody friend in _friends)
                    {
                        if (Gap(friend, body) <= 8f)
                        {
                            return NameOf(friend);
                        }
                    }
                }
            }
            return "our line";
        }

        /// <summary>
        /// Our regiments are matched by Id and a front within 0.01, shown 1-based; other bodies are
        /// an ally's.
        /// </summary>
        private string NameOf(AdvanceBody front)
        {
            foreach (BrainRegiment item in _own)
            {
                if (item.Id == front.Id && Distance(item.Front, front.Front) < 0.01f)
                {
                    return $"group {item.Id + 1}";
                }
            }
            return "a friend's block";
        }

        private string SayItBacks(Block block, in BrainRegiment regiment, AdvanceBody ahead, bool decides)
        {
            string text = (decides ? ", and its commander looks where to send it" : ((block.Role == ArrayRole.Reserve) ? $", and will back it up, going in when it is needed, its commander's Tactics {_tactics} being below {30}" : ", a block of the line, and will back it up, going in when it is needed"));
            return $"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(in regiment)} has closed up behind {NameOf(ahead)}{text}";
        }

        private string SayTheTask(in BrainRegiment regiment, AdvanceBody ahead, ReserveTask task)
        {
            // The target Id is shown modulo 100, plus 1.
            int num = task.Target % 100 + 1;
            string text = string.Empty;
            if (task.Route.HasValue)
            {
                EdgeRoute value = task.Route.GetValueOrDefault();
                Spot spot = Unit(ahead.Facing);
                Spot spot2 = new Spot(spot.Y, -spot.X);
                string text2 = ((ArmySide(value.Edge) > 0) ? "right" : "left");
                // An edge within 1 of the plain end slot is described as the edge of the block; a
                // shifted one as going round the end.
                text = ((Math.Abs(Math.Abs(Dot(Minus(value.Edge, ahead.Front), spot2)) - (ahead.Width / 2f + 6f + regiment.Width / 2f)) < 1f) ? $"to the {text2} edge of {NameOf(ahead)}, a run of {value.Run:0} m, " : $"round the {text2} end of the line, a run of {value.Run:0} m, ");
            }
            string value2 = task.Kind switch
            {
                ReserveTaskKind.BackUp => $"goes in behind it at enemy group {num}, which it is fighting: {NameOf(ahead)} {task.Why}",
                ReserveTaskKind.CoverHorse => $"goes {text}to cover it from enemy group {num}'s horse",
                ReserveTaskKind.Opening => $"goes straight at enemy group {num}, with nothing of ours in the way",
                ReserveTaskKind.CutsOff => $"goes to meet enemy group {num}, which comes round the end of the line",
                ReserveTaskKind.Gap => $"goes in through the gap beside enemy group {num}, which {WhoFights(task.Target)} is fighting, to take it in the flank",
                ReserveTaskKind.Archers => $"goes {text}for enemy group {num}'s archers",
                ReserveTaskKind.Riders => $"goes {text}for enemy group {num}'s horse, caught in a fight",
                ReserveTaskKind.MenAtArms => $"goes {text}for enemy group {num}'s men-at-arms",
                ReserveTaskKind.Flank => $"goes {text}to take enemy group {num}, which {WhoFights(task.Target)} is fighting, in the flank",
                ReserveTaskKind.HoldsTheFlank => "goes " + text + "and holds that flank, nothing there in its reach yet",
                _ => $"goes {text}for enemy group {num}",
            };
            string value3 = value2;
            return $"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(in regiment)}, behind {NameOf(ahead)}, {value3}, under a commander of Tactics {_tactics}";
        }

        private static string NameOfItsMen(in BrainRegiment regiment)
        {
            if (regiment.Kind != 0)
            {
                return "men-at-arms";
            }

            return "levies";
        }

        /// <summary>
        /// Chooses the fighting front this regiment backs: the one its block already backs, else
        /// the nearest no other block backs, else the nearest. Own Role 0 foot count when fighting,
        /// near melee, or whenever an allied fight is nearby, weighed by front distance; allies
        /// within a gap of 60 in melee are weighed by gap.
        /// </summary>
        private AdvanceBody? TheFrontItBacks(Block block, in BrainRegiment regiment)
        {
            AdvanceBody regiment2 = BodyOf(in regiment);
            bool txt = AlliedFightNearby();
            AdvanceBody? result = null;
            AdvanceBody? result2 = null;
            AdvanceBody? result3 = null;
            float num = float.MaxValue;
            float num2 = float.MaxValue;
            foreach (BrainRegiment item in _own)
            {
                if (item.Id == regiment.Id || !IsFoot(in item) || !_blocks.TryGetValue(item.Id, out var value) || value.Role != 0)
                {
                    continue;
                }

                AdvanceBody body = BodyOf(in item);
                if (item.Fighting || txt || _melee.Any((BrainEnemy e) => Gap(body, e.Body) <= 8f))
                {
                    Weigh(block, body, Distance(regiment.Front, item.Front), ref result, ref result2, ref num, ref result3, ref num2);
                }
            }
            foreach (AdvanceBody ally in (_allies != null) ? _allies : Array.Empty<AdvanceBody>())
            {
                float num3 = Gap(regiment2, ally);
                if (!(num3 > 60f) && _melee.Any((BrainEnemy e) => Gap(ally, e.Body) <= 8f))
                {
                    Weigh(block, ally, num3, ref result, ref result2, ref num, ref result3, ref num2);
                }
            }
            return result ?? result2 ?? result3;
        }

        /// <summary>
        /// same is set whenever block.Backs lies within 12, whatever the distance. unbacked changes
        /// only for a closer front that no other block backs.
        /// </summary>
        private void Weigh(Block block, AdvanceBody front, float apart, ref AdvanceBody? same, ref AdvanceBody? unbacked, ref float unbackedApart, ref AdvanceBody? any, ref float anyApart)
        {
            if (block.Backs.HasValue && Distance(block.Backs.Value, front.Front) <= 12f)
            {
                same = front;
            }
            if (apart < anyApart)
            {
                anyApart = apart;
                any = front;
            }
            if (apart >= unbackedApart)
            {
                return;
            }
            foreach (Block other in _blocks.Values)
            {
                if (other != block && other.Backs.HasValue && Distance(other.Backs.Value, front.Front) <= 12f)
                {
                    return;
                }
            }
            unbackedApart = apart;
            unbacked = front;
        }
    }
}
