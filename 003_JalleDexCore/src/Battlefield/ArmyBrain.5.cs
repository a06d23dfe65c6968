using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        private void OrderArchers(Block block, in BrainRegiment regiment)
        {
            if (!AnyFootLeft())
            {
                OrderLastArchers(block, in regiment);
                return;
            }

            // Whether the block was forward on entry. If it retires on this call, its post is
            // refreshed at 63. If it was already back, the first recorded post is kept.
            var standsBack = !block.Retired;
            // A block sent back by horse checks again from the post it left, not from where it
            // stands now. It comes forward only after 6 s with no horse seen there and no foot
            // coming at that post. This never happens between waves or while the line closes.
            if (block.Retired && block.RetiredForHorse && !_betweenWaves && _phase != ArmyPhase.Closing)
            {
                var before = regiment;
                before.Front = block.HorseSentBackFrom.HasValue
                    ? PlaceOf(block.HorseSentBackFrom.Value) : regiment.Front;
                if (block.HorseSentBackFrom.HasValue)
                    before.Facing = FacingOf(block.HorseSentBackFrom.Value);
                var closer = HorseComing(in before);
                // Each sighting restarts the 6-second clock.
                if (closer != null)
                    block.HorseSeenAt = _now;
                else if (_now - block.HorseSeenAt >= 6f && !FootComingAt(in before))
                {
                    block.Retired = false;
                    block.RetiredForHorse = false;
                }
            }
            if (!block.Retired)
            {
                var closing = FootComingAt(in regiment);
                // Horse is only looked for when the line is not closing and no foot is coming.
                // Closing and foot therefore win as the reason, and `horse` stays null for them.
                var horse = _phase == ArmyPhase.Closing || closing ? null : HorseComing(in regiment);
                string because = null;
                if (_phase == ArmyPhase.Closing)
                    because = "the line is going in";
                else if (closing)
                    because = "his foot are within " + (ReachOf(in regiment) * 0.7f).ToString("0") + " m of them, or coming on and would be soon";
                else if (horse != null) because = horse;
                else if (StandsToShoot(block, in regiment))
                    because = "he is in their long reach, and the line is coming on";
                if (because == null)
                {
                    var inFront = WithTheRowInFront(block, in regiment);
                    if (inFront != null)
                    {
                        because = "the archers in front of them, group " + (inFront.Id + 1) + ", fall back";
                        // A row falling back behind a row that went back for horse counts as going
                        // back for horse itself. The flag carries down the rows.
                        if (inFront.RetiredForHorse) horse = because;
                    }
                }
                if (because != null)
                {
                    block.Retired = true;
                    block.RetiredForHorse = horse != null;
                    block.HorseSeenAt = _now;
                    if (standsBack || !block.HorseSentBackFrom.HasValue)
                        block.HorseSentBackFrom = PostAt(regiment.Front, regiment.Facing);
                    // Recorded once only, while still NaN. A block whose rear slot is its forward
                    // slot does not count as falling back.
                    if (float.IsNaN(ArchersFellBackAt)
                        && (block.RearAhead != block.Ahead || block.RearAcross != block.Across))
                    {
                        ArchersFellBackAt = _now;
                        ArchersFellBackBecause = because;
                    }
                }
            }

            // Both flags are cleared on every call. `BehindItsFoot` sets `BehindAFight` again
            // before `ShootsOver` reads it, so the shot always uses this call's value.
            block.BehindAFight = false;
            block.OverTheLine = false;
            if (!block.Retired)
                StandsNoLonger(block);
            if (_betweenWaves)
            {
                UnpinArcherRow(block);
                block.InTheRow = false;
            }

            // A block that went back for horse before the fight began, and while the line is not
            // closing, stands behind its foot and not in the row.
            var inARow = block.Retired && !_betweenWaves && !_asDrawnUp
                         && (_fightBegun || _phase == ArmyPhase.Closing || !block.RetiredForHorse);
            // A forward block steps up from its running place. Between waves it takes its rear
            // slot. Otherwise it goes in the row or behind its foot.
            var place = !block.Retired ? StepsUp(block, in regiment, RunningPlace(block, in regiment))
                : _betweenWaves ? Slot(block.RearAcross, block.RearAhead)
                : inARow ? InTheRow(block, in regiment) : BehindItsFoot(block, in regiment);
            if (block.Retired)
                place = LetsItPast(block, in regiment, place);
            // Only a change of place over 20 m counts as a move.
            var moves = Distance(regiment.Front, place) > 20f;

            Spot facing;
            // `ShootsAt` is set before `FacesWhatItShoots`, which reads it to choose between the
            // fixed target and the nearest foot.
            if (inARow && !block.StandsAt.HasValue)
            {
                var ask = block.RowFacing
                          ?? WayIn(block.RowFacingAcross, block.RowFacingAhead);
                block.ShootsAt = block.BehindAFight ? ShootsOver(block, in regiment, place, ask) : -1;

                facing = FacesWhatItShoots(block, in regiment, place, ask);
            }
            else
            {
                facing = FacingOf(block);
                block.ShootsAt = block.StandsAt.HasValue || block.BehindAFight ? ShootsOver(block, in regiment, place, facing) : -1;
            }
            // Outside a row the told way is cleared, so when the block next enters a row its first
            // way is not reported as a turn.
            if (inARow && !block.StandsAt.HasValue)
                SayItTurns(block, in regiment, facing);
            else
            {
                block.RowToldFacing = null;
                block.Turned = null;
            }

            Emit(block, ArmyOrderKind.Archers, place, facing, false, block.ShootsAt,
                false, moves ? true : default(bool?), false, 0f, false, moves);
        }

        /// <summary>Whether turning to face a thing is worth it: fewer than half
        /// the men could hit it the way they faced, and at least half could
        /// facing it.</summary>
        public static bool TurnsToFaceIt(float could, float would)
        {
            // Example: 0.4 and 0.6 turn. With 0.5 already able to hit, the row never turns.
            return could < 0.5f && would >= 0.5f;
        }

        /// <summary>Whether a block keeps a way of its own that it turned to
        /// face.</summary>
        private static bool KeepsItsTurn(Block block)
        {
            return block.RowFacing.HasValue && !float.IsNaN(block.RowTurnedAt);
        }

        /// <summary>The way a row of archers faces at its place: the way it
        /// holds, unless too few of its men could hit the body of his it
        /// shoots at (or the nearest of his foot) that way and enough could
        /// facing it, when it turns to face him.</summary>
        private Spot FacesWhatItShoots(Block block, in BrainRegiment regiment, Spot place, Spot held)
        {
            var fixedOnThem = block.ShootsAt >= 0;
            AdvanceBody? nearest = fixedOnThem ? TheBodyOfHis(block.ShootsAt)
                : block.BehindAFight ? TheNearestOfHisFoot(in regiment, place) : (AdvanceBody?)null;
            if (!nearest.HasValue) return held;
            var him = nearest.Value;
            var toHim = WayTo(him, place);
            if (!toHim.HasValue) return held;
            var toward = toHim.Value;
            // A fixed target is judged at the long reach, 2.142857 times the base. For example, 70
            // m becomes 150 m. The nearest foot is judged at the base reach.
            var reach = fixedOnThem ? ReachOf(in regiment) * 2.142857f
                        : ReachOf(in regiment);
            var ours = OursOnFoot();
            var mine = BodyOf(in regiment);
            mine.Front = place;
            mine.Facing = held;
            var could = OverTheirHeads.ShareThatCanHit(mine, reach, regiment.ArrowSpeed, him, ours);
            // If half or more of the men can already hit, the row holds. The second share is
            // worked out only when a turn might pay.
            if (could >= 0.5f)
                return held;
            mine.Facing = toward;
            var would = OverTheirHeads.ShareThatCanHit(mine, reach, regiment.ArrowSpeed, him, ours);
            if (!TurnsToFaceIt(could, would))
                return held;
            return TurnsToFace(block, place, toward, him, could, would, fixedOnThem);
        }

        /// <summary>The nearest of his foot within the array's reach of a
        /// place. Null with none in reach.</summary>
        private AdvanceBody? TheNearestOfHisFoot(in BrainRegiment regiment, Spot place)
        {
            AdvanceBody? best = null;
            var range = ReachOf(in regiment);
            foreach (var body in _bodies)
            {
                if (body.Men <= 0 || !Readable(body) || body.Riders) continue;
                var dist = Distance(place, NearestOfIt(body, place));
                // The range shrinks to each hit, so the last body kept is the nearest. On a tie
                // the later body wins.
                if (dist <= range) { range = dist; best = body; }
            }
            return best;
        }

        /// <summary>His body the array's fire is fixed on, still there.</summary>
        private AdvanceBody? TheBodyOfHis(int id)
        {
            foreach (var body in _bodies)
                if (body.Id == id && body.Men > 0 && Readable(body))
                    return body;
            return null;
        }

        /// <summary>The unit way from a place to the centre of his body; null
        /// when the two are too close to give one.</summary>
        private static Spot? WayTo(AdvanceBody him, Spot place)
        {
            var toward = Minus(Centre(him), place);
            // A squared length under 1 means the centre is within 1 m, too close for a direction.
            return Dot(toward, toward) < 1f ? (Spot?)null : Unit(toward);
        }

        /// <summary>Records the turn to face him, with why it was taken, and
        /// gives the way.</summary>
        private Spot TurnsToFace(Block block, Spot place, Spot way, AdvanceBody him,
                                 float could, float would, bool told)
        {
            block.RowFacing = way;
            block.RowTurnedAt = _now;
            block.Turned = new ArcherTurn(him.Id, Distance(place, NearestOfIt(him, place)), could, would, told);
            return way;
        }

        /// <summary>Says that a row of archers turns where it stands, once per
        /// way changed: not for the first way it is told, nor for a way hardly
        /// different from the one it was last told.</summary>
        private void SayItTurns(Block block, in BrainRegiment regiment, Spot facing)
        {
            var was = block.RowToldFacing;
            var why = block.Turned;
            // The told way is updated and the reason cleared before the test. A reason is reported
            // at most once, and it is dropped silently when the way hardly changed.
            block.RowToldFacing = facing;
            block.Turned = null;
            if (!was.HasValue || Dot(Unit(facing), Unit(was.Value)) >= SameFacingCosine)
                return;
            // Float rounding can push the dot product just past ±1, where `Acos` gives NaN, so it
            // is clamped first.
            var degrees = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Dot(Unit(facing), Unit(was.Value))))) * 180 / Math.PI;
            // The sign of the cross product of the old and new way picks the side: negative is
            // reported as right.
            var side = (was.Value.X * facing.Y - was.Value.Y * facing.X) < 0 ? "right" : "left";
            SayArchers(why.HasValue
                ? ("group " + (block.Id + 1) + " (" + regiment.Men + ") of archers turns " + degrees.ToString("0") + " degrees to the " + side
                   + " where it stands to face enemy group " + (why.Value.Target % 100 + 1) + ", " + why.Value.Gap.ToString("0")
                   + " m off: " + (why.Value.Told ? "the body of his it shoots at" : "the nearest of his within its reach, told nobody to shoot at")
                   + ", which " + (why.Value.Could * 100).ToString("0") + " % of its men could shoot at the way it faced and "
                   + (why.Value.Would * 100).ToString("0") + " % can facing it")
                : ("group " + (block.Id + 1) + " (" + regiment.Men + ") of archers turns " + degrees.ToString("0") + " degrees to the " + side + ", to the way its place in the row was laid"));
        }

        /// <summary>Whether, while the line marches on, an enemy ahead of the
        /// archers is already within their long reach.</summary>
        private bool StandsToShoot(Block block, in BrainRegiment regiment)
        {
            if (_phase != ArmyPhase.Marching || block.Ahead <= 0f
                || Defending || HaltsToShoot()) return false;
            var mine = BodyOf(in regiment);
            // With a base reach of 70 and a depth of 10, this is 150 × 0.9 - 10 = 125 m.
            var reach = ReachOf(in regiment) * 2.142857f * 0.9f - regiment.Depth;
            foreach (var enemy in _melee)
                if (RegimentAdvance.Gap(mine, enemy.Body) <= reach && InFrontOf(mine, enemy.Body)) return true;
            foreach (var enemy in _shooters)
                if (RegimentAdvance.Gap(mine, enemy.Body) <= reach && InFrontOf(mine, enemy.Body)) return true;
            return false;
        }

        /// <summary>The retired archers in a row in front of this one that
        /// overlap it across, or null.</summary>
        private Block WithTheRowInFront(Block block, in BrainRegiment regiment)
        {
            var mine = ArcherRowOf(block.Id);
            // Row 0 or below has no row in front of it. The first overlapping block found in
            // `_own` order is returned.
            if (mine <= 0) return null;
            var halfWide = regiment.Width / 2;
            foreach (var other in _own)
            {
                if (other.Id == regiment.Id || other.Kind != ArrayKind.Archers || other.Men <= 0) continue;
                if (!_blocks.TryGetValue(other.Id, out var there)
                    || there.Role != ArrayRole.Archers || !there.Retired) continue;
                if (ArcherRowOf(other.Id) >= mine) continue;
                // The two blocks overlap across when their centres are closer than the sum of
                // their half widths.
                if (Math.Abs(there.Across - block.Across) < halfWide + other.Width / 2)
                    return there;
            }
            return null;
        }

        /// <summary>Whether retired archers in a row in front of this one,
        /// overlapping it across, are going back rather than standing.</summary>
        private bool TheRowInFrontGoesBack(Block block, in BrainRegiment regiment)
        {
            var mine = ArcherRowOf(block.Id);
            if (mine <= 0) return false;
            var halfWide = regiment.Width / 2;
            foreach (var other in _own)
            {
                if (other.Id == regiment.Id || other.Kind != ArrayKind.Archers || other.Men <= 0) continue;
                if (!_blocks.TryGetValue(other.Id, out var there)
                    || there.Role != ArrayRole.Archers || !there.Retired) continue;
                if (there.StandsAt == null && ArcherRowOf(other.Id) < mine
                    && Math.Abs(there.Across - block.Across) < halfWide + other.Width / 2)
                    return true;
            }
            return false;
        }

        /// <summary>The least any archers still forward in a row in front of
        /// this one, overlapping it across, have stepped up: this row steps up
        /// no further.</summary>
        private float SteppedUpInFront(Block block, in BrainRegiment regiment)
        {
            var mine = ArcherRowOf(block.Id);
            // `float.MaxValue` means nothing in front limits the step.
            if (mine <= 0) return float.MaxValue;
            var lowest = float.MaxValue;
            var halfWide = regiment.Width / 2;
            foreach (var other in _own)
            {
                if (other.Id == regiment.Id || other.Kind != ArrayKind.Archers || other.Men <= 0) continue;
                if (!_blocks.TryGetValue(other.Id, out var there)
                    || there.Role != ArrayRole.Archers || there.Retired) continue;
                if (ArcherRowOf(other.Id) >= mine) continue;
                if (Math.Abs(there.Across - block.Across) < halfWide + other.Width / 2)
                    lowest = Math.Min(lowest, there.SteppedUp);
            }
            return lowest;
        }

        /// <summary>Whether any archers in the company stand to shoot.</summary>
        private bool ItsArchersStandToShoot()
        {
            foreach (var other in _blocks.Values)
                if (other.StandsAt != null) return true;
            return false;
        }

        /// <summary>Whether an enemy's centre lies ahead of this body's front,
        /// within sixty degrees of straight ahead.</summary>
        private bool InFrontOf(AdvanceBody body, AdvanceBody enemy)
        {
            var toward = Minus(Centre(enemy), body.Front);
            var gap = Distance(Centre(enemy), body.Front);
            // For a unit `_forward`, a dot of at least half the gap means the cosine is at least
            // 0.5, which is within 60 degrees. Gaps of 0.1 m or less count as not in front.
            return gap > 0.1f && Dot(toward, _forward) >= gap * 0.5f;
        }

        /// <summary>Where a retired row stands: while the line marches or
        /// closes, it holds where it is until its place has gone past it or
        /// something sends it back.</summary>
        private Spot LetsItPast(Block block, in BrainRegiment regiment, Spot place)
        {
            // A stand is only possible for a forward block retired for foot, while marching or
            // closing, before the fight and when not defending.
            if ((_phase != ArmyPhase.Marching && _phase != ArmyPhase.Closing) || _fightBegun || Defending
                || block.RetiredForHorse || block.Ahead <= 0f)
            {
                StandsNoLonger(block);
                return place;
            }
            // A row that left a stand keeps going back until the line has passed that spot (which
            // sticks) or nothing there would send it back any more.
            if (block.StandsAt == null && block.WentBackFrom != null)
            {
                var was = block.WentBackFrom.Value;
                block.LineWentPast = block.LineWentPast
                                     || Dot(Minus(was, place), _forward) <= 0f;
                if (block.LineWentPast) return place;
                var only = regiment;
                only.Front = was; only.Facing = block.WentBackFacing;
                if (SentBack(block, in only, regiment)) return place;
                block.WentBackFrom = null;
            }
            var standing = block.StandsAt ?? regiment.Front;
            // Its place has caught up once the place lies at or ahead of the stand along the
            // forward way.
            var wentPast = Dot(Minus(standing, place), _forward) <= 0f;
            if (wentPast || SentBack(block, in regiment, regiment))
            {
                block.WentBackFrom = standing;
                block.WentBackFacing = regiment.Facing;
                block.LineWentPast = wentPast;
                block.StandsAt = null;
                return place;
            }
            // Otherwise the row holds where it first stood, not at its new place.
            block.StandsAt = standing;
            return standing;
        }

        /// <summary>Whether this row standing on this place would be sent
        /// back: foot or horse coming at it, or the row in front going
        /// back.</summary>
        private bool SentBack(Block block, in BrainRegiment there, in BrainRegiment regiment)
        {
            return FootComingAt(in there) || HorseComing(in there) != null
                   || TheRowInFrontGoesBack(block, in regiment);
        }

        /// <summary>Drops any stand of this archer row.</summary>
        private static void StandsNoLonger(Block block)
        {
            block.StandsAt = null;
            block.WentBackFrom = null;
            block.LineWentPast = false;
        }

        /// <summary>Whether any enemy lies within the reach an archer may
        /// shoot over, at this place.</summary>
        private bool AnyoneInReach(in BrainRegiment regiment, Spot at)
        {
            var would = BodyOf(in regiment);
            would.Front = at;
            var reach = ReachOf(in regiment) * 2.142857f;
            foreach (var enemy in _melee)
                if (RegimentAdvance.Gap(would, enemy.Body) <= reach) return true;
            foreach (var enemy in _shooters)
                if (RegimentAdvance.Gap(would, enemy.Body) <= reach) return true;
            return false;
        }

        /// <summary>The body of his an archer block's fire is fixed on, -1
        /// when it is not and the fire is over his men.</summary>
        public int ShootsAtOf(int id)
        {
            return _blocks.TryGetValue(id, out var block) ? block.ShootsAt : -1;
        }
        /// <summary>Whether an archer block shoots at its full reach: fixed on
        /// a body of his, behind a fight, standing to shoot, or, when not
        /// defending, forward and not retired while the line marches or the
        /// two sides exchange.</summary>
        public bool ShootsFarOf(int id)
        {
            if (!_blocks.TryGetValue(id, out var block) || block.Role != ArrayRole.Archers) return false;
            // `&&` binds tighter than `||`, so the last three tests form one term.
            return block.ShootsAt >= 0
                   || block.BehindAFight
                   || block.StandsAt != null
                   || !Defending && !block.Retired && block.Ahead > 0f
                      && (_phase == ArmyPhase.Marching || _phase == ArmyPhase.Exchanging);
        }

        /// <summary>How far this archer row has stepped up, <c>0</c> when it
        /// has not.</summary>
        public float SteppedUpOf(int id)
        {
            return _blocks.TryGetValue(id, out var block) ? block.SteppedUp : 0f;
        }

        /// <summary>Where a forward row of archers stands while the two sides
        /// exchange: stepped up from its place toward the enemy, by at most
        /// twenty metres and no further than the row in front of it.</summary>
        private Spot StepsUp(Block block, in BrainRegiment regiment, Spot place)
        {
            var stand = Stand;
            // Outside an exchange, or for rear blocks, the step is reset to 0.
            if (_phase != ArmyPhase.Exchanging || block.Ahead <= 0f || stand == null || stand.Over)
            {
                block.SteppedUp = 0f; return place;
            }
            // The step is measured from the block's own slot and not from its current front, so
            // steps do not add up.
            var standing = PlaceOf(block);
            var mine = BodyOf(regiment);
            mine.Front = standing;
            mine.Facing = FacingOf(block);
            var nearestGap = float.MaxValue;
            foreach (var enemy in _melee) nearestGap = Math.Min(nearestGap, RegimentAdvance.Gap(mine, enemy.Body));
            // `nearestGap` counts foot only; `reach` also counts shooters.
            var reach = nearestGap;
            foreach (var enemy in _shooters) reach = Math.Min(reach, RegimentAdvance.Gap(mine, enemy.Body));
            // Nothing changes until the line has stood off for 3 s. Until then the step stays as
            // it was.
            if (reach != float.MaxValue && _now - _standsOffSince >= 3f)
            {
                var range = ReachOf(in regiment);
                // Example with a reach of 70 and a depth of 10. Shooting reach is 0.9 × 70 - 10 =
                // 53, so a gap of 80 leaves 27. Foot closed is 80 - 49 - 3 = 28. The step is
                // min(20, 27, 28) = 20.
                var outOfReach = reach - Math.Max(0f, range * 0.9f - regiment.Depth);
                var closed = nearestGap == float.MaxValue ? 20f : nearestGap - range * 0.7f - 3f;
                var up = Math.Min(20f, Math.Min(outOfReach, closed));
                // The step only grows by 3 m or more at a time. It only shrinks through the cap
                // from the row in front, or a reset.
                if (up >= block.SteppedUp + 3f) block.SteppedUp = up;
                block.SteppedUp = Math.Min(block.SteppedUp, SteppedUpInFront(block, regiment));
            }
            var forward = Along(standing, _forward, block.SteppedUp);
            // The block never goes behind the place it was given.
            return Dot(Minus(forward, place), _forward) > 0f ? forward : place;
        }

        /// <summary>Keeps the record of how far off the line stands while the
        /// two sides exchange: restarted when the phase changes or the gap
        /// closes, otherwise the most it has been, up to the most allowed.</summary>
        private void WatchHimStandOff()
        {
            // The record restarts outside an exchange, before the first reading, or when the gap
            // closes more than 1.5 m below the recorded one.
            if (_phase != ArmyPhase.Exchanging || float.IsNaN(_standsOffSince) || _lineGap < _standsOffGap - 1.5f)
            {
                _standsOffGap = _lineGap;
                _standsOffSince = _now;
                return;
            }
            // It only grows, capped at `MostStandOffMetres`. A recorded value already above the
            // cap is kept.
            _standsOffGap = Math.Max(_standsOffGap, Math.Min(_lineGap, MostStandOffMetres));
        }

        /// <summary>The body of his the block shoots at from this place facing
        /// this way, -1 when it shoots over his men instead.</summary>
        private int ShootsOver(Block block, in BrainRegiment regiment, Spot place, Spot facing)
        {
            var mine = BodyOf(regiment);
            mine.Front = place;
            mine.Facing = facing;
            return OverTheirHeads.Pick(mine, ReachOf(in regiment), regiment.ArrowSpeed, _melee, _shooters,
                OursOnFoot(), block.ShootsAt);
        }

        /// <summary>The foot whose heads archers shoot over: the company's own
        /// foot as it stands now, beside any allies.</summary>
        private List<AdvanceBody> OursOnFoot()
        {
            // The list is reused. Each call overwrites what an earlier call returned.
            _friends.Clear();
            foreach (var b in _own)
                if (IsFoot(in b)) _friends.Add(BodyOf(in b));
            if (_allies != null) _friends.AddRange(_allies);
            return _friends;
        }

        /// <summary>Where this row of archers stands behind its own foot:
        /// behind the nearest foot that fights or stands against his foot, or
        /// else behind the nearest foot near the front, clear of the rows and
        /// archers already placed.</summary>
        private Spot BehindItsFoot(Block block, in BrainRegiment regiment)
        {
            // The deepest the company's own foot go.
            var front = float.MinValue;
            foreach (var other in _own)
                if (IsFoot(in other) && _blocks.TryGetValue(other.Id, out var there) && there.Role == ArrayRole.Foot
                    && Dot(Minus(other.Front, _anchor), _forward) > front)
                    front = Dot(Minus(other.Front, _anchor), _forward);

            // Drawn up on its own slot: behind every foot that fights or
            // stands near the front.
            if (_asDrawnUp && block.RearAhead == block.Ahead && block.RearAcross == block.Across)
            {
                // Example: foot with its front 50 ahead and a depth of 12 puts the archers at most
                // 30 ahead.
                var lowest = block.RearAhead;
                foreach (var other in _own)
                    if (IsFoot(in other) && _blocks.TryGetValue(other.Id, out var there) && there.Role == ArrayRole.Foot)
                    {
                        var deep = Dot(Minus(other.Front, _anchor), _forward);
                        if (other.Fighting || deep >= front - 80f)
                            lowest = Math.Min(lowest, deep - other.Depth - 8f);
                    }
                // The rows still there are only checked when the place is more than 8 m from the
                // block's front.
                if (Distance(Slot(block.RearAcross, lowest), regiment.Front) > 8f)
                    lowest = BehindTheRowsStillThere(in regiment, block.RearAcross, lowest, 8f);
                return PlacedBehindItsFoot(block, block.RearAcross, lowest);
            }
            AdvanceBody? withoutHard = null, hardest = null;
            var soft = float.MaxValue;
            var hard = float.MaxValue;
            foreach (var other in _own)
            {
                if (!IsFoot(other) || !_blocks.TryGetValue(other.Id, out var there)) continue;
                var foot = BodyOf(other);
                // `withoutHard` is the nearest foot near the front, `hardest`
                // the nearest that fights or stands against his foot.
                var dist = Distance(regiment.Front, other.Front);
                // The fallback foot must hold the foot role. The foot that fights or faces his
                // foot need not.
                if (there.Role == ArrayRole.Foot && dist < soft
                    && (other.Fighting || Dot(Minus(other.Front, _anchor), _forward) >= front - 80f))
                {
                    soft = dist; withoutHard = foot;
                }
                if (dist < hard && (other.Fighting || IsAgainstHisFoot(foot)))
                {
                    hard = dist; hardest = foot;
                }
            }
            var nearest = hardest ?? withoutHard;
            if (!nearest.HasValue)
                return PlacedBehindItsFoot(block, block.RearAcross, block.RearAhead);
            var shot = nearest.Value;
            var pastIt = Minus(shot.Front, _anchor);
            var across = Dot(pastIt, Right);
            var reach = (shot.Width + regiment.Width) / 2;
            // Keeps the archers overlapping that foot across. With the foot at 10 across and
            // widths of 40 and 20, the range is -20 to 40.
            across = Math.Max(across - reach, Math.Min(across + reach, block.RearAcross));
            // `&&` binds tighter than `||`. The wider gap applies behind a fight, while closing,
            // or while marching when not sent back by horse. Otherwise the gap is 8 m.
            var backOf = hardest.HasValue || _phase == ArmyPhase.Closing || _phase == ArmyPhase.Marching && !block.RetiredForHorse
                ? OverTheirHeads.StandsBackMetres : 8f;
            var ahead = BehindTheRowsStillThere(in regiment, across,
                Dot(pastIt, _forward) - shot.Depth - backOf, backOf);
            across = ClearOfArchersAlreadyPlaced(block, in regiment, across, ahead);
            // Behind foot that fights or stands against his foot the row is
            // behind a fight and keeps its place.
            var behindAFight = hardest.HasValue;
            if (!_asDrawnUp)
                ahead = ClearOfPhysicalFoot(in regiment, across, ahead, backOf);
            block.BehindAFight = behindAFight;
            return behindAFight ? KeepsItsPlace(block, in regiment, across, ahead)
                                : PlacedBehindItsFoot(block, across, ahead);
        }

        /// <summary>The place this archer row keeps: the place it was last put
        /// to, seen within five seconds, wins over a new place until the new
        /// one has been better for five seconds or the old one is on the
        /// company's own foot.</summary>
        private Spot KeepsItsPlace(Block block, in BrainRegiment archers, float across, float ahead)
        {
            // A kept place not seen for over 5 s is dropped.
            if (block.PlaceKept.HasValue && _now - block.PlaceSeenAt <= 5f)
            {
                var fromKept = Minus(block.PlaceKept.Value, _anchor);
                var keptAcross = Dot(fromKept, Right);
                var keptAhead = Dot(fromKept, _forward);
                // Within 12 m on both axes counts as the same place.
                if (Math.Abs(keptAcross - across) < 12f && Math.Abs(keptAhead - ahead) < 12f)
                    block.BetterPlaceSince = float.NaN;
                else if (float.IsNaN(block.BetterPlaceSince))
                    block.BetterPlaceSince = _now;
                // `||` binds looser than `&&`. The kept place wins when the new one lies within 12
                // m, or when the new one has been better for under 5 s and the kept one is not on
                // the company's foot.
                if (float.IsNaN(block.BetterPlaceSince) || _now - block.BetterPlaceSince < 5f
                    && !FootOn(in archers, keptAcross, keptAhead, true))
                { across = keptAcross; ahead = keptAhead; }
            }
            var place = PlacedBehindItsFoot(block, across, ahead);
            // Any move over 0.01 m restarts the clock on a better place, so the 5 s is counted
            // only while the kept place holds.
            if (block.PlaceKept == null || Distance(block.PlaceKept.Value, place) > 0.01f)
            { block.PlaceKept = place; block.BetterPlaceSince = float.NaN; }
            block.PlaceSeenAt = _now;
            return place;
        }

        /// <summary>Whether any of the company's own foot stand where a block
        /// of archers with its front on a place across and ahead of the anchor
        /// would stand on them; reserves passing the line are left out when
        /// asked, unless they wait behind it.</summary>
        private bool FootOn(in BrainRegiment archers, float across, float ahead, bool passesReserves = false)
        {
            var right = Right;
            foreach (var other in _own)
            {
                if (!IsFoot(other)) continue;
                // Reserves passing the line are left out only when asked, and only while they are
                // not waiting behind it.
                if (passesReserves && PassesThem(other) && !WaitsBehindTheLine(other)) continue;
                var body = BodyOf(other);
                if (body.Men <= 0 || !Readable(body)) continue;
                var center = Minus(Centre(body), _anchor);
                var deep = Dot(center, _forward);
                var half = HalfAlong(body, _forward);
                if (Math.Abs(Dot(center, right) - across) < archers.Width / 2 + HalfAlong(body, right)
                    && ahead > deep - half && ahead - archers.Depth < deep + half)
                    return true;
            }
            return false;
        }

        /// <summary>How far ahead a block of archers may stand at a place
        /// across and still be clear of the foot, allies and archers already
        /// placed this instant that overlap it across.</summary>
        private float ClearOfPhysicalFoot(in BrainRegiment archers, float across, float ahead, float behind,
                                          bool passesReserves = false)
        {
            _postsInTheWay.Clear();
            _rowsInTheWay.Clear();
            var halfWide = archers.Width / 2;
            var right = Right;
            void ReadBody(AdvanceBody body)
            {
                // Riders, empty or unreadable bodies, and negative sizes are not in the way.
                if (body.Men <= 0 || body.Riders || !Readable(body) || body.Width < 0 || body.Depth < 0)
                    return;
                var center = Minus(Centre(body), _anchor);
                if (Math.Abs(Dot(center, right) - across) >= halfWide + HalfAlong(body, right))
                    return;
                var deep = Dot(center, _forward);
                var half = HalfAlong(body, _forward);
                _rowsInTheWay.Add((deep + half, deep - half));
            }

            foreach (var foot in _own)
            {
                if (!IsFoot(foot)) continue;
                if (passesReserves && PassesThem(foot)) continue;
                ReadBody(BodyOf(foot));
            }
            foreach (var foot in _allies ?? Array.Empty<AdvanceBody>()) ReadBody(foot);
            // The company's own archers already placed this instant.
            foreach (var other in _own)
            {
                // Only archers placed at this same instant count, so blocks placed earlier in the
                // same pass push later ones back.
                if (other.Id == archers.Id || !_blocks.TryGetValue(other.Id, out var there)
                    || there.Role != ArrayRole.Archers
                    || there.PlacedAt != _now || Math.Abs(across - there.PlacedAcross) >= halfWide + other.Width / 2)
                    continue;
                _rowsInTheWay.Add((there.PlacedAhead, there.PlacedAhead - other.Depth));
                _postsInTheWay.Add((there.PlacedAhead, there.PlacedAhead - other.Depth));
            }

            // From the front back: a place that overlaps a row goes behind it,
            // eight metres behind archers and the given gap behind the rest.
            _rowsInTheWay.Sort((one, other) => other.Item1.CompareTo(one.Item1));
            // Rows run from the front back, so a place pushed behind one row is tested again
            // against the rows behind it. Pushes cascade backward and never forward.
            foreach (var way in _rowsInTheWay)
            {
                // `Contains` compares the two numbers, so any foot span equal to a placed archer
                // row's span also gets the 8 m gap.
                var back = _postsInTheWay.Contains(way) ? 8f : behind;
                // A place overlaps a row when its front lies past a point (back - 8) metres behind
                // the row's rear and its own rear lies short of the row's front. It then goes back
                // to `back` metres behind that rear. For archers (back 8) this reduces to plain
                // overlap. Example: foot rear at 40 and behind 20 push a place at 30 back to 20.
                if (ahead > way.Item2 - (back - 8f) && ahead - archers.Depth < way.Item1)
                    ahead = way.Item2 - back;
            }
            return ahead;
        }
    }
}
