/*
 * Drives one army's side of the battle: it lays the army out, then turns each pass's ArmySituation
 * into orders, and answers queries about its blocks. There are three ways to take the field:
 * assign roles from a tactics-chosen plan, assign them from a given stand plan, or keep the
 * regiments where they stand and read roles from that. Each of them calls Read, then lays out,
 * then ReadTheGaps, then sets the Forming phase and `_laidOut`. Tick lays out on first use, calls
 * Read for a fresh snapshot, then moves the line and gives each known regiment's block its orders.
 * `_blocks`, keyed by regiment id, holds per-regiment state across passes, while `_own` and the
 * enemy lists are rebuilt by every Read.
 */
using JalleDex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Returns the pace a regiment should march at to keep the formation. It is null whenever
        /// the army is not marching or closing, the line speed is not a finite positive number, or
        /// the block is out of the line, committed, retired or already timed to go in.
        /// </summary>
        public float? FormationPaceOf(int id)
        {
            if (
                (_phase != ArmyPhase.Marching && _phase != ArmyPhase.Closing)
                || float.IsNaN(_speed)
                || float.IsInfinity(_speed)
                || _speed <= 0f
                || !_blocks.TryGetValue(id, out Block block)
                || block.State != BlockState.InLine
                || block.Committed
                || block.Retired
                || block.GoesInAt >= 0
            )
            {
                return null;
            }

            // Linear scan for the regiment with this id; if the snapshot lacks it, the method
            // falls through to null.
            foreach (BrainRegiment regiment in _own)
            {
                if (regiment.Id != id)
                    continue;

                if (!regiment.Ours || regiment.Held || regiment.Fighting)
                    return null;

                // Covering regiments get their pace from the hold point. The goal is the place of
                // a standing move order if there is one; otherwise the goal is the hold itself.
                if (Covers(in regiment))
                {
                    if (!block.CoverHold.HasValue)
                        return null;

                    Spot hold = block.CoverHold.Value;
                    return CavalryWingPlan.PaceKeepingTheBack(
                        block.CoverPace,
                        regiment.Front,
                        hold,
                        block.HasGiven && block.GivenKind == ArmyOrderKind.Move
                            ? block.GivenPlace
                            : hold,
                        _forward
                    );
                }

                if (!IsFoot(in regiment))
                    return null;

                // Measures how far the block's slot lies ahead of the regiment's front, less the
                // line's advance. For example, a slot 5 m ahead with `_lineAdvanceMetres` at 2
                // leaves 3, which is over 2, so a regiment lagging that far gets no formation
                // pace.
                if (Dot(Minus(PlaceOf(block), regiment.Front), _forward) - _lineAdvanceMetres > 2f)
                    return null;

                // Foot close enough to its slot simply marches at the line's speed.
                return _speed;
            }

            return null;
        }

        public float LineGap => _lineGap;

        public bool HaltedToShoot => _phase == ArmyPhase.Exchanging;

        /// <summary>
        /// Set outside these members; read-only to callers.
        /// </summary>
        public float MostBehind { get; private set; }

        public bool AsDrawnUp => _asDrawnUp;

        public IReadOnlyList<int> StoodTurnedAway => _stoodTurnedAway;

        public float FirstContact => _firstContact;

        public int Reforms { get; private set; }

        public bool BetweenWaves => _betweenWaves;

        /// <summary>
        /// True while any enemy is still due to arrive.
        /// </summary>
        public bool MoreToCome => _enemyToCome > 0;

        public int WavesEnded { get; private set; }

        public int FellBack { get; private set; }

        public int SlowedForItsOwn { get; private set; }

        public int OrdersGiven { get; private set; }

        /// <summary>
        /// An id with no block is reported as Reserve, not as an error.
        /// </summary>
        public ArrayRole RoleOf(int id)
        {
            if (!_blocks.TryGetValue(id, out Block block))
                return ArrayRole.Reserve;
            return block.Role;
        }

        /// <summary>
        /// False for unknown ids as well as for blocks in any state other than Free.
        /// </summary>
        public bool IsFree(int id)
        {
            return _blocks.TryGetValue(id, out Block block) && block.State == BlockState.Free;
        }

        public bool OnlyHisArchersLeft => OnlyHisArchersAreLeft();

        /// <summary>
        /// Only a free block with an advance plan can be reforming; every other case answers false.
        /// </summary>
        public bool IsReforming(int id)
        {
            if (_blocks.TryGetValue(id, out Block block) && block.State == BlockState.Free)
                return block.Advance?.Reforming ?? false;
            return false;
        }

        /// <summary>
        /// Below 30 tactics the army attacks in a single line; from 30 up it keeps a reserve
        /// behind.
        /// </summary>
        public static DefensivePlan AttackPlan(int tactics)
        {
            if (tactics < 30)
                return DefensivePlan.OneLine;
            return DefensivePlan.LineAndReserve;
        }

        /// <summary>
        /// Higher tactics hold the shooting exchange longer. Tactics 45, for example, fails the 50
        /// test and passes the 40 test, giving 40 s.
        /// </summary>
        public static float ExchangeSeconds(int tactics)
        {
            if (tactics >= 50)
                return 45f;
            if (tactics >= 40)
                return 40f;
            if (tactics >= 30)
                return 30f;
            return 20f;
        }

        /// <summary>
        /// Tactics 50 and up wait 60 s for the reserve, and below 40 they wait 40 s.
        /// </summary>
        public static float ReserveWaitSeconds(int tactics)
        {
            if (tactics >= 50)
                return 60f;
            if (tactics >= 40)
                return UsualReachMetres;
            return 40f;
        }

        /// <summary>
        /// Better commanders read the fight in shorter steps: 2 s from 50 tactics, 4 s from 40,
        /// otherwise 6 s.
        /// </summary>
        public static float ReadsTheFightSeconds(int tactics)
        {
            if (tactics >= 50)
                return 2f;
            if (tactics >= 40)
                return 4f;
            return 6f;
        }

        /// <summary>
        /// Hold time grows in four steps, from 15 s below 30 tactics up to 60 s at 50 and above.
        /// </summary>
        public static float HoldSeconds(int tactics)
        {
            if (tactics >= 50)
                return 60f;
            if (tactics >= 40)
                return 45f;
            if (tactics >= 30)
                return 30f;
            return 15f;
        }

        /// <summary>
        /// From 40 tactics the army lets the enemy come on rather than going forward to meet him.
        /// </summary>
        public static bool LetsThemCome(int tactics)
        {
            return tactics >= 40;
        }

        /// <summary>
        /// Read must run first so the frame and regiment list come from the current snapshot.
        /// Anchored side 0 is passed to both Assign and LayOut. `_laidOut` is set only after
        /// layout; until then, Read's KnowTheRegiments creates no blocks for newcomers, so the
        /// first Tick calls this method.
        /// </summary>
        public void TakeTheField(float now, in ArmySituation seen)
        {
            Read(now, in seen);
            (Spot centre, Spot forward) = FrameFromHere();
            List<ArrayRegiment> regiments = Regiments();
            IReadOnlyDictionary<int, ArrayRole> roles = DefensiveArray.Assign(
                AttackPlan(_tactics),
                regiments,
                centre,
                forward,
                0
            );
            LayOut(regiments, roles, centre, forward, 0, false);
            ReadTheGaps();
            ScreenIfThereIsTime();
            // Forming lasts 45 s here, against StandFormingSeconds for a stand.
            Go(ArmyPhase.Forming, 45f);
            _laidOut = true;
            RememberTheOpening();
        }

        public void TakeTheStand(
            float now,
            in ArmySituation seen,
            Spot centre,
            Spot forward,
            DefensivePlan plan,
            int anchoredSide,
            float archersForward = 0f
        )
        {
            _standsTight = true;
            // A NaN or infinite archer offset becomes 0, and any other value is clamped to 0–20,
            // so 35 becomes 20 and -5 becomes 0.
            _archersForward = float.IsNaN(archersForward) || float.IsInfinity(archersForward)
                ? 0f
                : Math.Max(0f, Math.Min(20f, archersForward));
            // Cleared before Read and layout so that nothing from an earlier array survives.
            _archersBehind.Clear();
            Read(now, in seen);
            List<ArrayRegiment> regiments = Regiments();
            IReadOnlyDictionary<int, ArrayRole> roles = DefensiveArray.Assign(
                plan,
                regiments,
                centre,
                forward,
                anchoredSide
            );
            LayOut(regiments, roles, centre, forward, anchoredSide, false);
            ReadTheGaps();
            ScreenIfThereIsTime();
            Stand = new TheStand(now);
            Go(ArmyPhase.Forming, StandFormingSeconds);
            _laidOut = true;
            RememberTheOpening();
            // `_runsToItsGround` is only ever OR-ed here, so it becomes true once any foot
            // regiment of ours stands more than 10 m from its laid place, and it stays true if it
            // was already set.
            foreach (BrainRegiment regiment in _own)
            {
                _runsToItsGround =
                    _runsToItsGround
                    || (
                        _blocks.TryGetValue(regiment.Id, out Block block)
                        && regiment.Ours
                        && IsFoot(in regiment)
                        && Distance(regiment.Front, PlaceOf(block)) > 10f
                    );
            }
        }

        /// <summary>
        /// Same as TakeTheFieldWhereItStands, except that it also sets `_asDrawnUp`, which later
        /// stops relayouts, general placement and kept-shape archer rears.
        /// </summary>
        public void TakeTheFieldAsDrawnUp(float now, in ArmySituation seen, bool stands)
        {
            _asDrawnUp = true;
            TakesItFromWhereItStands(now, in seen, stands);
        }

        public void TakeTheFieldWhereItStands(float now, in ArmySituation seen, bool stands)
        {
            TakesItFromWhereItStands(now, in seen, stands);
        }

        /// <summary>
        /// Builds the array from the regiments' current ground rather than from a plan. The anchor
        /// is set in three steps: the middle of the foot is placed first so the way to the enemy
        /// can be judged, then forward is taken from how the army is drawn up, and then the anchor
        /// moves to the drawn-up front, which the new forward can inform.
        /// </summary>
        private void TakesItFromWhereItStands(float now, in ArmySituation seen, bool stands)
        {
            _whereItStood = true;
            Read(now, in seen);
            _settled = true;
            _anchoredSide = 0;
            _anchor = MiddleOfFoot();
            Spot? towardTheEnemy = WayToTheEnemy();
            _forward = WayItWasDrawnUp(towardTheEnemy);
            _anchor = FrontAsDrawnUp();
            _stoodTurnedAway.Clear();

            foreach (BrainRegiment regiment in _own)
            {
                // Each regiment gets a fresh block, replacing any earlier one with that id, and
                // its starting strength is recorded for later loss checks.
                var block = new Block(regiment.Id) { StartMen = regiment.Men };
                _blocks[regiment.Id] = block;
                bool turnedAway = TurnedAway(in regiment, towardTheEnemy);
                if (turnedAway)
                    _stoodTurnedAway.Add(regiment.Id);
                // A regiment's set place is used when it has one, otherwise its front; only
                // regiments found facing away get the army's forward as their facing.
                SetItsPlace(
                    block,
                    in regiment,
                    regiment.Set ?? regiment.Front,
                    turnedAway ? _forward : (Spot?)null
                );
            }

            float frontMen = 0f;
            float frontAcross = 0f;
            // Roles are read only after every block has its place, and the front blocks' across
            // positions are summed weighted by men.
            foreach (BrainRegiment regiment in _own)
            {
                Block block = _blocks[regiment.Id];
                block.Role = RoleAsDrawnUp(block, in regiment);
                if (block.Role == ArrayRole.Front)
                {
                    frontMen += regiment.Men;
                    frontAcross += block.Across * regiment.Men;
                }
            }

            // The men-weighted centre of the front becomes across zero. For fronts at -10 across
            // with 100 men and +20 with 200, (-1000 + 4000) / 300 = 10, so the anchor moves 10 m
            // across and the blocks shift to -20 and +10. With no front men the centre stays 0 and
            // the division is skipped.
            float middle = frontMen > 0f ? frontAcross / frontMen : 0f;
            _anchor = Slot(middle, 0f);
            // Every block, front or not, is shifted by the same amount so that positions stay
            // relative to the new anchor.
            foreach (Block block in _blocks.Values)
            {
                block.Across -= middle;
            }

            foreach (BrainRegiment regiment in _own)
            {
                if (_blocks[regiment.Id].Role == ArrayRole.Archers)
                {
                    // Archers get their rear laid first; FallsBackAsDrawnUp may then overwrite it
                    // from a kept shape, so the two calls must stay in this order.
                    LayItsRear(_blocks[regiment.Id], in regiment);
                    FallsBackAsDrawnUp(_blocks[regiment.Id], in regiment);
                }
            }

            PostsInTheirRows(NoShapes, null);
            NoteTheFight();
            // If fighting has already begun, reserves and horse cannot wait behind the line, so
            // they are committed and freed at once, and each one counts as a reserve gone.
            if (_fightBegun && !float.IsNaN(_ownFightBegan))
            {
                foreach (Block block in _blocks.Values)
                {
                    if (block.Role == ArrayRole.Reserve || block.Role == ArrayRole.Horse)
                    {
                        block.Committed = true;
                        Free(block);
                        NoteReserveGone();
                    }
                }
            }

            ReadTheGaps();
            if (stands)
                Stand = new TheStand(now);
            // A stand forms in StandFormingSeconds; an ordinary take of the field forms in 45 s.
            Go(ArmyPhase.Forming, stands ? StandFormingSeconds : 45f);
            _laidOut = true;
            RememberTheOpening();
        }

        /// <summary>
        /// Reports the opening shape from the opening part, frontage and post tables.
        /// </summary>
        public DrawnUpArray ShapeItWasDrawnUpIn =>
            new DrawnUpArray(_opening, _openingFrontage, _openingPosts);

        public bool KeepsAnEarlierShape => _keepsAnEarlierShape;

        /// <summary>
        /// Only takes effect before the army is laid out and for a non-empty shape. It replaces all
        /// three opening tables entry by entry and marks the shape as kept, which
        /// FallsBackAsDrawnUp and InItsOpeningShape can then use.
        /// </summary>
        public void KeepsTheShapeItWasDrawnUpIn(DrawnUpArray shape)
        {
            if (_laidOut || shape.Count == 0)
                return;

            _opening.Clear();
            _openingFrontage.Clear();
            _openingPosts.Clear();
            foreach (var part in shape.Parts)
            {
                _opening[part.Key] = part.Value;
            }
            foreach (var frontage in shape.Frontages)
            {
                _openingFrontage[frontage.Key] = frontage.Value;
            }
            foreach (var post in shape.Posts)
            {
                _openingPosts[post.Key] = post.Value;
            }
            _keepsAnEarlierShape = true;
        }

        private void FallsBackAsDrawnUp(Block block, in BrainRegiment regiment)
        {
            // Applies only when a kept shape exists, the army is not drawn up as it stands, and
            // this regiment opened as archers with a recorded post; the rear across and ahead then
            // come from that post.
            if (
                _keepsAnEarlierShape
                && !_asDrawnUp
                && OpenedAs(in regiment, out var opened)
                && opened.Item1 == ArrayRole.Archers
                && _openingPosts.TryGetValue(regiment.Id, out var post)
            )
            {
                block.RearAcross = post.Item1;
                block.RearAhead = post.Item2;
            }
        }

        /// <summary>
        /// Converts a world place and facing into the army's frame: offsets from the anchor are
        /// projected onto Right and forward, and the facing is normalised first so its two parts
        /// are direction cosines. PlaceOf and FacingOf map back the other way.
        /// </summary>
        public BrainPost PostAt(Spot place, Spot facing)
        {
            Spot offset = Minus(place, _anchor);
            Spot way = Unit(facing);
            return new BrainPost(
                Dot(offset, Right),
                Dot(offset, _forward),
                Dot(way, Right),
                Dot(way, _forward)
            );
        }

        public Spot PlaceOf(in BrainPost post)
        {
            return Slot(post.Across, post.Ahead);
        }

        public Spot FacingOf(in BrainPost post)
        {
            return WayIn(post.FacingAcross, post.FacingAhead);
        }

        /// <summary>
        /// Drops the block's standing order only if the rejected order matches it: same kind, and
        /// either the same charge target or a place within 0.01 m. Clearing Advance as well makes
        /// the block plan afresh.
        /// </summary>
        public void RejectOrder(in ArmyOrder order)
        {
            if (
                _blocks.TryGetValue(order.Id, out Block block)
                && block.HasGiven
                && block.GivenKind == order.Kind
            )
            {
                bool sameOrder = order.Kind == ArmyOrderKind.Charge
                    ? block.GivenTarget == order.Target
                    : Distance(block.GivenPlace, order.Place) < 0.01f;
                if (sameOrder)
                {
                    block.HasGiven = false;
                    block.Advance = null;
                }
            }
        }

        public void ForgetFrontRun(int id)
        {
            // Negative infinity is earlier than any finite time, so the last front run counts as
            // issued long ago.
            if (_blocks.TryGetValue(id, out Block block))
                block.FrontRunIssuedAt = float.NegativeInfinity;
        }

        /// <summary>
        /// Runs one decision pass and returns the orders for it. The returned list is the same
        /// `_orders` instance every time and is cleared at the start of the next Tick, so callers
        /// must use or copy it before ticking again.
        /// </summary>
        public IReadOnlyList<ArmyOrder> Tick(float now, in ArmySituation seen)
        {
            if (!_laidOut)
                TakeTheField(now, in seen);

            // Elapsed time is 0 on the first tick and never negative. `_approachSeconds` on the
            // first tick instead measures from the Read done at lay-out: a stand taken at 10 and a
            // first tick at 12 give elapsed 0 and approach 2. When Tick itself lays out, `_now`
            // equals now and both are 0.
            float elapsed = float.IsNaN(_last) ? 0f : Math.Max(0f, now - _last);
            _approachSeconds = float.IsNaN(_last) ? Math.Max(0f, now - _now) : elapsed;
            _last = now;
            // Per-pass buffers are emptied before Read so that nothing from the last pass leaks
            // into this one.
            _orders.Clear();
            _infantryApproachDecisions?.Clear();
            _approaches.Clear();
            _approachClaims.Clear();
            _footTasks.Clear();
            Read(now, in seen);

            // Contact spans of our fighting regiments are claimed first, before any block plans an
            // approach this pass.
            foreach (BrainRegiment regiment in _own)
            {
                if (regiment.Ours && regiment.Fighting && regiment.ContactSpan.HasValue)
                    _approachClaims.Add(regiment.ContactSpan.Value);
            }

            NoteTheFight();
            NextPhase();
            // The anchor is captured before MoveTheLine so KeepLevel can see how far the line
            // moved in this pass.
            Spot anchorBefore = _anchor;
            MoveTheLine(elapsed);
            KeepLevel(anchorBefore, elapsed);
            WatchHimStandOff();
            // Once the bows are firing they stay firing, because the old value is OR-ed in; any
            // fight, incoming fire, exchange or closing phase, a gap within bow range, or archers
            // standing to shoot sets it.
            _bowsFiring =
                _bowsFiring
                || _fightBegun
                || _underFire
                || _phase == ArmyPhase.Exchanging
                || _phase == ArmyPhase.Closing
                || _lineGap <= BowsGap()
                || ItsArchersStandToShoot();
            ReadTheFlanks();
            CountTheFight();
            SendTheLords();

            foreach (BrainRegiment regiment in _own)
            {
                if (_blocks.TryGetValue(regiment.Id, out Block block))
                {
                    PlanClash(block, in regiment);
                    // The alternate front target is reset for every block before Order runs, so
                    // only this pass's planning can set it.
                    block.FrontAlternateTarget = -1;
                    Order(block, in regiment);
                    int? task = FootTask(block, in regiment);
                    if (task.HasValue)
                        _footTasks[regiment.Id] = task.Value;
                }
            }

            LayTheGeneralsPlace();
            // Running total of every order this brain has issued.
            OrdersGiven += _orders.Count;
            return _orders;
        }

        /// <summary>
        /// The general's hold is recomputed each pass and left null when the army is drawn up as it
        /// stands. Before the fight it is also kept off the lords, and its pace is tracked from the
        /// last hold and the time it was seen, before the final place is cleared of our men.
        /// </summary>
        private void LayTheGeneralsPlace()
        {
            _generalsHold = null;
            if (!_asDrawnUp)
            {
                Spot behind = Slot(0f, BehindTheRows() - BehindItsLords());
                _generalsHold = ClearOfOurs(
                    -1,
                    3f,
                    3f,
                    _fightBegun ? behind : KeepOffItsLords(behind),
                    _generalsClear,
                    "its general"
                );
            }

            if (_generalsHold.HasValue)
            {
                Spot hold = _generalsHold.Value;
                _generalsPace = PaceOfAPlace(_generalsPace, _generalsHoldWas, _generalsHoldSeenAt, hold);
                _generalsHoldWas = hold;
                _generalsHoldSeenAt = _now;
            }

            GeneralsPlace = _generalsHold.HasValue
                ? ClearOfOurs(-1, 3f, 3f, SentBehindItsLords(_generalsHold.Value), null, null)
                : (Spot?)null;
        }

        /// <summary>
        /// Refreshes the per-pass snapshot. Enemy lists are rebuilt every time, while losses, most
        /// men seen, tracks and last sightings persist across passes by id. A null Own becomes
        /// empty, and a null EnemyEntry keeps the last known entry.
        /// </summary>
        private void Read(float now, in ArmySituation seen)
        {
            RememberTheLastPass(now);
            _now = now;
            _own = seen.Own ?? Array.Empty<BrainRegiment>();
            _allies = seen.Allies;
            _side = seen.Side;
            _alliesMarchApart = _side != null && _side.MarchesApart;
            _physicalObstacles = seen.PhysicalObstacles;
            _groundClear = seen.GroundClear;
            _canStand = seen.CanStand;
            _canReach = seen.CanReach;
            _underFire = seen.UnderFire;
            _power = seen.PowerRatio;
            _enemyToCome = seen.EnemyToCome;
            _enemyEntry = seen.EnemyEntry ?? _enemyEntry;
            _leftCovered = seen.LeftCovered;
            _rightCovered = seen.RightCovered;
            _horseInAFight = seen.HorseInAFight;
            _elephantsSendItIn = seen.ElephantsSendItIn;
            _bodies.Clear();
            _melee.Clear();
            _shooters.Clear();
            _horseArchers.Clear();
            _hisMenAtArms.Clear();
            _hisPower.Clear();

            foreach (BrainEnemy enemy in seen.Enemies ?? Array.Empty<BrainEnemy>())
            {
                _bodies.Add(enemy.Body);
                _hisPower[enemy.Body.Id] = enemy.Power;
                SeeItMove(enemy.Body);
                if (enemy.HorseArchers)
                    _horseArchers.Add(enemy.Body.Id);

                if (!_hisLosses.TryGetValue(enemy.Body.Id, out LossWatch losses))
                {
                    losses = new LossWatch();
                    _hisLosses[enemy.Body.Id] = losses;
                }

                // Keeps the largest strength ever seen for each enemy body; Broken measures losses
                // against it.
                _hisMost[enemy.Body.Id] = Math.Max(
                    enemy.Body.Men,
                    _hisMost.TryGetValue(enemy.Body.Id, out int most) ? most : 0
                );
                losses.Count(now, enemy.Body.Men, 0);

                if (enemy.MenAtArms && !enemy.Body.Riders)
                    _hisMenAtArms.Add(enemy.Body.Id);

                // Only foot bodies of at least 4 men that can be read are sorted into shooters
                // (positive reach) or melee; riders and smaller groups stay out of both lists.
                if (!enemy.Body.Riders && enemy.Body.Men >= 4 && Readable(enemy.Body))
                    (enemy.Reach > 0f ? _shooters : _melee).Add(enemy);
            }

            _foot.Clear();
            _anyoneToCover = false;
            _anyChampions = false;
            // Every non-horse regiment counts as foot here, archers included. Guards are left out
            // of the champion and cover flags.
            foreach (BrainRegiment regiment in _own)
            {
                if (regiment.Kind != ArrayKind.Horse)
                    _foot.Add(BodyOf(in regiment));
                if (!regiment.Guard)
                {
                    _anyChampions = _anyChampions || regiment.Champions;
                    _anyoneToCover =
                        _anyoneToCover || (!regiment.Champions && regiment.Kind != ArrayKind.Horse);
                }
            }

            // The enemy's starting middle is taken once, on the first pass that reaches here, and
            // never refreshed.
            if (!_enemyStart.HasValue)
                _enemyStart = EnemyMiddle();

            // WatchThemGo needs the new `_foot` and enemy lists, and ChooseTargets needs the
            // tracks it updates, so these calls must keep this order.
            WatchThemGo();
            ChooseTargets();
            KnowTheRegiments();
            CountTheLosses();
            ReadTheGaps();
            RestoreReplenishedArchers();
            _heldByItsSide =
                _side != null && _side.Gate == SideGate.Hold && !_fightBegun && !HisFootCloseOnIt();
            // Side ends only add cover; they never clear cover reported in the situation.
            _leftCovered = _leftCovered || EndIsItsSides(-1);
            _rightCovered = _rightCovered || EndIsItsSides(1);
        }

        private void WatchThemGo()
        {
            foreach (BrainEnemy enemy in _melee)
            {
                WatchItGo(enemy.Body);
            }
            foreach (BrainEnemy enemy in _shooters)
            {
                WatchItGo(enemy.Body);
            }
        }

        /// <summary>
        /// Tracks whether an enemy is pulling away from our foot. The first sighting stores Away 0,
        /// and a repeat within the same time is ignored. When the enemy touches our foot both
        /// before and now without being fought, only its position is updated.
        /// </summary>
        private void WatchItGo(AdvanceBody enemy)
        {
            if (!_tracks.TryGetValue(enemy.Id, out EnemyTrack track))
            {
                _tracks[enemy.Id] = new EnemyTrack(enemy.Front, _now, 0f);
                return;
            }

            if (_now <= track.At)
                return;

            AdvanceBody whereItWas = enemy;
            whereItWas.Front = track.Front;
            float gapBefore = GapFromItsMen(whereItWas);
            float gapNow = GapFromItsMen(enemy);
            if (gapBefore <= 0f && gapNow <= 0f && !FightingIt(enemy))
            {
                _tracks[enemy.Id] = new EnemyTrack(enemy.Front, _now, track.Away);
                return;
            }

            // With no foot to measure from the gap is MaxValue, and the pace counts as 0.
            // Otherwise the pace is the change in gap per second.
            float awayPace = gapBefore == float.MaxValue || gapNow == float.MaxValue
                ? 0f
                : (gapNow - gapBefore) / (_now - track.At);
            // Paces above 15 m/s count as 0, and Away is the average of the old value and the new
            // pace: an Away of 0.8 with a pace of 1.6 gives 1.2, which GoingAway treats as going.
            _tracks[enemy.Id] = new EnemyTrack(
                enemy.Front,
                _now,
                (track.Away + (Math.Abs(awayPace) > 15f ? 0f : awayPace)) / 2f
            );
        }

        /// <summary>
        /// Estimates each readable body's velocity from its centre between sightings. The first
        /// sighting has no motion, and any speed over 15 m/s, that is a squared speed over 225, is
        /// discarded as zero.
        /// </summary>
        private void SeeItMove(AdvanceBody enemy)
        {
            if (!Readable(enemy))
                return;

            Spot centre = Centre(enemy);
            if (_hisSeen.TryGetValue(enemy.Id, out var lastSeen))
            {
                if (_now <= lastSeen.Item2)
                    return;

                float elapsed = _now - lastSeen.Item2;
                var motion = new Spot(
                    (centre.X - lastSeen.Item1.X) / elapsed,
                    (centre.Y - lastSeen.Item1.Y) / elapsed
                );
                _hisMotion[enemy.Id] = Dot(motion, motion) > 225f ? default(Spot) : motion;
            }
            else
            {
                _hisMotion[enemy.Id] = default(Spot);
            }

            _hisSeen[enemy.Id] = (centre, _now);
        }

        /// <summary>
        /// Nearest gap from any of our foot to the enemy; MaxValue means we have no foot.
        /// </summary>
        private float GapFromItsMen(AdvanceBody enemy)
        {
            float gap = float.MaxValue;
            foreach (AdvanceBody foot in _foot)
            {
                gap = Math.Min(gap, RegimentAdvance.Gap(foot, enemy));
            }
            return gap;
        }

        private bool FightingIt(AdvanceBody enemy)
        {
            foreach (BrainRegiment regiment in _own)
            {
                if (regiment.Fighting && RegimentAdvance.Gap(BodyOf(in regiment), enemy) <= 0f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Targets are the bodies not going away. If that leaves no foot body of 4 or more men,
        /// every body is targeted again, including those going away.
        /// </summary>
        private void ChooseTargets()
        {
            _targets.Clear();
            bool anyFoot = false;
            foreach (AdvanceBody body in _bodies)
            {
                if (!GoingAway(body.Id))
                {
                    _targets.Add(body);
                    anyFoot = anyFoot || (!body.Riders && body.Men >= 4);
                }
            }

            if (!anyFoot)
            {
                _targets.Clear();
                _targets.AddRange(_bodies);
            }
        }

        private bool GoingAway(int id)
        {
            return _tracks.TryGetValue(id, out EnemyTrack track) && track.Away >= 1f;
        }

        /// <summary>
        /// Returns the target a foot block may now leave to others. It must be broken, and our foot
        /// within 8 m must total at least twice its men: a remnant of 10 with 20 of ours near
        /// qualifies. In every other case the result is -1.
        /// </summary>
        private int TheLastOfHim(Block block, in BrainRegiment regiment)
        {
            int target = block.State == BlockState.Charging
                ? block.Target
                : block.Advance?.Target ?? -1;
            if (target < 0 || target == block.LeftTheLastOf || !IsFoot(in regiment))
                return -1;

            foreach (AdvanceBody body in _bodies)
            {
                if (body.Id != target)
                    continue;

                if (!Broken(body))
                    return -1;

                int menNear = 0;
                foreach (BrainRegiment own in _own)
                {
                    if (IsFoot(in own) && RegimentAdvance.Gap(BodyOf(in own), body) <= 8f)
                        menNear += own.Men;
                }
                return menNear >= body.Men * 2f ? target : -1;
            }

            return -1;
        }

        /// <summary>
        /// Drops the body this block has left, unless doing so would leave no foot body of 4 or
        /// more men to aim at.
        /// </summary>
        private IReadOnlyList<AdvanceBody> TargetsFor(Block block)
        {
            if (block.LeftTheLastOf < 0)
                return _targets;

            List<AdvanceBody> others = _targets
                .Where(target => target.Id != block.LeftTheLastOf)
                .ToList();
            if (!others.Any(target => !target.Riders && target.Men >= 4))
                return _targets;
            return others;
        }

        /// <summary>
        /// A foot body is broken once it is down to 20% of the most men seen in it: 10 of 50 is
        /// broken, 11 is not.
        /// </summary>
        private bool Broken(AdvanceBody body)
        {
            return !body.Riders
                && _hisMost.TryGetValue(body.Id, out int most)
                && most > 0
                && body.Men <= most * 0.2f;
        }

        /// <summary>
        /// Keeps `_blocks` in step with the snapshot. Blocks whose regiment has reinforcements
        /// coming drop their side tasks, newcomers get blocks and are joined, and blocks whose
        /// regiment is gone move to `_fallen`.
        /// </summary>
        private void KnowTheRegiments()
        {
            List<BrainRegiment> newcomers = null;
            foreach (BrainRegiment regiment in _own)
            {
                if (
                    _blocks.TryGetValue(regiment.Id, out Block block)
                    && regiment.Coming >= Math.Max(FewestForATask, regiment.Men)
                )
                {
                    if (block.EdgeTask != null || block.OwnFight)
                    {
                        block.EdgeTask = null;
                        block.OwnFight = false;
                        block.MadeItsMove = false;
                        block.StopsBacking();
                        SayReserve(
                            string.Format(
                                "group {0} ({1}) of {2} gives up what it was doing: {3} of its regiment are coming up to it",
                                regiment.Id + 1,
                                regiment.Men,
                                NameOfItsMen(in regiment),
                                regiment.Coming
                            )
                        );
                    }
                }

                // Before the first lay-out no blocks are made here; the lay-out creates them.
                if (!_blocks.ContainsKey(regiment.Id) && _laidOut)
                {
                    if (newcomers == null)
                        newcomers = new List<BrainRegiment>();
                    newcomers.Add(regiment);
                    _notYetLaid.Add(regiment.Id);
                    // A newcomer's role follows its kind, with plain foot going to the reserve,
                    // and its starting strength includes the men still coming.
                    _blocks[regiment.Id] = new Block(regiment.Id)
                    {
                        Role = regiment.Kind == ArrayKind.Archers
                            ? ArrayRole.Archers
                            : regiment.Kind == ArrayKind.Horse
                                ? ArrayRole.Horse
                                : ArrayRole.Reserve,
                        StartMen = regiment.Men + regiment.Coming,
                    };
                }
            }

            // Newcomers are kept in `_notYetLaid` while each one is joined, then removed.
            if (newcomers != null)
            {
                foreach (BrainRegiment newcomer in newcomers)
                {
                    JoinNewcomer(in newcomer);
                    _notYetLaid.Remove(newcomer.Id);
                }
            }

            // Between waves, an army that is not drawn up as it stands lays itself out again. If
            // it took the field where it stood, that goes through the opening shape. Otherwise
            // LayOut runs with current roles, replaced by opening roles for regiments present in a
            // kept opening.
            if (newcomers != null && _betweenWaves && !_asDrawnUp && _whereItStood)
            {
                WhatHasComeSinceTheOpening(InTheShapeItWasDrawnUp());
            }
            else if (newcomers != null && _betweenWaves && !_asDrawnUp)
            {
                List<ArrayRegiment> regiments = Regiments();
                var roles = new Dictionary<int, ArrayRole>();
                foreach (ArrayRegiment regiment in regiments)
                {
                    roles[regiment.Id] = _blocks[regiment.Id].Role;
                }

                var openingShape = InItsOpeningShape(regiments, _anchor, _forward);
                if (openingShape.HasValue)
                {
                    regiments = openingShape.Value.Item1;
                    foreach (ArrayRegiment regiment in regiments)
                    {
                        if (_opening.ContainsKey(regiment.Id))
                            roles[regiment.Id] = openingShape.Value.Item2[regiment.Id];
                    }
                }

                LayOut(regiments, roles, _anchor, _forward, _anchoredSide, false);
            }

            // The keys are copied because blocks are removed inside the loop.
            foreach (int id in _blocks.Keys.ToList())
            {
                bool stillHere = false;
                foreach (BrainRegiment regiment in _own)
                {
                    if (regiment.Id != id)
                        continue;

                    stillHere = true;
                    // A front block that falls below half its starting strength, counting men
                    // still coming, marks a battle lost: 100 at the start with 30 present and 15
                    // coming gives 45, under 50.
                    if (
                        _blocks[id].Role == ArrayRole.Front
                        && regiment.Men + regiment.Coming < _blocks[id].StartMen * 0.5f
                    )
                    {
                        _lostABattle = true;
                    }
                    break;
                }

                if (!stillHere)
                {
                    _lostABattle = _lostABattle || _blocks[id].Role == ArrayRole.Front;
                    _fallen[id] = _blocks[id];
                    _blocks.Remove(id);
                }
            }
        }

        /// <summary>
        /// Feeds each known block's loss watch with present and coming men.
        /// </summary>
        private void CountTheLosses()
        {
            foreach (BrainRegiment regiment in _own)
            {
                if (_blocks.TryGetValue(regiment.Id, out Block block))
                    block.Losses.Count(_now, regiment.Men, regiment.Coming);
            }
        }

        /// <summary>
        /// Archer regiments whose block has been given another role are put back into the line as
        /// archers, with every order, target and task dropped.
        /// </summary>
        private void RestoreReplenishedArchers()
        {
            if (!_laidOut)
                return;

            BrainRegiment[] replenished = _own
                .Where(r =>
                    r.Kind == ArrayKind.Archers
                    && _blocks.TryGetValue(r.Id, out Block held)
                    && held.Role != ArrayRole.Archers
                )
                .ToArray();
            if (replenished.Length == 0)
                return;

            foreach (BrainRegiment regiment in replenished)
            {
                Block block = _blocks[regiment.Id];
                block.Role = ArrayRole.Archers;
                block.State = BlockState.InLine;
                block.Advance = null;
                block.Assault = null;
                block.EdgeTask = null;
                block.StopsBacking();
                block.Target = -1;
                block.Committed = false;
                block.HasGiven = false;
                block.BreaksOff = false;
                block.DressUntil = 0f;

                // As drawn up, a stored archer post is restored if there is one and the block is
                // ours and not handed; otherwise the block rejoins at its handed or set place.
                if (_asDrawnUp)
                {
                    if (block.ArcherPost.HasValue && !block.Handed && regiment.Ours)
                    {
                        BrainPost post = block.ArcherPost.Value;
                        block.Across = post.Across;
                        block.Ahead = post.Ahead;
                        block.FacingAcross = post.FacingAcross;
                        block.FacingAhead = post.FacingAhead;
                        block.StandFacing = FacingOf(in post);
                        LayItsRear(block, in regiment);
                    }
                    else
                    {
                        JoinHere(
                            block,
                            in regiment,
                            block.Handed ? block.HisPlace : regiment.Set,
                            block.Handed ? block.HisFacing : regiment.SetFacing
                        );
                    }
                }

                block.ArcherPost = null;
            }

            // Every returning archer is marked as not yet laid before any is placed, so each
            // BackToItsOwnPlace sees the others as still unplaced.
            if (!_asDrawnUp)
            {
                foreach (BrainRegiment regiment in replenished)
                {
                    _notYetLaid.Add(regiment.Id);
                }
                foreach (BrainRegiment regiment in replenished)
                {
                    BackToItsOwnPlace(_blocks[regiment.Id], in regiment);
                    _notYetLaid.Remove(regiment.Id);
                }
            }

            ReadTheGaps();
            // A restored archer block starts retired if the army is closing or the melee gap is
            // under RescreenMetres.
            foreach (BrainRegiment regiment in replenished)
            {
                _blocks[regiment.Id].Retired =
                    _phase == ArmyPhase.Closing || _meleeGap < RescreenMetres;
                _blocks[regiment.Id].RetiredForHorse = false;
            }
        }
    }
}
