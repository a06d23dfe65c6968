using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Between waves, while holding or standing: once any body of archers has cause to be
        /// back at its post (it already is, his foot are near or coming on, or horse are coming),
        /// every body of archers still out in front goes back to its post behind the line.
        /// </summary>
        private void FallBackTogether()
        {
            if (!_betweenWaves || (_phase != ArmyPhase.Holding && _phase != ArmyPhase.Standing) || !AnyFootLeft())
            {
                return;
            }

            string wave = null;
            var closeRange = false;
            var someOnIt = false;
            foreach (var own in _own)
            {
                if (!IsItsArchers(own, out var block))
                {
                    continue;
                }

                // Kept up for every archer body, even after a reason is found, so the check below
                // knows whether any body is still out in front; if all are already back there is
                // nothing to do.
                someOnIt = someOnIt || !block.Retired;
                // Only the first body with cause supplies the reason and the horse flag; later
                // bodies only feed someOnIt.
                if (wave != null)
                {
                    continue;
                }

                if (block.Retired)
                {
                    wave = $"group {own.Id + 1} ({own.Men}) of archers stands back at its post";
                    // A body already back passes on its own horse flag, so the ones sent back now
                    // are marked the same way.
                    closeRange = block.RetiredForHorse;
                }
                else if (FootComingAt(own))
                {
                    // The figure said is 70% of the archers' reach: reach 200 m reads "within 140
                    // m".
                    wave = $"his foot are within {ReachOf(own) * 0.7f:0} m of group {own.Id + 1} ({own.Men}) of archers,"
                        + " or coming on and would be soon";
                }
                else if (HorseComing(own) is { } horse)
                {
                    wave = $"group {own.Id + 1} ({own.Men}) of archers: {horse}";
                    closeRange = true;
                }
            }

            if (wave == null || !someOnIt)
            {
                return;
            }

            var recovered = new List<string>();
            foreach (var own in _own)
            {
                if (!IsItsArchers(own, out var block) || block.Retired)
                {
                    continue;
                }

                block.Retired = true;
                block.RetiredForHorse = closeRange;
                // Stamped with the present time for every body sent back, whatever the cause.
                block.HorseSeenAt = _now;
                recovered.Add($"{own.Id + 1} ({own.Men})");
            }

            // "groups" is used when more than one body is sent back.
            SayArchers("between waves " + wave + ": every body of archers goes back to its post behind the line"
                + " with it, group" + (recovered.Count > 1 ? "s" : string.Empty) + " "
                + string.Join(", ", recovered) + " from out in front");
        }

        private bool IsItsArchers(in BrainRegiment regiment, out Block block)
        {
            if (regiment.Kind == ArrayKind.Archers && regiment.Ours && !regiment.Held
                && _blocks.TryGetValue(regiment.Id, out block) && block.Role == ArrayRole.Archers)
            {
                return true;
            }

            // The out block must be set on every path; null marks a regiment that is not one of
            // its archers.
            block = null;
            return false;
        }

        private int FootHere()
        {
            var men = 0;
            foreach (var regiment in _own)
            {
                if (IsFoot(regiment) && regiment.Ours)
                {
                    men += regiment.Men;
                }
            }

            return men;
        }

        private int FootComing()
        {
            var men = 0;
            foreach (var regiment in _own)
            {
                if (IsFoot(regiment) && regiment.Ours)
                {
                    men += regiment.Coming;
                }
            }

            return men;
        }

        private int NearEnemyMen()
        {
            var men = 0;
            foreach (var enemy in _melee)
            {
                if (!GoingAway(enemy.Body.Id) && NearItsFoot(enemy.Body, 80f))
                {
                    men += enemy.Body.Men;
                }
            }

            // Shooters count only within 30 m of the foot, or within 150 m once it has gone for
            // his arrows; melee bodies count within 80 m. Bodies going away never count.
            var shootingThoseOut = _wentForHisArrows ? 150f : 30f;
            foreach (var enemy in _shooters)
            {
                if (!GoingAway(enemy.Body.Id) && NearItsFoot(enemy.Body, shootingThoseOut))
                {
                    men += enemy.Body.Men;
                }
            }

            return men;
        }

        private bool NearItsFoot(AdvanceBody enemy, float metres)
        {
            foreach (var own in _own)
            {
                if (IsFoot(own) && own.Ours && RegimentAdvance.Gap(BodyOf(own), enemy) < metres)
                {
                    return true;
                }
            }

            return false;
        }

        private int HisMenAtTheLineItForms()
        {
            var men = 0;
            foreach (var enemy in _melee)
            {
                if (!GoingAway(enemy.Body.Id) && AtTheLineItForms(enemy.Body, 80f))
                {
                    men += enemy.Body.Men;
                }
            }

            var shootingThoseOut = _wentForHisArrows ? 150f : 30f;
            foreach (var enemy in _shooters)
            {
                if (!GoingAway(enemy.Body.Id) && AtTheLineItForms(enemy.Body, shootingThoseOut))
                {
                    men += enemy.Body.Men;
                }
            }

            return men;
        }

        private bool AtTheLineItForms(AdvanceBody enemy, float nearAFight)
        {
            foreach (var own in _own)
            {
                if (IsFoot(own) && own.Ours
                    && RegimentAdvance.Gap(AtItsPlace(own), enemy) < (own.Fighting ? nearAFight : 45f))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The smallest gap between any body of his foot, placed where it stands in the formed
        /// line, and any enemy body of at least four men that is not a shooter.
        /// </summary>
        private float GapToTheLineItForms()
        {
            // Stays float.MaxValue when there is no foot or no enemy body of at least four men
            // that is not a shooter.
            var gap = float.MaxValue;
            foreach (var own in _own)
            {
                if (!IsFoot(own))
                {
                    continue;
                }

                var body = AtItsPlace(own);
                foreach (var enemy in _bodies)
                {
                    if (enemy.Men >= 4 && !IsShooter(enemy))
                    {
                        gap = Math.Min(gap, RegimentAdvance.Gap(body, enemy));
                    }
                }
            }

            return gap;
        }

        /// <summary>
        /// Where a body of his foot stands in the line: the place and facing of its block, or the
        /// body as it is when it has no place in the line.
        /// </summary>
        private AdvanceBody AtItsPlace(in BrainRegiment regiment)
        {
            var body = BodyOf(regiment);
            var block = ItsPlaceInTheLine(regiment);
            if (block == null)
            {
                return body;
            }

            body.Front = SpotInTheLine(block);
            body.Facing = FacingOf(block);
            return body;
        }

        /// <summary>
        /// The block of one of his own bodies that is not fighting, held or covering, or null.
        /// </summary>
        private Block ItsPlaceInTheLine(in BrainRegiment regiment)
        {
            if (!regiment.Ours || regiment.Fighting || regiment.Held || Covers(regiment)
                || !_blocks.TryGetValue(regiment.Id, out var block))
            {
                return null;
            }

            return block;
        }

        /// <summary>Where a block stands in the line: its rear post when retired, otherwise its place.</summary>
        private Spot SpotInTheLine(Block block)
        {
            return block.Retired ? Slot(block.RearAcross, block.RearAhead) : PlaceOf(block);
        }

        /// <summary>
        /// Between waves, the place and facing in the line of one of his bodies of foot by its id;
        /// null otherwise.
        /// </summary>
        public (Spot To, Spot FacingAt)? PlaceInTheLine(int id)
        {
            if (!_betweenWaves)
            {
                return null;
            }

            foreach (var own in _own)
            {
                if (!own.Ours || own.Id != id)
                {
                    continue;
                }

                var block = IsFoot(own) ? ItsPlaceInTheLine(own) : null;
                // The first regiment with the id decides: null when it is not foot or has no place
                // in the line.
                return block == null ? null : (SpotInTheLine(block), FacingOf(block));
            }

            return null;
        }

        /// <summary>
        /// Is the wave over? Few enough of the enemy near his foot, something still to come or
        /// enough left of the enemy, and it has stayed like that for a few seconds.
        /// </summary>
        private bool WaveIsOver()
        {
            var here = FootHere();
            // No wave ends before first contact, and never within 30 s of the last one ending.
            if (float.IsNaN(_firstContact) || here <= 0 || _now - _waveEndedAt < 30f || OnlyHisArchersAreLeft())
            {
                _quietSince = float.NaN;
                return false;
            }

            // With 400 foot here, more than 60 enemy men near the foot keeps the wave going.
            var near = here * 0.15f;
            var toCome = 0;
            foreach (var enemy in _melee)
            {
                toCome += enemy.Body.Men;
            }

            foreach (var enemy in _shooters)
            {
                toCome += enemy.Body.Men;
            }

            // With nothing left to come and no more than that share on the field, the wave is not
            // called over either.
            if (NearEnemyMen() > near || (_enemyToCome <= 0 && toCome <= near))
            {
                _quietSince = float.NaN;
                return false;
            }

            // The quiet timer starts on the first quiet check. Any failed check above resets it,
            // so the five seconds must be unbroken.
            _quietSince = float.IsNaN(_quietSince) ? _now : _quietSince;
            return _now - _quietSince >= 5f;
        }

        /// <summary>
        /// Does he fall back to form up on the foot coming up? Only when enough foot is coming
        /// and the rally point is far enough away; judged again no sooner than ten seconds on.
        /// </summary>
        private bool TimeToFallBack()
        {
            var here = FootHere();
            var coming = FootComing();
            if (!_fallsBack || float.IsNaN(_firstContact) || here <= 0 || _now - _waveEndedAt < 30f
                || _now < _judgesAgainAt
                || coming < here * 0.5f
                || Distance(RallyPoint(), MiddleOfFoot()) < 60f)
            {
                return false;
            }

            // Set before the judgement, so a "fights on" answer also waits ten seconds before it
            // is weighed again.
            _judgesAgainAt = _now + 10f;
            var near = NearEnemyMen();
            var goes = WaveDecision.FormsUpOnThem(_plan?.Kind, _martial, _boldness, here, coming, near, out var why);

            SayJudged($"with {coming} coming up to {here} against {near}, its commander of martial {_martial} "
                + (goes ? "forms up on them: " : "fights on: ") + why);

            return goes;
        }

        /// <summary>
        /// The judgement on whether the line forms up again: the men here and coming against the
        /// enemy now and still to come, said with the numbers it was decided on.
        /// </summary>
        private bool FormsUpAgain()
        {
            if (AlwaysFormsUp)
            {
                return true;
            }

            var toHand = 0;
            // Every enemy melee body and shooter counts here, going away or not.
            foreach (var enemy in _melee)
            {
                toHand += enemy.Body.Men;
            }

            foreach (var enemy in _shooters)
            {
                toHand += enemy.Body.Men;
            }

            var here = FootHere();
            var coming = FootComing();
            var goes = WaveDecision.FormsUpAgain(_plan?.Kind, _martial, _boldness,
                here, coming, toHand, _enemyToCome, out var why);

            SayJudged($"what was in front of it beaten, {here} and {coming} coming against {toHand} and"
                + $" {_enemyToCome}, its commander of martial {_martial} " + (goes ? "forms it up again: " : "goes on as it is: ") + why);

            return goes;
        }

        /// <summary>
        /// A judgement that repeats the last one is not said twice.
        /// </summary>
        private void SayJudged(string judged)
        {
            // Only compared with the last judgement said, so two judgements that alternate are
            // both said each time.
            if (judged != _judged)
            {
                _judged = judged;
                SayReserve(judged);
            }
        }

        /// <summary>
        /// Where he is falling back to: the weighted middle of his foot here and coming, no further
        /// than 150 m from the middle of his foot; his anchor when he has no foot.
        /// </summary>
        private Spot RallyPoint()
        {
            var way = 0f;
            var x = 0f;
            var y = 0f;
            foreach (var regiment in _own)
            {
                if (IsFoot(regiment) && regiment.Ours)
                {
                    way += regiment.Men + regiment.Coming;
                    x += regiment.Front.X * regiment.Men + regiment.ComingAt.X * regiment.Coming;
                    y += regiment.Front.Y * regiment.Men + regiment.ComingAt.Y * regiment.Coming;
                }
            }

            // No foot here or coming leaves nothing to weigh.
            if (way <= 0f)
            {
                return _anchor;
            }

            // 100 men at (0,0) and 100 coming at (400,0) weigh to (200,0). With the middle of the
            // foot at (0,0) it is pulled in to (150,0).
            var point = new Spot(x / way, y / way);

            var middle = MiddleOfFoot();
            return Distance(middle, point) > 150f ? Along(middle, Toward(middle, point), 150f) : point;
        }

        /// <summary>
        /// The wave is over: the line is formed afresh, and when there is a rally point the side
        /// falls back to it with every block of its foot let out.
        /// </summary>
        private void EndTheWave(Spot? rally)
        {
            WavesEnded++;
            // Only a wave that ends with a rally point counts as a fall back.
            FellBack += rally.HasValue ? 1 : 0;
            _betweenWaves = true;
            _holdsAfterForming = true;
            _wentForHisArrows = false;
            // Restarts the 30 s wait that WaveIsOver and TimeToFallBack both keep before judging
            // again.
            _waveEndedAt = _now;
            _quietSince = float.NaN;
            _screenedAgain = false;
            Reform(rally, anew: true);

            if (!rally.HasValue)
            {
                return;
            }

            _fallingBack = true;
            _formingLimit = 45f;

            foreach (var own in _own)
            {
                if (!IsFoot(own) || !own.Ours || !_blocks.TryGetValue(own.Id, out var block))
                {
                    continue;
                }

                // This must come after Reform, because Reform runs BackInTheLine on every block
                // and that clears BreaksOff; letting the blocks out first would be undone at once.
                LetOut(block);
            }
        }

        /// <summary>
        /// Lets a block break off.
        /// </summary>
        private void LetOut(Block block)
        {
            block.BreaksOff = true;
            block.BrokeOffAt = _now;
        }

        private bool HeldLongEnough()
        {
            var since = _now - _phaseSince;
            // After 90 seconds the hold ends whatever else stands.
            if (since >= 90f)
            {
                return true;
            }

            if (HisFootAreFinished())
            {
                return Formed() && !AnyFootInAFight();
            }

            var coming = FootComing();
            if (GoesOnWithNoRisk(coming))
            {
                return true;
            }

            // With 300 here and 100 coming, 100 <= 100 still passes the quarter test.
            return since >= HoldSeconds(_tactics) &&
                   Formed() && coming <= (FootHere() + coming) * 0.25f &&
                   !(LetsThemCome(_tactics) && _enemyToCome > 0);
        }

        /// <summary>
        /// Whether the line goes on as soon as it has formed instead of holding: formed, not
        /// fighting, not much still coming, no real body of his walking off, and no risk in it.
        /// </summary>
        private bool GoesOnWithNoRisk(int coming)
        {
            // Only judged for a side with no ally beside it, or none at all.
            if ((_side != null && !_side.Alone) || !Formed() || AnyFootInAFight() || coming > (FootHere() + coming) * 0.25f
                || ARealBodyOfHisFootWalksOff() || !NoRiskInIt(out var ours, out var his))
            {
                return false;
            }

            SayJudged($"with {ours} here against {his} of his left and still to come, and the strength of {_power:0.0} to his one, there is no risk "
                + "in going on: it goes on as soon as it has formed, and does not hold");
            return true;
        }

        private bool NoRiskInIt(out int ours, out int his)
        {
            ours = 0;
            foreach (var regiment in _own)
            {
                if (regiment.Ours)
                {
                    ours += Math.Max(0, regiment.Men);
                }
            }

            his = Math.Max(0, _enemyToCome);
            foreach (var enemy in _bodies)
            {
                his += Math.Max(0, enemy.Men);
            }

            // 600 against 400 with strength 1.5 passes; 590 against 400 does not. Ours counts
            // every regiment, not just foot, and negative counts are read as zero.
            return ours > 0 && ours >= his * 1.5f && _power >= 1.5f;
        }

        private bool ARealBodyOfHisFootWalksOff()
        {
            var significant = FootHere() * 0.15f;
            foreach (var enemy in _melee)
            {
                // A body counts as real when it is more than 15% of the foot here.
                if (enemy.Body.Men > significant && GoingAway(enemy.Body.Id))
                {
                    return true;
                }
            }

            return false;
        }

        private void ReadTheStand()
        {
            var stand = Stand;
            // Fighting when within 4.5 m, an allied fight is close, or any own foot is fighting.
            var fighting = _standGap <= 4.5f || AlliedFightNearby();
            foreach (var own in _own)
            {
                fighting = fighting || own.Fighting && IsFoot(own);
            }

            stand.Tick(_now, _standGap, fighting, _underFire);

            // && binds tighter than ||, so it counter-attacks either when the stand is fighting
            // and the strength reaches the tactics threshold, or whenever only his archers are
            // left, fighting or not.
            if (stand.Fighting(_now) && _power >= DefensiveArray.CounterAttackAt(_tactics) || OnlyHisArchersAreLeft())
            {
                stand.CounterAttack();
            }

            if (!stand.Over)
            {
                MoveTheReserve();
                return;
            }

            // Once the stand is over, a fight or melee within 80 m commits every block and closes
            // instead of forming again.
            if (fighting || _meleeGap < 80f)
            {
                foreach (var block in _blocks.Values)
                {
                    block.Committed = true;
                    NoteReserveGoneIf(block);
                }

                Go(ArmyPhase.Closing, 45f);
                return;
            }

            Reform();
        }

        /// <summary>
        /// Moves the reserve behind the end of the line on the threatened side. Only reserve
        /// blocks still in line and not in square are moved, and not more often than every
        /// 45 seconds.
        /// </summary>
        private void MoveTheReserve()
        {
            // && binds tighter than ||: standing where it stood only blocks the move while the
            // stand gap is over 150 m.
            if (_asDrawnUp || _whereItStood && _standGap > 150f || _tactics < 30 || _now - _reserveMovedAt < 45f)
            {
                return;
            }

            var bodies = new List<(Spot At, float Width, int Men)>();
            foreach (var body in _bodies)
            {
                if (!IsShooter(body))
                {
                    bodies.Add((body.Front, body.Width, body.Men));
                }
            }

            var frontage = Frontage();
            var side = DefensiveArray.ThreatenedSide(_anchor, _forward, frontage, bodies);
            // Zero means no side is threatened; the same side as before means the reserve is
            // already there.
            if (side == 0 || side == _reserveSide)
            {
                return;
            }

            var offset = 0f;
            var moved = false;
            foreach (var regiment in _own)
            {
                if (!_blocks.TryGetValue(regiment.Id, out var block) || block.Role != ArrayRole.Reserve
                    || block.State != BlockState.InLine || regiment.Square)
                {
                    continue;
                }

                var end = Minus(DefensiveArray.BehindTheEnd(Slot(block.Across, block.Ahead), _anchor, _forward,
                    frontage - offset * 2f, regiment.Width, side), _anchor);
                // Stored relative to the anchor, split into its right and forward parts.
                block.Across = Dot(end, Right);
                block.Ahead = Dot(end, _forward);
                offset += regiment.Width + 6f;
                moved = true;
            }

            // The side is only recorded when a block actually moved, so with no movable reserve
            // the next call tries again without waiting 45 seconds.
            if (moved)
            {
                _reserveSide = side;
                _reserveMovedAt = _now;
            }
        }

        private bool Formed()
        {
            foreach (var regiment in _own)
            {
                if (!_blocks.TryGetValue(regiment.Id, out var block) || !regiment.Ours || regiment.Held)
                {
                    continue;
                }

                // Between waves, foot that has fought counts as in line; any other block not in
                // line is left out of the check.
                if (block.State != BlockState.InLine && (!_betweenWaves || !IsFoot(regiment) || block.State != BlockState.Fought))
                {
                    continue;
                }

                if (Covers(regiment))
                {
                    continue;
                }

                // A retired block is checked against its place in the row when it has one,
                // otherwise against its rear post.
                var place = !block.Retired ? PlaceOf(block)
                    : block.InTheRow ? RowPlace(block)
                    : Slot(block.RearAcross, block.RearAhead);
                // More than 8 m from its place and the line is not formed. With no block to check,
                // it counts as formed.
                if (Distance(regiment.Front, place) > 8f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Once the enemy is not close, lays the line out once more with the reserve's side fixed.
        /// </summary>
        private void Settle()
        {
            // Either way the line is laid out at most once: never while melee is within 100 m.
            if (_settled || _meleeGap < 100f)
            {
                _settled = true;
                return;
            }

            _settled = true;
            var regiments = Regiments();
            var roles = new Dictionary<int, ArrayRole>();
            foreach (var regiment in regiments)
            {
                // Every regiment from Regiments() must have a block; the indexer throws otherwise.
                roles[regiment.Id] = _blocks[regiment.Id].Role;
            }

            LayOut(regiments, roles, _anchor, _forward, _anchoredSide, _reserveSide != 0);
        }

        /// <summary>
        /// The gap he stops his infantry at: a bows' range when he halts to shoot, the longer
        /// one as well when the enemy is coming on, and otherwise 45 m.
        /// </summary>
        private float StopGap()
        {
            if (HaltsToShoot())
            {
                return HeComesOn() ? Math.Max(BowsGap(), LongBowsGap()) : BowsGap();
            }

            return 45f;
        }

        /// <summary>
        /// The longest stand-off his archers out in front can shoot over.
        /// </summary>
        private float LongBowsGap()
        {
            var longest = 0f;
            foreach (var own in _own)
            {
                if (_blocks.TryGetValue(own.Id, out var block) && block.Role == ArrayRole.Archers
                    && !block.Retired && own.Ours && block.Ahead > 0f)
                {
                    // 2.142857 times 0.9 is about 1.93 times the reach. Ahead 20 m, reach 70 m,
                    // depth 10 m gives 20 + 135 - 10 = 145 m, then capped by MostStandOffMetres.
                    // It is 0 when no archers are out in front.
                    longest = Math.Max(longest, block.Ahead
                        + ReachOf(own) * 2.142857f * 0.9f - own.Depth);
                }
            }

            // Never beyond MostStandOffMetres.
            return Math.Min(longest, MostStandOffMetres);
        }

        private bool HeComesOn()
        {
            var gap = float.MaxValue;
            var movingOn = false;
            foreach (var body in _melee)
            {
                var given = GapFromItsMen(body.Body);
                // Only the nearest melee body decides; on a tie the first is kept. No track means
                // not coming on.
                if (given < gap)
                {
                    gap = given;
                    movingOn = _tracks.TryGetValue(body.Body.Id, out var track) && track.Away <= -1f;
                }
            }

            return movingOn;
        }

        private float BowsGap()
        {
            var ahead = 0f;
            var reach = 0f;
            foreach (var own in _own)
            {
                if (_blocks.TryGetValue(own.Id, out var block) && block.Role == ArrayRole.Archers
                    && !block.Retired && own.Ours)
                {
                    ahead = Math.Max(ahead, block.Ahead);
                    reach = Math.Max(reach, ReachOf(own));
                }
            }

            if (ahead > 0f && HasArchersToShoot())
            {
                // Ahead 30 m with reach 100 m gives 110 m.
                return Math.Min(ahead + reach * 0.8f,
                    MostStandOffMetres);
            }

            var bows = BowsMetres;
            foreach (var enemy in _shooters)
            {
                var behind = Math.Max(0f, Dot(Minus(Centre(enemy.Body), _anchor), _forward)
                    - HalfAlong(enemy.Body, _forward) - _lineGap);
                // Each enemy shooter raises the gap to its reach plus 10 m, less how far it stands
                // behind the line gap; that distance is never negative.
                bows = Math.Max(bows, enemy.Reach + 10f - behind);
            }

            return Math.Min(bows, MostStandOffMetres);
        }

        /// <summary>
        /// How long he may wait for the volley before the men close: the plan's answer, or the
        /// tactics stat, longer against a force that has no archers.
        /// </summary>
        private float ExchangeFor()
        {
            // A plan with an answer overrides the stat; without enemy shooters the stat time is
            // half again as long.
            return _plan?.ShootsFor(_shooters.Count > 0)
                ?? ExchangeSeconds(_tactics) * (_shooters.Count == 0 ? 1.5f : 1f);
        }

        /// <summary>
        /// Does he halt to shoot: the plan does not forbid it, archers are out, and his is an army
        /// of archers.
        /// </summary>
        private bool HaltsToShoot()
        {
            // True when there is no plan or the plan allows halting.
            if (_plan is not { HaltsToShoot: false } && AnyArchersOut())
            {
                return IsAnArmyOfArchers(1f);
            }

            return false;
        }

        private bool IsAnArmyOfArchers(float of)
        {
            var ours = ArchersOnTheField();
            // 100 archers with 300 foot gives 100 >= 100, so it counts as an army of archers.
            return ours >= (ours + FootHere()) * 0.25f * of && HasArchersToShoot();
        }

        /// <summary>
        /// Whether he has archers enough to shoot: a fair share of his foot, and either nothing of
        /// the enemy left or his foot less than twice what the enemy has.
        /// </summary>
        private bool HasArchersToShoot()
        {
            var ours = ArchersOnTheField();
            var here = FootHere();
            if (ours <= 0 || ours < here * FewArchersShare)
            {
                return false;
            }

            var toCome = _enemyToCome;
            foreach (var enemy in _melee)
            {
                toCome += enemy.Body.Men;
            }

            foreach (var enemy in _shooters)
            {
                toCome += enemy.Body.Men;
            }

            // With 500 foot against 200 of the enemy here and to come, it does not shoot.
            return toCome <= 0 || here < toCome * 2f;
        }

        /// <summary>
        /// Remembers how each regiment stood in the opening line, its frontage, and the archers'
        /// rear posts, unless an earlier shape is kept.
        /// </summary>
        private void RememberTheOpening()
        {
            if (_keepsAnEarlierShape)
            {
                // A kept earlier shape leaves the opening as first recorded.
                return;
            }

            foreach (var own in _own)
            {
                // The first opening recorded for a regiment is kept; later calls never overwrite
                // it.
                if (_opening.ContainsKey(own.Id) || !_blocks.TryGetValue(own.Id, out var block))
                {
                    continue;
                }

                _opening[own.Id] = (block.Role, block.Across, block.Ahead, own.Kind);
                if (own.Men > 0 && own.Width > 0f && own.Depth > 0f)
                {
                    // Only kept with men, width and depth all positive, so the later fill and
                    // depth sums never divide by zero.
                    _openingFrontage[own.Id] = (own.Width, own.Depth, own.Men);
                }

                if (block.Role == ArrayRole.Archers)
                {
                    _openingPosts[own.Id] = (block.RearAcross, block.RearAhead);
                }
            }
        }

        private bool OpenedAs(in BrainRegiment regiment, out (ArrayRole Role, float Across, float Ahead, ArrayKind Kind) opening)
        {
            // An opening only counts while the regiment is still of the kind it opened as.
            return _opening.TryGetValue(regiment.Id, out opening) && opening.Kind == regiment.Kind;
        }

        /// <summary>
        /// The line in the shape it opened in: each regiment with an opening of its own kind gets
        /// its opening role and place around the centre, at its drawn-up width and ranks; the rest
        /// get a role by what they are. Null when no regiment has an opening shape.
        /// </summary>
        private (List<ArrayRegiment> Regiments, IReadOnlyDictionary<int, ArrayRole> Roles)? InItsOpeningShape(
            IReadOnlyList<ArrayRegiment> regiments, Spot centre, Spot forward)
        {
            var across = Unit(forward);
            // Perpendicular to the facing, so opening offsets across the line are measured along
            // it.
            var along = new Spot(across.Y, -across.X);
            var roles = new Dictionary<int, ArrayRole>();
            var draft = new List<ArrayRegiment>(regiments.Count);
            var reshaped = 0;
            foreach (var regiment in regiments)
            {
                if (!_opening.TryGetValue(regiment.Id, out var opening) || opening.Kind != regiment.Kind)
                {
                    roles[regiment.Id] = PartByWhatItIs(OwnRegiment(regiment.Id));
                    draft.Add(regiment);
                    continue;
                }

                reshaped++;
                roles[regiment.Id] = opening.Role;
                var drawnUp = InTheLinesRanks(AtItsDrawnUpWidth(regiment, opening.Role), opening.Role);
                if (_blocks.TryGetValue(regiment.Id, out var shaped))
                {
                    // NaN marks an unchanged width, so the ground check falls back to the line or
                    // current width.
                    shaped.ReformWidth = drawnUp.Width != regiment.Width ? drawnUp.Width : float.NaN;
                }

                // The opening offset is laid across the facing and then ahead along it, from the
                // new centre.
                draft.Add(drawnUp with { At = Along(Along(centre, along, opening.Across), across, opening.Ahead) });
            }

            // Null when no regiment kept its kind, so the caller picks roles another way.
            return reshaped > 0 ? (draft, roles) : null;
        }

        /// <summary>
        /// The frontage a body of front or reserve foot is drawn up over when it is laid again:
        /// at or above full strength the width it was drawn up at, deeper by its fill; under
        /// strength narrower, no wider than it was drawn up at.
        /// </summary>
        private ArrayRegiment AtItsDrawnUpWidth(ArrayRegiment regiment, ArrayRole role)
        {
            if (role != ArrayRole.Front && role != ArrayRole.Reserve
                || regiment.Kind != ArrayKind.Infantry && regiment.Kind != ArrayKind.MenAtArms
                || regiment.Men <= 0 || !_opening.TryGetValue(regiment.Id, out var opening)
                || opening.Kind != regiment.Kind || !_openingFrontage.TryGetValue(regiment.Id, out var drawnUp)
                || drawnUp.Men <= 0)
            {
                return regiment;
            }

            // At 150 men of 100 drawn up, the width stays and the depth is half again as deep.
            // Under strength, the width is bounded by the drawn-up width, and the depth is set so
            // width times depth stays the drawn-up area scaled by fill.
            var fill = (float)regiment.Men / drawnUp.Men;
            if (fill >= 1f)
            {
                return regiment with { Width = drawnUp.RideBy, Depth = drawnUp.Deep * fill };
            }

            var width = Math.Min(drawnUp.RideBy,
                RankDepth.WidthFor(regiment.Men, drawnUp.RideBy * fill, drawnUp.Deep, 4));
            return regiment with { Width = width, Depth = drawnUp.Deep * fill * drawnUp.RideBy / width };
        }

        /// <summary>
        /// Widens a front body of foot so it stands no more than the line's most ranks deep,
        /// unless the line keeps the shape it was drawn up in.
        /// </summary>
        private ArrayRegiment InTheLinesRanks(ArrayRegiment regiment, ArrayRole role)
        {
            if (_asDrawnUp || MostRanksInTheLine <= 0 || role != ArrayRole.Front
                || regiment.Kind != ArrayKind.Infantry && regiment.Kind != ArrayKind.MenAtArms)
            {
                return regiment;
            }

            var width = RankDepth.WidthFor(
                regiment.Men, regiment.Width, regiment.Depth, MostRanksInTheLine);
            // Only ever widens; the depth shrinks so width times depth stays the same.
            return width > regiment.Width
                ? regiment with { Width = width, Depth = regiment.Depth * regiment.Width / width }
                : regiment;
        }

        /// <summary>Whether enough of the enemy that is not going away is still ahead of the line.</summary>
        private bool HisLineStillAhead()
        {
            var men = 0;
            foreach (var enemy in _melee)
            {
                // Bodies going away add nothing; more than 15% of the foot here still counts as
                // ahead.
                men += GoingAway(enemy.Body.Id) ? 0 : enemy.Body.Men;
            }

            return men > FootHere() * 0.15f;
        }

        /// <summary>
        /// The line moves on again in the same shape: every block back in line, the archers
        /// retired only when the enemy is within the rescreen distance.
        /// </summary>
        private void ComeOnAgain()
        {
            foreach (var block in _blocks.Values)
            {
                BackInTheLine(block);
                if (block.Role == ArrayRole.Archers)
                {
                    // Archers stay retired only while melee is inside the rescreen distance; the
                    // horse flag is always cleared.
                    var someoneNear = _meleeGap < RescreenMetres;
                    block.Retired = someoneNear;
                    block.RetiredForHorse = false;
                    ShootsNoLonger(block);
                }
            }

            // Contact state is cleared so the next wave's timings start from nothing.
            _firstContact = float.NaN;
            _ownFightBegan = float.NaN;
            _fightBegun = false;
            _bowsFiring = false;
            _lineMet = false;
            _quietSince = float.NaN;
            Go(ArmyPhase.Marching, 45f);
        }

        private static void BackInTheLine(Block block)
        {
            block.State = BlockState.InLine;
            block.Advance = null;
            block.Committed = false;
            block.HasGiven = false;
            block.BreaksOff = false;
            block.DressUntil = 0f;
            block.Assault = null;
            block.EdgeTask = null;
            block.MadeItsMove = false;
            block.StopsBacking();
        }

        /// <summary>
        /// Back to the formed line. When the line keeps its drawn-up shape or where it stood it is
        /// formed as drawn up; otherwise it is laid out around the rally point, what is left of it,
        /// or where it is now, in its opening shape where it has one, with fresh roles on a full
        /// re-form, or with the roles it had.
        /// </summary>
        private void Reform(Spot? rally = null, bool anew = false)
        {
            Reforms++;
            // Every block is reset before the new line is laid out.
            foreach (var block in _blocks.Values)
            {
                // Committed reserves and flank guards go back into the front, except when the line
                // keeps its drawn-up shape.
                if (!_asDrawnUp && (block.Committed && block.Role == ArrayRole.Reserve || block.Role == ArrayRole.FlankGuard))
                {
                    block.Role = ArrayRole.Front;
                }

                BackInTheLine(block);
                ShootsNoLonger(block);
                block.ShallowWidth = 0f;
                if (anew && !_asDrawnUp)
                {
                    // A full re-form drops each block's own width unless the line keeps its
                    // drawn-up shape.
                    block.OwnWidth = float.NaN;
                }
            }

            _firstContact = float.NaN;
            _ownFightBegan = float.NaN;
            _fightBegun = false;
            _lineMet = false;
            _bowsFiring = false;
            _lostABattle = false;
            _reserveSide = 0;
            // Marking the line settled here means Settle does nothing until the flag is cleared
            // again.
            _settled = true;

            // Keeping the drawn-up shape or where it stood skips the layout around a new frame.
            if (_asDrawnUp || _whereItStood)
            {
                FormAsItWasDrawnUp(rally, anew);
            }
            else
            {
                Spot centre, forward;
                // A rally point frames the line there; a fresh re-form frames what is left;
                // otherwise it forms where it is.
                if (rally.HasValue)
                    (centre, forward) = FrameAt(rally.Value);
                else if (anew)
                    (centre, forward) = FrameOfWhatIsLeft();
                else
                    (centre, forward) = FrameFromHere();

                var regiments = Regiments();
                IReadOnlyDictionary<int, ArrayRole> roles;
                // An opening shape, when any regiment has one, supplies both places and roles.
                if (InItsOpeningShape(regiments, centre, forward) is { } withReserve)
                {
                    regiments = withReserve.Regiments;
                    roles = withReserve.Roles;
                }
                else if (anew)
                {
                    // With no opening shape, a fresh re-form assigns roles anew; otherwise each
                    // block keeps the role it had.
                    roles = DefensiveArray.Assign(AttackPlan(_tactics), regiments, centre, forward, 0);
                }
                else
                {
                    var kept = new Dictionary<int, ArrayRole>();
                    foreach (var regiment in regiments)
                    {
                        kept[regiment.Id] = _blocks[regiment.Id].Role;
                    }

                    roles = kept;
                }

                foreach (var regiment in regiments)
                {
                    // The strength each block starts the new wave with.
                    _blocks[regiment.Id].StartMen = regiment.Men;
                }

                // The reserve side is left unfixed here; Settle is what lays out with it fixed.
                LayOut(regiments, roles, centre, forward, 0, false);
            }

            // Runs after the layout and may move the anchor, before the gaps are read and the
            // screen is sent.
            StandOnItsGround();
            ReadTheGaps();
            ScreenIfThereIsTime();
            // The forming phase is entered only after the ground check, gaps and screen are done.
            Go(ArmyPhase.Forming, 20f);
        }

        /// <summary>Every reform that moved the line to find ground its blocks of foot can stand on.</summary>
        public int ReformsMovedForTheGround { private set; get; }

        /// <summary>Every reform where fewer than all its blocks of foot had ground to stand on.</summary>
        public int ReformsShortOfGround { private set; get; }

        /// <summary>The most looks at the ground any reform took.</summary>
        public int MostGroundLooks { private set; get; }

        /// <summary>
        /// Whether the line just laid out stands on ground its blocks of foot can stand on and
        /// reach; if not, it is moved back or aside to where more of them can, and what was done
        /// is told.
        /// </summary>
        private void StandOnItsGround()
        {
            // Nothing to check without a test for ground, or when the line keeps its drawn-up
            // shape.
            if (_asDrawnUp || _canStand is not { } stands)
            {
                return;
            }

            var blocks = new List<ReformBlock>();
            foreach (var own in _own)
            {
                // Only front and reserve foot with men here or coming are placed on ground.
                if (!own.Ours || !IsFoot(own) || own.Held || Covers(own) || own.Men + own.Coming <= 0
                    || !_blocks.TryGetValue(own.Id, out var block)
                    || block.Role != ArrayRole.Front && block.Role != ArrayRole.Reserve)
                {
                    continue;
                }

                // The reform width wins, then a front block's line width, then its present width.
                var width = !float.IsNaN(block.ReformWidth)
                    ? block.ReformWidth
                    : block.Role == ArrayRole.Front && !float.IsNaN(block.LineWidth)
                        ? block.LineWidth
                        : own.Width;
                // Depth is scaled to keep the block's area at the new width. It is left alone when
                // either width is 0.5 m or less, which would make the ratio meaningless.
                var deep = width > 0.5f && own.Width > 0.5f
                    ? own.Depth * own.Width / width
                    : own.Depth;
                blocks.Add(new ReformBlock(own.Id, block.Across, block.Ahead, width, deep));
            }

            var ground = ReformGround.Find(blocks, _anchor, _forward, stands, _groundClear, _canReach);
            // Keeps the most looks any single reform has taken.
            MostGroundLooks = Math.Max(MostGroundLooks, ground.Looks);
            // Every block already had ground where it was laid; nothing to move or tell.
            if (ground.StoodWhereLaid == ground.Of)
            {
                return;
            }

            if (ground.Moved)
            {
                ReformsMovedForTheGround++;
                // The anchor is moved back along the facing and then aside, so the whole frame
                // shifts with it.
                _anchor = Along(Along(_anchor, _forward, -ground.Back), Right, ground.Right);
                // Said only when the line moved sideways as well as back.
                var aside = ground.Right == 0f ? string.Empty
                    : $" and {Math.Abs(ground.Right):0} m to its {(ground.Right > 0f ? "right" : "left")}";
                _formingNews.Add(
                    $"forms up on ground its blocks can stand on: where its frame was laid {ground.StoodWhereLaid}"
                    + $" of its {ground.Of} blocks of foot had ground to stand on that they could get to, "
                    + $"and it forms up {ground.Back:0} m further back{aside}, where {ground.Stand} of them do"
                    + $" ({ground.Looks} looks at the ground)");
            }

            // Told only when the line did not move; a moved line already said how many stand.
            if (ground.Stand < ground.Of)
            {
                ReformsShortOfGround++;
                // A line that moved has already told its news above.
                if (!ground.Moved)
                {
                    _formingNews.Add(
                        $"forms up where its frame was laid: {ground.StoodWhereLaid} of its {ground.Of} blocks"
                        + " of foot have ground there to stand on that they can get to, and no ground within 60 m"
                        + $" back or 30 m aside holds more of them ({ground.Looks} looks at the ground)");
                }
            }
        }
    }
}
