using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield.V2
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Runs once per tick. The stand is read first, and it may itself send the army in or
        /// re-form it, so the switch below acts on the phase as it stands after that. A phase
        /// change made here is acted on from the next tick.
        /// </summary>
        private void NextPhase()
        {
            if (Defending) ReadTheStand();
            ScreenAgainOnceHeHasGone();
            switch (_phase)
            {
                case ArmyPhase.Forming:
                    // A charge begins while the lines are still forming up;
                    // the regiments press on as they come into place.
                    if (!Defending && (MeetsHimNow() || GoesForHisArrows()))
                    {
                        Go(ArmyPhase.Closing, 45f);
                        break;
                    }
                    if (StillLockingShields()) break;
                    // The forming limit caps the wait; after a fall back EndTheWave sets it to 45
                    // s.
                    if (Formed() || _now - _phaseSince >= _formingLimit)
                    {
                        Settle();
                        Stand?.Reached(_now);
                        // Defending, the line waits for him wherever it forms
                        // up. Attacking, it holds there for a moment first
                        // when it has just formed up again between waves.
                        bool held = Defending || _holdsAfterForming;
                        // Cleared so the hold happens only once per re-form.
                        _holdsAfterForming = false;
                        Go(held ? ArmyPhase.Standing : ArmyPhase.Marching, 45f);
                    }
                    break;

                case ArmyPhase.Standing:
                    if (!Defending)
                    {
                        if (MeetsHimNow() || GoesForHisArrows())
                        {
                            Go(ArmyPhase.Closing, 45f);
                            break;
                        }
                        // A defending army never leaves Standing here; only the stand, read above,
                        // sends it in or re-forms it.
                        if (HeldLongEnough()) Go(ArmyPhase.Marching, 45f);
                    }
                    break;

                case ArmyPhase.Marching:
                    if (MeetsHimNow() || GoesForHisArrows())
                    {
                        Go(ArmyPhase.Closing, 45f);
                        break;
                    }
                    if (EnemyIsWellOffItsWay())
                    {
                        Reform();
                        break;
                    }
                    // At the stopping gap the army either halts to shoot or
                    // closes straight away.
                    if (_lineGap <= StopGap() + 0.5f)
                    {
                        if (!HaltsToShoot())
                        {
                            Go(ArmyPhase.Closing, 45f);
                            break;
                        }
                        // Between waves, with his foot finished, the mass goes
                        // straight on rather than stopping to shoot again.
                        if (_betweenWaves && HisFootAreFinished())
                        {
                            Go(ArmyPhase.Closing, 45f);
                            break;
                        }
                        _exchangeUntil = _now + ExchangeFor();
                        Go(ArmyPhase.Exchanging, 45f);
                    }
                    break;

                case ArmyPhase.Exchanging:
                    CountTheFalls();
                    if (MeetsHimNow() || GoesForHisArrows() ||
                        _now >= _exchangeUntil || !StillShoots() ||
                        !WinsTheShooting())
                        Go(ArmyPhase.Closing, 45f);
                    break;

                case ArmyPhase.Closing:
                    // Once met, the line stays met until ComeOnAgain or Reform clears it.
                    if (_meleeGap <= 45f) _lineMet = true;
                    // A wave in contact is judged: fall back to a rally point,
                    // form up again once what was in front of it is beaten,
                    // or come on again as it is.
                    if (TimeToFallBack())
                    {
                        EndTheWave(RallyPoint());
                        break;
                    }
                    if (WaveIsOver())
                    {
                        // The form-up question is asked only once his line was met or has gone.
                        // Otherwise the wave comes on again as it is.
                        if (_lineMet || !HisLineStillAhead())
                        {
                            if (FormsUpAgain())
                            {
                                EndTheWave(null);
                                break;
                            }
                        }
                        ComeOnAgain();
                    }
                    break;
            }
        }

        /// <summary>
        /// A horse fight sends the army in once the exchange has run for a while.
        /// </summary>
        private bool HorseFightSendsItIn() =>
            _horseInAFight && _phase == ArmyPhase.Exchanging &&
            _now - _phaseSince >= 20f;

        /// <summary>
        /// Elephants send the army in once the exchange has run for a short while.
        /// </summary>
        private bool ElephantsSendItIn() =>
            _elephantsSendItIn && _phase == ArmyPhase.Exchanging &&
            _now - _phaseSince >= 8f;

        private bool MeetsHimNow()
        {
            if (!_betweenWaves)
                return _fightBegun || _meleeGap <= 45f ||
                    AlliedFightNearby() || HorseFightSendsItIn() ||
                    ElephantsSendItIn() || GoesInWithItsSide();
            // Between waves, precedence groups this as GoesToItsSide() || (gap test && enough of
            // his men near). While falling back only an 8 m contact counts. Otherwise the nearer
            // of the melee and stand gaps must be within 45 m.
            return GoesToItsSide() ||
                (_fallingBack ? _meleeGap <= 8f :
                    Math.Min(_meleeGap, _standGap) <= 45f) &&
                NearEnemyMen() > FootHere() * 0.15f;
        }

        /// <summary>
        /// Between waves and not falling back only. It applies when his archers alone are left, or
        /// when in his arrows and either formed with no foot fighting or 10 s past the wave's end.
        /// </summary>
        private bool GoesForHisArrows() => _betweenWaves && !_fallingBack &&
            (OnlyHisArchersAreLeft() ||
             InHisArrows() && (Formed() && !AnyFootInAFight() ||
                _now - _waveEndedAt >= 10f));

        /// <summary>
        /// How long the shooting runs before it is judged: the better a
        /// commander's tactics, the sooner he reads it.
        /// </summary>
        public static float JudgesTheShootingSeconds(int tactics) =>
            tactics >= 40 ? 8f :
            tactics >= 30 ? 12f :
            16f;

        /// <summary>
        /// Whether shooting is going our way: once the judging time has passed,
        /// the share of his men fallen must be greater than the share of ours.
        /// </summary>
        private bool WinsTheShooting()
        {
            // Until the judging time has run, the shooting counts as won, so the exchange cannot
            // end early on a handful of early losses.
            if (_now - _phaseSince < JudgesTheShootingSeconds(_tactics)) return true;
            int ours = MenOnFoot() + _oursFell;
            int his = HisMenOnFoot() + _hisFell;
            // Compares his fallen share with ours by cross-multiplying instead of dividing. Each
            // total is the men still on foot plus those fallen within the window. Example: ours
            // 900 + 100 = 1000 and his 500 + 100 = 600 gives 100 × 1000 > 100 × 600, so it is won.
            // Equal falls, or an empty side, count as lost and the army closes.
            return ours > 0 && his > 0 && (long)_hisFell * ours > (long)_oursFell * his;
        }

        private void CountTheFallsAfresh()
        {
            _ourMenSeen.Clear();
            _hisMenSeen.Clear();
            _falls.Clear();
            _oursFell = 0;
            _hisFell = 0;
            _noneOutSince = float.NaN;
            // Just after the clear, every tally here comes back zero. The call only records
            // present strengths, so the first counted pass measures from now.
            if (_phase == ArmyPhase.Exchanging) FallenSinceTheLastPass();
        }

        /// <summary>
        /// Every pass's tally joins the rolling count, and whatever is older than
        /// the judging time is dropped from it again.
        /// </summary>
        private void CountTheFalls()
        {
            (int ours, int his) = FallenSinceTheLastPass();
            _falls.Enqueue((_now, ours, his));
            _oursFell += ours;
            _hisFell += his;
            // The rolling window is as long as the judging time, for example 12 s at tactics 35.
            // An entry exactly that old is kept, because the test is strict.
            while (_falls.Count > 0 && _now - _falls.Peek().Seconds > JudgesTheShootingSeconds(_tactics))
            {
                var old = _falls.Dequeue();
                _oursFell -= old.Ours;
                _hisFell -= old.His;
            }
            // NaN while any archers are out. Otherwise it keeps the first moment none were out,
            // which is what the 4-second test in StillShoots measures from.
            _noneOutSince = AnyArchersOut() ? float.NaN :
                float.IsNaN(_noneOutSince) ? _now : _noneOutSince;
        }

        /// <summary>
        /// The men down since the pass before, ours and his.
        /// </summary>
        private (int ours, int his) FallenSinceTheLastPass()
        {
            int ours = 0;
            // Our horse are not counted among the fallen.
            foreach (BrainRegiment b in _own)
            {
                // Horse are left out so our tally matches MenOnFoot, which the share in
                // WinsTheShooting is taken against.
                if (b.Kind == ArrayKind.Horse) continue;
                ours += FallenSince(_ourMenSeen, b.Id, b.Men);
            }
            int his = 0;
            foreach (BrainEnemy e in _melee) his += FallenSince(_hisMenSeen, e.Body.Id, e.Body.Men);
            foreach (BrainEnemy e in _shooters) his += FallenSince(_hisMenSeen, e.Body.Id, e.Body.Men);
            return (ours, his);
        }

        private static int FallenSince(
            Dictionary<int, int> seen, int id, int men)
        {
            // A regiment seen for the first time, or one that grew, gives zero. Reinforcements
            // never count as negative losses.
            int before = seen.TryGetValue(id, out int was) ? Math.Max(0, was - men) : 0;
            seen[id] = men;
            return before;
        }

        /// <summary>
        /// Whether the exchange keeps going: only for a plan that halts to shoot,
        /// in an army of archers, and while its archers have been out within the
        /// last few seconds.
        /// </summary>
        private bool StillShoots()
        {
            // Passes when there is no plan or the plan allows halting. The 0.8 lowers the
            // archer-share bar from 25% to 20% of archers plus foot, so an exchange already under
            // way outlasts a small drop in archers.
            if (_plan?.HaltsToShoot != false && IsAnArmyOfArchers(0.8f))
                return float.IsNaN(_noneOutSince) || _now - _noneOutSince < 4f;
            return false;
        }

        private bool AnyArchersOut()
        {
            foreach (BrainRegiment b in _own)
            {
                if (b.Ours && _blocks.TryGetValue(b.Id, out Block block) &&
                    block.Role == ArrayRole.Archers && !block.Retired &&
                    block.Ahead > 0f)
                    return true;
            }
            return false;
        }

        private int ArchersOnTheField()
        {
            int men = 0;
            foreach (BrainRegiment b in _own)
            {
                if (b.Ours && _blocks.TryGetValue(b.Id, out Block block) &&
                    block.Role == ArrayRole.Archers &&
                    (!block.Retired || block.RetiredForHorse)) men += b.Men;
            }
            return men;
        }

        private int MenOnFoot()
        {
            int men = 0;
            foreach (BrainRegiment b in _own)
                men += b.Kind == ArrayKind.Horse ? 0 : b.Men;
            return men;
        }

        private int HisMenOnFoot()
        {
            int men = 0;
            foreach (BrainEnemy e in _melee) men += e.Body.Men;
            foreach (BrainEnemy e in _shooters) men += e.Body.Men;
            return men;
        }

        private bool OnlyHisArchersAreLeft() =>
            _shooters.Count > 0 && HisFootAreFinished();

        /// <summary>
        /// Whether any of our own foot is fighting.
        /// </summary>
        private bool AnyFootInAFight()
        {
            foreach (BrainRegiment b in _own)
                if (IsFoot(b) && b.Ours && b.Fighting) return true;
            return false;
        }

        private bool InHisArrows()
        {
            // Only a body large enough to give the arrows a mark counts: a
            // handful of his shooters left standing would otherwise keep the
            // army going for his arrows the whole way.
            float cascadeMinimum = Math.Max(4f, FootHere() * FewArchersShare);
            foreach (BrainEnemy e in _shooters)
            {
                if (e.Body.Men < cascadeMinimum) continue;
                if (GoingAway(e.Body.Id)) continue;
                if (NearItsFoot(e.Body, e.Reach) ||
                    (_underFire && NearItsFoot(e.Body, 150f)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether his foot are done: none still to come, and those on the
        /// field few against ours.
        /// </summary>
        private bool HisFootAreFinished()
        {
            if (_enemyToCome > 0) return false;
            int foot = 0;
            foreach (BrainEnemy e in _melee) foot += e.Body.Men;
            // Example: with 1000 of our foot, his melee foot must be 150 or fewer. His shooters
            // are not counted here.
            return foot <= FootHere() * 0.15f;
        }

        /// <summary>
        /// Between waves, once, while forming or standing far enough off, the
        /// archers are sent out in front again.
        /// </summary>
        private void ScreenAgainOnceHeHasGone()
        {
            if (!_betweenWaves || _screenedAgain) return;
            if (_phase != ArmyPhase.Forming && _phase != ArmyPhase.Standing)
                return;
            // Happens once per gap between waves; EndTheWave clears _screenedAgain.
            if (_meleeGap < RescreenMetres) return;
            _screenedAgain = true;
            foreach (Block b in _blocks.Values)
                if (b.Role == ArrayRole.Archers)
                {
                    b.Retired = false;
                    b.RetiredForHorse = false;
                }
        }

        /// <summary>
        /// Our own foot on the field.
        /// </summary>
        private int FootHere()
        {
            int men = 0;
            foreach (BrainRegiment b in _own)
                if (IsFoot(b) && b.Ours) men += b.Men;
            return men;
        }

        private int FootComing()
        {
            int men = 0;
            foreach (BrainRegiment b in _own)
                if (IsFoot(b) && b.Ours) men += b.Coming;
            return men;
        }

        private int NearEnemyMen()
        {
            int men = 0;
            foreach (BrainEnemy e in _melee)
                if (!GoingAway(e.Body.Id) && NearItsFoot(e.Body, 80f))
                    men += e.Body.Men;
            // Once the army has gone for his arrows, his shooters count from
            // further off.
            float shooterRange = _wentForHisArrows ? 150f : 30f;
            foreach (BrainEnemy e in _shooters)
                if (!GoingAway(e.Body.Id) && NearItsFoot(e.Body, shooterRange))
                    men += e.Body.Men;
            return men;
        }

        private bool NearItsFoot(AdvanceBody enemy, float metres)
        {
            foreach (BrainRegiment b in _own)
                if (IsFoot(b) && b.Ours &&
                    RegimentAdvance.Gap(BodyOf(b), enemy) < metres) return true;
            return false;
        }

        /// <summary>
        /// Whether a wave has been met and is now over: contact was made, the
        /// wave has run long enough, and nothing decisive has been near it for
        /// a quiet while.
        /// </summary>
        private bool WaveIsOver()
        {
            int own = FootHere();
            // Any failing precondition restarts the quiet time, so the 5 s must be unbroken. A
            // wave also runs at least 30 s after the last one ended.
            if (float.IsNaN(_firstContact) || own <= 0 ||
                _now - _waveEndedAt < 30f ||
                OnlyHisArchersAreLeft())
            {
                _quietSince = float.NaN;
                return false;
            }
            float decisive = own * 0.15f;
            int his = 0;
            foreach (BrainEnemy e in _melee) his += e.Body.Men;
            foreach (BrainEnemy e in _shooters) his += e.Body.Men;
            // Enough of his men close by, or almost none of him left with nobody still to come,
            // keeps the wave from counting as over.
            if (NearEnemyMen() > decisive || (_enemyToCome <= 0 && his <= decisive))
            {
                _quietSince = float.NaN;
                return false;
            }
            _quietSince = float.IsNaN(_quietSince) ? _now : _quietSince;
            return _now - _quietSince >= 5f;
        }

        /// <summary>
        /// Whether the wave is judged to fall back to a rally point.
        /// </summary>
        private bool TimeToFallBack()
        {
            int own = FootHere();
            int coming = FootComing();
            // No fall back unless at least half as many again are coming up as are here, and the
            // rally point is 60 m or more from the foot's middle.
            if (!_fallsBack || float.IsNaN(_firstContact) || own <= 0 ||
                _now - _waveEndedAt < 30f ||
                _now < _judgesAgainAt ||
                coming < own * 0.50f ||
                Distance(RallyPoint(), MiddleOfFoot()) < 60f)
                return false;
            // Rate-limits the judgement to once every 10 s, whatever it decides.
            _judgesAgainAt = _now + 10f;
            int hisUpClose = NearEnemyMen();
            bool formsUp = WaveDecision.FormsUpOnThem(
                _plan?.Kind, _martial, _boldness,
                own, coming, hisUpClose, out string why);
            SayJudged($"with {coming} coming up to {own} against {hisUpClose}, its commander of " +
                $"martial {_martial} " + (formsUp ? "forms up on them: " : "fights on: ") + why);
            return formsUp;
        }

        private bool FormsUpAgain()
        {
            if (AlwaysFormsUp) return true;
            int hisLeft = 0;
            foreach (BrainEnemy e in _melee) hisLeft += e.Body.Men;
            // A beaten archer line is men too.
            foreach (BrainEnemy e in _shooters) hisLeft += e.Body.Men;
            int own = FootHere();
            int coming = FootComing();
            bool worth = WaveDecision.FormsUpAgain(
                    _plan?.Kind, _martial, _boldness,
                    own, coming, hisLeft, _enemyToCome, out string why);
            SayJudged($"what was in front of it beaten, {own} and {coming} coming against " +
                $"{hisLeft} and {_enemyToCome}, its commander of martial " +
                $"{_martial} " + (worth ? "forms it up again: " : "goes on as it is: ") +
                why);
            return worth;
        }

        private void SayJudged(string judged)
        {
            // Only a changed judgement is passed on, so the same verdict repeated each tick is
            // said once.
            if (judged == _judged) return;
            _judged = judged;
            SayReserve(judged);
        }

        private Spot RallyPoint()
        {
            // The middle of where its foot are and where they are coming to,
            // weighted by men, but no further than a set distance from the
            // middle of its foot.
            float men = 0f;
            float acrossSum = 0f;
            float aheadSum = 0f;
            foreach (BrainRegiment b in _own)
            {
                if (!IsFoot(b) || !b.Ours) continue;
                men += b.Men + b.Coming;
                acrossSum += b.Front.X * b.Men + b.ComingAt.X * b.Coming;
                aheadSum += b.Front.Y * b.Men + b.ComingAt.Y * b.Coming;
            }
            // With no foot here or coming, the anchor serves as the rally point.
            if (men <= 0f) return _anchor;
            var toward = new Spot(acrossSum / men, aheadSum / men);
            Spot from = MiddleOfFoot();
            // Example: a weighted middle 200 m off gives a rally point 150 m from the foot's
            // middle in the same direction.
            return Distance(from, toward) <= 150f
                ? toward
                : Along(from, Toward(from, toward), 150f);
        }

        /// <summary>
        /// Ends a wave and begins the next: reformed, going in at the enemy
        /// afresh. <paramref name="rally"/> is present only when the wave fell
        /// back, and the army reforms there.
        /// </summary>
        private void EndTheWave(Spot? rally)
        {
            // The between-waves flags are set before Reform because Reform reads them, for
            // instance to keep clear of his entry. Falling back and the 45 s forming limit are set
            // only after it.
            WavesEnded++;
            FellBack += rally.HasValue ? 1 : 0;
            _betweenWaves = true;
            _holdsAfterForming = true;
            _wentForHisArrows = false;
            _waveEndedAt = _now;
            _quietSince = float.NaN;
            _screenedAgain = false;
            Reform(rally, anew: true);
            if (!rally.HasValue) return;
            _fallingBack = true;
            _formingLimit = 45f;
            // The whole of the foot breaks off, not only part of the line.
            foreach (BrainRegiment b in _own)
                if (IsFoot(b) && b.Ours && _blocks.TryGetValue(b.Id, out Block block))
                    LetOut(block);
        }

        private void LetOut(Block block)
        {
            block.BreaksOff = true;
            block.BrokeOffAt = _now;
        }

        private bool HeldLongEnough()
        {
            float held = _now - _phaseSince;
            // After 90 s the hold always ends, whatever else is true.
            if (held >= 90f) return true;
            // With his foot finished there is nothing to wait for but our own
            // line to be formed.
            if (HisFootAreFinished())
                return Formed() && !AnyFootInAFight();
            int coming = FootComing();
            // At most a quarter of all foot may still be coming. Example: 600 here and 200 coming
            // gives 200 ≤ 200, which passes.
            return held >= HoldSeconds(_tactics) && Formed() &&
                coming <= (FootHere() + coming) * 0.25f &&
                (!LetsThemCome(_tactics) || _enemyToCome <= 0);
        }

        private void ReadTheStand()
        {
            TheStand stand = Stand;
            bool fighting = _standGap <= 4.5f || AlliedFightNearby();
            foreach (BrainRegiment b in _own)
                fighting |= b.Fighting && IsFoot(b);
            stand.Tick(_now, _standGap, fighting, _underFire);
            // Grouped as (fighting && strong enough) || only his archers left.
            if (stand.Fighting(_now) && _power >= DefensiveArray.CounterAttackAt(_tactics) ||
                OnlyHisArchersAreLeft())
                stand.CounterAttack();
            if (stand.Over)
            {
                // The stand is over: in a fight or close, every block is
                // committed and the army closes; otherwise it reforms.
                if (fighting || _meleeGap < 80f)
                {
                    foreach (Block b in _blocks.Values)
                    {
                        b.Committed = true;
                        NoteReserveGoneIf(b);
                    }
                    Go(ArmyPhase.Closing, 45f);
                }
                else
                    Reform();
                return;
            }
            MoveTheReserve();
        }

        /// <summary>
        /// Moves the reserve behind the end of the line on whichever side is
        /// threatened, for a commander able to read the flanks, and not more
        /// often than every so many seconds.
        /// </summary>
        private void MoveTheReserve()
        {
            // Only for tactics 30 or better, at most once every 45 s, and not while it keeps its
            // drawn-up array or stands more than 150 m off where it stood.
            if (_asDrawnUp || (_whereItStood && _standGap > 150f) ||
                _tactics < 30 || _now - _reserveMovedAt < 45f)
                return;
            var rears = new List<(Spot At, float Width, int Men)>();
            foreach (AdvanceBody b in _bodies)
                if (!IsShooter(b)) rears.Add((b.Front, b.Width, b.Men));
            float own = Frontage();
            int side = DefensiveArray.ThreatenedSide(_anchor, _forward, own, rears);
            // 0 means no side is threatened. The same side as before needs no move.
            if (side == 0 || side == _reserveSide) return;
            float pushed = 0f;
            bool took = false;
            foreach (BrainRegiment r in _own)
            {
                if (!_blocks.TryGetValue(r.Id, out Block b) || b.Role != ArrayRole.Reserve ||
                    b.State != BlockState.InLine || r.Square) continue;
                Spot off = Minus(DefensiveArray.BehindTheEnd(
                    Slot(b.Across, b.Ahead), _anchor, _forward, own - pushed * 2f, r.Width, side),
                    _anchor);
                b.Across = Dot(off, Right);
                b.Ahead = Dot(off, _forward);
                pushed += r.Width + 6f;
                took = true;
            }
            // The side and timer are updated only if a reserve actually moved, so a side with no
            // movable reserve is tried again next tick.
            if (took)
            {
                _reserveSide = side;
                _reserveMovedAt = _now;
            }
        }

        /// <summary>
        /// Whether every regiment in the line stands where it should, within
        /// a few metres.
        /// </summary>
        private bool Formed()
        {
            foreach (BrainRegiment b in _own)
            {
                if (!_blocks.TryGetValue(b.Id, out Block block) || !b.Ours) continue;
                // Held regiments, and those covering, never keep the line from counting as formed.
                if (b.Held) continue;
                // Only men already in the line count; between waves, foot
                // that has fought counts too.
                bool counts = block.State == BlockState.InLine ||
                    (_betweenWaves && IsFoot(b) &&
                        block.State == BlockState.Fought);
                if (!counts || Covers(b)) continue;
                Spot want = block.Retired ? Slot(block.RearAcross, block.RearAhead) :
                    PlaceOf(block);
                // A regiment more than 8 m from its place means not yet formed.
                if (Distance(b.Front, want) > 8f) return false;
            }
            return true;
        }

        /// <summary>
        /// Lays the army out once on the ground it stands on, unless it is
        /// already settled or the enemy is already close.
        /// </summary>
        private void Settle()
        {
            // With the enemy within 100 m it is marked settled without laying out, so it is not
            // tried again.
            if (_settled || _meleeGap < 100f)
            {
                _settled = true;
                return;
            }
            _settled = true;
            var regiments = Regiments();
            var roles = new Dictionary<int, ArrayRole>();
            foreach (ArrayRegiment r in regiments) roles[r.Id] = _blocks[r.Id].Role;
            LayOut(regiments, roles, _anchor, _forward, _anchoredSide,
                _reserveSide != 0);
        }

        /// <summary>
        /// The gap at which the main body stops: at its bows' gap when it halts
        /// to shoot (further out, at the long bows' reach, when he comes on),
        /// and otherwise close.
        /// </summary>
        private float StopGap()
        {
            if (HaltsToShoot())
                return HeComesOn() ? Math.Max(BowsGap(), LongBowsGap()) : BowsGap();
            return 45f;
        }

        /// <summary>
        /// How far out the long reach of our archers in front lets the body stop.
        /// </summary>
        private float LongBowsGap()
        {
            float line = 0f;
            foreach (BrainRegiment b in _own)
            {
                if (!_blocks.TryGetValue(b.Id, out Block block) ||
                    block.Role != ArrayRole.Archers || block.Retired || !b.Ours ||
                    block.Ahead <= 0f)
                    continue;
                // Stops at the furthest reach of the archers in front, less their depth, and never
                // beyond MostStandOffMetres.
                line = Math.Max(line, block.Ahead + ReachOf(b) * 2.142857f *
                    0.9f - b.Depth);
            }
            return Math.Min(line, MostStandOffMetres);
        }

        /// <summary>
        /// Whether the nearest of his foot is coming on toward us.
        /// </summary>
        private bool HeComesOn()
        {
            float hisFront = float.MaxValue;
            bool inBows = false;
            foreach (BrainEnemy e in _melee)
            {
                float gap = GapFromItsMen(e.Body);
                // Only the nearest of his foot decides. Its track's Away of -1 or less counts as
                // coming on. With no melee enemy this is false.
                if (gap >= hisFront) continue;
                hisFront = gap;
                inBows = _tracks.TryGetValue(e.Body.Id, out EnemyTrack track) &&
                    track.Away <= -1f;
            }
            return inBows;
        }

        /// <summary>
        /// The gap at which the body stops for its bows: where its own archers
        /// reach when it has archers to shoot, otherwise just out of reach of
        /// his shooters.
        /// </summary>
        private float BowsGap()
        {
            float ahead = 0f;
            float reach = 0f;
            foreach (BrainRegiment b in _own)
            {
                if (!_blocks.TryGetValue(b.Id, out Block block) ||
                    block.Role != ArrayRole.Archers || block.Retired || !b.Ours)
                    continue;
                ahead = Math.Max(ahead, block.Ahead);
                reach = Math.Max(reach, ReachOf(b));
            }
            if (ahead > 0f && HasArchersToShoot())
                return Math.Min(ahead + reach * 0.8f, MostStandOffMetres);
            float leaveOff = BowsMetres;
            foreach (BrainEnemy e in _shooters)
            {
                // How far his shooters sit beyond our line gap. The body keeps his reach plus 10
                // m, less that clearance, and never less than BowsMetres.
                float clear = Math.Max(0f, Dot(Minus(Centre(e.Body), _anchor), _forward) -
                    HalfAlong(e.Body, _forward) - _lineGap);
                leaveOff = Math.Max(leaveOff, e.Reach + 10f - clear);
            }
            return Math.Min(leaveOff, MostStandOffMetres);
        }

        /// <summary>How long a volley exchange is given, depending on who else is there.</summary>
        private float ExchangeFor() => _plan?.ShootsFor(_shooters.Count > 0) ??
            ExchangeSeconds(_tactics) * (_shooters.Count == 0 ? 1.5f : 1f);

        /// <summary>
        /// Whether the army halts to shoot: its plan allows it, its archers are
        /// out, and it is an army of archers.
        /// </summary>
        private bool HaltsToShoot()
        {
            if (_plan?.HaltsToShoot == false) return false;
            // With no archers out there is no halt, whatever the army's mix.
            return AnyArchersOut() ? IsAnArmyOfArchers(1f) : false;
        }

        /// <summary>
        /// Whether archers are a large enough share of this army, scaled by
        /// <paramref name="of"/>, and have anyone to shoot.
        /// </summary>
        private bool IsAnArmyOfArchers(float of)
        {
            int archers = ArchersOnTheField();
            // Example: 300 archers and 900 foot gives 300 ≥ 1200 × 0.25, which passes at a factor
            // of 1.
            return archers >= (archers + FootHere()) * 0.25f * of &&
                HasArchersToShoot();
        }

        /// <summary>
        /// Whether the army's archers are worth shooting with: enough of them
        /// against our foot, and our foot not already well outnumbering him.
        /// </summary>
        private bool HasArchersToShoot()
        {
            int archers = ArchersOnTheField();
            int own = FootHere();
            if (archers <= 0 || archers < own * FewArchersShare) return false;
            int foe = _enemyToCome;
            foreach (BrainEnemy e in _melee) foe += e.Body.Men;
            foreach (BrainEnemy e in _shooters) foe += e.Body.Men;
            // Worth it only while our foot number under twice his. Example: 900 against 400 fails.
            // With nobody against us it passes.
            return foe <= 0 || own < foe * 2f;
        }

        private void RememberTheOpening()
        {
            foreach (BrainRegiment b in _own)
            {
                // The first record of each regiment is kept; later calls never overwrite it.
                if (_opening.ContainsKey(b.Id) || !_blocks.TryGetValue(b.Id, out Block block)) continue;
                _opening[b.Id] = (block.Role, block.Across, block.Ahead, b.Kind);
            }
        }

        private bool OpenedAs(in BrainRegiment regiment,
            out (ArrayRole Role, float Across, float Ahead, ArrayKind Kind) opening) =>
            _opening.TryGetValue(regiment.Id, out opening) && opening.Kind == regiment.Kind;

        /// <summary>
        /// The regiments placed where they stood at the opening, relative to
        /// <paramref name="centre"/> and <paramref name="forward"/>; those not
        /// remembered keep their place and take a role by what they are. Null
        /// when none was remembered.
        /// </summary>
        private (List<ArrayRegiment> Regiments, IReadOnlyDictionary<int, ArrayRole> Roles)? InItsOpeningShape(
            IReadOnlyList<ArrayRegiment> regiments, Spot centre, Spot forward)
        {
            Spot ahead = Unit(forward);
            // The right-hand perpendicular of ahead. For ahead (0, 1) it gives across (1, 0).
            Spot across = new Spot(ahead.Y, -ahead.X);
            var roles = new Dictionary<int, ArrayRole>();
            var placed = new List<ArrayRegiment>(regiments.Count);
            int kept = 0;
            foreach (ArrayRegiment r in regiments)
            {
                // A regiment whose kind has changed since the opening is treated as not
                // remembered.
                if (!_opening.TryGetValue(r.Id, out var opening) || opening.Item4 != r.Kind)
                {
                    BrainRegiment own = OwnRegiment(r.Id);
                    roles[r.Id] = PartByWhatItIs(own);
                    placed.Add(r);
                    continue;
                }
                kept++;
                roles[r.Id] = opening.Item1;
                ArrayRegiment moved = r;
                moved.At = Along(Along(centre, across, opening.Item2), ahead, opening.Item3);
                placed.Add(moved);
            }
            // Null lets the caller assign roles another way.
            if (kept <= 0) return null;
            return (placed, roles);
        }

        private bool HisLineStillAhead()
        {
            int men = 0;
            foreach (BrainEnemy e in _melee)
                men += GoingAway(e.Body.Id) ? 0 : e.Body.Men;
            return men > FootHere() * 0.15f;
        }

        /// <summary>
        /// Puts every block back in the line and marches on again as it is.
        /// </summary>
        private void ComeOnAgain()
        {
            foreach (Block b in _blocks.Values)
            {
                BackInTheLine(b);
                if (b.Role == ArrayRole.Archers)
                {
                    // Archers go back out in front only when he is at least RescreenMetres off;
                    // nearer, they stay retired.
                    b.Retired = _meleeGap < RescreenMetres;
                    b.RetiredForHorse = false;
                    ShootsNoLonger(b);
                }
            }
            _firstContact = float.NaN;
            _fightBegun = false;
            _outerOnesGone = false;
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
            block.StopsBacking();
        }

        /// <summary>
        /// Forms the army up afresh: at <paramref name="rally"/> when given,
        /// otherwise on what is left of it (<paramref name="anew"/>) or where
        /// it stands.
        /// </summary>
        private void Reform(Spot? rally = null, bool anew = false)
        {
            Reforms++;
            foreach (Block b in _blocks.Values)
            {
                // Grouped as (committed reserve) || flank guard. Both return to the front unless
                // the army keeps its drawn-up array.
                if (!_asDrawnUp &&
                    (b.Committed && b.Role == ArrayRole.Reserve || b.Role == ArrayRole.FlankGuard))
                    b.Role = ArrayRole.Front;
                BackInTheLine(b);
                ShootsNoLonger(b);
            }
            _firstContact = float.NaN;
            _fightBegun = false;
            _lineMet = false;
            _outerOnesGone = false;
            _bowsFiring = false;
            _lostABattle = false;
            _reserveSide = 0;
            _settled = true;
            // Grouped as _asDrawnUp || (_whereItStood && neither anew nor rallying).
            if (_asDrawnUp || _whereItStood && !anew && !rally.HasValue)
            {
                FormAsItWasDrawnUp(rally);
            }
            else
            {
                (Spot centre, Spot forward) = rally.HasValue ? FrameAt(rally.Value) :
                    anew ? FrameOfWhatIsLeft() : FrameFromHere();
                List<ArrayRegiment> regiments = Regiments();
                IReadOnlyDictionary<int, ArrayRole> roles;
                var opening = InItsOpeningShape(regiments, centre, forward);
                if (opening.HasValue)
                    (regiments, roles) = opening.Value;
                else if (anew)
                    roles = DefensiveArray.Assign(AttackPlan(_tactics), regiments, centre, forward, 0);
                else
                {
                    var kept = new Dictionary<int, ArrayRole>();
                    foreach (ArrayRegiment r in regiments) kept[r.Id] = _blocks[r.Id].Role;
                    roles = kept;
                }
                // Losses are measured from the strength at this reform.
                foreach (ArrayRegiment r in regiments) _blocks[r.Id].StartMen = r.Men;
                LayOut(regiments, roles, centre, forward, 0, false);
            }
            ReadTheGaps();
            ScreenIfThereIsTime();
            Go(ArmyPhase.Forming, 20f);
        }

        /// <summary>
        /// Forms the army up again as it was drawn up, anchored at
        /// <paramref name="rally"/> or at the middle of its foot, facing the enemy.
        /// </summary>
        private void FormAsItWasDrawnUp(Spot? rally)
        {
            foreach (BrainRegiment r in _own)
            {
                if (!_blocks.TryGetValue(r.Id, out Block block)) continue;
                block.Role = !_asDrawnUp && OpenedAs(r, out var opening) ? opening.Role :
                    RoleAsDrawnUp(block, r);
                block.StartMen = r.Men + r.Coming;
            }
            Spot centre = rally ?? MiddleOfFoot();
            Spot forward = _forward;
            Spot? enemy = EnemyMiddle();
            // The 0.01 m guard avoids taking a direction between two points that coincide; the old
            // facing is kept instead.
            if (enemy.HasValue && Distance(centre, enemy.Value) > 0.01f)
                forward = Toward(SharesTheWay ? MiddleOfSide(centre) : centre, enemy.Value);
            float men = 0f;
            float acrossSum = 0f;
            float frontAhead = float.MinValue;
            float anyAhead = float.MinValue;
            foreach (BrainRegiment r in _own)
            {
                if (!IsFoot(r) || !r.Ours || !_blocks.TryGetValue(r.Id, out Block block)) continue;
                men += r.Men;
                acrossSum += block.Across * r.Men;
                float ahead = Dot(Minus(r.Front, centre), forward) - block.Ahead;
                anyAhead = Math.Max(anyAhead, ahead);
                if (block.Role == ArrayRole.Front) frontAhead = Math.Max(frontAhead, ahead);
            }
            _forward = Unit(forward);
            // At a rally the anchor is the rally point itself. Otherwise it moves forward to the
            // front line's offset, or to any foot's if there is no front block.
            float shift = rally.HasValue ? 0f :
                frontAhead != float.MinValue ? frontAhead :
                anyAhead != float.MinValue ? anyAhead : 0f;
            // Shifted across by minus the men-weighted mean Across, so the blocks' weighted middle
            // lands on the centre. Example: 100 men at +10 and 100 at +30 shift it 20 m left.
            _anchor = Along(Along(centre, Right, men > 0f ? -acrossSum / men : 0f), _forward, shift);
            if (!rally.HasValue && _betweenWaves)
                _anchor = ClearOfHisEntry(_anchor, _forward);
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
