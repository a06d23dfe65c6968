using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    // Moves the army: the line, its frame and the order each regiment gets (as in V2/ArmyBrain.3.cs and .4.cs).
    public sealed partial class ArmyBrain
    {
        /// <summary>The men-weighted middle of its own foot, or of every regiment when it has no
        /// foot of its own left; the anchor when it has nobody.</summary>
        Spot MiddleOfFoot()
        {
            float men = 0f, x = 0f, y = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                // Only its own foot count at first. The fallback below takes every regiment,
                // whatever its kind or owner.
                if (!IsFoot(regiment) || !regiment.Ours) continue;
                men += regiment.Men;
                x += regiment.Front.X * regiment.Men;
                y += regiment.Front.Y * regiment.Men;
            }

            if (men > 0f) return new Spot(x / men, y / men);

            foreach (BrainRegiment regiment in _own)
            {
                men += regiment.Men;
                x += regiment.Front.X * regiment.Men;
                y += regiment.Front.Y * regiment.Men;
            }

            return men > 0f ? new Spot(x / men, y / men) : _anchor;
        }

        /// <summary>Allies march with it, so the way is measured from the middle of both.</summary>
        bool SharesTheWay => !_alliesMarchApart && _allies != null && _allies.Count > 0;

        Spot MiddleOfSide(Spot own)
        {
            float men = 0f, x = 0f, y = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                // Here foot count whether its own or not, along with every ally body. _allies must
                // not be null, which SharesTheWay ensures.
                if (!IsFoot(regiment)) continue;
                men += regiment.Men;
                x += regiment.Front.X * regiment.Men;
                y += regiment.Front.Y * regiment.Men;
            }

            foreach (AdvanceBody body in _allies)
            {
                men += body.Men;
                x += body.Front.X * body.Men;
                y += body.Front.Y * body.Men;
            }

            return men <= 0f ? own : new Spot(x / men, y / men);
        }

        /// <summary>Where he is, this frame: his men weighted by how much further than the nearest
        /// of them they stand from the anchor.</summary>
        Spot? EnemyMiddle()
        {
            // Before the fight, this takes his melee if he has any, else his shooters.
            List<BrainEnemy> enemies = _hasFought ? StillInTheFight() : _melee.Count > 0 ? _melee : _shooters;
            float nearest = float.MaxValue;
            foreach (BrainEnemy enemy in enemies) nearest = Math.Min(nearest, Distance(enemy.Body.Front, _anchor));

            float total = 0f, x = 0f, y = 0f;
            foreach (BrainEnemy enemy in enemies)
            {
                // Each body counts by its men times e^(-extra/100), where extra is how much
                // further it stands than the nearest. The nearest gets the full factor of 1. One
                // 100 m further gets about 0.37, and one 300 m further about 0.05. The exponent is
                // never positive, so the factor stays above 0 and at most 1.
                float weight = enemy.Body.Men
                    * (float)Math.Exp(-(Distance(enemy.Body.Front, _anchor) - nearest) / 100f);

                total += weight;
                x += enemy.Body.Front.X * weight;
                y += enemy.Body.Front.Y * weight;
            }

            // With no enemy at all, nearest stays float.MaxValue and total stays zero, so this
            // returns null and callers skip turning.
            return total <= 0f ? (Spot?)null : new Spot(x / total, y / total);
        }

        /// <summary>The enemies still in the fight: his melee, and his shooters as well when they
        /// are more than twice his melee, leaving out anyone under a seventh of that strength.</summary>
        List<BrainEnemy> StillInTheFight()
        {
            int onTheGround = 0, away = 0;
            foreach (BrainEnemy enemy in _melee)
                if (GoingAway(enemy.Body.Id)) continue; else onTheGround += enemy.Body.Men;
            foreach (BrainEnemy enemy in _shooters)
                if (GoingAway(enemy.Body.Id)) continue; else away += enemy.Body.Men;
            // When everyone is going away, nobody would pass the filter, so the raw list is used
            // instead.
            if (onTheGround + away == 0)
                return _melee.Count > 0 ? _melee : _shooters;

            // True when his shooters number more than twice his melee, counting only bodies not
            // going away.
            bool overHalf = onTheGround < away * 0.5f;
            // Example: 400 melee and 1000 shooters give a floor of (400 + 1000) × 0.15 = 210 men.
            // With 800 melee the shooters are left out and the floor is 800 × 0.15 = 120.
            float atLeast = (overHalf ? onTheGround + away : onTheGround)
                * 0.15f;

            // _inTheFight is one shared buffer. The list returned is that same instance and is
            // refilled on the next call, so callers must not keep it across calls.
            _inTheFight.Clear();
            FillTheFight(_melee, atLeast);
            if (overHalf) FillTheFight(_shooters, atLeast);
            // If the floor left nobody, the same groups are taken again with no floor.
            if (_inTheFight.Count == 0)
            {
                FillTheFight(_melee, 0f);
                if (overHalf) FillTheFight(_shooters, 0f);
            }

            return _inTheFight;
        }

        void FillTheFight(List<BrainEnemy> enemies, float atLeast)
        {
            foreach (BrainEnemy enemy in enemies)
            {
                if (GoingAway(enemy.Body.Id)) continue;
                // A body of exactly atLeast men is kept.
                if (enemy.Body.Men < atLeast) continue;

                _inTheFight.Add(enemy);
            }
        }

        List<ArrayRegiment> Regiments() => DefensiveArray.StandingRegiments(_own);

        /// <summary>Puts every regiment into the slot it belongs in, relative to _anchor and the
        /// front.</summary>
        void LayOut(
            IReadOnlyList<ArrayRegiment> regiments,
            IReadOnlyDictionary<int, ArrayRole> roles,
            Spot centre,
            Spot forward,
            int anchoredSide,
            bool keepReserve = false)
        {
            _anchor = centre;
            _forward = Unit(forward);
            _anchoredSide = anchoredSide;
            Spot right = Right;
            foreach (ArrayPlace place in DefensiveArray.Lay(
                regiments,
                roles,
                centre,
                _forward,
                anchoredSide,
                archersAhead: true,
                _standsTight && Stand?.Over != true ? 4f : 6f,
                ArchersForwardNow))
            {
                if (!_blocks.TryGetValue(place.Id, out Block block))
                {
                    block = new Block(place.Id);
                    _blocks[place.Id] = block;
                }

                block.Role = place.Role;
                // A split passed in keeps his own orders to Reserve for himself.
                if (keepReserve && place.Role == ArrayRole.Reserve) continue;

                // Offsets are kept in the line's own frame, across to its right and ahead along
                // its facing, so blocks move and turn with the anchor. Example: a place 10 m right
                // and 5 m ahead gives Across 10 and Ahead 5.
                Spot offset = Minus(place.Place, centre);
                block.Across = Dot(offset, right);
                block.Ahead = Dot(offset, _forward);
                block.FacingAcross = Dot(place.Facing, right);
                block.FacingAhead = Dot(place.Facing, _forward);
                block.StandFacing = place.Facing;
            }

            foreach (ArrayPlace behind in DefensiveArray.LayArchersBehind(
                regiments,
                roles,
                centre,
                _forward,
                anchoredSide))
            {
                Spot offset = Minus(behind.Place, centre);
                // The indexer throws unless Lay above gave this id a block.
                Block block = _blocks[behind.Id];
                block.RearAcross = Dot(offset, right);
                block.RearAhead = Dot(offset, _forward);
            }

            foreach (ArrayRegiment regiment in regiments)
            {
                // StartMen is recorded once. Zero means not yet set, so a regiment first laid out
                // with no men is recorded again later.
                if (_blocks[regiment.Id].StartMen != 0) continue;
                _blocks[regiment.Id].StartMen = regiment.Men;
            }
        }

        /// <summary>How far forward the archers stand this frame, in metres. Zero unless the line
        /// stands tight and its stand is not over.</summary>
        float ArchersForwardNow => _standsTight && Stand?.Over != true ? _archersForward : 0f;

        /// <summary>Sends the archers behind the line while the enemy's melee is nearer than
        /// RescreenMetres.</summary>
        void ScreenIfThereIsTime()
        {
            foreach (Block block in _blocks.Values)
            {
                if (block.Role != ArrayRole.Archers) continue;
                // Each call re-decides every archer block by the melee gap alone and clears the
                // horse flag.
                block.Retired = _meleeGap < RescreenMetres;
                block.RetiredForHorse = false;
            }
        }

        float Frontage()
        {
            float left = float.MaxValue;
            float right = float.MinValue;
            foreach (BrainRegiment regiment in _own)
            {
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.Role != ArrayRole.Infantry) continue;

                left = Math.Min(left, block.Across - regiment.Width / 2f);
                right = Math.Max(right, block.Across + regiment.Width / 2f);
            }

            // Example: infantry at −20, 10 wide, and at +30, 20 wide, span −25 to 40, a frontage
            // of 65. With no infantry it is 0.
            return left == float.MaxValue ? 0f : right - left;
        }

        void MoveTheLine(float seconds)
        {
            Spot origin = _anchor;
            _speed = 0f;
            _followsTheFight = false;

            MostBehind = FurthestBehind();

            // Any frame where these conditions fail drops the turn, so the next turn must again
            // reach twenty degrees before it starts.
            _comingRound = _comingRound
                && Defending
                && !_fightBegun
                && !_asDrawnUp
                && !_whereItStood
                && _standGap > 150f;

            if (Defending && !_fightBegun && !_asDrawnUp && !_whereItStood && _standGap > 150f)
                KeepFacingHim(seconds);

            switch (_phase)
            {
                case ArmyPhase.Marching:
                    // Under his arrows the march is never slowed for its own stragglers.
                    float ease = InHisArrows() ? 1f : Eases();
                    Wheel(seconds * ease);
                    // With no enemy the line only wheels and does not move.
                    if (_melee.Count == 0 && _shooters.Count == 0) break;

                    _speed = Pace() * ease;
                    // Stops the anchor StopGap short of his line when it halts to shoot. The limit
                    // is clamped at zero, so it never moves the anchor backwards.
                    float limit = _lineGap == float.MaxValue || !HaltsToShoot()
                        ? float.MaxValue
                        : Math.Max(0f, _lineGap - StopGap());
                    if (AnyoneStillInTheLine())
                        limit = Math.Min(limit, Math.Max(0f, 12f + ForemostOfTheLine()));
                    _anchor = Along(_anchor, _forward, Math.Min(_speed * seconds, limit));
                    break;

                case ArmyPhase.Standing:
                    if (!Defending && !_whereItStood) Wheel(seconds);
                    break;

                case ArmyPhase.Closing:
                    if (AnyoneStillInTheLine())
                    {
                        _speed = Pace();
                        float climb = Math.Max(0f, 12f + ForemostOfTheLine());
                        _anchor = Along(_anchor, _forward, Math.Min(_speed * seconds, climb));
                        break;
                    }

                    _followsTheFight = true;
                    FollowTheFight(seconds);
                    break;
            }

            _lineAdvanceMetres = Dot(Minus(_anchor, origin), _forward);
            _frameSpeed = seconds > 0f ? _lineAdvanceMetres / seconds : 0f;
        }

        /// <summary>Starts turning the anchor once he is twenty degrees off it, and keeps turning
        /// until he is within three.</summary>
        void KeepFacingHim(float seconds)
        {
            if (EnemyMiddle() is not Spot him || Distance(_anchor, him) < 1f) return;

            Spot from = SharesTheWay ? MiddleOfSide(_anchor) : _anchor;
            Spot level = Toward(from, him);
            // Atan2 of the cross and dot products gives the angle between the two without either
            // needing unit length. Its absolute value lies between 0 and 180 degrees.
            double degrees = Math.Abs(Math.Atan2(
                _forward.X * level.Y - _forward.Y * level.X,
                Dot(_forward, level))) * 180d / Math.PI;
            // Starting at twenty degrees but stopping only under three keeps the facing from
            // flickering around a single threshold.
            _comingRound = degrees >= (_comingRound ? 3f : 20f);
            if (_comingRound)
                Wheel(seconds);
        }

        bool StillLockingShields()
        {
            if (!_runsToItsGround || _settled || !Formed()) return false;
            // The six seconds count from the first frame it is found formed.
            _formedAt = float.IsNaN(_formedAt) ? _now : _formedAt;
            return _now - _formedAt < 6f;
        }

        /// <summary>There is an enemy, and one of its own infantry is still in the line.</summary>
        bool AnyoneStillInTheLine()
        {
            if (_melee.Count == 0 && _shooters.Count == 0) return false;
            foreach (BrainRegiment regiment in _own)
            {
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.Role != ArrayRole.Infantry) continue;
                if (block.State != BlockState.InLine) continue;
                if (!regiment.Ours || regiment.Held || regiment.Fighting) continue;
                return true;
            }
            return false;
        }

        /// <summary>How far ahead of the anchor the foremost infantry still in the line stands.</summary>
        float ForemostOfTheLine()
        {
            // Returns float.MinValue when nobody passes. Its filters must match
            // AnyoneStillInTheLine, since callers only use it after that returned true. If they
            // drift apart, 12 + MinValue clamps to 0 and the line halts.
            float foremost = float.MinValue;
            foreach (BrainRegiment regiment in _own)
            {
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.Role != ArrayRole.Infantry) continue;
                if (block.State != BlockState.InLine) continue;
                if (!regiment.Ours || regiment.Held || regiment.Fighting) continue;

                foremost = Math.Max(foremost, Dot(Minus(regiment.Front, _anchor), _forward));
            }
            return foremost;
        }

        /// <summary>Moves the anchor towards the men-weighted front of its infantry, no faster
        /// than its slowest foot.</summary>
        void FollowTheFight(float seconds)
        {
            float total = 0f;
            float weighted = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.Role != ArrayRole.Infantry) continue;

                float ahead = Dot(Minus(regiment.Front, _anchor), _forward);
                // Infantry more than 80 m behind the anchor are left out, so they do not drag it
                // back.
                if (ahead < -80f) continue;

                total += regiment.Men;
                weighted += ahead * regiment.Men;
            }

            if (total <= 0f) return;

            float slowest = float.MaxValue;
            foreach (BrainRegiment regiment in _own)
            {
                if (!IsFoot(regiment) || regiment.Pace <= 0.1f) continue;
                slowest = Math.Min(slowest, regiment.Pace);
            }

            // If no foot has a pace above 0.1, the step is zero and the anchor stays put.
            float step = slowest == float.MaxValue ? 0f : slowest * seconds;
            // The move is clamped to plus or minus slowest × seconds, so the anchor can also step
            // back. Example: a men-weighted front 10 m ahead, slowest foot at 1.5 m/s and a 0.5 s
            // frame move it 0.75 m.
            _anchor = Along(_anchor, _forward, Math.Max(-step, Math.Min(step, weighted / total)));
        }

        /// <summary>Turns the anchor towards him, or towards its side's own forward while its side
        /// holds it, no more than two degrees each way per second, unless it is already within
        /// three degrees.</summary>
        void Wheel(float seconds)
        {
            // Even when held by its side, it only turns if there is an enemy more than 1 m from
            // the anchor.
            if (EnemyMiddle() is not Spot him || Distance(_anchor, him) < 1f) return;

            Spot from = SharesTheWay ? MiddleOfSide(_anchor) : _anchor;
            Spot target = _heldByItsSide
                ? _side.LevelForward
                : Toward(from, him);
            double off = Math.Atan2(
                _forward.X * target.Y - _forward.Y * target.X,
                Dot(_forward, target)) * 180d / Math.PI;
            // Under three degrees it does not turn, so a nearly level line is left alone.
            if (Math.Abs(off) < 3d) return;

            // Example: a 0.25 s frame turns at most 0.5 degrees.
            float cap = 2f * seconds;
            double turn = Math.Max(-cap, Math.Min(cap, off)) * Math.PI / 180d;
            float cos = (float)Math.Cos(turn);
            float sin = (float)Math.Sin(turn);
            // This rotates the facing by turn radians. Unit renormalizes it so rounding does not
            // change its length over many frames.
            _forward = Unit(new Spot(
                _forward.X * cos - _forward.Y * sin,
                _forward.X * sin + _forward.Y * cos));
        }

        /// <summary>He is well off it.</summary>
        bool EnemyIsWellOffItsWay()
        {
            if (EnemyMiddle() is not Spot him || Distance(_anchor, him) < 1f) return false;

            Spot from = SharesTheWay ? MiddleOfSide(_anchor) : _anchor;
            return Dot(_forward, Toward(from, him)) < WellOffItsWayCosine;
        }

        float Pace()
        {
            float slowest = float.MaxValue;
            foreach (BrainRegiment regiment in _own)
            {
                if (!IsFoot(regiment)) continue;
                if (!regiment.Ours || regiment.Fighting || regiment.Held) continue;
                // Regiments at 0.1 or slower are ignored so a stopped regiment does not halt the
                // line. With none left, Pace is 0 and the line stands.
                if (regiment.Pace <= 0.1f) continue;
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.State != BlockState.InLine) continue;
                if (block.Retired) continue;   // must not hold the whole line

                slowest = Math.Min(slowest, regiment.Pace);
            }

            return slowest == float.MaxValue ? 0f : slowest;
        }

        /// <summary>Slows the march by up to three tenths while one of its own, no more than
        /// fifteen metres behind its place, is still more than three behind it.</summary>
        float Eases()
        {
            float furthest = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                if (!regiment.Ours || regiment.Held || regiment.Fighting || Covers(regiment)) continue;
                if (!IsFoot(regiment) && regiment.Kind != ArrayKind.Archers) continue;
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.State != BlockState.InLine || block.Retired) continue;

                float behind = BehindItsPlace(block, regiment);
                // Stragglers more than 15 m back are ignored here, so one lost regiment cannot
                // slow the march for good.
                if (behind <= 15f) furthest = Math.Max(furthest, behind);
            }

            if (furthest <= 3f) return 1f;

            SlowedForItsOwn++;
            // Example: furthest 6 m behind gives 1 − 0.3 × 0.5 = 0.85. At 9 m or more it gives
            // 0.7.
            return 1f - 0.3f * Math.Min(1f, (furthest - 3f) / 6f);
        }

        float FurthestBehind()
        {
            float furthest = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                if (!regiment.Ours || regiment.Held || regiment.Fighting) continue;
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.State != BlockState.InLine || block.Retired) continue;

                furthest = Math.Max(furthest, BehindItsPlace(block, regiment));
            }
            return furthest;
        }

        /// <summary>How far the regiment's front is behind its place, no more than the room foot
        /// has behind its own.</summary>
        float BehindItsPlace(Block block, in BrainRegiment regiment)
        {
            float behind = Dot(Minus(PlaceOf(block), regiment.Front), _forward);
            if (!IsFoot(regiment) || !(RoomBehindItsOwn(block, regiment) is float room)) return behind;

            // Only a positive lag is capped by the room. A front ahead of its place passes through
            // as a negative value.
            return Math.Min(behind, Math.Max(0f, room));
        }

        /// <summary>Gives one regiment its order for this frame.</summary>
        void Order(Block block, in BrainRegiment regiment)
        {
            // Within 5 m of where it last stood and not fighting, time stood accumulates. Each
            // frame adds at most 2 s, so a long gap between orders cannot jump the count.
            if (block.StoodAt is Spot stood && !regiment.Fighting && !(Distance(stood, regiment.Front) > 5f))
            {
                block.StoodFor += Math.Max(0f, Math.Min(2f, _now - block.StoodSeenAt));
            }
            else
            {
                block.StoodAt = regiment.Front;
                block.StoodFor = 0f;
            }

            block.StoodSeenAt = _now;
            // GoesInAt lasts one frame: it is moved to WentInAt and reset to -1 here.
            block.WentInAt = block.GoesInAt;
            block.GoesInAt = -1;
            // NaN marks that no refusal is pending.
            if (regiment.Fighting || block.State == BlockState.Charging) block.RefusedSince = float.NaN;

            if (block.FootHandoffTarget >= 0
                && (!regiment.Ours
                    || regiment.Held
                    || regiment.Fighting
                    || _asDrawnUp
                    || !IsFoot(regiment)
                    || Covers(regiment)
                    || block.Role != ArrayRole.Reserve
                    || block.EdgeTask != null
                    || _betweenWaves
                    || block.BreaksOff
                    || block.ClashTarget >= 0
                    || !FootTarget(block.FootHandoffTarget).HasValue))
                ClearFootHandoff(block);

            // A regiment not its own drops its tasks but keeps its given place and facing, so it
            // can be joined back there once it returns.
            if (!regiment.Ours)
            {
                block.ApproachTarget = -1;
                block.EdgeTask = null;
                block.StopsBacking();
                block.ArcherPost = null;
                ShootsNoLonger(block);
                block.HasGiven = false;
                block.Handed = true;
                block.HisPlace = regiment.Set;
                block.HisFacing = regiment.SetFacing;
                return;
            }

            // Runs once, on the first frame it is its own again.
            if (block.Handed)
            {
                block.Handed = false;
                JoinHere(block, regiment, block.HisPlace, block.HisFacing);
            }

            if (regiment.Held)
            {
                block.ApproachTarget = -1;
                return;
            }

            if (regiment.Fighting && _betweenWaves && !block.BreaksOff && ItsEnemyIsLeaving(regiment))
                LetOut(block);

            if (block.BreaksOff)
            {
                Spot place = PlaceOf(block);
                // A regiment breaking off walks back to its place for up to 45 s, while it is more
                // than 8 m off and the line is not closing. After that the flag clears and it
                // takes its ordinary order this same frame.
                if (_phase != ArmyPhase.Closing && _now - block.BrokeOffAt < 45f && Distance(regiment.Front, place) > 8f)
                {
                    block.State = BlockState.InLine;
                    Emit(block, ArmyOrderKind.Move, place, FacingOf(block), false, -1, true, null, false, 0f, false);
                    return;
                }

                block.BreaksOff = false;
            }

            if (regiment.Fighting)
            {
                block.ApproachTarget = -1;
                block.EdgeTask = null;
                block.StopsBacking();
                block.State = BlockState.Fought;
                block.Advance = null;
                block.HasGiven = false;
                block.GoesAnyway = false;
                return;
            }

            // A clashing approach plan overrides every order below.
            if (_approaches.TryGetValue(regiment.Id, out InfantryApproachPlan plan)
                && plan.Stage == InfantryApproachStage.Clashing)
            {
                Emit(block, ArmyOrderKind.Move, plan.Place, plan.Facing, false, -1, false,
                    Distance(regiment.Front, plan.Place) > 0.01f, false, 0f, false);
                return;
            }

            if (Covers(regiment))
            {
                OrderCover(block, regiment);
                return;
            }

            // Champions and guard are freed only once, and only when nobody needs covering.
            if (!_anyoneToCover
                && (regiment.Champions || regiment.Guard)
                && block.State == BlockState.InLine
                && !block.Committed)
            {
                block.Committed = true;
                Free(block);
            }

            if (_atRest)
            {
                ShootsNoLonger(block);
                // At rest, every regiment charges, with a default spot and the line's facing.
                Emit(block, ArmyOrderKind.Charge, default(Spot), _forward, false, -1, false, null, false, 0f, false);
                return;
            }

            if (block.Role == ArrayRole.Archers)
            {
                if (regiment.Kind == ArrayKind.Archers)
                {
                    OrderArchers(block, regiment);
                    return;
                }

                // Foot holding an archer slot become committed reserve. When drawn up, they keep
                // the slot they stood in as ArcherPost. They then fall through to the stand or
                // attack orders.
                if (_asDrawnUp)
                    block.ArcherPost = new BrainPost(block.Across, block.Ahead, block.FacingAcross, block.FacingAhead);
                ShootsNoLonger(block);
                block.Role = ArrayRole.Reserve;
                block.Committed = true;
            }

            if (Defending)
            {
                OrderOnTheStand(block, regiment);
                return;
            }

            OrderOnTheAttack(block, regiment);
        }

        private (Spot Centre, Spot Forward) FrameOfWhatIsLeft()
        {
            (Spot centre, Spot forward) = FrameAt(MiddleOfFoot());
            return (ClearOfHisEntry(centre, forward), forward);
        }

        private (Spot Centre, Spot Forward) FrameAt(Spot centre)
        {
            Spot forward = _forward;
            Spot? enemy = EnemyMiddle();
            if (enemy.HasValue && Distance(centre, enemy.Value) > 0.01f)
                forward = Toward(SharesTheWay ? MiddleOfSide(centre) : centre, enemy.Value);
            return (centre, forward);
        }

        /// <summary>
        /// Keeps <paramref name="at"/> clear of where his men still to come will
        /// enter the field, when the army lets them come.
        /// </summary>
        private Spot ClearOfHisEntry(Spot at, Spot forward)
        {
            if (!LetsThemCome(_tactics) || _enemyToCome <= 0) return at;
            Spot? entry = _enemyEntry ?? _enemyStart;
            if (!entry.HasValue) return at;
            float ahead = Dot(Minus(entry.Value, at), forward);
            // Moves only when his entry lies ahead and nearer than EntryClearMetres. It pulls back
            // so the entry ends up exactly that far ahead.
            if (!(ahead > 0f && ahead < EntryClearMetres)) return at;
            return Along(at, forward, ahead - EntryClearMetres);
        }

        private (Spot Centre, Spot Forward) FrameFromHere()
        {
            Spot middle = MiddleOfFoot();
            Spot forward = _forward;
            Spot? enemy = EnemyMiddle();
            if (enemy.HasValue && Distance(middle, enemy.Value) > 0.01f)
                forward = Toward(SharesTheWay ? MiddleOfSide(middle) : middle, enemy.Value);
            float front = float.MinValue;
            foreach (BrainRegiment r in _own)
                if (IsFoot(r) && r.Ours)
                    front = Math.Max(front, Dot(Minus(r.Front, middle), forward));
            // With no foot of ours here, the frame is centred on the foot's middle.
            return (front == float.MinValue ? middle : Along(middle, forward, front), forward);
        }
    }
}
