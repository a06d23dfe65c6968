/*
 * Steers the army as a whole: it moves and turns an anchor spot and a forward direction, lays each
 * regiment's block out as offsets across and ahead of that anchor, and gives each regiment its
 * order for the frame. MoveTheLine advances or wheels the anchor by phase, limited by the pace of
 * the slowest foot still in line and by how far ahead of the anchor that line stands. Order sends
 * each regiment down a chain of cases. Archers go through OrderArchers, which moves them forward
 * to shoot, steps them up, or pulls them behind their foot. Several helpers fill shared lists
 * (_inTheFight, _friends) that are cleared on every call, so the results are only good until the
 * next call.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield.V2
{
    /// <summary>Moves the army.</summary>
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>The men-weighted middle of its own foot, or of every regiment when it has no
        /// foot of its own left; the anchor when it has nobody.</summary>
        Spot MiddleOfFoot()
        {
            // Two passes: first only its own foot, each front weighted by its men. For example,
            // 100 men at x=0 and 300 at x=40 give x=30.
            float men = 0f, x = 0f, y = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                if (!IsFoot(regiment) || !regiment.Ours) continue;
                men += regiment.Men;
                x += regiment.Front.X * regiment.Men;
                y += regiment.Front.Y * regiment.Men;
            }

            // The second pass starts from these totals. It is reached only when they summed to no
            // men, so it effectively counts every regiment from scratch, ours or not.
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

        /// <summary>
        /// Used only when SharesTheWay holds. It pools the men-weighted fronts of every foot
        /// regiment, including ones not ours, with every ally body, and falls back to the given
        /// spot when no men are counted.
        /// </summary>
        Spot MiddleOfSide(Spot own)
        {
            float men = 0f, x = 0f, y = 0f;
            foreach (BrainRegiment regiment in _own)
            {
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
            // Before the fight it uses all his melee, or his shooters when he has no melee. After
            // it, StillInTheFight narrows the set. An empty set gives no weight at all, so the
            // result is null.
            List<BrainEnemy> enemies = _hasFought ? StillInTheFight() : _melee.Count > 0 ? _melee : _shooters;
            float nearest = float.MaxValue;
            // The nearest distance is the baseline, so the nearest body always gets its full men
            // as weight.
            foreach (BrainEnemy enemy in enemies) nearest = Math.Min(nearest, Distance(enemy.Body.Front, _anchor));

            float total = 0f, x = 0f, y = 0f;
            foreach (BrainEnemy enemy in enemies)
            {
                // The weight falls off by e for every 100 m beyond the nearest. For example, with
                // the nearest at 200 m, a body at 300 m counts about 0.37 of its men, and one at
                // 500 m about 0.05.
                float weight = enemy.Body.Men
                    * (float)Math.Exp(-(Distance(enemy.Body.Front, _anchor) - nearest) / 100f);

                total += weight;
                x += enemy.Body.Front.X * weight;
                y += enemy.Body.Front.Y * weight;
            }

            return total <= 0f ? (Spot?)null : new Spot(x / total, y / total);
        }

        /// <summary>The enemies still in the fight: his melee, and his shooters as well when they
        /// are more than twice his melee, leaving out anyone under a seventh of that strength.</summary>
        List<BrainEnemy> StillInTheFight()
        {
            // Bodies that are going away add nothing to either total.
            int onTheGround = 0, away = 0;
            foreach (BrainEnemy enemy in _melee)
                if (GoingAway(enemy.Body.Id)) continue; else onTheGround += enemy.Body.Men;
            foreach (BrainEnemy enemy in _shooters)
                if (GoingAway(enemy.Body.Id)) continue; else away += enemy.Body.Men;
            // When everything is going away, it hands back the raw melee list, or the shooters,
            // rather than an empty set.
            if (onTheGround + away == 0)
                return _melee.Count > 0 ? _melee : _shooters;

            // True when his shooters outnumber twice his melee. For example, 200 melee against 600
            // shooters gives 200 < 300, so the shooters count too, and the bar is (200 + 600) ×
            // 0.15 = 120 men.
            bool overHalf = onTheGround < away * 0.5f;
            float atLeast = (overHalf ? onTheGround + away : onTheGround)
                * 0.15f;

            // _inTheFight is reused on every call, so the list returned last time is emptied here.
            _inTheFight.Clear();
            FillTheFight(_melee, atLeast);
            if (overHalf) FillTheFight(_shooters, atLeast);
            // If the bar left nobody, it refills with no bar, so a side of small bodies still has
            // a middle.
            if (_inTheFight.Count == 0)
            {
                FillTheFight(_melee, 0f);
                if (overHalf) FillTheFight(_shooters, 0f);
            }

            return _inTheFight;
        }

        /// <summary>
        /// Adds to the shared _inTheFight each enemy not going away and with at least the given
        /// men. Duplicates are possible only if the same body is in both lists.
        /// </summary>
        void FillTheFight(List<BrainEnemy> enemies, float atLeast)
        {
            foreach (BrainEnemy enemy in enemies)
            {
                if (GoingAway(enemy.Body.Id)) continue;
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
            // The anchor, forward and side are stored before any offset is taken, so every block's
            // Across and Ahead are measured in the new frame.
            _anchor = centre;
            _forward = Unit(forward);
            _anchoredSide = anchoredSide;
            Spot right = Right;
            // Passes 4 rather than 6 while the line stands tight and its stand is not over, the
            // same condition ArchersForwardNow uses.
            foreach (ArrayPlace place in DefensiveArray.Lay(
                regiments,
                roles,
                centre,
                _forward,
                anchoredSide,
                sheltered: true,
                _standsTight && Stand?.Over != true ? 4f : 6f,
                ArchersForwardNow))
            {
                // Blocks are created once per regiment id and kept, so their state (retirement,
                // timers, handoffs) survives a new layout.
                if (!_blocks.TryGetValue(place.Id, out Block block))
                {
                    block = new Block(place.Id);
                    _blocks[place.Id] = block;
                }

                // The role is updated even for a kept reserve, so only its slot geometry is left
                // untouched.
                block.Role = place.Role;
                // A split passed in keeps his own orders to Reserve for himself.
                if (keepReserve && place.Role == ArrayRole.Reserve) continue;

                // Each slot and facing is projected onto the right and forward axes. The block
                // keeps frame-relative numbers that follow the anchor as it moves and turns.
                Spot offset = Minus(place.Place, centre);
                block.Across = Dot(offset, right);
                block.Ahead = Dot(offset, _forward);
                block.FacingAcross = Dot(place.Facing, right);
                block.FacingAhead = Dot(place.Facing, _forward);
                block.StandFacing = place.Facing;
            }

            // Rear slots for archers are stored alongside their forward slots. Each id here must
            // already have a block from the loop above.
            foreach (ArrayPlace behind in DefensiveArray.LayArchersBehind(
                regiments,
                roles,
                centre,
                _forward,
                anchoredSide))
            {
                Spot offset = Minus(behind.Place, centre);
                Block block = _blocks[behind.Id];
                block.RearAcross = Dot(offset, right);
                block.RearAhead = Dot(offset, _forward);
            }

            // StartMen is written only while it is still zero, so it holds the strength at the
            // first layout that saw the regiment with men.
            foreach (ArrayRegiment regiment in regiments)
            {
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
            // Every archer block is reset on each call. It is retired only while his melee is
            // inside RescreenMetres, and any retirement for horse is dropped.
            foreach (Block block in _blocks.Values)
            {
                if (block.Role != ArrayRole.Archers) continue;
                block.Retired = _meleeGap < RescreenMetres;
                block.RetiredForHorse = false;
            }
        }

        /// <summary>
        /// The across-extent of all infantry blocks, using each regiment's width about its slot
        /// centre. For example, slots at −10 and +30, each 20 wide, span −20 to 40, which is 60.
        /// With no infantry it gives 0.
        /// </summary>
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

            return left == float.MaxValue ? 0f : right - left;
        }

        void MoveTheLine(float seconds)
        {
            // The start point is kept so the frame's real advance along the forward can be
            // measured at the end, whatever branch moved the anchor.
            Spot origin = _anchor;
            _speed = 0f;
            _followsTheFight = false;

            // MostBehind is refreshed every frame before any movement.
            MostBehind = FurthestBehind();

            // Coming round can only carry over while every condition for keeping facing him still
            // holds. Otherwise it is cleared here, even though KeepFacingHim is not called.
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
                    // Inside his arrows the march is never eased for stragglers. The wheel is
                    // scaled by the same ease, so turning slows with the march.
                    float ease = InHisArrows() ? 1f : Eases();
                    Wheel(seconds * ease);
                    // With no enemy seen, the army may still wheel but does not advance.
                    if (_melee.Count == 0 && _shooters.Count == 0) break;

                    _speed = Pace() * ease;
                    // When it halts to shoot and the gap to his line is known, the advance stops
                    // StopGap short of him, never going backwards.
                    float limit = _lineGap == float.MaxValue || !HaltsToShoot()
                        ? float.MaxValue
                        : Math.Max(0f, _lineGap - StopGap());
                    // This keeps the anchor no more than 12 m ahead of the foremost infantry still
                    // in line. For example, with that front 5 m behind the anchor, the limit is 7
                    // m.
                    if (AnyoneStillInTheLine())
                        limit = Math.Min(limit, Math.Max(0f, 12f + ForemostOfTheLine()));
                    _anchor = Along(_anchor, _forward, Math.Min(_speed * seconds, limit));
                    break;

                case ArmyPhase.Standing:
                    // A standing attacker still turns towards him, while a defender or a line held
                    // where it stood does not.
                    if (!Defending && !_whereItStood) Wheel(seconds);
                    break;

                case ArmyPhase.Closing:
                    // While infantry are still in line, the anchor closes like a march at full
                    // pace under the same 12 m limit. Once none are left, it follows where the
                    // fight is.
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

            // Measured along the new forward, so turning alone gives no advance. A zero-length
            // frame reports a speed of 0 rather than dividing by zero.
            _lineAdvanceMetres = Dot(Minus(_anchor, origin), _forward);
            _frameSpeed = seconds > 0f ? _lineAdvanceMetres / seconds : 0f;
        }

        /// <summary>Starts turning the anchor once he is twenty degrees off it, and keeps turning
        /// until he is within three.</summary>
        void KeepFacingHim(float seconds)
        {
            // It does nothing with no enemy middle or when he stands on the anchor, where the
            // direction would be meaningless.
            if (EnemyMiddle() is not Spot him || Distance(_anchor, him) < 1f) return;

            Spot from = SharesTheWay ? MiddleOfSide(_anchor) : _anchor;
            Spot level = Toward(from, him);
            // The atan2 of the cross and dot products gives the signed angle between forward and
            // the way to him. Only its size is used here.
            double degrees = Math.Abs(Math.Atan2(
                _forward.X * level.Y - _forward.Y * level.X,
                Dot(_forward, level))) * 180d / Math.PI;
            // Hysteresis: once turning, it keeps on until within 3 degrees, and it only starts
            // again at 20 degrees. This stops it from flickering around a single threshold.
            _comingRound = degrees >= (_comingRound ? 3f : 20f);
            if (_comingRound)
                Wheel(seconds);
        }

        bool StillLockingShields()
        {
            // Only a line that runs to its ground, is not yet settled and is formed can still be
            // locking shields.
            if (!_runsToItsGround || _settled || !Formed()) return false;
            // The first formed frame is stamped once, and the six seconds count from there.
            _formedAt = float.IsNaN(_formedAt) ? _now : _formedAt;
            return _now - _formedAt < 6f;
        }

        /// <summary>There is an enemy, and one of its own infantry is still in the line.</summary>
        bool AnyoneStillInTheLine()
        {
            // With no enemy at all, this answers false even if infantry stand in line.
            if (_melee.Count == 0 && _shooters.Count == 0) return false;
            // These filters match ForemostOfTheLine exactly. So when this returns true, that
            // method finds a regiment and gives a finite value rather than float.MinValue.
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
            // With no qualifying regiment, it gives float.MinValue. Callers check
            // AnyoneStillInTheLine first.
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
            // The men-weighted mean of how far ahead of the anchor its infantry stand. Any more
            // than 80 m behind are left out so stragglers do not drag it back.
            float total = 0f;
            float weighted = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.Role != ArrayRole.Infantry) continue;

                float ahead = Dot(Minus(regiment.Front, _anchor), _forward);
                if (ahead < -80f) continue;

                total += regiment.Men;
                weighted += ahead * regiment.Men;
            }

            if (total <= 0f) return;

            // The step is capped by the slowest foot with a real pace. With no such foot, the step
            // is 0 and the anchor stays put.
            float slowest = float.MaxValue;
            foreach (BrainRegiment regiment in _own)
            {
                if (!IsFoot(regiment) || regiment.Pace <= 0.1f) continue;
                slowest = Math.Min(slowest, regiment.Pace);
            }

            float step = slowest == float.MaxValue ? 0f : slowest * seconds;
            // The weighted offset is clamped to ±step. For example, a mean of 5 m ahead with
            // slowest pace 1.2 and 1 s gives 1.2 m forward, and −0.5 m moves it back half a metre.
            _anchor = Along(_anchor, _forward, Math.Max(-step, Math.Min(step, weighted / total)));
        }

        /// <summary>Turns the anchor towards him, or towards its side's own forward while its side
        /// holds it, no more than two degrees each way per second, unless it is already within
        /// three degrees.</summary>
        void Wheel(float seconds)
        {
            // Even when held by its side, it will not turn without an enemy middle.
            if (EnemyMiddle() is not Spot him || Distance(_anchor, him) < 1f) return;

            Spot from = SharesTheWay ? MiddleOfSide(_anchor) : _anchor;
            Spot target = _heldByItsSide
                ? _side.LevelForward
                : Toward(from, him);
            // Signed angle in degrees from forward to the target, positive one way and negative
            // the other.
            double off = Math.Atan2(
                _forward.X * target.Y - _forward.Y * target.X,
                Dot(_forward, target)) * 180d / Math.PI;
            if (Math.Abs(off) < 3d) return;

            // For example, with 0.5 s and the target 10 degrees off, the cap is 1 degree. Forward
            // is rotated by that amount with the standard rotation matrix.
            float cap = 2f * seconds;
            double turn = Math.Max(-cap, Math.Min(cap, off)) * Math.PI / 180d;
            float cos = (float)Math.Cos(turn);
            float sin = (float)Math.Sin(turn);
            // Re-normalised after each rotation so rounding does not let forward drift away from
            // unit length.
            _forward = Unit(new Spot(
                _forward.X * cos - _forward.Y * sin,
                _forward.X * sin + _forward.Y * cos));
        }

        /// <summary>He is well off it.</summary>
        bool EnemyIsWellOffItsWay()
        {
            if (EnemyMiddle() is not Spot him || Distance(_anchor, him) < 1f) return false;

            Spot from = SharesTheWay ? MiddleOfSide(_anchor) : _anchor;
            // Compares the cosine of the angle between forward and the way to him against
            // WellOffItsWayCosine. A smaller cosine means a wider angle.
            return Dot(_forward, Toward(from, him)) < WellOffItsWayCosine;
        }

        float Pace()
        {
            // The slowest foot that are ours, free, in line, not retired and have a pace above
            // 0.1. With none of them, the pace is 0 and the line stands.
            float slowest = float.MaxValue;
            foreach (BrainRegiment regiment in _own)
            {
                if (!IsFoot(regiment)) continue;
                if (!regiment.Ours || regiment.Fighting || regiment.Held) continue;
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
            // Stragglers more than 15 m behind are ignored, so one far-off regiment does not slow
            // the whole march.
            float furthest = 0f;
            foreach (BrainRegiment regiment in _own)
            {
                if (!regiment.Ours || regiment.Held || regiment.Fighting || Covers(regiment)) continue;
                if (!IsFoot(regiment) && regiment.Kind != ArrayKind.Archers) continue;
                if (!_blocks.TryGetValue(regiment.Id, out Block block)) continue;
                if (block.State != BlockState.InLine || block.Retired) continue;

                float behind = BehindItsPlace(block, regiment);
                if (behind <= 15f) furthest = Math.Max(furthest, behind);
            }

            // Up to 3 m behind costs nothing. Beyond that, the pace falls linearly to 0.7 at 9 m.
            // For example, 6 m behind gives 1 − 0.3 × 0.5 = 0.85. Each slowed frame is counted.
            if (furthest <= 3f) return 1f;

            SlowedForItsOwn++;
            return 1f - 0.3f * Math.Min(1f, (furthest - 3f) / 6f);
        }

        /// <summary>
        /// Unlike Eases, this counts any kind of regiment, including covering ones, with no 15 m
        /// cutoff. A line that is all ahead of or on its places gives 0.
        /// </summary>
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
            // Positive when the front stands behind its place along the forward, and negative when
            // ahead.
            float behind = Dot(Minus(PlaceOf(block), regiment.Front), _forward);
            if (!IsFoot(regiment) || !(RoomBehindItsOwn(block, regiment) is float room)) return behind;

            // For foot with known room behind, the figure is capped at that room, never below 0.
            return Math.Min(behind, Math.Max(0f, room));
        }

        /// <summary>Gives one regiment its order for this frame.</summary>
        void Order(Block block, in BrainRegiment regiment)
        {
            // A regiment that is not fighting and stays within 5 m of where it was last seen
            // builds up standing time. Each frame adds at most 2 s, so a long gap between orders
            // does not count in full.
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
            // GoesInAt lives one frame: it moves to WentInAt and is reset here.
            block.WentInAt = block.GoesInAt;
            block.GoesInAt = -1;
            if (regiment.Fighting || block.State == BlockState.Charging) block.RefusedSince = float.NaN;

            // A pending foot handoff survives only for a free, non-covering reserve foot of its
            // own, with no other task, while not drawn up or between waves, and while the target
            // still resolves.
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

            // A regiment handed to him drops every task. Its set place and facing are remembered
            // so it can be joined back there when it returns.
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

            // This runs only after the not-ours case has returned, so rejoining happens on the
            // first frame it is ours again.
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

            // Between waves, a regiment whose enemy is leaving is let out of the fight before the
            // BreaksOff handling below sees it.
            if (regiment.Fighting && _betweenWaves && !block.BreaksOff && ItsEnemyIsLeaving(regiment))
                LetOut(block);

            if (block.BreaksOff)
            {
                Spot place = PlaceOf(block);
                // Breaking off sends it back to its place for up to 45 s, and not while closing.
                // Within 8 m, or after that time, the flag clears and normal orders resume.
                if (_phase != ArmyPhase.Closing && _now - block.BrokeOffAt < 45f && Distance(regiment.Front, place) > 8f)
                {
                    block.State = BlockState.InLine;
                    Emit(block, ArmyOrderKind.Move, place, FacingOf(block), false, -1, true, null, false, 0f, false);
                    return;
                }

                block.BreaksOff = false;
            }

            // A fighting regiment keeps no plans, and its state becomes Fought.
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

            // A clash plan at the clashing stage overrides the array place.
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

            // With nobody to cover, champions or guard still in line are committed and freed once,
            // and the Committed flag stops this repeating.
            if (!_anyoneToCover
                && (regiment.Champions || regiment.Guard)
                && block.State == BlockState.InLine
                && !block.Committed)
            {
                block.Committed = true;
                Free(block);
            }

            // At rest, every free regiment is sent to charge along the forward.
            if (_atRest)
            {
                ShootsNoLonger(block);
                Emit(block, ArmyOrderKind.Charge, default(Spot), _forward, false, -1, false, null, false, 0f, false);
                return;
            }

            if (block.Role == ArrayRole.Archers)
            {
                // Only real archers take archer orders. Anything else in an archer slot keeps the
                // post it was drawn up at, becomes a committed reserve and falls through to the
                // stand or attack orders.
                if (regiment.Kind == ArrayKind.Archers)
                {
                    OrderArchers(block, regiment);
                    return;
                }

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

        /// <summary>Sends archers forward to shoot, or back behind their foot when the line goes
        /// in, his foot or horse come at them, or he is in their long reach.</summary>
        void OrderArchers(Block block, in BrainRegiment regiment)
        {
            // With no foot left, archers have nobody to stand behind and are handled apart.
            if (!AnyFootLeft())
            {
                OrderLastArchers(block, regiment);
                return;
            }

            // Archers retired only for horse come back out once no horse is seen for 6 s and no
            // foot are coming, but not between waves or while closing.
            if (block.Retired && block.RetiredForHorse && !_betweenWaves && _phase != ArmyPhase.Closing)
            {
                if (HorseComing(regiment) != null)
                {
                    block.HorseSeenAt = _now;
                }
                else if (_now - block.HorseSeenAt >= 6f && !FootComingAt(regiment))
                {
                    block.Retired = false;
                    block.RetiredForHorse = false;
                }
            }

            if (!block.Retired)
            {
                // The reasons are checked in order: the line going in, then his foot, then his
                // horse, then standing to shoot. Horse is not even asked about when an earlier
                // reason holds.
                bool footComing = FootComingAt(regiment);
                string horse = _phase == ArmyPhase.Closing || footComing ? null : HorseComing(regiment);
                string because;
                if (_phase == ArmyPhase.Closing)
                    because = "the line is going in";
                else if (footComing)
                    because = string.Format(
                        "his foot are within {0:0} m of them, or coming on and would be soon",
                        ReachOf(regiment) * 0.7f);
                else
                    because = horse
                        ?? (StandsToShoot(block, regiment) ? "he is in their long reach, and the line is coming on" : null);

                if (because != null)
                {
                    block.Retired = true;
                    block.RetiredForHorse = horse != null;
                    block.HorseSeenAt = _now;
                    // Only the first fall-back is recorded, and only when the rear slot differs
                    // from the forward one, so a fall-back that moves nowhere does not count.
                    if (float.IsNaN(ArchersFellBackAt)
                        && (block.RearAhead != block.Ahead || block.RearAcross != block.Across))
                    {
                        ArchersFellBackAt = _now;
                        ArchersFellBackBecause = because;
                    }
                }
            }

            // BehindAFight and StandsAt are worked out again each frame by BehindItsFoot and
            // LetsItPast below.
            block.BehindAFight = false;
            if (!block.Retired) block.StandsAt = null;

            // Archers that are out take their running place, possibly stepped up. Retired ones
            // stand behind their foot, or in their bare rear slot between waves.
            Spot place = !block.Retired
                ? StepsUp(block, regiment, RunningPlace(block, regiment))
                : !_betweenWaves
                    ? BehindItsFoot(block, regiment)
                    : Slot(block.RearAcross, block.RearAhead);
            if (block.Retired) place = LetsItPast(block, regiment, place);

            // A target is picked only when standing behind a fight or holding a spot while the
            // line passes. Otherwise ShootsAt is −1.
            block.ShootsAt = block.BehindAFight || block.StandsAt.HasValue
                ? ShootsOver(block, regiment, place)
                : -1;
            Emit(block, ArmyOrderKind.Move, place, FacingOf(block), false, block.ShootsAt, false, null, false, 0f, false);
        }

        /// <summary>While the attack marches, an enemy stands in front of them within their long
        /// reach.</summary>
        bool StandsToShoot(Block block, in BrainRegiment regiment)
        {
            // Only during an attack's march, for archers ahead of the line, and when the line does
            // not halt to shoot.
            if (_phase != ArmyPhase.Marching || block.Ahead <= 0f || Defending || HaltsToShoot()) return false;

            AdvanceBody body = BodyOf(regiment);
            // The long reach is their reach scaled by the constant and by 0.9, less their own
            // depth, measured gap to gap.
            float reach = ReachOf(regiment) * 2.142857f * 0.9f - regiment.Depth;
            foreach (BrainEnemy enemy in _melee)
                if (RegimentAdvance.Gap(body, enemy.Body) <= reach && InFrontOf(body, enemy.Body)) return true;
            foreach (BrainEnemy enemy in _shooters)
                if (RegimentAdvance.Gap(body, enemy.Body) <= reach && InFrontOf(body, enemy.Body)) return true;
            return false;
        }

        bool ItsArchersStandToShoot()
        {
            foreach (Block block in _blocks.Values)
                if (block.StandsAt.HasValue) return true;
            return false;
        }

        /// <summary>The enemy's centre is no more than sixty degrees off the front, seen from the
        /// body.</summary>
        bool InFrontOf(AdvanceBody body, AdvanceBody enemy)
        {
            // Dot ≥ half the distance means the cosine of the angle is at least 0.5, which is
            // within 60 degrees of the army's forward and not of the body's own facing.
            Spot toHim = Minus(Centre(enemy), body.Front);
            float distance = Distance(Centre(enemy), body.Front);
            return distance > 0.1f && Dot(toHim, _forward) >= distance * 0.5f;
        }

        /// <summary>Retired archers that are still ahead of their place stand where they are and
        /// let the line come past them, unless something comes at them.</summary>
        Spot LetsItPast(Block block, in BrainRegiment regiment, Spot place)
        {
            // Any threat, a defence, a fight already begun or archers behind their slot clear the
            // standing spot and use the normal place.
            if ((_phase != ArmyPhase.Marching && _phase != ArmyPhase.Closing)
                || _fightBegun
                || Defending
                || block.RetiredForHorse
                || block.Ahead <= 0f
                || FootComingAt(regiment)
                || HorseComing(regiment) != null)
            {
                block.StandsAt = null;
                return place;
            }

            // The first standing frame fixes the spot at the current front. Later frames keep that
            // spot until the place catches up with it along the forward.
            Spot stand = block.StandsAt ?? regiment.Front;
            if (Dot(Minus(stand, place), _forward) <= 0f)
            {
                block.StandsAt = null;
                return place;
            }

            block.StandsAt = stand;
            return stand;
        }

        /// <summary>
        /// Unknown ids shoot at nothing (−1).
        /// </summary>
        public int ShootsAtOf(int id) => _blocks.TryGetValue(id, out Block block) ? block.ShootsAt : -1;

        public bool ShootsFarOf(int id)
        {
            if (!_blocks.TryGetValue(id, out Block block) || block.Role != ArrayRole.Archers) return false;
            // Archers already aiming, holding a spot or behind a fight count as shooting far.
            // Otherwise only archers out ahead during an attack's march or exchange do.
            if (block.ShootsAt >= 0 || block.StandsAt.HasValue || block.BehindAFight) return true;

            return !Defending
                && !block.Retired
                && block.Ahead > 0f
                && (_phase == ArmyPhase.Marching || _phase == ArmyPhase.Exchanging);
        }

        public float SteppedUpOf(int id) => _blocks.TryGetValue(id, out Block block) ? block.SteppedUp : 0f;

        /// <summary>During the exchange, archers ahead of the line step up from their place, at
        /// most twenty metres and in steps of at least three, to bring him into their reach.</summary>
        Spot StepsUp(Block block, in BrainRegiment regiment, Spot place)
        {
            // It resets when not exchanging, when behind the line, or while a stand exists and is
            // not over.
            if (_phase != ArmyPhase.Exchanging || block.Ahead <= 0f || Stand?.Over == false)
            {
                block.SteppedUp = 0f;
                return place;
            }

            // Gaps are measured as if the archers stood at their slot, so the step does not feed
            // on itself.
            Spot slot = PlaceOf(block);
            AdvanceBody body = BodyOf(regiment);
            body.Front = slot;
            body.Facing = FacingOf(block);

            float nearestMelee = float.MaxValue;
            foreach (BrainEnemy enemy in _melee)
                nearestMelee = Math.Min(nearestMelee, RegimentAdvance.Gap(body, enemy.Body));
            float nearest = nearestMelee;
            foreach (BrainEnemy enemy in _shooters)
                nearest = Math.Min(nearest, RegimentAdvance.Gap(body, enemy.Body));

            // It waits until he has held his stand-off for 3 s. For example, nearest 50 m, reach
            // 40 and depth 4 give inReach 50 − 32 = 18 and clearOfFoot 50 − 28 − 3 = 19, so the
            // step is 18.
            if (nearest != float.MaxValue && _now - _standsOffSince >= 3f)
            {
                float reach = ReachOf(regiment);
                float inReach = nearest - Math.Max(0f, reach * 0.9f - regiment.Depth);
                float clearOfFoot = nearestMelee == float.MaxValue ? 20f : nearestMelee - reach * 0.7f - 3f;
                float step = Math.Min(20f, Math.Min(inReach, clearOfFoot));
                // The step only ratchets up, by at least 3 m at a time. It falls back only through
                // the reset above.
                if (step >= block.SteppedUp + 3f) block.SteppedUp = step;
            }

            Spot steppedUp = Along(slot, _forward, block.SteppedUp);
            // The stepped-up spot is used only if it lies further forward than the given place.
            return Dot(Minus(steppedUp, place), _forward) > 0f ? steppedUp : place;
        }

        /// <summary>Keeps the widest gap he has stood off at during the exchange, no more than
        /// MostStandOffMetres, and starts over when he closes in.</summary>
        void WatchHimStandOff()
        {
            // It starts over when not exchanging, on the first call, or when he has closed by more
            // than 1.5 m from the recorded gap.
            if (_phase != ArmyPhase.Exchanging || float.IsNaN(_standsOffSince) || _lineGap < _standsOffGap - 1.5f)
            {
                _standsOffGap = _lineGap;
                _standsOffSince = _now;
                return;
            }

            _standsOffGap = Math.Max(_standsOffGap, Math.Min(_lineGap, MostStandOffMetres));
        }

        /// <summary>Picks whom the archers shoot at from this place, over the heads of their own
        /// and their allies' foot.</summary>
        int ShootsOver(Block block, in BrainRegiment regiment, Spot place)
        {
            // _friends is rebuilt on every call from its own foot of any side plus all allies.
            _friends.Clear();
            foreach (BrainRegiment friend in _own)
                if (IsFoot(friend)) _friends.Add(BodyOf(friend));
            if (_allies != null) _friends.AddRange(_allies);

            AdvanceBody body = BodyOf(regiment);
            body.Front = place;
            body.Facing = FacingOf(block);
            // The body is moved to the archers' intended place and facing, so the pick is judged
            // from where they will stand. The current target is passed in too.
            return OverTheirHeads.Pick(body, ReachOf(regiment), regiment.ArrowSpeed, _melee, _shooters, _friends, block.ShootsAt);
        }

        /// <summary>Where retired archers stand: behind the nearest foot that is fighting or up
        /// against his, or else behind the nearest infantry still in the line.</summary>
        Spot BehindItsFoot(Block block, in BrainRegiment regiment)
        {
            // How far ahead of the anchor its foremost infantry stands. Foot more than 80 m behind
            // this are not treated as part of the line below.
            float foremost = float.MinValue;
            foreach (BrainRegiment foot in _own)
            {
                if (!IsFoot(foot) || !_blocks.TryGetValue(foot.Id, out Block footBlock)) continue;
                if (footBlock.Role != ArrayRole.Infantry) continue;

                foremost = Math.Max(foremost, Dot(Minus(foot.Front, _anchor), _forward));
            }

            // When drawn up with the rear slot the same as the front, the archers stand 8 m behind
            // the rear of the nearest-back infantry in the line band, unless already deeper.
            if (_asDrawnUp && block.RearAhead == block.Ahead && block.RearAcross == block.Across)
            {
                float ahead = block.RearAhead;
                foreach (BrainRegiment foot in _own)
                {
                    if (!IsFoot(foot) || !_blocks.TryGetValue(foot.Id, out Block footBlock)) continue;
                    if (footBlock.Role != ArrayRole.Infantry) continue;

                    float footAhead = Dot(Minus(foot.Front, _anchor), _forward);
                    if (foot.Fighting || footAhead >= foremost - 80f)
                        ahead = Math.Min(ahead, footAhead - foot.Depth - 8f);
                }

                // When more than 8 m from that spot, it is pushed further back behind any rows
                // still in the way.
                if (Distance(Slot(block.RearAcross, ahead), regiment.Front) > 8f)
                    ahead = BehindTheRowsStillThere(regiment, block.RearAcross, ahead, 8f);
                return PlacedBehindItsFoot(block, block.RearAcross, ahead);
            }

            AdvanceBody? fighting = null;
            AdvanceBody? inLine = null;
            float nearestFighting = float.MaxValue;
            float nearestInLine = float.MaxValue;
            foreach (BrainRegiment foot in _own)
            {
                if (!IsFoot(foot) || !_blocks.TryGetValue(foot.Id, out Block footBlock)) continue;

                AdvanceBody body = BodyOf(foot);
                float distance = Distance(regiment.Front, foot.Front);
                // The in-line shield is the nearest infantry in the line band. The fighting shield
                // is the nearest foot of any role that is fighting or against his foot, and it is
                // preferred.
                if (footBlock.Role == ArrayRole.Infantry
                    && distance < nearestInLine
                    && (foot.Fighting || Dot(Minus(foot.Front, _anchor), _forward) >= foremost - 80f))
                {
                    nearestInLine = distance;
                    inLine = body;
                }

                if (distance < nearestFighting && (foot.Fighting || IsAgainstHisFoot(body)))
                {
                    nearestFighting = distance;
                    fighting = body;
                }
            }

            if (!((fighting ?? inLine) is AdvanceBody shield))
                return PlacedBehindItsFoot(block, block.RearAcross, block.RearAhead);

            Spot offset = Minus(shield.Front, _anchor);
            float across = Dot(offset, Right);
            float halfWidths = (shield.Width + regiment.Width) / 2f;
            // Across is clamped to the shield's span widened by both half-widths. For example, a
            // shield at 10 with widths 20 and 10 allows −5 to 25, so a rear slot at 30 becomes 25.
            float standAcross = Math.Max(across - halfWidths, Math.Min(across + halfWidths, block.RearAcross));
            float shieldAhead = Dot(offset, _forward);
            // Behind a fight, when closing, or while marching not for horse, they stand
            // OverTheirHeads.StandsBackMetres back. Otherwise they stand 8 m back.
            float standsBack = fighting.HasValue
                || _phase == ArmyPhase.Closing
                || (_phase == ArmyPhase.Marching && !block.RetiredForHorse)
                ? OverTheirHeads.StandsBackMetres
                : 8f;
            float standAhead = BehindTheRowsStillThere(regiment, standAcross, shieldAhead - shield.Depth - standsBack, standsBack);
            standAcross = ClearOfArchersAlreadyPlaced(block, regiment, standAcross, standAhead);
            if (!_asDrawnUp) standAhead = ClearOfPhysicalFoot(regiment, standAcross, standAhead, standsBack);

            // Behind a fight, they keep their place. Otherwise they take the placed spot behind
            // the foot.
            block.BehindAFight = fighting.HasValue;
            return block.BehindAFight
                ? KeepsItsPlace(block, regiment, standAcross, standAhead)
                : PlacedBehindItsFoot(block, standAcross, standAhead);
        }
    }
}
