/*
 * Decides, on each call for one supporting foot regiment, what it backs up, where it stands and
 * whether it is sent off on a task of its own. OrderCloseSupport picks the front to back, then
 * tries options in a fixed order: an opening ahead, backing up a front that needs it, the block's
 * existing edge task, a post behind the front, cutting off or going into nearby fights, and
 * finally a Move order. TrySupportPost splits the backed group's width into lanes for every
 * reserve backing it and sets each one back clear of bodies already standing there. ComingRound
 * and AnOpeningBetweenTheFights look for enemy groups outside or between the line's ends, and
 * AnotherGetsThereSooner yields a target to a quicker reserve. Timers on Block, such as
 * BacksSince, HeldUpSince and LeavesItSince, carry state between calls and are measured against
 * _now.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>Give one of his own regiments its orders as a close support -- what it backs up, where it stands, and where a reserve is sent.</summary>
        private bool OrderCloseSupport(Block block, in BrainRegiment regiment)
        {
            // A block already in its own fight is left alone: no fills run and no order is emitted
            // here.
            if (block.OwnFight)
            {
                return false;
            }

            // Both fills run before the second-line branch, so OrderSecondLine and the rest of
            // this method see them already filled.
            FillFriends(regiment.Id);
            FillInTheWay(block);
            if (block.SecondLine)
            {
                return OrderSecondLine(block, in regiment);
            }

            // The regiment's body at the block's own width; every gap, opening and clear-route
            // test below measures from it.
            var ownBody = AtItsOwnWidth(block, BodyOf(in regiment));
            // The front to back is chosen in order: the end of the line when the block goes to its
            // end with no edge task and a nonzero End; otherwise the front it backs; otherwise,
            // for a block going to its end or holding a flank, the nearest of the line; else
            // nothing.
            var footAssault = (block.ToItsEnd && block.EdgeTask == null && block.End != 0 ? EndOfTheLine(block.End) : null)
                ?? TheFrontItBacks(block, in regiment, false)
                ?? (block.ToItsEnd || (block.EdgeTask != null && block.EdgeTask.Kind == ReserveTaskKind.HoldsTheFlank)
                    ? NearestOfTheLine(in regiment)
                    : null);

            // A non-charging task may be replaced by an opening ahead, searched out to 45 under
            // Tactics 30 or more and 30 otherwise.
            if (footAssault is AdvanceBody front && block.EdgeTask is ReserveTask assigned && !assigned.Charging)
            {
                var beforeHim = AnOpening(block, ownBody, _tactics >= 30 ? 45f : 30f, regiment.Pace);
                // The opening must aim at a different target, and unless the task is a BackUp its
                // target must be one of his men at arms.
                if (beforeHim != null
                    && (assigned.Kind == ReserveTaskKind.BackUp || _hisMenAtArms.Contains(beforeHim.Target))
                    && beforeHim.Target != assigned.Target)
                {
                    SetOut(block, in regiment, front, beforeHim);
                    return true;
                }
            }

            // A routed, non-charging task is set aside when the backed front needs backing and a
            // body threatening it is close enough.
            if (block.EdgeTask is ReserveTask held && !held.Charging && held.Route.HasValue
                && footAssault is AdvanceBody backed && NeedsBackingUp(backed) is string need)
            {
                // Close enough means a gap of at most 30 plus the backed front's depth; with depth
                // 6 that is 36.
                if (WhatItBacksItUpAgainst(backed, ownBody, regiment.Pace) is AdvanceBody befending
                    && !JustGaveUpBacking(block, befending.Id)
                    && !BackedUpAlready(block, befending)
                    && RegimentAdvance.Gap(ownBody, befending) <= 30f + backed.Depth)
                {
                    // Counts each BackUp order given from this method.
                    BackedUpTheMiddle++;
                    SetOut(block, in regiment, backed,
                        new ReserveTask(ReserveTaskKind.BackUp, befending.Id) { Why = need });
                    return true;
                }
            }

            ReserveTask fallingBack = null;
            var chosen = block.EdgeTask;
            if (chosen != null)
            {
                // A horse-covering task whose target is caught near the held edge becomes a Riders
                // task on the same route, keeping its Leg so the route is not restarted.
                if (chosen.Kind == ReserveTaskKind.CoverHorse && chosen.Route is EdgeRoute shown && CaughtNear(chosen.Target, shown))
                {
                    block.EdgeTask = chosen = new ReserveTask(ReserveTaskKind.Riders, chosen.Target, shown) { Leg = chosen.Leg };
                    SayReserve($"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(in regiment)} turns on enemy group {chosen.Target % 100 + 1}'s horse, caught in a fight near the edge it holds, under a commander of Tactics {_tactics}");
                }

                // A null reason keeps the task; any other value is the reason the task is dropped
                // and is quoted in the message.
                var jumpedBy = WhyNotWorthIt(chosen, ownBody, footAssault);
                if (jumpedBy == null)
                {
                    // Holding the flank is not carried out at once: it becomes the fallback, used
                    // only if nothing below takes the regiment.
                    if (chosen.Kind != ReserveTaskKind.HoldsTheFlank)
                    {
                        CarryOut(block, in regiment, chosen);
                        return true;
                    }
                    fallingBack = chosen;
                }
                else
                {
                    // Dropping the task records its target, whether it was a BackUp, whether its
                    // face had been blocked for 6 seconds or more, and the time it was given up.
                    block.EdgeTask = null;
                    block.GaveUpOn = chosen.Target;
                    block.GaveUpBacking = chosen.Kind == ReserveTaskKind.BackUp;
                    block.GaveUpForFace = !float.IsNaN(chosen.FaceBlockedSince) && _now - chosen.FaceBlockedSince >= 6f;
                    block.GaveUpAt = _now;
                    SayReserve(chosen.Kind == ReserveTaskKind.HoldsTheFlank
                        ? $"group {regiment.Id + 1} of {NameOfItsMen(in regiment)} gives up holding that flank: {jumpedBy}"
                        : $"group {regiment.Id + 1} of {NameOfItsMen(in regiment)} gives up going for enemy group {chosen.Target % 100 + 1}: {jumpedBy}");
                    // Giving up a charge on a route, other than covering horse or holding a flank,
                    // leaves the regiment in its own fight, so the next call returns at the first
                    // check.
                    if (chosen.Route != null && chosen.Kind != ReserveTaskKind.CoverHorse
                        && chosen.Kind != ReserveTaskKind.HoldsTheFlank && chosen.Charging)
                    {
                        block.Backs = null;
                        block.BacksSince = float.NaN;
                        block.OwnFight = true;
                        return false;
                    }
                    // The backing clock restarts from now after a task is dropped.
                    block.BacksSince = _now;
                    // When the dropped target was the one being approached or handed off, all
                    // approach state is cleared so no stale order is resent.
                    if (block.Target == chosen.Target || block.FootHandoffTarget == chosen.Target)
                    {
                        ResetFootHandoffState(block);
                        block.Advance = null;
                        block.Target = block.ApproachTarget = -1;
                        block.ApproachSpan = null;
                        block.HasGiven = false;
                    }
                }
            }

            if (footAssault == null)
            {
                // Nothing to back up: a held flank is let go and the
                // regiment stops backing anything.
                if (fallingBack != null)
                {
                    // Only a held flank is dropped here; other tasks were already either carried
                    // out or cleared above.
                    block.EdgeTask = null;
                }

                block.StopsBacking();
                return false;
            }

            // From here on there is a front to back, recorded on the block.
            var what = footAssault.Value;
            block.Backs = what.Front;

            // A reserve under a commander of Tactics 30 or better is
            // committed: it may be sent round on a task of its own.
            var reserveCommitted = block.Role == ArrayRole.Reserve && _tactics >= 30;
            // A block that has already made its move counts as backing from now if its clock has
            // not started.
            if (block.MadeItsMove && float.IsNaN(block.BacksSince))
            {
                block.BacksSince = _now;
            }

            // A non-null value means the backed front needs backing; the string becomes the Why of
            // BackUp tasks and also cuts the opening search below to 30.
            var line = NeedsBackingUp(what);
            if (!Rests(block)
                && AnOpening(block, ownBody, reserveCommitted && line == null ? 45f : 30f, regiment.Pace) is ReserveTask maKing)
            {
                SetOut(block, in regiment, what, maKing);
                return true;
            }

            // A flank hold skips posting, so posted is true and stead stays the regiment's own
            // front.
            var stead = regiment.Front;
            var posted = fallingBack != null
                || TrySupportPost(block, in regiment, what, out stead);
            // Reaching within 8 of its post starts the backing clock once, clears the held-up
            // clock and announces what it backs.
            if (fallingBack == null && posted && float.IsNaN(block.BacksSince) && Distance(regiment.Front, stead) <= 8f)
            {
                block.BacksSince = _now;
                block.HeldUpSince = float.NaN;
                SayReserve(SayItBacks(block, in regiment, what, reserveCommitted));
            }
            // A post that cannot be reached starts the held-up clock, kept from its first setting.
            if (!posted && float.IsNaN(block.HeldUpSince))
            {
                block.HeldUpSince = _now;
            }
            if (posted && fallingBack == null && float.IsNaN(block.BacksSince) && block.StoodFor >= 6f
                && Distance(regiment.Front, stead) > 8f)
            {
                // Stood long enough and still nowhere near its place:
                // it waits where it stands.
                block.HeldUpSince = _now - 6f;
                block.BacksSince = block.HeldUpSince;
                SayReserve(
                    $"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(in regiment)} is held up on its way behind group {what.Id + 1}, and waits where it stands"
                    + (reserveCommitted ? ", its commander looking where to send it" : $", its commander's Tactics {_tactics} being below {30}"));
            }
            // Held up 6 seconds without a post: the backing clock starts at the held-up time, so
            // it too is already 6 seconds old.
            if (!posted && float.IsNaN(block.BacksSince) && _now - block.HeldUpSince >= 6f)
            {
                block.BacksSince = block.HeldUpSince;
                SayReserve(
                    $"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(in regiment)} is held up on its way behind group {what.Id + 1}, and waits where it stands"
                    + (reserveCommitted ? ", its commander looking where to send it" : $", its commander's Tactics {_tactics} being below {30}"));
            }

            // True once a backing clock runs or a flank hold is in hand; it gates the handover and
            // free-unit steps below.
            var runningHandover = fallingBack != null || !float.IsNaN(block.BacksSince);
            // Threats to the backed front are looked for only when that front needs backing.
            var backsUp = line == null ? null : WhatItBacksItUpAgainst(what, ownBody, regiment.Pace);
            var befended = backsUp is AdvanceBody againstIt
                && !BackedUpAlready(block, againstIt)
                && !JustGaveUpBacking(block, againstIt.Id);
            // Same distance rule as the earlier back-up: gap no more than 30 plus the backed
            // front's depth.
            if (befended && RegimentAdvance.Gap(ownBody, backsUp.Value) <= 30f + what.Depth)
            {
                BackedUpTheMiddle++;
                SetOut(block, in regiment, what, new ReserveTask(ReserveTaskKind.BackUp, backsUp.Value.Id) { Why = line });
                return true;
            }

            // Ready for a task of its own once the backing clock has run ReadsTheFightSeconds for
            // this Tactics, or at once when holding a flank.
            var backsUpFor = fallingBack != null
                || (!float.IsNaN(block.BacksSince) && _now - block.BacksSince >= ReadsTheFightSeconds(_tactics));
            // Held up less than 15 seconds ago counts as still marching, which limits ChooseATask
            // to 45 instead of any range.
            var marching = !float.IsNaN(block.HeldUpSince) && _now - block.HeldUpSince < 15f;
            // A flank holder that has stood 15 seconds or more may take a free unit instead.
            if (fallingBack != null && block.StoodFor >= 15f
                && TakesAFreeUnit(block, in regiment, ownBody, what, false, float.NaN))
            {
                return true;
            }

            // An opening between the fights is only for a mid-line reserve: not going to its end
            // and with End 0.
            if (reserveCommitted && runningHandover && !befended && !Rests(block) && fallingBack == null
                && !block.ToItsEnd && block.End == 0
                && AnOpeningBetweenTheFights(block, in regiment, ownBody) is ReserveTask below)
            {
                SetOut(block, in regiment, what, below);
                return true;
            }

            if (reserveCommitted && !befended && !Rests(block)
                && ChooseATask(block, ownBody, what, backsUpFor, regiment.Pace, marching ? 45f : float.MaxValue) is ReserveTask weighed)
            {
                // When the chosen task is holding the flank and one is already in hand, the
                // existing hold is carried out rather than a new one set.
                if (fallingBack != null && weighed.Kind == ReserveTaskKind.HoldsTheFlank)
                {
                    CarryOut(block, in regiment, fallingBack);
                    return true;
                }
                SetOut(block, in regiment, what, weighed);
                return true;
            }

            // Cutting round an end is tried only after first contact and only when the backed
            // front does not need backing.
            if (reserveCommitted && line == null && !befended && !Rests(block) && !float.IsNaN(_firstContact)
                && ComingRound(block, in regiment, ownBody) is ReserveTask cuttingOff)
            {
                SetOut(block, in regiment, what, cuttingOff);
                return true;
            }

            if (reserveCommitted && backsUpFor && block.ToItsEnd && !befended && !Rests(block) && !float.IsNaN(_firstContact))
            {
                // An end-of-line reserve with no task open to it stops backing; the first one
                // without a second line becomes that second line.
                if (!marching || ChooseATask(block, ownBody, what, backsUpFor, regiment.Pace, float.MaxValue) == null)
                {
                    block.StopsBacking();
                    if (!HasASecondLine(block))
                    {
                        block.SecondLine = true;
                        SayReserve($"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(in regiment)} finds no way round its end of the line, and stands behind the whole of it as its second line, under a commander of Tactics {_tactics}");
                        return OrderSecondLine(block, in regiment);
                    }
                    SayReserve($"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(in regiment)} finds no way round its end of the line, and backs it up, under a commander of Tactics {_tactics}");
                }
            }

            // Still losing ground while it keeps backing them up.
            if (reserveCommitted && backsUpFor && fallingBack == null && backsUp is AdvanceBody losing)
            {
                // Unlike the earlier back-up checks, BackedUpAlready is not tested here, so a
                // front losing fast can draw backing again.
                if (LosingFast(what)
                    && !JustGaveUpBacking(block, losing.Id)
                    && RegimentAdvance.Gap(ownBody, losing) <= 30f + what.Depth)
                {
                    BackedUpTheMiddle++;
                    SetOut(block, in regiment, what, new ReserveTask(ReserveTaskKind.BackUp, losing.Id) { Why = line });
                    return true;
                }
            }

            if (runningHandover)
            {
                // Within 15 seconds of the clock starting, a free unit is first sought with the
                // flag set; if that fails, or the time has passed, it is sought without it.
                if ((_now - block.BacksSince < 15f
                        && TakesAFreeUnit(block, in regiment, ownBody, what, true, block.BacksSince))
                    || TakesAFreeUnit(block, in regiment, ownBody, what, false, block.BacksSince))
                {
                    return true;
                }
            }

            // A flank hold that nothing else displaced is carried out now.
            if (fallingBack != null)
            {
                CarryOut(block, in regiment, fallingBack);
                return true;
            }

            // The held-up time is preferred; the backing time is used only when the regiment was
            // never held up.
            var agedFor = !float.IsNaN(block.HeldUpSince) ? block.HeldUpSince : block.BacksSince;
            // After 15 idle seconds the regiment looks further: backing losses, any task, the
            // nearest fight (committed and not as drawn up), then a fight near by.
            if (runningHandover && !float.IsNaN(agedFor) && _now - agedFor >= 15f && !Rests(block))
            {
                if (BackUpTheLosses(block, in regiment, ownBody))
                {
                    return true;
                }

                if (reserveCommitted && ChooseATask(block, ownBody, what, true,
                    regiment.Pace, float.MaxValue) is ReserveTask idleTask)
                {
                    SetOut(block, in regiment, what, idleTask);
                    return true;
                }

                if (reserveCommitted && !_asDrawnUp && GoesInAtTheNearestFight(block, in regiment, ownBody, _now - agedFor, false))
                {
                    return true;
                }

                if (!_asDrawnUp && GoesInAtAFightNearBy(block, in regiment, ownBody, _now - agedFor))
                {
                    return true;
                }
            }

            // A ready regiment with no post and no melee within 4.5 dresses at an approach place
            // facing the backed front.
            NoteSupportRecovery(block, in regiment);
            if (!posted && !_asDrawnUp
                && regiment.ContactReadiness == InfantryContactReadiness.Ready
                && !_melee.Any(e => RegimentAdvance.Gap(ownBody, e.Body) <= 4.5f))
            {
                FillApproachFriends(in regiment);
                Spot makeup = regiment.Front;
                Spot withFacing = regiment.Facing;
                // A new dressed place or facing, differing from the last Move by a dot below
                // 0.9999999 or more than 0.01 in distance, clears HasGiven so the order is sent
                // again.
                if (InfantryApproach.TryDressAt(ownBody, Unit(what.Facing), _approachSeconds, regiment.Pace, _approachObstacles, out makeup, out withFacing)
                    && block.HasGiven
                    && block.GivenKind == ArmyOrderKind.Move
                    && (Dot(withFacing, block.GivenFacing) < 0.9999999f || Distance(makeup, block.GivenPlace) > 0.01f))
                {
                    block.HasGiven = false;
                }

                Emit(block, ArmyOrderKind.Move, makeup, withFacing, false, -1, false, false, true);
                return true;
            }

            // A posted regiment that has not made its move goes to its post facing as the backed
            // front does; otherwise it keeps its place and facing.
            bool backingSince = posted && !block.MadeItsMove;
            Emit(block, ArmyOrderKind.Move, backingSince ? stead : regiment.Front, backingSince ? Unit(what.Facing) : regiment.Facing, false, -1);
            return true;
        }

        /// <summary>
        /// Where a regiment backing up another is to stand: the reserves
        /// backing the same group share its width side by side, each set
        /// back behind it clear of everything already standing there.
        /// </summary>
        private bool TrySupportPost(Block block, in BrainRegiment regiment, AdvanceBody ahead, out Spot place)
        {
            // The regiment's own front is returned whenever no open post is found.
            place = regiment.Front;
            var toward = Unit(ahead.Facing);
            // Across is toward turned a quarter turn: for toward (0, 1) it is (1, 0).
            var across = new Spot(toward.Y, -toward.X);
            var among = new List<BrainRegiment>();
            foreach (var other in _own)
            {
                // Fellow backers are his own unfighting men at arms in the reserve role, with no
                // own fight and no edge task.
                if (!other.Ours || other.Fighting || other.Kind != ArrayKind.MenAtArms
                    || !_blocks.TryGetValue(other.Id, out var kit)
                    || kit.Role != ArrayRole.Reserve
                    || kit.OwnFight || kit.EdgeTask != null)
                {
                    continue;
                }
                // They must back the same group, with their backed front within 12 of this one.
                if (TheFrontItBacks(kit, in other, false) is AdvanceBody mine
                    && mine.Id == ahead.Id && !(Distance(mine.Front, ahead.Front) > 12f))
                {
                    among.Add(other);
                }
            }
            int one = regiment.Id;
            // The calling regiment is always added, even when it fails the filter, so the loop
            // below always reaches it.
            if (!among.Any(r => r.Id == one))
            {
                among.Add(regiment);
            }
            // Regiments furthest ahead are placed first, so later ones step back from bodies
            // already placed.
            among = among.OrderByDescending(r => _blocks[r.Id].Ahead)
                         .ThenBy(r => _blocks[r.Id].Across)
                         .ThenBy(r => r.Id)
                         .ToList();

            // Lanes are shared out across the backed group's width.
            var inFrontOf = ahead.Width;
            // Lanes go in order across the front: with a width of 30 and three regiments each lane
            // is 10, centred at -10, 0 and 10, with room 4.
            var order = among.OrderBy(r => _blocks[r.Id].Across).ThenBy(r => r.Id).ToList();
            var stand = inFrontOf / order.Count;
            for (int l = 0; l < order.Count; l++)
            {
                var backingBlock = _blocks[order[l].Id];
                backingBlock.SupportFront = ahead.Id;
                backingBlock.SupportAcross = order.Count == 1 ? 0f : -(inFrontOf / 2f) + stand * (l + 0.5f);
                // A lone backer gets lane 0 and no lane room; shared lanes keep at least zero room
                // after 6 is taken off.
                backingBlock.LaneRoom = order.Count == 1 ? float.NaN : Math.Max(0f, stand - 6f);
            }

            // Bodies placed so far, counted as obstacles for every regiment placed after them.
            var others = new List<AdvanceBody>();
            foreach (var backing in among)
            {
                float lane = _blocks[backing.Id].SupportAcross;
                // The post starts 4 behind the rear of the backed group, on the negative side
                // along toward.
                var close = -(ahead.Depth + 4f);
                var clear = new List<AdvanceBody>();
                foreach (var other in _own)
                {
                    // Obstacles are his other foot not being walked through or setting off, his
                    // allies, the ground of other blocks' routes, and earlier placed backers.
                    if (other.Id != backing.Id && other.Kind != ArrayKind.Horse
                        && !WalkedThrough(in other) && !SetOff(in other))
                    {
                        clear.Add(BodyOf(in other));
                    }
                }
                if (_allies != null)
                {
                    clear.AddRange(_allies);
                }
                foreach (var backed in _blocks.Values)
                {
                    if (backed.Id != backing.Id
                        && backed.EdgeTask?.Route is EdgeRoute set)
                    {
                        clear.Add(set.Ground);
                    }
                }
                clear.AddRange(others);
                // Bodies are taken from the rearmost edge nearest the backed front backwards, so
                // the post walks back step by step.
                foreach (var lined in clear.Where(o => o.Men > 0 && Readable(o))
                                           .OrderByDescending(o => Dot(Minus(Centre(o), ahead.Front), toward) - HalfAlong(o, toward)))
                {
                    var offset = Minus(Centre(lined), ahead.Front);
                    // Clear of its lane altogether: no need to step back for it.
                    if (Math.Abs(Dot(offset, across) - lane) >= backing.Width / 2f + HalfAlong(lined, across) + 4f)
                    {
                        continue;
                    }

                    var inAcross = Dot(offset, toward);
                    var inDepth = HalfAlong(lined, toward);
                    // Bodies whose depth span, widened by 4, does not overlap the post's current
                    // span are passed by.
                    if (close <= inAcross - inDepth - 4f || close - backing.Depth >= inAcross + inDepth + 4f)
                    {
                        continue;
                    }

                    // Otherwise the post moves to 4 behind that body's rear: a body centred at -10
                    // with half depth 3 puts it at -17.
                    close = inAcross - inDepth - 4f;
                }

                // The post is the backed front shifted across by the lane and back by close.
                var intended = Along(Along(ahead.Front, across, lane), toward, close);
                var backingRegiment = BodyOf(in backing);
                backingRegiment.Facing = toward;
                // When the route there is blocked, the body is recorded where it stands, so later
                // backers avoid its present place.
                var open = LocalFootAssault.ClearRoute(backingRegiment, intended, clear);
                backingRegiment.Front = open ? intended : backing.Front;
                backingRegiment.Facing = open ? toward : backing.Facing;
                others.Add(backingRegiment);
                if (backing.Id == regiment.Id)
                {
                    // The calling regiment's post is returned even when closed; the boolean tells
                    // whether the route was open.
                    place = intended;
                    return open;
                }
            }
            return false;
        }

        /// <summary>A regiment on its way out on a task's route, not yet past its first legs.</summary>
        private bool SetOff(in BrainRegiment regiment)
        {
            if (!regiment.Fighting
                && _blocks.TryGetValue(regiment.Id, out var kit)
                && kit.EdgeTask is { Route: not null, Charging: false } task)
            {
                // True only on legs 0 and 1 of a route it is not charging along.
                return task.Leg < 2;
            }

            return false;
        }

        /// <summary>Whether another free reserve of his own would get to this enemy group sooner.</summary>
        private bool AnotherGetsThereSooner(Block block, in BrainRegiment regiment, AdvanceBody foe)
        {
            // A second-line block, or one that has been yielding for 3 seconds or more, no longer
            // yields its target.
            if (block.SecondLine
                || (!float.IsNaN(block.LeavesItSince) && _now - block.LeavesItSince >= 3f))
            {
                return false;
            }
            // Time to reach is gap over pace, with pace floored at 1.
            float mine = RegimentAdvance.Gap(BodyOf(in regiment), foe) / Math.Max(1f, regiment.Pace);
            foreach (var other in _own)
            {
                if (other.Id == regiment.Id || !other.Ours || !IsFoot(in other) || other.Fighting
                    || other.Men < FewestForATask
                    || !_blocks.TryGetValue(other.Id, out var kit) || kit.Role != ArrayRole.Reserve
                    || !kit.Committed || kit.EdgeTask != null || kit.OwnFight || kit.SecondLine || kit.ToItsEnd
                    || kit.FootHandoffTarget >= 0 || Rests(kit)
                    || JustGaveUp(kit, foe.Id) || JustGaveUpBacking(kit, foe.Id)
                    || Needs(kit, in other) != null)
                {
                    continue;
                }
                float theirs = RegimentAdvance.Gap(BodyOf(in other), foe) / Math.Max(1f, other.Pace);
                // Another must be more than 2 seconds quicker: with 10 against 7.9 this one
                // yields.
                if (theirs + 2f < mine)
                {
                    // Only the first yield is timed, so the 3-second limit counts from then.
                    block.LeavesItSince = float.IsNaN(block.LeavesItSince) ? _now : block.LeavesItSince;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The nearest unengaged enemy group standing out beyond an end of his own line, for a reserve to go round and cut off.</summary>
        private ReserveTask ComingRound(Block block, in BrainRegiment regiment, AdvanceBody own)
        {
            // Extents across the anchor's right of every reserve foot regiment, and the furthest
            // forward among them.
            float left = float.MaxValue, right = float.MinValue, deepest = float.MinValue;
            foreach (var other in _own)
            {
                if (!IsFoot(in other) || !_blocks.TryGetValue(other.Id, out var kit) || kit.Role != ArrayRole.Reserve)
                {
                    continue;
                }
                var at = Minus(other.Front, _anchor);
                float across = Dot(at, Right);
                left = Math.Min(left, across - other.Width / 2f);
                right = Math.Max(right, across + other.Width / 2f);
                deepest = Math.Max(deepest, Dot(at, _forward));
            }
            // No such regiment leaves the extents crossed, so there is no line to go round.
            if (left > right)
            {
                return null;
            }
            ReserveTask best = null;
            // Only foes within 90 are considered, nearest winning.
            float nearest = 90f;
            foreach (var foe in _targets)
            {
                if (foe.Riders || foe.Men < 4 || this.MenOn(foe) > 0 || GoingAway(foe.Id)
                    || JustGaveUp(block, foe.Id) || Claimed(foe.Id, block))
                {
                    continue;
                }
                var at = Minus(Centre(foe), _anchor);
                float across = Dot(at, Right);
                var into = HalfAlong(foe, Right);
                // A foe lying wholly within the line's ends, with 5 to spare, is not beyond an
                // end.
                if (across + into <= right + 5f && across - into >= left - 5f)
                {
                    continue;
                }
                // A foe more than 8 beyond the deepest reserve is too far forward.
                if (Dot(at, _forward) > deepest + 8f)
                {
                    continue;
                }
                // The side is chosen by the foe's centre against the middle of the line; a block
                // with an End only goes round its own, and never where another holds a task.
                int outside = across > (left + right) / 2f ? 1 : -1;
                if ((block.End != 0 && block.End != outside) || AnothersEndAt(outside, block))
                {
                    continue;
                }
                float away = RegimentAdvance.Gap(own, foe);
                if (away >= nearest || !OpenTo(own, foe) || GoneBeforeItGetsThere(foe, away, regiment.Pace)
                    || AnotherGetsThereSooner(block, in regiment, foe))
                {
                    continue;
                }
                nearest = away;
                best = new ReserveTask(ReserveTaskKind.CutsOff, foe.Id);
            }
            return best;
        }

        /// <summary>
        /// Whether another of this general's own regiments already has
        /// a task at this end of the line.
        /// </summary>
        private bool AnothersEndAt(int side, Block block)
        {
            foreach (var other in _blocks.Values)
            {
                if (!ReferenceEquals(other, block) && other.End == side && other.EdgeTask != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The nearest way in at an enemy group in front of his own line, between its ends.</summary>
        private ReserveTask AnOpeningBetweenTheFights(Block block, in BrainRegiment regiment, AdvanceBody own)
        {
            // No openings before first contact or without a line.
            if (float.IsNaN(_firstContact) || !TheLinesEnds(out float left, out float right))
            {
                return null;
            }
            ReserveTask best = null;
            // Openings are searched within a run of 60, shortest winning.
            float nearest = 60f;
            foreach (var foe in _targets)
            {
                if (foe.Riders || foe.Men < 4 || !Readable(foe) || GoingAway(foe.Id) || JustGaveUp(block, foe.Id) || Claimed(foe.Id, block))
                {
                    continue;
                }
                // A foe already engaged is met at its side; one not yet engaged is met at its
                // front.
                var wayIn = this.MenOn(foe) > 0 ? WayInBeside(own, foe) : WayInAt(own, foe);
                if (wayIn is { } beside)
                {
                    // The way's edge must lie strictly between the line's ends.
                    float across = Dot(Minus(beside.way.Edge, _anchor), Right);
                    if (across > left && across < right && beside.way.Run < nearest
                        && !GoneBeforeItGetsThere(foe, beside.way.Run, regiment.Pace)
                        && !AnotherGetsThereSooner(block, in regiment, foe))
                    {
                        nearest = beside.way.Run;
                        best = new ReserveTask(ReserveTaskKind.Gap, foe.Id, beside.way)
                        {
                            Face = beside.upAt,
                            Width = beside.width < own.Width - 1f ? beside.width : 0f,
                        };
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The same extents as ComingRound, without depth; false when no reserve foot regiment was
        /// found.
        /// </summary>
        private bool TheLinesEnds(out float left, out float right)
        {
            left = float.MaxValue;
            right = float.MinValue;
            foreach (var other in _own)
            {
                if (!IsFoot(in other) || !_blocks.TryGetValue(other.Id, out var kit) || kit.Role != ArrayRole.Reserve)
                {
                    continue;
                }
                float across = Dot(Minus(other.Front, _anchor), Right);
                left = Math.Min(left, across - other.Width / 2f);
                right = Math.Max(right, across + other.Width / 2f);
            }
            return left < right;
        }

        /// <summary>Up one side of a body already fighting, meeting it at its flank.</summary>
        private (EdgeRoute way, InfantryContactFace upAt, float width)? WayInBeside(AdvanceBody own, AdvanceBody foe)
        {
            var facing = Unit(foe.Facing);
            var across = new Spot(facing.Y, -facing.X);
            (EdgeRoute way, InfantryContactFace upAt, float width)? found = null;
            // Both sides are tried, and the way with the shorter run is kept.
            for (int side = -1; side <= 1; side += 2)
            {
                // Up to five frontages are tried, stopping early once the narrowest is reached.
                for (int i = 0; i <= 4; i++)
                {
                    var overlapped = AtWidth(own, FrontageToTry(own.Width, i));
                    // The meeting point lies beside the foe, pushed out by half the tried width so
                    // the flank is met edge to edge.
                    var met = Along(BesideHim(foe, side, overlapped.Width), across, side * overlapped.Width / 2f);
                    var front = overlapped with { Front = met, Facing = _forward };
                    if (ClearOfHisOthers(front, foe.Id) && UpThroughTheLine(overlapped, met, front) is EdgeRoute best)
                    {
                        if (found == null || best.Run < found.Value.way.Run)
                        {
                            found = (best, side > 0 ? InfantryContactFace.Right : InfantryContactFace.Left, overlapped.Width);
                        }
                        // The first workable frontage on a side ends that side's search.
                        break;
                    }
                    if (i > 0 && overlapped.Width <= NarrowestOf(own.Width) + 0.01f)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>Up to a body still unhanded, taking it on off its front, at whatever width it takes.</summary>
        private (EdgeRoute way, InfantryContactFace upAt, float width)? WayInAt(AdvanceBody own, AdvanceBody foe)
        {
            for (int i = 0; i <= 4; i++)
            {
                var overlapped = AtWidth(own, FrontageToTry(own.Width, i));
                // The meeting point is 8 ahead of the foe's front along its facing.
                var met = Along(foe.Front, Unit(foe.Facing), 8f);
                var front = overlapped with { Front = met, Facing = _forward };
                if (CanGetAt(front, foe, NearestOfIt(foe, met), 8f) && UpThroughTheLine(overlapped, met, front) is EdgeRoute best)
                {
                    return (best, InfantryContactFace.Front, overlapped.Width);
                }
                if (i > 0 && overlapped.Width <= NarrowestOf(own.Width) + 0.01f)
                {
                    break;
                }
            }
            return null;
        }
    }
}
