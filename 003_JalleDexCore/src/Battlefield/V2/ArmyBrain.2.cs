/*
 * Turns each reported battlefield situation into a fresh list of regiment orders, one call to Tick
 * per game step. Tick lays the field out until that is done, works out the step time and clears
 * the per-tick collections. Read then refreshes the snapshot of own regiments and enemies, tracks
 * how enemies move, picks targets, enters new regiments and drops fallen ones, and measures the
 * gaps between the lines; after that the fight, phase, line movement and flanks are settled before
 * each regiment's block is planned and ordered. Each Block, keyed by regiment id, keeps that
 * regiment's place relative to _anchor and _forward, its role and the order last given;
 * RejectOrder and ForgetFrontRun let the game clear that state. Tick clears and returns the same
 * _orders list every time, so a caller must use it before the next Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield.V2 {
    public sealed partial class ArmyBrain : IArmyBrain {
        /// <summary>The game could not give a regiment the order this brain set it.</summary>
        public void RejectOrder(in ArmyOrder order) {
            // Only a rejection that matches the order still remembered for the block counts: same
            // kind and, for a charge, the same target, or else a place within 0.01 of the given
            // one. A late rejection of an older order therefore leaves a newer one alone; an
            // unknown id is ignored.
            if (_blocks.TryGetValue(order.Id, out Block block) && block.HasGiven && block.GivenKind == order.Kind
                && (order.Kind == ArmyOrderKind.Charge
                    ? block.GivenTarget == order.Target
                    : Distance(block.GivenPlace, order.Place) < 0.01f)) {
                // The order stops counting as given and its advance state is dropped, so the block
                // no longer behaves as if the game had taken it.
                block.HasGiven = false;
                block.Advance = null;
            }
        }

        /// <summary>A side move was refused. Try again now.</summary>
        public void ForgetFrontRun(int id) {
            if (_blocks.TryGetValue(id, out Block block)) {
                // Negative infinity sets the issue time infinitely far in the past, so any wait
                // measured from it has already run out; an unknown id does nothing.
                block.FrontRunIssuedAt = float.NegativeInfinity;
            }
        }

        public IReadOnlyList<ArmyOrder> Tick(float now, in ArmySituation seen) {
            // Lay-out runs before anything else and is tried on every tick until _laidOut is set.
            if (!_laidOut) {
                TakeTheField(now, in seen);
            }

            // On the first tick _last is NaN and dt is zero; afterwards dt is never negative. For
            // example, _last 10 and now 10.5 give 0.5, while now 9 gives 0.
            float dt = float.IsNaN(_last) ? 0f : Math.Max(0f, now - _last);
            // On the first tick the approach time is measured from _now as it stood before Read
            // overwrites it below; later it is the same as dt.
            _approachSeconds = float.IsNaN(_last) ? Math.Max(0f, now - _now) : dt;
            _last = now;
            // The per-tick collections are emptied before Read so nothing carries over from the
            // last tick; _infantryApproachDecisions may be null and is then skipped.
            _orders.Clear();
            _infantryApproachDecisions?.Clear();
            _approaches.Clear();
            _approachClaims.Clear();
            _footTasks.Clear();
            Read(now, in seen);
            // Contact spans of our own regiments already in a fight go into _approachClaims before
            // any block is planned this tick.
            foreach (BrainRegiment regiment in _own) {
                if (regiment.Ours && regiment.Fighting && regiment.ContactSpan is InfantryContactSpan span) {
                    _approachClaims.Add(span);
                }
            }

            // NoteTheFight runs before the phase is chosen and before _bowsFiring is worked out
            // below, since both read _fightBegun as it updates.
            NoteTheFight();
            NextPhase();
            // KeepLevel receives the anchor as it was read before MoveTheLine runs.
            var keptFront = _anchor;
            MoveTheLine(dt);
            KeepLevel(keptFront, dt);
            WatchHimStandOff();
            // _bowsFiring is only ever OR-ed here, so once the bows start they stay firing on
            // later ticks.
            _bowsFiring = _bowsFiring || _fightBegun || _underFire
                || _phase == ArmyPhase.Exchanging || _phase == ArmyPhase.Closing
                || _lineGap <= BowsGap() || ItsArchersStandToShoot();
            ReadTheFlanks();
            SendTheLords();

            // Regiments that have no block are skipped. FrontAlternateTarget is reset to -1 after
            // PlanClash and before Order on every tick, and a foot task is stored only when
            // FootTask returns one.
            foreach (BrainRegiment regiment in _own) {
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) {
                    continue;
                }
                PlanClash(block, in regiment);
                block.FrontAlternateTarget = -1;
                Order(block, in regiment);
                if (FootTask(block, in regiment) is int task) {
                    _footTasks[regiment.Id] = task;
                }
            }

            // OrdersGiven is a running total over all ticks, not a count for this tick.
            OrdersGiven += _orders.Count;
            return _orders;
        }

        private void Read(float now, in ArmySituation seen) {
            _now = now;
            // A null Own list becomes an empty array, so the loops below run over nothing instead
            // of failing.
            _own = seen.Own ?? Array.Empty<BrainRegiment>();
            _allies = seen.Allies;
            _side = seen.Side;
            _alliesMarchApart = _side != null && _side.MarchesApart;
            _physicalObstacles = seen.PhysicalObstacles;
            _underFire = seen.UnderFire;
            _power = seen.PowerRatio;
            _enemyToCome = seen.EnemyToCome;
            // When the situation gives no enemy entry, the one from an earlier tick is kept.
            _enemyEntry = seen.EnemyEntry ?? _enemyEntry;
            _leftCovered = seen.LeftCovered;
            _rightCovered = seen.RightCovered;
            _horseInAFight = seen.HorseInAFight;
            _elephantsSendItIn = seen.ElephantsSendItIn;

            // The enemy lists are rebuilt from scratch each tick, but _hisLosses and _tracks below
            // keep their entries across ticks.
            _bodies.Clear();
            _melee.Clear();
            _shooters.Clear();
            _horseArchers.Clear();
            _hisMenAtArms.Clear();
            foreach (BrainEnemy enemy in seen.Enemies ?? Array.Empty<BrainEnemy>()) {
                _bodies.Add(enemy.Body);
                if (enemy.HorseArchers) {
                    _horseArchers.Add(enemy.Body.Id);
                }
                // A loss watch is made the first time an enemy id is seen and kept after that; his
                // men are always counted with zero coming.
                if (!_hisLosses.TryGetValue(enemy.Body.Id, out LossWatch watch)) {
                    watch = new LossWatch();
                    _hisLosses[enemy.Body.Id] = watch;
                }
                watch.Count(now, enemy.Body.Men, 0);
                // Men-at-arms are listed only when they are on foot.
                if (enemy.MenAtArms) {
                    if (!enemy.Body.Riders) {
                        _hisMenAtArms.Add(enemy.Body.Id);
                    }
                }
                // Only foot bodies of four or more men that pass Readable are sorted into shooters
                // (Reach above zero) or melee; riders and small bodies stay in _bodies only.
                if (!enemy.Body.Riders) {
                    if (enemy.Body.Men >= 4 && Readable(enemy.Body)) {
                        (enemy.Reach > 0f ? _shooters : _melee).Add(enemy);
                    }
                }
            }

            // _foot holds the bodies of every own regiment that is not horse, guards included.
            _foot.Clear();
            _anyoneToCover = false;
            _anyChampions = false;
            foreach (BrainRegiment regiment in _own) {
                if (regiment.Kind != ArrayKind.Horse) {
                    _foot.Add(BodyOf(in regiment));
                }
                // Guards are left out of both flags: _anyoneToCover is set by any non-guard foot
                // regiment that is not champions.
                if (!regiment.Guard) {
                    _anyChampions = _anyChampions || regiment.Champions;
                    _anyoneToCover = _anyoneToCover
                        || !regiment.Champions && regiment.Kind != ArrayKind.Horse;
                }
            }

            // The enemy's starting middle is taken once, the first time it has no value, and then
            // kept.
            if (!_enemyStart.HasValue) {
                _enemyStart = EnemyMiddle();
            }

            // The order matters: ChooseTargets reads the tracks that WatchThemGo has just updated,
            // CountTheLosses needs the blocks KnowTheRegiments adds, and ReadTheGaps needs the
            // rebuilt enemy and foot lists.
            WatchThemGo();
            ChooseTargets();
            KnowTheRegiments();
            CountTheLosses();
            ReadTheGaps();
            RestoreReplenishedArchers();
            // The side holds the army back only while its gate is Hold, no fight has begun and his
            // foot are not close.
            _heldByItsSide = _side != null && _side.Gate == SideGate.Hold
                && !_fightBegun && !HisFootCloseOnIt();

            // An end reported as covered stays covered; otherwise it counts as covered when
            // EndIsItsSides says so, with -1 for the left and 1 for the right.
            _leftCovered = _leftCovered || EndIsItsSides(-1);
            _rightCovered = _rightCovered || EndIsItsSides(1);
        }

        /// <summary>Where each enemy is heading, so an order is given where it will be when the
        /// regiment arrives and not where it stood when the brain looked.</summary>
        private void WatchThemGo() {
            // Only the melee and shooter bodies, foot of four or more men, are tracked; riders and
            // small bodies never get a track.
            foreach (BrainEnemy attacker in _melee) {
                WatchItGo(attacker.Body);
            }
            foreach (BrainEnemy shooter in _shooters) {
                WatchItGo(shooter.Body);
            }
        }

        private void WatchItGo(AdvanceBody enemy) {
            // On first sight the track records the front with zero Away and no speed.
            if (!_tracks.TryGetValue(enemy.Id, out EnemyTrack track)) {
                _tracks[enemy.Id] = new EnemyTrack(enemy.Front, _now, 0f);
                return;
            }

            // If no time has passed since the last look, the track is left as it is.
            if (_now > track.At) {
                // The earlier gap is measured as if the body still stood at its tracked front,
                // with all its other fields as they are now.
                float then = GapFromItsMen(new AdvanceBody(enemy.Id, enemy.Men, track.Front, enemy.Facing, enemy.Ground, enemy.Width, enemy.Depth, enemy.Faster, enemy.Riders));
                float now = GapFromItsMen(enemy);
                // A body touching our foot at both looks without any of our regiments fighting it
                // gets its front and time updated but keeps its earlier Away.
                if (then <= 0f && now <= 0f && !FightingIt(enemy)) {
                    _tracks[enemy.Id] = new EnemyTrack(enemy.Front, _now, track.Away);
                    return;
                }

                // Speed is the change in gap per second, positive when the gap grows; with no foot
                // of ours the gap is MaxValue and speed counts as zero. Speeds over 15 either way
                // are treated as zero, and Away averages the new speed with the old value. For
                // example, Away 0.5 and a gap going from 30 to 33 over one second give speed 3 and
                // Away (0.5+3)/2 = 1.75.
                float speed = then == float.MaxValue || now == float.MaxValue
                    ? 0f : (now - then) / (_now - track.At);
                _tracks[enemy.Id] = new EnemyTrack(
                    enemy.Front,
                    _now,
                    (track.Away + (Math.Abs(speed) > 15f ? 0f : speed)) / 2f);
            }
        }

        /// <summary>
        /// Returns MaxValue when we have no foot.
        /// </summary>
        private float GapFromItsMen(AdvanceBody enemy) {
            float gap = float.MaxValue;
            foreach (AdvanceBody mine in _foot) {
                gap = Math.Min(gap, RegimentAdvance.Gap(mine, enemy));
            }
            return gap;
        }

        /// <summary>An enemy whose men are fighting is still there, however he is marked on the
        /// move.</summary>
        private bool FightingIt(AdvanceBody enemy) {
            // Any of our regiments that is fighting and touching the body makes this true.
            foreach (BrainRegiment regiment in _own) {
                if (regiment.Fighting && RegimentAdvance.Gap(BodyOf(in regiment), enemy) <= 0f) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Enemies moving away are not targets, unless that would leave no infantry of
        /// four or more men; then every enemy is.</summary>
        private void ChooseTargets() {
            // For example, if every enemy still coming is a rider, infantry stays false and every
            // body, those going away included, becomes a target. Readable is not checked here.
            _targets.Clear();
            bool infantry = false;
            foreach (AdvanceBody body in _bodies) {
                if (!GoingAway(body.Id)) {
                    _targets.Add(body);
                    infantry = infantry || !body.Riders && body.Men >= 4;
                }
            }
            if (!infantry) {
                _targets.Clear();
                _targets.AddRange(_bodies);
            }
        }

        /// <summary>
        /// GoingAway is true once a track's averaged Away reaches one; an enemy with no track is
        /// never going away.
        /// </summary>
        private bool GoingAway(int id) => _tracks.TryGetValue(id, out EnemyTrack track) && track.Away >= 1f;

        /// <summary>
        /// New regiments are entered only after the field has been laid out. Each gets a block
        /// whose role follows its kind (archers, horse, or reserve for all else) and whose StartMen
        /// includes men still coming.
        /// </summary>
        private void KnowTheRegiments() {
            List<BrainRegiment> arrived = null;
            foreach (BrainRegiment regiment in _own) {
                if (!_blocks.ContainsKey(regiment.Id) && _laidOut) {
                    arrived ??= new List<BrainRegiment>();
                    arrived.Add(regiment);
                    // Newcomers stay in _notYetLaid while JoinNewcomer places them, so
                    // ClearOfTheOtherArchers does not measure against archers not yet put
                    // anywhere.
                    _notYetLaid.Add(regiment.Id);
                    _blocks[regiment.Id] = new Block(regiment.Id) {
                        Role = regiment.Kind == ArrayKind.Archers ? ArrayRole.Archers
                            : regiment.Kind == ArrayKind.Horse ? ArrayRole.Horse : ArrayRole.Reserve,
                        StartMen = regiment.Men + regiment.Coming,
                    };
                }
            }
            if (arrived != null) {
                foreach (BrainRegiment regiment in arrived) {
                    JoinNewcomer(in regiment);
                    _notYetLaid.Remove(regiment.Id);
                }
            }
            // The re-lay happens only when something arrived, the army is between waves and it is
            // not drawn up.
            if (arrived != null && _betweenWaves && !_asDrawnUp) {
                // Regiments arriving between waves are laid out again with the rest, in the
                // opening shape where there is one.
                var regiments = Regiments();
                // Roles start from the blocks; the opening shape overrides them only for regiments
                // that were in the opening.
                var roles = new Dictionary<int, ArrayRole>();
                foreach (ArrayRegiment regiment in regiments) {
                    roles[regiment.Id] = _blocks[regiment.Id].Role;
                }
                (List<ArrayRegiment> Regiments, IReadOnlyDictionary<int, ArrayRole> Roles)? opening
                    = InItsOpeningShape(regiments, _anchor, _forward);
                if (opening != null) {
                    regiments = opening.Value.Regiments;
                    foreach (ArrayRegiment regiment in regiments) {
                        if (_opening.ContainsKey(regiment.Id)) {
                            roles[regiment.Id] = opening.Value.Roles[regiment.Id];
                        }
                    }
                }
                LayOut(regiments, roles, _anchor, _forward, _anchoredSide, stamp: false);
            }
            // The keys are copied to a list because blocks are removed inside the loop.
            foreach (int id in _blocks.Keys.ToList()) {
                bool still = false;
                foreach (BrainRegiment regiment in _own) {
                    if (regiment.Id == id) {
                        still = true;
                        // A front regiment that has fallen below half its start strength counts as
                        // a lost battle; for example, StartMen 120 with 59 men and none coming
                        // gives 59 < 60.
                        if (_blocks[id].Role == ArrayRole.Front
                            && regiment.Men + regiment.Coming < _blocks[id].StartMen * 0.5f) {
                            _lostABattle = true;
                        }
                        break;
                    }
                }
                // A regiment no longer reported is moved to _fallen, where TakesItsPlace can find
                // its old place if the same id returns, and losing a front regiment counts as a
                // lost battle.
                if (!still) {
                    _lostABattle = _lostABattle || _blocks[id].Role == ArrayRole.Front;
                    _fallen[id] = _blocks[id];
                    _blocks.Remove(id);
                }
            }
        }

        private void CountTheLosses() {
            foreach (BrainRegiment regiment in _own) {
                if (_blocks.TryGetValue(regiment.Id, out Block block)) {
                    // Our losses are counted with the men still coming, unlike his, which are
                    // counted with none.
                    block.Losses.Count(_now, regiment.Men, regiment.Coming);
                }
            }
        }

        private void RestoreReplenishedArchers() {
            if (!_laidOut) {
                return;
            }

            // These are archer regiments whose block had been given some other role; each gets
            // back the archers' role with its orders, assault, targets and backing cleared.
            BrainRegiment[] returning = _own.Where(r => r.Kind == ArrayKind.Archers
                && _blocks.TryGetValue(r.Id, out Block b) && b.Role != ArrayRole.Archers).ToArray();
            if (returning.Length == 0) {
                return;
            }
            foreach (BrainRegiment regiment in returning) {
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
                if (_asDrawnUp) {
                    // When drawn up, an archer post is reused only if the regiment is our own and
                    // not handed; otherwise it joins at the handed place and facing, or at its set
                    // place.
                    if (block.ArcherPost is BrainPost post && !block.Handed && regiment.Ours) {
                        block.Across = post.Across;
                        block.Ahead = post.Ahead;
                        block.FacingAcross = post.FacingAcross;
                        block.FacingAhead = post.FacingAhead;
                        block.StandFacing = FacingOf(in post);
                        LayItsRear(block, in regiment);
                    }
                    else {
                        JoinHere(block, in regiment,
                            block.Handed ? block.HisPlace : regiment.Set,
                            block.Handed ? block.HisFacing : regiment.SetFacing);
                    }
                }
                // The post is cleared in both cases once it has been used or passed over.
                block.ArcherPost = null;
            }
            if (!_asDrawnUp) {
                // It cannot wait for the next lay-out.
                LayArcherPosts();
            }
            // The gaps are read again for the Retired test below; within the same tick _now equals
            // _gapAt, so this second read leaves the closing pace unchanged.
            ReadTheGaps();
            foreach (BrainRegiment regiment in returning) {
                // A returning archer regiment starts retired while the lines are closing or the
                // melee gap is under RescreenMetres.
                _blocks[regiment.Id].Retired = _phase == ArmyPhase.Closing || _meleeGap < RescreenMetres;
                _blocks[regiment.Id].RetiredForHorse = false;
            }
        }

        /// <summary>The archers' posts in the line as laid out, and the posts behind the foot
        /// they fall back to.</summary>
        private void LayArcherPosts(int? only = null) {
            // The whole army is laid out, but only archer places are taken from the result; with
            // an id given, only that regiment's place is set and then pushed clear of the archers
            // already standing.
            List<ArrayRegiment> regiments = Regiments();
            var roles = regiments.ToDictionary(r => r.Id, r => _blocks[r.Id].Role);
            foreach (ArrayPlace place in DefensiveArray.Lay(regiments, roles, _anchor, _forward,
                _anchoredSide, true, 6f, ArchersForwardNow)) {
                if (place.Role == ArrayRole.Archers && (only == null || place.Id == only)) {
                    BrainRegiment regiment = _own.First(r => r.Id == place.Id);
                    Block block = _blocks[place.Id];
                    SetItsPlace(block, in regiment, place.Place, place.Facing);
                    block.HasGiven = false;
                    if (only != null) {
                        block.Across = ClearOfTheOtherArchers(in regiment, block.Across, rear: false);
                    }
                }
            }
            // The posts behind the foot are turned into line coordinates, measured across along
            // Right and ahead along _forward from the anchor.
            foreach (ArrayPlace place in DefensiveArray.LayArchersBehind(regiments, roles, _anchor,
                _forward, _anchoredSide)) {
                if (only != null && place.Id != only) {
                    continue;
                }
                Spot at = Minus(place.Place, _anchor);
                Block block = _blocks[place.Id];
                block.RearAcross = Dot(at, Right);
                block.RearAhead = Dot(at, _forward);
                if (only != null) {
                    BrainRegiment regiment = _own.First(r => r.Id == place.Id);
                    block.RearAcross = ClearOfTheOtherArchers(in regiment, block.RearAcross, rear: true);
                }
            }
        }

        /// <summary>A replenished regiment's place clear of the archers already drawn up. If it
        /// would touch one of them, it stands beyond the nearer end of them all.</summary>
        private float ClearOfTheOtherArchers(in BrainRegiment archers, float across, bool rear) {
            // For example, half a width of 10 with others at across 0 and 50, each 30 wide, gives
            // lowest -15 and highest 65. At across 20 the distance 20 is under 10+15+6 = 31, so it
            // touches; 35 to the low end is not more than 45 to the high end, so it goes to
            // -15-6-10 = -31. Ties go to the low end.
            float half = archers.Width / 2f;
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            bool touched = false;
            foreach (BrainRegiment mine in _own) {
                if (mine.Id != archers.Id && !_notYetLaid.Contains(mine.Id)
                    && _blocks.TryGetValue(mine.Id, out Block block) && block.Role == ArrayRole.Archers) {
                    float theirs = rear ? block.RearAcross : block.Across;
                    float theirHalf = mine.Width / 2f;
                    lowest = Math.Min(lowest, theirs - theirHalf);
                    highest = Math.Max(highest, theirs + theirHalf);
                    touched = touched || Math.Abs(theirs - across) < half + theirHalf + 6f;
                }
            }
            if (!touched) {
                return across;
            }
            return across - lowest <= highest - across ? lowest - 6f - half : highest + 6f + half;
        }

        /// <summary>
        /// Between waves a newcomer only takes its place, since KnowTheRegiments then lays the
        /// whole army out again.
        /// </summary>
        private void JoinNewcomer(in BrainRegiment regiment) {
            Block block = _blocks[regiment.Id];
            if (_betweenWaves) {
                TakesItsPlace(block, in regiment);
                return;
            }
            if (regiment.Kind == ArrayKind.Archers) {
                block.Role = ArrayRole.Archers;
                // Archers get their own posts laid unless the army is drawn up and the regiment
                // has a set place or has fallen before.
                if (!_asDrawnUp || !(regiment.Set.HasValue || _fallen.ContainsKey(regiment.Id))) {
                    LayArcherPosts(regiment.Id);
                }
                else {
                    TakesItsPlace(block, in regiment);
                }
                block.Retired = _phase == ArmyPhase.Closing || _meleeGap < RescreenMetres;
                block.RetiredForHorse = false;
                return;
            }

            float from = Distance(regiment.Front, _anchor);
            // Before the fight, a regiment that HoldTheGround allows to join where it stands is
            // put straight into the line; any other is committed and left free with a fresh
            // advance.
            if (!_fightBegun && HoldTheGround.JoinsWhereItStands(from)) {
                // Close enough to join the line where it stands.
                JoinHere(block, in regiment, regiment.Set, regiment.SetFacing);
                return;
            }

            block.Committed = true;
            block.State = BlockState.Free;
            block.Advance = new AdvancingRegiment();
        }

        /// <summary>
        /// Returns the default value when no regiment has that id.
        /// </summary>
        private BrainRegiment OwnRegiment(int id) {
            foreach (BrainRegiment regiment in _own) {
                if (regiment.Id == id) {
                    return regiment;
                }
            }
            return default;
        }

        /// <summary>
        /// Covering regiments count as horse, and guards as reserve.
        /// </summary>
        private ArrayRole PartByWhatItIs(in BrainRegiment regiment) {
            if (regiment.Kind == ArrayKind.Archers) {
                return ArrayRole.Archers;
            }
            if (regiment.Kind == ArrayKind.Horse || Covers(in regiment)) {
                return ArrayRole.Horse;
            }
            return regiment.Guard ? ArrayRole.Reserve : ArrayRole.Front;
        }

        private void TakesItsPlace(Block block, in BrainRegiment regiment) {
            // When not drawn up, only the role is set, from the opening if the regiment was in it;
            // its place waits for the lay-out.
            if (!_asDrawnUp) {
                block.Role = OpenedAs(in regiment, out var kept) ? kept.Role : PartByWhatItIs(in regiment);
                return;
            }
            // A returning regiment gets back the place, facing, rear post and role its fallen
            // block had.
            if (_fallen.TryGetValue(regiment.Id, out Block old)) {
                block.Across = old.Across;
                block.Ahead = old.Ahead;
                block.FacingAcross = old.FacingAcross;
                block.FacingAhead = old.FacingAhead;
                block.RearAcross = old.RearAcross;
                block.RearAhead = old.RearAhead;
                block.StandFacing = old.StandFacing;
                block.Role = old.Role;
                return;
            }
            JoinHere(block, in regiment, regiment.Set, regiment.SetFacing);
        }

        /// <summary>Puts a regiment into the line: as drawn up, at the given place and facing,
        /// or else where it stands, facing forward.</summary>
        private void JoinHere(Block block, in BrainRegiment regiment, Spot? place = null, Spot? facing = null) {
            block.Assault = null;
            block.EdgeTask = null;
            block.StopsBacking();
            block.ArcherPost = null;
            if (_asDrawnUp) {
                block.State = BlockState.InLine;
                block.Advance = null;
                // A null place falls back to the regiment's front; a null facing is passed on and
                // SetItsPlace falls back to its set facing and then its facing.
                SetItsPlace(block, in regiment, place ?? regiment.Front, facing);
                block.Role = RoleAsDrawnUp(block, in regiment);
                // Archers joined this way are never retired and get their rear post laid at once.
                if (block.Role == ArrayRole.Archers) {
                    block.Retired = false;
                    block.RetiredForHorse = false;
                    LayItsRear(block, in regiment);
                }
            }
            else {
                Spot at = Minus(regiment.Front, _anchor);
                block.Across = Dot(at, Right);
                block.Ahead = Dot(at, _forward);
                block.FacingAcross = 0f;
                block.FacingAhead = 1f;
                block.State = BlockState.InLine;
                block.Advance = null;
                block.StandFacing = _forward;
            }
        }

        /// <summary>
        /// Converts a world spot into line coordinates from the anchor, Across along Right and
        /// Ahead along _forward; the facing is stored both ways, as unit vector and as its two line
        /// parts.
        /// </summary>
        private void SetItsPlace(Block block, in BrainRegiment regiment, Spot at, Spot? way = null) {
            Spot mine = Minus(at, _anchor);
            Spot facingAs = Unit(way ?? regiment.SetFacing ?? regiment.Facing);
            block.Across = Dot(mine, Right);
            block.Ahead = Dot(mine, _forward);
            block.FacingAcross = Dot(facingAs, Right);
            block.FacingAhead = Dot(facingAs, _forward);
            block.StandFacing = facingAs;
        }

        /// <summary>Which way the army was drawn up. His regiments were turned toward him, so
        /// the way they faced tells where they said he was. Weighted by men.</summary>
        private Spot WayItWasDrawnUp(Spot? toHim) {
            // Unit facings of foot regiments are summed weighted by men, and the sum is used only
            // if its length reaches a quarter of all the men. For example, 100 men facing each of
            // two perpendicular ways give a length of about 141, well over 50; 100 each facing
            // opposite ways give zero and fall back to the way to him or _forward.
            float weight = 0f, toward = 0f, up = 0f;
            foreach (BrainRegiment regiment in _own) {
                if (IsFoot(in regiment) && !TurnedAway(in regiment, toHim)) {
                    Spot facing = Unit(regiment.SetFacing ?? regiment.Facing);
                    weight += regiment.Men;
                    toward += facing.X * regiment.Men;
                    up += facing.Y * regiment.Men;
                }
            }
            if (weight > 0f && Math.Sqrt(toward * toward + up * up) >= weight * 0.25f) {
                return Unit(new Spot(toward, up));
            }
            return toHim ?? _forward;
        }

        /// <summary>
        /// Gives null when there is no enemy middle or it lies within 0.01 of the middle of our
        /// foot.
        /// </summary>
        private Spot? WayToTheEnemy() {
            Spot front = MiddleOfFoot();
            if (EnemyMiddle() is not Spot enemy || Distance(front, enemy) <= 0.01f) {
                return null;
            }
            return Toward(front, enemy);
        }

        /// <summary>Only a regiment turned more than sixty degrees away from him is left out of
        /// reading the line.</summary>
        private bool TurnedAway(in BrainRegiment regiment, Spot? toHim) => !_asDrawnUp && toHim is Spot way
            && Dot(Unit(regiment.SetFacing ?? regiment.Facing), way) < (float)Math.Cos(60 * Math.PI / 180.0);

        /// <summary>
        /// Measures each regiment's set place, or its front, along _forward from the middle of the
        /// foot and takes the furthest, preferring foot; with no regiments it returns the middle.
        /// </summary>
        private Spot FrontAsDrawnUp() {
            Spot middle = MiddleOfFoot();
            float topmost = float.MinValue, frontmost = float.MinValue;
            foreach (BrainRegiment regiment in _own) {
                float ahead = Dot(Minus(regiment.Set ?? regiment.Front, middle), _forward);
                frontmost = Math.Max(frontmost, ahead);
                if (IsFoot(in regiment)) {
                    topmost = Math.Max(topmost, ahead);
                }
            }
            float set = topmost != float.MinValue ? topmost : frontmost;
            return set == float.MinValue ? middle : Along(middle, _forward, set);
        }

        /// <summary>How much of this regiment's width stands behind other foot regiments.</summary>
        private float WidthBehindOthers(Block block, in BrainRegiment regiment) {
            // Another foot regiment counts only when this block is no more than three ahead of
            // that regiment's rear. Overlaps are summed one regiment at a time; for example, a
            // block at 0 and 40 wide spans -20 to 20, and one at 10 and 20 wide covers 20 of it.
            float left = block.Across - regiment.Width / 2f;
            float right = block.Across + regiment.Width / 2f;
            float covered = 0f;
            foreach (BrainRegiment other in _own) {
                if (other.Id != regiment.Id && IsFoot(in other) && _blocks.TryGetValue(other.Id, out Block b)
                    && block.Ahead <= b.Ahead - other.Depth + 3f) {
                    covered += Math.Max(0f, Math.Min(right, b.Across + other.Width / 2f)
                        - Math.Max(left, b.Across - other.Width / 2f));
                }
            }
            return covered;
        }

        private ArrayRole RoleAsDrawnUp(Block block, in BrainRegiment regiment) {
            if (regiment.Kind == ArrayKind.Archers) {
                return ArrayRole.Archers;
            }
            if (regiment.Kind == ArrayKind.Horse || Covers(in regiment)) {
                return ArrayRole.Horse;
            }
            float covered = WidthBehindOthers(block, in regiment);
            // A regiment with at least a quarter of its width behind other foot is reserve; for
            // example, 10 covered out of 40 is enough.
            return covered > 0f && covered >= regiment.Width * 0.25f ? ArrayRole.Reserve : ArrayRole.Front;
        }

        /// <summary>
        /// The rear post starts at the regiment's own place, and a regiment already mostly behind
        /// other foot keeps it.
        /// </summary>
        private void LayItsRear(Block block, in BrainRegiment regiment) {
            block.RearAcross = block.Across;
            block.RearAhead = block.Ahead;
            float covered = WidthBehindOthers(block, in regiment);
            if (covered > 0f && covered >= regiment.Width * 0.25f) {
                return;
            }
            // The walk goes back from the frontmost foot, lowering the rear to each back edge
            // while the next front lies within clearance of it. For example, depth 10 gives
            // clearance 26; fronts at 50, 40 and 0, each 12 or 10 deep, take the rear to 38, then
            // 28, and stop at 0, so RearAhead is the smaller of Ahead and 20.
            float clearance = regiment.Depth + 16f;
            var fronts = new List<(float Ahead, float Depth)>();
            float frontmost = float.MinValue;
            foreach (BrainRegiment other in _own) {
                if (IsFoot(in other) && _blocks.TryGetValue(other.Id, out Block b)) {
                    fronts.Add((b.Ahead, other.Depth));
                    frontmost = Math.Max(frontmost, b.Ahead);
                }
            }
            if (fronts.Count == 0) {
                return;
            }
            fronts.Sort((one, other) => other.Ahead.CompareTo(one.Ahead));
            float rear = frontmost;
            foreach ((float ahead, float depth) in fronts) {
                if (ahead <= rear - clearance) {
                    break;
                }
                rear = Math.Min(rear, ahead - depth);
            }
            block.RearAhead = Math.Min(block.Ahead, rear - 8f);
        }

        /// <summary>How close the gap between the lines is, and how fast it is shutting. The
        /// closing pace is smoothed over steps rather than read off one.</summary>
        private void ReadTheGaps() {
            _lineGap = GapAlong(_melee);
            float shooters = GapAlong(_shooters);
            _meleeGap = _melee.Count > 0 ? _lineGap : shooters;
            _lineGap = Math.Min(_lineGap, shooters);
            // Closing pace is the drop in gap per second, clamped to between 0 and 10, and
            // _closing moves ClosingShare of the way toward it. For example, a gap going from 60
            // to 50 over two seconds gives 5. A tick with no gap on either side stores MaxValue
            // and so skips the next update.
            if (_lineGap != float.MaxValue && _gapWas != float.MaxValue && _now > _gapAt) {
                float converging = Math.Max(0f, Math.Min(10f,
                    (_gapWas - _lineGap) / (_now - _gapAt)));
                _closing += (converging - _closing) * ClosingShare;
            }
            _gapWas = _lineGap;
            _gapAt = _now;

            // The nearest any of his bodies of four or more men, shooters aside, comes to our foot.
            _standGap = float.MaxValue;
            foreach (BrainRegiment mine in _own) {
                if (IsFoot(in mine)) {
                    AdvanceBody footMan = BodyOf(in mine);
                    foreach (AdvanceBody body in _bodies) {
                        if (body.Men >= 4 && !IsShooter(body)) {
                            _standGap = Math.Min(_standGap, RegimentAdvance.Gap(footMan, body));
                        }
                    }
                }
            }

            // With no enemy foot in sight and none to come, the army is at rest after ten seconds;
            // any returning enemy clears both at once.
            if (_melee.Count == 0 && _shooters.Count == 0 && _enemyToCome <= 0) {
                _noFootSince = float.IsNaN(_noFootSince) ? _now : _noFootSince;
            }
            else {
                _noFootSince = float.NaN;
                _atRest = false;
            }
            _atRest = _atRest || !float.IsNaN(_noFootSince) && _now - _noFootSince >= 10f;
        }

        /// <summary>
        /// Matches by id against this tick's shooters.
        /// </summary>
        private bool IsShooter(AdvanceBody body) {
            foreach (BrainEnemy enemy in _shooters) {
                if (enemy.Body.Id == body.Id) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>How close ahead of the line an enemy comes, counting only those within the
        /// line's frontage and not wholly behind it.</summary>
        private float GapAlong(List<BrainEnemy> enemies) {
            // Enemies beyond half the frontage plus 60 to either side are skipped, as are those
            // wholly behind the anchor; the gap is to the near edge and is negative when a body
            // overlaps the anchor's line.
            Spot across = Right;
            float line = Frontage() / 2f + 60f;
            float closest = float.MaxValue;
            foreach (BrainEnemy enemy in enemies) {
                Spot from = Minus(Centre(enemy.Body), _anchor);
                float ahead = Dot(from, _forward);
                float halfAhead = HalfAlong(enemy.Body, _forward);
                if (Math.Abs(Dot(from, across)) - HalfAlong(enemy.Body, across) > line
                    || ahead + halfAhead < 0f) {
                    continue;
                }
                closest = Math.Min(closest, ahead - halfAhead);
            }
            return closest;
        }

        /// <summary>The fight is over a man being struck, not an order going out.</summary>
        private void NoteTheFight() {
            // Between waves nothing can begin the fight.
            if (_betweenWaves) {
                return;
            }
            bool fighting = false;
            foreach (BrainRegiment regiment in _own) {
                fighting = fighting || regiment.Fighting && IsFoot(in regiment);
            }
            // With no foot of ours fighting, any melee enemy within eight of our foot still counts
            // as fighting.
            if (!fighting && _foot.Count > 0) {
                foreach (BrainEnemy attacker in _melee) {
                    foreach (BrainRegiment mine in _own) {
                        if (IsFoot(in mine) && RegimentAdvance.Gap(BodyOf(in mine), attacker.Body) <= 8f) {
                            fighting = true;
                            break;
                        }
                    }
                }
            }
            // Touching only a few of his men does not begin the fight, unless the lines are
            // closing and already within forty-five paces.
            if (fighting && !_fightBegun && !Defending && (_phase != ArmyPhase.Closing || _meleeGap > 45f)
                && NearEnemyMen() <= FootHere() * 0.15f) {
                fighting = false;
            }
            // An allied fight nearby counts too, unless its side is holding this army back.
            fighting = fighting || !_heldByItsSide && AlliedFightNearby();
            // Once begun, the fight stays begun, and the time of first contact is kept from the
            // first time.
            if (fighting) {
                _fightBegun = true;
                _hasFought = true;
                _firstContact = float.IsNaN(_firstContact) ? _now : _firstContact;
            }
        }

        /// <summary>Moves to a phase. An army held by its side does not close: from forming or
        /// standing it marches instead, and otherwise stays as it is.</summary>
        private void Go(ArmyPhase phase, float formingLimit = 45f) {
            // When held, closing turns into marching only from forming or standing; from any other
            // phase the call returns at once, leaving the phase, its start time and the fall count
            // untouched.
            if (phase == ArmyPhase.Closing && _heldByItsSide) {
                if (_phase != ArmyPhase.Forming && _phase != ArmyPhase.Standing) {
                    return;
                }
                phase = ArmyPhase.Marching;
            }
            _phase = phase;
            _phaseSince = _now;
            CountTheFallsAfresh();
            _formingLimit = formingLimit;
            // Falling back survives only a move to forming.
            _fallingBack = _fallingBack && phase == ArmyPhase.Forming;
            // Closing between waves without meeting him now counts as going for his arrows when
            // the line is in them or his foot are finished.
            if (phase == ArmyPhase.Closing) {
                _wentForHisArrows = _betweenWaves && !MeetsHimNow()
                    && (InHisArrows() || HisFootAreFinished());
                // Closing ends the between-waves state and any hold after forming.
                _betweenWaves = false;
                _holdsAfterForming = false;
            }
        }
    }
}
