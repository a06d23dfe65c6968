/*
 * Decides, frame by frame, what one block of the battle line does and where its foot regiment
 * should stand or walk. OrderInTheLine routes each block to one outcome: commit the reserve, free
 * the block, charge, run in at a foe, or march to a running place. RunningPlace layers several
 * corrections on a base place and ends with FollowingPlace, and EmitRunningPlace may skip
 * re-issuing a recent front goal. TryApproach, PlanClash and NoteSupportRecovery write
 * per-regiment plans into _approaches. TryApproach and PlanClash also add contact spans to
 * _approachClaims, which later PlanApproach calls in the same frame read. Several methods refill
 * the shared _approachObstacles list through FillApproachFriends before they read it, so it holds
 * the obstacles for whichever regiment was filled last.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>One block, one regiment, one frame: its orders for this frame, if any.</summary>
        private bool OrderInTheLine(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            // Uncommitted reserve and horse blocks never choose a fight here. They keep their
            // running place until ReserveGoes agrees, and then the reserve is committed and true
            // is returned.
            if ((block.Role == ArrayRole.Reserve || block.Role == ArrayRole.Horse) && !block.Committed)
            {
                if (!ReserveGoes())
                {
                    EmitRunningPlace(block, regiment);
                    return false;
                }

                CommitTheReserve();
                return true;
            }

            // Any block that is already committed, whatever its role, goes to Free and the method
            // returns true. The other exits return true only after Free or CommitTheReserve, and
            // false when an order was emitted or the place was held.
            if (block.Committed)
            {
                Free(block);
                return true;
            }

            AdvanceBody own = BodyOf(regiment);
            // Clearing RefusedSince here restarts the refusal timer that RefusedLong reads;
            // TryApproach sets it again when its plan comes back Blocked.
            block.RefusedSince = float.NaN;
            AdvanceBody? nearest;
            bool behind;
            // The results feed a fixed order of choices below: a charge first, then running in at
            // nearest, then the behind-our-own wait, then the closing-phase release.
            nearest = GoesInAt(block, own, out behind);
            int charged = WhoItCharges(block, own, nearest);

            // A non-negative id means charge. When the charged body is the nearest one, the order
            // point is 8 past the contact spot given by UpTo along _forward. Otherwise an empty
            // Spot is sent with the forward facing and only the target id.
            if (charged >= 0)
            {
                block.State = ArmyBrain.BlockState.Charging;
                block.ChargedAt = _now;
                block.Target = charged;
                block.GoesInAt = -1;
                if (nearest.HasValue && nearest.Value.Id == charged)
                {
                    Emit(block, ArmyOrderKind.Charge, Along(UpTo(block, own, nearest.Value), _forward, 8f), FacingOf(block), target: charged);
                }
                else
                {
                    Emit(block, ArmyOrderKind.Charge, default(Spot), _forward, target: block.Target);
                }

                return false;
            }

            if (nearest.HasValue)
            {
                AdvanceBody foe = nearest.Value;
                RunsIn(block, own, foe);
                return false;
            }

            // While behind, the block holds its running place for under 6 units of _now from the
            // first frame it was seen behind. For example, first seen at 10, it still holds at
            // 15.9 and is freed at 16. A block that has already gone in (WentInAt >= 0) is freed
            // at once.
            if (behind)
            {
                // NaN means the block is not waiting, so only the first frame of a wait sets the
                // timestamp.
                block.BehindOursSince = float.IsNaN(block.BehindOursSince) ? _now : block.BehindOursSince;
                if (block.WentInAt < 0 && _now - block.BehindOursSince < 6f)
                {
                    EmitRunningPlace(block, regiment);
                    return false;
                }

                block.BehindOursSince = float.NaN;
                Free(block);
                return true;
            }

            // Any frame that is not behind resets the wait, so a break starts the 6-unit count
            // over.
            block.BehindOursSince = float.NaN;
            // In Closing the block is released once contact has happened or the line gap is at
            // most 1 or unknown (MaxValue). It must also have no enemy in its lane, or
            // CanHelpOutsideItsLane must allow it; otherwise it keeps marching.
            if (_phase == ArmyPhase.Closing
                && (!float.IsNaN(_firstContact) || _lineGap <= 1f || _lineGap == float.MaxValue)
                && (!EnemyInLane(regiment) || CanHelpOutsideItsLane(block, regiment, own)))
            {
                Free(block);
                return true;
            }

            EmitRunningPlace(block, regiment);
            return false;
        }

        /// <summary>
        /// A line regiment near his given task may finish that task even though it
        /// lies outside his own marked lane.
        /// </summary>
        private bool CanHelpOutsideItsLane(ArmyBrain.Block block, in BrainRegiment regiment,
                                           AdvanceBody body)
        {
            // Only a Main block with company on its side, not drawn up and not between waves,
            // qualifies. It must have stood for at least 6 and hold a Move order whose place is
            // within 8 of the body's front.
            if (_side == null || _side.Alone || _asDrawnUp || _betweenWaves
                || block.Role != ArrayRole.Main || block.StoodFor < 6f
                || !block.HasGiven || block.GivenKind != ArmyOrderKind.Move
                || Distance(body.Front, block.GivenPlace) > 8f)
            {
                return false;
            }

            // _claims is refilled for this block before PickFight reads it. everyoneGoes is set
            // when only archers are left or the army is at rest.
            FillClaims(block);
            IReadOnlyList<AdvanceBody> targets = TargetsFor(block);
            const float Appetite = 30f;
            int index = RegimentAdvance.PickFight(body, targets, _friends, _claims,
                avoid: -1, everyoneGoes: OnlyHisArchersAreLeft() || _atRest);
            if (index < 0)
            {
                return false;
            }

            // A picked target inside the charge lane is refused here and left to the ordinary lane
            // path; riders, unreadable bodies and targets farther than 30 are refused as well.
            AdvanceBody target = targets[index];
            if (target.Riders || !Readable(target) || InChargeLane(body, target)
                || RegimentAdvance.Gap(body, target) > Appetite)
            {
                return false;
            }

            // _approachObstacles is rebuilt for this regiment just before the second route check,
            // and both routes must be clear for the help to go ahead.
            FillApproachFriends(regiment);
            return LocalFootAssault.ClearRoute(body, target.Front, _friends)
                && LocalFootAssault.ClearRoute(body, target.Front, _approachObstacles);
        }

        private void EmitRunningPlace(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            Spot place = RunningPlace(block, regiment), facing = FacingOf(block);
            // closingFoot picks out an ordinary advancing foot regiment of the main line: ours,
            // free, uncommitted, not held, not fighting, and in an army that is moving and not
            // falling back.
            bool closingFoot = (_phase == ArmyPhase.Marching || _phase == ArmyPhase.Closing)
                && _speed > 0f && !_asDrawnUp && !_fallingBack && !_betweenWaves && !_fightBegun
                && block.Role == ArrayRole.Main && block.State == ArmyBrain.BlockState.Free
                && !block.Committed && !block.BreaksOff && regiment.Ours && !regiment.Held
                && !regiment.Fighting && IsFoot(regiment);
            // In Closing, such a regiment may keep its earlier front goal, and the method then
            // returns without emitting anything.
            if (closingFoot && _phase == ArmyPhase.Closing
                && CanKeepFrontGoal(block, regiment, place, facing)) return;
            // FrontRunIssuedAt is stamped only when Emit actually appended an order, so
            // CanKeepFrontGoal's 2.5 window counts from the last real issue.
            int before = _orders.Count;
            Emit(block, ArmyOrderKind.Move, place, facing);
            if (closingFoot && _orders.Count != before)
                block.FrontRunIssuedAt = _now;
        }

        private bool CanKeepFrontGoal(ArmyBrain.Block block, in BrainRegiment regiment,
                                      Spot place, Spot facing)
        {
            // The old goal is kept only within 2.5 of its issue, and only if it was a running Move
            // facing within about 3 degrees of the new facing (cosine 0.9986). A supported target,
            // an approach target or a stored approach also rules it out.
            float age = _now - block.FrontRunIssuedAt;
            if (!(age >= 0f && age <= 2.5f) || !block.HasGiven || block.GivenKind != ArmyOrderKind.Move
                || !block.GivenRuns || Dot(facing, block.GivenFacing) < 0.9986f
                || regiment.SupportedFootTarget.HasValue || block.ApproachTarget >= 0
                || _approaches.ContainsKey(regiment.Id)) return false;
            // The old goal must lie 1 to 12 ahead of the new place and 2 to 20 ahead of the front,
            // within 1 sideways, with the new place at least 0.5 ahead of the front. Example:
            // front 0, new place 3, old goal 8 gives run 5 and current 8, so the goal is kept.
            Spot gap = Minus(block.GivenPlace, place);
            float run = Dot(gap, _forward), current = Dot(Minus(block.GivenPlace, regiment.Front), _forward);
            if (run < 1f || run > 12f || current < 2f || current > 20f
                || Math.Abs(Dot(gap, Right)) > 1f || Dot(Minus(place, regiment.Front), _forward) < 0.5f) return false;
            // A missing room reading counts as unlimited. If a regiment ahead leaves less room
            // than the distance to the old goal, the goal is dropped.
            float roomAlreadyOwed = RoomBehindItsOwn(block, regiment) ?? float.PositiveInfinity;
            if (roomAlreadyOwed < current) return false;
            AdvanceBody body = BodyOf(regiment);
            FillApproachFriends(regiment);
            // The route to the goal must be clear of approach obstacles, and the route to a point
            // 4 beyond it must be clear of _bodies.
            return LocalFootAssault.ClearRoute(body, block.GivenPlace, _approachObstacles)
                && LocalFootAssault.ClearRoute(body, Along(block.GivenPlace, _forward, 4f), _bodies);
        }

        /// <summary>The place a regiment runs to in a frame: forward, on its lane.</summary>
        private Spot RunningPlace(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            // The base place is the block's own place when there is no speed, and ClosingPlace for
            // a Main block in Closing. Otherwise it is up to 12 forward, capped while marching
            // with a known gap and HaltsToShoot at gap minus StopGap. For example, gap 20 and
            // StopGap 15 give 5, and gap 10 gives 0.
            Spot place;
            if (_speed <= 0f)
            {
                place = PlaceOf(block);
            }
            else if (_phase == ArmyPhase.Closing && block.Role == ArrayRole.Main)
            {
                place = ClosingPlace(block, regiment);
            }
            else
            {
                float allowed = _phase == ArmyPhase.Marching && _lineGap != float.MaxValue
                    && HaltsToShoot() ? Math.Max(0f, _lineGap - StopGap()) : 12f;
                place = Along(PlaceOf(block), _forward, Math.Min(12f, allowed));
            }

            // An existing Move order pulls the place toward its given place. Outside Closing the
            // pull is capped by how far the regiment's front lies ahead of the place. Example:
            // front 4 ahead and given place 10 ahead give run 4, which puts the place level with
            // the front.
            if ((_phase == ArmyPhase.Marching || _phase == ArmyPhase.Exchanging
                    || (_phase == ArmyPhase.Closing && block.Role != ArrayRole.Main))
                && block.HasGiven && block.GivenKind == ArmyOrderKind.Move)
            {
                float given = Dot(Minus(block.GivenPlace, place), _forward);
                float run = _phase == ArmyPhase.Closing
                    ? given : Math.Min(Dot(Minus(regiment.Front, place), _forward), given);
                if (run > 0f)
                {
                    place = Along(place, _forward, run);
                }
            }

            // A Main block in Closing is never placed behind its regiment's current front along
            // _forward.
            if (_phase == ArmyPhase.Closing && block.Role == ArrayRole.Main)
            {
                float behind = Dot(Minus(regiment.Front, place), _forward);
                if (behind > 0f)
                    place = Along(place, _forward, behind);
            }
            // A free reserve in Closing moves up to 4 behind the main line's rearmost face across
            // its slot, if that point is further forward.
            if (_phase == ArmyPhase.Closing && block.Role == ArrayRole.Reserve
                && !block.Committed && block.State == ArmyBrain.BlockState.Free
                && CloseBehindTheLine(block) is Spot behindLine && Dot(Minus(behindLine, place), _forward) > 0f)
                place = behindLine;
            // When EndItWillHold names a side, the reserve instead takes the across of that end
            // regiment's goal. It stands goal depth + 4 + half its own depth behind that goal's
            // front; for example 50 - 6 - 4 - 4 gives 36.
            if (_phase == ArmyPhase.Closing && block.Role == ArrayRole.Reserve
                && !block.Committed && block.State == ArmyBrain.BlockState.Free
                && EndItWillHold(block) is int side && side != 0
                && EndOfTheLine(side) is AdvanceBody end)
            {
                AdvanceBody goal = WhereTheEndGoes(end);
                Spot rel = Minus(goal.Front, _anchor);
                place = Slot(Dot(rel, Right), Dot(rel, _forward) - goal.Depth - 4f - regiment.Depth / 2f);
            }

            return FollowingPlace(block, regiment, place);
        }

        private Spot? CloseBehindTheLine(ArmyBrain.Block block)
        {
            // back takes the smallest rear-face forward coordinate among Main foot bodies whose
            // planned centre lies within half their width of block.Across. The result is null when
            // no such body exists.
            float? back = null;
            foreach (BrainRegiment r in _own)
            {
                ArmyBrain.Block b;
                if (!IsFoot(r) || !_blocks.TryGetValue(r.Id, out b) || b.Role != ArrayRole.Main)
                    continue;
                AdvanceBody body = WhereItGoes(r, b);
                Spot rel = Minus(Centre(body), _anchor);
                if (Math.Abs(Dot(rel, Right) - block.Across) >= HalfAlong(body, Right)) continue;
                float face = Dot(rel, _forward) - HalfAlong(body, _forward);
                back = back.HasValue ? Math.Min(back.Value, face) : face;
            }

            return back.HasValue ? (Spot?)Slot(block.Across, back.Value - 4f) : null;
        }

        private AdvanceBody WhereItGoes(in BrainRegiment regiment, ArmyBrain.Block block)
        {
            // The body is moved to its given Move place only when that place lies ahead of the
            // current front; otherwise the current body is returned unchanged.
            AdvanceBody body = BodyOf(regiment);
            if (!block.HasGiven || block.GivenKind != ArmyOrderKind.Move || Dot(Minus(block.GivenPlace, regiment.Front), _forward) <= 0f)
                return body;
            AdvanceBody goal = body;
            goal.Front = block.GivenPlace;
            return goal;
        }

        private AdvanceBody WhereTheEndGoes(AdvanceBody end)
        {
            // Looks up the end body's regiment to use its planned place, and falls back to the
            // body as passed when it is not found in _own or has no block.
            foreach (BrainRegiment r in _own)
            {
                ArmyBrain.Block b;
                if (r.Id == end.Id && _blocks.TryGetValue(r.Id, out b))
                    return WhereItGoes(r, b);
            }
            return end;
        }

        private Spot FollowingPlace(ArmyBrain.Block block, in BrainRegiment regiment, Spot place)
        {
            // Only free, uncommitted foot in Marching or Closing that is not Covers is checked. A
            // negative room, with 0.01 of tolerance, makes it stand at its current front instead
            // of the computed place.
            if ((_phase != ArmyPhase.Marching && _phase != ArmyPhase.Closing) || !IsFoot(regiment)
                || block.State != ArmyBrain.BlockState.Free || block.Committed || Covers(regiment))
                return place;
            float? room = RoomBehindItsOwn(block, regiment);
            return room.HasValue && room.Value + 0.01f < 0f ? regiment.Front : place;
        }

        private float? RoomBehindItsOwn(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            // Room is measured against each other foot regiment whose block is more than 3 further
            // Ahead, overlaps sideways, and reaches beyond this front edge. The smallest room
            // wins, and null means no such regiment or an unreadable body.
            AdvanceBody body = BodyOf(regiment);
            if (!Readable(body)) return null;
            Spot own = Centre(body);
            float ownAcross = Dot(own, Right), ownHalf = HalfAlong(body, Right);
            float ownFront = Dot(own, _forward) + HalfAlong(body, _forward);
            float? room = null;
            foreach (BrainRegiment ahead in _own)
            {
                ArmyBrain.Block aheadBlock;
                if (ahead.Id == regiment.Id || !IsFoot(ahead) || !_blocks.TryGetValue(ahead.Id, out aheadBlock)
                    || aheadBlock.Ahead <= block.Ahead + 3f) continue;
                AdvanceBody other = BodyOf(ahead);
                if (!Readable(other)) continue;
                Spot aheadPlace = Centre(other);
                if (Math.Abs(Dot(aheadPlace, Right) - ownAcross) >= ownHalf + HalfAlong(other, Right)) continue;
                float aheadDepth = HalfAlong(other, _forward), aheadFront = Dot(aheadPlace, _forward);
                if (aheadFront + aheadDepth <= ownFront) continue;
                AdvanceBody ownGoal = body;
                ownGoal.Front = PlaceOf(block);
                ownGoal.Facing = FacingOf(block);
                AdvanceBody aheadGoal = other;
                aheadGoal.Front = PlaceOf(aheadBlock);
                aheadGoal.Facing = FacingOf(aheadBlock);
                // Spacing is the forward clearance between the two blocks' planned bodies, clamped
                // to 0.5..8. Example: own edge 10, their rear 14, clearance 2 give room 2. With
                // clearance 20 the spacing is 8 and the room is -4, so FollowingPlace holds the
                // regiment.
                float sideClearance = Dot(Minus(Centre(aheadGoal), Centre(ownGoal)), _forward)
                    - HalfAlong(aheadGoal, _forward) - HalfAlong(ownGoal, _forward);
                float spacing = Math.Max(0.5f, Math.Min(8f, sideClearance));
                float along = aheadFront - aheadDepth - ownFront - spacing;
                room = room.HasValue ? Math.Min(room.Value, along) : along;
            }

            return room;
        }

        private Spot ClosingPlace(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            Spot place = PlaceOf(block);
            if (_phase != ArmyPhase.Closing || _betweenWaves || block.Role != ArrayRole.Main) return place;
            AdvanceBody body = BodyOf(regiment);
            // lateral ends as the smallest forward distance to a readable foot target of at least
            // 4 men that lies ahead of the front. The target must be in the charge lane or not met
            // by another front within 45.
            float lateral = float.MaxValue;
            foreach (AdvanceBody target in _targets)
            {
                if (!target.Riders && target.Men >= 4 && Readable(target)
                    && (InChargeLane(body, target) || !AnotherFrontMeets(body.Id, target, 45f)))
                {
                    float lateralDistance = Dot(Minus(target.Front, regiment.Front), _forward);
                    if (lateralDistance >= 0f) lateral = Math.Min(lateral, lateralDistance);
                }
            }

            if (lateral == float.MaxValue) return place;
            // A place beyond that distance is pulled back to it. Otherwise it advances by up to 12
            // minus offset but not past the foe: offset 3 and lateral 20 give +9, offset 3 and
            // lateral 5 give +2, and offset 8 and lateral 5 give -3.
            float offset = Dot(Minus(place, regiment.Front), _forward);
            if (offset > lateral)
                return Along(place, _forward, lateral - offset);
            return Along(place, _forward, Math.Max(0f, Math.Min(12f - offset, lateral - offset)));
        }

        private bool RefusedLong(ArmyBrain.Block block)
        {
            // True once a refusal has lasted at least 6 units of _now; NaN means no refusal is
            // running.
            return !float.IsNaN(block.RefusedSince) && _now - block.RefusedSince >= 6f;
        }

        private bool TryApproach(ArmyBrain.Block block, in BrainRegiment regiment, int selected,
                                 bool inLine, InfantryContactFace? explicitFace = null,
                                 float approachRange = 45f, bool blockedFallsThrough = false)
        {
            // Only a ready, unheld, unengaged foot regiment of ours that is not Covers, outside
            // drawn-up and between-wave states, may approach.
            if (regiment.ContactReadiness != InfantryContactReadiness.Ready || _asDrawnUp || _betweenWaves || !regiment.Ours || regiment.Held
                || regiment.Fighting || !IsFoot(regiment) || Covers(regiment)) return false;
            AdvanceBody own = BodyOf(regiment);
            // Outside the line, with no explicit face, a still-valid earlier approach target
            // overrides the passed selection.
            if (!inLine && explicitFace == null && block.ApproachTarget >= 0
                && FootTarget(block.ApproachTarget) != null) selected = block.ApproachTarget;
            AdvanceBody? nearest = null;
            float gap = float.MaxValue;
            foreach (AdvanceBody target in _targets)
            {
                if (target.Riders || target.Men < 4 || !Readable(target)
                    || (selected >= 0 && target.Id != selected)
                    || inLine && !InChargeLane(own, target)) continue;
                float closeness = RegimentAdvance.Gap(own, target);
                // The current approach target stays eligible past approachRange, up to the larger
                // of approachRange and 45 plus the mean width. Widths 10 and 20 give 60.
                float releaseRange = Math.Max(approachRange, 45f + (own.Width + target.Width) / 2f);
                bool heldRelease = block.ApproachTarget == target.Id && closeness <= releaseRange;
                if (closeness > approachRange && !heldRelease) continue;
                if (closeness < gap)
                {
                    nearest = target;
                    gap = closeness;
                }
            }

            if (!nearest.HasValue) return false;
            AdvanceBody foe = nearest.Value;
            // In line and already at contact (gap <= 0), the approach is refused when the foe's
            // reversed facing is further from _forward than WellOffItsWayCosine allows.
            if (inLine && gap <= 0f && Dot(_forward, Along(default(Spot),
                Unit(foe.Facing), -1f)) < WellOffItsWayCosine) return false;
            InfantryContactFace face = explicitFace ?? (inLine
                ? InfantryContactFace.Front : DefaultContactFace(block, own, foe));
            // In line, planning starts from the block's own place and is held to its ContactLane;
            // outside the line it starts from the current front with no lane.
            Spot raw = inLine ? PlaceOf(block) : regiment.Front;
            InfantryApproachLane? lane = inLine ? ContactLane(block, regiment) : null;
            FillApproachFriends(regiment);
            InfantryApproachDecision decision;
            InfantryApproachPlan plan = PlanApproach(regiment, own, foe, face, raw,
                inLine, selected, approachRange, lane, false, out decision);
            // A blocked in-line plan for a plain free Main block more than 4.5 away tries another
            // front target inside its lane. The alternative is adopted only if its plan is not
            // Blocked, and it is recorded in FrontAlternateTarget, which FootTask later returns.
            if (inLine && selected < 0 && explicitFace == null && plan.Stage == InfantryApproachStage.Blocked
                && block.Role == ArrayRole.Main && block.State == ArmyBrain.BlockState.Free && !block.Committed && !block.OwnFight && block.EdgeTask == null
                && block.ClashTarget < 0 && regiment.SupportedFootTarget == null && gap > 4.5f && lane.HasValue)
            {
                InfantryApproachLane ownLane = lane.Value;
                AdvanceBody? alternate = AlternateFrontTarget(own, foe.Id, ownLane, approachRange);
                if (alternate.HasValue)
                {
                    InfantryApproachDecision alternateDecision;
                    InfantryApproachPlan alternatePlan = PlanApproach(regiment, own, alternate.Value, face, raw,
                        inLine, selected, approachRange, lane, true, out alternateDecision);
                    if (alternatePlan.Stage != InfantryApproachStage.Blocked)
                    {
                        block.FrontAlternateTarget = alternate.Value.Id;
                        foe = alternate.Value;
                        plan = alternatePlan;
                        decision = alternateDecision;
                    }
                }
            }

            // Outside the line, a blocked Front approach searches every other foot target within
            // 45 whose default face is Front. It keeps the nearest one by front distance that
            // plans unblocked and retargets the block to it.
            bool autonomousFront = !inLine && explicitFace == null && !block.OwnFight
                && block.EdgeTask == null && face == InfantryContactFace.Front;
            if (autonomousFront && plan.Stage == InfantryApproachStage.Blocked)
            {
                float balanced = float.MaxValue;
                foreach (AdvanceBody candidate in _targets)
                {
                    if (candidate.Id == foe.Id || candidate.Riders || candidate.Men < 4
                        || !Readable(candidate) || RegimentAdvance.Gap(own, candidate) > 45f
                        || DefaultContactFace(block, own, candidate) != InfantryContactFace.Front) continue;
                    InfantryApproachPlan alternate = PlanApproach(regiment, own, candidate,
                        InfantryContactFace.Front, regiment.Front, inLine, selected,
                        approachRange, null, true, out InfantryApproachDecision alternateDecision);
                    float distance = Distance(own.Front, candidate.Front);
                    if (alternate.Stage == InfantryApproachStage.Blocked || distance >= balanced) continue;
                    balanced = distance;
                    foe = candidate;
                    plan = alternate;
                    decision = alternateDecision;
                }
                if (balanced < float.MaxValue)
                    block.Target = foe.Id;
            }

            // With blockedFallsThrough, a blocked plan returns false before anything is stored,
            // claimed or emitted.
            if (blockedFallsThrough && plan.Stage == InfantryApproachStage.Blocked)
                return false;
            if (plan.Stage == InfantryApproachStage.Dressing)
            {
                plan.Place = InfantryApproach.DressingGoal(own, foe, face, plan.Place,
                    plan.Facing, _approachSeconds, regiment.Pace, 12f,
                    _approachObstacles);
            }

            // This is evaluated after the search, so it holds only if still blocked. A successful
            // dress becomes Dressing, but assigned keeps it from claiming the target or span.
            bool resistedDressing = autonomousFront && plan.Stage == InfantryApproachStage.Blocked;
            // The dress fallback runs only while still blocked and more than 4.5 away, facing
            // against the foe's facing; on success the plan becomes Dressing at that place.
            Spot dressPlace = regiment.Front;
            Spot dressFacing = regiment.Facing;
            bool assigned = resistedDressing && RegimentAdvance.Gap(own, foe) > 4.5f
                && InfantryApproach.TryDressAt(own, Along(default(Spot), Unit(foe.Facing), -1f),
                    _approachSeconds, regiment.Pace, _approachObstacles, out dressPlace, out dressFacing);
            if (assigned) { plan.Place = dressPlace; plan.Facing = dressFacing; plan.Stage = InfantryApproachStage.Dressing; }
            // decision is non-null only when diagnostics are captured, and it then records the
            // plan actually used.
            if (decision != null) decision.AppliedPlan = plan;
            // A blocked plan keeps the first blocked time so RefusedLong can measure it; any
            // unblocked plan clears it.
            block.RefusedSince = plan.Stage != InfantryApproachStage.Blocked ? float.NaN
                : (float.IsNaN(block.RefusedSince) ? _now : block.RefusedSince);
            // The plan is stored even when blocked. A target and span are claimed only for real,
            // non-fallback plans, and the claim goes into _approachClaims so later plans in this
            // frame see it.
            _approaches[regiment.Id] = plan;
            if (plan.Stage != InfantryApproachStage.Blocked && !assigned)
            {
                block.ApproachTarget = foe.Id;
                block.ApproachSpan = plan.Span;
                _approachClaims.Add(plan.Span);
            }

            // A Dressing plan whose facing or place differs from the given Move, even slightly,
            // clears HasGiven before the new Move is emitted.
            if (plan.Stage == InfantryApproachStage.Dressing && block.HasGiven
                && block.GivenKind == ArmyOrderKind.Move)
            {
                bool abandoned = Dot(plan.Facing, block.GivenFacing) < 0.9999999f
                    || Distance(plan.Place, block.GivenPlace) > 0.01f;
                if (abandoned) block.HasGiven = false;
            }
            // Every path that gets this far emits a Move to the plan's place, blocked plans
            // included, and returns true.
            Emit(block, ArmyOrderKind.Move, plan.Place, plan.Facing);
            return true;
        }

        private AdvanceBody? AlternateFrontTarget(AdvanceBody own, int refused,
                                                  InfantryApproachLane lane, float range)
        {
            AdvanceBody? best = null;
            float gap = float.MaxValue;
            // A candidate must be in the charge lane and ahead of our front, with us on its facing
            // side and its facing turned toward us within WellOffItsWayCosine. It must also lie
            // within the lane bounds; the nearest within range wins.
            foreach (AdvanceBody candidate in _targets)
            {
                if (candidate.Id == refused || candidate.Riders || candidate.Men < 4
                    || !Readable(candidate) || !InChargeLane(own, candidate)) continue;
                Spot x = Unit(candidate.Facing);
                Spot rel = Minus(candidate.Front, own.Front);
                if (Dot(rel, _forward) <= 0f || Dot(rel, x) > 0f
                    || -Dot(x, _forward) < WellOffItsWayCosine) continue;
                float across = Dot(Minus(candidate.Front, lane.Origin), lane.Across);
                if (across < lane.Minimum || across > lane.Maximum) continue;
                float closeness = RegimentAdvance.Gap(own, candidate);
                if (closeness > range || closeness >= gap) continue;
                best = candidate;
                gap = closeness;
            }
            return best;
        }

        private InfantryApproachPlan PlanApproach(in BrainRegiment regiment, AdvanceBody own,
            AdvanceBody foe, InfantryContactFace face, Spot preferred, bool inLine,
            int selected, float range, InfantryApproachLane? lane, bool alternative,
            out InfantryApproachDecision decision)
        {
            decision = null;
            // Without diagnostics the plan is computed directly. With them, obstacles and claims
            // are copied to arrays first, so the recorded decision keeps the inputs as they were,
            // and the list is created on first use.
            if (!CaptureInfantryDiagnostics)
            {
                return InfantryApproach.Plan(own, foe, face, preferred, _approachSeconds,
                    regiment.Pace, _approachObstacles, _approachClaims,
                    lane: lane);
            }

            AdvanceBody[] obstacles = _approachObstacles.ToArray();
            InfantryContactSpan[] claims = _approachClaims.ToArray();
            InfantryApproachDiagnostic diagnostic = new InfantryApproachDiagnostic();
            InfantryApproachPlan plan = InfantryApproach.Plan(own, foe, face, preferred,
                _approachSeconds, regiment.Pace, _approachObstacles, _approachClaims,
                lane: lane, diagnostic: diagnostic);
            decision = new InfantryApproachDecision(regiment.Id, own, foe, face, preferred,
                _approachSeconds, regiment.Pace, range, inLine, selected, lane,
                obstacles, claims, plan, diagnostic, alternative);
            (_infantryApproachDecisions ?? (_infantryApproachDecisions =
                new List<InfantryApproachDecision>())).Add(decision);
            return plan;
        }

        private static InfantryContactFace DefaultContactFace(ArmyBrain.Block block,
                                                              AdvanceBody own,
                                                              AdvanceBody target)
        {
            // The face is Front unless the block has its own fight or an edge task, or our front
            // lies behind the target's facing line (negative dot); then FaceFrom chooses it.
            return block.OwnFight || block.EdgeTask != null
                || Dot(Minus(own.Front, target.Front), Unit(target.Facing)) < 0f
                ? InfantryApproach.FaceFrom(own, target) : InfantryContactFace.Front;
        }

        private void FillApproachFriends(in BrainRegiment regiment)
        {
            // The list is rebuilt for each regiment and always excludes that regiment. When
            // _physicalObstacles is set it alone is used; otherwise own regiments with men that
            // are not WalkedThrough are used, plus allies.
            _approachObstacles.Clear();
            if (_physicalObstacles != null)
            {
                foreach (AdvanceBody body in _physicalObstacles)
                {
                    if (body.Id != regiment.Id) _approachObstacles.Add(body);
                }
                return;
            }

            foreach (BrainRegiment own in _own)
            {
                if (own.Id != regiment.Id && own.Men > 0 && !WalkedThrough(own))
                    _approachObstacles.Add(BodyOf(own));
            }

            if (_allies != null)
                _approachObstacles.AddRange(_allies);
        }

        private AdvanceBody? FootTarget(int id)
        {
            // The same foot filter as elsewhere applies: not riders, at least 4 men, readable. Ids
            // with no match, such as -1, give null.
            foreach (AdvanceBody target in _targets)
            {
                if (target.Id == id && !target.Riders && target.Men >= 4 && Readable(target))
                    return target;
            }

            return null;
        }

        private int? FootTask(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            // Targets are tried in priority order: clash target, supported target, then the charge
            // or edge target within 45 for free, charging or committed blocks, then in Closing for
            // Main blocks only the alternate front target and the nearest in-lane foot within 45.
            if (!regiment.Ours || regiment.Men <= 0 || !IsFoot(regiment) || Covers(regiment)
                || _betweenWaves || block.BreaksOff)
                return null;

            if (block.ClashTarget >= 0 && FootTarget(block.ClashTarget) != null)
                return block.ClashTarget;
            int? inherited = regiment.SupportedFootTarget;
            if (inherited.HasValue && FootTarget(inherited.Value) != null)
                return inherited.Value;

            if (block.Committed || block.State == ArmyBrain.BlockState.Free
                || block.State == ArmyBrain.BlockState.Charging)
            {
                AdvanceBody? charging = FootTarget(block.EdgeTask?.Target ?? block.Target);
                if (charging.HasValue && RegimentAdvance.Gap(BodyOf(regiment), charging.Value) <= 45f)
                    return charging.Value.Id;
            }

            if (_phase != ArmyPhase.Closing || block.Role != ArrayRole.Main)
                return null;
            if (block.FrontAlternateTarget >= 0) return block.FrontAlternateTarget;

            const float Appetite = 45f;
            float nearest = Appetite;
            int selected = -1;
            AdvanceBody own = BodyOf(regiment);
            foreach (AdvanceBody target in _targets)
            {
                if (target.Riders || target.Men < 4 || !Readable(target)
                    || !InChargeLane(own, target)) continue;
                float gap = RegimentAdvance.Gap(own, target);
                // With <= a later target at an equal gap replaces the earlier one.
                if (gap <= nearest)
                {
                    nearest = gap;
                    selected = target.Id;
                }
            }

            return selected < 0 ? (int?)null : selected;
        }

        private void PlanClash(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            if (!regiment.Ours || regiment.Men < FewestForATask || !IsFoot(regiment) || Covers(regiment)
                || _betweenWaves || block.BreaksOff)
            {
                block.ClashTarget = -1;
                return;
            }

            // With no valid clash target, a ready regiment adopts its supported target. It reuses
            // the face of its approach span when that span belongs to the same target, and
            // otherwise takes FaceFrom.
            if (FootTarget(block.ClashTarget) == null)
            {
                if (regiment.ContactReadiness == InfantryContactReadiness.Ready
                    && regiment.SupportedFootTarget is int inherited
                    && FootTarget(inherited) is AdvanceBody supported)
                {
                    block.ClashFace = block.ApproachTarget == supported.Id && block.ApproachSpan.HasValue
                        ? block.ApproachSpan.Value.Face : InfantryApproach.FaceFrom(BodyOf(regiment), supported);
                    block.ClashTarget = supported.Id;
                }
            }
            AdvanceBody? maybeTarget = FootTarget(block.ClashTarget);
            if (maybeTarget == null)
            {
                block.ClashTarget = -1;
                return;
            }

            AdvanceBody target = maybeTarget.Value;
            FillApproachFriends(regiment);
            AdvanceBody own = BodyOf(regiment);
            // The stored approach span is reused only when it belongs to this target. A blocked
            // goal drops the target unless the regiment is already fighting; otherwise the goal is
            // stored and its span claimed.
            InfantryApproachPlan goal = InfantryApproach.ClashGoalWithBlockage(own, target,
                block.ClashFace, block.ApproachTarget == target.Id ? block.ApproachSpan : null,
                12f, _approachObstacles, out bool blocked);
            if (!regiment.Fighting && blocked)
            {
                block.ClashTarget = -1;
                return;
            }

            _approaches[regiment.Id] = goal;
            _approachClaims.Add(goal.Span);
        }

        private InfantryApproachLane? ContactLane(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            // The lane lies between the nearest Main foot neighbours on each side, 3 beyond their
            // half-widths taken with the block's facing. Example: a neighbour at -20 with half 5
            // gives left -12. Neighbours within 0.01 are ignored, and having none on either side
            // gives null.
            float left = float.NegativeInfinity, right = float.PositiveInfinity;
            foreach (BrainRegiment other in _own)
            {
                ArmyBrain.Block b;
                if (other.Id == regiment.Id || !other.Ours || other.Held || !IsFoot(other)
                    || !_blocks.TryGetValue(other.Id, out b) || b.Role != ArrayRole.Main) continue;
                float difference = b.Across - block.Across;
                AdvanceBody body = BodyOf(other);
                body.Facing = FacingOf(b);
                float half = HalfAlong(body, Right);
                if (difference < -0.01f)
                    left = Math.Max(left, b.Across + half + 3f);
                else if (difference > 0.01f)
                    right = Math.Min(right, b.Across - half - 3f);
            }

            return float.IsNegativeInfinity(left) && float.IsPositiveInfinity(right) ? (InfantryApproachLane?)null
                : new InfantryApproachLane(_anchor, Right, left, right);
        }

        private void NoteSupportRecovery(ArmyBrain.Block block, in BrainRegiment regiment)
        {
            // After a give-up (GaveUpOn >= 0), a ready regiment with a target within 45 stores a
            // Blocked plan at its current front. That span has both numbers zero, and it is not
            // added to _approachClaims.
            if (regiment.ContactReadiness != InfantryContactReadiness.Ready || block.GaveUpOn < 0) return;
            int index = RegimentAdvance.Nearest(BodyOf(regiment), _targets);
            if (index < 0 || RegimentAdvance.Gap(BodyOf(regiment), _targets[index]) > 45f) return;
            AdvanceBody target = _targets[index];
            _approaches[regiment.Id] = new InfantryApproachPlan(regiment.Front, regiment.Facing,
                InfantryApproachStage.Blocked, new InfantryContactSpan(target.Id,
                    InfantryApproach.FaceFrom(BodyOf(regiment), target), 0f, 0f));
        }
    }
}
