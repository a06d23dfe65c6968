/*
 * Chooses which enemy each of our foot regiments should close with, and gives the orders for
 * regiments in the free state. FootTask and PlanClash pick and plan a clash target, and PlanClash
 * records the approach goal in _approaches and _approachClaims. GoesInAt, WhoItCharges and
 * ChargesFrom decide when a front regiment goes in or charges, using geometry helpers that test
 * the charge lane and how much of the way is filled by our own men. OrderFree ticks the regiment's
 * AdvancingRegiment and turns its result, foot-handoff routes or a reserve's long wait into Move
 * or Charge orders. FillFriends must run before ThroughOurs or BehindOurs, which read _friends,
 * and _coversIt is a buffer shared across calls.
 */
using System;
namespace JalleDex.Core.Battlefield.V2
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// The living company this regiment should go at, if it should.
        /// </summary>
        private int? FootTask(Block block, in BrainRegiment regiment)
        {
            // Any of these gates ends the search: not ours, no men, not foot, covering, between
            // waves, or breaking off. Unlike PlanClash, a regiment with even one man gets through.
            if (!regiment.Ours || regiment.Men <= 0 || !IsFoot(regiment)
                || Covers(regiment) || _betweenWaves || block.BreaksOff)
            {
                return null;
            }
            // Checked in priority order: a clash target that still resolves, then the supported
            // foot target, then the block's own target when close, then the front alternate, then
            // a search.
            if (block.ClashTarget >= 0 && FootTarget(block.ClashTarget) != null)
            {
                return block.ClashTarget;
            }
            // A supported target that FootTarget no longer resolves falls through to the later
            // choices instead of returning a dead id.
            var supportedFoot = regiment.SupportedFootTarget;
            if (supportedFoot.HasValue && FootTarget(supportedFoot.Value) != null)
            {
                return supportedFoot.Value;
            }

            // A committed block, or one that is free or charging, may take its edge task's target,
            // or failing that its own Target, but only within 45.
            if (block.Committed
                || block.State == BlockState.Free || block.State == BlockState.Charging)
            {
                // EdgeTask?.Target is used when it has a value, so an edge task with no target
                // falls back to block.Target.
                var target = FootTarget(block.EdgeTask?.Target ?? block.Target);
                if (target.HasValue && RegimentAdvance.Gap(BodyOf(regiment), target.Value) <= 45f)
                {
                    return target.Value.Id;
                }
            }
            // Beyond this point only front-role regiments in the Closing phase get a target.
            if (_phase != ArmyPhase.Closing || block.Role != ArrayRole.Front)
            {
                return null;
            }
            // A non-negative alternate is returned as it stands, without checking that FootTarget
            // resolves it.
            if (block.FrontAlternateTarget >= 0)
            {
                return block.FrontAlternateTarget;
            }

            // Starting best at 45 keeps any enemy farther than 45 out. Because the test is <=, a
            // later enemy at an equal gap replaces an earlier one. Example: enemies at 30 and 40
            // give the one at 30, and two at 30 give the second.
            var best = 45f;
            var which = -1;
            var mine = BodyOf(regiment);
            foreach (var enemy in _targets)
            {
                // Riders, bodies under 4 men, unreadable ones and any outside the charge lane are
                // never picked here.
                if (enemy.Riders || enemy.Men < 4 || !Readable(enemy) || !InChargeLane(mine, enemy))
                {
                    continue;
                }
                var gap = RegimentAdvance.Gap(mine, enemy);
                if (gap <= best)
                {
                    best = gap;
                    which = enemy.Id;
                }
            }
            // which stays -1 when nothing qualified, and that becomes null.
            return which < 0 ? (int?)null : which;
        }

        private void PlanClash(Block block, in BrainRegiment regiment)
        {
            // Needs at least 10 men. On any gate failure the clash target is cleared, so a
            // regiment that stops qualifying drops its clash.
            if (!regiment.Ours || regiment.Men < 10
                || !IsFoot(regiment) || Covers(regiment) || _betweenWaves || block.BreaksOff)
            {
                block.ClashTarget = -1;
                return;
            }

            // An existing clash target is kept while FootTarget still resolves it. Only when it is
            // missing or stale is the supported target adopted, and only if contact readiness is
            // Ready.
            if (block.ClashTarget < 0 || FootTarget(block.ClashTarget) == null)
            {
                var supportedFoot = regiment.SupportedFootTarget;
                if (regiment.ContactReadiness == InfantryContactReadiness.Ready
                    && supportedFoot.HasValue)
                {
                    var target = FootTarget(supportedFoot.Value);
                    if (target.HasValue)
                    {
                        // The face stored on the approach span is reused when that span belongs to
                        // this same target. Otherwise the face is worked out afresh from the two
                        // bodies.
                        block.ClashFace =
                            block.ApproachTarget == target.Value.Id
                            && block.ApproachSpan.HasValue
                                ? block.ApproachSpan.Value.Face
                                : InfantryApproach.FaceFrom(BodyOf(regiment), target.Value);
                        block.ClashTarget = target.Value.Id;
                    }
                }
            }

            // This catches both a -1 left by the branch above and a target that has gone, clearing
            // the clash in either case.
            if (FootTarget(block.ClashTarget) is not AdvanceBody target2)
            {
                block.ClashTarget = -1;
                return;
            }
            // Refreshes the approach-friend state for this regiment just before the goal is
            // computed.
            FillApproachFriends(regiment);
            // The stored approach span is passed only when it belongs to the clash target, so a
            // span for some other enemy never shapes this goal. Foot clearance is fixed at 12.
            var goal = InfantryApproach.ClashGoalWithBlockage(
                BodyOf(regiment),
                target2,
                block.ClashFace,
                block.ApproachTarget != target2.Id ? null : block.ApproachSpan,
                footClearance: 12f,
                obstacles: _approachObstacles,
                out var blocked);
            // A blocked goal drops the clash only for a regiment not yet fighting. One already
            // fighting keeps its goal even when blocked.
            if (!regiment.Fighting && blocked)
            {
                block.ClashTarget = -1;
                return;
            }
            // Overwrites any earlier plan for this regiment and adds the goal's span to the shared
            // claims list.
            _approaches[regiment.Id] = goal;
            _approachClaims.Add(goal.Span);
        }

        private InfantryApproachLane? ContactLane(Block block, in BrainRegiment regiment)
        {
            // The limits start unbounded, and each side is narrowed only by neighbours found on
            // that side.
            var leftLimit = float.NegativeInfinity;
            var rightLimit = float.PositiveInfinity;
            var searchingSideKnown = false;
            var searchingSideIsLeft = false;
            foreach (var other in _own)
            {
                // Only our own, unheld foot regiments with a block in the front role count as
                // neighbours.
                if (other.Id == regiment.Id || !other.Ours || other.Held || !IsFoot(other)
                    || !_blocks.TryGetValue(other.Id, out var otherBlock)
                    || otherBlock.Role != ArrayRole.Front)
                {
                    continue;
                }
                // side is the neighbour's Across offset from this block: negative means left,
                // positive means right.
                var side = otherBlock.Across - block.Across;
                // A neighbour within 0.01 of the same Across is treated as sharing the slot and
                // ignored.
                if (side <= 0.01f && side >= -0.01f)
                {
                    continue;
                }
                // The first neighbour fixes the side. Any later one on the other side makes the
                // method give up with null, so a lane is only bounded on one side.
                if (searchingSideKnown && searchingSideIsLeft != side < 0f)
                {
                    return null; // Adjacent groups are both between two foes.
                }
                searchingSideKnown = true;
                searchingSideIsLeft = side < 0f;
                // Its width is measured with the facing of its block's place, not the facing it
                // has at the moment.
                var otherBody = BodyOf(other);
                otherBody.Facing = FacingOf(otherBlock);
                var otherHalfWidth = HalfAlong(otherBody, Right);
                // The lane edge sits 3 beyond the neighbour's half-width. Example: a neighbour at
                // Across -20 with half-width 10 gives a left limit of -7. Max and Min keep
                // whichever neighbour is nearest.
                if (side < 0f)
                {
                    leftLimit = Math.Max(
                        leftLimit,
                        otherBlock.Across + otherHalfWidth + 3f);
                }
                else
                {
                    rightLimit = Math.Min(
                        rightLimit,
                        otherBlock.Across - otherHalfWidth - 3f);
                }
            }
            // With no neighbours both limits stay infinite and there is no lane. Otherwise the
            // lane runs along Right from _anchor.
            return float.IsNegativeInfinity(leftLimit) && float.IsPositiveInfinity(rightLimit)
                ? (InfantryApproachLane?)null
                : new InfantryApproachLane(_anchor, Right, leftLimit, rightLimit);
        }

        private void NoteSupportRecovery(Block block, in BrainRegiment regiment)
        {
            // Acts only when the regiment is Ready and the block has given up on someone, marked
            // by GaveUpOn >= 0.
            if (regiment.ContactReadiness != InfantryContactReadiness.Ready
                || block.GaveUpOn < 0)
            {
                return;
            }
            var body = BodyOf(regiment);
            // Nearest returns a negative index when there is nothing, and anything farther than 45
            // is also left alone.
            var index = RegimentAdvance.Nearest(body, _targets);
            if (index < 0 || RegimentAdvance.Gap(body, _targets[index]) > 45f)
            {
                return;
            }
            var foe = _targets[index];
            // Records a Blocked plan at the regiment's current front and facing, with a zero-width
            // contact span on the nearest foe. This replaces whatever plan this regiment had in
            // _approaches.
            _approaches[regiment.Id] = new InfantryApproachPlan(
                regiment.Front,
                regiment.Facing,
                InfantryApproachStage.Blocked,
                new InfantryContactSpan(
                    foe.Id,
                    InfantryApproach.FaceFrom(body, foe),
                    0f,
                    0f));
        }

        /// <summary>
        /// The enemy this regiment should now go in at and fight — either a
        /// fresh one to break off and charge, or the one it was already
        /// going in at while it stands past one it met along the way.
        /// Null unless the regiment is at it; otherwise <paramref
        /// name="friendInTheWay"/> tells why not.
        /// </summary>
        private AdvanceBody? GoesInAt(
            Block block, AdvanceBody body, out bool friendInTheWay)
        {
            friendInTheWay = false;
            // Only front-role blocks in Closing, outside a break between waves, go in.
            // friendInTheWay has already been reset for these early exits.
            if (_phase != ArmyPhase.Closing || _betweenWaves || block.Role != ArrayRole.Front)
            {
                return null;
            }
            // Loads _friends for this block, which ThroughOurs reads through BehindOurs further
            // down.
            FillFriends(block.Id);

            // stood is the enemy it already went in at, kept only while it still resolves and is
            // still worth holding to.
            AdvanceBody? stood = FootTarget(block.WentInAt);
            if (stood.HasValue)
            {
                // If the way to it runs through our own men, it is dropped at once and the cause
                // is reported.
                if (ThroughOurs(block, body, stood.Value))
                {
                    friendInTheWay = true;
                    stood = null;
                }
                else if (RegimentAdvance.Gap(body, stood.Value) <= 60f)
                {
                    // Back within 60, so any running lost-contact timer is cleared.
                    block.LostHimSince = float.NaN;
                }
                else if (float.IsNaN(block.LostHimSince))
                {
                    // The first tick it is found beyond 60 starts the timer.
                    block.LostHimSince = _now;
                }
                else if (_now - block.LostHimSince >= 3f)
                {
                    // After 3 s continuously beyond 60 it is let go. Example: first beyond 60 at
                    // t=10, still beyond at t=13, so it is dropped.
                    stood = null;
                }
            }

            // A new enemy has to be at least 10 nearer than the one it stands at, and never
            // farther than 45. Example: stood at 35 gives a best of 25, so a newcomer at 24 wins
            // and one at 28 does not. Stood at 8 gives -2, so nothing replaces it.
            var best = stood is { } s ? RegimentAdvance.Gap(body, s) - 10f : 45f;
            AdvanceBody? found = null;
            foreach (var enemy in _targets)
            {
                // The one already gone in at is skipped here, because it is handled through stood.
                if (enemy.Riders || enemy.Men < 4 || enemy.Id == block.WentInAt
                    || !Readable(enemy) || !InChargeLane(body, enemy))
                {
                    continue;
                }
                var gap = RegimentAdvance.Gap(body, enemy);
                // best shrinks with each pick, so the loop ends on the nearest enemy that
                // qualifies.
                if (gap > best || gap > 45f)
                {
                    continue;
                }
                // This test comes after the distance filter, so friendInTheWay only reports
                // blocked candidates that were near enough to matter.
                if (ThroughOurs(block, body, enemy))
                {
                    friendInTheWay = true;
                    continue;
                }
                best = gap;
                found = enemy;
            }
            // A new enemy wins over the one it stood at.
            var target = found ?? stood;
            if (target == null)
            {
                return null;
            }

            // The flag is cleared once a target is found, so a caller only sees it set alongside a
            // null result.
            friendInTheWay = false;
            block.GoesInAt = target.Value.Id;
            // A change of enemy restarts the lost-contact timer and the closing-speed record that
            // ChargesFrom relies on.
            if (target.Value.Id != block.WentInAt)
            {
                block.LostHimSince = float.NaN;
                block.WasOff = float.NaN;
            }
            return target;
        }

        /// <summary>
        /// Moves to the meeting point from UpTo, pushed 8 further along _forward so the regiment
        /// runs on into him rather than halting at his front.
        /// </summary>
        private void RunsIn(Block block, AdvanceBody body, AdvanceBody foe)
            => Emit(block, ArmyOrderKind.Move,
                Along(UpTo(block, body, foe), _forward, 8f), FacingOf(block), false, -1,
                false, true);

        /// <summary>
        /// Where to run to meet him: level with his front, shifted across
        /// toward his nearer flank as far as those beside allow.
        /// </summary>
        private Spot UpTo(Block block, AdvanceBody body, AdvanceBody foe)
        {
            // across is the foe's centre offset, along Right, from our front, and half is his
            // half-width along Right.
            var across = Dot(Minus(Centre(foe), body.Front), Right);
            var half = HalfAlong(foe, Right);
            // side is how far to slide so our front is level with his nearer flank, and zero when
            // we already overlap him. Example: across 25 and half 10 give side 15.
            var side = across > half ? across - half : across < -half ? across + half : 0f;
            // The slide is cut down to the room the neighbours leave.
            var clear = ClearOfThoseBeside(block, body, side);
            // The forward part is the distance along _forward to his front, and never less than
            // zero, so the spot is never behind our own front.
            return Along(Along(body.Front, Right, clear),
                _forward, Math.Max(0f, Dot(Minus(foe.Front, body.Front), _forward)));
        }

        /// <summary>Whether the way to him runs through our own men.</summary>
        private bool ThroughOurs(Block block, AdvanceBody body, AdvanceBody foe)
        {
            // At 4.5 or less the way counts as open regardless of who stands beside.
            if (RegimentAdvance.Gap(body, foe) <= 4.5f)
            {
                return false;
            }
            // Blocked when our friends fill at least half our width along the way to the meeting
            // point.
            return BehindOurs(body, UpTo(block, body, foe)) >= 0.5f;
        }

        /// <summary>
        /// How much of the span between his flanks is filled by his own men
        /// on the way to <paramref name="to"/>.
        /// </summary>
        private float BehindOurs(AdvanceBody body, Spot to)
        {
            var right = Right;
            // The width is taken with depth zeroed, so only the front's span along Right counts.
            var halfWidth = HalfAlong(body with { Depth = 0f }, right);
            var toward = Dot(Minus(to, body.Front), _forward);
            var cross = Dot(Minus(to, body.Front), right);
            // A spot that is not ahead, or a body with no width, counts as not covered at all.
            if (toward <= 0f || halfWidth <= 0f)
            {
                return 0f;
            }
            // _coversIt is a shared buffer that is refilled on every call.
            _coversIt.Clear();
            foreach (var friend in _friends)
            {
                // Friends with no men, unreadable ones, and any with no part between our front and
                // the spot's forward distance are ignored.
                if (friend.Men <= 0 || !Readable(friend)
                    || !PartAhead(friend, body.Front, toward,
                        out var left, out var rightAt, out var crossover))
                {
                    continue;
                }
                // Where this part is as he gets level with it along the way
                // over, not where it is now: what he'd run into.
                var shift = cross * Math.Max(0f, Math.Min(1f, crossover / toward));
                // The friend's span is moved by our own sideways drift at the depth where we would
                // meet it, a linear share of cross clamped to 0..1, and then clipped to our width.
                var a = Math.Max(-halfWidth, left - shift);
                var b = Math.Min(halfWidth, rightAt - shift);
                if (b > a)
                {
                    _coversIt.Add((a, b));
                }
            }
            // Sorting by left edge lets one sweep count overlapping spans only once.
            _coversIt.Sort((one, other) => one.a.CompareTo(other.a));
            var covered = 0f;
            var reachedOut = float.NegativeInfinity;
            foreach (var span in _coversIt)
            {
                // Only the part of each span past the farthest edge reached so far is added.
                // Example: half-width 10 with spans (-10,0) and (-5,4) gives 10 plus 4, which is
                // 14.
                covered += Math.Max(0f, span.b - Math.Max(reachedOut, span.a));
                reachedOut = Math.Max(reachedOut, span.b);
            }
            // The result is a fraction of the full width, so 14 over 20 gives 0.7.
            return covered / (2f * halfWidth);
        }

        /// <summary>Whether some of his stands between him and up to <paramref name="until"/> along the way over.</summary>
        private bool PartAhead(AdvanceBody body, Spot from, float until,
            out float left, out float right, out float depth)
        {
            // With no point found, left stays above right and the method returns false.
            left = float.MaxValue;
            right = float.MinValue;
            var nearest = float.MaxValue;
            var farthest = float.MinValue;
            var facing = Unit(body.Facing);
            // side is facing turned a quarter, and Corner uses it for the rectangle's width
            // direction.
            var side = new Spot(facing.Y, -facing.X);
            var rightward = Right;
            // Each pass takes the edge from one corner to the next, and Corner's index wrap makes
            // corner 4 close the loop back to corner 0.
            for (var corner = 0; corner < 4; corner++)
            {
                var at = Corner(body, facing, side, corner);
                var next = Corner(body, facing, side, corner + 1);
                var aAcross = Dot(Minus(at, from), rightward);
                var aAlong = Dot(Minus(at, from), _forward);
                var bAcross = Dot(Minus(next, from), rightward);
                var bAlong = Dot(Minus(next, from), _forward);
                // Three candidate points per edge: the corner itself, where the edge crosses
                // along=0, and where it crosses along=until.
                for (var crossAt = 0; crossAt < 3; crossAt++)
                {
                    var along = crossAt == 1 ? 0f
                        : crossAt == 2 ? until : aAlong;
                    // The corner counts only if it lies between 0 and until ahead. A crossing
                    // counts only if the edge's two ends lie on opposite sides of that line.
                    if (crossAt == 0 ? aAlong < 0f || aAlong > until
                        : aAlong < along == bAlong < along)
                    {
                        continue;
                    }
                    // At a crossing, across is interpolated linearly along the edge to the line's
                    // along value.
                    var across = crossAt == 0 ? aAcross
                        : aAcross + (bAcross - aAcross) * (along - aAlong) / (bAlong - aAlong);
                    left = Math.Min(left, across);
                    right = Math.Max(right, across);
                    nearest = Math.Min(nearest, along);
                    farthest = Math.Max(farthest, along);
                }
            }
            // depth is the middle of the nearest and farthest forward reach of the part found.
            depth = (nearest + farthest) / 2f;
            // It needs two distinct points across. A single point, or none, gives false.
            return right > left;
        }

        private static Spot Corner(AdvanceBody body, Spot facing, Spot side, int corner)
        {
            // The index is masked to 0..3. Corners 0 and 3 lie at the minus half-width along side,
            // and corners 1 and 2 at the plus half-width.
            var length = body.Width / 2f * (((corner & 3) == 0 || (corner & 3) == 3) ? -1f : 1f);
            // Corners 0 and 1 are on the front line, and corners 2 and 3 are Depth behind it.
            var depth = (corner & 3) < 2 ? 0f : body.Depth;
            return Along(Along(body.Front, side, length), facing, -depth);
        }

        private float ClearOfThoseBeside(Block block, AdvanceBody body, float side)
        {
            // With no slide wanted there is nothing to clear.
            if (side == 0f)
            {
                return 0f;
            }
            var centre = Centre(body);
            var halfWidth = HalfAlong(body, Right);
            // The wanted slide is only ever reduced, by each neighbour on the side it is moving
            // toward.
            var room = Math.Abs(side);
            foreach (var other in _own)
            {
                // Unlike ContactLane, this does not check Ours or Held: any front-role foot block
                // other than this one counts.
                if (other.Id == block.Id || !IsFoot(other) || !_blocks.TryGetValue(other.Id, out var otherBlock)
                    || otherBlock.Role != ArrayRole.Front)
                {
                    continue;
                }
                var otherBody = BodyOf(other);
                var lateralGap = Dot(Minus(Centre(otherBody), centre), Right);
                // Only neighbours on the side the slide is toward limit it.
                if (lateralGap * side > 0f)
                {
                    // The free gap between the two bodies, less 3, is halved. Example: centres 40
                    // apart with half-widths 10 and 10 give (40-23)/2 = 8.5, so a wanted slide of
                    // 15 becomes 8.5.
                    room = Math.Min(
                        room,
                        Math.Max(
                            0f,
                            Math.Abs(lateralGap) - halfWidth - HalfAlong(otherBody, Right) - 3f) / 2f);
                }
            }
            // The sign of the requested side is put back on the allowed room.
            return side > 0f ? room : -room;
        }

        /// <summary>
        /// 10, plus more the faster the gap has been closing since last
        /// looked at. The most there is to get, 20.
        /// </summary>
        private float ChargesFrom(Block block, float gap)
        {
            // closing is how fast the gap shrank per unit of time since the last call. It is zero
            // on the first call, when no time has passed, or when the gap grew.
            var closing = float.IsNaN(block.WasOff) || _now <= block.WasOffAt ? 0f
                : Math.Max(0f, (block.WasOff - gap) / (_now - block.WasOffAt));
            // Storing the gap makes this stateful: a second call in the same tick sees no elapsed
            // time and returns the base 10.
            block.WasOff = gap;
            block.WasOffAt = _now;
            // Example: a gap of 30 at t=4 and 26 at t=6 is a closing rate of 2, giving 10 + 3 =
            // 13. A rate of about 6.7 or more reaches the cap of 20.
            return Math.Min(20f, 10f + Math.Min(closing, 10f) * 1.5f);
        }

        private int WhoItCharges(Block block, AdvanceBody body, AdvanceBody? foe)
        {
            // ChargesFrom is only evaluated, and the block's closing record only updated, when a
            // foe is given.
            if (foe is { } here && RegimentAdvance.Gap(body, here) <= ChargesFrom(block,
                RegimentAdvance.Gap(body, here)))
            {
                return here.Id;
            }
            var lookLine = 4.5f;
            var found = -1;
            var best = float.MaxValue;
            // Otherwise it takes the nearest catchable body of at least 4 men that is not riders
            // within the look line, or -1 when there is none.
            for (var index = 0; index < _targets.Count; index++)
            {
                var enemy = _targets[index];
                if (enemy.Riders || enemy.Men < 4
                    || !RegimentAdvance.Catchable(enemy))
                {
                    continue;
                }
                var gap = RegimentAdvance.Gap(body, enemy);
                var lineFor = enemy.Riders ? 4.5f : lookLine;
                // Using >= means that with equal gaps the first one found is kept.
                if (gap > lineFor || gap >= best)
                {
                    continue;
                }
                // Only one he's actually set for (or only just ahead, so
                // there's no missing it). One he'd have to turn his front to
                // meet, while another of his own fronts already meets him,
                // isn't his.
                if (gap > 4.5f && !InChargeLane(body, enemy)
                    && AnotherFrontMeets(body.Id, enemy, lookLine))
                {
                    continue;
                }
                found = enemy.Id;
                best = gap;
            }
            return found;
        }

        /// <summary>Another of his fronts already meets him within <paramref name="chargeLine"/>.</summary>
        private bool AnotherFrontMeets(int id, AdvanceBody enemy, float chargeLine)
        {
            // Counts only our own unheld regiments of at least 4 men in a front-role block, other
            // than the one asking.
            foreach (var other in _own)
            {
                if (other.Id == id || !other.Ours || other.Held
                    || other.Men < 4
                    || !_blocks.TryGetValue(other.Id, out var block)
                    || block.Role != ArrayRole.Front)
                {
                    continue;
                }
                var body = BodyOf(other);
                if (InChargeLane(body, enemy) && RegimentAdvance.Gap(body, enemy) <= chargeLine)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>When an enemy's there, it's one he's set for.</summary>
        private bool InChargeLane(AdvanceBody body, AdvanceBody enemy)
        {
            var toward = Minus(Centre(enemy), body.Front);
            // The enemy must not lie wholly behind our front, and his centre must be within the
            // two half-widths plus 3 across. Example: half-widths 10 and 8 accept a centre up to
            // 21 to either side.
            return Dot(toward, _forward) + HalfAlong(enemy, _forward) >= 0f
                && Math.Abs(Dot(toward, Right)) <= HalfAlong(body, Right) + 3f + HalfAlong(enemy, Right);
        }

        private void OrderFree(Block block, in BrainRegiment regiment)
        {
            var body = BodyOf(regiment);
            // A pending handoff recovery is carried on first, if its remembered target still
            // resolves and the carry takes over the order.
            if (block.FootHandoffRecovery && FootTarget(
                block.FootHandoffTarget) is { } remembered
                && CarryFootHandoffRecovery(
                    block, regiment, body, remembered,
                    advanceWhenCurrentTurned: true))
            {
                return;
            }
            // A reserve that has waited long enough may be given an order here, and then nothing
            // else runs.
            if (StoodLongEnough(block, in regiment, body))
            {
                return;
            }
            GoesBackBehindTheLine(block, in regiment, body);
            // Close resupport covers reserve-role blocks of men-at-arms, or foot reserves sent to
            // the end, in the second line or on an edge task.
            var closeResupported = block.Role == ArrayRole.Reserve
                && (regiment.Kind == ArrayKind.MenAtArms
                    || IsFoot(regiment)
                        && (block.ToItsEnd || block.SecondLine
                            || block.EdgeTask != null));
            // It backs up its front only when it has no fight of its own, no supported target and
            // no charge given, and the front it backs needs help, is within 30, and no enemy is
            // within 4.5.
            var backsUpItsFront = closeResupported && !block.OwnFight
                && regiment.SupportedFootTarget is not int
                && !(block.HasGiven && block.GivenKind == ArmyOrderKind.Charge)
                && TheFrontItBacks(block, regiment) is AdvanceBody backed
                && NeedsBackingUp(backed) != null
                && RegimentAdvance.Gap(body, backed) <= 30f
                && !EnemyNearFootHandoff(body, 4.5f);
            if (closeResupported)
            {
                // Close support clears any handoff first. If OrderCloseSupport gives no order,
                // control falls through to the ordinary advance below.
                if (regiment.AssaultFoot || backsUpItsFront
                    || block.ToItsEnd || block.SecondLine || block.EdgeTask != null)
                {
                    ClearFootHandoff(block);
                    if (OrderCloseSupport(block, regiment))
                    {
                        return;
                    }
                }
            }
            // The advance state is created lazily and kept across ticks, which is what the
            // snapshot counters below depend on.
            block.Advance ??= new AdvancingRegiment();
            // The reform facing is kept only for a committed reserve foot regiment that is not
            // breaking off, in Closing, and not drawn up, falling back or between waves.
            block.Advance.KeepsReformFacing = _phase == ArmyPhase.Closing && !_asDrawnUp
                && !_fallingBack && !_betweenWaves
                && block.Role == ArrayRole.Reserve && block.Committed
                && !block.BreaksOff && IsFoot(regiment);
            // Friends and claims are refreshed before the situation is built, because the
            // situation takes both lists.
            FillFriends(regiment.Id);
            FillClaims(block);
            // A close-support regiment that came up and just stood, taking nothing, is a
            // point, not a block: it reforms where it stands instead of leaving.
            block.GoesAnyway = block.GoesAnyway || block.Advance.Reforming && block.StoodFor >= 15f;
            // A regiment in its own fight gets null tactics. The go-anyway flag also comes on when
            // only archers are left or the army is at rest.
            var situation = new AdvanceSituation(body, _foot, _friends, _targets, _claims,
                block.OwnFight ? null : _tactics,
                OnlyHisArchersAreLeft() || _atRest || block.GoesAnyway, _plan?.LapsTheEndsAt);
            // The counters are recorded before Tick so only this tick's increments are added to
            // the public totals and the news.
            var firstBacked = block.Advance.BackedUp;
            var firstRound = block.Advance.WentRound;
            var firstLeftToOthers = block.Advance.LeftToOthers;
            var firstReformed = block.Advance.Reformed;
            var firstTarget = block.Advance.Target;
            var closeHandoffAvailable = false;
            // The close handoff route is checked only while no waypoint is set and the regiment
            // supports no foot target, and only if no enemy is within 8.
            if (block.FootHandoffTarget >= 0 && block.FootHandoffTarget == block.Advance.Target
                && !block.FootHandoffWaypoint.HasValue
                && !regiment.SupportedFootTarget.HasValue)
            {
                FillApproachFriends(regiment);
                closeHandoffAvailable = ClearFootHandoffRoute(
                        body,
                        body.Front)
                    && !EnemyNearFootHandoff(body, 8f);
            }
            var backing = block.Advance.Tick(_now, situation, false,
                closeHandoffAvailable);
            BackedUpTheMiddle += block.Advance.BackedUp - firstBacked;
            WentRoundTheEnd += block.Advance.WentRound - firstRound;
            LeftToOthers += block.Advance.LeftToOthers - firstLeftToOthers;
            ReformedInHand += block.Advance.Reformed - firstReformed;
            if (block.Advance.LeftToOthers > firstLeftToOthers && firstTarget >= 0)
            {
                _composureNews.Add($"group {regiment.Id + 1} ({regiment.Men}) leaves enemy group {firstTarget % 100 + 1} to ours already finishing it");
            }
            if (block.Advance.Reformed > firstReformed)
            {
                _composureNews.Add($"group {regiment.Id + 1} ({regiment.Men}) re-forms where it stands: all of him near it is in hand");
            }
            // The advance's conclusion becomes the block's target before the handoff and approach
            // logic below read it.
            block.Target = block.Advance.Target;
            // His own conclusion can come before the movement status
            // becomes current. Never keep telling him to go around.
            if (block.FootHandoffTarget >= 0 && block.FootHandoffTarget != block.Target)
            {
                // A handoff aimed at anything other than the current target is wiped, together
                // with the approach it used.
                ResetFootHandoffState(block);
                block.ApproachTarget = -1;
                block.ApproachSpan = null;
            }
            // A routed handoff is followed only between 4.5 and 60 of its target. Nearer than
            // that, the charge branches below take over.
            if (block.FootHandoffTarget == block.Target
                && block.FootHandoffWaypoint.HasValue
                && FootTarget(block.Target) is AdvanceBody handoffFoot
                && RegimentAdvance.Gap(body, handoffFoot) > 4.5f
                && RegimentAdvance.Gap(body, handoffFoot)
                    <= 60f
            )
            {
                FillApproachFriends(regiment);
                if (TryFootHandoffRoute(
                    block, body, handoffFoot,
                    advanceWhenCurrentTurned: true,
                    finishPreviousRecovery:
                        regiment.SupportedFootTarget == null,
                    out var handoff))
                {
                    Emit(block, ArmyOrderKind.Move, handoff, regiment.Facing,
                        false, -1, false, true, true);
                    return;
                }
            }
            // A target refused too long is charged when within 4.5, otherwise approached at its
            // nearest point and faced.
            if (block.Target >= 0 && RefusedLong(block))
            {
                if (FootTarget(block.Target) is AdvanceBody foot)
                {
                    ResetFootHandoffState(block);
                    if (RegimentAdvance.Gap(body, foot)
                        <= 4.5f)
                    {
                        block.State = BlockState.Charging;
                        block.ChargedAt = _now;
                        block.RefusedSince = float.NaN;
                        Emit(block, ArmyOrderKind.Charge, default, _forward, false, foot.Id, false);
                        return;
                    }
                    var spot = NearestOfIt(foot, regiment.Front);
                    Emit(block, ArmyOrderKind.Move, spot, Toward(regiment.Front, spot), false, -1, false, true);
                    return;
                }
            }
            // An approach that issues its own order ends the tick.
            if (block.Target >= 0
                && TryApproach(
                    block, regiment, block.Target,
                    false))
            {
                return;
            }
            if ((block.Advance.Charging || block.FootHandoffTarget == block.Target)
                && FootTarget(block.Target) is AdvanceBody foot2)
            {
                // The last argument is true only when the tick asks for a charge and no charge at
                // this same foot has been given yet.
                if (KeepFootChargeFormed(
                    block, regiment, foot2, foot2.Front,
                    backing.Kind == AdvanceOrderKind.Charge
                        && (!block.HasGiven || block.GivenKind != ArmyOrderKind.Charge
                            || block.GivenTarget != foot2.Id)))
                {
                    return;
                }
                // At arm's length: there's nowhere to run round to and nothing
                // to take up. It fights in the line.
                if (block.FootHandoffTarget == foot2.Id
                    && RegimentAdvance.Gap(body, foot2)
                        <= 4.5f)
                {
                    // A finished pass must not keep issuing move orders.
                    ResetFootHandoffState(block);
                    Emit(block, ArmyOrderKind.Charge, default, _forward, false, foot2.Id, false);
                    return;
                }
                // When the target has left handoff range, the advance and handoff are reset and
                // OrderFree runs again from scratch, so the regiment gets a fresh order this same
                // tick.
                if (OutsideFootHandoffRange(block, body, foot2)
                    && block.FootHandoffTarget == foot2.Id)
                {
                    // The target has moved beyond his reach. Put the custodian
                    // and target back in their real roles before giving the
                    // regiment a new order.
                    block.Advance = new AdvancingRegiment();
                    ResetFootHandoffState(block);
                    block.Target = block.ApproachTarget = -1;
                    block.ApproachSpan = null;
                    block.HasGiven = false;
                    OrderFree(block, regiment);
                    return;
                }
            }
            // Any other order kind from Tick issues nothing here.
            switch (backing.Kind)
            {
                case AdvanceOrderKind.Move:
                    Emit(block, ArmyOrderKind.Move, backing.Place, backing.Facing);
                    break;
                case AdvanceOrderKind.Reform:
                    // With KeepsReformFacing set, the move carries flags that hold the reform
                    // facing. Without it, those arguments are left null or false.
                    Emit(block, ArmyOrderKind.Move, backing.Place, backing.Facing,
                        false, -1, false, block.Advance.KeepsReformFacing ? false : (bool?)null,
                        block.Advance.KeepsReformFacing, 0f, block.Advance.KeepsReformFacing);
                    break;
                case AdvanceOrderKind.Charge:
                    Emit(block, ArmyOrderKind.Charge, default, _forward, false, backing.Target, false);
                    break;
                case AdvanceOrderKind.Release:
                    // Release puts the block back in the line as a front regiment and sends it to
                    // its own place, dropping the advance, the edge task and the commitment.
                    block.State = BlockState.InLine;
                    block.Advance = null;
                    block.EdgeTask = null;
                    block.Committed = false;
                    if (block.Role != ArrayRole.Front)
                    {
                        block.Role = ArrayRole.Front;
                    }
                    Emit(block, ArmyOrderKind.Move, PlaceOf(block), FacingOf(block));
                    break;
            }
        }

        /// <summary>
        /// A free reserve that has stood long enough is put to use: sent on as
        /// a free unit, sent in at its edge task's target, used to take a free
        /// unit up to the nearest of the line, or, after 20 s, sent at the
        /// nearest enemy nobody is fighting. True when an order was given.
        /// </summary>
        private bool StoodLongEnough(Block block, in BrainRegiment regiment, AdvanceBody body)
        {
            // The wait is read before GoesFreeNow can issue an order.
            var waited = block.StoodFor;
            if (GoesFreeNow(block, regiment, body))
            {
                return true;
            }
            // Only free, idle reserves not held in the second line go on to the checks below.
            if (block.State != BlockState.Free || regiment.Fighting || regiment.Held)
            {
                return false;
            }
            if (block.SecondLine || block.Role != ArrayRole.Reserve)
            {
                return false;
            }
            // An edge task of the JustTheEnd kind with a target, and no charge already given, goes
            // in after 8 s of waiting if the target is within 60.
            if (block.EdgeTask is { Kind: ReserveTaskKind.JustTheEnd,
                Target: int medlyTarget }
                && !(block.HasGiven && block.GivenKind == ArmyOrderKind.Charge))
            {
                if (waited < 8f || FootTarget(medlyTarget)
                        is not AdvanceBody medlyFoot
                    || RegimentAdvance.Gap(body, medlyFoot) > 60f)
                {
                    return false;
                }
                ResetFootHandoffState(block);
                // ChargedAt is set only the first time, so later charges keep the original moment.
                block.EdgeTask.ChargedAt = float.IsNaN(block.EdgeTask.ChargedAt)
                    ? _now : block.EdgeTask.ChargedAt;
                WentInHeldUp++;
                Emit(block, ArmyOrderKind.Charge, default, _forward, false,
                    medlyFoot.Id, false);
                return true;
            }
            // The free-unit and lone-charge paths need no task, handoff or end duty, at least 15 s
            // of waiting, a foot regiment that neither covers nor rests, no enemy within 4.5, and
            // a nearest body of the line.
            if (block.EdgeTask != null || block.ToItsEnd
                || block.FootHandoffTarget >= 0 || waited < 15f
                || !IsFoot(regiment) || Covers(regiment) || Rests(block)
                || EnemyNearFootHandoff(body, 4.5f)
                || NearestOfTheLine(regiment) is not AdvanceBody nearLine)
            {
                return false;
            }
            // _friends and the in-the-way list are filled before TakesAFreeUnit reads them.
            FillFriends(regiment.Id);
            FillInTheWay(block);
            if (TakesAFreeUnit(block, regiment, body, nearLine))
            {
                return true;
            }
            // Going in alone needs 20 s of waiting and the army not drawn up. With tactics under
            // 30, the last reserve behind the line stays put.
            if (waited < 20f || _asDrawnUp
                || _tactics < 30 && IsTheLastBehindTheLine(block))
            {
                return false;
            }
            AdvanceBody? isItHim = null;
            // lookLine shrinks to each accepted gap, so the search ends on the nearest enemy
            // within 150.
            var lookLine = 150f;
            foreach (var enemy in _bodies)
            {
                var gap = RegimentAdvance.Gap(body, enemy);
                // Only readable foot bodies of at least 4 men that are not going away and that
                // nobody is on qualify.
                if (gap > lookLine || enemy.Riders
                    || enemy.Men < 4
                    || !Readable(enemy) || GoingAway(enemy.Id) || MenOn(enemy) > 0)
                {
                    continue;
                }
                lookLine = gap;
                isItHim = enemy;
            }
            if (isItHim is not { } him)
            {
                return false;
            }
            // The block becomes Charging at this enemy and leaves its standing spot, and the count
            // of held-up reserves sent in goes up.
            block.State = BlockState.Charging;
            block.ChargedAt = _now;
            block.Target = him.Id;
            block.StoodAt = null;
            WentInHeldUp++;
            SayReserve($"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(regiment)}, shut in among its own for {waited:0} s, goes for enemy group {him.Id % 100 + 1}, whom nobody is fighting, its men finding their own way");
            Emit(block, ArmyOrderKind.Charge, default, _forward, false, him.Id, false);
            return true;
        }

        private bool IsTheLastBehindTheLine(Block block)
        {
            // Another idle, uncommitted foot reserve of ours that has men and is neither charging
            // nor ordered to charge means this one is not the last. With no such regiment it is
            // the last.
            foreach (var other in _own)
            {
                if (other.Id != block.Id && other.Men > 0 && other.Ours
                    && IsFoot(other) && !other.Fighting && !Covers(other)
                    && _blocks.TryGetValue(other.Id, out var looked)
                    && looked.Role == ArrayRole.Reserve && looked.EdgeTask == null
                    && looked.State != BlockState.Charging
                    && !(looked.HasGiven && looked.GivenKind == ArmyOrderKind.Charge))
                {
                    return false;
                }
            }
            return true;
        }

        private bool GoesFree(Block block)
        {
            // Free units need a plan whose middle is set to FreeUnits. A null plan, or a block
            // sent to its end, never goes free.
            return _plan is { Middle: MiddleReserves.FreeUnits } && !block.ToItsEnd;
        }

        private bool GoesFreeNow(Block block, in BrainRegiment regiment, AdvanceBody body)
        {
            // The same gates as standing, plus the plan allowing free units. There is no waiting
            // time here, so this can act at once.
            if (!GoesFree(block) || block.State != BlockState.Free || regiment.Fighting || regiment.Held
                || block.Role != ArrayRole.Reserve
                // Already going for one (past the line or not): that's not being stood.
                || block.EdgeTask != null
                || block.FootHandoffTarget >= 0
                || Rests(block)
                || NearestOfTheLine(regiment) is not AdvanceBody nearest)
            {
                return false;
            }
            // _friends and the in-the-way list are refreshed for TakesAFreeUnit, just as in
            // StoodLongEnough.
            FillFriends(regiment.Id);
            FillInTheWay(block);
            return TakesAFreeUnit(block, regiment, body, nearest);
        }

        /// <summary>How many reserves that stood waiting have been sent in to charge.</summary>
        public int WentInHeldUp { get; private set; }
    }
}
