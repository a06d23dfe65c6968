/*
 * Decides and describes what the army's blocks do. It checks whether another block's edge task
 * already covers a horse or claims an enemy, picks the fighting front a block should back, and
 * builds the plain-language news lines for reserve tasks and cover moves. OrderCover puts a block
 * into the horse-cover role, may send it at an enemy, and otherwise works out a hold spot behind
 * our rows and clear of our groups before issuing a move through Emit. Emit adds orders to _orders
 * and drops one that repeats the last order given. Positions use a frame built from _anchor,
 * _forward and Right, and Slot and WayIn turn across/ahead numbers into world spots and
 * directions.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// True when some other block's edge task is CoverHorse aimed at this horse. The block
        /// being asked about is skipped, so its own task never counts. If no block's task matches,
        /// the answer comes from CoveredByItsSide.
        /// </summary>
        private bool Covered(int horse, Block block)
        {
            foreach (Block other in _blocks.Values)
            {
                if (ReferenceEquals(other, block))
                {
                    continue;
                }
                ReserveTask task = other.EdgeTask;
                if (task != null && task.Kind == ReserveTaskKind.CoverHorse && task.Target == horse)
                {
                    return true;
                }
            }
            return CoveredByItsSide(horse);
        }

        /// <summary>
        /// The counterpart of Covered: any other block's task of a kind other than CoverHorse that
        /// targets this enemy counts as a claim. Otherwise the answer comes from TakenByItsSide.
        /// </summary>
        private bool Claimed(int enemy, Block block)
        {
            foreach (Block other in _blocks.Values)
            {
                if (ReferenceEquals(other, block))
                {
                    continue;
                }
                ReserveTask task = other.EdgeTask;
                if (task != null && task.Target == enemy && task.Kind != ReserveTaskKind.CoverHorse)
                {
                    return true;
                }
            }
            return TakenByItsSide(enemy);
        }

        /// <summary>
        /// Gives the sign of the spot's offset from the anchor along Right. A spot exactly on the
        /// forward line through the anchor gives 0, which counts as the right side (1).
        /// </summary>
        private int ArmySide(Spot spot)
        {
            return Dot(Minus(spot, _anchor), Right) >= 0f ? 1 : -1;
        }

        /// <summary>
        /// Projects the spot onto the line of the body's front and clamps it to half the width on
        /// either side. For example, with width 20 and a sideways projection of 15, the offset is
        /// clamped to 10, the right-hand end of the front.
        /// </summary>
        private static Spot NearestOfIt(AdvanceBody body, Spot from)
        {
            Spot facing = Unit(body.Facing);
            Spot across = new Spot(facing.Y, -facing.X);
            float offset = Math.Max(-body.Width / 2f, Math.Min(body.Width / 2f, Dot(Minus(from, body.Front), across)));
            return Along(body.Front, across, offset);
        }

        /// <summary>
        /// Looks up every body with the enemy's id and returns the name of the first friend within
        /// 8 m of it. With no such friend, or no such enemy, the text falls back to "our line".
        /// </summary>
        private string WhoFights(int enemy)
        {
            foreach (AdvanceBody body in _bodies)
            {
                if (body.Id != enemy)
                {
                    continue;
                }
                foreach (AdvanceBody friend in _friends)
                {
                    if (RegimentAdvance.Gap(friend, body) <= 8f)
                    {
                        return NameOf(friend);
                    }
                }
            }
            return "our line";
        }

        /// <summary>
        /// A body is named as one of our groups only when both its Id and its Front (within 0.01 m)
        /// match a regiment. Group numbers are shown 1-based, so id 0 reads "group 1".
        /// </summary>
        private string NameOf(AdvanceBody front)
        {
            foreach (BrainRegiment regiment in _own)
            {
                if (regiment.Id == front.Id && Distance(regiment.Front, front.Front) < 0.01f)
                {
                    return string.Format("group {0}", regiment.Id + 1);
                }
            }
            return "a friend's block";
        }

        private string SayItBacks(Block block, in BrainRegiment regiment, AdvanceBody ahead, bool decides)
        {
            // There are three wordings: one when the commander is choosing where to send the
            // block, one for a block that is not a reserve, and a reserve wording that quotes the
            // commander's Tactics against the figure 30.
            string tail = decides
                ? ", and its commander looks where to send it"
                : block.Role != ArrayRole.Reserve
                    ? ", a block of the line, and will back it up, going in when it is needed"
                    : string.Format(", and will back it up, going in when it is needed, its commander's Tactics {0} being below {1}", _tactics, 30);
            return string.Format("group {0} ({1}) of {2} has closed up behind {3}{4}",
                regiment.Id + 1, regiment.Men, NameOfItsMen(in regiment), NameOf(ahead), tail);
        }

        private string SayTheTask(in BrainRegiment regiment, AdvanceBody ahead, ReserveTask task)
        {
            // Enemy ids are read modulo 100 and shown 1-based, so a target of 203 reads as enemy
            // group 4.
            int group = task.Target % 100 + 1;
            string route = string.Empty;
            // Route text is built only when the task has a route. Gap tasks never get it, because
            // they describe their own opening.
            if (task.Route.HasValue && task.Kind != ReserveTaskKind.Gap)
            {
                EdgeRoute edge = task.Route.Value;
                Spot facing = Unit(ahead.Facing);
                Spot across = new Spot(facing.Y, -facing.X);
                string side = ArmySide(edge.Edge) > 0 ? "right" : "left";
                // Tests whether the route's edge point lies sideways from the front body's centre
                // by half that body's width plus 6 m plus half our width, to within 1 m. For
                // example, with a front 40 m wide and ours 20 m wide, the offset must be 20+6+10 =
                // 36 m. A match means the route goes to the edge of that body rather than round
                // the end of the line.
                bool atItsEdge = Math.Abs(Math.Abs(Dot(Minus(edge.Edge, ahead.Front), across)) - (ahead.Width / 2f + 6f + regiment.Width / 2f)) < 1f;
                route = atItsEdge
                    ? string.Format("to the {0} edge of {1}, a run of {2:0} m, ", side, NameOf(ahead), edge.Run)
                    : string.Format("round the {0} end of the line, a run of {1:0} m, ", side, edge.Run);
            }

            string what;
            switch (task.Kind)
            {
                case ReserveTaskKind.BackUp:
                    what = string.Format("goes in behind it at enemy group {0}, which it is fighting: {1} {2}", group, NameOf(ahead), task.Why);
                    break;
                case ReserveTaskKind.CoverHorse:
                    what = string.Format("goes {0}to cover it from enemy group {1}'s horse", route, group);
                    break;
                case ReserveTaskKind.Opening:
                    what = string.Format("goes straight at enemy group {0}, with nothing of ours in the way", group);
                    break;
                case ReserveTaskKind.CutsOff:
                    what = string.Format("goes to meet enemy group {0}, which comes round the end of the line", group);
                    break;
                case ReserveTaskKind.Gap:
                    // A frontal gap attack names only the enemy group. Any other face also names
                    // who is fighting that group. A positive task width is appended as the room
                    // needed to get through.
                    what = (task.Face == InfantryContactFace.Front
                            ? string.Format("goes in through the opening between the fights at enemy group {0}", group)
                            : string.Format("goes in through the opening between the fights beside enemy group {0}, which {1} is fighting, to take it in the flank", group, WhoFights(task.Target)))
                        + (task.Width > 0f ? string.Format(", {0:0} m wide to get through", task.Width) : string.Empty);
                    break;
                case ReserveTaskKind.Archers:
                    what = string.Format("goes {0}for enemy group {1}'s archers", route, group);
                    break;
                case ReserveTaskKind.Riders:
                    what = string.Format("goes {0}for enemy group {1}'s horse, caught in a fight", route, group);
                    break;
                case ReserveTaskKind.MenAtArms:
                    what = string.Format("goes {0}for enemy group {1}'s men-at-arms", route, group);
                    break;
                case ReserveTaskKind.Flank:
                    // Whether this reads "in the rear" or "in the flank" depends on the face that
                    // WhereItGoesIn picks for this route.
                    what = string.Format("goes {0}to take enemy group {1}, which {2} is fighting, {3}",
                        route, group, WhoFights(task.Target), TakesItInTheRear(in regiment, task) ? "in the rear" : "in the flank");
                    break;
                case ReserveTaskKind.HoldsTheFlank:
                    what = "goes " + route + "and holds that flank, nothing there in its reach yet";
                    break;
                default:
                    what = string.Format("goes {0}for enemy group {1}", route, group);
                    break;
            }
            return string.Format("group {0} ({1}) of {2}, behind {3}, {4}, under a commander of Tactics {5}",
                regiment.Id + 1, regiment.Men, NameOfItsMen(in regiment), NameOf(ahead), what, _tactics);
        }

        /// <summary>
        /// Returns false when no enemy body has the target id or when the task has no route.
        /// Otherwise it checks whether WhereItGoesIn's third item is the rear face.
        /// </summary>
        private bool TakesItInTheRear(in BrainRegiment regiment, ReserveTask task)
        {
            foreach (AdvanceBody body in _bodies)
            {
                if (body.Id == task.Target && task.Route.HasValue)
                {
                    return WhereItGoesIn(task, body, BodyOf(in regiment), task.Route.Value).Item3 == InfantryContactFace.Rear;
                }
            }
            return false;
        }

        private static string NameOfItsMen(in BrainRegiment regiment)
        {
            // Any kind other than Levies is described as men-at-arms.
            return regiment.Kind != ArrayKind.Levies ? "men-at-arms" : "levies";
        }

        /// <summary>
        /// Candidates are other foot regiments holding a Front block that are fighting, are within
        /// 8 m of a melee enemy, or count whenever an allied fight is near. Allies within 60 m that
        /// are in melee are also candidates. The choice prefers the front this block already backs,
        /// then the nearest front no other block backs, then the nearest of all. It returns null
        /// when there are no candidates. With ownFrontOnly, only our own groups of at least 4 men
        /// are considered, and allies and the allied-fight rule are skipped.
        /// </summary>
        private AdvanceBody? TheFrontItBacks(Block block, in BrainRegiment regiment, bool ownFrontOnly = false)
        {
            AdvanceBody itself = BodyOf(in regiment);
            bool alliesFighting = !ownFrontOnly && AlliedFightNearby();
            AdvanceBody? same = null;
            AdvanceBody? unbacked = null;
            AdvanceBody? any = null;
            float unbackedApart = float.MaxValue;
            float anyApart = float.MaxValue;

            foreach (BrainRegiment other in _own)
            {
                if (other.Id == regiment.Id || !IsFoot(in other))
                {
                    continue;
                }
                if (!_blocks.TryGetValue(other.Id, out Block otherBlock) || otherBlock.Role != ArrayRole.Front)
                {
                    continue;
                }
                if (ownFrontOnly && !(other.Ours && other.Men >= 4))
                {
                    continue;
                }
                AdvanceBody body = BodyOf(in other);
                if (other.Fighting || alliesFighting || _melee.Any(e => RegimentAdvance.Gap(body, e.Body) <= 8f))
                {
                    Weigh(block, body, Distance(regiment.Front, other.Front), ref same, ref unbacked, ref unbackedApart, ref any, ref anyApart);
                }
            }

            if (!ownFrontOnly)
            {
                foreach (AdvanceBody ally in _allies ?? Array.Empty<AdvanceBody>())
                {
                    float apart = RegimentAdvance.Gap(itself, ally);
                    // The check is written as !(apart > 60f), so an ally at exactly 60 m still
                    // qualifies.
                    if (!(apart > 60f) && _melee.Any(e => RegimentAdvance.Gap(ally, e.Body) <= 8f))
                    {
                        Weigh(block, ally, apart, ref same, ref unbacked, ref unbackedApart, ref any, ref anyApart);
                    }
                }
            }

            return same ?? unbacked ?? any;
        }

        private void Weigh(Block block, AdvanceBody front, float apart, ref AdvanceBody? same, ref AdvanceBody? unbacked, ref float unbackedApart, ref AdvanceBody? any, ref float anyApart)
        {
            // Any candidate within 12 m of the block's Backs spot becomes "same". If several
            // match, the last one weighed wins.
            if (block.Backs.HasValue && Distance(block.Backs.Value, front.Front) <= 12f)
            {
                same = front;
            }
            if (apart < anyApart)
            {
                anyApart = apart;
                any = front;
            }
            // Stops as soon as this candidate is no nearer than the best unbacked one found so
            // far, which spares the scan of the other blocks.
            if (apart >= unbackedApart)
            {
                return;
            }
            // A front counts as already backed when another block's Backs spot lies within 12 m of
            // it. Such a front can still be chosen as "same" or "any", but never as "unbacked".
            foreach (Block other in _blocks.Values)
            {
                if (!ReferenceEquals(other, block) && other.Backs.HasValue && Distance(other.Backs.Value, front.Front) <= 12f)
                {
                    return;
                }
            }
            unbackedApart = apart;
            unbacked = front;
        }

        /// <summary>
        /// True when an ally of at least 4 men is within 8 m of a melee enemy and at least one of
        /// our foot regiments is within 60 m of that ally.
        /// </summary>
        private bool AlliedFightNearby()
        {
            foreach (AdvanceBody ally in _allies ?? Array.Empty<AdvanceBody>())
            {
                if (ally.Men < 4 || !_melee.Any(e => RegimentAdvance.Gap(ally, e.Body) <= 8f))
                {
                    continue;
                }
                foreach (BrainRegiment regiment in _own)
                {
                    if (IsFoot(in regiment) && RegimentAdvance.Gap(BodyOf(in regiment), ally) <= 60f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private Spot? EnemyRoundItsFront(Block block, in BrainRegiment regiment)
        {
            AdvanceBody itself = BodyOf(in regiment);
            Spot ahead = Unit(block.StandFacing);
            Spot across = new Spot(ahead.Y, -ahead.X);
            foreach (AdvanceBody enemy in _bodies)
            {
                // Small bodies (under 4 men), shooters and anything more than 60 m away are
                // ignored.
                if (enemy.Men < 4 || IsShooter(enemy) || RegimentAdvance.Gap(itself, enemy) > 60f)
                {
                    continue;
                }
                Spot offset = Minus(enemy.Front, regiment.Front);
                // "outside" is how far the enemy lies sideways beyond our half-width plus its own
                // half-extent along that axis. An enemy squarely in front gets 0.
                float outside = Math.Max(0f, Math.Abs(Dot(offset, across)) - regiment.Width / 2f - HalfAlong(enemy, across));
                // An enemy squarely in front (outside 0) counts only when its front is behind our
                // front along the stand facing. The further out to the side an enemy is, the
                // further ahead it may be and still count as coming round.
                if (Dot(offset, ahead) < outside * MeetsOffItsEnd)
                {
                    return enemy.Front;
                }
            }
            return null;
        }

        private void NoteReserveGoneIf(Block block)
        {
            if (block.Role == ArrayRole.Reserve)
            {
                NoteReserveGone();
            }
        }

        /// <summary>
        /// Records only the first time a reserve leaves. NaN means no reserve has gone yet, and
        /// later calls leave the recorded time unchanged.
        /// </summary>
        private void NoteReserveGone()
        {
            if (float.IsNaN(ReserveWentAt))
            {
                ReserveWentAt = _now;
            }
        }

        private void Free(Block block)
        {
            block.State = BlockState.Free;
            ResetFootHandoffState(block);
            // Advance gets a fresh AdvancingRegiment here, whereas OrderCover sets it to null.
            block.Advance = new AdvancingRegiment();
            block.StoodAt = null;
            block.StoodFor = 0f;
            block.GoesAnyway = false;
        }

        private void Emit(Block block, ArmyOrderKind kind, Spot place, Spot facing, bool stands = false, int target = -1, bool breaksOff = false, bool? moving = null, bool keepsArrangement = false, float width = 0f, bool reformHold = false, bool archersRun = false)
        {
            // The caller's width is kept for the widening rule below. A missing width is then
            // filled from the first positive source in turn: the edge task's width, the block's
            // own width (not for a second-line block), its reform width between waves (front and
            // reserve blocks only), and finally the line width (front blocks only).
            float askedWidth = width;
            if (width <= 0f && block.EdgeTask != null && block.EdgeTask.Width > 0f)
            {
                width = block.EdgeTask.Width;
            }
            if (width <= 0f && !block.SecondLine && !float.IsNaN(block.OwnWidth))
            {
                width = block.OwnWidth;
            }
            if (width <= 0f && _betweenWaves
                && (block.Role == ArrayRole.Front || block.Role == ArrayRole.Reserve)
                && !float.IsNaN(block.ReformWidth))
            {
                width = block.ReformWidth;
            }
            if (width <= 0f && block.Role == ArrayRole.Front && !float.IsNaN(block.LineWidth))
            {
                width = block.LineWidth;
            }
            // Widening applies only when neither the caller nor the edge task gave a width and the
            // task has no route. The block is then widened to ShallowWidth, capped by LaneRoom
            // when that is known. For example, width 30, shallow 50 and lane room 40 give 40,
            // while a lane room of 20 leaves it at max(30, 20) = 30.
            if (askedWidth <= 0f && !(block.EdgeTask != null && block.EdgeTask.Width > 0f))
            {
                bool noRoute = block.EdgeTask == null || !block.EdgeTask.Route.HasValue;
                if (noRoute && !block.SecondLine && block.ShallowWidth > width)
                {
                    width = float.IsNaN(block.LaneRoom)
                        ? block.ShallowWidth
                        : Math.Max(width, Math.Min(block.ShallowWidth, block.LaneRoom));
                }
            }

            // An explicit "moving" argument wins. Otherwise the block counts as moving while
            // forming, marching or closing, when it is not standing in line, when it is committed,
            // or when it breaks off.
            bool moves = moving ?? ((_phase == ArmyPhase.Forming || _phase == ArmyPhase.Marching || _phase == ArmyPhase.Closing
                || block.State != BlockState.InLine || block.Committed) | breaksOff);
            // Only a move order that neither stands nor is still may run. Archers run only when
            // archersRun is set, and horse run only when covering on foot.
            bool runs = kind == ArmyOrderKind.Move && !stands && moves
                && (block.Role != ArrayRole.Archers || archersRun)
                && (block.Role != ArrayRole.Horse || block.CoversOnFoot);
            // The repeat tolerance on place is 8 m for a block in line that follows the fight and
            // for retired archers. For everything else it is 1 m.
            float near = (_followsTheFight && block.State == BlockState.InLine) || (block.Retired && block.Role == ArrayRole.Archers) ? 8f : 1f;

            // A charge counts as a repeat when its target is unchanged. Other orders must match
            // place within the tolerance, facing within SameFacingCosine, every flag, the target,
            // and width within 1 m. A repeat returns here, leaving the given state and any reform
            // untouched.
            if (block.HasGiven && block.GivenKind == kind
                && (kind == ArmyOrderKind.Charge
                    ? block.GivenTarget == target
                    : Distance(place, block.GivenPlace) < near
                      && Dot(facing, block.GivenFacing) >= SameFacingCosine
                      && block.GivenStands == stands
                      && block.GivenRuns == runs
                      && block.GivenKeepsArrangement == keepsArrangement
                      && block.GivenTarget == target
                      && Math.Abs(block.GivenWidth - width) < 1f))
            {
                return;
            }

            // Giving a new order ends a reform that keeps its facing, unless the caller asks to
            // hold the reform.
            if (!reformHold && block.Advance != null && block.Advance.KeepsReformFacing && block.Advance.Reforming)
            {
                block.Advance.EndReform();
            }

            block.HasGiven = true;
            block.GivenKind = kind;
            block.GivenPlace = place;
            block.GivenFacing = facing;
            block.GivenStands = stands;
            block.GivenTarget = target;
            block.GivenRuns = runs;
            block.GivenKeepsArrangement = keepsArrangement;
            block.GivenWidth = width;
            // Every new order clears FrontRunIssuedAt to negative infinity.
            block.FrontRunIssuedAt = float.NegativeInfinity;
            _orders.Add(new ArmyOrder(block.Id, kind, place, facing, stands, target, breaksOff, runs, keepsArrangement, width,
                kind == ArmyOrderKind.Charge && block.Role == ArrayRole.Front));
        }

        private Spot PlaceOf(Block block)
        {
            return Slot(block.Across, block.Ahead);
        }

        private Spot FacingOf(Block block)
        {
            return WayIn(block.FacingAcross, block.FacingAhead);
        }

        /// <summary>
        /// Builds the direction in the same frame as Slot and then normalises it, so only the ratio
        /// of across to ahead matters.
        /// </summary>
        private Spot WayIn(float across, float ahead)
        {
            Spot right = Right;
            return Unit(new Spot(right.X * across + _forward.X * ahead, right.Y * across + _forward.Y * ahead));
        }

        /// <summary>
        /// Maps across/ahead offsets into the world frame: anchor + Right × across + forward ×
        /// ahead. With the anchor at (0,0) and forward (0,1), Right is (1,0), so Slot(5, 10) is (5,
        /// 10).
        /// </summary>
        private Spot Slot(float across, float ahead)
        {
            Spot right = Right;
            return new Spot(_anchor.X + right.X * across + _forward.X * ahead, _anchor.Y + right.Y * across + _forward.Y * ahead);
        }

        private Spot Right
        {
            get { return new Spot(_forward.Y, -_forward.X); }
        }

        /// <summary>
        /// Nothing covers when there is nobody to cover. Guard regiments cover whenever any
        /// champions exist, and other regiments cover only when they are champions themselves.
        /// </summary>
        private bool Covers(in BrainRegiment regiment)
        {
            if (!_anyoneToCover)
            {
                return false;
            }
            return regiment.Guard ? _anyChampions : regiment.Champions;
        }

        private void OrderCover(Block block, in BrainRegiment regiment)
        {
            // Turning a block into cover drops its advance, assault, edge task and backing, so no
            // earlier line role carries over.
            block.Role = ArrayRole.Horse;
            block.Committed = false;
            block.Advance = null;
            block.Assault = null;
            block.EdgeTask = null;
            block.StopsBacking();
            block.CoversOnFoot = IsFoot(in regiment);
            // MostMen keeps the peak strength, so Spent compares the current men against the most
            // the group has had.
            block.MostMen = Math.Max(block.MostMen, regiment.Men);
            bool spent = ChampionsCover.Spent(regiment.Men, block.MostMen);
            // SaidSpent makes sure the "keeps behind the line" news is written once per block.
            if (spent && !block.SaidSpent)
            {
                block.SaidSpent = true;
                _coverNews.Add(string.Format("group {0} ({1}) has lost more than {2:P0} of its men and keeps behind the line",
                    regiment.Id + 1, regiment.Men, 0.65f));
            }
            if (!_asDrawnUp)
            {
                LayTheCover(block, in regiment);
            }
            Spot place = PlaceOf(block);
            // When GoesInWithTheLords takes the block, it returns before any charge or hold is
            // worked out.
            if (GoesInWithTheLords(block, in regiment, spent))
            {
                return;
            }

            float fromPlace = Distance(regiment.Front, place);
            // Beyond 150 m from its place, a charging block breaks off and no new charge is
            // started.
            bool tooFar = fromPlace > 150f;
            if (block.State == BlockState.Charging)
            {
                string why = tooFar
                    ? string.Format("it is {0:0} m from its place, past the {1:0} m it goes from it", fromPlace, 150f)
                    : null;
                // A charge that is not spent, not too far away and whose target is still near
                // carries on when WhyItBreaksOff gives no reason, and no new order is sent. A
                // spent block, or one whose target is out of reach, comes back without any news.
                if (!spent && !tooFar && StillNear(block.Target, in regiment))
                {
                    why = WhyItBreaksOff(block, in regiment, place);
                    if (why == null)
                    {
                        return;
                    }
                }
                if (why != null)
                {
                    block.CoverLeftOn = block.Target;
                    block.CoverLeftAt = _now;
                    _coverNews.Add(string.Format("group {0} ({1}) breaks off from enemy group {2} and rides back to its place: {3}",
                        regiment.Id + 1, regiment.Men, block.Target % 100 + 1, why));
                }
                // Clearing HasGiven makes the next Emit go out even when it matches the last
                // order.
                block.HasGiven = false;
            }

            block.State = BlockState.InLine;
            // A new charge needs the block within 150 m of its place. A spent block must also be
            // within 30 m.
            if (!tooFar && (!spent || fromPlace <= 30f))
            {
                int enemy = WhoItMeets(block, in regiment, spent, out string how);
                if (enemy >= 0)
                {
                    block.State = BlockState.Charging;
                    block.Target = enemy;
                    block.ChargedAt = _now;
                    _coverNews.Add(string.Format("group {0} ({1}) goes for enemy group {2}, {3}",
                        regiment.Id + 1, regiment.Men, enemy % 100 + 1, how));
                    Emit(block, ArmyOrderKind.Charge, default(Spot), _forward, false, enemy);
                    return;
                }
            }

            // Before the fight begins, a block that does not go to the flank is pulled back behind
            // the rows. Every hold is then moved to clear ground, with news if it lands among our
            // groups.
            Spot hold = _fightBegun || GoesToTheFlank(in regiment) ? place : KeepOffTheRows(block, in regiment, place);
            hold = ClearOfOurs(regiment.Id, regiment.Width, regiment.Depth, hold, block,
                string.Format("group {0} ({1})", regiment.Id + 1, regiment.Men));
            // The pace is worked out from the previous hold and when it was seen, so it has to
            // come before those fields are overwritten.
            block.CoverPace = PaceOfAPlace(block.CoverPace, block.CoverHoldWas, block.CoverHoldSeenAt, hold);
            block.CoverHold = hold;
            block.CoverHoldWas = hold;
            block.CoverHoldSeenAt = _now;
            Spot sent = ClearOfOurs(regiment.Id, regiment.Width, regiment.Depth, SentOnBehind(block, in regiment, hold));
            // When the new spot lies at least 1 m behind the last move along forward, HasGiven is
            // cleared so the pull-back is sent even inside the repeat tolerance.
            if (!_asDrawnUp && block.HasGiven && block.GivenKind == ArmyOrderKind.Move
                && Dot(Minus(sent, block.GivenPlace), _forward) <= -1f)
            {
                block.HasGiven = false;
            }
            Emit(block, ArmyOrderKind.Move, sent, FacingOf(block), false, -1);
        }

        /// <summary>
        /// Collects the readable bodies of our own levies, men-at-arms and archers that still have
        /// men, leaving out this group and any covering, guard or champion group. It then lets
        /// ClearGround find nearby open ground. _keptClearIds runs in parallel with _keptClearOf,
        /// so the returned index "among" maps back to a group id, and -1 means no group was in the
        /// way.
        /// </summary>
        private Spot ClearOfOurs(int self, float width, float depth, Spot place, Block said = null, string who = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            _keptClearOf.Clear();
            _keptClearIds.Clear();
            foreach (BrainRegiment other in _own)
            {
                if (other.Id == self || !other.Ours || other.Men <= 0 || Covers(in other) || other.Guard || other.Champions)
                {
                    continue;
                }
                if (other.Kind != ArrayKind.Levies && other.Kind != ArrayKind.MenAtArms && other.Kind != ArrayKind.Archers)
                {
                    continue;
                }
                AdvanceBody body = BodyOf(in other);
                if (Readable(body))
                {
                    _keptClearOf.Add(body);
                    _keptClearIds.Add(other.Id);
                }
            }
            Spot clear = ClearGround.Of(place, _forward, width, depth, _keptClearOf, _groundClear, out int among);
            watch.Stop();
            // The time and count add up across every call and are not reset here.
            KeptClearTicks += watch.ElapsedTicks;
            KeptClearChecks++;

            int amongId = among >= 0 ? _keptClearIds[among] : -1;
            // News is written only for a caller that passes its block, and only when the group it
            // was sent among changes. A move under 0.5 m is reported as staying put.
            if (said != null && amongId != said.KeptClearOf)
            {
                said.KeptClearOf = amongId;
                if (amongId >= 0)
                {
                    float moved = Distance(place, clear);
                    double spentMs = KeptClearTicks * 1000d / Stopwatch.Frequency;
                    _coverNews.Add(string.Format("{0} was sent among our group {1}: ", who, amongId + 1)
                        + (moved < 0.5f
                            ? string.Format("no clear ground within {0:0} m, it stays", 60f)
                            : string.Format("it goes {0:0} m to clear ground", moved))
                        + string.Format(" (keeping clear has taken {0:0.00} ms in {1} checks this battle)", spentMs, KeptClearChecks));
                }
            }
            return clear;
        }

        public long KeptClearTicks { get; private set; }

        public int KeptClearChecks { get; private set; }

        /// <summary>
        /// Falls back to _speed when there is no earlier pace or sighting, when time has run
        /// backwards, or when more than 2 s have passed. When no time has passed, the previous pace
        /// is kept.
        /// </summary>
        private float PaceOfAPlace(float pace, Spot was, float seenAt, Spot now)
        {
            float since = _now - seenAt;
            if (float.IsNaN(pace) || float.IsNaN(seenAt) || since < 0f || since > 2f)
            {
                return _speed;
            }
            if (!(since > 0f))
            {
                return pace;
            }
            return CavalryWingPlan.PaceOfItsPlace(pace, was, now, _forward, since);
        }

        private bool StillNear(int id, in BrainRegiment regiment)
        {
            if (EnemyGone(id))
            {
                return false;
            }
            AdvanceBody itself = BodyOf(in regiment);
            // The reach is doubled: 50 m for foot and 120 m for horse. An enemy that is gone, or
            // has no body in _bodies, is not near.
            float reach = 2f * (IsFoot(in regiment) ? 25f : 60f);
            foreach (AdvanceBody enemy in _bodies)
            {
                if (enemy.Id == id)
                {
                    return RegimentAdvance.Gap(itself, enemy) <= reach;
                }
            }
            return false;
        }

        private void LayTheCover(Block block, in BrainRegiment regiment)
        {
            bool onTheFlank = GoesToTheFlank(in regiment);
            float across = AcrossInItsRow(in regiment, onTheFlank);
            // Flank horse stand level with the anchor, out beside the line by half the frontage
            // plus 25 m plus half the flank row's width, on the _coverSide side. For example, a
            // frontage of 200 and a flank row of 40 give 100 + 25 + 20 = 145 m. All others stand
            // behind the rows.
            block.Across = onTheFlank
                ? across + _coverSide * (Frontage() / 2f + 25f + WidthOfTheRow(true) / 2f)
                : across;
            block.Ahead = onTheFlank ? 0f : BehindTheRows();
            block.FacingAcross = 0f;
            block.FacingAhead = 1f;
            block.StandFacing = _forward;
        }

        private float BehindTheRows()
        {
            float front = FrontOfTheLine();
            float back = float.MaxValue;
            foreach (BrainRegiment other in _own)
            {
                if (IsARowToStandBehind(in other, front, out float rowBack))
                {
                    back = Math.Min(back, rowBack);
                }
            }
            // Uses the rearmost back edge of the rows, minus the set gap. With no row to stand
            // behind, it returns -50 m.
            return back != float.MaxValue ? back - LordsBehindTheRowsMetres : -50f;
        }

        private float FrontOfTheLine()
        {
            // float.MinValue stays as the answer when no foot front block of ours exists, and
            // IsARowToStandBehind checks for that.
            float front = float.MinValue;
            foreach (BrainRegiment regiment in _own)
            {
                if (IsFoot(in regiment) && regiment.Ours && _blocks.TryGetValue(regiment.Id, out Block block) && block.Role == ArrayRole.Front)
                {
                    front = Math.Max(front, Dot(Minus(regiment.Front, _anchor), _forward));
                }
            }
            return front;
        }

        private bool IsARowToStandBehind(in BrainRegiment other, float front, out float back)
        {
            back = 0f;
            AdvanceBody body = BodyOf(in other);
            // The back edge is the centre's distance ahead of the anchor minus the body's
            // half-extent along forward.
            float rowBack = Dot(Minus(Centre(body), _anchor), _forward) - HalfAlong(body, _forward);
            if (other.Kind == ArrayKind.Horse || !other.Ours || Covers(in other) || !_blocks.TryGetValue(other.Id, out Block block))
            {
                return false;
            }
            // While a move is outstanding, the rearmost of three positions is used: where the row
            // is now, the row turned to its new facing, and the row at its destination. This keeps
            // the cover behind wherever the row ends up.
            if (!_asDrawnUp && block.HasGiven && block.GivenKind == ArmyOrderKind.Move)
            {
                AdvanceBody turned = body;
                turned.Facing = block.GivenFacing;
                AdvanceBody sent = turned;
                sent.Front = block.GivenPlace;
                if (Readable(sent))
                {
                    rowBack = Math.Min(rowBack, Math.Min(
                        Dot(Minus(Centre(turned), _anchor), _forward) - HalfAlong(turned, _forward),
                        Dot(Minus(Centre(sent), _anchor), _forward) - HalfAlong(sent, _forward)));
                }
            }
            // Archers that have not retired count only once a front line exists and their back is
            // not ahead of it.
            if (block.Role == ArrayRole.Archers && !block.Retired && (front == float.MinValue || rowBack > front))
            {
                return false;
            }
            // Rows whose front is more than 150 m behind the anchor are ignored.
            if (Dot(Minus(other.Front, _anchor), _forward) < -150f)
            {
                return false;
            }
            back = rowBack;
            return true;
        }

        private bool InFrontOf(in BrainRegiment row, in BrainRegiment covering, Spot place)
        {
            AdvanceBody body = BodyOf(in row);
            Spot rowAt = Minus(Centre(body), _anchor);
            Spot at = Minus(place, _anchor);
            // True when the row overlaps the covering group sideways, within the row's half-extent
            // plus half the covering group's width, and the row's centre is ahead of the place
            // less half the covering group's depth.
            return Math.Abs(Dot(rowAt, Right) - Dot(at, Right)) < HalfAlong(body, Right) + covering.Width / 2f
                && Dot(rowAt, _forward) > Dot(at, _forward) - covering.Depth / 2f;
        }

        private float GapBehind(Block block, in BrainRegiment row)
        {
            if (!_asDrawnUp || !_blocks.TryGetValue(row.Id, out Block rowBlock))
            {
                return LordsBehindTheRowsMetres;
            }
            // When the army is drawn up, the gap is the room actually left between the row's back
            // (its Ahead less its depth) and this block's Ahead, clamped between 0.5 m and the set
            // gap. For example, a row at Ahead 10 with depth 6 and a block at Ahead 2 gives 2 m,
            // before clamping.
            return Math.Max(0.5f, Math.Min(LordsBehindTheRowsMetres, rowBlock.Ahead - row.Depth - block.Ahead));
        }

        private Spot KeepOffTheRows(Block block, in BrainRegiment regiment, Spot place)
        {
            float ahead = Dot(Minus(place, _anchor), _forward);
            float limit = ahead;
            float front = FrontOfTheLine();
            foreach (BrainRegiment other in _own)
            {
                if (other.Id != regiment.Id && IsARowToStandBehind(in other, front, out float rowBack) && InFrontOf(in other, in regiment, place))
                {
                    limit = Math.Min(limit, rowBack - GapBehind(block, in other));
                }
            }
            // Only ever pulls the place back along forward, to the rearmost limit set by any
            // overlapping row. It never pushes the place forward.
            return limit < ahead ? Along(place, _forward, limit - ahead) : place;
        }

        private Spot SentOnBehind(Block block, in BrainRegiment regiment, Spot hold)
        {
            // With no positive speed, which includes NaN, the hold is returned unchanged.
            if (!(_speed > 0f))
            {
                return hold;
            }
            float ahead = Dot(Minus(hold, _anchor), _forward);
            // The spot is moved at most 12 m ahead of the hold and never behind it, because the
            // final step is clamped at 0.
            float onward = 12f;
            float front = FrontOfTheLine();
            bool behindTheWholeLine = !_asDrawnUp && !GoesToTheFlank(in regiment);
            foreach (BrainRegiment other in _own)
            {
                if (other.Id == regiment.Id || !IsARowToStandBehind(in other, front, out float rowBack))
                {
                    continue;
                }
                // When not drawn up and not going to the flank, every row limits the move by
                // SentBehindTheRowsMetres. Otherwise only rows in front of the hold limit it, by
                // half their gap.
                if (behindTheWholeLine)
                {
                    onward = Math.Min(onward, rowBack - SentBehindTheRowsMetres - ahead);
                }
                else if (InFrontOf(in other, in regiment, hold))
                {
                    onward = Math.Min(onward, rowBack - GapBehind(block, in other) / 2f - ahead);
                }
            }
            return Along(hold, _forward, Math.Max(0f, onward));
        }

        private float BackOfItsLords(bool whereTheyGo = false)
        {
            float back = float.MaxValue;
            foreach (BrainRegiment regiment in _own)
            {
                if (!regiment.Ours || !Covers(in regiment) || regiment.Men <= 0 || GoesToTheFlank(in regiment))
                {
                    continue;
                }
                // With whereTheyGo set, the lords' destination fronts are used instead of their
                // current ones. float.MaxValue means no non-flank covering group of ours has men.
                Spot front = whereTheyGo && _blocks.TryGetValue(regiment.Id, out Block block)
                    ? WhereItGoes(in regiment, block).Front
                    : regiment.Front;
                back = Math.Min(back, Dot(Minus(front, _anchor), _forward) - regiment.Depth);
            }
            return back;
        }

        private Spot KeepOffItsLords(Spot place)
        {
            float back = BackOfItsLords();
            if (back == float.MaxValue)
            {
                return place;
            }
            float ahead = Dot(Minus(place, _anchor), _forward);
            // Keeps the place at least 2.5 m behind the lords' rearmost edge.
            float limit = back - 2.5f;
            return limit < ahead ? Along(place, _forward, limit - ahead) : place;
        }

        private Spot SentBehindItsLords(Spot hold)
        {
            if (!(_speed > 0f))
            {
                return hold;
            }
            float ahead = Dot(Minus(hold, _anchor), _forward);
            float onward = 12f;
            float lordsBack = BackOfItsLords(true);
            if (lordsBack != float.MaxValue)
            {
                // The spot stops 1.25 m short of the lords' rear at their destination, and
                // SentBehindTheRowsMetres short of every row.
                onward = Math.Min(onward, lordsBack - 1.25f - ahead);
            }
            float front = FrontOfTheLine();
            foreach (BrainRegiment other in _own)
            {
                if (IsARowToStandBehind(in other, front, out float rowBack))
                {
                    onward = Math.Min(onward, rowBack - SentBehindTheRowsMetres - ahead);
                }
            }
            return Along(hold, _forward, Math.Max(0f, onward));
        }

        private float BehindItsLords()
        {
            float deepest = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                if (regiment.Ours && Covers(in regiment) && regiment.Men > 0)
                {
                    deepest = Math.Max(deepest, regiment.Depth);
                }
            }
            // Gives the depth of the deepest covering group of ours plus 2.5 m, or 0 when there is
            // none.
            return deepest > 0f ? deepest + 2.5f : 0f;
        }

        private bool GoesToTheFlank(in BrainRegiment regiment)
        {
            // Only horse go to the flank, and only when a cover side is set and they are not spent
            // against their peak strength. A horse regiment with no block yet counts as going.
            return _coverSide != 0
                && regiment.Kind == ArrayKind.Horse
                && (!_blocks.TryGetValue(regiment.Id, out Block block)
                    || !ChampionsCover.Spent(regiment.Men, Math.Max(block.MostMen, regiment.Men)));
        }

        private bool InTheRow(in BrainRegiment regiment, bool onTheFlank)
        {
            return regiment.Ours && Covers(in regiment) && onTheFlank == GoesToTheFlank(in regiment);
        }

        private float WidthOfTheRow(bool onTheFlank)
        {
            float width = 0f;
            int count = 0;
            foreach (BrainRegiment regiment in _own)
            {
                if (InTheRow(in regiment, onTheFlank))
                {
                    width += regiment.Width;
                    count++;
                }
            }
            // Sums the row's widths plus 5 m between each neighbour. For example, three groups 20
            // m wide give 60 + 10 = 70 m.
            return width + Math.Max(0, count - 1) * 5f;
        }
    }
}
