/*
 * Decides each tick what the army's covering regiments, its lords and its reserve do, and turns
 * every decision into an order through Emit. OrderCover places a covering block behind the line or
 * on the open flank that ReadTheFlanks picked in _coverSide, and may charge an enemy that has got
 * past that row. It hands the block to GoesInWithTheLords while SendTheLords holds a LordsTask in
 * _lords. Emit compares each order with the block's Given* fields, drops exact repeats and appends
 * the rest to _orders. ReserveGoes and SendTheOuterOnesOff decide when reserve foot leave their
 * places, and ReserveWentAt keeps the first such moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield.V2
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>Whether an allied body that is fighting stands close to some of this army's foot.</summary>
        private bool AlliedFightNearby()
        {
            // A null ally list counts as having no allies.
            foreach (AdvanceBody ally in _allies ?? Array.Empty<AdvanceBody>())
            {
                // An ally counts only with at least 4 men and within 8 of some melee enemy; 8 is
                // used throughout as the gap at which bodies are in contact.
                if (ally.Men < 4 || !_melee.Any(e => RegimentAdvance.Gap(ally, e.Body) <= 8f)) continue;
                // Returns at the first foot regiment within 60 of such an ally, so one close foot
                // regiment is enough.
                foreach (BrainRegiment own in _own)
                    if (IsFoot(in own) && RegimentAdvance.Gap(BodyOf(in own), ally) <= 60f)
                        return true;
            }
            return false;
        }

        /// <summary>The front of an enemy close by that has come round the end of this block's front, if there is one.</summary>
        private Spot? EnemyRoundItsFront(Block block, in BrainRegiment regiment)
        {
            AdvanceBody body = BodyOf(in regiment);
            Spot ahead = Unit(block.StandFacing);
            // Turns the stand facing clockwise, the same way as Right, so ahead (0,1) gives across
            // (1,0).
            var across = new Spot(ahead.Y, -ahead.X);
            foreach (AdvanceBody enemy in _bodies)
            {
                // Only bodies of 4 or more men that are not shooters and are within 60 of this
                // regiment are tested.
                if (enemy.Men < 4 || IsShooter(enemy) || RegimentAdvance.Gap(body, enemy) > 60f) continue;
                Spot offset = Minus(enemy.Front, regiment.Front);
                // How far the enemy's near side lies sideways beyond the end of this regiment's
                // front, or 0 where they overlap; for example, width 40, sideways offset 35 and
                // enemy half-extent 5 give 35 - 20 - 5 = 10.
                float beyondItsEnd = Math.Max(0f, Math.Abs(Dot(offset, across)) - regiment.Width / 2f - HalfAlong(enemy, across));
                // An overlapping enemy with beyondItsEnd 0 counts only when it stands behind the
                // front (negative ahead); an enemy well off the end counts unless it is more than
                // beyondItsEnd * MeetsOffItsEnd ahead.
                if (Dot(offset, ahead) < beyondItsEnd * MeetsOffItsEnd)
                    return enemy.Front;
            }
            return null;
        }

        private void NoteReserveGoneIf(Block block)
        {
            if (block.Role == ArrayRole.Reserve)
                NoteReserveGone();
        }

        private void NoteReserveGone()
        {
            // NaN means no reserve has gone yet, so only the first call records the time and later
            // calls keep it.
            if (float.IsNaN(ReserveWentAt))
                ReserveWentAt = _now;
        }

        private void Free(Block block)
        {
            // Clears the hold state, the advance, the record of where it stood and GoesAnyway, so
            // the block starts its next task fresh; Committed is left as it is.
            block.State = BlockState.Free;
            ResetFootHandoffState(block);
            block.Advance = new AdvancingRegiment();
            block.StoodAt = null;
            block.StoodFor = 0f;
            block.GoesAnyway = false;
        }

        /// <summary>Gives a block an order, unless it already has the same one.</summary>
        private void Emit(Block block, ArmyOrderKind kind, Spot place, Spot facing, bool stands, int target,
            bool breaksOff = false, bool? moving = null, bool keepsArrangement = false, float width = 0f, bool reformHold = false)
        {
            // Unless the caller says otherwise, an order counts as moving in the Forming, Marching
            // and Closing phases, or when the block is out of line or committed; breaksOff makes
            // it moving in every case.
            bool isMoving = moving ?? ((_phase == ArmyPhase.Forming || _phase == ArmyPhase.Marching || _phase == ArmyPhase.Closing
                                        || block.State != BlockState.InLine || block.Committed) | breaksOff);
            // Only a Move that neither stands nor keeps still can run, and archers never do; horse
            // blocks run only when they cover on foot.
            bool runs = kind == ArmyOrderKind.Move && !stands && isMoving && block.Role != ArrayRole.Archers
                        && (block.Role != ArrayRole.Horse || block.CoversOnFoot);
            // The && pairs bind first: 8 when following the fight while in line, or for retired
            // archers, and 1 otherwise. The wider tolerance keeps small drifts of the place from
            // sending the order again.
            float tolerance = _followsTheFight && block.State == BlockState.InLine || block.Retired && block.Role == ArrayRole.Archers ? 8f : 1f;
            // A charge repeats when its target matches. Any other order repeats only if the place
            // is within tolerance, the facing within SameFacingCosine, every flag and target match
            // and the width is within 1. With tolerance 1, a move to (10.5, 0) after one to (10,
            // 0) is dropped.
            if (block.HasGiven && block.GivenKind == kind
                && (kind == ArmyOrderKind.Charge
                    ? block.GivenTarget == target
                    : Distance(place, block.GivenPlace) < tolerance && Dot(facing, block.GivenFacing) >= SameFacingCosine
                      && block.GivenStands == stands && block.GivenRuns == runs
                      && block.GivenKeepsArrangement == keepsArrangement && block.GivenTarget == target
                      && Math.Abs(block.GivenWidth - width) < 1f))
                return;
            // A new order ends a reform that holds its facing, unless the caller asks to keep that
            // reform.
            if (!reformHold)
            {
                AdvancingRegiment advance = block.Advance;
                if (advance != null && advance.KeepsReformFacing && advance.Reforming)
                    advance.EndReform();
            }
            // Records what was sent so the next call can recognise a repeat; clearing HasGiven
            // elsewhere forces the next order out.
            block.HasGiven = true;
            block.GivenKind = kind;
            block.GivenPlace = place;
            block.GivenFacing = facing;
            block.GivenStands = stands;
            block.GivenTarget = target;
            block.GivenRuns = runs;
            block.GivenKeepsArrangement = keepsArrangement;
            block.GivenWidth = width;
            block.FrontRunIssuedAt = float.NegativeInfinity;
            // At most one order is queued per call.
            _orders.Add(new ArmyOrder(block.Id, kind, place, facing, stands, target, breaksOff, runs, keepsArrangement, width, false));
        }

        /// <summary>
        /// Turns the block's across and ahead offsets in the army frame into a point on the field.
        /// </summary>
        private Spot PlaceOf(Block block) => Slot(block.Across, block.Ahead);

        private Spot FacingOf(Block block) => WayIn(block.FacingAcross, block.FacingAhead);

        /// <summary>
        /// Gives a unit direction in the army frame; across 0 and ahead 1 gives the forward
        /// direction.
        /// </summary>
        private Spot WayIn(float across, float ahead)
        {
            Spot right = Right;
            return Unit(new Spot(right.X * across + _forward.X * ahead, right.Y * across + _forward.Y * ahead));
        }

        /// <summary>
        /// Gives anchor + Right * across + _forward * ahead without normalising; with anchor (0,0)
        /// and forward (0,1), Slot(10, -5) is (10, -5).
        /// </summary>
        private Spot Slot(float across, float ahead)
        {
            Spot right = Right;
            return new Spot(_anchor.X + right.X * across + _forward.X * ahead, _anchor.Y + right.Y * across + _forward.Y * ahead);
        }

        /// <summary>
        /// The forward direction turned clockwise, so forward (0,1) gives right (1,0).
        /// </summary>
        private Spot Right => new Spot(_forward.Y, -_forward.X);

        /// <summary>
        /// Nobody covers unless there is someone to cover; a guard follows the army-wide
        /// _anyChampions, and any other regiment its own Champions flag.
        /// </summary>
        private bool Covers(in BrainRegiment regiment)
            => _anyoneToCover && (regiment.Guard ? _anyChampions : regiment.Champions);

        /// <summary>Orders a regiment that covers the army: it keeps its place behind the line or on a flank, goes with the lords,
        /// or charges an enemy that has come round or through the army.</summary>
        private void OrderCover(Block block, in BrainRegiment regiment)
        {
            // Every call makes the block a horse-role block with no commitment, advance, assault,
            // edge task or backing, so a covering block never keeps line tasks.
            block.Role = ArrayRole.Horse;
            block.Committed = false;
            block.Advance = null;
            block.Assault = null;
            block.EdgeTask = null;
            block.StopsBacking();
            block.CoversOnFoot = IsFoot(in regiment);
            // MostMen is the largest strength seen, and Spent compares the present strength
            // against it.
            block.MostMen = Math.Max(block.MostMen, regiment.Men);
            bool spent = ChampionsCover.Spent(regiment.Men, block.MostMen);
            // SaidSpent makes this news line appear only once per block.
            if (spent && !block.SaidSpent)
            {
                block.SaidSpent = true;
                _coverNews.Add(string.Format("group {0} ({1}) has lost more than {2:P0} of its men and keeps behind the line",
                    regiment.Id + 1, regiment.Men, 0.65f));
            }
            // Blocks drawn up as deployed keep their Across and Ahead; otherwise the cover row is
            // laid out again each call.
            if (!_asDrawnUp)
                LayTheCover(block, in regiment);
            Spot place = PlaceOf(block);
            // A lords' task takes the block over before any cover charge or move.
            if (GoesInWithTheLords(block, in regiment, spent))
                return;
            // An ongoing charge goes on while the block is unspent, the target is still near and
            // the block is within 150 of its place; otherwise HasGiven is cleared so the Move
            // below is not dropped as a repeat.
            if (block.State == BlockState.Charging)
            {
                if (!spent && StillNear(block.Target, in regiment) && Distance(regiment.Front, place) <= 150f)
                    return;
                block.HasGiven = false;
            }
            block.State = BlockState.InLine;
            // A spent block may only charge when it stands within 30 of its place.
            if (!spent || Distance(regiment.Front, place) <= 30f)
            {
                int target = WhoItMeets(block, in regiment, spent);
                if (target >= 0)
                {
                    block.State = BlockState.Charging;
                    block.Target = target;
                    block.ChargedAt = _now;
                    _coverNews.Add(string.Format("group {0} ({1}) goes for enemy group {2}, which has come round or through the army",
                        regiment.Id + 1, regiment.Men, target % 100 + 1));
                    Emit(block, ArmyOrderKind.Charge, default(Spot), _forward, false, target);
                    return;
                }
            }
            // Mounted cover in an army that has speed aims past its place along forward by the
            // distance its place lies ahead of it, capped at 12: a place 20 ahead gives 12 more,
            // and a place behind gives the place itself.
            Spot to = _speed > 0f && !block.CoversOnFoot
                ? Along(place, _forward, Math.Min(12f, Math.Max(0f, Dot(Minus(place, regiment.Front), _forward))))
                : place;
            Emit(block, ArmyOrderKind.Move, to, FacingOf(block), false, -1);
        }

        private bool StillNear(int id, in BrainRegiment regiment)
        {
            // An enemy that EnemyGone reports is never near.
            if (EnemyGone(id))
                return false;
            AdvanceBody body = BodyOf(in regiment);
            // Twice the reach WhoItMeets uses to start a charge, so a charge once begun holds out
            // to 50 for foot and 120 for horse.
            float reach = 2f * (IsFoot(in regiment) ? 25f : 60f);
            foreach (AdvanceBody enemy in _bodies)
                if (enemy.Id == id)
                    return RegimentAdvance.Gap(body, enemy) <= reach;
            // An id that no body carries counts as not near.
            return false;
        }

        private void LayTheCover(Block block, in BrainRegiment regiment)
        {
            bool onTheFlank = GoesToTheFlank(in regiment);
            float across = AcrossInItsRow(in regiment, onTheFlank);
            // A flank block goes beyond the end of the line: with frontage 200, flank row width
            // 60, place in the row -10 and side 1, Across is -10 + 100 + 25 + 30 = 145, with Ahead
            // 0.
            block.Across = onTheFlank ? across + _coverSide * (Frontage() / 2f + 25f + WidthOfTheRow(true) / 2f) : across;
            block.Ahead = onTheFlank ? 0f : BehindTheRows();
            // Covering blocks always face straight ahead along the army's forward direction.
            block.FacingAcross = 0f;
            block.FacingAhead = 1f;
            block.StandFacing = _forward;
        }

        /// <summary>How far ahead of the anchor the covering row stands: just behind the rearmost rank of the line.</summary>
        private float BehindTheRows()
        {
            float rearmost = float.MaxValue;
            foreach (BrainRegiment own in _own)
            {
                // Only our own non-horse regiments that do not cover and have a block count as the
                // line.
                if (own.Kind == ArrayKind.Horse || !own.Ours || Covers(in own) || !_blocks.TryGetValue(own.Id, out Block block))
                    continue;
                // Archers count only once they have retired.
                if (block.Role == ArrayRole.Archers && !block.Retired)
                    continue;
                float ahead = Dot(Minus(own.Front, _anchor), _forward);
                // Regiments more than 150 behind the anchor are ignored; each counts by its front
                // minus its depth.
                if (ahead >= -150f)
                    rearmost = Math.Min(rearmost, ahead - own.Depth);
            }
            // A rearmost rank at -10 puts the row at -25; with no line at all the row stands at
            // -50.
            return rearmost != float.MaxValue ? rearmost - 15f : -50f;
        }

        private bool GoesToTheFlank(in BrainRegiment regiment)
            => _coverSide != 0 && regiment.Kind == ArrayKind.Horse
               && (!_blocks.TryGetValue(regiment.Id, out Block block)
                   || !ChampionsCover.Spent(regiment.Men, Math.Max(block.MostMen, regiment.Men)));

        /// <summary>
        /// Splits covering regiments into two rows, the flank row and the row behind the line.
        /// </summary>
        private bool InTheRow(in BrainRegiment regiment, bool onTheFlank)
            => regiment.Ours && Covers(in regiment) && onTheFlank == GoesToTheFlank(in regiment);

        private float WidthOfTheRow(bool onTheFlank)
        {
            float width = 0f;
            int count = 0;
            foreach (BrainRegiment own in _own)
            {
                if (!InTheRow(in own, onTheFlank)) continue;
                width += own.Width;
                count++;
            }
            // Widths plus a gap of 5 between neighbours: widths 30 and 40 give 75.
            return width + Math.Max(0, count - 1) * 5f;
        }

        private float AcrossInItsRow(in BrainRegiment regiment, bool onTheFlank)
        {
            // Lays the row out from its left end in _own order: with widths 30 and 40 the row
            // starts at -37.5, the first centre is at -22.5 and the second at 17.5. A regiment not
            // in the row gets 0.
            float across = -WidthOfTheRow(onTheFlank) / 2f;
            foreach (BrainRegiment own in _own)
            {
                if (!InTheRow(in own, onTheFlank)) continue;
                if (own.Id == regiment.Id)
                    return across + own.Width / 2f;
                across += own.Width + 5f;
            }
            return 0f;
        }

        /// <summary>The nearest enemy within reach that has come past the covering row or round an end of the line, or -1.</summary>
        private int WhoItMeets(Block block, in BrainRegiment regiment, bool spent)
        {
            AdvanceBody body = BodyOf(in regiment);
            // A spent block reaches half as far, 12.5 for foot and 30 for horse.
            float reach = (IsFoot(in regiment) ? 25f : 60f) * (spent ? 0.5f : 1f);
            // Half the line's frontage plus a margin of 12 on each side.
            float halfFront = Frontage() / 2f + 12f;
            Spot right = Right;
            int target = -1;
            float nearest = float.MaxValue;
            foreach (AdvanceBody enemy in _bodies)
            {
                // Ignores bodies under 4 men, unreadable ones, horse archers and those
                // ChampionsCover says this strength cannot answer.
                if (enemy.Men < 4 || !Readable(enemy) || _horseArchers.Contains(enemy.Id)
                    || !ChampionsCover.CanAnswer(regiment.Men, enemy.Men))
                    continue;
                float gap = RegimentAdvance.Gap(body, enemy);
                // Keeps the nearest; on equal gaps the first one found stays.
                if (gap > reach || gap >= nearest) continue;
                Spot offset = Minus(Centre(enemy), _anchor);
                // Past the row when the enemy's rearmost extent along forward reaches within 15
                // ahead of the covering row or behind it.
                bool pastTheRow = Dot(offset, _forward) - HalfAlong(enemy, _forward) <= block.Ahead + 15f;
                // Past the end when the enemy's inner side lies sideways beyond the line's widened
                // half-front.
                bool pastTheEnd = Math.Abs(Dot(offset, right)) - HalfAlong(enemy, right) > halfFront;
                if (pastTheRow || pastTheEnd)
                {
                    target = enemy.Id;
                    nearest = gap;
                }
            }
            return target;
        }

        private void ReadTheFlanks()
        {
            // A threatened open flank sets the side at once and refreshes the time it was last
            // seen.
            int side = ThreatenedOpenFlank();
            if (side != 0)
            {
                // News is added only when the side changes.
                if (_coverSide != side)
                    _coverNews.Add("its lords ride to cover its " + (side > 0 ? "right" : "left")
                                   + ": enemy horse are coming at that end of the line, and no wing of its own covers it");
                _coverSide = side;
                _coverSideSeenAt = _now;
                return;
            }
            // The side is given up when no riders are left or 15 seconds pass without the threat
            // being seen again.
            if (_coverSide != 0 && (RidersForAFlank() == 0 || _now - _coverSideSeenAt >= 15f))
            {
                _coverNews.Add("its lords come back behind the middle of the army");
                _coverSide = 0;
            }
        }

        private int RidersForAFlank()
        {
            // No flank riding when drawn up as deployed, with nobody to cover, or under a
            // commander below Tactics 20.
            if (_asDrawnUp || !_anyoneToCover || _tactics < 20)
                return 0;
            int riders = 0;
            foreach (BrainRegiment own in _own)
                if (own.Ours && own.Champions && !own.Guard && own.Kind == ArrayKind.Horse
                    && _blocks.TryGetValue(own.Id, out Block block)
                    && !ChampionsCover.Spent(own.Men, Math.Max(block.MostMen, own.Men)))
                    riders += own.Men;
            // Fewer than 5 riders count as none.
            return riders < 5 ? 0 : riders;
        }

        /// <summary>The uncovered end of the line enemy horse are coming at: 1 for the right, -1 for the left, 0 for neither.</summary>
        private int ThreatenedOpenFlank()
        {
            int riders = RidersForAFlank();
            if (riders == 0)
                return 0;
            float halfFront = Frontage() / 2f;
            Spot right = Right;
            float nearest = float.MaxValue;
            int side = 0;
            foreach (AdvanceBody enemy in _bodies)
            {
                // Only mounted bodies of 10 or more men that are readable, not horse archers and
                // answerable by our riders are threats.
                if (!enemy.Riders || enemy.Men < 10 || !Readable(enemy) || _horseArchers.Contains(enemy.Id)
                    || !ChampionsCover.CanAnswer(riders, enemy.Men))
                    continue;
                Spot centre = Centre(enemy);
                // The side comes from the sign of the sideways offset, so a body exactly in line
                // with the anchor counts as on the right.
                int end = Dot(Minus(centre, _anchor), right) >= 0f ? 1 : -1;
                if (end > 0 ? _rightCovered : _leftCovered) continue;
                // Measured to the end of the front at the anchor's depth; threats beyond 150 are
                // ignored.
                float distance = Distance(centre, Slot(end * halfFront, 0f));
                if (distance > 150f) continue;
                // The end already being covered is kept as soon as it is still threatened, so the
                // lords do not switch to a nearer threat at the other end.
                if (end == _coverSide)
                    return end;
                if (distance < nearest)
                {
                    nearest = distance;
                    side = end;
                }
            }
            return side;
        }

        /// <summary>Calls the lords back when their task is over, and otherwise picks the cheapest enemy for them to ride at
        /// round one end of the line: a body fighting our line, to be taken in the flank, or archers shooting it.</summary>
        private void SendTheLords()
        {
            // A task stands until WhyTheLordsComeBack gives a reason; the lords then rest 6
            // seconds before a new task.
            if (_lords != null)
            {
                string why = WhyTheLordsComeBack(_lords);
                if (why == null)
                    return;
                _coverNews.Add("its lords come back behind the line: " + why);
                _lords = null;
                _lordsRestUntil = _now + 6f;
            }
            if (!TheLordsMayGoIn() || _now < _lordsRestUntil)
                return;
            // Sums the men of every fit lord regiment and picks the biggest as leader, the first
            // on equal strength.
            BrainRegiment? biggest = null;
            int lords = 0;
            foreach (BrainRegiment own in _own)
            {
                if (!IsAFitLord(in own)) continue;
                lords += own.Men;
                if (!biggest.HasValue || own.Men > biggest.Value.Men)
                    biggest = own;
            }
            if (!biggest.HasValue)
                return;
            BrainRegiment leader = biggest.Value;
            if (!_blocks.TryGetValue(leader.Id, out Block block))
                return;
            // Fills the way for the leader, then takes the bodies in _taskGrounds out of _inTheWay
            // and empties that list.
            FillTheLordsWay(block, leader.Id);
            foreach (AdvanceBody ground in _taskGrounds)
                _inTheWay.Remove(ground);
            _taskGrounds.Clear();
            AdvanceBody body = BodyOf(in leader);
            LordsTask best = null;
            float cheapest = float.MaxValue;
            // Tries the left end (-1) and then the right end (1).
            for (int side = -1; side <= 1; side += 2)
            {
                AdvanceBody? end = EndOfTheLine(side);
                if (!end.HasValue) continue;
                EdgeRoute? way = RoundTheEnd(body, end.Value, side, true);
                if (!way.HasValue) continue;
                EdgeRoute route = way.Value;
                foreach (AdvanceBody enemy in _targets)
                {
                    if (enemy.Men < 4 || !Readable(enemy) || _horseArchers.Contains(enemy.Id)
                        || !RegimentAdvance.Catchable(enemy) || GoingAway(enemy.Id))
                        continue;
                    int menOn = MenOn(enemy);
                    bool fighting = menOn > 0;
                    // A body not in contact is a target only when it shoots at the line and the
                    // commander has Tactics 30 or more.
                    if (!fighting && !(_tactics >= 30 && ShootsAtTheLine(enemy))) continue;
                    // Against a fighting body only the men ChampionsCover counts as free to meet
                    // the lords are weighed.
                    if (!ChampionsCover.CanAnswer(lords, fighting ? ChampionsCover.FreeToMeetThem(enemy.Men, menOn) : enemy.Men)) continue;
                    Spot nearest = NearestOfIt(enemy, route.Edge);
                    float gap = RegimentAdvance.Gap(route.Ground, enemy);
                    // A fighting body must pass CanTake; archers must be within 100 of the route's
                    // ground and pass CanGetAt.
                    bool reachable = fighting
                        ? CanTake(route.Ground, enemy, nearest, gap, true)
                        : gap <= 100f && CanGetAt(route.Ground, enemy, nearest, gap);
                    if (!reachable || GoneBeforeItGetsThere(enemy, route.Run + gap, leader.Pace)) continue;
                    // Cost is the run plus the gap: run 120 and gap 40 give 160. Fighting foot
                    // that are not men-at-arms add 150 under Tactics 30 or more, a friend losing
                    // fast takes 150 off, and a target claimed for another block adds 150.
                    float cost = route.Run + gap;
                    if (fighting && _tactics >= 30 && !enemy.Riders && !_hisMenAtArms.Contains(enemy.Id))
                        cost += 150f;
                    if (fighting && OursLosingFastOn(enemy))
                        cost -= 150f;
                    if (Claimed(enemy.Id, block))
                        cost += 150f;
                    // Only a strictly cheaper target replaces the best, so on equal cost the first
                    // found wins.
                    if (cost < cheapest)
                    {
                        cheapest = cost;
                        best = new LordsTask(fighting ? LordsTaskKind.Flank : LordsTaskKind.Archers,
                            enemy.Id, side, route.Run, enemy.Men, leader.Pace, _now);
                    }
                }
            }
            if (best == null)
                return;
            _lords = best;
            int group = best.Target % 100 + 1;
            string endName = best.Side > 0 ? "right" : "left";
            _coverNews.Add(best.Kind == LordsTaskKind.Flank
                ? string.Format("its lords ({0}) go round the {1} end of the line, a run of {2:0} m, to take enemy group {3} ({4}), which {5} is fighting, in the flank, under a commander of Tactics {6}",
                    lords, endName, best.Run, group, best.Men, WhoFights(best.Target), _tactics)
                : string.Format("its lords ({0}) go round the {1} end of the line, a run of {2:0} m, for enemy group {3}'s archers ({4}), who are shooting its line, under a commander of Tactics {5}",
                    lords, endName, best.Run, group, best.Men, _tactics));
        }

        /// <summary>
        /// The lords go in only after first contact, outside the gap between waves, with someone to
        /// cover and no flank side chosen.
        /// </summary>
        private bool TheLordsMayGoIn()
            => !_asDrawnUp && _tactics >= 20 && !float.IsNaN(_firstContact) && !_betweenWaves && _anyoneToCover && _coverSide == 0;

        private bool IsAFitLord(in BrainRegiment regiment)
            => regiment.Ours && regiment.Champions && !regiment.Guard && !regiment.Held && Covers(in regiment)
               && _blocks.TryGetValue(regiment.Id, out Block block)
               && !ChampionsCover.Spent(regiment.Men, Math.Max(block.MostMen, regiment.Men));

        /// <summary>Why the lords should give up their task, or null while it still stands.</summary>
        private string WhyTheLordsComeBack(LordsTask task)
        {
            // Reasons are checked in order and the first that holds is given.
            if (_betweenWaves || float.IsNaN(_firstContact))
                return "the fight of this wave is over";
            if (_asDrawnUp || !_anyoneToCover)
                return "there is nobody left for them to cover";
            int lords = 0;
            bool charging = false;
            bool hasRoute = false;
            foreach (BrainRegiment own in _own)
            {
                if (!IsAFitLord(in own)) continue;
                lords += own.Men;
                // Charging and route are gathered only from blocks already set on this target.
                if (_blocks.TryGetValue(own.Id, out Block block) && block.LordsOn == task.Target)
                {
                    charging = charging || block.LordsCharging;
                    hasRoute = hasRoute || block.LordsRoute.HasValue;
                }
            }
            if (lords == 0)
                return "they are spent";
            AdvanceBody? found = null;
            // The last body with the target's id is the one used.
            foreach (AdvanceBody body in _bodies)
                if (body.Id == task.Target)
                    found = body;
            int group = task.Target % 100 + 1;
            if (!found.HasValue || found.Value.Men < 4)
                return string.Format("enemy group {0} has gone", group);
            AdvanceBody enemy = found.Value;
            // Once any block charges, the only reason left is 15 seconds passing with none of them
            // in contact.
            if (charging)
                return _now - task.ChargedAt >= 15f && !TheLordsAreOn(task.Target) ? "their charge ran on without meeting him" : null;
            if (_coverSide != 0)
                return "enemy horse are coming at an open end of the line";
            // HaveLeft keeps its own timer in task.LeavingSince through the ref.
            if (HaveLeft(enemy.Id, ref task.LeavingSince))
                return "his men are walking away from ours";
            if (!RegimentAdvance.Catchable(enemy))
                return "they ride too fast to be caught";
            FillFriends(-1);
            int menOn = MenOn(enemy);
            if (task.Kind == LordsTaskKind.Flank && menOn <= 0)
                return string.Format("our line is no longer fighting enemy group {0}", group);
            if (!ChampionsCover.CanAnswer(lords, task.Kind == LordsTaskKind.Flank ? ChampionsCover.FreeToMeetThem(enemy.Men, menOn) : enemy.Men))
                return string.Format("too many of enemy group {0}'s men are free to meet them", group);
            if (!hasRoute && _now > task.Since)
                return "none of them has a way round the end of the line";
            // Gives up after twice the run time plus 6 seconds: run 120 at pace 4 gives 66
            // seconds; pace is floored at 1.
            return _now - task.Since >= task.Run / Math.Max(1f, task.Pace) * 2f + 6f
                ? "they could not get round the end of the line"
                : null;
        }

        private bool TheLordsAreOn(int target)
        {
            foreach (AdvanceBody enemy in _bodies)
            {
                // True when any block set on this target is within contact gap 8 of it.
                if (enemy.Id != target) continue;
                foreach (BrainRegiment own in _own)
                    if (_blocks.TryGetValue(own.Id, out Block block) && block.LordsOn == target
                        && RegimentAdvance.Gap(BodyOf(in own), enemy) <= 8f)
                        return true;
            }
            return false;
        }

        private bool ShootsAtTheLine(AdvanceBody enemy)
        {
            foreach (BrainEnemy shooter in _shooters)
            {
                if (shooter.Body.Id != enemy.Id) continue;
                foreach (BrainRegiment own in _own)
                    if (IsFoot(in own) && !own.Champions && RegimentAdvance.Gap(BodyOf(in own), enemy) <= shooter.Reach)
                        return true;
            }
            return false;
        }

        private bool OursLosingFastOn(AdvanceBody enemy)
        {
            foreach (AdvanceBody friend in _friends)
                if (RegimentAdvance.Gap(friend, enemy) <= 8f && LosingFast(friend))
                    return true;
            return false;
        }

        /// <summary>Leads a lord's block on the lords' task: behind the line, to its end, up to the enemy, then into the charge.</summary>
        private bool GoesInWithTheLords(Block block, in BrainRegiment regiment, bool spent)
        {
            LordsTask task = _lords;
            // With no task, when spent or no longer fit, a block on a task is taken off it and
            // cover orders resume.
            if (task == null || spent || !IsAFitLord(in regiment))
            {
                if (block.LordsOn >= 0)
                    LeavesTheLords(block);
                return false;
            }
            // A new target resets the block: it fills the way, finds a route round the task's end
            // and skips the first leg when the route has no point behind the line.
            if (block.LordsOn != task.Target)
            {
                LeavesTheLords(block);
                block.LordsOn = task.Target;
                FillTheLordsWay(block, regiment.Id);
                AdvanceBody? end = EndOfTheLine(task.Side);
                block.LordsRoute = end.HasValue ? RoundTheEnd(BodyOf(in regiment), end.Value, task.Side, true) : null;
                block.LordsLeg = block.LordsRoute.HasValue && !block.LordsRoute.Value.Behind.HasValue ? 1 : 0;
            }
            AdvanceBody? found = null;
            foreach (AdvanceBody body in _bodies)
                if (body.Id == task.Target)
                    found = body;
            // With no route or no target body, false sends the block back to cover orders while
            // LordsOn stays set.
            if (!block.LordsRoute.HasValue || !found.HasValue)
                return false;
            EdgeRoute route = block.LordsRoute.Value;
            AdvanceBody enemy = found.Value;
            // Legs run in order, 0 to the point behind the line, 1 to the end of the line and 2 up
            // to the enemy; each leg is done within 8 of its point.
            if (block.LordsLeg == 0)
            {
                if (route.Behind.HasValue && Distance(regiment.Front, route.Behind.Value) > 8f)
                {
                    // moving: true makes these moves count as moving whatever the phase.
                    Emit(block, ArmyOrderKind.Move, route.Behind.Value, route.LineFacing, false, -1, moving: true);
                    return true;
                }
                block.LordsLeg = 1;
            }
            if (block.LordsLeg == 1)
            {
                if (Distance(regiment.Front, route.Edge) > 8f)
                {
                    Emit(block, ArmyOrderKind.Move, route.Edge, route.LineFacing, false, -1, moving: true);
                    return true;
                }
                block.LordsLeg = 2;
            }
            Spot nearest = NearestOfIt(enemy, regiment.Front);
            Spot toward = Toward(regiment.Front, nearest);
            float gap = RegimentAdvance.Gap(BodyOf(in regiment), enemy);
            if (!block.LordsCharging && gap > 30f)
            {
                // Closes to about 27 from the enemy: a gap of 100 gives a move of 73 along the way
                // toward it.
                Emit(block, ArmyOrderKind.Move, Along(regiment.Front, toward, gap - 30f + 3f), toward, false, -1, moving: true);
                return true;
            }
            if (!block.LordsCharging)
            {
                block.LordsCharging = true;
                task.ChargedAt = float.IsNaN(task.ChargedAt) ? _now : task.ChargedAt;
                _coverNews.Add(string.Format("group {0} ({1}) of its lords charges enemy group {2}",
                    regiment.Id + 1, regiment.Men, enemy.Id % 100 + 1));
            }
            block.Target = enemy.Id;
            // Sent every call; Emit drops it while the target is unchanged.
            Emit(block, ArmyOrderKind.Charge, default(Spot), toward, false, enemy.Id);
            return true;
        }

        private void FillTheLordsWay(Block block, int own)
        {
            FillFriends(own);
            FillInTheWay(block);
            // Walks backwards so RemoveAt does not skip entries; bodies matching one of our
            // covering regiments by id and position within 0.01 are no obstacle to the lords.
            for (int i = _inTheWay.Count - 1; i >= 0; i--)
            {
                AdvanceBody body = _inTheWay[i];
                foreach (BrainRegiment regiment in _own)
                {
                    if (regiment.Id == body.Id && Distance(regiment.Front, body.Front) < 0.01f && Covers(in regiment))
                    {
                        _inTheWay.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        private static void LeavesTheLords(Block block)
        {
            block.LordsOn = -1;
            block.LordsRoute = null;
            block.LordsLeg = 0;
            block.LordsCharging = false;
            block.Target = -1;
            block.State = BlockState.InLine;
            // Clearing HasGiven makes sure the block's next order is sent.
            block.HasGiven = false;
        }

        /// <summary>Whether the reserve goes in now.</summary>
        private bool ReserveGoes()
        {
            // With only his archers left the reserve always goes.
            if (OnlyHisArchersAreLeft())
                return true;
            // A block not drawn up as deployed goes after first contact, or while closing outside
            // a wave gap once no line foot are left.
            if (!_asDrawnUp)
                return !float.IsNaN(_firstContact) || _phase == ArmyPhase.Closing && !_betweenWaves && !AnyOfTheLineLeft();
            if (float.IsNaN(_firstContact))
                return false;
            // Goes when a battle was lost or after the wait for this Tactics.
            if (_lostABattle || _now - _firstContact >= ReserveWaitSeconds(_tactics))
                return true;
            foreach (BrainEnemy enemy in _melee)
            {
                // Only melee bodies of 20 or more men that are not going away can call the
                // reserve.
                if (enemy.Body.Men < 20 || GoingAway(enemy.Body.Id)) continue;
                float nearest = float.MaxValue;
                bool met = false;
                bool screened = false;
                foreach (BrainRegiment own in _own)
                {
                    if (!IsFoot(in own)) continue;
                    float gap = RegimentAdvance.Gap(BodyOf(in own), enemy.Body);
                    if (gap < nearest)
                    {
                        nearest = gap;
                        // Screening is judged against the nearest foot regiment only.
                        screened = RegimentAdvance.Screened(BodyOf(in own), enemy.Body, _bodies);
                    }
                    // Met when any foot regiment is in contact with or targeting it, or any ally
                    // is in contact.
                    met = met || gap <= 8f || _blocks.TryGetValue(own.Id, out Block block) && block.Target == enemy.Body.Id;
                }
                met = met || _allies != null && _allies.Any(ally => RegimentAdvance.Gap(ally, enemy.Body) <= 8f);
                // An unmet, unscreened body within 100 that gets round the front row sends the
                // reserve in.
                if (!met && !screened && nearest <= 100f && GetsRoundHisFrontRow(enemy.Body))
                    return true;
            }
            return false;
        }

        private bool GetsRoundHisFrontRow(AdvanceBody enemy)
        {
            Spot offset = Minus(Centre(enemy), _anchor);
            // A body lying wholly behind the anchor's depth is round the front row.
            if (Dot(offset, _forward) + HalfAlong(enemy, _forward) < 0f)
                return true;
            float across = Dot(offset, Right);
            float halfWidth = HalfAlong(enemy, Right);
            // False when any line block's across slot overlaps the body sideways: a body at across
            // 50 with half-width 10 meets a line block at 70 with width 20, since 20 <= 10 + 10.
            foreach (BrainRegiment own in _own)
                if (_blocks.TryGetValue(own.Id, out Block block) && block.Role == ArrayRole.Line
                    && Math.Abs(across - block.Across) <= halfWidth + own.Width / 2f)
                    return false;
            return true;
        }

        private bool AnyOfTheLineLeft()
        {
            foreach (BrainRegiment own in _own)
                if (IsFoot(in own) && _blocks.TryGetValue(own.Id, out Block block) && block.Role == ArrayRole.Line)
                    return true;
            return false;
        }

        private bool TheLineIsGoingIn()
        {
            // Only before first contact, while closing and outside the gap between waves.
            if (!float.IsNaN(_firstContact) || _phase != ArmyPhase.Closing || _betweenWaves)
                return false;
            foreach (Block block in _blocks.Values)
                if (block.Role == ArrayRole.Line
                    && (block.GoesInAt >= 0 || block.WentInAt >= 0 || block.State == BlockState.Charging))
                    return true;
            return false;
        }

        /// <summary>Sends the outermost reserve foot to the ends of the line as the line goes in, where no ally stands beside it.</summary>
        private void SendTheOuterOnesOff()
        {
            // Runs at most once, only under a commander of Tactics 30 or more, and not when the
            // plan sets ReservesToTheEnds to 0.
            if (_outerOnesGone || _asDrawnUp || _tactics < 30)
                return;
            if (_plan != null && _plan.ReservesToTheEnds == 0)
                return;
            if (OnlyHisArchersAreLeft() || !TheLineIsGoingIn())
                return;
            List<Block> reserves = ReserveFootInLine();
            // Needs at least two reserve foot blocks in line, so the two ends are different
            // blocks.
            if (reserves.Count < 2)
                return;
            // Marked gone before the sides are checked, so a side with an ally beside it is not
            // tried again later.
            _outerOnesGone = true;
            NoteReserveGone();
            foreach (var (block, side) in new[] { (reserves[0], -1), (reserves[reserves.Count - 1], 1) })
            {
                if (AllyBeside(side)) continue;
                // Committed is set before Free, which leaves it as it is, so the block stays
                // committed on its new task.
                block.Committed = true;
                Free(block);
                SendToItsEnd(block, side);
            }
        }

        private List<Block> ReserveFootInLine()
        {
            var reserves = new List<Block>();
            foreach (Block block in _blocks.Values)
                if (block.Role == ArrayRole.Reserve && block.State == BlockState.InLine && !block.Committed && IsReserveFoot(block.Id))
                    reserves.Add(block);
            // Sorted left to right by Across, so the first block is the leftmost and the last the
            // rightmost.
            reserves.Sort((one, other) => one.Across.CompareTo(other.Across));
            return reserves;
        }
    }
}
