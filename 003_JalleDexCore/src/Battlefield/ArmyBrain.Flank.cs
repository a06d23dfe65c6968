using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain
    {
        /// <summary>
        /// Where the middle of <paramref name="regiment"/> stands across its row on
        /// <paramref name="onTheFlank"/>, measured from the middle of the row; zero when it is not in it.
        /// </summary>
        private float AcrossInItsRow(in BrainRegiment regiment, bool onTheFlank)
        {
            // The row is laid out from its left end, each regiment taking its width plus a 5 m
            // gap. In a 55 m row of widths 20 and 30, the middles sit at -17.5 and 12.5.
            var along = -WidthOfTheRow(onTheFlank) / 2f;

            foreach (var other in _own)
                if (InTheRow(in other, onTheFlank))
                {
                    // This returns before adding its own width, so only those before it move it
                    // along.
                    if (other.Id == regiment.Id) return along + other.Width / 2f;
                    along += other.Width + 5f;
                }

            // A regiment not in the row reads as zero, the same as one in the very middle.
            return 0f;
        }

        /// <summary>
        /// The enemy body a block means to go for this wave, and why: first one that is on it, else the
        /// nearest within reach that has come round or through the army. -1 and an empty reason when
        /// there is none. <paramref name="spent"/> halves the reach.
        /// </summary>
        private int WhoItMeets(Block block, in BrainRegiment regiment, bool spent, out string why)
        {
            var body = BodyOf(in regiment);
            // Reach is 25 m for foot and 60 m otherwise, halved when spent: 12.5 m or 30 m.
            var going = (IsFoot(in regiment) ? 25f : 60f) * (spent ? 0.5f : 1f);
            // This is half the frontage plus a 12 m margin; a 200 m frontage gives 112 m.
            var half = Frontage() / 2f + 12f;
            var place = PlaceOf(block);
            var ours = StrengthOf(in regiment);
            // WhyNotGoFor reads _holding, filled here without this regiment itself.
            FillHolding(regiment.Id);
            AdvanceBody? onIt = null;
            var onItGap = float.MaxValue;
            AdvanceBody? curving = null;
            var curvingGap = float.MaxValue;

            foreach (var enemy in _bodies)
            {
                if (enemy.Men < 4 || !Readable(enemy)) continue;
                var gap = RegimentAdvance.Gap(body, enemy);
                var through = RoundOrThrough(block, enemy, half);
                var shoots = _horseArchers.Contains(enemy.Id);

                // Mounted archers are never caught, so they are only met when already on the block.
                if (OnThem(enemy, body, gap, moves: !shoots && through))
                {
                    // This keeps the nearest enemy that is on the block; on a tie the first one
                    // found stays.
                    if (gap >= onItGap) continue;
                    onIt = enemy;
                    onItGap = gap;
                }
                else if (!shoots && gap <= going && gap < curvingGap)
                {
                    // Only enemies nearer than the best one so far get this far. An enemy further
                    // off than one already picked is neither checked nor reported.
                    if (!through) continue;
                    // An enemy the block broke off from within the last 6 s is refused without
                    // weighing the odds. This keeps it from turning straight back.
                    var preoccupied = enemy.Id == block.CoverLeftOn && _now - block.CoverLeftAt < 6f
                        ? $"it broke off from it {_now - block.CoverLeftAt:0} s ago"
                        : WhyNotGoFor(enemy, in regiment, ours, place, true);
                    if (preoccupied != null)
                    {
                        // Said once per enemy, until the block goes for it after all.
                        if ((block.CoverSaidNo ??= new HashSet<int>()).Add(enemy.Id))
                            _coverNews.Add(
                                $"group {regiment.Id + 1} ({regiment.Men}) does not go for enemy group {enemy.Id % 100 + 1} ({enemy.Men}), " +
                                $"which has come round or through the army: {preoccupied}");
                    }
                    else
                    {
                        curving = enemy;
                        curvingGap = gap;
                    }
                }
            }

            // An enemy already on the block wins over one coming round, however near that one is.
            if (onIt is { } met)
            {
                why = $"which is on them, {onItGap:0} m off, {ChampionsCover.Odds(ours, HisFreeAt(met, true))}";
                return met.Id;
            }

            if (curving is { } curved)
            {
                // This clears the refusal, so a later refusal of the same enemy is reported again.
                block.CoverSaidNo?.Remove(curved.Id);
                why = $"which has come round or through the army, {ChampionsCover.Odds(ours, HisFreeAt(curved, true))}";
                return curved.Id;
            }

            why = string.Empty;
            return -1;
        }

        /// <summary>
        /// Whether <paramref name="enemy"/> has come up to within 15 m past the block's front, or stands
        /// further to either side of the anchor than <paramref name="half"/>.
        /// </summary>
        private bool RoundOrThrough(Block block, AdvanceBody enemy, float half)
        {
            var away = Minus(Centre(enemy), _anchor);
            var right = Right;

            // The dot product less the half-extent gives the enemy's near edge along our facing.
            // It counts once it is within 15 m past the block's Ahead.
            var reached =
                Dot(away, _forward) - HalfAlong(enemy, _forward) <= block.Ahead + 15f;

            // This is the enemy's inner edge across the line, on either side of the anchor.
            var aside =
                System.Math.Abs(Dot(away, right)) - HalfAlong(enemy, right) > half;

            return reached || aside;
        }

        private bool OnThem(AdvanceBody enemy, AdvanceBody them, float gap, bool moves)
        {
            // Within 10 m the enemy is always on them. Up to 30 m it counts only when it may move
            // and its last motion heads at them.
            return gap <= 10f ||
                   moves && gap <= 30f && ComingAt(enemy, them);
        }

        /// <summary>
        /// Whether <paramref name="enemy"/> is coming at <paramref name="them"/>, by the motion the
        /// enemy carried last step.
        /// </summary>
        private bool ComingAt(AdvanceBody enemy, AdvanceBody them)
        {
            // A body with no recorded motion, or one standing still, never counts as coming at
            // them.
            return _hisMotion.TryGetValue(enemy.Id, out var motion) &&
                   Dot(motion, Toward(Centre(enemy), Centre(them))) >= 1f;
        }

        /// <summary>
        /// Why <paramref name="regiment"/> does not go for <paramref name="enemy"/>; null when it
        /// does: too far from its place, going alone into his army, or short of the odds.
        /// </summary>
        private string WhyNotGoFor(AdvanceBody enemy, in BrainRegiment regiment, float ours, Spot place, bool going)
        {
            var from = BodyOf(in regiment);
            // The gap is measured from the block's place, not from where it stands now. A block
            // drawn forward is still held to 150 m from its post.
            from.Front = place;
            var gap = RegimentAdvance.Gap(from, enemy);
            if (gap > 150f)
                return $"it is {gap:0} m from its place, past the {150f:0} m it goes from it";
            if (AloneIntoHisArmy(enemy, going))
                return "it stands with more of his, and none of ours is on it: it would go alone into his army";
            var hisFree = HisFreeAt(enemy, going);
            return ChampionsCover.Favourable(ours, hisFree)
                ? null
                : ChampionsCover.ShortOfTheOdds(ours, hisFree);
        }

        /// <summary>
        /// Why the block will not go on to the enemy it was sent for; null while it will, or when
        /// that enemy is no longer there.
        /// </summary>
        private string WhyItBreaksOff(Block block, in BrainRegiment regiment, Spot place)
        {
            var body = BodyOf(in regiment);
            foreach (var enemy in _bodies)
            {
                if (enemy.Id != block.Target) continue;

                var shoots = _horseArchers.Contains(enemy.Id);
                // Horse archers never count as round or through. They stay met only while within
                // 10 m.
                var through = !shoots && RoundOrThrough(block, enemy, Frontage() / 2f + 12f);
                if (OnThem(enemy, body, RegimentAdvance.Gap(body, enemy), moves: through))
                    return null;
                // This is checked after the on-them test, so horse archers close enough are still
                // fought.
                if (shoots)
                    return "they are horse archers, who are never caught";
                // _holding may be left from another regiment, so it is refilled for this one.
                FillHolding(regiment.Id);
                return WhyNotGoFor(enemy, in regiment, StrengthOf(in regiment), place, false);
            }

            // Null too when the target is no longer among the bodies.
            return null;
        }

        /// <summary>
        /// Every foot regiment of ours besides <paramref name="own"/>, by its body, and the allies'
        /// bodies: the line that holds the enemy.
        /// </summary>
        private void FillHolding(int own)
        {
            // _holding is shared scratch. Every reader must refill it for the right regiment
            // first, because a caller may have left it filled for another. -1 leaves none of ours
            // out.
            _holding.Clear();
            foreach (var other in _own)
                if (other.Id != own && IsFoot(in other))
                    _holding.Add(BodyOf(in other));
            if (_allies != null)
                _holding.AddRange(_allies);
        }

        /// <summary>
        /// How many of ours hold <paramref name="his"/>; see
        /// <see cref="Battlefield.ChampionsCover.HeldBy"/>.
        /// </summary>
        private int HeldByOurs(AdvanceBody his)
        {
            return ChampionsCover.HeldBy(his, _holding);
        }

        /// <summary>
        /// Keeps the present bodies, and how each is held, as the earlier look, once for each new
        /// step time.
        /// </summary>
        private void RememberTheLastPass(float now)
        {
            // This runs only once per new step time, and must run before _now moves on. The
            // snapshot is stamped with _now, the time of the bodies it copies.
            if (!(now > _now)) return;

            FillHolding(-1);
            _heldBefore.Clear();
            _onBefore.Clear();
            foreach (var body in _bodies)
            {
                _heldBefore[body.Id] = HeldByOurs(body);
                _onBefore[body.Id] = MenOn(body, _holding);
            }

            _bodiesBefore.Clear();
            _bodiesBefore.AddRange(_bodies);
            // Before() ignores this snapshot once _now has gone more than 2 s past this stamp.
            _bodiesBeforeAt = _now;
        }

        /// <summary>
        /// The body <paramref name="id"/> names as it stood at the earlier look; null when there is
        /// none or it is more than two seconds old.
        /// </summary>
        private AdvanceBody? Before(int id)
        {
            if (float.IsNaN(_bodiesBeforeAt) || _now - _bodiesBeforeAt > 2f) return null;
            foreach (var before in _bodiesBefore)
                if (before.Id == id) return before;
            return null;
        }

        /// <summary>
        /// Whether <paramref name="his"/> stands with <paramref name="target"/>, read now and at the
        /// earlier look when there is one.
        /// </summary>
        private bool StandsWith(AdvanceBody his, AdvanceBody target, bool going)
        {
            // A body always stands with itself, so the target's own strength counts in HisFreeAt.
            if (his.Id == target.Id) return true;

            var now = Readable(his) && RegimentAdvance.Gap(his, target) <= 30f;
            // There is an earlier reading only when both bodies are in a snapshot no older than 2
            // s.
            var before = Before(his.Id) is { } was && Before(target.Id) is { } opposite
                ? Readable(was) && Readable(opposite) && RegimentAdvance.Gap(was, opposite) <= 30f
                : (bool?)null;

            return ChampionsCover.WithItOverTwoPasses(now, before, going);
        }

        /// <summary>
        /// <see cref="HeldByOurs(AdvanceBody)"/>, read now and at the earlier look when there is one.
        /// </summary>
        private int HeldByOurs(AdvanceBody his, bool going)
        {
            var now = HeldByOurs(his);
            var before = Before(his.Id) is { } was && _heldBefore.TryGetValue(his.Id, out var held)
                ? held
                : (int?)null;

            return ChampionsCover.HeldOverTwoPasses(now, before, going);
        }

        /// <summary>
        /// How many of our line are on <paramref name="his"/>, read now and at the earlier look when
        /// there is one.
        /// </summary>
        private int LineOnOverTwoPasses(AdvanceBody his, int onNow, bool going)
        {
            var before = Before(his.Id) is { } was && _onBefore.TryGetValue(his.Id, out var on)
                ? on
                : (int?)null;

            return ChampionsCover.HeldOverTwoPasses(onNow, before, going);
        }

        /// <summary>
        /// The strength <paramref name="regiment"/>'s men have left; see <see cref="ChampionsCover.StrengthOf"/>.
        /// </summary>
        private static float StrengthOf(in BrainRegiment regiment)
        {
            return ChampionsCover.StrengthOf(regiment.Power, regiment.Men);
        }

        /// <summary>
        /// <see cref="StrengthOf(in BrainRegiment)"/> for an enemy body, zero power where none is known.
        /// </summary>
        private float StrengthOf(AdvanceBody his)
        {
            return ChampionsCover.StrengthOf(_hisPower.TryGetValue(his.Id, out var power) ? power : 0f, his.Men);
        }

        /// <summary>
        /// The strength his bodies standing with <paramref name="target"/> have free of our holding.
        /// </summary>
        private float HisFreeAt(AdvanceBody target, bool going)
        {
            var free = 0f;
            foreach (var his in _bodies)
                if (his.Men > 0 && StandsWith(his, target, going))
                    free += ChampionsCover.FreeStrength(StrengthOf(his), his.Men, HeldByOurs(his, going));
            return free;
        }

        /// <summary>
        /// Whether <paramref name="target"/> has nothing of ours on it and a foot body of his with it.
        /// </summary>
        private bool AloneIntoHisArmy(AdvanceBody target, bool going)
        {
            // Any hold of ours on the target means the lords would not go in alone.
            if (HeldByOurs(target, going) > 0) return false;
            foreach (var his in _bodies)
                if (his.Id != target.Id && !his.Riders && his.Men >= 4 && StandsWith(his, target, going))
                    return true;
            return false;
        }

        /// <summary>
        /// Reads which end of the line the lords are to cover, and brings them back when there is no
        /// longer a threat or riders to send.
        /// </summary>
        private void ReadTheFlanks()
        {
            var threatened = ThreatenedOpenFlank();

            // While a threat lasts, the seen time is refreshed, and news is given only when the
            // side changes.
            if (threatened != 0)
            {
                if (_coverSide != threatened)
                    _coverNews.Add(
                        $"its lords ride to cover its {(threatened > 0 ? "right" : "left")}: enemy horse are coming at that end of the line, and " +
                        $"no wing of its own covers it, {_flankOdds}");
                _coverSide = threatened;
                _coverSideSeenAt = _now;
                return;
            }

            // The lords come back once no riders are left, or 15 s after the last threat was seen.
            if (_coverSide != 0 && (RidersForAFlank() == 0 || _now - _coverSideSeenAt >= 15f))
            {
                _coverNews.Add("its lords come back behind the middle of the army");
                _coverSide = 0;
            }
        }

        /// <summary>
        /// The men ours has to send to a flank: its mounted lords that are not spent; zero when too
        /// few.
        /// </summary>
        private int RidersForAFlank()
        {
            if (_asDrawnUp || !_anyoneToCover || _tactics < FewestForATask) return 0;

            var men = 0;
            // This filter must match StrengthForAFlank, or the odds would be reckoned for other
            // riders than those counted.
            foreach (var other in _own)
                if (other.Ours && other.Champions && !other.Guard && other.Kind == ArrayKind.Horse &&
                    _blocks.TryGetValue(other.Id, out var block) &&
                    !ChampionsCover.Spent(other.Men, System.Math.Max(block.MostMen, other.Men)))
                    men += other.Men;

            // Fewer than 5 men count as no riders at all.
            return men < 5 ? 0 : men;
        }

        /// <summary>
        /// The strength of the mounted lords counted by <see cref="RidersForAFlank"/>.
        /// </summary>
        private float StrengthForAFlank()
        {
            var strength = 0f;
            foreach (var other in _own)
                if (other.Ours && other.Champions && !other.Guard && other.Kind == ArrayKind.Horse &&
                    _blocks.TryGetValue(other.Id, out var block) &&
                    !ChampionsCover.Spent(other.Men, System.Math.Max(block.MostMen, other.Men)))
                    strength += StrengthOf(in other);
            return strength;
        }

        /// <summary>
        /// The uncovered end of the line enemy horse threaten at good odds: 1 right, -1 left, 0
        /// neither. The end already covered wins; otherwise the nearer threat. Horse archers do not
        /// count.
        /// </summary>
        private int ThreatenedOpenFlank()
        {
            var riders = RidersForAFlank();
            if (riders == 0) return 0;

            var strength = StrengthForAFlank();
            FillHolding(-1);
            var half = Frontage() / 2f;
            var right = Right;
            var sawDistance = float.MaxValue;
            var saw = 0;

            foreach (var enemy in _bodies)
            {
                if (!enemy.Riders || enemy.Men < FewestForATask || !Readable(enemy)) continue;
                if (_horseArchers.Contains(enemy.Id)) continue;

                var centre = Centre(enemy);
                // A body exactly on the axis counts as on the right.
                var side = Dot(Minus(centre, _anchor), right) >= 0f ? 1 : -1;
                if (side > 0 ? _rightCovered : _leftCovered) continue;

                // This is the distance to the end of the line on that side, not to the anchor.
                var off = Distance(centre, Slot(side * half, 0f));
                if (off > 150f) continue;

                // The side already covered is judged as staying, the other as going, so staying
                // and starting may be read differently.
                var hisFree = HisFreeAt(enemy, going: side != _coverSide);
                if (ChampionsCover.Favourable(strength, hisFree))
                {
                    // The covered end returns at once, so it wins over a nearer threat at the
                    // other end.
                    if (side == _coverSide)
                    {
                        _flankOdds = ChampionsCover.Odds(strength, hisFree);
                        return side;
                    }

                    if (off >= sawDistance) continue;
                    sawDistance = off;
                    saw = side;
                    _flankOdds = ChampionsCover.Odds(strength, hisFree);
                }
                else if (_flankSaidNo.Add((side, enemy.Id)))
                {
                    _coverNews.Add(
                        $"its lords ({riders}) do not ride to cover its {(side > 0 ? "right" : "left")} " +
                        $"against enemy group {enemy.Id % 100 + 1}'s " +
                        $"horse ({enemy.Men}), {off:0} m off that end: {ChampionsCover.ShortOfTheOdds(strength, hisFree)}");
                }
            }

            return saw;
        }

        /// <summary>
        /// Calls the lords back when they should come, else, when they may go in, picks the enemy
        /// body the strongest fit lord should go round an end of the line for, by the shortest
        /// weighted run, and sends them.
        /// </summary>
        private void SendTheLords()
        {
            // Refusals are given again each wave.
            if (_betweenWaves) _lordsSaidNo.Clear();

            if (_lords is { } sent)
            {
                if (WhyTheLordsComeBack(sent) is not { } why) return;
                _coverNews.Add($"its lords come back behind the line: {why}");
                _lords = null;
                // The 6 s rest is at once past _now, so the lords are not sent again this step.
                _lordsRestUntil = _now + 6f;
            }

            if (!TheLordsMayGoIn() || _now < _lordsRestUntil) return;

            BrainRegiment? champions = null;
            var fit = 0;
            foreach (var regiment in _own)
            {
                if (!IsAFitLord(in regiment)) continue;
                fit += regiment.Men;
                // The strongest lord is the one with most men; on a tie the first stays.
                if (champions is not { } at || regiment.Men > at.Men) champions = regiment;
            }

            if (champions is not { } lord || !_blocks.TryGetValue(lord.Id, out var block)) return;

            var horse = lord.Kind == ArrayKind.Horse;
            var strength = 0f;
            foreach (var regiment in _own)
                if (IsAFitLord(in regiment) && (regiment.Kind == ArrayKind.Horse) == horse)
                    strength += StrengthOf(in regiment);

            FillTheLordsWay(block, lord.Id);
            FillHolding(lord.Id);
            // Grounds set aside for the earlier task no longer block the way.
            foreach (var ground in _taskGrounds) _inTheWay.Remove(ground);
            _taskGrounds.Clear();
            var lordsBody = BodyOf(in lord);

            LordsTask pick = null;
            var pickRun = float.MaxValue;
            var pickOdds = string.Empty;

            // The left end is tried first, so on an equal run the left wins.
            for (var side = -1; side <= 1; side += 2)
            {
                if (EndOfTheLine(side) is not { } end) continue;
                if (RoundTheEnd(lordsBody, end, side) is not { } route) continue;

                foreach (var enemy in _targets)
                {
                    if (enemy.Men < 4 || !Readable(enemy) || _horseArchers.Contains(enemy.Id) ||
                        !RegimentAdvance.Catchable(enemy) || GoingAway(enemy.Id))
                        continue;

                    var onOurs = LineOnOverTwoPasses(enemy, MenOn(enemy), going: true) > 0;
                    // Shooters not yet fought by our line are targets only under Tactics of 30 or
                    // more.
                    if (!onOurs && !(_tactics >= 30 && ShootsAtTheLine(enemy)))
                        continue;

                    var nearest = NearestOfIt(enemy, route.Edge);
                    var gap = RegimentAdvance.Gap(route.Ground, enemy);

                    if (onOurs
                            ? !CanTake(route.Ground, enemy, nearest, gap, fightingOurs: true)
                            : gap > 100f || !CanGetAt(route.Ground, enemy, nearest, gap))
                        continue;

                    if (GoneBeforeItGetsThere(enemy, route.Run + gap, lord.Pace)) continue;

                    var hisFree = HisFreeAt(enemy, going: true);
                    var saidNo = AloneIntoHisArmy(enemy, going: true)
                        ? "it stands with more of his, and none of ours is on it: they would go alone into his army"
                        : ChampionsCover.Favourable(strength, hisFree)
                            ? null
                            : ChampionsCover.ShortOfTheOdds(strength, hisFree);
                    if (saidNo is { } odds)
                    {
                        if (_lordsSaidNo.Add(enemy.Id))
                            _coverNews.Add(
                                $"its lords ({fit}) do not go for enemy group {enemy.Id % 100 + 1} " +
                                $"({enemy.Men}) at the clash: {odds}");
                        continue;
                    }

                    // Weights: run 80 + gap 40 = 120. Plain foot under Tactics 30+ makes it 270;
                    // ours losing fast there takes 150 off again.
                    var run = route.Run + gap;
                    if (onOurs && _tactics >= 30 && !enemy.Riders && !_hisMenAtArms.Contains(enemy.Id))
                        run += 150f;
                    if (onOurs && OursLosingFastOn(enemy)) run -= 150f;
                    if (Claimed(enemy.Id, block)) run += 150f;

                    // Only a strictly shorter run replaces the pick.
                    if (run >= pickRun) continue;

                    pickRun = run;
                    pick = new LordsTask(
                        onOurs ? LordsTaskKind.Charge : LordsTaskKind.PutToFlight,
                        enemy.Id,
                        side,
                        route.Run,
                        enemy.Men,
                        lord.Pace,
                        _now,
                        horse);
                    pickOdds = ChampionsCover.Odds(strength, hisFree);
                }
            }

            if (pick is not { } task) return;

            _lords = task;
            // A later refusal of this target is reported afresh.
            _lordsSaidNo.Remove(task.Target);
            var group = task.Target % 100 + 1;
            var sideName = task.Side > 0 ? "right" : "left";
            _coverNews.Add(task.Kind == LordsTaskKind.Charge
                ? $"its lords ({fit}) go round the {sideName} end of the line, a run of {task.Run:0} m, to take enemy " +
                  $"group {group} ({task.Men}), which {WhoFights(task.Target)} is fighting, in the flank, under a commander of Tactics " +
                  $"{_tactics}, {pickOdds}"
                : $"its lords ({fit}) go round the {sideName} end of the line, a run of {task.Run:0} m, for enemy group " +
                  $"{group}'s archers ({task.Men}), who are shooting its line, under a commander of Tactics " +
                  $"{_tactics}, {pickOdds}");
        }

        /// <summary>
        /// Whether the lords may be sent at all: a fight under way, enough Tactics, no flank to
        /// cover, the fight being won and the reserves gone in.
        /// </summary>
        private bool TheLordsMayGoIn()
        {
            return !_asDrawnUp && _tactics >= FewestForATask && !float.IsNaN(_firstContact) &&
                   !_betweenWaves && _anyoneToCover && _coverSide == 0 &&
                   WinningTheFight() && TheReservesHaveGone();
        }

        /// <summary>
        /// Whether his share of the fallen since the first contact is larger than ours, counting
        /// each side's fallen against the men it started the fight with.
        /// </summary>
        private bool WinningTheFight()
        {
            var ours = _fightOursFell;
            foreach (var regiment in _own) ours += regiment.Ours ? regiment.Men : 0;
            var his = _fightHisFell;
            foreach (var body in _bodies) his += body.Men;

            // This compares the two shares of fallen by cross-multiplying, in long so the products
            // cannot overflow. For example, ours with 20 fallen of 100 and his with 50 fallen of
            // 200 gives 50*100 = 5000 > 20*200 = 4000, so we are winning. At least FewestForATask
            // of his must also have fallen.
            return _fightHisFell >= FewestForATask && ours > 0 && his > 0 &&
                   (long)_fightHisFell * ours > (long)_fightOursFell * his;
        }

        /// <summary>
        /// Whether every fresh foot regiment of ours held in reserve in the first line has been
        /// committed: on an edge task, charging, in its own fight, given a charge, or having stood
        /// free on a target for six seconds.
        /// </summary>
        private bool TheReservesHaveGone()
        {
            foreach (var regiment in _own)
            {
                if (!regiment.Ours || !IsFoot(in regiment) || regiment.Men < FewestForATask || regiment.Fighting ||
                    Covers(in regiment) || !_blocks.TryGetValue(regiment.Id, out var block) ||
                    block.Role != ArrayRole.Reserve || block.SecondLine) continue;
                if (block.EdgeTask == null && block.State != BlockState.Charging && !block.OwnFight &&
                    (!block.HasGiven || block.GivenKind != ArmyOrderKind.Charge) &&
                    !(block.State == BlockState.Free && block.Target >= 0 && block.StoodFor < 6f))
                    continue;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts the fallen on each side since the first contact of this wave, starting afresh when
        /// the contact changes or the wave ends.
        /// </summary>
        private void CountTheFight()
        {
            // The count starts afresh when there is no contact, between waves, or when the contact
            // time changes.
            if (float.IsNaN(_firstContact) || _betweenWaves || _fightCountedFrom != _firstContact)
            {
                _fightOursSeen.Clear();
                _fightHisSeen.Clear();
                _fightOursFell = 0;
                _fightHisFell = 0;
                // Between waves this is NaN, so the next contact starts a new count.
                _fightCountedFrom = _betweenWaves ? float.NaN : _firstContact;
                if (float.IsNaN(_fightCountedFrom)) return;
            }

            foreach (var regiment in _own)
                if (regiment.Ours) _fightOursFell += FallenSince(_fightOursSeen, regiment.Id, regiment.Men);
            foreach (var body in _bodies)
                _fightHisFell += FallenSince(_fightHisSeen, body.Id, body.Men);
        }

        /// <summary>
        /// Whether a regiment may be sent as a lord: our own champions, not a guard, not held,
        /// covering, and not spent.
        /// </summary>
        private bool IsAFitLord(in BrainRegiment regiment)
        {
            return regiment.Ours && regiment.Champions && !regiment.Guard && !regiment.Held && Covers(in regiment) &&
                   _blocks.TryGetValue(regiment.Id, out var block) &&
                   !ChampionsCover.Spent(regiment.Men, System.Math.Max(block.MostMen, regiment.Men));
        }

        /// <summary>
        /// Why the lords sent for <paramref name="task"/> are to come back; null while going on is
        /// still sound.
        /// </summary>
        private string? WhyTheLordsComeBack(LordsTask task)
        {
            if (_betweenWaves || float.IsNaN(_firstContact)) return "the fight of this wave is over";
            if (_asDrawnUp || !_anyoneToCover) return "there is nobody left for them to cover";

            var sent = 0;
            var strength = 0f;
            var atTheEnd = false;
            var charged = false;
            foreach (var regiment in _own)
            {
                if (!IsAFitLord(in regiment)) continue;
                sent += regiment.Men;
                // This reads as (Kind == Horse) == task.Riders, so only lords of the same kind as
                // the task add to its strength. All fit lords still count towards sent.
                strength += regiment.Kind == ArrayKind.Horse == task.Riders ? StrengthOf(in regiment) : 0f;

                if (!_blocks.TryGetValue(regiment.Id, out var block) || block.LordsOn != task.Target) continue;
                charged = charged || block.LordsCharging;
                atTheEnd = atTheEnd || block.LordsRoute != null;
            }

            if (sent == 0) return "they are spent";

            AdvanceBody? body = null;
            foreach (var enemy in _bodies)
                if (enemy.Id == task.Target) body = enemy;
            var n = task.Target % 100 + 1;
            if (body is not { Men: >= 4 } kept) return $"enemy group {n} has gone";

            if (charged)
            {
                // Once charging, only a charge that has run 15 s without any block reaching him
                // calls them back. The later checks are skipped.
                return !(_now - task.ChargedAt >= 15f) || TheLordsAreOn(task.Target)
                    ? null
                    : "their charge ran on without meeting him";
            }

            if (_coverSide != 0) return "enemy horse are coming at an open end of the line";

            if (HaveLeft(kept.Id, ref task.LeavingSince)) return "his men are walking away from ours";

            if (!RegimentAdvance.Catchable(kept)) return "they ride too fast to be caught";

            FillFriends(-1);
            var lineOn = LineOnOverTwoPasses(kept, MenOn(kept), going: false);
            if (task.Kind == LordsTaskKind.Charge && lineOn <= 0)
                return $"our line is no longer fighting enemy group {n}";

            FillHolding(-1);
            var hisFree = HisFreeAt(kept, going: false);
            if (!ChampionsCover.Favourable(strength, hisFree))
                return $"too many of enemy group {n}'s men are free to meet them, {ChampionsCover.ShortOfTheOdds(strength, hisFree)}";

            if (AloneIntoHisArmy(kept, going: false))
                return $"enemy group {n} stands with more of his, and none of ours is on it";

            // The first step of the task is let through before a missing way counts. Otherwise the
            // lords get twice the run time plus 6 s: a 120 m run at pace 6 gives 46 s. A pace
            // below 1 is taken as 1.
            if (!atTheEnd && _now > task.Since)
                return "none of them has a way round the end of the line";

            // Twice the time the run would take at their pace, and a rest besides.
            return _now - task.Since >= task.Run / System.Math.Max(1f, task.Pace) * 2f + 6f
                ? "they could not get round the end of the line"
                : null;
        }

        /// <summary>
        /// Whether any block of ours on the lords' task against <paramref name="target"/> has come up
        /// to it.
        /// </summary>
        private bool TheLordsAreOn(int target)
        {
            foreach (var enemy in _bodies)
            {
                if (enemy.Id != target) continue;
                foreach (var regiment in _own)
                    if (_blocks.TryGetValue(regiment.Id, out var block) && block.LordsOn == target &&
                        RegimentAdvance.Gap(BodyOf(in regiment), enemy) <= 8f)
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Whether <paramref name="enemy"/> is a shooter with a foot regiment of our line, not
        /// champions, within its reach.
        /// </summary>
        private bool ShootsAtTheLine(AdvanceBody enemy)
        {
            foreach (var shooter in _shooters)
            {
                if (shooter.Body.Id != enemy.Id) continue;
                foreach (var own in _own)
                    if (IsFoot(in own) && !own.Champions && RegimentAdvance.Gap(BodyOf(in own), enemy) <= shooter.Reach)
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Whether any friendly body next to <paramref name="enemy"/> is losing fast.
        /// </summary>
        private bool OursLosingFastOn(AdvanceBody enemy)
        {
            foreach (var body in _friends)
                if (RegimentAdvance.Gap(body, enemy) <= 8f && LosingFast(body))
                    return true;
            return false;
        }

        /// <summary>
        /// This step's order for a block that is one of the lords sent round the end of the line:
        /// behind the line, round the end, to the enemy's face or within shot, then the charge.
        /// False when it is not one of them.
        /// </summary>
        private bool GoesInWithTheLords(Block block, in BrainRegiment regiment, bool spent)
        {
            var sent = _lords;
            // A spent or unfit block, or one with no lords sent, drops out of the task.
            if (sent == null || spent || !IsAFitLord(in regiment))
            {
                if (block.LordsOn >= 0) LeavesTheLords(block);
                return false;
            }

            // A new target resets the route and the legs.
            if (block.LordsOn != sent.Target)
            {
                LeavesTheLords(block);
                block.LordsOn = sent.Target;
                FillTheLordsWay(block, regiment.Id);
                block.LordsRoute = EndOfTheLine(sent.Side) is { } end
                    ? RoundTheEnd(BodyOf(in regiment), end, sent.Side)
                    : null;
                // With no point behind the line, the route starts at the edge leg.
                block.LordsLeg = block.LordsRoute is { Behind: null } ? 1 : 0;
                block.LordsRoundHisCorner = false;
            }

            AdvanceBody? body = null;
            foreach (var enemy in _bodies)
                if (enemy.Id == sent.Target) body = enemy;
            if (body is not { } target || block.LordsRoute is not { } route) return false;

            var us = BodyOf(in regiment);
            FillTheLordsWay(block, regiment.Id);

            // Leg 0 is behind the line, leg 1 round the edge, and leg 2 on to the enemy.
            if (block.LordsLeg == 0)
            {
                if (route.Behind is { } behind && !PastTheCorner(us, route, route.Edge, target.Id))
                {
                    Emit(block, ArmyOrderKind.Move, behind,
                        Toward(behind, route.Edge), stands: false, target: -1);
                    return true;
                }

                block.LordsLeg = 1;
            }

            var nearest = NearestOfIt(target, regiment.Front);
            var face = Toward(regiment.Front, nearest);
            var across = RegimentAdvance.Gap(us, target);

            if (sent.Kind == LordsTaskKind.Charge)
            {
                // Charge only when already in contact at the face it is meant to go in at; on a side
                // face, only from that side.
                var approach = WhereItGoesIn(ArmyBrain.ReserveTaskKind.Flank, null, target, us, route);
                // On a side face, our front must be behind his front along his facing.
                var inPlace = across <= 30f
                    && InfantryApproach.FaceFrom(us, target) == approach.Face
                    && (approach.Face is not (InfantryContactFace.Right or InfantryContactFace.Left)
                        || Dot(Minus(us.Front, target.Front), Unit(target.Facing)) < 0f);

                if (!block.LordsCharging && !inPlace)
                {
                    block.LordsLeg = 2;
                    if (approach.Corner is { } corner && !block.LordsRoundHisCorner)
                    {
                        if (Distance(regiment.Front, corner) > 8f)
                        {
                            var checkedFor = us;
                            checkedFor.Facing = approach.Facing;
                            // The corner is used only when the straight way to the face is
                            // blocked.
                            if (!LocalFootAssault.ClearRoute(checkedFor, approach.At, new[] { target }))
                            {
                                Emit(block, ArmyOrderKind.Move, corner, Toward(corner, approach.At),
                                    stands: false, target: -1);
                                return true;
                            }
                        }

                        // Once past the corner, or with a clear way, it never goes back to the
                        // corner.
                        block.LordsRoundHisCorner = true;
                    }

                    Emit(block, ArmyOrderKind.Move, approach.At, approach.Facing,
                        stands: false, target: -1);
                    return true;
                }
            }
            else
            {
                if (block.LordsLeg == 1)
                {
                    if (Distance(regiment.Front, route.Edge) > 8f)
                    {
                        Emit(block, ArmyOrderKind.Move, route.Edge, Toward(route.Edge, nearest),
                            stands: false, target: -1);
                        return true;
                    }

                    block.LordsLeg = 2;
                }

                // Closes to within 30 m before charging.
                if (!block.LordsCharging && across > 30f)
                {
                    // It stops 27 m off, 3 m inside the 30 m mark, so the next step passes. From
                    // 100 m it moves 73 m.
                    Emit(block, ArmyOrderKind.Move, Along(regiment.Front, face, across - 30f + 3f),
                        face, stands: false, target: -1);
                    return true;
                }
            }

            if (!block.LordsCharging)
            {
                block.LordsCharging = true;
                // The first block to charge starts the 15 s clock for all.
                sent.ChargedAt = float.IsNaN(sent.ChargedAt) ? _now : sent.ChargedAt;
                _coverNews.Add($"group {regiment.Id + 1} ({regiment.Men}) of its lords charges enemy group {target.Id % 100 + 1}");
            }

            block.Target = target.Id;
            Emit(block, ArmyOrderKind.Charge, default, face, stands: false, target: target.Id);
            return true;
        }

        /// <summary>
        /// Fills the friends besides <paramref name="own"/> and what is in the way of
        /// <paramref name="block"/> (see <see cref="FillInTheWay"/>), then takes out of the way every
        /// body that is a covering regiment of ours standing on its own front.
        /// </summary>
        private void FillTheLordsWay(Block block, int own)
        {
            FillFriends(own);
            FillInTheWay(block);

            // This goes backwards so that RemoveAt does not skip the next body.
            for (var i = _inTheWay.Count - 1; i >= 0; i--)
            {
                var body = _inTheWay[i];
                foreach (var other in _own)
                    if (other.Id == body.Id && Distance(other.Front, body.Front) < 0.01f &&
                        Covers(in other))
                    {
                        _inTheWay.RemoveAt(i);
                        break;
                    }
            }
        }

        /// <summary>
        /// Takes a block off the lords' task and puts it back in the line.
        /// </summary>
        private static void LeavesTheLords(Block block)
        {
            // This clears the target and the order too, so the block takes a fresh order in the
            // line.
            block.LordsOn = -1;
            block.LordsRoute = null;
            block.LordsLeg = 0;
            block.LordsRoundHisCorner = false;
            block.LordsCharging = false;
            block.Target = -1;
            block.State = BlockState.InLine;
            block.HasGiven = false;
        }
    }
}
