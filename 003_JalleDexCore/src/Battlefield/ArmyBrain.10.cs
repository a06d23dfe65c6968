/*
 * Chooses what each reserve block of the army does once fighting starts: going round a flank at a
 * free enemy unit, backing up a fight that is losing, joining the nearest fight after standing
 * idle, or standing as a second line behind the line of battle. Each choice that commits a block
 * ends in SetOut, which stores the task on the Block, resets its timers, announces it and passes
 * it to CarryOut, while second-line positioning issues Move orders through Emit instead. The
 * methods read shared per-tick state (_own, _blocks, _bodies, _melee, _inTheWay, _now,
 * _firstContact, _tactics) and write timestamps and flags on the Block, which later calls use as
 * throttles. WayTo refills the shared _wayOut list on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Incremented only in TakesAFreeUnit, once for each task it actually hands to SetOut.
        /// </summary>
        public int FreeUnitsTaken { get; private set; }

        /// <summary>
        /// Finds a route that brings own to stand at mouth, with there as the body it would be on
        /// arrival. It returns null if there would touch any manned body in _inTheWay. Otherwise it
        /// tries a direct move, then a two-leg move through a turn point, and the route's run is
        /// the sum of the legs it uses.
        /// </summary>
        private EdgeRoute? UpThroughTheLine(AdvanceBody own, Spot mouth, AdvanceBody there)
        {
            if (Touches(there, _inTheWay))
            {
                return null;
            }
            if (LocalFootAssault.ClearRoute(own, mouth, _inTheWay))
            {
                return new EdgeRoute(null, mouth, _forward, Distance(own.Front, mouth), there);
            }
            // The turn point is derived from mouth along _forward by the _forward component of
            // own.Front's offset from mouth, so the second leg runs along _forward only.
            Spot turn = Along(mouth, _forward, Dot(Minus(own.Front, mouth), _forward));
            // A positive Dot means the mouth lies ahead of the turn along _forward; a turn that
            // would make the second leg run backwards is rejected.
            if (Dot(Minus(mouth, turn), _forward) > 0f && LocalFootAssault.ClearRoute(own, turn, _inTheWay))
            {
                // AdvanceBody is a struct (it is used as a Nullable), so this copy can be moved to
                // the turn without changing own, and the second leg is checked from where the body
                // would then stand.
                AdvanceBody atTurn = own;
                atTurn.Front = turn;
                atTurn.Facing = _forward;
                if (LocalFootAssault.ClearRoute(atTurn, mouth, _inTheWay))
                {
                    return new EdgeRoute(turn, mouth, _forward, Distance(own.Front, turn) + Distance(turn, mouth), there);
                }
            }
            return null;
        }

        /// <summary>
        /// Gives a point beside foe on the given side (-1 or 1). It steps back against foe's facing
        /// by 3 plus half the larger of foe's depth and width, then across by half foe's width plus
        /// 3. Example: foe width 40, depth 6, width 20 gives 3 + 20/2 = 13 back and 20 + 3 = 23
        /// across.
        /// </summary>
        private static Spot BesideHim(AdvanceBody foe, int side, float width)
        {
            Spot ahead = Unit(foe.Facing);
            // across is the facing turned a quarter turn, so side picks one flank or the other.
            Spot across = new Spot(ahead.Y, -ahead.X);
            return Along(Along(foe.Front, ahead, -(3f + Math.Max(foe.Depth, width) / 2f)), across, side * (foe.Width / 2f + 3f));
        }

        /// <summary>
        /// False if any target other than foe with 4 or more men lies within a gap of 3 of there;
        /// an empty _targets list gives true.
        /// </summary>
        private bool ClearOfHisOthers(AdvanceBody there, int foe)
        {
            foreach (AdvanceBody other in _targets)
            {
                if (other.Id != foe && other.Men >= 4 && RegimentAdvance.Gap(there, other) <= 3f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only for an actual touch or overlap (gap of 0 or less); bodies with no men are
        /// ignored and an empty list gives false.
        /// </summary>
        private static bool Touches(AdvanceBody body, IReadOnlyList<AdvanceBody> others)
        {
            foreach (AdvanceBody other in others)
            {
                if (other.Men > 0 && RegimentAdvance.Gap(body, other) <= 0f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Never wider than width itself, and never under 10 unless width is already under 10.
        /// </summary>
        private static float NarrowestOf(float width)
        {
            return Math.Min(width, Math.Max(10f, width * NarrowestWayInShare));
        }

        /// <summary>
        /// Steps linearly from the full width at at = 0 to NarrowestOf(width) at at = 4. Example:
        /// width 40 with a narrowest of 20 gives 35 at 1, 30 at 2, 20 at 4.
        /// </summary>
        private static float FrontageToTry(float width, int at)
        {
            return width - (width - NarrowestOf(width)) * at / 4f;
        }

        /// <summary>
        /// Returns body unchanged for a NaN or non-positive width, a body with no width, or a
        /// change under 0.01. Otherwise it keeps width times depth fixed, so the men still fit:
        /// width 30, depth 4 resized to 20 gives depth 6.
        /// </summary>
        private static AdvanceBody AtWidth(AdvanceBody body, float width)
        {
            if (float.IsNaN(width) || width <= 0f || body.Width <= 0f || Math.Abs(width - body.Width) < 0.01f)
            {
                return body;
            }
            AdvanceBody resized = body;
            resized.Width = width;
            resized.Depth = body.Depth * body.Width / width;
            return resized;
        }

        /// <summary>
        /// Commits a task to a block; every task choice in this class ends here. The task may first
        /// be swapped or narrowed, then the block's timers and backing are reset before CarryOut
        /// acts on it.
        /// </summary>
        private void SetOut(Block block, in BrainRegiment regiment, AdvanceBody ahead, ReserveTask task)
        {
            // A regiment too small to go round on a route is turned into a BackUp of whatever it
            // would back up against; if there is none, the route task stands.
            if (regiment.Men < FewestForATask && task.Route.HasValue)
            {
                AdvanceBody? behind = WhatItBacksItUpAgainst(ahead, BodyOf(in regiment), regiment.Pace);
                if (behind.HasValue)
                {
                    // The replacement has no route, so the narrowing step below and the End step
                    // skip it.
                    task = new ReserveTask(ReserveTaskKind.BackUp, behind.Value.Id, null) { Why = "too few are left of it to go round" };
                }
            }
            // Route tasks other than Gap with no width set are narrowed to the AtLeastEightDeep
            // frontage, but only when that is at least 1 narrower than now.
            if (task.Route.HasValue && task.Kind != ReserveTaskKind.Gap && task.Width <= 0f && regiment.Width > 0f)
            {
                AdvanceBody deep = AtLeastEightDeep(BodyOf(in regiment));
                if (deep.Width < regiment.Width - 1f)
                {
                    task.Width = deep.Width;
                }
            }
            // OwnWidth is kept only the first time, so the regiment's width before any narrowing
            // stays available to later AtItsOwnWidth and AtWidth calls.
            if (task.Width > 0f && float.IsNaN(block.OwnWidth) && regiment.Width > 0f)
            {
                block.OwnWidth = regiment.Width;
            }
            // Cleared so the held-up and leaving timers of an earlier task do not count against
            // the new one.
            block.LeavesItSince = float.NaN;
            block.HeldUpSince = float.NaN;
            block.EdgeTask = task;
            block.StopsBacking();
            block.MadeItsMove = true;
            // End records which side of the army a route task goes round; tasks without a route,
            // and Gap tasks, leave it at 0.
            block.End = task.Route.HasValue && task.Kind != ReserveTaskKind.Gap ? ArmySide(task.Route.Value.Edge) : 0;
            SayReserve(SayTheTask(in regiment, ahead, task));
            CarryOut(block, in regiment, task);
        }

        /// <summary>
        /// Returns why front needs backing up, or null. Fronts under 4 men never do. One of our own
        /// regiments at the same spot is judged by Needs on its block; otherwise a side call that
        /// is not alone decides from its Needing set. Failing both, enemy men in melee within a gap
        /// of 8 must be at least 1.25 times front's men: 40 men facing 50 gives 50 &gt;= 50, so it
        /// needs help.
        /// </summary>
        private string NeedsBackingUp(AdvanceBody front)
        {
            if (front.Men < 4)
            {
                return null;
            }
            foreach (BrainRegiment regiment in _own)
            {
                // Both the id and the position must match, so a body that shares an id but stands
                // elsewhere is not judged by that block.
                if (regiment.Id == front.Id && Distance(regiment.Front, front.Front) < 0.01f && _blocks.TryGetValue(regiment.Id, out Block block))
                {
                    return Needs(block, in regiment);
                }
            }
            SideCall side = _side;
            if (side != null && !side.Alone)
            {
                return _side.Needing.Contains(front.Id) ? "is losing men fast or down to half" : null;
            }
            int his = 0;
            foreach (BrainEnemy enemy in _melee)
            {
                his += RegimentAdvance.Gap(front, enemy.Body) <= 8f ? enemy.Body.Men : 0;
            }
            if (!(his >= front.Men * 1.25f))
            {
                return null;
            }
            return string.Format("is outnumbered where it fights, {0} of his on its {1}", his, front.Men);
        }

        /// <summary>
        /// Fast losses come first and report the figures from Lately. Otherwise men present plus
        /// Coming must be at most half of StartMen: StartMen 60 with 25 present and 5 coming gives
        /// 30 &lt;= 30, so it needs help. A block with no StartMen never needs help on that count.
        /// </summary>
        private static string Needs(Block block, in BrainRegiment regiment)
        {
            if (block.Losses.Fast())
            {
                var (lost, of, _) = block.Losses.Lately();
                return string.Format("has lost {0} of its {1} men in the last {2:0} s", lost, of, 15f);
            }
            int men = regiment.Men + regiment.Coming;
            if (block.StartMen <= 0 || !(men <= block.StartMen * 0.5f))
            {
                return null;
            }
            return string.Format("is down to {0} of the {1} men it set out with", men, block.StartMen);
        }

        /// <summary>
        /// Looks for the cheapest enemy body a reserve can reach and attack and sets it out on that
        /// task. The gates come first: only reserves that are not drawn up, not in the second line
        /// and past first contact. The waiting time runs from first contact, or from since if
        /// later: 6 s when straightOnly, 5 s if GoesFree, else 15 s. There is also a 15 s pause
        /// after being held up or giving up, and 3 s between full searches.
        /// </summary>
        private bool TakesAFreeUnit(Block block, in BrainRegiment regiment, AdvanceBody own, AdvanceBody ahead, bool straightOnly = false, float since = float.NaN)
        {
            float from = float.IsNaN(since) ? _firstContact : Math.Max(_firstContact, since);
            if (block.Role != ArrayRole.Reserve || _asDrawnUp || block.SecondLine || float.IsNaN(_firstContact)
                || _now - from < (straightOnly ? 6f : GoesFree(block) ? 5f : 15f)
                || !float.IsNaN(block.HeldUpSince) && _now - block.HeldUpSince < 15f
                || !float.IsNaN(block.GaveUpAt) && _now - block.GaveUpAt < 15f
                || !straightOnly && _now - block.LookedForFreeAt < 3f)
            {
                return false;
            }
            // Routes round the flanks are tried only with tactics of 30 or more, and never in
            // straight-only mode.
            bool round = _tactics >= 30;
            ReserveTask best = null;
            float bestCost = float.MaxValue;
            foreach (AdvanceBody foe in _bodies)
            {
                // Skips riders, bodies under 4 men, unreadable bodies, bodies going away, recent
                // give-ups, and anything whose nearest point is more than 330 from own's front.
                if (foe.Riders || foe.Men < 4 || !Readable(foe) || GoingAway(foe.Id) || JustGaveUp(block, foe.Id) || Distance(own.Front, NearestOfIt(foe, own.Front)) > 330f)
                {
                    continue;
                }
                EdgeRoute? way = WayTo(foe, AtLeastEightDeep(own), round && !straightOnly);
                if (!way.HasValue)
                {
                    continue;
                }
                EdgeRoute route = way.Value;
                // Only the straight-ahead route from WayTo has no Behind point, so straight-only
                // mode accepts nothing else.
                if (straightOnly && route.Behind.HasValue)
                {
                    continue;
                }
                // A flank route must go round the block's own End, if it has one, and must not use
                // another block's end.
                if (route.Behind.HasValue && (block.End != 0 && ArmySide(route.Edge) != block.End || AnothersEnd(route.Edge, block)))
                {
                    continue;
                }
                // With an End set, the foe's nearest point must also not lie beyond the opposite
                // end.
                if (route.Behind.HasValue && block.End != 0)
                {
                    Spot nearest = NearestOfIt(foe, route.Edge);
                    if (BeyondTheEnd(nearest, -block.End) || AnothersEnd(nearest, block))
                    {
                        continue;
                    }
                }
                float gap = RegimentAdvance.Gap(route.Ground, foe);
                int ours = MenOn(foe);
                // A foe our men already fight is joined only by a route round the flank and only
                // from within a gap of 45.
                if (ours > 0 && (gap > 45f || !route.Behind.HasValue))
                {
                    continue;
                }
                // Cost is run plus gap, plus 150 if another block has claimed the foe, plus 1000
                // if ours on it are fewer than his and 2000 if not. Example: run 120, gap 20 gives
                // 140 when free, 290 when claimed, and 1140 when 30 of ours already fight his 50.
                float cost = route.Run + gap + (Claimed(foe.Id, block) ? 150f : 0f) + (ours <= 0 ? 0f : ours < foe.Men ? 1000f : 2000f);
                // Ties keep the earlier foe, and a foe that would be gone before the run plus gap
                // is covered at this pace is dropped.
                if (cost >= bestCost || GoneBeforeItGetsThere(foe, route.Run + gap, regiment.Pace))
                {
                    continue;
                }
                bestCost = cost;
                ReserveTaskKind kind = ours > 0 ? ReserveTaskKind.Joins
                    : IsShooter(foe) ? ReserveTaskKind.Shooters
                    : _hisMenAtArms.Contains(foe.Id) ? ReserveTaskKind.MenAtArms
                    : ReserveTaskKind.Flank;
                best = new ReserveTask(kind, foe.Id, route);
            }
            if (best == null)
            {
                // Only a full search stamps LookedForFreeAt, so straight-only calls do not hold
                // back the next full search.
                if (!straightOnly)
                {
                    block.LookedForFreeAt = _now;
                }
                return false;
            }
            FreeUnitsTaken++;
            SetOut(block, in regiment, ahead, best);
            return true;
        }

        /// <summary>
        /// Picks the route to foe with the smallest run plus gap. Take accepts a route only if its
        /// ground lies in the sector, its gap is 150 or less, its run is within MostFreeUnitRun and
        /// CanGetAt allows it. The straight-ahead route is always tried; round routes add two lanes
        /// on each side.
        /// </summary>
        private EdgeRoute? WayTo(AdvanceBody foe, AdvanceBody own, bool round)
        {
            EdgeRoute? best = null;
            float bestRun = float.MaxValue;
            void Take(EdgeRoute route)
            {
                float gap = RegimentAdvance.Gap(route.Ground, foe);
                if (InItsSector(route.Ground) && gap <= 150f && route.Run <= MostFreeUnitRun && route.Run + gap < bestRun && CanGetAt(route.Ground, foe, NearestOfIt(foe, route.Edge), gap))
                {
                    best = route;
                    bestRun = route.Run + gap;
                }
            }
            // Straight ahead: no Behind point, no run, ground at own's current place.
            Take(new EdgeRoute(null, own.Front, _forward, 0f, own));
            if (!round)
            {
                return best;
            }
            // Bodies within a gap of 3 of own are left out of the first-leg check, so neighbours
            // at its shoulder do not block the sideways move out.
            _wayOut.Clear();
            foreach (AdvanceBody body in _inTheWay)
            {
                if (RegimentAdvance.Gap(own, body) >= 3f)
                {
                    _wayOut.Add(body);
                }
            }
            // Positions along _forward from _anchor: foeUp is never behind own, and lineUp reaches
            // the most forward of our foot line regiments.
            float ownUp = Dot(Minus(own.Front, _anchor), _forward);
            float foeUp = Math.Max(ownUp, Dot(Minus(Centre(foe), _anchor), _forward));
            float lineUp = ownUp;
            foreach (BrainRegiment regiment in _own)
            {
                if (IsFoot(in regiment) && _blocks.TryGetValue(regiment.Id, out Block block) && block.Role == ArrayRole.Line)
                {
                    lineUp = Math.Max(lineUp, Dot(Minus(regiment.Front, _anchor), _forward));
                }
            }
            foreach (int side in new[] { -1, 1 })
            {
                // For each side, one lane runs just outside the bodies in the way up to the line's
                // front, and one runs outside everything but the foe up to the foe. The second
                // takes whichever edge is further out on that side.
                float pastLine = OutBeyond(_inTheWay, side, own, -1);
                float pastAll = OutBeyond(_bodies, side, own, foe.Id);
                var lanes = new[]
                {
                    (pastLine, lineUp),
                    (side > 0 ? Math.Max(pastLine, pastAll) : Math.Min(pastLine, pastAll), foeUp)
                };
                foreach (var (across, up) in lanes)
                {
                    // The outward leg starts level with own and steps back 10 at a time to 80
                    // behind, nine tries in all; the first edge whose two legs are both clear is
                    // offered to Take.
                    for (float back = 0f; back <= 80f; back += 10f)
                    {
                        Spot edge = Slot(across, ownUp - back);
                        Spot mouth = Slot(across, up);
                        if (!LocalFootAssault.ClearRoute(own, edge, _wayOut))
                        {
                            continue;
                        }
                        AdvanceBody atEdge = own;
                        atEdge.Front = edge;
                        atEdge.Facing = _forward;
                        if (!LocalFootAssault.ClearRoute(atEdge, mouth, _inTheWay))
                        {
                            continue;
                        }
                        AdvanceBody there = own;
                        there.Front = mouth;
                        there.Facing = _forward;
                        Take(new EdgeRoute(edge, mouth, _forward, Distance(own.Front, edge) + Distance(edge, mouth), there));
                        break;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Returns how far out along Right from _anchor own must go to pass every counted body on
        /// that side. It starts from own's front, so the result is never on the inner side of it.
        /// Each body adds half its extent along Right, 6 of clearance and half own's width: a body
        /// centred at 50 with half extent 20, and own 30 wide, gives 91 on side 1.
        /// </summary>
        private float OutBeyond(List<AdvanceBody> bodies, int side, AdvanceBody own, int butFor)
        {
            float outmost = Dot(Minus(own.Front, _anchor), Right);
            foreach (AdvanceBody body in bodies)
            {
                if (!body.Riders && body.Id != butFor && body.Men >= 4 && Readable(body))
                {
                    float beyond = Dot(Minus(Centre(body), _anchor), Right) + side * (HalfAlong(body, Right) + 6f + own.Width / 2f);
                    outmost = side > 0 ? Math.Max(outmost, beyond) : Math.Min(outmost, beyond);
                }
            }
            return outmost;
        }

        /// <summary>
        /// Sends the block to back up the nearest fighting foot regiment whose block Needs help.
        /// Compact support considers only ours. A reserve in need qualifies only for a block
        /// outside the second line and within a gap of 40. Without one, and without compact
        /// support, the side's nearest needing body is used. The move is dropped if there is
        /// nothing to back up against, it was just given up, it is already backed, or another block
        /// gets there sooner.
        /// </summary>
        private bool BackUpTheLosses(Block block, in BrainRegiment regiment, AdvanceBody own)
        {
            AdvanceBody? front = null;
            string why = null;
            float nearest = float.MaxValue;
            foreach (BrainRegiment other in _own)
            {
                if (other.Id == regiment.Id || !IsFoot(in other) || !other.Fighting)
                {
                    continue;
                }
                if (block.CompactSupport && !other.Ours)
                {
                    continue;
                }
                if (other.Men < 4 || !_blocks.TryGetValue(other.Id, out Block its))
                {
                    continue;
                }
                if (its.Role == ArrayRole.Reserve && (block.SecondLine || RegimentAdvance.Gap(own, BodyOf(in other)) > 40f))
                {
                    continue;
                }
                string need = Needs(its, in other);
                if (need == null)
                {
                    continue;
                }
                float distance = Distance(regiment.Front, other.Front);
                if (distance < nearest)
                {
                    nearest = distance;
                    front = BodyOf(in other);
                    why = need;
                }
            }
            if (!front.HasValue && !block.CompactSupport)
            {
                AdvanceBody? needing = NearestOfItsSideNeeding(own);
                if (needing.HasValue)
                {
                    front = needing;
                    why = "is losing men fast or down to half";
                }
            }
            if (!front.HasValue)
            {
                return false;
            }
            AdvanceBody ahead = front.Value;
            AdvanceBody? behind = WhatItBacksItUpAgainst(ahead, own, regiment.Pace);
            if (!behind.HasValue)
            {
                return false;
            }
            AdvanceBody target = behind.Value;
            if (JustGaveUpBacking(block, target.Id) || BackedUpAlready(block, target) || AnotherGetsThereSooner(block, in regiment, target))
            {
                return false;
            }
            BackedUpTheMiddle++;
            // Remembers that the block came from the second line, which StaysInItsFight and
            // GoesBackBehindTheLine later test.
            block.WasSecondLine |= block.SecondLine;
            ReserveTask task = new ReserveTask(ReserveTaskKind.BackUp, target.Id, null) { Why = why };
            if (block.CompactSupport)
            {
                task.Width = SupportWidth(block, in regiment, ahead.Width, true);
            }
            SetOut(block, in regiment, ahead, task);
            return true;
        }

        /// <summary>
        /// Sends an idle first-line reserve to back up the fight TheFrontItBacks returns. Only in
        /// ownFrontOnly mode does it go on to the other fights of its line, unbacked ones first. It
        /// is refused for second-line, ToItsEnd, already tasked or resting blocks, and before first
        /// contact.
        /// </summary>
        private bool GoesInAtTheNearestFight(Block block, in BrainRegiment regiment, AdvanceBody own, float stood, bool ownFrontOnly = false)
        {
            if (block.Role != ArrayRole.Reserve || block.SecondLine || block.ToItsEnd || block.EdgeTask != null || Rests(block) || float.IsNaN(_firstContact))
            {
                return false;
            }
            AdvanceBody? front = TheFrontItBacks(block, in regiment, ownFrontOnly);
            if (!front.HasValue)
            {
                return false;
            }
            if (GoesInBehind(block, in regiment, own, front.Value, stood))
            {
                return true;
            }
            if (!ownFrontOnly)
            {
                return false;
            }
            foreach (AdvanceBody other in TheOtherFightsOfItsLine(block, in regiment, front.Value))
            {
                if (GoesInBehind(block, in regiment, own, other, stood))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Backs up the fight ahead only if there is something behind it to back up against, that
        /// was not just given up, within a gap of 45.
        /// </summary>
        private bool GoesInBehind(Block block, in BrainRegiment regiment, AdvanceBody own, AdvanceBody ahead, float stood)
        {
            AdvanceBody? behind = WhatItBacksItUpAgainst(ahead, own, regiment.Pace);
            if (!behind.HasValue || JustGaveUpBacking(block, behind.Value.Id) || RegimentAdvance.Gap(own, behind.Value) > 45f)
            {
                return false;
            }
            BackedUpTheMiddle++;
            SetOut(block, in regiment, ahead, new ReserveTask(ReserveTaskKind.BackUp, behind.Value.Id, null)
            {
                Why = string.Format("is fighting, and this reserve has stood {0:0} s with nothing else to do", stood)
            });
            return true;
        }

        /// <summary>
        /// Lists the other fighting foot line regiments of ours with 4 or more men, leaving out
        /// this one and nearest. A regiment counts as fighting if it is Fighting or has a melee
        /// enemy within a gap of 8. Unbacked ones come first, then nearer ones.
        /// </summary>
        private List<AdvanceBody> TheOtherFightsOfItsLine(Block block, in BrainRegiment regiment, AdvanceBody nearest)
        {
            var fights = new List<(AdvanceBody Body, bool Backed, float Away)>();
            foreach (BrainRegiment other in _own)
            {
                if (other.Id == regiment.Id || other.Id == nearest.Id || !IsFoot(in other) || !other.Ours || other.Men < 4
                    || !_blocks.TryGetValue(other.Id, out Block its) || its.Role != ArrayRole.Line)
                {
                    continue;
                }
                AdvanceBody body = BodyOf(in other);
                if (!other.Fighting && !_melee.Any(enemy => RegimentAdvance.Gap(body, enemy.Body) <= 8f))
                {
                    continue;
                }
                bool backed = false;
                foreach (Block one in _blocks.Values)
                {
                    // Backed means another block backs a point within 12 of this regiment's front;
                    // this block's own backing does not count.
                    if (!ReferenceEquals(one, block) && one.Backs.HasValue && Distance(one.Backs.Value, body.Front) <= 12f)
                    {
                        backed = true;
                        break;
                    }
                }
                fights.Add((body, backed, Distance(regiment.Front, other.Front)));
            }
            // false sorts before true, so unbacked fights come first; within each group nearer
            // comes first.
            fights.Sort((one, two) => one.Backed != two.Backed ? one.Backed.CompareTo(two.Backed) : one.Away.CompareTo(two.Away));
            var bodies = new List<AdvanceBody>(fights.Count);
            foreach (var fight in fights)
            {
                bodies.Add(fight.Body);
            }
            return bodies;
        }

        /// <summary>
        /// With tactics of 30 or more and our fight begun, it makes two on one. It finds the
        /// nearest enemy in melee within a gap under 100, not already in hand or backed, that one
        /// of our blocked friends is within 8 of. It then backs up against that enemy with the
        /// friend as the front.
        /// </summary>
        private bool GoesInAtAFightNearBy(Block block, in BrainRegiment regiment, AdvanceBody own, float stood)
        {
            if (block.Role != ArrayRole.Reserve || block.SecondLine || block.EdgeTask != null || Rests(block) || float.IsNaN(_ownFightBegan) || _tactics < 30)
            {
                return false;
            }
            AdvanceBody? foe = null;
            AdvanceBody? friend = null;
            float nearest = 100f;
            foreach (BrainEnemy enemy in _melee)
            {
                AdvanceBody his = enemy.Body;
                if (his.Riders || his.Men < 4 || JustGaveUpBacking(block, his.Id) || RegimentAdvance.InHand(his, _friends) || BackedUpAlready(block, his))
                {
                    continue;
                }
                float gap = RegimentAdvance.Gap(own, his);
                if (gap >= nearest)
                {
                    continue;
                }
                AdvanceBody? fighting = null;
                float closest = float.MaxValue;
                // Of the friends engaging him, the one nearest this regiment is the front it will
                // back.
                foreach (AdvanceBody ours in _friends)
                {
                    float distance = Distance(ours.Front, regiment.Front);
                    if (distance < closest && _blocks.ContainsKey(ours.Id) && RegimentAdvance.Gap(ours, his) <= 8f)
                    {
                        closest = distance;
                        fighting = ours;
                    }
                }
                if (fighting.HasValue)
                {
                    nearest = gap;
                    foe = his;
                    friend = fighting;
                }
            }
            if (!foe.HasValue || !friend.HasValue)
            {
                return false;
            }
            BackedUpTheMiddle++;
            SetOut(block, in regiment, friend.Value, new ReserveTask(ReserveTaskKind.BackUp, foe.Value.Id, null)
            {
                Why = string.Format("is fighting, and this reserve has stood {0:0} s with nothing else to do: two on one", stood)
            });
            return true;
        }

        /// <summary>
        /// True only for first-line reserves that never were second line and have their own fight
        /// or an edge task.
        /// </summary>
        private static bool StaysInItsFight(Block block)
        {
            return block.Role == ArrayRole.Reserve && !block.SecondLine && !block.WasSecondLine && (block.OwnFight || block.EdgeTask != null);
        }

        /// <summary>
        /// Turns a former second line that has become idle back into the second line. It must have
        /// no task, not be fighting, have no foot handoff target and no enemy within 4.5. Some of
        /// the line must be left and no other second line may exist.
        /// </summary>
        private void GoesBackBehindTheLine(Block block, in BrainRegiment regiment, AdvanceBody body)
        {
            if (!block.WasSecondLine || block.SecondLine || block.Role != ArrayRole.Reserve || block.EdgeTask != null || regiment.Fighting
                || block.FootHandoffTarget >= 0 || !AnyOfTheLineLeft() || HasASecondLine(block) || EnemyNearFootHandoff(body, 4.5f))
            {
                return;
            }
            block.StopsBacking();
            block.SecondLine = true;
            SayReserve(string.Format("group {0} ({1}) of {2} has nobody left to fight where it went in, and goes back behind the line as its second line",
                regiment.Id + 1, regiment.Men, NameOfItsMen(in regiment)));
        }

        /// <summary>
        /// Orders the second line for this tick. It first tries to back up losses or run up behind
        /// a needing line regiment. Otherwise it stands 4 behind the rearmost line regiment over
        /// the widest stretch nobody backs, probes for an opening once in place, and after 30 s
        /// standing tries to go in. The return is false only when no line is left.
        /// </summary>
        private bool OrderSecondLine(Block block, in BrainRegiment regiment)
        {
            if (float.IsNaN(block.OwnWidth) && regiment.Width > 0f)
            {
                block.OwnWidth = regiment.Width;
            }
            if (BackUpTheLosses(block, in regiment, AtItsOwnWidth(block, BodyOf(in regiment))) || GoesUpBehind(block, in regiment))
            {
                return true;
            }
            float left = float.MaxValue;
            float right = float.MinValue;
            foreach (BrainRegiment other in _own)
            {
                if (IsFoot(in other) && other.Ours && _blocks.TryGetValue(other.Id, out Block its) && its.Role == ArrayRole.Line)
                {
                    float across = Dot(Minus(other.Front, _anchor), Right);
                    left = Math.Min(left, across - other.Width / 2f);
                    right = Math.Max(right, across + other.Width / 2f);
                }
            }
            // left exceeds right only when no foot line regiment of ours was found, so the block
            // stops being a second line.
            if (left > right)
            {
                block.SecondLine = false;
                return false;
            }
            var (start, end) = TheStretchNobodyBacks(regiment.Id, left, right);
            float rear = float.MaxValue;
            foreach (BrainRegiment other in _own)
            {
                if (IsFoot(in other) && other.Ours && _blocks.TryGetValue(other.Id, out Block its) && its.Role == ArrayRole.Line)
                {
                    Spot offset = Minus(other.Front, _anchor);
                    float across = Dot(offset, Right);
                    // Only line regiments whose frontage overlaps the chosen stretch set how far
                    // back the place is.
                    if (across + other.Width / 2f > start && across - other.Width / 2f < end)
                    {
                        // Front along _forward minus depth is the back edge, so the minimum is the
                        // rearmost back edge.
                        rear = Math.Min(rear, Dot(offset, _forward) - other.Depth);
                    }
                }
            }
            Spot place = Slot((start + end) / 2f, rear - 4f);
            bool there = Distance(regiment.Front, place) <= 8f;
            if (there && float.IsNaN(block.InPlaceSince))
            {
                SayReserve(string.Format("group {0} ({1}) of {2} stands in its place behind the line, its second line, {3:0} m wide",
                    regiment.Id + 1, regiment.Men, NameOfItsMen(in regiment), end - start));
            }
            // InPlaceSince is stamped on the first tick within 8 of the place and cleared as soon
            // as it is not.
            block.InPlaceSince = !there ? float.NaN : float.IsNaN(block.InPlaceSince) ? _now : block.InPlaceSince;
            if (!float.IsNaN(block.InPlaceSince) && _tactics >= 30 && !_asDrawnUp && !Rests(block))
            {
                AdvanceBody? line = NearestOfTheLine(in regiment);
                if (line.HasValue)
                {
                    ReserveTask opening = AnOpeningBetweenTheFights(block, in regiment, AtWidth(BodyOf(in regiment), block.OwnWidth));
                    if (opening != null)
                    {
                        block.WasSecondLine = true;
                        block.InPlaceSince = float.NaN;
                        SetOut(block, in regiment, line.Value, opening);
                        return true;
                    }
                }
            }
            // Time in place when there; when not there InPlaceSince is NaN, so the block's
            // StoodFor counts instead.
            float stood = Math.Max(float.IsNaN(block.InPlaceSince) ? 0f : _now - block.InPlaceSince, there ? 0f : block.StoodFor);
            if (!block.CompactSupport && !_asDrawnUp && _tactics >= 30 && !float.IsNaN(_ownFightBegan) && stood >= 30f && TheSecondLineIsOver(block, in regiment, stood))
            {
                return true;
            }
            Emit(block, ArmyOrderKind.Move, place, _forward, there, -1, false, !there, false,
                block.CompactSupport ? SupportWidth(block, in regiment, 0f, false) : end - start, false, false);
            return true;
        }

        private bool TheSecondLineIsOver(Block block, in BrainRegiment regiment, float stood)
        {
            // GoesInAtTheNearestFight refuses second-line and ToItsEnd blocks, so these are
            // cleared for the try and restored if it fails; on success SetOut has already set End
            // for the new task.
            bool toItsEnd = block.ToItsEnd;
            int end = block.End;
            block.SecondLine = false;
            block.ToItsEnd = false;
            block.End = 0;
            if (!GoesInAtTheNearestFight(block, in regiment, AtItsOwnWidth(block, BodyOf(in regiment)), stood, true))
            {
                block.SecondLine = true;
                block.ToItsEnd = toItsEnd;
                block.End = end;
                return false;
            }
            block.WasSecondLine = true;
            block.InPlaceSince = float.NaN;
            return true;
        }

        /// <summary>
        /// Returns the widest part of [left, right] that no idle reserve already backs. Each such
        /// reserve cuts out its frontage plus 6 on each side. Example: span -50 to 50 with one
        /// reserve centred at 0, width 20, leaves (-50, -16) and (16, 50); the first is kept on the
        /// tie. Under 10 wide, the whole span is returned.
        /// </summary>
        private (float, float) TheStretchNobodyBacks(int secondLine, float left, float right)
        {
            var open = new List<(float, float)> { (left, right) };
            foreach (BrainRegiment other in _own)
            {
                if (other.Id == secondLine || other.Fighting || !IsFoot(in other) || !_blocks.TryGetValue(other.Id, out Block its)
                    || its.Role != ArrayRole.Reserve || its.SecondLine || its.EdgeTask != null || !its.Backs.HasValue)
                {
                    continue;
                }
                float across = Dot(Minus(other.Front, _anchor), Right);
                float from = across - other.Width / 2f - 6f;
                float to = across + other.Width / 2f + 6f;
                // Walking backwards lets RemoveAt work in place; pieces appended at the end are
                // not revisited for the same reserve.
                for (int i = open.Count - 1; i >= 0; i--)
                {
                    var stretch = open[i];
                    if (to <= stretch.Item1 || from >= stretch.Item2)
                    {
                        continue;
                    }
                    open.RemoveAt(i);
                    if (from > stretch.Item1)
                    {
                        open.Add((stretch.Item1, from));
                    }
                    if (to < stretch.Item2)
                    {
                        open.Add((to, stretch.Item2));
                    }
                }
            }
            (float, float) widest = (left, left);
            foreach (var stretch in open)
            {
                if (stretch.Item2 - stretch.Item1 > widest.Item2 - widest.Item1)
                {
                    widest = stretch;
                }
            }
            return widest.Item2 - widest.Item1 >= 10f ? widest : (left, right);
        }

        /// <summary>
        /// Runs the second line up behind the nearest fighting foot line regiment whose block Needs
        /// help. The regiment already helped is preferred (its distance counts as -1) and stays
        /// eligible for 6 s after it stops needing help, so the choice does not flicker. The help
        /// is announced only when the choice changes.
        /// </summary>
        private bool GoesUpBehind(Block block, in BrainRegiment regiment)
        {
            int helps = -1;
            float nearest = float.MaxValue;
            AdvanceBody front = default(AdvanceBody);
            for (int i = 0; i < _own.Count; i++)
            {
                BrainRegiment other = _own[i];
                if (!IsFoot(in other) || !other.Fighting)
                {
                    continue;
                }
                if (block.CompactSupport && !other.Ours)
                {
                    continue;
                }
                if (!_blocks.TryGetValue(other.Id, out Block its) || its.Role != ArrayRole.Line)
                {
                    continue;
                }
                if (Needs(its, in other) != null)
                {
                    // HelpsSeenAt is refreshed only when the needing regiment is the one already
                    // helped.
                    block.HelpsSeenAt = block.Helps == other.Id ? _now : block.HelpsSeenAt;
                }
                else if (block.Helps != other.Id || _now - block.HelpsSeenAt >= 6f)
                {
                    continue;
                }
                AdvanceBody body = BodyOf(in other);
                float distance = block.Helps == other.Id ? -1f : Distance(regiment.Front, other.Front);
                if (distance >= nearest)
                {
                    continue;
                }
                AdvanceBody behindIt = BodyOf(in regiment);
                // The copy is moved to the place behind the regiment, so backing is judged from
                // where the block would stand.
                behindIt.Front = PlaceBehind(body);
                AdvanceBody? backs = WhatItBacksItUpAgainst(body, behindIt, regiment.Pace);
                if (!backs.HasValue || BackedUpAlready(block, backs.Value) || JustGaveUpBacking(block, backs.Value.Id))
                {
                    continue;
                }
                helps = other.Id;
                nearest = distance;
                front = body;
            }
            if (helps < 0)
            {
                block.Helps = -1;
                return false;
            }
            if (block.Helps != helps)
            {
                block.Helps = helps;
                block.HelpsSeenAt = _now;
                SayReserve(string.Format("group {0} ({1}) of {2}, the second line, runs up behind group {3}, which needs it",
                    regiment.Id + 1, regiment.Men, NameOfItsMen(in regiment), helps + 1));
            }
            Spot place = PlaceBehind(front);
            bool there = Distance(regiment.Front, place) <= 8f;
            Emit(block, ArmyOrderKind.Move, place, _forward, there, -1, false, !there, false,
                block.CompactSupport ? SupportWidth(block, in regiment, front.Width, there) : front.Width, false, false);
            return true;
        }

        /// <summary>
        /// Steps back from the body's centre along _forward by half its extent along _forward plus
        /// 4.
        /// </summary>
        private Spot PlaceBehind(AdvanceBody body)
        {
            return Along(Centre(body), _forward, -(HalfAlong(body, _forward) + 4f));
        }

        /// <summary>
        /// Returns -1 for an id with no block.
        /// </summary>
        public int GoesInAtOf(int id)
        {
            if (!_blocks.TryGetValue(id, out Block block))
            {
                return -1;
            }
            return block.GoesInAt;
        }
    }
}
