/*
 * Places archer blocks behind friendly foot and gives foot blocks their orders while they march,
 * close, charge, fight and approach the enemy. Every distance is measured from _anchor along
 * _forward ("ahead") and Right ("across"). Archer placement chains a remembered place
 * (KeepsItsPlace), lane clearing against other archers (ClearOfArchersAlreadyPlaced) and against
 * foot rows (ClearOfPhysicalFoot, BehindTheRowsStillThere). Those steps see only archers already
 * stamped with PlacedAt == _now, so the order in which archers are placed within one tick matters.
 * For foot, OrderOnTheAttack drives the Block state and hands in-line blocks to OrderInTheLine;
 * TryApproach plans contact through InfantryApproach. The planning steps reuse the shared buffers
 * _rowsInTheWay, _postsInTheWay, _approachObstacles and _approachClaims, which are refilled before
 * each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield.V2
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Returns the archer slot for this tick and keeps an earlier place unless a clearly
        /// different one has been proposed for 5 time units. For example, a kept place at across 40
        /// with a new proposal at across 60 differs by 20 (12 or more), so the timer starts. For
        /// the next 5 units the old across 40 is still used, unless foot now stands on it. After
        /// that the new place is stored and the timer is cleared.
        /// </summary>
        private Spot KeepsItsPlace(Block block, in BrainRegiment archers, float across, float ahead)
        {
            // The kept place is only honoured if it was seen within the last 5 units; a stale one
            // is ignored and replaced below.
            if (block.PlaceKept is Spot was
                && _now - block.PlaceSeenAt <= 5f)
            {
                // Converts the kept world spot back into across/ahead offsets from the current
                // anchor, so it can be compared with the new proposal.
                var offered = Minus(was, _anchor);
                var offeredAcross = Dot(offered, Right);
                var offeredAhead = Dot(offered, _forward);
                if (Math.Abs(offeredAcross - across) < 12f
                    && Math.Abs(offeredAhead - ahead) < 12f)
                {
                    // NaN in BetterPlaceSince means no better place is pending. A proposal within
                    // 12 on both axes counts as the same place and cancels any pending switch.
                    block.BetterPlaceSince = float.NaN;
                }
                else if (float.IsNaN(block.BetterPlaceSince))
                {
                    block.BetterPlaceSince = _now;
                }
                // The old offsets win while nothing better is pending, or while a better place has
                // been pending for under 5 units and the old spot is not covered by friendly foot.
                if (float.IsNaN(block.BetterPlaceSince)
                    || (_now - block.BetterPlaceSince < 5f
                        && !FootOn(in archers, offeredAcross, offeredAhead)))
                {
                    across = offeredAcross;
                    ahead = offeredAhead;
                }
            }
            var place = PlacedBehindItsFoot(block, across, ahead);
            // The stored place is replaced, and the pending timer reset, when there is none yet or
            // the new slot moved more than 0.01. This keeps tiny drifts from restarting the timer.
            if (!(block.PlaceKept is Spot newPlace
                  && !(Distance(newPlace, place) > 0.01f)))
            {
                block.PlaceKept = place;
                block.BetterPlaceSince = float.NaN;
            }
            // PlaceSeenAt is refreshed on every call; this is what the 5-unit freshness check
            // above compares against.
            block.PlaceSeenAt = _now;
            return place;
        }

        /// <summary>
        /// Tests whether an archer block centred at `across`, with its front at `ahead`, would
        /// overlap the rectangle of any living, readable own foot body. The archer block reaches
        /// back archers.Depth from its front.
        /// </summary>
        private bool FootOn(in BrainRegiment archers, float across, float ahead)
        {
            var arm = Right;
            foreach (var regiment in _own)
            {
                if (IsFoot(in regiment))
                {
                    var body = BodyOf(in regiment);
                    if (body.Men > 0 && Readable(body))
                    {
                        var there = Minus(Centre(body), _anchor);
                        var along = Dot(there, _forward);
                        var behind = HalfAlong(body, _forward);
                        // Across test: the centre distance must be less than the sum of the two
                        // half widths. Along test: the archer span [ahead - Depth, ahead] must
                        // overlap the body span [along - behind, along + behind].
                        if (Math.Abs(Dot(there, arm) - across)
                                < archers.Width / 2f + HalfAlong(body, arm)
                            && ahead > along - behind
                            && ahead - archers.Depth < along + behind)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Pushes the archer front (`ahead`) back until the archer block sits behind every foot row
        /// and every archer already placed this tick in its lane. It returns the adjusted ahead
        /// value. Foot rows get a gap of `behind`; other archers get a gap of 8.
        /// </summary>
        private float ClearOfPhysicalFoot(
            in BrainRegiment archers, float across, float ahead, float behind)
        {
            // Both lists are shared fields reused on every call, so they are cleared first. Stale
            // rows from a previous archer would otherwise push this one.
            _postsInTheWay.Clear();
            _rowsInTheWay.Clear();
            var halfWidth = archers.Width / 2f;
            var right = Right;
            // Turns a body into a (Front, Rear) row along _forward, but only if it overlaps the
            // archer's lane across. Riders, empty, unreadable or negative-sized bodies are
            // skipped.
            void ReadBody(AdvanceBody body)
            {
                if (body.Men <= 0 || body.Riders
                    || !Readable(body) || body.Width < 0f || body.Depth < 0f)
                {
                    return;
                }
                var there = Minus(Centre(body), _anchor);
                if (Math.Abs(Dot(there, right) - across)
                        >= halfWidth + HalfAlong(body, right)) return;
                var along = Dot(there, _forward);
                var halfDepth = HalfAlong(body, _forward);
                _rowsInTheWay.Add((along + halfDepth, along - halfDepth));
            }
            foreach (var regiment in _own)
            {
                if (IsFoot(in regiment)) ReadBody(BodyOf(in regiment));
            }
            // A null ally list is treated as empty.
            foreach (var body in _allies ?? Array.Empty<AdvanceBody>()) ReadBody(body);
            foreach (var regiment in _own)
            {
                // Only other archer blocks already stamped this tick (PlacedAt == _now) whose lane
                // overlaps ours count. Their row runs from PlacedAhead back by their depth.
                if (regiment.Id == archers.Id
                    || !_blocks.TryGetValue(regiment.Id, out var given)
                    || given.Role != ArrayRole.Archers
                    || given.PlacedAt != _now
                    || !(Math.Abs(across - given.PlacedAcross)
                        < halfWidth + regiment.Width / 2f)) continue;
                _rowsInTheWay.Add((given.PlacedAhead, given.PlacedAhead - regiment.Depth));
                // The same tuple also goes into the posts list, so the loop below can give it the
                // 8-unit archer gap instead of `behind`.
                _postsInTheWay.Add((given.PlacedAhead, given.PlacedAhead - regiment.Depth));
            }
            // Rows are sorted front-first. A push behind one row can then meet the next, deeper
            // row and be pushed again in the same pass.
            _rowsInTheWay.Sort((one, other) => other.Front.CompareTo(one.Front));
            foreach (var row in _rowsInTheWay)
            {
                // For foot, the trigger zone reaches (behind - 8) beyond the row's rear, so an
                // archer front just behind foot is still moved to the full distance. For posts,
                // keep - 8 is 0, so only a real overlap moves it. For example, with behind = 20
                // and a row at front 10, rear 0, an ahead of 5 becomes -20.
                var keep = _postsInTheWay.Contains(row) ? 8f : behind;
                if (ahead > row.Rear - (keep - 8f) && ahead - archers.Depth < row.Front)
                {
                    ahead = row.Rear - keep;
                }
            }
            return ahead;
        }

        /// <summary>
        /// Stamps the block with this tick's placement. Later archers in the same tick see it
        /// through the PlacedAt == _now checks in the clearing methods.
        /// </summary>
        private Spot PlacedBehindItsFoot(Block block, float across, float ahead)
        {
            block.PlacedAt = _now;
            block.PlacedAcross = across;
            block.PlacedAhead = ahead;
            return Slot(across, ahead);
        }

        /// <summary>
        /// Slides the archer block sideways until it no longer overlaps, in depth and width, any
        /// archer block already placed this tick. It keeps a 6-unit gap.
        /// </summary>
        private float ClearOfArchersAlreadyPlaced(
            Block block, in BrainRegiment archers, float across, float ahead)
        {
            // At most 3 passes. A shift away from one archer can land on another, so passes
            // repeat, stopping early once a pass moves nothing.
            for (var pass = 0; pass < 3; pass++)
            {
                var cleared = false;
                foreach (var regiment in _own)
                {
                    if (regiment.Id == archers.Id
                        || !_blocks.TryGetValue(regiment.Id, out var given)
                        || given.Role != ArrayRole.Archers
                        || given.PlacedAt != _now
                        || ahead <= given.PlacedAhead - regiment.Depth
                        || given.PlacedAhead <= ahead - archers.Depth) continue;
                    // Needed centre spacing is half of both widths plus 6. For example, widths 20
                    // and 30 give need = 31, so an archer at across 10 next to one at 0 moves to
                    // 31 or -31.
                    var need = (archers.Width + regiment.Width) / 2f + 6f;
                    if (!(Math.Abs(across - given.PlacedAcross) < need)) continue;
                    // The side is chosen by comparing RearAcross. The block whose RearAcross is
                    // larger, or equal, goes to the positive-across side.
                    across = given.PlacedAcross
                        + (block.RearAcross >= given.RearAcross ? need : -need);
                    cleared = true;
                }
                if (!cleared) break;
            }
            return across;
        }

        /// <summary>
        /// True when the body is within a gap of 8 of any body in _melee.
        /// </summary>
        private bool IsAgainstHisFoot(AdvanceBody body)
        {
            foreach (var enemy in _melee)
            {
                if (RegimentAdvance.Gap(body, enemy.Body) <= 8f) return true;
            }
            return false;
        }

        /// <summary>
        /// Like ClearOfPhysicalFoot, but the rows come only from own foot still standing in line.
        /// That means not fighting, not in the Front role, not committed, in state InLine. Rows are
        /// measured from the regiment's front point back by its depth rather than from its body
        /// centre.
        /// </summary>
        private float BehindTheRowsStillThere(
            in BrainRegiment archers, float across, float ahead, float behind)
        {
            _rowsInTheWay.Clear();
            foreach (var regiment in _own)
            {
                if (!IsFoot(in regiment) || regiment.Fighting
                    || !_blocks.TryGetValue(regiment.Id, out var given)
                    || given.Role == ArrayRole.Front
                    || given.State != BlockState.InLine
                    || given.Committed) continue;
                var there = Minus(regiment.Front, _anchor);
                if (!(Math.Abs(Dot(there, Right) - across)
                        < (regiment.Width + archers.Width) / 2f)) continue;
                var along = Dot(there, _forward);
                // Row tuple is (Front, Rear) along _forward, matching the shape used by
                // ClearOfPhysicalFoot.
                _rowsInTheWay.Add((along, along - regiment.Depth));
            }
            _rowsInTheWay.Sort((one, other) => other.Front.CompareTo(one.Front));
            foreach (var row in _rowsInTheWay)
            {
                // A front within (behind - 8) of a row's rear is pushed back to a full `behind`
                // gap; sorting front-first lets one push cascade into the next row.
                if (ahead > row.Rear - (behind - 8f) && ahead - archers.Depth < row.Front)
                {
                    ahead = row.Rear - behind;
                }
            }
            return ahead;
        }

        /// <summary>
        /// Clears all shooting state; -1 is the "no target" value for ShootsAt.
        /// </summary>
        private static void ShootsNoLonger(Block block)
        {
            block.ShootsAt = -1;
            block.StandsAt = null;
            block.BehindAFight = false;
            block.SteppedUp = 0f;
        }

        /// <summary>
        /// Stops the block shooting and walks it toward the nearest body until it is 0.8 of its
        /// reach away. For example, a gap of 50 and a reach of 30 move it 26 along the bearing.
        /// When 0.8 × reach is at least the gap, the move length is 0 and the order only turns it.
        /// </summary>
        private void OrderLastArchers(Block block, in BrainRegiment regiment)
        {
            ShootsNoLonger(block);
            var here = BodyOf(in regiment);
            var near = RegimentAdvance.Nearest(here, _bodies);
            // Nearest returns a negative index when there is no body, and then no order is issued.
            if (near < 0) return;
            var there = _bodies[near];
            var gap = RegimentAdvance.Gap(here, there);
            var bearing = Toward(regiment.Front, there.Front);
            Emit(block, ArmyOrderKind.Move,
                Along(regiment.Front, bearing,
                    Math.Max(0f, gap - ReachOf(in regiment) * 0.8f)),
                bearing);
        }

        private bool AnyFootLeft()
        {
            foreach (var regiment in _own)
            {
                if (IsFoot(in regiment)) return true;
            }
            return false;
        }

        /// <summary>
        /// Advances the block's fight state and issues one order per call. Charging ends as Fought
        /// when the target is gone, or after 15 units with the target still present. Fought blocks
        /// either rejoin the line or are freed. The remaining steps try, in order, an assault, the
        /// line order, the charge hold, a dressing pause and finally OrderFree.
        /// </summary>
        private void OrderOnTheAttack(Block block, in BrainRegiment regiment)
        {
            var chargeSpent = block.State == BlockState.Charging && !EnemyGone(block.Target)
                && _now - block.ChargedAt >= 15f;
            if (chargeSpent
                || (block.State == BlockState.Charging && EnemyGone(block.Target)))
            {
                block.State = BlockState.Fought;
            }
            if (block.State == BlockState.Fought)
            {
                // Precedence is `_betweenWaves || (!_fightBegun && phase != Closing)`: between
                // waves, or before any fight outside the Closing phase, a fought block goes back
                // into the line.
                if (_betweenWaves || !_fightBegun && _phase != ArmyPhase.Closing)
                {
                    block.State = BlockState.InLine;
                    // HasGiven is cleared on the return to the line.
                    block.HasGiven = false;
                }
                else
                {
                    Free(block);
                    // Only a block whose target vanished (not one whose charge ran out of time)
                    // gets a dressing pause before fighting freely.
                    if (!chargeSpent) PullsItselfTogether(block, in regiment);
                }
            }
            // An assault is tried only by blocks that have not gone in yet and are not charging,
            // and only when they are Front, committed or free. A true result means it has given
            // its order.
            if ((block.Role == ArrayRole.Front
                || block.Committed || block.State == BlockState.Free)
            && block.WentInAt < 0 && block.State != BlockState.Charging
            && OrderAssault(block, in regiment))
            {
                return;
            }
            // OrderInTheLine returns false when it issued its own order; true means the block was
            // freed, and control falls through to the free handling below.
            if (block.State == BlockState.InLine
                && !OrderInTheLine(block, in regiment))
            {
                return;
            }
            if (block.State == BlockState.Charging)
            {
                return;
            }
            // During a dress window the block holds its dress spot and facing, unless an enemy is
            // within 30 or only enemy archers are left. In that case the window is cancelled at
            // once.
            if (_now < block.DressUntil)
            {
                if (!EnemyIsNear(in regiment) && !OnlyHisArchersAreLeft())
                {
                    Emit(block, ArmyOrderKind.Move, block.DressAt, block.DressFacing);
                    return;
                }
                block.DressUntil = 0f;
            }
            OrderFree(block, in regiment);
        }

        /// <summary>
        /// Starts an 8-unit dress at the regiment's current front. It faces the fight that
        /// PickFight would choose (asked with write: false) or, if none is found, _forward.
        /// </summary>
        private void PullsItselfTogether(Block block, in BrainRegiment regiment)
        {
            // Friends and claims are refilled first because PickFight reads _friends and _claims.
            FillFriends(regiment.Id);
            FillClaims(block);
            var claimedBy = RegimentAdvance.PickFight(
                BodyOf(in regiment), _targets, _friends, _claims, claimant: -1,
                write: false);
            block.DressUntil = _now + 8f;
            block.DressAt = regiment.Front;
            block.DressFacing = claimedBy < 0
                ? _forward : Toward(regiment.Front, _targets[claimedBy].Front);
        }

        /// <summary>
        /// True when any catchable enemy with at least 4 men is within a gap of 30.
        /// </summary>
        private bool EnemyIsNear(in BrainRegiment regiment)
        {
            var own = BodyOf(in regiment);
            foreach (var enemy in _targets)
            {
                if (enemy.Men >= 4 && RegimentAdvance.Catchable(enemy)
                    && RegimentAdvance.Gap(own, enemy) <= 30f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest body in _melee (on ties the first found is kept) and asks whether it
        /// is going away; false when _melee is empty.
        /// </summary>
        private bool ItsEnemyIsLeaving(in BrainRegiment regiment)
        {
            var own = BodyOf(in regiment);
            var keep = -1;
            var near = float.MaxValue;
            foreach (var enemy in _melee)
            {
                var away = RegimentAdvance.Gap(own, enemy.Body);
                if (away < near)
                {
                    near = away;
                    keep = enemy.Body.Id;
                }
            }
            return keep >= 0 && GoingAway(keep);
        }

        /// <summary>
        /// Gives an in-line block its order. Returns false when an order was emitted or the block
        /// is still held. Returns true when the block is now committed or freed, so the caller goes
        /// on to the free handling.
        /// </summary>
        private bool OrderInTheLine(Block block, in BrainRegiment regiment)
        {
            if ((block.Role == ArrayRole.Reserve || block.Role == ArrayRole.Horse)
                && !block.Committed)
            {
                // SendTheOuterOnesOff can commit this very block, so Committed is checked again
                // right after.
                SendTheOuterOnesOff();
                if (block.Committed) return true;
                if (!ReserveGoes())
                {
                    EmitRunningPlace(block, in regiment);
                    return false;
                }
                CommitTheReserve();
                return true;
            }
            if (block.Committed) { Free(block); return true; }

            var body = BodyOf(in regiment);
            // Clears the refusal timer used by RefusedLong.
            block.RefusedSince = float.NaN;
            var goesIn = GoesInAt(block, body, out var attenuation);
            var charges = WhoItCharges(block, body, goesIn);
            // A charge target has priority over a go-in spot: the block switches to Charging and
            // its ChargedAt starts the 15-unit limit checked in OrderOnTheAttack.
            if (charges >= 0)
            {
                block.State = BlockState.Charging;
                block.ChargedAt = _now;
                block.Target = charges;
                block.GoesInAt = -1;
                Emit(block, ArmyOrderKind.Charge, default,
                    _forward, target: block.Target);
                return false;
            }
            if (goesIn.HasValue)
            {
                var there = goesIn.Value;
                RunsIn(block, body, there);
                return false;
            }
            // When GoesInAt reports attenuation, the block waits in its running place. After 6
            // units, or at once if it already went in (WentInAt >= 0), it is freed.
            if (attenuation)
            {
                block.BehindOursSince = float.IsNaN(block.BehindOursSince)
                    ? _now : block.BehindOursSince;
                if (block.WentInAt >= 0
                    || _now - block.BehindOursSince >= 6f)
                {
                    block.BehindOursSince = float.NaN;
                    Free(block);
                    return true;
                }
                EmitRunningPlace(block, in regiment);
                return false;
            }
            block.BehindOursSince = float.NaN;
            // In Closing, the line is released once contact has happened, the line gap is at most
            // 1 or unknown (MaxValue), and no enemy is in the lane.
            if (_phase == ArmyPhase.Closing && (!float.IsNaN(_firstContact)
                || _lineGap <= 1f
                || _lineGap == float.MaxValue)
            && !EnemyInLane(in regiment))
            {
                Free(block);
                return true;
            }
            EmitRunningPlace(block, in regiment);
            return false;
        }

        /// <summary>
        /// Emits the Move to the running place. A Closing-phase front block may skip it and keep
        /// running to the goal it already has.
        /// </summary>
        private void EmitRunningPlace(Block block, in BrainRegiment regiment)
        {
            var place = RunningPlace(block, in regiment);
            var facing = FacingOf(block);
            // frontGoal marks an own, free-to-move, in-line, uncommitted foot block in the Front
            // role during a march or close with the army moving (speed above 0).
            var frontGoal = (_phase == ArmyPhase.Marching || _phase == ArmyPhase.Closing)
                && _speed > 0f && !_asDrawnUp && !_fallingBack && !_betweenWaves
                && !_fightBegun && block.Role == ArrayRole.Front && block.State == BlockState.InLine
                && !block.Committed && !block.BreaksOff && regiment.Ours
                && !regiment.Held && !regiment.Fighting && IsFoot(in regiment);
            if (frontGoal && _phase == ArmyPhase.Closing
                && CanKeepFrontGoal(block, in regiment, place, facing)) return;
            // Emit may not add an order; FrontRunIssuedAt is only stamped when the order count
            // actually grew, and CanKeepFrontGoal measures its 2.5-unit window from that stamp.
            var issues = _orders.Count;
            Emit(block, ArmyOrderKind.Move, place, facing);
            if (frontGoal && _orders.Count != issues)
                block.FrontRunIssuedAt = _now;
        }

        /// <summary>
        /// Decides whether a front block may keep running to its last given place instead of being
        /// sent to the freshly computed one. The last run must be at most 2.5 units old, a running
        /// Move, and facing within SameFacingCosine of the new facing. It must also have no
        /// approach or supported target, and its path must be clear.
        /// </summary>
        private bool CanKeepFrontGoal(
            Block block, in BrainRegiment regiment, Spot place, Spot facing)
        {
            var since = _now - block.FrontRunIssuedAt;
            // Written as !(since >= 0) so that a NaN or future stamp also fails.
            if (!(since >= 0f) || !(since <= 2.5f)
                || !block.HasGiven || block.GivenKind != ArmyOrderKind.Move
                || !block.GivenRuns || Dot(facing, block.GivenFacing) < SameFacingCosine
            || regiment.SupportedFootTarget != null
            || block.ApproachTarget >= 0 || _approaches.ContainsKey(regiment.Id))
            {
                return false;
            }
            var front = Minus(block.GivenPlace, place);
            var ahead = Dot(front, _forward);
            var depth = Dot(Minus(block.GivenPlace, regiment.Front), _forward);
            // The old goal must lie 1–12 ahead of the new place and 2–20 ahead of the regiment
            // front, within 1 across. The new place must be at least 0.5 ahead of the front, and
            // the goal must not pass the room left behind own foot. For example, a goal 8 past the
            // new place, 10 past the front, with room 15 passes these checks.
            if (!(ahead >= 1f)
                || !(ahead <= 12f)
                || !(depth >= 2f)
                || !(depth <= 20f) || Math.Abs(Dot(front, Right)) > 1f
                || Dot(Minus(place, regiment.Front), _forward)
                    < 0.5f
                || RoomBehindItsOwn(block, in regiment) is float room
                    && room < depth) return false;
            var body = BodyOf(in regiment);
            // Refills _approachObstacles, which the first ClearRoute reads.
            FillApproachFriends(in regiment);
            // The route must be clear to the goal among friends and obstacles, and 4 beyond it
            // among _bodies.
            return LocalFootAssault.ClearRoute(
                       body, block.GivenPlace, _approachObstacles)
                   && LocalFootAssault.ClearRoute(
                       body, Along(block.GivenPlace, _forward, 4f),
                       _bodies);
        }

        /// <summary>
        /// Computes where an in-line block should run to. A halted army uses the block's place. A
        /// closing front block uses ClosingPlace. Otherwise the place moves up to 12 ahead, or,
        /// when marching with a known gap and HaltsToShoot, only as far as the gap minus the stop
        /// gap allows. For example, a gap of 20 and a stop gap of 15 give 5.
        /// </summary>
        private Spot RunningPlace(Block block, in BrainRegiment regiment)
        {
            var place = _speed <= 0f ? PlaceOf(block)
                : _phase == ArmyPhase.Closing && block.Role == ArrayRole.Front
                    ? ClosingPlace(block, in regiment)
                    : Along(PlaceOf(block), _forward,
                        Math.Min(12f,
                            _phase == ArmyPhase.Marching && _lineGap != float.MaxValue && HaltsToShoot()
                                ? Math.Max(0f, _lineGap - StopGap())
                                : 12f));
            // Never pulls the block back from a Move already given. While marching or exchanging
            // it advances to the nearer of the current front and the last goal; non-front blocks
            // in Closing advance to the last goal.
            if ((_phase == ArmyPhase.Marching || _phase == ArmyPhase.Exchanging
                    || (_phase == ArmyPhase.Closing && block.Role != ArrayRole.Front))
                && block.HasGiven && block.GivenKind == ArmyOrderKind.Move)
            {
                var toward = Dot(Minus(block.GivenPlace, place), _forward);
                var ahead = _phase == ArmyPhase.Closing ? toward
                    : Math.Min(Dot(Minus(regiment.Front, place), _forward), toward);
                if (ahead > 0f) place = Along(place, _forward, ahead);
            }
            // A closing front block is never sent behind where its front already stands.
            if (_phase == ArmyPhase.Closing && block.Role == ArrayRole.Front)
            {
                var ahead = Dot(Minus(regiment.Front, place), _forward);
                if (ahead > 0f) place = Along(place, _forward, ahead);
            }
            return FollowingPlace(block, in regiment, place);
        }

        /// <summary>
        /// Stops an in-line, uncommitted foot block at its current front during a march or close
        /// when it has already closed on own foot ahead. That is, when the room left is below zero,
        /// with 0.01 tolerance. Covering blocks are exempt.
        /// </summary>
        private Spot FollowingPlace(Block block, in BrainRegiment regiment, Spot place)
        {
            if ((_phase != ArmyPhase.Marching && _phase != ArmyPhase.Closing)
                || !IsFoot(in regiment)
                || block.State != BlockState.InLine || block.Committed
                || Covers(in regiment)) return place;
            if (!(RoomBehindItsOwn(block, in regiment) is float room
                    && room + 0.01f < 0f)) return place;
            return regiment.Front;
        }

        /// <summary>
        /// Returns how much further this foot block may go before it is too close to own foot ahead
        /// of it in its lane. It takes the smallest value over all such blocks, or null when the
        /// body is unreadable or none qualifies. Only blocks whose Ahead is more than 3 past this
        /// one's are considered.
        /// </summary>
        private float? RoomBehindItsOwn(Block block, in BrainRegiment regiment)
        {
            var own = BodyOf(in regiment);
            if (!Readable(own)) return null;
            var at = Centre(own);
            var across = Dot(at, Right);
            var halfAcross = HalfAlong(own, Right);
            var front = Dot(at, _forward) + HalfAlong(own, _forward);
            float? best = null;
            foreach (var other in _own)
            {
                if (other.Id == regiment.Id || !IsFoot(in other)
                    || !_blocks.TryGetValue(other.Id, out var theirs)
                    || theirs.Ahead <= block.Ahead + 3f) continue;
                var there = BodyOf(in other);
                if (!Readable(there)) continue;
                var centre = Centre(there);
                if (Math.Abs(Dot(centre, Right) - across)
                        >= halfAcross + HalfAlong(there, Right)) continue;
                var halfDepth = HalfAlong(there, _forward);
                var depth = Dot(centre, _forward);
                // Blocks whose front edge is not past our front are not ahead of us and are
                // skipped.
                if (depth + halfDepth <= front) continue;
                // Both bodies are moved to their decided places and facings to measure the gap the
                // formation intends between them.
                var ownAtDecision = own with
                {
                    Front = PlaceOf(block), Facing = FacingOf(block)
                };
                var otherAtDecision = there with
                {
                    Front = PlaceOf(theirs), Facing = FacingOf(theirs)
                };
                var gap = Dot(Minus(Centre(otherAtDecision), Centre(ownAtDecision)), _forward)
                    - HalfAlong(otherAtDecision, _forward)
                    - HalfAlong(ownAtDecision, _forward);
                // The kept gap is that planned gap clamped to [0.5, 8]. For example, the other
                // rear at 30, our front at 25 and a planned gap of 10 keep 8, so room is -3 and
                // FollowingPlace holds the front.
                var keep = Math.Max(0.5f, Math.Min(8f, gap));
                var room = depth - halfDepth - front - keep;
                best = best is float has ? Math.Min(has, room) : room;
            }
            return best;
        }

        /// <summary>
        /// Limits a closing front block's goal to the nearest readable foot foe (4 or more men)
        /// ahead of its front. It ignores foes outside its charge lane that another front block
        /// meets within 45. It advances at most 12 past the front.
        /// </summary>
        private Spot ClosingPlace(Block block, in BrainRegiment regiment)
        {
            var place = PlaceOf(block);
            if (_phase != ArmyPhase.Closing || _betweenWaves || block.Role != ArrayRole.Front)
                return place;
            var own = BodyOf(in regiment);
            var stop = float.MaxValue;
            foreach (var foe in _targets)
            {
                if (foe.Riders || foe.Men < 4 || !Readable(foe)) continue;
                if (!InChargeLane(own, foe)
                    && AnotherFrontMeets(own.Id,
                        foe, 45f))
                {
                    continue;
                }
                var ahead = Dot(Minus(foe.Front, regiment.Front), _forward);
                // Foes behind the regiment front (negative ahead) never set the stop.
                if (ahead >= 0f) stop = Math.Min(stop, ahead);
            }
            if (stop == float.MaxValue) return place;
            var already = Dot(Minus(place, regiment.Front), _forward);
            // A goal already beyond the stop is pulled back to exactly the stop. Otherwise it
            // moves up by up to 12 - already. For example, with already at 5 a stop of 10 gives +5
            // and a stop of 30 gives +7. With already above 12 it does not move.
            if (already > stop) return Along(place, _forward, stop - already);
            return Along(place, _forward,
                Math.Max(0f, Math.Min(12f - already, stop - already)));
        }

        /// <summary>
        /// True once a refusal (plan stage March in TryApproach) has lasted at least 6 units.
        /// </summary>
        private bool RefusedLong(Block block)
        {
            return !float.IsNaN(block.RefusedSince)
                && _now - block.RefusedSince >= 6f;
        }

        /// <summary>
        /// Tries to plan and emit a contact approach for a ready own foot regiment that is neither
        /// held nor fighting. Returns true when it emitted a Move. It falls back to alternate
        /// targets when the chosen one is refused, and it records refusal timing, claims and
        /// diagnostics.
        /// </summary>
        private bool TryApproach(
            Block block, in BrainRegiment regiment, int selected, bool inLine,
            InfantryContactFace? explicitFace = null,
            float approachRange = 45f, bool blockedFallsThrough = false)
        {
            if (regiment.ContactReadiness != InfantryContactReadiness.Ready
                || _asDrawnUp || _betweenWaves
                || !regiment.Ours || regiment.Held || regiment.Fighting
                || !IsFoot(in regiment) || Covers(in regiment)) return false;
            var own = BodyOf(in regiment);
            // Outside the line, a still-valid remembered approach target overrides `selected`,
            // keeping the regiment on the same foe.
            if (!inLine && explicitFace == null && block.ApproachTarget >= 0
                && FootTarget(block.ApproachTarget) is { })
            {
                selected = block.ApproachTarget;
            }
            AdvanceBody? foe = null;
            var best = float.MaxValue;
            foreach (var enemy in _targets)
            {
                if (enemy.Riders || enemy.Men < 4 || !Readable(enemy)
                    || selected >= 0 && enemy.Id != selected
                    || inLine && !InChargeLane(own, enemy)) continue;
                var gap = RegimentAdvance.Gap(own, enemy);
                // A remembered target may be up to max(range, 45 + half of both widths) away,
                // while new targets must be within range. For example, widths 20 and 30 keep a
                // remembered foe up to 70 while new ones need 45 or less.
                var limit = Math.Max(
                    approachRange, 45f + (own.Width + enemy.Width) / 2f);
                var remembered = block.ApproachTarget == enemy.Id && gap <= limit;
                if (gap > approachRange && !remembered) continue;
                // Written as !(gap >= best), so only a strictly nearer enemy replaces the current
                // pick and the first one wins ties.
                if (!(gap >= best))
                {
                    foe = enemy;
                    best = gap;
                }
            }
            if (!(foe is AdvanceBody target)) return false;
            // In line and already touching (gap 0 or less), it gives up when the target's reversed
            // facing is not within WellOffItsWayCosine of _forward.
            if (inLine && best <= 0f
                && Dot(_forward, Along(default, Unit(target.Facing), -1f)) < WellOffItsWayCosine) return false;
            var face = explicitFace
                ?? (inLine
                    ? InfantryContactFace.Front
                    : DefaultContactFace(block, own, target));
            // In-line blocks plan from their line place inside their contact lane; others plan
            // from where their front stands, without a lane.
            var place = inLine ? PlaceOf(block) : regiment.Front;
            var focus = inLine ? ContactLane(block, in regiment) : null;
            FillApproachFriends(in regiment);
            var plan = PlanApproach(
                in regiment, own, target, face, place, inLine, selected,
                approachRange, focus, alternative: false, out var decision);
            // A refused (March) front block in line with no selection, nothing else to do and a
            // target more than 4.5 away may switch to an alternate foe in the same lane. The
            // switch is kept only if that foe's plan is not March.
            if (inLine && selected < 0 && explicitFace == null
                && plan.Stage == InfantryApproachStage.March
                && block.Role == ArrayRole.Front
                && block.State == BlockState.InLine && !block.Committed
                && !block.OwnFight && block.EdgeTask == null && block.ClashTarget < 0
                && regiment.SupportedFootTarget == null && best > 4.5f
                && focus is InfantryApproachLane clearedLane
                && AlternateFrontTarget(own, target.Id, clearedLane, approachRange)
                    is AdvanceBody alternateTarget)
            {
                var alternatePlan = PlanApproach(
                    in regiment, own, alternateTarget, face, place, inLine,
                    selected, approachRange, clearedLane, alternative: true,
                    out var alternateDecision);
                if (alternatePlan.Stage != InfantryApproachStage.March)
                {
                    block.FrontAlternateTarget = alternateTarget.Id;
                    target = alternateTarget;
                    plan = alternatePlan;
                    decision = alternateDecision;
                }
            }
            // Own manoeuvre: a block outside the line, choosing its own front-face contact with no
            // own fight or edge task.
            var ownManoeuvre = !inLine && explicitFace == null
                && !block.OwnFight && block.EdgeTask == null
                && face == InfantryContactFace.Front;
            // When its own manoeuvre is refused, it tries every other readable foot foe within 45
            // whose default contact face is the enum's default value. It takes the foe with the
            // nearest front whose plan is not March and makes it the block's Target.
            if (ownManoeuvre && plan.Stage == InfantryApproachStage.March)
            {
                var best2 = float.MaxValue;
                foreach (var enemy in _targets)
                {
                    if (enemy.Id == target.Id || enemy.Riders || enemy.Men < 4
                        || !Readable(enemy)
                        || RegimentAdvance.Gap(own, enemy) > 45f
                        || DefaultContactFace(block, own, enemy)
                            != default(InfantryContactFace)) continue;
                    var other = PlanApproach(
                        in regiment, own, enemy, InfantryContactFace.Front,
                        regiment.Front, inLine, selected, approachRange,
                        lane: null, alternative: true, out var other2);
                    var apart = Distance(own.Front, enemy.Front);
                    if (other.Stage == InfantryApproachStage.March || apart >= best2) continue;
                    best2 = apart;
                    target = enemy;
                    plan = other;
                    decision = other2;
                }
                if (best2 < float.MaxValue) block.Target = target.Id;
            }
            // With blockedFallsThrough, a refused plan returns false without emitting, so the
            // caller can try something else.
            if (blockedFallsThrough && plan.Stage == InfantryApproachStage.March) return false;
            // Dressing plans get their goal refined by DressingGoal using the same obstacles, pace
            // and time budget.
            if (plan.Stage == InfantryApproachStage.Dressing)
            {
                plan = plan with
                {
                    Place = InfantryApproach.DressingGoal(
                        own, target, face, plan.Place, plan.Facing,
                        _approachSeconds, regiment.Pace, 12f,
                        _approachObstacles)
                };
            }
            var manoeuvred = ownManoeuvre
                && plan.Stage == InfantryApproachStage.Blocked;
            var redirectPlace = regiment.Front;
            var redirectFacing = regiment.Facing;
            // A blocked own manoeuvre more than 4.5 from its target tries to dress facing the
            // reverse of the target's facing. On success it becomes a Dressing plan at that spot.
            var redirected = manoeuvred
                && RegimentAdvance.Gap(own, target) > 4.5f
                && InfantryApproach.TryDressAt(
                    own, Along(default, Unit(target.Facing), -1f),
                    _approachSeconds, regiment.Pace, _approachObstacles,
                    out redirectPlace, out redirectFacing);
            if (redirected)
            {
                plan = plan with
                {
                    Place = redirectPlace,
                    Facing = redirectFacing,
                    Stage = InfantryApproachStage.Dressing
                };
            }
            if (decision != null)
                decision.AppliedPlan = plan;
            // The refusal timer starts on the first March plan and keeps its start while refusals
            // continue; any other stage clears it.
            block.RefusedSince = (plan.Stage != InfantryApproachStage.March)
                ? float.NaN
                : (float.IsNaN(block.RefusedSince) ? _now : block.RefusedSince);
            _approaches[regiment.Id] = plan;
            // Accepted, non-redirected plans claim their span in _approachClaims, which later
            // PlanApproach calls in the same tick receive.
            if (plan.Stage != InfantryApproachStage.March && !redirected)
            {
                block.ApproachTarget = target.Id;
                block.ApproachSpan = plan.Span;
                _approachClaims.Add(plan.Span);
            }
            // A dressing goal that changed facing (dot below 0.9999999) or moved more than 0.01
            // clears HasGiven.
            if (plan.Stage == InfantryApproachStage.Dressing
                && block.HasGiven && block.GivenKind == ArmyOrderKind.Move
                && (Dot(plan.Facing, block.GivenFacing)
                        < 0.9999999f
                    || Distance(plan.Place, block.GivenPlace) > 0.01f))
            {
                block.HasGiven = false;
            }
            Emit(block, ArmyOrderKind.Move, plan.Place, plan.Facing,
                waitForFootAtBlocked: plan.Stage != InfantryApproachStage.March && !redirected,
                holdBlockedGround: manoeuvred);
            return true;
        }

        /// <summary>
        /// Finds the nearest readable foot foe (4 or more men, in charge lane, not the refused one)
        /// within range. Its front must lie ahead of ours, it must face toward us, and it must face
        /// back along _forward within WellOffItsWayCosine. Its front must also fall inside the
        /// lane's across limits.
        /// </summary>
        private AdvanceBody? AlternateFrontTarget(
            AdvanceBody own, int refused, InfantryApproachLane lane,
            float range)
        {
            AdvanceBody? alternate = null;
            var best = float.MaxValue;
            foreach (var candidate in _targets)
            {
                if (candidate.Id == refused || candidate.Riders || candidate.Men < 4
                    || !Readable(candidate) || !InChargeLane(own, candidate))
                    continue;
                var bearing = Unit(candidate.Facing);
                var toForeman = Minus(candidate.Front, own.Front);
                // Dot(toForeman, bearing) > 0 means our front is behind the candidate's facing
                // direction, so such candidates are skipped.
                if (Dot(toForeman, _forward) <= 0f
                    || Dot(toForeman, bearing) > 0f
                    || -Dot(bearing, _forward)
                        < WellOffItsWayCosine) continue;
                var acrossLane = Dot(Minus(candidate.Front, lane.Origin), lane.Across);
                if (acrossLane < lane.Minimum
                    || acrossLane > lane.Maximum) continue;
                var apart = RegimentAdvance.Gap(own, candidate);
                if (apart > range || apart >= best) continue;
                alternate = candidate;
                best = apart;
            }
            return alternate;
        }

        /// <summary>
        /// Plans one approach. Without diagnostics it calls InfantryApproach.Plan directly and
        /// yields no decision. With them, it copies the obstacles and claims before planning and
        /// stores a decision record in a list that is created on first use.
        /// </summary>
        private InfantryApproachPlan PlanApproach(
            in BrainRegiment regiment, AdvanceBody own, AdvanceBody foe,
            InfantryContactFace face, Spot preferred, bool inLine,
            int selected, float range, InfantryApproachLane? lane,
            bool alternative, out InfantryApproachDecision? decision)
        {
            decision = null;
            if (!CaptureInfantryDiagnostics)
            {
                return InfantryApproach.Plan(
                    own, foe, face, preferred, _approachSeconds, regiment.Pace,
                    _approachObstacles, _approachClaims,
                    float.PositiveInfinity, lane, null);
            }
            var obstacles = _approachObstacles.ToArray();
            var claims = _approachClaims.ToArray();
            var diagnostics = new InfantryApproachDiagnostic();
            var plan = InfantryApproach.Plan(
                own, foe, face, preferred, _approachSeconds, regiment.Pace,
                _approachObstacles, _approachClaims,
                float.PositiveInfinity, lane, diagnostics);
            decision = new InfantryApproachDecision(
                regiment.Id, own, foe, face, preferred, _approachSeconds,
                regiment.Pace, range, inLine, selected, lane, obstacles, claims,
                plan, diagnostics, alternative);
            (_infantryApproachDecisions ??= new List<InfantryApproachDecision>())
                .Add(decision);
            return plan;
        }

        /// <summary>
        /// Uses the Front face when the block has no own fight or edge task and its front is on or
        /// in front of the target's facing side (dot 0 or more). Otherwise, including a NaN dot, it
        /// asks FaceFrom.
        /// </summary>
        private static InfantryContactFace DefaultContactFace(
            Block block, AdvanceBody own, AdvanceBody target)
        {
            if (block.OwnFight || block.EdgeTask != null
                || !(Dot(Minus(own.Front, target.Front), Unit(target.Facing)) >= 0f))
            {
                return InfantryApproach.FaceFrom(own, target);
            }
            return InfantryContactFace.Front;
        }

        /// <summary>
        /// Rebuilds _approachObstacles for one regiment, excluding itself. When _physicalObstacles
        /// is set it is the only source. Otherwise it uses living own regiments plus allies.
        /// </summary>
        private void FillApproachFriends(in BrainRegiment regiment)
        {
            _approachObstacles.Clear();
            if (_physicalObstacles != null)
            {
                foreach (var body in _physicalObstacles)
                    if (body.Id != regiment.Id) _approachObstacles.Add(body);
                return;
            }
            foreach (var friend in _own)
            {
                if (friend.Id != regiment.Id && friend.Men > 0)
                    _approachObstacles.Add(BodyOf(in friend));
            }
            if (_allies != null) _approachObstacles.AddRange(_allies);
        }

        /// <summary>
        /// Returns the readable, non-rider enemy with this id and at least 4 men, or null.
        /// </summary>
        private AdvanceBody? FootTarget(int id)
        {
            foreach (var enemy in _targets)
            {
                if (enemy.Id == id && !enemy.Riders && enemy.Men >= 4 && Readable(enemy))
                    return enemy;
            }
            return null;
        }
    }
}
