/*
 * Chooses what a foot block does while the army closes: front blocks pick or keep a foe to go in
 * at, and reserve and free blocks are driven through their AdvancingRegiment or sent in after
 * standing idle. Geometry helpers project bodies onto `_forward` and `Right` to measure lanes,
 * sideways room and how much of a block's path its own friends cover. Shared scratch lists
 * (`_friends`, `_coversIt`, `_claims`, approach obstacles) are refilled by the Fill* calls and
 * read by the checks that follow, so each Fill must run before those checks. Order emission goes
 * through `Emit`, and the public counters are summed from per-tick deltas of each block's advance
 * state.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Returns the foe a front block goes in at, or null. A kept foe (`WentInAt`) is dropped
        /// when friends block the way or it has stayed beyond 60 for 3 s. A new candidate replaces
        /// it only if it is at least 10 closer. `friendInTheWay` ends true only when no foe is
        /// returned and some foe was passed over because friends stood in the way.
        /// </summary>
        private AdvanceBody? GoesInAt(Block block, AdvanceBody body, out bool friendInTheWay)
        {
            friendInTheWay = false;
            // Only front blocks, in the closing phase and not between waves, pick a foe here.
            if (_phase != ArmyPhase.Closing || _betweenWaves || block.Role != ArrayRole.Front)
            {
                return null;
            }
            // `_friends` must be filled before `ThroughOurs`, which reads it through `BehindOurs`.
            FillFriends(block.Id);
            AdvanceBody? wentAt = FootTarget(block.WentInAt);
            if (wentAt is { } him)
            {
                if (ThroughOurs(block, body, him))
                {
                    friendInTheWay = true;
                    wentAt = null;
                }
                else if (RegimentAdvance.Gap(body, him) <= 60f)
                {
                    block.LostHimSince = float.NaN;
                }
                else if (float.IsNaN(block.LostHimSince))
                {
                    block.LostHimSince = _now;
                }
                else if (_now - block.LostHimSince >= 3f)
                {
                    wentAt = null;
                }
            }
            // Bar a new candidate must beat. With a kept foe at gap 30, a candidate must be within
            // 20; with none kept, within 45.
            float within = wentAt is { } kept ? RegimentAdvance.Gap(body, kept) - 10f : 45f;
            AdvanceBody? nearer = null;
            foreach (AdvanceBody candidate in _targets)
            {
                // The kept foe is skipped here, so only other foot bodies of at least 4 men inside
                // the charge lane compete.
                if (!candidate.Riders && candidate.Men >= 4 && candidate.Id != block.WentInAt && Readable(candidate) && InChargeLane(body, candidate))
                {
                    float gap = RegimentAdvance.Gap(body, candidate);
                    // Each accepted candidate lowers `within` to its own gap, so the loop ends
                    // holding the nearest one within both bars.
                    if (!(gap > within || gap > 45f))
                    {
                        // A nearer foe reachable only through our own men is not taken, but the
                        // blockage is reported.
                        if (ThroughOurs(block, body, candidate))
                        {
                            friendInTheWay = true;
                        }
                        else
                        {
                            within = gap;
                            nearer = candidate;
                        }
                    }
                }
            }
            // A nearer candidate wins over the kept foe; with neither, the block has nothing to go
            // in at.
            if (!((nearer ?? wentAt) is { } goesIn))
            {
                return null;
            }
            // A foe was found, so any blockage met on other candidates no longer matters to the
            // caller.
            friendInTheWay = false;
            block.GoesInAt = goesIn.Id;
            // Switching foe resets the lost timer and the last gap, so `ChargesFrom` does not
            // measure closing speed against the old foe.
            if (goesIn.Id != block.WentInAt)
            {
                block.LostHimSince = float.NaN;
                block.WasOff = float.NaN;
            }
            return goesIn;
        }

        private void RunsIn(Block block, AdvanceBody body, AdvanceBody foe)
        {
            // Moves to the spot lined up on the foe, carried 8 further along `_forward` so the
            // block runs on past his front.
            Emit(block, ArmyOrderKind.Move, Along(UpTo(block, body, foe), _forward, 8f), FacingOf(block), false, -1, false, true, false, 0f, false, false);
        }

        /// <summary>
        /// Returns the point the block's front should reach to meet the foe. The front slides
        /// sideways only until it lines up with the foe's nearer side, limited by neighbours, and
        /// moves forward to the foe's front but never back. Example: the foe's centre lies 12 to
        /// the right and his half-width is 5, so the shift is 7; at 3 to the right it is 0.
        /// </summary>
        private Spot UpTo(Block block, AdvanceBody body, AdvanceBody foe)
        {
            float across = Dot(Minus(Centre(foe), body.Front), Right);
            float half = HalfAlong(foe, Right);
            float shift = across > half ? across - half : across < -half ? across + half : 0f;
            return Along(Along(body.Front, Right, ClearOfThoseBeside(block, body, shift)), _forward, Math.Max(0f, Dot(Minus(foe.Front, body.Front), _forward)));
        }

        /// <summary>
        /// True when the foe is not already in reach (gap over 4.5) and friends cover at least half
        /// our frontage on the way to the meeting point.
        /// </summary>
        private bool ThroughOurs(Block block, AdvanceBody body, AdvanceBody foe)
        {
            return RegimentAdvance.Gap(body, foe) > 4.5f && BehindOurs(body, UpTo(block, body, foe)) >= 0.5f;
        }

        /// <summary>
        /// Returns the fraction, 0 to 1, of our frontage that friendly bodies cover along the
        /// corridor from our front to `to`. Each friend's span is shifted by how far the corridor
        /// has drifted sideways at that friend's depth. The spans are then merged, so overlaps
        /// count once.
        /// </summary>
        private float BehindOurs(AdvanceBody body, Spot to)
        {
            Spot side = Right;
            AdvanceBody flat = body;
            // Depth is zeroed on a copy so `HalfAlong` measures the front's half-width without the
            // ranks behind.
            flat.Depth = 0f;
            float half = HalfAlong(flat, side);
            float ahead = Dot(Minus(to, body.Front), _forward);
            float across = Dot(Minus(to, body.Front), side);
            // A point not ahead, or a frontage of no width, counts as uncovered.
            if (ahead <= 0f || half <= 0f)
            {
                return 0f;
            }
            // `_coversIt` is a reused scratch list, so each call starts it empty.
            _coversIt.Clear();
            foreach (AdvanceBody friend in _friends)
            {
                if (friend.Men > 0 && Readable(friend) && PartAhead(friend, body.Front, ahead, out float left, out float right, out float depth))
                {
                    // The corridor slides sideways in proportion to depth. Example: the target is
                    // 20 ahead and 6 across, and a friend sits at depth 10, so its span is read 3
                    // further left.
                    float drift = across * Math.Max(0f, Math.Min(1f, depth / ahead));
                    float start = Math.Max(-half, left - drift);
                    float end = Math.Min(half, right - drift);
                    if (end > start)
                    {
                        _coversIt.Add((start, end));
                    }
                }
            }
            // Sorting by start lets a single sweep merge overlapping spans.
            _coversIt.Sort((one, other) => one.Item1.CompareTo(other.Item1));
            float covered = 0f;
            float reach = float.NegativeInfinity;
            foreach ((float start, float end) in _coversIt)
            {
                // Example: half is 5, spans are (−5, 1) then (−1, 3). The first adds 6 and reach
                // becomes 1; the second adds 3 − 1 = 2. That gives 8 / 10 = 0.8.
                covered += Math.Max(0f, end - Math.Max(reach, start));
                reach = Math.Max(reach, end);
            }
            return covered / (2f * half);
        }

        /// <summary>
        /// Cuts the body's rectangle to the band between 0 and `until` ahead of `from` along
        /// `_forward`. It returns the band part's left and right extent across `Right`, and `depth`
        /// as the midpoint of the ahead values it touched. It is false when no part of the
        /// rectangle lies in the band.
        /// </summary>
        private bool PartAhead(AdvanceBody body, Spot from, float until, out float left, out float right, out float depth)
        {
            left = float.MaxValue;
            right = float.MinValue;
            float nearest = float.MaxValue;
            float farthest = float.MinValue;
            Spot facing = Unit(body.Facing);
            Spot side = new Spot(facing.Y, -facing.X);
            Spot across = Right;
            // Each edge runs from one corner to the next; corner 4 wraps to corner 0 inside
            // `Corner`.
            for (int corner = 0; corner < 4; corner++)
            {
                Spot here = Corner(body, facing, side, corner);
                Spot next = Corner(body, facing, side, corner + 1);
                float hereAcross = Dot(Minus(here, from), across);
                float hereAhead = Dot(Minus(here, from), _forward);
                float nextAcross = Dot(Minus(next, from), across);
                float nextAhead = Dot(Minus(next, from), _forward);
                for (int cut = 0; cut < 3; cut++)
                {
                    // Cut 0 takes the corner itself; cuts 1 and 2 take where the edge crosses the
                    // near line (0) and the far line (`until`).
                    float line = cut == 0 ? hereAhead : cut == 1 ? 0f : until;
                    // The corner counts only if it lies inside the band. A crossing counts only if
                    // the two ends lie on opposite sides of the line, which also keeps the
                    // division below from hitting a zero denominator.
                    if (!(cut == 0 ? hereAhead < 0f || hereAhead > until : (hereAhead < line) == (nextAhead < line)))
                    {
                        float at = cut == 0 ? hereAcross : hereAcross + (nextAcross - hereAcross) * (line - hereAhead) / (nextAhead - hereAhead);
                        left = Math.Min(left, at);
                        right = Math.Max(right, at);
                        nearest = Math.Min(nearest, line);
                        farthest = Math.Max(farthest, line);
                    }
                }
            }
            // With nothing recorded, `left` stays at `float.MaxValue` above `right`, so the result
            // is false whatever `depth` holds.
            depth = (nearest + farthest) / 2f;
            return right > left;
        }

        /// <summary>
        /// Gives corners in order: front on the minus side (0), front on the plus side (1), back on
        /// the plus side (2), back on the minus side (3). `&amp; 3` maps 4 back to 0 so the four
        /// edges close the loop.
        /// </summary>
        private static Spot Corner(AdvanceBody body, Spot facing, Spot side, int corner)
        {
            float across = body.Width / 2f * ((corner & 3) == 0 || (corner & 3) == 3 ? -1f : 1f);
            float back = (corner & 3) < 2 ? 0f : body.Depth;
            return Along(Along(body.Front, side, across), facing, -back);
        }

        /// <summary>
        /// Limits a wanted sideways shift by the other front foot blocks and returns it with its
        /// sign kept. Toward a neighbour, the block may take at most half of the gap beyond a
        /// spacing of 3: a gap of 11 allows (11 − 3) / 2 = 4. A neighbour on the far side within 12
        /// and in the same row allows only 6 − gap, so a gap of 2 allows 4 and a gap of 6 or more
        /// allows none.
        /// </summary>
        private float ClearOfThoseBeside(Block block, AdvanceBody body, float side)
        {
            // No shift wanted means none to limit.
            if (side == 0f)
            {
                return 0f;
            }
            Spot centre = Centre(body);
            float half = HalfAlong(body, Right);
            float room = Math.Abs(side);
            foreach (BrainRegiment other in _own)
            {
                if (other.Id != block.Id && IsFoot(in other) && _blocks.TryGetValue(other.Id, out Block theirs) && theirs.Role == ArrayRole.Front)
                {
                    AdvanceBody beside = BodyOf(in other);
                    float offset = Dot(Minus(Centre(beside), centre), Right);
                    float gap = Math.Abs(offset) - half - HalfAlong(beside, Right);
                    if (offset * side > 0f)
                    {
                        room = Math.Min(room, Math.Max(0f, gap - 3f) / 2f);
                    }
                    else if (gap <= 12f && SameRow(body, beside))
                    {
                        room = Math.Min(room, Math.Max(0f, 6f - gap));
                    }
                }
            }
            return side > 0f ? room : -room;
        }

        /// <summary>
        /// True when the two fronts, measured along `_forward` from `_anchor`, fall within each
        /// other's depth, with depth taken as at least 1. Example: fronts at 10 and 12, depths 3
        /// and 4: 10 &gt; 12 − 4 and 12 &gt; 10 − 3, so they share a row.
        /// </summary>
        private bool SameRow(AdvanceBody one, AdvanceBody other)
        {
            float first = Dot(Minus(one.Front, _anchor), _forward);
            float second = Dot(Minus(other.Front, _anchor), _forward);
            return first > second - Math.Max(1f, other.Depth) && second > first - Math.Max(1f, one.Depth);
        }

        /// <summary>
        /// Returns the gap at which a block charges its foe: 10, plus 1.5 times the closing speed
        /// capped at 10, never above 20. It also stores this gap and time, so speed is measured
        /// between successive calls. Example: 30 at time 5 and 24 at time 6 give a speed of 6 and a
        /// charge gap of 19.
        /// </summary>
        private float ChargesFrom(Block block, float gap)
        {
            // No earlier reading, or no time passed, gives speed 0; a widening gap is also held at
            // 0.
            float closing = float.IsNaN(block.WasOff) || _now <= block.WasOffAt ? 0f : Math.Max(0f, (block.WasOff - gap) / (_now - block.WasOffAt));
            block.WasOff = gap;
            block.WasOffAt = _now;
            return Math.Min(20f, 10f + Math.Min(closing, 10f) * 1.5f);
        }

        /// <summary>
        /// Returns the id of the foe to charge, or −1. The given foe is charged once inside its
        /// charge gap. Otherwise the block takes the nearest catchable foot body of at least 4 men
        /// within 4.5.
        /// </summary>
        private int WhoItCharges(Block block, AdvanceBody body, AdvanceBody? foe)
        {
            if (foe is { } him)
            {
                float gap = RegimentAdvance.Gap(body, him);
                if (gap <= ChargesFrom(block, gap))
                {
                    return him.Id;
                }
            }
            float reach = 4.5f;
            int target = -1;
            float closest = float.MaxValue;
            // Keeps the closest candidate seen; later ones replace it only when strictly closer.
            for (int i = 0; i < _targets.Count; i++)
            {
                AdvanceBody candidate = _targets[i];
                if (!candidate.Riders && candidate.Men >= 4 && RegimentAdvance.Catchable(candidate))
                {
                    float gap = RegimentAdvance.Gap(body, candidate);
                    if (gap <= (candidate.Riders ? 4.5f : reach) && gap < closest)
                    {
                        if (gap <= 4.5f || InChargeLane(body, candidate) || !AnotherFrontMeets(body.Id, candidate, reach))
                        {
                            target = candidate.Id;
                            closest = gap;
                        }
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// True when another of our front blocks that is not held and has at least 4 men holds the
        /// enemy inside its lane and within `chargeLine`.
        /// </summary>
        private bool AnotherFrontMeets(int id, AdvanceBody enemy, float chargeLine)
        {
            foreach (BrainRegiment other in _own)
            {
                if (other.Id != id && other.Ours && !other.Held && other.Men >= 4 && _blocks.TryGetValue(other.Id, out Block theirs) && theirs.Role == ArrayRole.Front)
                {
                    AdvanceBody front = BodyOf(in other);
                    if (InChargeLane(front, enemy) && RegimentAdvance.Gap(front, enemy) <= chargeLine)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the enemy's far side is not behind our front and his centre lies sideways
        /// within our half-width plus 3 plus his half-width. Example: half-widths 10 and 5 allow
        /// his centre up to 18 to either side.
        /// </summary>
        private bool InChargeLane(AdvanceBody body, AdvanceBody enemy)
        {
            Spot toHim = Minus(Centre(enemy), body.Front);
            return Dot(toHim, _forward) + HalfAlong(enemy, _forward) >= 0f && Math.Abs(Dot(toHim, Right)) <= HalfAlong(body, Right) + 3f + HalfAlong(enemy, Right);
        }

        /// <summary>
        /// Gives the width the block advances at. A positive edge-task width wins. Otherwise the
        /// block's own width applies, unless that is unset (NaN) or the block is a second line,
        /// when the body is returned unchanged.
        /// </summary>
        private static AdvanceBody AtItsOwnWidth(Block block, AdvanceBody body)
        {
            ReserveTask task = block.EdgeTask;
            // `!(task.Width > 0f)` also treats a NaN width as no width.
            if (task == null || !(task.Width > 0f))
            {
                if (float.IsNaN(block.OwnWidth) || block.SecondLine)
                {
                    return body;
                }
                AdvanceBody own = body;
                own.Width = block.OwnWidth;
                return own;
            }
            return AtWidth(body, task.Width);
        }

        /// <summary>
        /// Issues this tick's order for a block moving freely. Earlier branches win and return:
        /// handoff recovery, standing-too-long checks, then close support. After that the block's
        /// AdvancingRegiment is ticked and its counters summed. Handoff waypoints, a long-refused
        /// target, approaches and charge upkeep may override the advance's order; if none does,
        /// that order is emitted.
        /// </summary>
        private void OrderFree(Block block, in BrainRegiment regiment)
        {
            AdvanceBody body = AtItsOwnWidth(block, BodyOf(in regiment));
            // A pending handoff recovery that emits an order ends the tick.
            if (block.FootHandoffRecovery && FootTarget(block.FootHandoffTarget) is { } recoverTarget && CarryFootHandoffRecovery(block, regiment, body, recoverTarget, true))
            {
                return;
            }
            // `StoodLongEnough` may itself emit a charge, so a true result ends the tick.
            if (StoodLongEnough(block, regiment, body))
            {
                return;
            }
            GoesBackBehindTheLine(block, regiment, body);
            // Idle means a reserve block of men-at-arms, or of foot that goes to its end, stands
            // second line or holds an edge task.
            bool idle = block.Role == ArrayRole.Reserve && (regiment.Kind == ArrayKind.MenAtArms || (IsFoot(regiment) && (block.ToItsEnd || block.SecondLine || block.EdgeTask != null)));
            // Backing up needs all of these: an idle block not in its own fight with no supported
            // target, whose last order was not a charge, behind a front that needs backing within
            // 30, with no enemy within 4.5 of the handoff.
            bool backing = idle && !block.OwnFight && !regiment.SupportedFootTarget.HasValue && (!block.HasGiven || block.GivenKind != ArmyOrderKind.Charge) && TheFrontItBacks(block, regiment, false) is { } front && NeedsBackingUp(front) != null && RegimentAdvance.Gap(body, front) <= 30f && !EnemyNearFootHandoff(body, 4.5f);
            bool assaultFoot = idle && !block.OwnFight && (regiment.AssaultFoot || backing || block.ToItsEnd || block.SecondLine || block.EdgeTask != null);
            if (assaultFoot)
            {
                ClearFootHandoff(block);
            }
            if (assaultFoot && OrderCloseSupport(block, regiment))
            {
                return;
            }
            // The advance is created once and kept across ticks; it carries the counters read
            // below.
            block.Advance ??= new AdvancingRegiment();
            // A committed reserve foot block in a live closing phase keeps its reform facing;
            // `turned` also shapes the reform order further down.
            bool turned = _phase == ArmyPhase.Closing && !_asDrawnUp && !_fallingBack && !_betweenWaves && block.Role == ArrayRole.Reserve && block.Committed && !block.BreaksOff && IsFoot(regiment);
            block.Advance.KeepsReformFacing = turned;
            // `_friends` and `_claims` must be filled here because the situation below is built
            // from them.
            FillFriends(regiment.Id);
            FillClaims(block);
            // Once set, `GoesAnyway` stays set; it turns on after 15 s standing while reforming.
            block.GoesAnyway = block.GoesAnyway || (block.Advance.Reforming && block.StoodFor >= 15f);
            // The press-on flag is true when only his archers are left, the army is at rest, or
            // the block goes anyway.
            AdvanceSituation situation = new AdvanceSituation(body, _foot, _friends, TargetsFor(block), _claims, _tactics, OnlyHisArchersAreLeft() || _atRest || block.GoesAnyway, _plan?.LapsTheEndsAt, _side != null && _side.Gate != default);
            if (block.OwnFight)
            {
                // A block in its own fight advances without the army's tactics.
                situation = situation with { Tactics = null };
            }
            // Counters are read before `Tick` so the change it makes can be added to the army
            // totals.
            int backedUp = block.Advance.BackedUp;
            int wentRound = block.Advance.WentRound;
            int leftToOthers = block.Advance.LeftToOthers;
            int reformedHere = block.Advance.Reformed;
            int wasTarget = block.Advance.Target;
            bool approachClear = false;
            // Route clearance is checked only when the handoff target is the advance's target, no
            // waypoint is set and no foot target is supported.
            if (block.FootHandoffTarget >= 0 && block.FootHandoffTarget == block.Advance.Target && !block.FootHandoffWaypoint.HasValue && !regiment.SupportedFootTarget.HasValue)
            {
                FillApproachFriends(regiment);
                approachClear = ClearFootHandoffRoute(body, body.Front) && !EnemyNearFootHandoff(body, 8f);
            }
            AdvanceOrder next = block.Advance.Tick(_now, in situation, false, approachClear);
            BackedUpTheMiddle += block.Advance.BackedUp - backedUp;
            WentRoundTheEnd += block.Advance.WentRound - wentRound;
            LeftToOthers += block.Advance.LeftToOthers - leftToOthers;
            ReformedInHand += block.Advance.Reformed - reformedHere;
            if (block.Advance.LeftToOthers > leftToOthers && wasTarget >= 0)
            {
                // Ids shown are one-based; the enemy id is reduced modulo 100 first.
                _composureNews.Add($"group {regiment.Id + 1} ({regiment.Men}) leaves enemy group {wasTarget % 100 + 1} to ours already finishing it");
            }
            if (block.Advance.Reformed > reformedHere)
            {
                _composureNews.Add($"group {regiment.Id + 1} ({regiment.Men}) re-forms where it stands: all of him near it is in hand");
            }
            block.Target = block.Advance.Target;
            // When the advance switches target, the old handoff and approach state no longer
            // applies.
            if (block.FootHandoffTarget >= 0 && block.FootHandoffTarget != block.Target)
            {
                ResetFootHandoffState(block);
                block.ApproachTarget = -1;
                block.ApproachSpan = null;
            }
            // With a handoff waypoint toward its foot target at a gap between 4.5 and 60, the
            // block takes one routed step and ends the tick.
            if (block.FootHandoffTarget == block.Target && block.FootHandoffWaypoint.HasValue && FootTarget(block.Target) is { } handoffWaypointTarget)
            {
                double gapToFoot = RegimentAdvance.Gap(body, handoffWaypointTarget);
                if (gapToFoot > 4.5f && gapToFoot <= 60f)
                {
                    FillApproachFriends(regiment);
                    if (TryFootHandoffRoute(block, body, handoffWaypointTarget, true, !regiment.SupportedFootTarget.HasValue, out Spot handoffStep))
                    {
                        Emit(block, ArmyOrderKind.Move, handoffStep, regiment.Facing, false, -1, false, true, true, 0f, false, false);
                        return;
                    }
                }
            }
            // For a target refused for long: charge when in reach (4.5), else move to its nearest
            // corner if the route and the formed envelope there are clear, else approach, else
            // stand.
            if (block.Target >= 0 && RefusedLong(block) && FootTarget(block.Target) is { } refusedTarget)
            {
                if (RegimentAdvance.Gap(body, refusedTarget) <= 4.5f)
                {
                    ResetFootHandoffState(block);
                    block.State = BlockState.Charging;
                    block.ChargedAt = _now;
                    block.RefusedSince = float.NaN;
                    Emit(block, ArmyOrderKind.Charge, default, _forward, false, refusedTarget.Id, false, null, false, 0f, false, false);
                    return;
                }
                Spot corner = NearestOfIt(refusedTarget, regiment.Front);
                Spot aim = Toward(regiment.Front, corner);
                FillApproachFriends(regiment);
                AdvanceBody forming = body with { Front = corner, Facing = aim };
                if (LocalFootAssault.ClearRoute(body, corner, _approachObstacles) && InfantryFrontage.ClearCohortEnvelope(forming, forming, _approachObstacles))
                {
                    ResetFootHandoffState(block);
                    Emit(block, ArmyOrderKind.Move, corner, aim, false, -1, false, true, false, 0f, false, false);
                    return;
                }
                if (!TryApproach(block, regiment, block.Target, false, null, 45f, false))
                {
                    // No approach found, so the block holds where it stands.
                    Emit(block, ArmyOrderKind.Move, regiment.Front, regiment.Facing, false, -1, false, false, true, 0f, false, false);
                }
                return;
            }
            if (block.Target >= 0 && TryApproach(block, regiment, block.Target, false, null, 45f, false))
            {
                return;
            }
            if (block.Advance.Charging || block.FootHandoffTarget == block.Target)
            {
                if (FootTarget(block.Target) is { } charging)
                {
                    // The last argument is true only when this tick's advance order is a charge
                    // not already given against this foe.
                    if (KeepFootChargeFormed(block, regiment, charging, charging.Front, next.Kind == AdvanceOrderKind.Charge && (!block.HasGiven || block.GivenKind != ArmyOrderKind.Charge || block.GivenTarget != charging.Id)))
                    {
                        return;
                    }
                    if (block.FootHandoffTarget == charging.Id && RegimentAdvance.Gap(body, charging) <= 4.5f)
                    {
                        ResetFootHandoffState(block);
                        Emit(block, ArmyOrderKind.Charge, default, _forward, false, charging.Id, false, null, false, 0f, false, false);
                        return;
                    }
                    // Out of handoff range, all advance and handoff state is reset and `OrderFree`
                    // runs again from scratch for this tick.
                    if (OutsideFootHandoffRange(block, body, charging) && block.FootHandoffTarget == charging.Id)
                    {
                        block.Advance = new AdvancingRegiment();
                        ResetFootHandoffState(block);
                        block.Target = block.ApproachTarget = -1;
                        block.ApproachSpan = null;
                        block.HasGiven = false;
                        OrderFree(block, regiment);
                        return;
                    }
                }
            }
            switch (next.Kind)
            {
                case AdvanceOrderKind.Move:
                    {
                        // A move that would carry a block that already made its move back behind
                        // the line is replaced by close support or by standing still.
                        if (WalksItBackBehindTheLine(block, regiment, next))
                        {
                            ClearFootHandoff(block);
                            if (!OrderCloseSupport(block, regiment))
                            {
                                Emit(block, ArmyOrderKind.Move, regiment.Front, regiment.Facing, false, -1, false, null, false, 0f, false, false);
                            }
                        }
                        else
                        {
                            Emit(block, ArmyOrderKind.Move, next.Place, next.Facing, false, -1, false, null, false, 0f, false, false);
                        }
                        break;
                    }
                case AdvanceOrderKind.Reform:
                    // A turned block passes `false` and sets both flags; others pass `null`.
                    Emit(block, ArmyOrderKind.Reform, InItsOwnStretch(next.Place, body), next.Facing, false, -1, false, turned ? false : (bool?)null, turned, 0f, turned, false);
                    break;
                case AdvanceOrderKind.Charge:
                    Emit(block, ArmyOrderKind.Charge, default, _forward, false, next.Target, false, null, false, 0f, false, false);
                    break;
                case AdvanceOrderKind.Release:
                    // A reserve that already made its move, on release outside a wave gap, only
                    // drops its advance and own fight and holds in place.
                    if (block.MadeItsMove && block.Role == ArrayRole.Reserve && !_betweenWaves)
                    {
                        block.Advance = null;
                        block.OwnFight = false;
                        Emit(block, ArmyOrderKind.Move, regiment.Front, regiment.Facing, false, -1, false, null, false, 0f, false, false);
                        break;
                    }
                    // Any other release returns the block to the line as a front block and sends
                    // it to its place.
                    block.State = BlockState.InLine;
                    block.Advance = null;
                    block.EdgeTask = null;
                    block.Committed = false;
                    if (block.Role != ArrayRole.Front)
                    {
                        block.Role = ArrayRole.Front;
                    }
                    Emit(block, ArmyOrderKind.Move, PlaceOf(block), FacingOf(block), false, -1, false, null, false, 0f, false, false);
                    break;
            }
        }

        /// <summary>
        /// Only after the block made its move: finds the advance's target in `_bodies` (null if
        /// absent) and tests whether the move turns back behind the line.
        /// </summary>
        private bool WalksItBackBehindTheLine(Block block, in BrainRegiment regiment, AdvanceOrder next)
        {
            if (!block.MadeItsMove)
            {
                return false;
            }
            AdvanceBody? at = null;
            foreach (AdvanceBody body in _bodies)
            {
                if (body.Id == next.Target)
                {
                    at = body;
                    break;
                }
            }
            return TakesItBackRoundOurs(block, regiment.Front, next.Place, at);
        }

        /// <summary>
        /// True only for a reserve, outside a wave gap, whose move goes more than 8 backward along
        /// `_forward`. With no foe it is true when the block made its move. With a foe it is true
        /// when the move points more than 45° away from the foe. Example: moving straight back with
        /// the foe ahead gives a dot of −1, below 0.7071, so true.
        /// </summary>
        private bool TakesItBackRoundOurs(Block block, Spot from, Spot place, AdvanceBody? him)
        {
            Spot forOurs = Minus(place, from);
            if (block.Role != ArrayRole.Reserve || _betweenWaves || Dot(forOurs, _forward) >= -8f)
            {
                return false;
            }
            return him == null ? block.MadeItsMove : Dot(Unit(forOurs), Toward(from, him.Value.Front)) < 0.7071f;
        }

        /// <summary>
        /// True if moving to any of the corners would take the block back round our own men.
        /// </summary>
        private bool TakesItBackRoundOurs(Block block, Spot from, IReadOnlyList<Spot> corners, AdvanceBody him)
        {
            foreach (Spot corner in corners)
            {
                if (TakesItBackRoundOurs(block, from, corner, him))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when it emitted or kept an order that ends this tick's free handling. The checks
        /// run in turn: going free now, a held-last edge task, then a reserve shut in by its own
        /// men. That shut-in reserve first tries a free unit, then after 15 s the nearest fight,
        /// and after 20 s charges the nearest unengaged enemy foot.
        /// </summary>
        private bool StoodLongEnough(Block block, in BrainRegiment regiment, AdvanceBody body)
        {
            float stood = block.StoodFor;
            if (GoesFreeNow(block, regiment, body))
            {
                return true;
            }
            // Past this point only an idle free reserve not in the second line qualifies.
            if (block.State != BlockState.Free || regiment.Fighting || regiment.Held || block.SecondLine || block.Role != ArrayRole.Reserve)
            {
                return false;
            }
            ReserveTask task = block.EdgeTask;
            if (task != null && task.Kind == ReserveTaskKind.HoldLast && (!block.HasGiven || block.GivenKind != ArmyOrderKind.Charge))
            {
                // A held-last reserve waits 8 s and charges only a target foot body within 60 that
                // has not charged.
                if (stood < 8f || !(FootTarget(task.Target) is { } caught) || RegimentAdvance.Gap(body, caught) > 60f)
                {
                    return false;
                }
                ResetFootHandoffState(block);
                // `ChargedAt` keeps the first charge time.
                task.ChargedAt = float.IsNaN(task.ChargedAt) ? _now : task.ChargedAt;
                WentInHeldUp++;
                Emit(block, ArmyOrderKind.Charge, default, _forward, false, caught.Id, false, null, false, 0f, false, false);
                return true;
            }
            // A pending handoff no longer holds the block back after 15 s.
            bool oNear = block.FootHandoffTarget >= 0 && stood >= 15f;
            if (task == null && !block.ToItsEnd && (block.FootHandoffTarget < 0 || oNear) && stood >= 6f && IsFoot(regiment) && !Covers(regiment) && !Rests(block) && !EnemyNearFootHandoff(body, 4.5f) && (NearestOfTheLine(regiment) ?? TheFrontItBacks(block, regiment, false)) is { } firm)
            {
                if (YetToCloseUp(block, regiment))
                {
                    return false;
                }
                FillFriends(regiment.Id);
                FillInTheWay(block);
                // The free-unit attempt may run before 15 s; the flag tells it the block is still
                // within that time.
                if (TakesAFreeUnit(block, regiment, body, firm, stood < 15f, block.BacksSince))
                {
                    return true;
                }
                if (stood < 15f)
                {
                    return false;
                }
                if (!_asDrawnUp && _tactics >= 30 && GoesInAtTheNearestFight(block, regiment, body, stood, false))
                {
                    return true;
                }
                // Before 20 s, when drawn up, or with tactics under 30 while this is the last idle
                // reserve, the block keeps waiting.
                if (stood < 20f || _asDrawnUp || _tactics < 30 && IsTheLastBehindTheLine(block))
                {
                    return false;
                }
                AdvanceBody? foe = null;
                // Searches within 150 for the closest readable, not retiring foot body of at least
                // 4 men that none of our men are on; on equal gaps the later body wins.
                double closest = 150f;
                foreach (AdvanceBody candidate in _bodies)
                {
                    double gap = RegimentAdvance.Gap(body, candidate);
                    if (gap <= closest && !candidate.Riders && candidate.Men >= 4 && Readable(candidate) && !GoingAway(candidate.Id) && MenOn(candidate) <= 0)
                    {
                        closest = gap;
                        foe = candidate;
                    }
                }
                // With no such foe, the nearest fight is the last option.
                if (foe == null)
                {
                    return GoesInAtTheNearestFight(block, regiment, body, stood, false);
                }
                // The handoff state is cleared only when the block had a handoff it outlasted.
                if (oNear)
                {
                    ResetFootHandoffState(block);
                }
                block.State = BlockState.Charging;
                block.ChargedAt = _now;
                block.Target = foe.Value.Id;
                block.StoodAt = null;
                WentInHeldUp++;
                SayReserve($"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(regiment)}, shut in among its own for {stood:0} s, goes for enemy group {foe.Value.Id % 100 + 1}, whom nobody is fighting, its men finding their own way");
                Emit(block, ArmyOrderKind.Charge, default, _forward, false, foe.Value.Id, false, null, false, 0f, false, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// False when any other foot block of ours with men, not fighting or covering, is an idle
        /// reserve: no edge task, not charging and no charge given.
        /// </summary>
        private bool IsTheLastBehindTheLine(Block block)
        {
            foreach (BrainRegiment other in _own)
            {
                if (other.Id == block.Id || other.Men <= 0 || !other.Ours || !IsFoot(other) || other.Fighting || Covers(other))
                {
                    continue;
                }
                Block theirs;
                if (_blocks.TryGetValue(other.Id, out theirs) && theirs.Role == ArrayRole.Reserve && theirs.EdgeTask == null && theirs.State != BlockState.Charging && !(theirs.HasGiven && theirs.GivenKind == ArmyOrderKind.Charge))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Needs a plan whose middle reserves are free units; blocks going to their end or in the
        /// second line never go free. A null plan gives false.
        /// </summary>
        private bool GoesFree(Block block)
        {
            ArmyPlan current = _plan;
            return current != null && current.Middle == MiddleReserves.FreeUnits && !block.ToItsEnd && !block.SecondLine;
        }

        /// <summary>
        /// An idle free reserve with no edge task or handoff, not resting and not yet to close up,
        /// goes free when it has a line block or a front to work from and `TakesAFreeUnit` accepts.
        /// </summary>
        private bool GoesFreeNow(Block block, in BrainRegiment regiment, AdvanceBody body)
        {
            if (GoesFree(block) && block.State == BlockState.Free && !regiment.Fighting && !regiment.Held && block.Role == ArrayRole.Reserve && block.EdgeTask == null && block.FootHandoffTarget < 0 && !Rests(block) && !YetToCloseUp(block, regiment) && (NearestOfTheLine(regiment) ?? TheFrontItBacks(block, regiment, false)) is { } firm)
            {
                FillFriends(regiment.Id);
                FillInTheWay(block);
                return TakesAFreeUnit(block, regiment, body, firm, false, block.BacksSince);
            }
            return false;
        }

        /// <summary>
        /// True for an assault or to-end reserve foot block with no own fight, no edge task and no
        /// backing time yet, while a line end (for a to-end block with a set end) or a front it
        /// backs exists.
        /// </summary>
        private bool YetToCloseUp(Block block, in BrainRegiment regiment)
        {
            if (block.Role == ArrayRole.Reserve && !block.OwnFight && !block.SecondLine && block.EdgeTask == null && float.IsNaN(block.BacksSince) && IsFoot(regiment) && (regiment.AssaultFoot || block.ToItsEnd) && ((block.ToItsEnd && block.End != 0 ? EndOfTheLine(block.End) : null) ?? TheFrontItBacks(block, regiment, false)) is not null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts reserves sent in after being held: held-last charges and charges by blocks shut
        /// in among their own.
        /// </summary>
        public int WentInHeldUp { get; private set; }
    }
}
