using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        // An archer body that has its arrows again goes back to the place it opened at, where it
        // stood as archers; otherwise its posts are laid afresh.
        void BackToItsOwnPlace(Block block, in BrainRegiment regiment)
        {
            if (!_whereItStood || !OpenedAs(in regiment, out var opened) || opened.Item1 != ArrayRole.Archers)
            {
                LayArcherPosts(regiment.Id);
            }
            else
            {
                // The firing place moves sideways clear of other archers and the line foot in
                // front. Its depth is the opened one.
                block.Across = ClearOfThoseItWouldStandOn(in regiment, opened.Item2, opened.Item3, false);
                block.Ahead = opened.Item3;
                block.FacingAcross = 0f; block.FacingAhead = 1f;
                block.StandFacing = _forward;
                block.HasGiven = false;
                // With no formed-up shape, the rear post keeps the place's across and is never
                // ahead of the opening post.
                if (_formedUpIn == null && _openingPosts.TryGetValue(regiment.Id, out var post))
                {
                    block.RearAcross = block.Across;
                    block.RearAhead = Math.Min(block.Ahead, post.Item2);
                }
                else PostsBehindTheLine(_formedUpIn ?? NoShapes, regiment.Id);
                // With rear set, only other archers are cleared. The line foot are ignored behind
                // the line.
                block.RearAcross = ClearOfThoseItWouldStandOn(in regiment, block.RearAcross, block.RearAhead, true);
            }

            bool rowLaidAgain = !_betweenWaves && _blocks.Values.Any(other =>
                other.Id != block.Id && other.Role == ArrayRole.Archers && other.Retired && other.InTheRow);
            SayArchers(string.Format("group {0} ({1}) of archers has its arrows again and goes back to its own place, {2:0} across {3:0} ahead, ",
                    regiment.Id + 1, regiment.Men, block.Across, block.Ahead)
                + string.Format("its post behind the line {0:0} across {1:0} ahead: no other body's place or post moves",
                    block.RearAcross, block.RearAhead)
                + (rowLaidAgain ? ", and the archers' row behind the line is laid again with it in it" : string.Empty));
        }

        // Moves an archer place sideways clear of the archers, and in front the line foot, whose
        // depth it would overlap; it goes out on whichever side is nearer.
        float ClearOfThoseItWouldStandOn(in BrainRegiment archers, float across, float ahead, bool rear)
        {
            float half = archers.Width / 2f, leftmost = float.MaxValue, rightmost = float.MinValue;
            bool inTheWay = false;
            foreach (var other in _own)
            {
                if (other.Id == archers.Id || _notYetLaid.Contains(other.Id)
                    || !_blocks.TryGetValue(other.Id, out var held)) continue;
                bool archersToo = held.Role == ArrayRole.Archers && other.Kind == ArrayKind.Archers;
                bool lineFoot = !rear && IsFoot(in other) && !Covers(in other)
                    && (held.Role == ArrayRole.Front || held.Role == ArrayRole.Reserve);
                if (!archersToo && !lineFoot) continue;
                float otherAcross = rear ? held.RearAcross : held.Across;
                float otherAhead = rear ? held.RearAhead : held.Ahead;
                // Bodies overlap in depth only if their spans from Ahead back to Ahead minus Depth
                // cross; spans that just touch do not count.
                if (otherAhead - other.Depth >= ahead || ahead - archers.Depth >= otherAhead) continue;
                float otherHalf = other.Width / 2f;
                leftmost = Math.Min(leftmost, otherAcross - otherHalf);
                rightmost = Math.Max(rightmost, otherAcross + otherHalf);
                // Unlike the firing post check, there is no 6 margin here, so bodies that stand
                // side by side with no gap are not in the way.
                inTheWay = inTheWay || Math.Abs(otherAcross - across) < half + otherHalf;
            }
            if (!inTheWay) return across;
            // The span runs over every archer body, and over every line foot body in front, that
            // overlaps in depth, not only those in the way, so the place clears them all by 6.
            // Ties go left. Example: across 0, half 10, span -30..50: left is nearer (30 against
            // 50), giving -30 - 6 - 10 = -46.
            return across - leftmost <= rightmost - across ? leftmost - 6f - half : rightmost + 6f + half;
        }

        // Lays the firing post and the post behind the line for one archer body only.
        void LayArcherPosts(int only)
        {
            var regiments = Regiments();
            var roles = regiments.ToDictionary(r => r.Id, r => _blocks[r.Id].Role);
            // The whole array is laid, but only the body `only` takes its place from it, so no
            // other body moves.
            foreach (var place in DefensiveArray.Lay(regiments, roles, _anchor, _forward, _anchoredSide, true, 6f, ArchersForwardNow))
            {
                if (place.Role != ArrayRole.Archers || place.Id != only) continue;
                var regiment = _own.First(r => r.Id == place.Id);
                var block = _blocks[place.Id];
                SetItsPlace(block, in regiment, place.Place, place.Facing);
                block.HasGiven = false;
                // Only archers are cleared here. Bodies in _notYetLaid are not yet in the way.
                block.Across = ClearOfTheOtherArchers(in regiment, block.Across, false);
            }
            foreach (var place in DefensiveArray.LayArchersBehind(regiments, roles, _anchor, _forward, _anchoredSide))
            {
                if (place.Id != only) continue;
                var offset = Minus(place.Place, _anchor);
                var block = _blocks[place.Id];
                block.RearAcross = Dot(offset, Right);
                block.RearAhead = Dot(offset, _forward);
                var regiment = _own.First(r => r.Id == place.Id);
                block.RearAcross = ClearOfTheOtherArchers(in regiment, block.RearAcross, true);
            }
        }

        float ClearOfTheOtherArchers(in BrainRegiment archers, float across, bool rear)
        {
            float half = archers.Width / 2f, leftmost = float.MaxValue, rightmost = float.MinValue;
            bool inTheWay = false;
            foreach (var other in _own)
            {
                if (other.Id == archers.Id || _notYetLaid.Contains(other.Id)
                    || !_blocks.TryGetValue(other.Id, out var held) || held.Role != ArrayRole.Archers) continue;
                float otherAcross = rear ? held.RearAcross : held.Across;
                float otherHalf = other.Width / 2f;
                leftmost = Math.Min(leftmost, otherAcross - otherHalf);
                rightmost = Math.Max(rightmost, otherAcross + otherHalf);
                // Here the 6 margin is part of the test and depth is ignored: any archer body
                // within 6 of this one sideways pushes it out.
                inTheWay = inTheWay || Math.Abs(otherAcross - across) < half + otherHalf + 6f;
            }
            if (!inTheWay) return across;
            return across - leftmost <= rightmost - across ? leftmost - 6f - half : rightmost + 6f + half;
        }

        // A body with no place yet.
        void JoinNewcomer(in BrainRegiment regiment)
        {
            var block = _blocks[regiment.Id];

            // Between the waves there are no places to be: the body takes its place.
            if (_betweenWaves) { TakesItsPlace(block, in regiment); return; }

            if (regiment.Kind == ArrayKind.Archers)
            {
                block.Role = ArrayRole.Archers;

                // Drawn up, a regiment already set or taken down before joins where it was;
                // otherwise its archer posts are laid.
                if (_asDrawnUp && (regiment.Set.HasValue || _fallen.ContainsKey(regiment.Id)))
                {
                    TakesItsPlace(block, in regiment);
                }
                else LayArcherPosts(regiment.Id);

                // Bows are put up once the line is closing or the enemy is within about 120m.
                block.Retired = _phase == ArmyPhase.Closing || _meleeGap < RescreenMetres;
                block.RetiredForHorse = false;
            }
            else if (!_fightBegun
                && HoldTheGround.JoinsWhereItStands(Distance(regiment.Front, _anchor)))
            {
                // Before the fight, a foot body near to hand takes its place where it stands.
                JoinHere(block, in regiment, regiment.Set, regiment.SetFacing);
            }
            else
            {
                // deep on the ground and later to be called up
                block.Committed = true;
                block.State = BlockState.Free;
                block.Advance = new AdvancingRegiment();
            }
        }

        BrainRegiment OwnRegiment(int id)
        {
            foreach (var regiment in _own) if (regiment.Id == id) return regiment;
            // An id not among _own gives the default value.
            return default;
        }


        // The part a body takes by what it is.
        ArrayRole PartByWhatItIs(in BrainRegiment regiment)
        {
            if (regiment.Kind == ArrayKind.Archers) return ArrayRole.Archers;
            if (regiment.Kind == ArrayKind.Horse || Covers(in regiment)) return ArrayRole.Horse;
            return regiment.Guard ? ArrayRole.Reserve : ArrayRole.Front;
        }

        // The role a taken-down body's block carried comes back with it, where it fell; a regiment drawn
        // up since joins where it is set. Off, every returning regiment is read by what it is alone.
        void TakesItsPlace(Block block, in BrainRegiment regiment)
        {
            if (!_asDrawnUp)
            {
                // Only the role is set here. The place and facing are left as they were.
                block.Role = OpenedAs(in regiment, out var opened)
                    ? opened.Item1
                    : PartByWhatItIs(in regiment);
            }
            else if (_fallen.TryGetValue(regiment.Id, out var before))
            {
                block.Across = before.Across;
                block.Ahead = before.Ahead;
                block.FacingAcross = before.FacingAcross;
                block.FacingAhead = before.FacingAhead;
                block.RearAcross = before.RearAcross;
                block.RearAhead = before.RearAhead;
                block.StandFacing = before.StandFacing;
                block.Role = before.Role;
            }
            else JoinHere(block, in regiment, regiment.Set, regiment.SetFacing);
        }

        // A body takes its place where it stands, or at the place and facing given.
        void JoinHere(Block block, in BrainRegiment regiment, Spot? place = null, Spot? facing = null)
        {
            block.Assault = null;
            block.EdgeTask = null;
            block.MadeItsMove = false;
            block.StopsBacking();
            // The flank guard wing ended with the fight it was made for
            if (block.CompactSupport)
            {
                block.CompactSupport = false;
                block.WasSecondLine = false;
            }
            block.ArcherPost = null;

            // A regiment drawn up is posted at its place in the shape; with the drawing-up switched
            // off the place is where the regiment is.
            if (_asDrawnUp)
            {
                block.State = BlockState.InLine;
                block.Advance = null;
                SetItsPlace(block, in regiment, place ?? regiment.Front, facing);
                // The role is read after SetItsPlace, because WidthBehindOthers uses the new
                // Across and Ahead.
                block.Role = RoleAsDrawnUp(block, in regiment);
                if (block.Role == ArrayRole.Archers)
                {
                    block.Retired = false;
                    block.RetiredForHorse = false;
                    // The rear post is laid after the place and the role are set, because it reads
                    // both.
                    LayItsRear(block, in regiment);
                }
            }
            else
            {
                var offset = Minus(regiment.Front, _anchor);
                block.Across = Dot(offset, Right);
                block.Ahead = Dot(offset, _forward);
                // With the drawing-up off, the facing is straight forward whatever way the
                // regiment faces.
                block.FacingAcross = 0f; block.FacingAhead = 1f;
                block.State = BlockState.InLine;
                block.Advance = null;
                block.StandFacing = _forward;
            }
        }

        // The place and facing a body is told to take: the facing given, else the facing it was set
        // to, else the way it faces now
        void SetItsPlace(Block block, in BrainRegiment regiment, Spot at, Spot? way = null)
        {
            var offset = Minus(at, _anchor);
            var facedTo = Unit(way ?? regiment.SetFacing ?? regiment.Facing);
            block.Across = Dot(offset, Right);
            block.Ahead = Dot(offset, _forward);
            block.FacingAcross = Dot(facedTo, Right);
            block.FacingAhead = Dot(facedTo, _forward);
            block.StandFacing = facedTo;
        }

        // The way the foot on the ground are faced: their facings weighted by men, given a strong
        // enough pull, or else `toHim`, the way towards the enemy, or forward when there is none
        Spot WayItWasDrawnUp(Spot? toHim)
        {
            float weight = 0f, x = 0f, y = 0f;
            foreach (var regiment in _own)
            {
                if (!IsFoot(in regiment) || TurnedAway(in regiment, toHim)) continue;
                var facedTo = Unit(regiment.SetFacing ?? regiment.Facing);
                weight += regiment.Men;
                x += facedTo.X * regiment.Men;
                y += facedTo.Y * regiment.Men;
            }
            // A facing is used only if the men agree enough. Example: 100 men facing east and 100
            // facing north give a pull of about 141, which is at least 50, so the army faces
            // northeast. With east against west the pull is 0 and it falls back to toHim.
            if (weight > 0f && Math.Sqrt(x * x + y * y) >= weight * 0.25f)
                return Unit(new Spot(x, y));
            return toHim ?? _forward;
        }

        // The way towards the enemy, from wherever the foot all stand and him
        Spot? WayToTheEnemy()
        {
            var fromHere = MiddleOfFoot();
            var atHim = EnemyMiddle();
            // Null when there is no enemy or he stands on the foot's middle, so Toward never gets
            // a zero-length direction.
            if (atHim == null || Distance(fromHere, atHim.Value) <= 0.01f) return null;
            return Toward(fromHere, atHim.Value);
        }

        // A regiment faced more than 60 degrees away from the enemy
        bool TurnedAway(in BrainRegiment regiment, Spot? toHim) =>
            !_asDrawnUp && toHim != null
            && Dot(Unit(regiment.SetFacing ?? regiment.Facing), toHim.Value) < (float)Math.Cos(Math.PI / 3);

        // The line a drawn-up army forms on: the foremost foot, or the foremost body when there is no foot
        Spot FrontAsDrawnUp()
        {
            var anchor = MiddleOfFoot();
            float withLine = float.MinValue, anywhere = float.MinValue;
            foreach (var regiment in _own)
            {
                var ahead = Dot(Minus(regiment.Set ?? regiment.Front, anchor), _forward);
                anywhere = Math.Max(anywhere, ahead);
                if (IsFoot(in regiment)) withLine = Math.Max(withLine, ahead);
            }
            // float.MinValue marks "none seen". With no regiments at all, the anchor itself is the
            // line.
            float line = withLine != float.MinValue ? withLine : anywhere;
            return line != float.MinValue ? Along(anchor, _forward, line) : anchor;
        }

        // How much of a body's frontage lies behind other foot
        float WidthBehindOthers(Block block, in BrainRegiment regiment)
        {
            var across = block.Across;
            float half = regiment.Width / 2f;
            float left = across - half, right = across + half, covered = 0f;
            foreach (var other in _own)
            {
                if (other.Id == regiment.Id || !IsFoot(in other)) continue;
                if (!_blocks.TryGetValue(other.Id, out var held)) continue;
                // Another foot body covers this one only if its rear edge lies no more than 3
                // behind this body's front. Overlaps with several bodies are added up, so covered
                // frontage can be counted twice.
                if (block.Ahead > held.Ahead - other.Depth + 3f) continue;
                covered += Math.Max(0f, Math.Min(right, held.Across + other.Width / 2f)
                    - Math.Max(left, held.Across - other.Width / 2f));
            }
            return covered;
        }

        // What a body drawn up is, by what it is
        ArrayRole RoleAsDrawnUp(Block block, in BrainRegiment regiment)
        {
            if (regiment.Kind == ArrayKind.Archers) return ArrayRole.Archers;
            if (regiment.Kind == ArrayKind.Horse || Covers(in regiment)) return ArrayRole.Horse;
            // A foot body with a quarter of its frontage behind others backs the line; any other
            // stands in the front
            var shows = WidthBehindOthers(block, in regiment);
            // The shows > 0 check stops a zero-width body, where 0 >= 0, from counting as reserve.
            return shows > 0f && shows >= regiment.Width * 0.25f ? ArrayRole.Reserve : ArrayRole.Front;
        }

        // The post behind the line for a body standing out in front: behind the foot rows it would
        // otherwise stand on, and half a rank clear of them.
        void LayItsRear(Block block, in BrainRegiment regiment)
        {
            block.RearAcross = block.Across;
            block.RearAhead = block.Ahead;
            var behind = WidthBehindOthers(block, in regiment);
            if (behind > 0f && behind >= regiment.Width * 0.25f) return;
            const float Rank = 16f;
            var gap = regiment.Depth + Rank;
            var line = new List<(float Front, float Depth)>();
            float nearest = float.MinValue;
            foreach (var other in _own)
            {
                if (!IsFoot(in other) || !_blocks.TryGetValue(other.Id, out var held)) continue;
                line.Add((held.Ahead, other.Depth));
                nearest = Math.Max(nearest, held.Ahead);
            }
            if (line.Count == 0) return;
            // The rows are sorted front first. Walking back, the charged ground spreads over each
            // row starting within one body depth plus a rank of it, and stops at the first gap
            // wide enough. Example: rows at front 0 and -25, both depth 20, and a body depth 10
            // (gap 26): charged goes to -20 and then -45, so RearAhead is -53. With the second row
            // at -50 the walk stops, and RearAhead is -28.
            line.Sort((one, next) => next.Front.CompareTo(one.Front));
            var charged = nearest;
            foreach (var row in line)
            {
                if (row.Front <= charged - gap) break;
                charged = Math.Min(charged, row.Front - row.Depth);
            }
            // The rear post is never laid ahead of the body's own place.
            block.RearAhead = Math.Min(block.Ahead, charged - Rank / 2f);
        }

        void ReadTheGaps()
        {
            _lineGap = GapAlong(_melee);
            float shooting = GapAlong(_shooters);
            // With no melee enemy the shooters are the ones to close on
            _meleeGap = _melee.Count > 0 ? _lineGap : shooting;
            // _meleeGap must be read before this min. Otherwise a nearer shooter would stand in
            // for the melee gap.
            _lineGap = Math.Min(_lineGap, shooting);

            // Closing speed, between 0 and 10 per second, smoothed
            if (_lineGap != float.MaxValue && _gapWas != float.MaxValue && _now > _gapAt)
            {
                // The _now > _gapAt check keeps the division away from zero. Example: a gap going
                // from 100 to 95 in 1 second gives a rate of 5. A widening gap counts as 0.
                float rate = Math.Max(0f, Math.Min(10f, (_gapWas - _lineGap) / (_now - _gapAt)));
                _closing += (rate - _closing) * ClosingShare;
            }
            _gapWas = _lineGap;
            _gapAt = _now;

            // How close the nearest body of four men or more that is not shooting is to our foot
            _standGap = float.MaxValue;
            foreach (var regiment in _own)
            {
                if (!IsFoot(in regiment)) continue;
                var body = BodyOf(in regiment);
                foreach (var other in _bodies)
                    if (other.Men >= 4 && !IsShooter(other))
                        _standGap = Math.Min(_standGap, RegimentAdvance.Gap(body, other));
            }

            // No enemy on the field and none to come for ten seconds: the army is at rest
            if (_melee.Count == 0 && _shooters.Count == 0 && _enemyToCome <= 0)
                _noFootSince = float.IsNaN(_noFootSince) ? _now : _noFootSince;
            else
            {
                _noFootSince = float.NaN;
                _atRest = false;
            }
            // && binds before ||. Once set, _atRest stays true until an enemy shows up or
            // _enemyToCome rises above 0.
            _atRest = _atRest || !float.IsNaN(_noFootSince) && _now - _noFootSince >= 10f;
        }

        bool IsShooter(AdvanceBody body)
        {
            foreach (var shooter in _shooters) if (shooter.Body.Id == body.Id) return true;
            return false;
        }

        // The gap ahead to the nearest enemy within the frontage, 60m to either side
        float GapAlong(List<BrainEnemy> enemies)
        {
            var line = Right;
            // An enemy counts if its near side edge is within half the frontage plus 60 sideways
            // and some part of it lies ahead of the anchor.
            float half = Frontage() / 2f + 60f, nearest = float.MaxValue;
            foreach (var enemy in enemies)
            {
                var offset = Minus(Centre(enemy.Body), _anchor);
                float along = Dot(offset, _forward);
                float ahead = HalfAlong(enemy.Body, _forward);
                if (Math.Abs(Dot(offset, line)) - HalfAlong(enemy.Body, line) > half || along + ahead < 0f)
                    continue;
                // This measures to his near edge. It can be negative once he has come past the
                // anchor line.
                nearest = Math.Min(nearest, along - ahead);
            }
            return nearest;
        }

        void NoteTheFight()
        {
            if (_betweenWaves) return;

            bool fighting = false;
            foreach (var regiment in _own)
                if (regiment.Fighting && IsFoot(in regiment)) fighting = true;

            // Nose to nose without either order reaching it
            if (!fighting && _foot.Count > 0)
                foreach (var enemy in _melee)
                    foreach (var regiment in _own)
                        if (IsFoot(in regiment) && RegimentAdvance.Gap(BodyOf(in regiment), enemy.Body) <= 8f)
                            fighting = true;

            // A few enemy men in reach is not yet the fight for an attacking army
            if (fighting && !_fightBegun && !Defending
                && (_phase != ArmyPhase.Closing || _meleeGap > 45f)
                && NearEnemyMen() <= FootHere() * 0.15f)
                fighting = false;

            // This is stamped before an allied fight is taken in, so it marks our own contact
            // only.
            if (fighting && float.IsNaN(_ownFightBegan)) _ownFightBegan = _now;
            fighting = fighting
                || (!_heldByItsSide && AlliedFightNearby());
            if (fighting)
            {
                _fightBegun = true;
                _hasFought = true;
                if (float.IsNaN(_firstContact)) _firstContact = _now;
            }
        }

        void Go(ArmyPhase phase, float formingLimit = 45f)
        {
            // A body held by its side has no charge of its own
            if (_heldByItsSide && phase == ArmyPhase.Closing)
            {
                if (_phase == ArmyPhase.Forming || _phase == ArmyPhase.Standing)
                    phase = ArmyPhase.Marching;
                else return;
            }
            _phase = phase;
            _phaseSince = _now;
            CountTheFallsAfresh();
            _formingLimit = formingLimit;
            // The fall back lasts only while forming
            _fallingBack = _fallingBack && phase == ArmyPhase.Forming;
            if (phase == ArmyPhase.Closing)
            {
                // This is read before _betweenWaves is cleared, because it depends on it.
                _wentForHisArrows = _betweenWaves && !MeetsHimNow()
                    && (InHisArrowsAtTheLine() || HisFootAreFinished());
                _betweenWaves = false;
                _holdsAfterForming = false;
            }
        }

        void NextPhase()
        {
            if (Defending) ReadTheStand();
            ScreenAgainOnceHeHasGone();
            FallBackTogether();
            switch (_phase)
            {
                case ArmyPhase.Forming:
                    if (!Defending && (MeetsHimNow() || GoesForHisArrows()))
                        Go(ArmyPhase.Closing);
                    else if (!StillLockingShields() && (Formed() || _now - _phaseSince >= _formingLimit))
                    {
                        Settle();
                        Stand?.Reached(_now);
                        bool standFirst = Defending || _holdsAfterForming;
                        // The hold after forming is used up once.
                        _holdsAfterForming = false;
                        Go(standFirst ? ArmyPhase.Standing : ArmyPhase.Marching);
                    }
                    break;
                case ArmyPhase.Standing:
                    if (!Defending && (MeetsHimNow() || GoesForHisArrows()))
                        Go(ArmyPhase.Closing);
                    else if (!Defending && HeldLongEnough()) Go(ArmyPhase.Marching);
                    break;
                case ArmyPhase.Marching:
                    if (MeetsHimNow() || GoesForHisArrows())
                        Go(ArmyPhase.Closing);
                    else if (EnemyIsWellOffItsWay()) Reform();
                    else if (_lineGap <= StopGap() + 0.5f)
                    {
                        // Close enough to shoot at: halt and exchange arrows first where the army
                        // halts to shoot; otherwise keep going
                        if (!HaltsToShoot() || _betweenWaves && HisFootAreFinished())
                            Go(ArmyPhase.Closing);
                        else
                        {
                            _exchangeUntil = _now + ExchangeFor();
                            Go(ArmyPhase.Exchanging);
                        }
                    }
                    break;
                case ArmyPhase.Exchanging:
                    // Falls are counted every pass, before WinsTheShooting reads them.
                    CountTheFalls();
                    if (MeetsHimNow() || GoesForHisArrows() || _now >= _exchangeUntil || !StillShoots() || !WinsTheShooting())
                        Go(ArmyPhase.Closing);
                    break;
                case ArmyPhase.Closing:
                    // Latched: once the line has met him within 45, it stays met for the wave.
                    _lineMet = _lineMet || _meleeGap <= 45f;
                    if (TimeToFallBack()) EndTheWave(RallyPoint());
                    else if (WaveIsOver())
                    {
                        if ((_lineMet || !HisLineStillAhead()) && FormsUpAgain()) EndTheWave(null);
                        else ComeOnAgain();
                    }
                    break;
            }
        }

        // A mounted wing in a fight sends the foot in after 20 seconds of exchanging
        bool HorseFightSendsItIn()
        {
            return _horseInAFight && _phase == ArmyPhase.Exchanging && _now - _phaseSince >= 20f;
        }

        bool ElephantsSendItIn()
        {
            return _elephantsSendItIn && _phase == ArmyPhase.Exchanging && _now - _phaseSince >= 8f;
        }

        bool MeetsHimNow()
        {
            if (!_betweenWaves)
                return _fightBegun || _meleeGap <= 45f || AlliedFightNearby()
                    || HorseFightSendsItIn() || ElephantsSendItIn() || GoesInWithItsSide();

            // Falling back, only enemy men in reach and in numbers are a new meeting
            if (_fallingBack) return GoesToItsSide()
                    || (_meleeGap <= 8f && NearEnemyMen() > FootHere() * 0.15f);

            // Between waves, enemy men in numbers at the line the army forms on are a new meeting
            return GoesToItsSide()
                || (Math.Min(_meleeGap, GapToTheLineItForms()) <= 45f && HisMenAtTheLineItForms() > FootHere() * 0.15f);
        }

        // Between waves, going for his arrows once only his archers are left, or once they reach
        // the line and the army is formed with no foot fighting, or ten seconds have passed
        bool GoesForHisArrows()
        {
            return _betweenWaves && !_fallingBack
                && (OnlyHisArchersAreLeft()
                    || InHisArrowsAtTheLine() && (Formed() && !AnyFootInAFight() || _now - _waveEndedAt >= 10f));
        }

        // How long the shooting runs before it is judged: the better the Battle Tactics, the sooner
        public static float JudgesTheShootingSeconds(int tactics) => tactics >= 40 ? 8f : tactics >= 30 ? 12f : 16f;

        bool WinsTheShooting()
        {
            // Until the judging time has passed, the shooting counts as won, so Exchanging is not
            // cut short by early noise.
            if (_now - _phaseSince < JudgesTheShootingSeconds(_tactics)) return true;
            // Adding the men fallen within the window back gives the strength at the start of that
            // window.
            int our = MenOnFoot() + _oursFell, his = HisMenOnFoot() + _hisFell;
            // The two loss shares are compared by cross-multiplying in long, so there is no
            // division by zero and no int overflow. Example: ours 100 with 10 fallen and his 50
            // with 6 fallen gives 6*100 = 600 > 10*50 = 500, so we win. With no falls on either
            // side, or either side at zero, this is false.
            return our > 0 && his > 0 && _hisFell * (long)our > _oursFell * (long)his;
        }

        // The count is taken afresh at every change of phase
        void CountTheFallsAfresh()
        {
            _ourMenSeen.Clear(); _hisMenSeen.Clear(); _falls.Clear();
            _oursFell = _hisFell = 0; _noneOutSince = float.NaN;
            // Go sets _phase before calling this. On entering Exchanging, the men seen are
            // recorded now, so losses from before the exchange are never counted. The result is
            // thrown away on purpose.
            if (_phase == ArmyPhase.Exchanging) FallenSinceTheLastPass();
        }

        void CountTheFalls()
        {
            (int ours, int his) = FallenSinceTheLastPass();
            _falls.Enqueue((_now, ours, his));
            _oursFell += ours; _hisFell += his;
            // This is a sliding window as long as the judging time. Older falls are taken off the
            // running totals.
            while (_falls.Count > 0 && _now - _falls.Peek().At > JudgesTheShootingSeconds(_tactics))
            {
                var old = _falls.Dequeue();
                _oursFell -= old.Ours; _hisFell -= old.His;
            }
            // This keeps the first moment no archers were out. StillShoots allows 4 seconds from
            // then.
            _noneOutSince = AnyArchersOut() ? float.NaN
                : float.IsNaN(_noneOutSince) ? _now : _noneOutSince;
        }

        // Men brought down on either side since the last count; horse are not counted on ours
        (int Ours, int His) FallenSinceTheLastPass()
        {
            int ours = 0;
            foreach (var regiment in _own)
            {
                if (regiment.Kind == ArrayKind.Horse) continue;
                ours += FallenSince(_ourMenSeen, regiment.Id, regiment.Men);
            }
            int his = 0;
            foreach (var enemy in _melee)
                his += FallenSince(_hisMenSeen, enemy.Body.Id, enemy.Body.Men);
            foreach (var shooter in _shooters)
                his += FallenSince(_hisMenSeen, shooter.Body.Id, shooter.Body.Men);
            return (ours, his);
        }

        static int FallenSince(Dictionary<int, int> seen, int id, int men)
        {
            // A body seen for the first time counts no losses. A body that grew counts 0, never a
            // negative number.
            int before = seen.TryGetValue(id, out var was) ? Math.Max(0, was - men) : 0;
            seen[id] = men;
            return before;
        }

        /// <summary>
        /// With no plan, the army is taken to halt to shoot.
        /// </summary>
        bool StillShoots() => (_plan is null || _plan.HaltsToShoot) && IsAnArmyOfArchers(0.8f)
            && (float.IsNaN(_noneOutSince) || _now - _noneOutSince < 4f);

        // Whether any of our archer bodies stands out in front with bows up
        bool AnyArchersOut()
        {
            foreach (var regiment in _own)
                if (regiment.Ours && _blocks.TryGetValue(regiment.Id, out var block)
                    && block.Role == ArrayRole.Archers && !block.Retired && block.Ahead > 0f)
                    return true;
            return false;
        }

        int ArchersOnTheField()
        {
            int men = 0;
            foreach (var regiment in _own)
            {
                if (!regiment.Ours || !_blocks.TryGetValue(regiment.Id, out var block)) continue;
                if (block.Role != ArrayRole.Archers) continue;
                // Archers pulled back for horse still count as on the field.
                if (block.Retired && !block.RetiredForHorse) continue; // bows put up
                men += regiment.Men;
            }
            return men;
        }

        int MenOnFoot()
        {
            int men = 0;
            foreach (var regiment in _own) men += regiment.Kind == ArrayKind.Horse ? 0 : regiment.Men;
            return men;
        }

        int HisMenOnFoot()
        {
            int men = 0;
            foreach (var enemy in _melee) men += enemy.Body.Men;
            foreach (var shooter in _shooters) men += shooter.Body.Men;
            return men;
        }

        bool OnlyHisArchersAreLeft() =>
            _shooters.Count > 0 && HisFootAreFinished();

        bool AnyFootInAFight()
        {
            foreach (var regiment in _own)
                if (IsFoot(in regiment) && regiment.Ours && regiment.Fighting) return true;
            return false;
        }

        bool InHisArrows()
        {
            // Bodies smaller than 4 men, or smaller than the few-archers share of the foot, are
            // never a threat.
            float few = Math.Max(4f, FootHere() * FewArchersShare);
            foreach (var shooter in _shooters)
            {
                if (shooter.Body.Men < few || GoingAway(shooter.Body.Id)) continue;
                if (NearItsFoot(shooter.Body, shooter.Reach)
                    || (_underFire && NearItsFoot(shooter.Body, 150f)))
                    return true;
            }
            return false;
        }

        // Whether his archers reach our foot at the places they are set to
        bool InHisArrowsAtTheLine()
        {
            float few = Math.Max(4f, FootHere() * FewArchersShare);
            foreach (var shooter in _shooters)
            {
                if (shooter.Body.Men < few || GoingAway(shooter.Body.Id)) continue;
                foreach (var regiment in _own)
                {
                    if (!IsFoot(in regiment) || !regiment.Ours) continue;
                    float gap = RegimentAdvance.Gap(AtItsPlace(in regiment), shooter.Body);
                    if (gap < shooter.Reach || (_underFire && gap < 150f)) return true;
                }
            }
            return false;
        }

        // His melee men are down to a small share of our foot, with none to come
        bool HisFootAreFinished()
        {
            if (_enemyToCome > 0) return false;
            int men = 0;
            foreach (var enemy in _melee) men += enemy.Body.Men;
            // With no foot here, this holds only when he has no melee men left.
            return men <= FootHere() * 0.15f;
        }

        // Between waves, archers take their bows up again once he is beyond about 120m
        void ScreenAgainOnceHeHasGone()
        {
            if (!_betweenWaves || _screenedAgain
                || (_phase != ArmyPhase.Forming && _phase != ArmyPhase.Standing)
                || _meleeGap < RescreenMetres) return;
            // This happens at most once until _screenedAgain is cleared.
            _screenedAgain = true;
            foreach (var block in _blocks.Values)
                if (block.Role == ArrayRole.Archers) { block.Retired = false; block.RetiredForHorse = false; }
        }
    }
}
