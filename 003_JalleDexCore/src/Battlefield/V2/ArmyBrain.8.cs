/*
 * Decides, each time it is called, what a reserve regiment does while it backs up a friendly
 * front. It may switch to a better opening, go to help a front that needs backing, keep or drop
 * its edge task, take a support post behind the front, or pick a cut-off, gap or free-enemy task.
 * OrderCloseSupport drives the decision and calls the helpers below. Block clocks (BacksSince,
 * HeldUpSince, GaveUpAt, LeavesItSince, LookedForFreeAt) are compared against _now and carry the
 * decision from one call to the next. New tasks go through SetOut, which resets those clocks,
 * announces the task and carries it out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield.V2;

public sealed partial class ArmyBrain : IArmyBrain
{
    /// <summary>
    /// How many times a reserve was sent out against a free enemy body.
    /// </summary>
    public int FreeUnitsTaken { get; private set; }

    /// <summary>
    /// Returns true when the block got an order this call, and false when it is left alone: it is
    /// in its own fight, it has no front to back, or a charge it was on was dropped.
    /// </summary>
    private bool OrderCloseSupport(Block block, in BrainRegiment regiment)
    {
        if (block.OwnFight) return false;
        FillFriends(regiment.Id);
        FillInTheWay(block);
        // Second-line blocks are handled wholly by OrderSecondLine, and nothing below runs for
        // them.
        if (block.SecondLine) return OrderSecondLine(block, regiment);
        var ownBody = BodyOf(regiment);
        // Falls back to the nearest line unit only for blocks sent to the line's end or holding a
        // flank. Other blocks with no front get null, and stop at the no-front check unless a kept
        // task runs first.
        var nearest = TheFrontItBacks(block, regiment)
                      ?? ((block.ToItsEnd || block.EdgeTask is { Kind: ReserveTaskKind.HoldsTheFlank })
                            ? NearestOfTheLine(regiment)
                            : null);
        // While an uncharged task is under way, the block switches to a fresh opening on a
        // different enemy. Unless the current task is a BackUp, that enemy must be one of his
        // men-at-arms. The search reach is 45 for Tactics 30 or more, else 30.
        if (nearest is { } n
            && block.EdgeTask is { Charging: false } ct
            && AnOpening(block, ownBody, _tactics >= 30 ? 45f : 30f, regiment.Pace) is { } gap
            && (ct.Kind == ReserveTaskKind.BackUp || _hisMenAtArms.Contains(gap.Target))
            && gap.Target != ct.Target)
        {
            SetOut(block, regiment, n, gap);
            return true;
        }
        // An uncharged routed task is also dropped to back up the front when the front needs it.
        // The enemy it faces must be within 30 plus the front's depth, not one this block just
        // quit backing, and not one it already backs.
        if (block.EdgeTask is { Charging: false, Route: { } }
            && nearest is { } back
            && NeedsBackingUp(back) is { } oldWhy
            && WhatItBacksItUpAgainst(back, ownBody, regiment.Pace) is { } stands
            && !JustGaveUpBacking(block, stands.Id)
            && !BackedUpAlready(block, stands)
            && RegimentAdvance.Gap(ownBody, stands) <= 30f + back.Depth)
        {
            BackedUpTheMiddle++;
            SetOut(block, regiment, back, new ReserveTask(ReserveTaskKind.BackUp, stands.Id, null) { Why = oldWhy });
            return true;
        }
        ReserveTask? holds = null;
        if (block.EdgeTask is { } haveBy)
        {
            // A horse-covering task whose target is caught in a fight near the route becomes a
            // Riders task on the same target and route, keeping its leg.
            if (haveBy.Kind == ReserveTaskKind.CoverHorse
                && haveBy.Route is { } fought
                && CaughtNear(haveBy.Target, fought))
            {
                block.EdgeTask = haveBy = new ReserveTask(ReserveTaskKind.Riders, haveBy.Target, fought)
                    { Leg = haveBy.Leg };
                SayReserve(
                    $"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(regiment)} turns on enemy group {haveBy.Target % 100 + 1}'s horse, caught in a fight near the edge it holds, under a commander of Tactics {_tactics}");
            }
            // Dropping a task records the target, the kind and the time; TakesAFreeUnit waits 15 s
            // after GaveUpAt. GaveUpForFace is set only when the face had been blocked for at
            // least 6 s.
            if (WhyNotWorthIt(haveBy, ownBody, nearest) is { } lost)
            {
                block.EdgeTask = null;
                block.GaveUpOn = haveBy.Target;
                block.GaveUpBacking = haveBy.Kind == ReserveTaskKind.BackUp;
                block.GaveUpForFace = !float.IsNaN(haveBy.FaceBlockedSince)
                                      && _now - haveBy.FaceBlockedSince >= 6f;
                block.GaveUpAt = _now;
                SayReserve(haveBy.Kind == ReserveTaskKind.HoldsTheFlank
                    ? $"group {regiment.Id + 1} of {NameOfItsMen(regiment)} gives up holding that flank: {lost}"
                    : $"group {regiment.Id + 1} of {NameOfItsMen(regiment)} gives up going for enemy group {haveBy.Target % 100 + 1}: {lost}");
                // A charge already under way on a route, other than covering horse or holding a
                // flank, leaves the block in its own fight. Backing stops, and OwnFight makes
                // later calls return false at once.
                if (haveBy.Route is not null && !(haveBy.Kind is ReserveTaskKind.CoverHorse or ReserveTaskKind.HoldsTheFlank) && haveBy.Charging)
                {
                    block.Backs = null;
                    block.BacksSince = float.NaN;
                    block.OwnFight = true;
                    return false;
                }
                // The backing clock restarts now in three cases: the dropped task was a BackUp, it
                // ran a route (for CoverHorse only on leg 2 within 8 of the route's edge), or the
                // block was already backing.
                if (haveBy.Kind == ReserveTaskKind.BackUp
                    || haveBy.Route is { } div
                       && (haveBy.Kind != ReserveTaskKind.CoverHorse
                           || haveBy.Leg == 2 && Distance(regiment.Front, div.Edge) <= 8f)
                    || !float.IsNaN(block.BacksSince))
                    block.BacksSince = _now;
            }
            else
            {
                // A kept task goes on, except flank holding, which is carried through the rest of
                // the method as holds so that better work can still replace it.
                if (haveBy.Kind != ReserveTaskKind.HoldsTheFlank)
                {
                    CarryOut(block, regiment, haveBy);
                    return true;
                }
                holds = haveBy;
            }
        }
        if (nearest is not { } front)
        {
            // With no front to back, a held flank is dropped and backing stops.
            if (holds != null) block.EdgeTask = null;
            block.StopsBacking();
            return false;
        }
        block.Backs = front.Front;

        // Only reserves under a commander of Tactics 30 or more look for tasks of their own below;
        // the others just take their post.
        var menAtArms = block.Role == ArrayRole.Reserve && _tactics >= 30;
        var why = NeedsBackingUp(front);
        // A front that itself needs help narrows the search for an opening to 30.
        if (!Rests(block) && AnOpening(block, ownBody, menAtArms && why == null ? 45f : 30f, regiment.Pace) is { } e)
        {
            SetOut(block, regiment, front, e);
            return true;
        }
        var post = regiment.Front;
        // A block holding a flank counts as posted and keeps post at its own front, so it stays
        // where it is.
        var posted = holds != null || TrySupportPost(block, regiment, front, out post);
        // Backing is timed from the moment the block is within 8 of its post.
        if (holds is null && posted && float.IsNaN(block.BacksSince) && Distance(regiment.Front, post) <= 8f)
        {
            block.BacksSince = _now;
            block.HeldUpSince = float.NaN;
            SayReserve(SayItBacks(block, regiment, front, menAtArms));
        }
        // If the block is not posted, the held-up clock starts. After 6 s held up without backing,
        // the block counts as backing from the time it was held up and waits where it stands.
        if (!posted && float.IsNaN(block.HeldUpSince))
            block.HeldUpSince = _now;
        if (!posted && float.IsNaN(block.BacksSince) && _now - block.HeldUpSince >= 6f)
        {
            block.BacksSince = block.HeldUpSince;
            SayReserve($"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(regiment)} is held up on its way behind group {front.Id + 1}, and waits where it stands" + (menAtArms ? ", its commander looking where to send it" : $", its commander's Tactics {_tactics} being below 30"));
        }
        // needs is looked for only when the front needs backing, so runTo is false for a front
        // that is holding its own.
        var needs = why == null ? null : WhatItBacksItUpAgainst(front, ownBody, regiment.Pace);
        var runTo = needs.HasValue && !BackedUpAlready(block, needs.Value) && !JustGaveUpBacking(block, needs.Value.Id);
        if (runTo && RegimentAdvance.Gap(ownBody, needs.Value) <= 30f + front.Depth)
        {
            BackedUpTheMiddle++;
            SetOut(block, regiment, front, new ReserveTask(ReserveTaskKind.BackUp, needs.Value.Id, null) { Why = why });
            return true;
        }
        // bad means holding a flank, or backing long enough to read the fight for this Tactics.
        // worserOff means held up for under 15 s and not sent to the end; it limits ChooseATask to
        // a gap of 45.
        var bad = holds != null
                  || !float.IsNaN(block.BacksSince) && _now - block.BacksSince >= ReadsTheFightSeconds(_tactics);
        var worserOff = !float.IsNaN(block.HeldUpSince) && _now - block.HeldUpSince < 15f
                        && !block.ToItsEnd;
        // A flank held for at least 15 s may be traded for a free enemy before other tasks are
        // looked at.
        if (holds != null && block.StoodFor >= 15f
            && TakesAFreeUnit(block, regiment, ownBody, front)) return true;

        if (menAtArms && !runTo && !Rests(block)
            && ChooseATask(block, ownBody, front, bad, regiment.Pace,
                maxGap: worserOff ? 45f : float.MaxValue) is { } t)
        {
            // If the chosen task is again flank holding, the held task goes on as it is rather
            // than being set out anew.
            if (holds != null && t.Kind == ReserveTaskKind.HoldsTheFlank)
            {
                CarryOut(block, regiment, holds);
                return true;
            }
            SetOut(block, regiment, front, t);
            return true;
        }
        // After first contact, a reserve whose front needs no help tries to cut off an enemy
        // coming round the line's end. Failing that, when bad and not holding, it tries to hit an
        // engaged enemy's open side.
        if (menAtArms && why == null && !runTo && !Rests(block) && !float.IsNaN(_firstContact)
            && (ComingRound(block, regiment, ownBody) ?? (bad && holds is null ? AGap(block, regiment, ownBody) : null)) is { } comes)
        {
            SetOut(block, regiment, front, comes);
            return true;
        }
        // A block sent to the end that finds nothing there becomes the second line if none exists
        // yet; otherwise it falls through and keeps looking.
        if (menAtArms && block.ToItsEnd && !runTo && !Rests(block) && !float.IsNaN(_firstContact))
        {
            block.StopsBacking();
            if (!HasASecondLine(block))
            {
                block.SecondLine = true;
                SayReserve(
                    $"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(regiment)} finds no way round its end of the line, and stands behind the whole of it as its second line, under a commander of Tactics {_tactics}");
                return OrderSecondLine(block, regiment);
            }
            SayReserve(
                $"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(regiment)} finds no way round its end of the line, and backs it up, under a commander of Tactics {_tactics}");
        }
        // Once bad, a front losing fast gets backing without the BackedUpAlready test used for
        // runTo. Only a recent give-up or too long a gap stops it.
        if (menAtArms && bad && holds == null && needs is { } backRun)
        {
            if (LosingFast(front)
                && !JustGaveUpBacking(block, backRun.Id) && RegimentAdvance.Gap(ownBody, backRun) <= 30f + front.Depth)
            {
                BackedUpTheMiddle++;
                SetOut(block, regiment, front, new ReserveTask(ReserveTaskKind.BackUp, backRun.Id, null) { Why = why! });
                return true;
            }
        }
        // Any reserve that gets this far may still take a free enemy; TakesAFreeUnit's own gates
        // decide.
        if (TakesAFreeUnit(block, regiment, ownBody, front))
            return true;
        if (holds != null)
        {
            CarryOut(block, regiment, holds);
            return true;
        }
        // After 15 s held up or backing (the held-up time is used first), the block tries
        // BackUpTheLosses, then any task ChooseATask finds with bad set.
        var since = !float.IsNaN(block.HeldUpSince) ? block.HeldUpSince : block.BacksSince;
        if (!float.IsNaN(since)
            && _now - since >= 15f && !Rests(block))
        {
            if (BackUpTheLosses(block, regiment, ownBody))
                return true;
            if (menAtArms
                && ChooseATask(block, ownBody, front, true, regiment.Pace) is { } aside)
            {
                SetOut(block, regiment, front, aside);
                return true;
            }
        }
        NoteSupportRecovery(block, regiment);
        // The block goes to its post facing the front, or holds its place, while it is posted,
        // still drawn up, not ready for contact, or within 4.5 of an enemy in melee.
        if (posted || _asDrawnUp
            || regiment.ContactReadiness != InfantryContactReadiness.Ready
            || _melee.Any(enemy => RegimentAdvance.Gap(ownBody, enemy.Body) <= 4.5f))
        {
            Emit(block, ArmyOrderKind.Move, posted ? post : regiment.Front,
                posted ? Unit(front.Facing) : regiment.Facing);
            return true;
        }
        // Otherwise it dresses on the front's facing by the approach drill. HasGiven is cleared
        // only when the dressed spot or facing differs from the last Move given, beyond tiny
        // tolerances.
        FillApproachFriends(regiment);
        var place = regiment.Front;
        var facing = regiment.Facing;
        if (InfantryApproach.TryDressAt(
                ownBody, Unit(front.Facing), _approachSeconds, regiment.Pace,
                _approachObstacles, out place, out facing)
            && block.HasGiven && block.GivenKind == ArmyOrderKind.Move
            && (Dot(facing, block.GivenFacing) < 0.9999999f
                || Distance(place, block.GivenPlace) > 0.01f))
            block.HasGiven = false;
        Emit(block, ArmyOrderKind.Move, place, facing, false, -1, false, false, approachDrill: true);
        return true;
    }

    /// <summary>
    /// Places each reserve backing the same front in a column of posts behind it. Returns whether
    /// this regiment's route to its own post is clear; place gets the post even when the route is
    /// not clear.
    /// </summary>
    private bool TrySupportPost(Block block, in BrainRegiment regiment, AdvanceBody ahead, out Spot place)
    {
        place = regiment.Front;
        var facing = Unit(ahead.Facing);
        var right = new Spot(facing.Y, -facing.X);
        var units = new List<BrainRegiment>();
        // Fellow supporters are reserve men-at-arms that are not fighting, have no edge task, and
        // back this front from within 12 of its place.
        foreach (var other in _own)
        {
            if (other.Ours && !other.Fighting && other.Kind == ArrayKind.MenAtArms
                && _blocks.TryGetValue(other.Id, out var b) && b.Role == ArrayRole.Reserve && !b.OwnFight
                && b.EdgeTask == null
                && TheFrontItBacks(b, other) is { } f && f.Id == ahead.Id
                && !(Distance(f.Front, ahead.Front) > 12f))
                units.Add(other);
        }
        var self = regiment;
        if (!units.Any(r => r.Id == self.Id))
            units.Add(self);
        // Units furthest ahead come first, then by Across, then by Id, so earlier units claim
        // their posts and later ones are pushed back behind them.
        units = [.. units.OrderByDescending(r => _blocks[r.Id].Ahead).ThenBy(r => _blocks[r.Id].Across).ThenBy(r => r.Id)];
        var lineAcross = _blocks.TryGetValue(ahead.Id, out var spacing)
            ? spacing.Across
            : Dot(Minus(ahead.Front, _anchor), Right);
        foreach (var unit in units)
        {
            var held = _blocks[unit.Id];
            // Each unit's offset across is set once per front and then kept: its Across less the
            // front's. A lone supporter sits straight behind, at 0.
            if (held.SupportFront != ahead.Id || float.IsNaN(held.SupportAcross))
            {
                held.SupportFront = ahead.Id;
                held.SupportAcross = units.Count == 1 ? 0f : held.Across - lineAcross;
            }
        }
        var taken = new List<AdvanceBody>();
        foreach (var unit in units)
        {
            var across = _blocks[unit.Id].SupportAcross;
            // reach starts 4 behind the front's rear, as a negative distance along its facing; a
            // depth of 10 gives -14.
            var reach = -(ahead.Depth + 4f);
            var obstacles = new List<AdvanceBody>();
            foreach (var mate in _own)
            {
                if (mate.Id != unit.Id && mate.Kind != ArrayKind.Horse)
                    obstacles.Add(BodyOf(mate));
            }
            if (_allies is not null)
                obstacles.AddRange(_allies);
            foreach (var pursuer in _blocks.Values)
                if (pursuer.Id != unit.Id && pursuer.EdgeTask?.Route is {} route) obstacles.Add(route.Ground);
            obstacles.AddRange(taken);
            // Obstacles are visited starting with the one whose rear edge is furthest forward, so
            // each push can only move reach further back.
            foreach (var other in obstacles.Where(o => o.Men > 0 && Readable(o))
                                           .OrderByDescending(o => Dot(Minus(Centre(o), ahead.Front), facing) - HalfAlong(o, facing)))
            {
                var across2 = Minus(Centre(other), ahead.Front);
                // Skips anything that does not overlap sideways, allowing 4 of room beyond the two
                // half-widths.
                if (Math.Abs(Dot(across2, right) - across) >= unit.Width / 2f + HalfAlong(other, right) + 4f)
                    continue;
                var otherAlong = Dot(across2, facing);
                var otherReach = HalfAlong(other, facing);
                // Skips anything not overlapping the span from reach back to reach minus the
                // unit's depth, again with 4 of room; otherwise the post moves to 4 behind its
                // rear. Example: reach -14, depth 8, an obstacle centred at -20 with half depth 5
                // spans -25 to -15 and overlaps, so reach becomes -29.
                if (reach <= otherAlong - otherReach - 4f
                    || reach - unit.Depth >= otherAlong + otherReach + 4f)
                    continue;
                reach = otherAlong - otherReach - 4f;
            }
            var post = Along(Along(ahead.Front, right, across), facing, reach);
            var body = BodyOf(unit);
            body.Facing = facing;
            var safe = LocalFootAssault.ClearRoute(body, post, obstacles);
            // The unit is recorded at its post when the route is clear, else where it stands, so
            // later units in the column keep off that spot.
            var placed = body;
            placed.Front = safe ? post : unit.Front;
            placed.Facing = safe ? facing : unit.Facing;
            taken.Add(placed);
            if (unit.Id == regiment.Id)
            {
                place = post;
                return safe;
            }
        }
        return false;
    }

    private bool AnotherGetsThereSooner(Block block, in BrainRegiment regiment, AdvanceBody foe)
    {
        // A block on the second line never defers, and one that has left the foe to others for 3 s
        // stops deferring. LeavesItSince is stamped the first time it defers and cleared by
        // SetOut.
        if (block.SecondLine || !float.IsNaN(block.LeavesItSince) && _now - block.LeavesItSince >= 3f)
            return false;
        // Times are gap over pace, with pace floored at 1. Example: gap 60 at pace 2 gives 30;
        // another unit at gap 40 and pace 2 gives 20, and 20 + 2 < 30, so this block leaves the
        // foe to it.
        var theirPace = RegimentAdvance.Gap(BodyOf(regiment), foe) / Math.Max(1f, regiment.Pace);
        foreach (var other in _own)
        {
            // The other unit must be a committed, idle, unfought reserve foot unit of 10 or more
            // men that is not resting and has not just given this foe up.
            if (other.Id == regiment.Id || !other.Ours || !IsFoot(other) || other.Fighting || other.Men < 10
                || !_blocks.TryGetValue(other.Id, out var mine)
                || mine.Role != ArrayRole.Reserve || !mine.Committed || mine.EdgeTask != null || mine.OwnFight
                || mine.SecondLine || mine.ToItsEnd || mine.FootHandoffTarget >= 0 || Rests(mine)
                || JustGaveUp(mine, foe.Id) || JustGaveUpBacking(mine, foe.Id) || Needs(mine, other) != null
                || RegimentAdvance.Gap(BodyOf(other), foe) / Math.Max(1f, other.Pace) + 2f >= theirPace)
                continue;
            block.LeavesItSince = float.IsNaN(block.LeavesItSince) ? _now : block.LeavesItSince;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the nearest enemy foot body under 90 away that reaches past an end of our line, as a
    /// CutsOff task.
    /// </summary>
    private ReserveTask? ComingRound(Block block, in BrainRegiment regiment, AdvanceBody own)
    {
        // Measures the line's extent across from Array-role foot units, with nearest holding the
        // most forward front. With no such units, lineLeft stays above lineRight and null is
        // returned.
        var lineLeft = float.MaxValue;
        var lineRight = float.MinValue;
        var nearest = float.MinValue;
        foreach (var ours in _own)
        {
            if (!IsFoot(ours) || !_blocks.TryGetValue(ours.Id, out var line) || line.Role != ArrayRole.Array) continue;
            var across = Minus(ours.Front, _anchor);
            var along = Dot(across, Right);
            lineLeft = Math.Min(lineLeft, along - ours.Width / 2f);
            lineRight = Math.Max(lineRight, along + ours.Width / 2f);
            nearest = Math.Max(nearest, Dot(across, _forward));
        }
        if (lineLeft > lineRight) return null;
        ReserveTask? pick = null;
        var best = 90f;
        foreach (var foe in _targets)
        {
            // Only unengaged foot of 4 or more men that are not leaving, given up or claimed by
            // another block are considered.
            if (foe.Riders || foe.Men < 4 || MenOn(foe) > 0 || GoingAway(foe.Id) || JustGaveUp(block, foe.Id) || Claimed(foe.Id, block))
                continue;
            var across = Minus(Centre(foe), _anchor);
            var along = Dot(across, Right);
            var half = HalfAlong(foe, Right);
            // Foes lying wholly within the line's width plus 5 on each side, or more than 8 beyond
            // its most forward front, are skipped.
            if (along + half <= lineRight + 5f && along - half >= lineLeft - 5f || Dot(across, _forward) > nearest + 8f)
                continue;
            // The side is the half of the line the foe's centre is on. A block bound to an end
            // takes only its own side, and no block takes a side another tasked block holds.
            var side = along > (lineLeft + lineRight) / 2 ? 1 : -1;
            if (block.End != 0 && block.End != side || AnothersEndAt(side, block)) continue;
            var gap = RegimentAdvance.Gap(own, foe);
            if (gap >= best || !OpenTo(own, foe) || GoneBeforeItGetsThere(foe, gap, regiment.Pace) || AnotherGetsThereSooner(block, regiment, foe)) continue;
            best = gap;
            pick = new ReserveTask(ReserveTaskKind.CutsOff, foe.Id, null);
        }
        return pick;
    }

    private bool AnothersEndAt(int side, Block block)
    {
        // True if any other block bound to that end has a task.
        foreach (var other in _blocks.Values)
            if (!ReferenceEquals(other, block) && other.End == side && other.EdgeTask != null) return true;
        return false;
    }

    /// <summary>
    /// Picks the nearest engaged foot enemy, under 60 away, with an open side this body can reach;
    /// the task carries the face it hits.
    /// </summary>
    private ReserveTask? AGap(Block block, in BrainRegiment regiment, AdvanceBody own)
    {
        ReserveTask? pick = null;
        var best = 60f;
        foreach (var foe in _targets)
        {
            if (foe.Riders || foe.Men < 4 || MenOn(foe) <= 0 || GoingAway(foe.Id) || JustGaveUp(block, foe.Id) || Claimed(foe.Id, block))
                continue;
            if (OpenSideOf(own, foe) is not { } side) continue;
            var place = side.Item1;
            var gap = Distance(own.Front, place);
            if (gap >= best || GoneBeforeItGetsThere(foe, gap, regiment.Pace) || AnotherGetsThereSooner(block, regiment, foe)) continue;
            best = gap;
            pick = new ReserveTask(ReserveTaskKind.Gap, foe.Id, default) { Face = side.Item2 };
        }
        return pick;
    }

    /// <summary>
    /// The side of <paramref name="foe"/> that is open: the place a body can come up to it and hit it,
    /// and the side it is hit on.
    /// </summary>
    private (Spot, InfantryContactFace)? OpenSideOf(AdvanceBody own, AdvanceBody foe)
    {
        // Tries both flanks: a spot at the foe's mid-depth, 3 beyond its half width, with this
        // body turned to face inward.
        var unit = Unit(foe.Facing);
        var side = new Spot(unit.Y, -unit.X);
        (Spot, InfantryContactFace)? pick = null;
        var best = float.MaxValue;
        for (var s = -1; s <= 1; s += 2)
        {
            var place = Along(Along(foe.Front, unit, -foe.Depth / 2f), side, s * (foe.Width / 2f + 3f));
            var body = own;
            body.Front = place;
            body.Facing = new Spot(-side.X * s, -side.Y * s);
            var gap = Distance(own.Front, place);
            // A side is refused when the route is blocked by friends, when the placed body comes
            // within 3 of another target, or when another foot target blocks the route. The nearer
            // open side wins.
            if (gap >= best || !LocalFootAssault.ClearRoute(own, place, _friends))
                continue;
            var clear = true;
            foreach (var other in _targets)
            {
                if (other.Id == foe.Id) continue;
                if (RegimentAdvance.Gap(body, other) <= 3f
                    || (!other.Riders && !LocalFootAssault.ClearRoute(own, place, new[] { other })))
                {
                    clear = false;
                    break;
                }
            }
            if (!clear) continue;
            best = gap;
            // s = +1 is the side along (facing.Y, -facing.X), and it is reported as the Right
            // face.
            pick = (place, s > 0 ? InfantryContactFace.Right : InfantryContactFace.Left);
        }
        return pick;
    }

    private void SetOut(Block block, in BrainRegiment regiment, AdvanceBody ahead, ReserveTask task)
    {
        // Committing a task clears the leaving and held-up clocks and stops backing. It binds the
        // block to the army side of the route's edge (0 without a route), then announces the task
        // and carries it out at once.
        block.LeavesItSince = float.NaN;
        block.HeldUpSince = float.NaN;
        block.EdgeTask = task;
        block.StopsBacking();
        block.End = task.Route is { } route ? ArmySide(route.Edge) : 0;
        SayReserve(SayTheTask(regiment, ahead, task));
        CarryOut(block, regiment, task);
    }

    /// <summary>
    /// Returns a reason the front needs backing, or null.
    /// </summary>
    private string? NeedsBackingUp(AdvanceBody front)
    {
        foreach (var other in _own)
        {
            // An own regiment matching both the front's Id and its place (within 0.01) is judged
            // by Needs on its block.
            if (other.Id != front.Id || Distance(other.Front, front.Front) >= 0.01f || !_blocks.TryGetValue(other.Id, out var block)) continue;
            return Needs(block, other);
        }
        // With a side that is not alone, the reason comes from that side's Needing list.
        if (_side is { Alone: false })
            return !_side.Needing.Contains(front.Id) ? null : "is losing men fast or down to half";
        // Otherwise enemy men in melee within 8 are counted. A front of 100 needs backing against
        // 125 of them, but not against 124.
        var outnumbered = 0;
        foreach (var enemy in _melee)
            outnumbered += RegimentAdvance.Gap(front, enemy.Body) <= 8f ? enemy.Body.Men : 0;
        return outnumbered < front.Men * 1.25f ? null :
            $"is outnumbered where it fights, {outnumbered} of his on its {front.Men}";
    }

    private static string? Needs(Block block, in BrainRegiment regiment)
    {
        // Fast losses are reported first. Otherwise a regiment counts as down to half: StartMen
        // 200 with 90 men and 5 coming gives 95, which is not above 100, so a reason is returned.
        // A StartMen of 0 or less never counts.
        if (block.Losses.Fast())
        {
            var (lost, from, _) = block.Losses.Lately();
            return $"has lost {lost} of its {from} men in the last 15 s";
        }
        var left = regiment.Men + regiment.Coming;
        return block.StartMen <= 0 || left > block.StartMen * 0.5f ? null :
            $"is down to {left} of the {block.StartMen} men it set out with";
    }

    private bool TakesAFreeUnit(Block block, in BrainRegiment regiment, AdvanceBody own, AdvanceBody ahead)
    {
        // The block must be a reserve, not drawn up, and past first contact by 5 s if GoesFree,
        // else 15 s. Searches are 3 s apart, and none runs within 15 s of being held up or giving
        // up.
        if (block.Role != ArrayRole.Reserve || _asDrawnUp || float.IsNaN(_firstContact) || _now - _firstContact < (GoesFree(block) ? 5f : 15f) || _now - block.LookedForFreeAt < 3f
            || (!float.IsNaN(block.HeldUpSince) && _now - block.HeldUpSince < 15f)
            || (!float.IsNaN(block.GaveUpAt) && _now - block.GaveUpAt < 15f))
            return false;
        var meAtArms = _tactics >= 30;
        ReserveTask? best = null;
        var bestGap = float.MaxValue;
        foreach (var foe in _bodies)
        {
            // Candidates are readable unmounted bodies of 4 or more men, not leaving, not given
            // up, whose nearest point is within 330.
            if (foe.Riders || foe.Men < 4 || !Readable(foe) || GoingAway(foe.Id) || JustGaveUp(block, foe.Id) || Distance(own.Front, NearestOfIt(foe, own.Front)) > 330f)
                continue;
            if (WayTo(foe, own, meAtArms) is not { } round) continue;
            // A route going behind the foe must match the block's end and must not use an end
            // another block holds.
            if (round.Behind is not null && (block.End != 0 && ArmySide(round.Edge) != block.End || AnothersEnd(round.Edge, block))) continue;
            var trail = RegimentAdvance.Gap(round.Ground, foe);
            var met = MenOn(foe);
            // Engaged foes are taken only by a route behind them that ends within 45.
            if (met > 0 && (trail > 45f || round.Behind is null)) continue;
            // Score is run plus trail, plus 150 if claimed, 1000 if partly engaged, and 2000 if
            // the men on it match or pass its own. Run 80 and trail 10 score 90 on a free foe but
            // 1090 on a partly engaged one, so free foes win.
            var score = round.Run + trail + (Claimed(foe.Id, block) ? 150f : 0f)
                        + (met <= 0 ? 0f : met < foe.Men ? 1000f : 2000f);
            if (score >= bestGap || GoneBeforeItGetsThere(foe, round.Run + trail, regiment.Pace)) continue;
            bestGap = score;
            // Kind is Riders for engaged foes, else Shooters, enemy men-at-arms or Infantry.
            best = new ReserveTask(met > 0 ? ReserveTaskKind.Riders : IsShooter(foe) ? ReserveTaskKind.Shooters
                                   : _hisMenAtArms.Contains(foe.Id) ? ReserveTaskKind.MenAtArms : ReserveTaskKind.Infantry,
                                   foe.Id, round);
        }
        if (best is null)
        {
            // An empty search is stamped so that the next search waits 3 s.
            block.LookedForFreeAt = _now;
            return false;
        }
        FreeUnitsTaken++;
        SetOut(block, regiment, ahead, best);
        return true;
    }
}
