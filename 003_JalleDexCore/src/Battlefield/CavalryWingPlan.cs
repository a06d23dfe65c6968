using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// What a cavalry wing does with itself in battle: where it posts beside
    /// its own foot, when it may charge, which enemy body it rides at, how it
    /// gets round friendly bodies and herds, and when a charge or a ride-out
    /// is over. Nothing here moves a wing; it only tells its leader where to go.
    /// </summary>
    public static class CavalryWingPlan
    {
        /// <summary>
        /// The gap kept between a wing and the bodies beside it.
        /// </summary>
        public const float Margin = 12f;

        public const float PostGapMetres = 25f;

        public const float PostGapMetresV2 = 25f;

        public const float LordsGapMetres = 25f;

        public const float GuardsMetres = 50f;

        public const float EngageMetres = 150f;

        public const float NoHorseMetres = 150f;

        public const float OnItMetres = 25f;

        public const float AnswerHoldSeconds = 5f;

        public const float PlaceReissueMetres = 1.0f;

        public const float KeepsUpShare = 1.1f;

        /// <summary>
        /// The pace a wing may add to the line's, as a share of the ground short of its post.
        /// </summary>
        public const float CatchUpPerSecond = 0.25f;

        /// <summary>
        /// Never slower than this.
        /// </summary>
        public const float LeastPace = 1.0f;

        /// <summary>
        /// Nor faster than this.
        /// </summary>
        public const float MostLinePace = 6.0f;

        public const float PaceSeconds = 2.0f;

        public const float HorseFirstMetres = 400f;

        public const float ContactMetres = 8f;

        public const float ReachMetres = 12f;

        public const float BreakSeconds = 2f;

        public const float LetGoSeconds = 4f;

        public const int SmallestWing = 15;

        public const int SmallestElephants = 3;

        public const int SmallestTarget = 10;

        public const float ArriveMetres = 25f;

        public const float ArcherBonusMetres = 80f;

        public const float ContactSeconds = 8f;

        public const float HorseFightSeconds = 25f;

        public const float MostChargeSeconds = 60f;

        public const float BoggedSpeed = 2f;

        public const float BoggedSeconds = 2.5f;

        public const float MostRideOutSeconds = 60f;

        public const float MostRoundSeconds = 75f;

        public const float StoppedSeconds = 6f;

        public const float StoppedSpeed = 1f;

        public const float ReissueMetres = 15f;

        public const float CommitSeconds = 3f;

        /// <summary>
        /// How close two wings on the same side are before one is sent to the other side.
        /// </summary>
        public const float TogetherMetres = 40f;

        public const float MostClearance = 25f;

        public const float GatherShare = 0.7f;

        public const float CloseOrderGatherShare = 0.9f;

        public const float StruckTogetherMetres = 20f;

        public const float LargeWingGatherShare = 0.5f;

        public const int SmallWingMen = 100;

        public const int LargeWingMen = 400;

        public const float MostGatherSeconds = 10f;

        public const float MostCoverSeconds = 20f;

        public const float MostRidingDepthMetres = 40f;

        public const float MostRidingWidthMetres = 150f;

        public const int RidingRanks = 8;

        /// <summary>
        /// A mounted file's breadth per rider.
        /// </summary>
        public const float RidingFileMetres = 3.7f;

        public const float LineFileMetres = 2.4f;

        public const float ElephantFileMetres = 4.3f;

        public const int MostChargeRanks = 20;

        public const float ThroughItsDepthMetresASecond = 10f;

        public const float DecideSeconds = 8f;

        public const int BroadFrontMen = 200;

        /// <summary>
        /// Added for a body already taken, or for small horse.
        /// </summary>
        public const float TakenMetres = 300f;

        public const float FanMetres = 60f;

        /// <summary>
        /// Added per recorded strike, for wings of 200 or more men.
        /// </summary>
        public const float MoveOnMetres = 250f;

        public const float BeforeTheChargeMetres = 90f;

        public const float HisHorseComeMetres = 90f;

        public const float HoldsBackMetres = 20f;

        public const int ReadsHisArmyTactics = 30;

        public const float ManyArchersShare = 0.17f;

        public const float FewArchersShare = 0.06f;

        /// <summary>
        /// Horse under this share of the wing's men is small and takes the 300 m penalty.
        /// </summary>
        public const float HorseFirstShare = 0.33333334f;

        /// <summary>
        /// Foot at or above this share of the wing's or herd's men ranks first, or stands in a
        /// line.
        /// </summary>
        public const float WorthCrushing = 0.33333334f;

        public const float HerdStrikesShare = 0.1f;

        public const float HerdLooksMetres = 100f;

        public const float ThroughMetres = 40f;

        public const float HerdHeldSpeed = 1f;

        public const float HerdSetsOffSeconds = 8f;

        public const float HerdFightsSeconds = 3f;

        public const int HerdLeadsMartial = 10;

        public const int HerdFlanksMartial = 20;

        public const float HerdLeadsMetres = 120f;

        public const float HerdGoesBeforeSeconds = 10f;

        public const float HerdThereShare = 0.3f;

        public const float HerdThereAfterSeconds = 4f;

        public const float HerdAheadMetres = 15f;

        public const float HerdStepMetres = 5f;

        public const float FrontRowMetres = 20f;

        public const float HerdTurnsMetres = 30f;

        public const float HerdBesideMetres = 35f;

        public const float HerdAlongMetres = 36f;

        public const float HerdSlowest = 4f;

        public const float HerdFastest = 7f;

        public const float HerdAlongCosine = 0.7f;

        public const float ShortestLineMetres = 30f;

        private const float HerdOverlapMetres = 5f;

        private const float HerdRestsMetres = 11f;

        public const float FollowsAHerdMetres = 10f;

        public const float BackOfTheLineMetres = 15f;

        public const float BehindAcrossMetres = 110f;

        public const float MostRoundAFriendMetres = 150f;

        public const float ClearAgainMetres = 12f;

        public const float LostThemSeconds = 3f;

        /// <summary>
        /// How far past a body a charge carries before it breaks off, from the wing's top speed.
        /// </summary>
        public static float BreakMetres(float topSpeed)
        {
            if (BattleAi.ThisBattleIsV3)
            {
                if (!(topSpeed > 0.0f) || float.IsNaN(topSpeed) || float.IsInfinity(topSpeed))
                {
                    return ReachMetres;
                }

                // Example: top speed 8 gives 32 m. A non-positive or non-finite speed gives the 12
                // m reach.
                return 4f * topSpeed;
            }

            return BreakMetresV2(topSpeed);
        }

        public static float RunUpMetres
        {
            get
            {
                // 110 m (BehindAcrossMetres) when ThisBattleIsV3 is false, 60 m when true. Rear,
                // Behind, GallopFromMetres and RideOutMetres follow it.
                if (!BattleAi.ThisBattleIsV3)
                {
                    return BehindAcrossMetres;
                }

                return 60f;
            }
        }

        public static float LeastRunUpMetres
        {
            get
            {
                // 90 m when ThisBattleIsV3 is false, else equal to RunUpMetres, 60 m.
                // TooCloseForACharge and Behind use it.
                if (!BattleAi.ThisBattleIsV3)
                {
                    return 90f;
                }

                return RunUpMetres;
            }
        }

        public static float GallopFromMetres
        {
            get
            {
                // 85 m under ThisBattleIsV3, 135 m otherwise.
                return RunUpMetres + MostClearance;
            }
        }

        /// <summary>
        /// How far a wing rides out past a body once its charge is over.
        /// </summary>
        public static float RideOutMetres
        {
            get
            {
                // 90 m when ThisBattleIsV3 is false, 85 m when true.
                if (!BattleAi.ThisBattleIsV3)
                {
                    return 90f;
                }

                return RunUpMetres + MostClearance;
            }
        }

        /// <summary>
        /// Adds to the line every ally that stands at least level with the body of
        /// the line nearest the enemy; an empty line takes all allies.
        /// </summary>
        public static void AddAlliesLevelWith(List<WingBody> line, IReadOnlyList<WingBody> allies, Spot? facing)
        {
            // An empty line takes every ally, unreadable ones included, and needs no facing.
            if (line.Count == 0)
            {
                line.AddRange(allies);
                return;
            }

            // Without a usable facing, nothing is added to a non-empty line.
            if (facing is not { } v || !Finite(v) || Dot(v, v) < 0.0001f)
            {
                return;
            }

            var forward = Unit(v);
            var nearestToTheEnemy = float.MaxValue;
            foreach (var each in line)
            {
                if (Readable(each))
                {
                    // This keeps the smallest projection along forward over readable bodies. With
                    // none readable it stays float.MaxValue and no ally passes.
                    nearestToTheEnemy = Math.Min(nearestToTheEnemy, Dot(each.Middle, forward));
                }
            }

            foreach (var each in allies)
            {
                if (!Readable(each))
                {
                    continue;
                }

                if (Dot(each.Middle, forward) >= nearestToTheEnemy)
                {
                    line.Add(each);
                }
            }
        }

        /// <summary>
        /// The line the bodies stand in, facing the given way: its middle, how far
        /// its front reaches and where either end of it lies.
        /// </summary>
        public static WingLine? LineOf(Spot facing, IReadOnlyList<WingBody> bodies)
        {
            if (bodies is null || !Finite(facing) || Dot(facing, facing) < 0.0001f)
            {
                return null;
            }

            // The reference is the plain mean of readable middles, not weighted by size. Every
            // edge is measured from it.
            var where = MiddleOf(bodies);
            if (where is not { } r)
            {
                return null;
            }

            var forward = Unit(facing);
            var across = RightOf(forward);
            var reference = r;
            var near = float.MaxValue;
            var far = float.MinValue;
            var ahead = float.MinValue;
            foreach (var each in bodies)
            {
                if (!Readable(each))
                {
                    continue;
                }

                var itsForward = Unit(each.Facing);
                var itsAcross = RightOf(itsForward);
                var relative = Minus(each.Middle, reference);
                // This is half of each body's rotated rectangle, seen across and along the line.
                // Example: a body 40 wide and 10 deep facing the line's way has wall 20 and depth
                // 5. Turned side on, it has wall 5 and depth 20.
                var itsWall = Math.Abs(Dot(itsAcross, across)) * each.Width / 2f + Math.Abs(Dot(itsForward, across)) * each.Depth / 2f;
                var itsDepth = Math.Abs(Dot(itsAcross, forward)) * each.Width / 2f + Math.Abs(Dot(itsForward, forward)) * each.Depth / 2f;
                var side = Dot(relative, across);
                near = Math.Min(near, side - itsWall);
                far = Math.Max(far, side + itsWall);
                ahead = Math.Max(ahead, Dot(relative, forward) + itsDepth);
            }

            // Argument order is reference, forward, front reach, then the lowest and highest edge
            // across.
            return new(reference, forward, ahead, near, far);
        }

        /// <summary>
        /// The bearing from one spot toward another, or nothing when the two stand one over the other.
        /// </summary>
        public static Spot? Toward(Spot? from, Spot? to)
        {
            if (from is not { } a || to is not { } b)
            {
                return null;
            }

            var relative = Minus(b, a);
            // Spots within 0.1 m of each other (0.01 squared) give null.
            if (!Finite(relative) || Dot(relative, relative) < 0.01f)
            {
                return null;
            }

            return Unit(relative);
        }

        /// <summary>
        /// The middle of every readable body, or nothing when none can be read.
        /// </summary>
        public static Spot? MiddleOf(IReadOnlyList<WingBody> bodies)
        {
            var x = 0f;
            var y = 0f;
            var count = 0;
            foreach (var each in bodies)
            {
                if (Readable(each))
                {
                    x += each.Middle.X;
                    y += each.Middle.Y;
                    count++;
                }
            }

            // With no readable body the result is null rather than a division by zero.
            if (count == 0)
            {
                return null;
            }

            return new Spot(x / count, y / count);
        }

        /// <summary>
        /// Which end of the line a spot is nearer: -1 for the left edge, 1 for the right.
        /// </summary>
        public static int SideOf(WingLine line, Spot at)
        {
            var across = Dot(Minus(at, line.Reference), RightOf(line.Forward));
            // Compares the spot's distance from each edge across the line. A tie goes to 1.
            return across - line.LeftEdge < line.RightEdge - across ? -1 : 1;
        }

        /// <summary>
        /// The side this wing falls on: the nearer one, unless another wing already
        /// holds that side close beside it and not one behind the other.
        /// </summary>
        public static int PickSide(WingLine line, Spot at, IReadOnlyList<(Spot Place, int Side)> others)
        {
            var side = SideOf(line, at);
            foreach (var (place, itsSide) in others)
            {
                // The side flips only for a wing on the same side within 40 m that stands more
                // across than along the line from this one. The flipped side is not checked again.
                if (itsSide == side && Distance(at, place) <= TogetherMetres && !OneBehindTheOther(line, at, place))
                {
                    return -side;
                }
            }

            return side;
        }

        private static bool OneBehindTheOther(WingLine line, Spot one, Spot other)
        {
            var between = Minus(one, other);
            // One stands behind the other when their separation along the line's forward exceeds
            // that across it.
            return Math.Abs(Dot(between, line.Forward)) > Math.Abs(Dot(between, RightOf(line.Forward)));
        }

        /// <summary>
        /// The post beside an end of the line, clear of it by the post gap, the given
        /// outward distance and half the wing's width, and the given distance back.
        /// </summary>
        public static Spot Post(WingLine line, int side, float width, float outward = 0f, float back = 0f)
        {
            var edge = side >= 0 ? line.RightEdge : line.LeftEdge;
            // ThisBattleIsV3 picks PostGapMetres, else PostGapMetresV2.
            var clearance = BattleAi.ThisBattleIsV3 ? PostGapMetres : PostGapMetresV2;
            // Negative outward, back and width count as zero. Example: right edge 100, width 60:
            // 100 + 25 + 30 = 155 across.
            var across = edge + (side >= 0 ? 1f : -1f) * (clearance + Math.Max(0f, outward) + Math.Max(0f, width) / 2f);
            return Along(line, across, line.FrontAhead - Math.Max(0f, back));
        }

        public static bool RoomBeside(Spot post, WingBody wing, Spot forward, IReadOnlyList<WingBody> ownFoot)
        {
            var bearing = Unit(forward);
            var rear = Math.Max(0f, wing.Depth) / 2f;
            // The wing is set with its front on the post, facing forward, its middle half its
            // depth behind. Any own foot within 12 m means no room, but unreadable foot never
            // blocks.
            var body = wing with
            {
                Middle = new(post.X - bearing.X * rear, post.Y - bearing.Y * rear),
                Facing = bearing,
            };
            foreach (var each in ownFoot)
            {
                if (Gap(body, each) < Margin)
                {
                    return false;
                }
            }

            return true;
        }

        public static float OutwardTaken(float width)
        {
            return Math.Max(0f, width) + Margin;
        }

        /// <summary>
        /// A post behind the wing's own foot, inside the end of the line on its side.
        /// </summary>
        public static Spot CoverPost(WingLine line, int side, float width, IReadOnlyList<WingBody> ownFoot)
        {
            var half = Math.Max(0f, width) / 2f;
            // The post lies inside the end by half the wing's width and never crosses the
            // reference to the other side. It stands 15 m behind the rearmost foot edge.
            var toward = side >= 0 ? Math.Max(0f, line.RightEdge - half) : Math.Min(0f, line.LeftEdge + half);
            return Along(line, toward, RearOf(line, ownFoot) - BackOfTheLineMetres);
        }

        /// <summary>
        /// How far along the line's forward the rearmost edge of the bodies stands,
        /// or the line's front when none can be read.
        /// </summary>
        public static float RearOf(WingLine line, IReadOnlyList<WingBody> bodies)
        {
            var rear = float.MaxValue;
            foreach (var each in bodies)
            {
                if (!Readable(each))
                {
                    continue;
                }

                var forward = Unit(each.Facing);
                var across = RightOf(forward);
                var depth = Math.Abs(Dot(across, line.Forward)) * each.Width / 2f + Math.Abs(Dot(forward, line.Forward)) * each.Depth / 2f;
                rear = Math.Min(rear, Dot(Minus(each.Middle, line.Reference), line.Forward) - depth);
            }

            // The float.MaxValue sentinel survives only when no body is readable.
            return rear == float.MaxValue ? line.FrontAhead : rear;
        }

        /// <summary>
        /// The nearest enemy within the given distance that has come behind the foot's
        /// rear or out past either end of the line, or -1 when there is none.
        /// </summary>
        public static int NearestPastTheLine(WingBody wing, IReadOnlyList<WingEnemy> enemies, WingLine line, IReadOnlyList<WingBody> ownFoot, float metres)
        {
            var rear = RearOf(line, ownFoot);
            var across = RightOf(line.Forward);
            var best = -1;
            var bestGap = float.MaxValue;
            for (var i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                // Skips bodies under 10 men, unreadable ones, and those for which
                // ChampionsCover.CanAnswer is false against the wing's men.
                if (enemy.Body.Men < SmallestTarget || !Readable(enemy.Body) || !ChampionsCover.CanAnswer(wing.Men, enemy.Body.Men))
                {
                    continue;
                }

                var gap = Gap(wing, enemy.Body);
                // Distance is tested before position, and bestGap is set only on a qualifying
                // body.
                if (gap > metres || gap >= bestGap)
                {
                    continue;
                }

                var forward = Unit(enemy.Body.Facing);
                var itsAcross = RightOf(forward);
                var relative = Minus(enemy.Body.Middle, line.Reference);
                var depth = Math.Abs(Dot(itsAcross, line.Forward)) * enemy.Body.Width / 2f + Math.Abs(Dot(forward, line.Forward)) * enemy.Body.Depth / 2f;
                var wall = Math.Abs(Dot(itsAcross, across)) * enemy.Body.Width / 2f + Math.Abs(Dot(forward, across)) * enemy.Body.Depth / 2f;
                var side = Dot(relative, across);
                // A body counts when its rear edge is at or behind the foot's rear, or it lies
                // wholly more than 12 m beyond either end.
                if (Dot(relative, line.Forward) - depth <= rear || side - wall > line.RightEdge + Margin || side + wall < line.LeftEdge - Margin)
                {
                    best = i;
                    bestGap = gap;
                }
            }

            return best;
        }

        public static float Gap(WingBody one, WingBody other)
        {
            // An unreadable body gives float.MaxValue, so every within-distance test built on this
            // is false and every nearest search skips it.
            if (!Readable(one) || !Readable(other))
            {
                return float.MaxValue;
            }

            return AllyBattlePlan.EdgeGap((one.Middle.X, one.Middle.Y), (one.Facing.X, one.Facing.Y), one.Width, one.Depth, (other.Middle.X, other.Middle.Y), (other.Facing.X, other.Facing.Y), other.Width, other.Depth);
        }

        /// <summary>
        /// Whether any of the wing's own foot has come into contact with an enemy body that does not ride.
        /// </summary>
        public static bool LinesHaveMet(IReadOnlyList<WingBody> ownFoot, IReadOnlyList<WingEnemy> enemies)
        {
            foreach (var own in ownFoot)
            {
                foreach (var each in enemies)
                {
                    // Any non-mounted body, of any size, within 8 m of any own foot counts.
                    if (!Rides(each.Kind) && Gap(own, each.Body) <= ContactMetres)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Whether the wing may charge now: the clash has come, enemy horse is close
        /// enough, or there is nobody left to charge.
        /// </summary>
        public static bool Goes(WingBody wing, IReadOnlyList<WingBody> ownFoot, IReadOnlyList<WingEnemy> enemies, bool fightBegun = false, bool bowsFiring = false, WingWaits waits = WingWaits.TheBows, bool goingIn = false, bool ownEyes = true)
        {
            if (!TheClashHasCome(ownFoot, enemies, fightBegun, bowsFiring, waits, goingIn, ownEyes))
            {
                // With enemy horse of 10 or more men about, TheEngage and TheBows wings go at 150
                // m from foot or horse. Other wings go when horse comes within 90 m of the wing.
                if (!HorseOnTheField(enemies) || !(waits == WingWaits.TheEngage || waits == WingWaits.TheBows ? TheEngage(wing, ownFoot, enemies) : HorseWithin(wing, enemies, HisHorseComeMetres)))
                {
                    // When no enemy body of 10 or more men is left the wing goes, and an empty
                    // list counts as that.
                    return NobodyToCharge(enemies);
                }
            }
            return true;
        }

        /// <summary>
        /// Whether the foot or the wing itself is within engaging distance of the enemy.
        /// </summary>
        public static bool TheEngage(WingBody wing, IReadOnlyList<WingBody> ownFoot, IReadOnlyList<WingEnemy> enemies)
        {
            return LinesWithin(ownFoot, enemies, EngageMetres) || HorseWithin(wing, enemies, EngageMetres);
        }

        /// <summary>
        /// Whether any enemy foot body of at least the smallest target's size is within
        /// the given distance of any of the wing's own foot.
        /// </summary>
        public static bool LinesWithin(IReadOnlyList<WingBody> ownFoot, IReadOnlyList<WingEnemy> enemies, float metres)
        {
            foreach (var each in enemies)
            {
                // Archers count here; mounted bodies do not.
                if (each.Body.Men < SmallestTarget || Rides(each.Kind))
                {
                    continue;
                }

                foreach (var own in ownFoot)
                {
                    if (Gap(own, each.Body) <= metres)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The smallest gap between the wing's own foot and any enemy foot body.
        /// </summary>
        public static float FootGap(IReadOnlyList<WingBody> ownFoot, IReadOnlyList<WingEnemy> enemies)
        {
            var gap = float.MaxValue;
            foreach (var each in enemies)
            {
                // Only Foot counts, not archers. With none, the result is float.MaxValue.
                if (each.Kind != WingTargetKind.Foot || each.Body.Men < SmallestTarget)
                {
                    continue;
                }

                foreach (var own in ownFoot)
                {
                    gap = Math.Min(gap, Gap(own, each.Body));
                }
            }

            return gap;
        }

        /// <summary>
        /// Whether any enemy horse is on the field at all.
        /// </summary>
        public static bool HorseOnTheField(IReadOnlyList<WingEnemy> enemies)
        {
            foreach (var each in enemies)
            {
                if (each.Kind == WingTargetKind.Horse && each.Body.Men >= SmallestTarget)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether the moment the wing waits for has come.
        /// </summary>
        public static bool TheClashHasCome(IReadOnlyList<WingBody> ownFoot, IReadOnlyList<WingEnemy> enemies, bool fightBegun = false, bool bowsFiring = false, WingWaits waits = WingWaits.TheBows, bool goingIn = false, bool ownEyes = true)
        {
            // Having no own foot at all counts as the clash begun.
            var begun = ownFoot.Count == 0 || fightBegun || (ownEyes && LinesHaveMet(ownFoot, enemies));
            if (!begun)
            {
                // Firing bows begin the clash only for TheEngage and TheBows.
                begun = bowsFiring && (waits == WingWaits.TheEngage || waits == WingWaits.TheBows);
            }

            // TheCharge also goes when the foot is going in, or enemy foot of 10 or more men is
            // within 90 m. InRange and TheClash need the clash itself.
            if (begun || waits == WingWaits.TheCharge && (goingIn || LinesWithin(ownFoot, enemies, BeforeTheChargeMetres)))
            {
                return true;
            }

            return waits == WingWaits.TheEngage && LinesWithin(ownFoot, enemies, EngageMetres);
        }

        /// <summary>
        /// What the wing waits for, read from the leader's tactics and the mix of
        /// archers and foot facing it.
        /// </summary>
        public static WingWaits WaitsFor(int tactics, IReadOnlyList<WingEnemy> enemies)
        {
            if (!BattleAi.ThisBattleIsV3)
            {
                return WaitsForV2(tactics, enemies);
            }

            // Enemy horse gives TheCharge before tactics are read, so it holds even below 30.
            if (enemies != null && HorseOnTheField(enemies))
            {
                return WingWaits.TheCharge;
            }

            if (tactics < ReadsHisArmyTactics || enemies == null)
            {
                return WingWaits.TheBows;
            }

            var archers = 0f;
            var foot = 0f;
            foreach (var each in enemies)
            {
                if (each.Kind == WingTargetKind.Archers)
                {
                    archers += each.Body.Men;
                }
                else if (each.Kind == WingTargetKind.Foot)
                {
                    foot += each.Body.Men;
                }
            }

            // Only archers and foot count; horse and elephants take no part in the share.
            var of = archers + foot;
            if (of <= 0f)
            {
                return WingWaits.TheBows;
            }

            // Example: 20 archers with 80 foot is 20%, InRange. 10 of 100 is 10%, TheBows. 5 of
            // 100 is 5%, TheClash.
            if (archers >= of * ManyArchersShare)
            {
                return WingWaits.InRange;
            }

            if (!(archers <= of * FewArchersShare))
            {
                return WingWaits.TheBows;
            }

            return WingWaits.TheClash;
        }

        /// <summary>
        /// Whether no enemy body of any size is on the field at all.
        /// </summary>
        public static bool NobodyToCharge(IReadOnlyList<WingEnemy> enemies)
        {
            foreach (var each in enemies)
            {
                if (each.Body.Men >= SmallestTarget)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The enemy the wing is on: the one it is already fighting if that is still
        /// in reach, else the nearest in reach, or -1 when none is.
        /// </summary>
        public static int OnIt(WingBody wing, IReadOnlyList<WingEnemy> enemies, int menInMelee, int fighting = -1)
        {
            if (!BattleAi.ThisBattleIsV3)
            {
                return OnItV2(wing, enemies, menInMelee, fighting);
            }

            var target = -1;
            var targetGap = float.MaxValue;
            var keeping = -1;
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                if (each.Body.Men <= 0)
                {
                    continue;
                }

                var gap = Gap(wing, each.Body);
                // Reach is 25 m when any men are in melee, or for the body already fought, and 10
                // m otherwise. The fought body is kept even when another in reach is nearer.
                var inReach = menInMelee > 0 || each.Id == fighting ? OnItMetres : 10f;
                if (gap > inReach)
                {
                    continue;
                }

                if (each.Id == fighting)
                {
                    keeping = i;
                }

                if (gap < targetGap)
                {
                    target = i;
                    targetGap = gap;
                }
            }

            if (keeping < 0)
            {
                return target;
            }

            return keeping;
        }

        /// <summary>
        /// The pace a wing keeps toward its post: the line's own pace plus a share
        /// of the ground it is short of its post, never below the least pace.
        /// </summary>
        public static float PaceAtItsPlace(float linePace, Spot front, Spot place, Spot forward)
        {
            var bearing = Unit(forward);
            var relative = Minus(place, front);
            var ahead = Dot(relative, bearing);
            var across = Math.Abs(Dot(relative, RightOf(bearing)));
            var drift = float.IsNaN(linePace) || float.IsInfinity(linePace) ? 0f : Math.Max(0f, linePace);
            // Example: line pace 3, post 8 m ahead and 4 m across: 3 + 0.25 × 12 = 6. A post
            // behind the front lowers the pace, but never below 1, and across counts on either
            // side.
            var catchUp = drift + CatchUpPerSecond * (ahead + across);
            return float.IsNaN(catchUp) ? LeastPace : Math.Max(LeastPace, catchUp);
        }

        /// <summary>
        /// The pace toward the post, or nothing when the spot the wing is sent to lies behind it.
        /// </summary>
        public static float? PaceKeepingTheBack(float linePace, Spot front, Spot place, Spot sentTo, Spot forward)
        {
            // A spot more than 1 m behind the front gives null. Up to 1 m behind still gets a
            // pace.
            if (Dot(Minus(sentTo, front), Unit(forward)) < -1f)
            {
                return null;
            }

            return PaceAtItsPlace(linePace, front, place, forward);
        }

        /// <summary>
        /// Where a wing is sent for its post: the post itself, or a dozen metres
        /// ahead of it while the line is moving, so it does not halt there.
        /// </summary>
        public static Spot SentTo(Spot place, Spot forward, float linePace)
        {
            if (!(linePace > 0f) || !Finite(forward) || Dot(forward, forward) < 0.0001f)
            {
                return place;
            }

            var bearing = Unit(forward);
            // Forward is made unit length first, so the lead is always 12 m.
            return new(place.X + bearing.X * Margin, place.Y + bearing.Y * Margin);
        }

        public static float PaceOfItsPlace(float pace, Spot was, Spot now, Spot forward, float seconds)
        {
            if (!(seconds > 0f) || !Finite(was) || !Finite(now))
            {
                // A non-positive time or a non-finite spot leaves the pace unchanged.
                return pace;
            }

            // The post's forward speed, held to 0 to 6 m/s, is blended in by elapsed seconds over
            // 2, at most 1. Example: pace 2, post moved 4 m in 0.5 s gives 6 (capped), weight
            // 0.25, result 3.
            var ahead = Dot(Minus(now, was), Unit(forward)) / seconds;
            ahead = float.IsNaN(ahead) ? 0f : Math.Max(0f, Math.Min(MostLinePace, ahead));
            return pace + (ahead - pace) * Math.Min(1f, seconds / PaceSeconds);
        }

        public static bool HorseWithin(WingBody wing, IReadOnlyList<WingEnemy> enemies, float metres)
        {
            foreach (var each in enemies)
            {
                if (each.Kind == WingTargetKind.Horse && each.Body.Men >= SmallestTarget && Gap(wing, each.Body) <= metres)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether this body is mounted: horse or elephants.
        /// </summary>
        public static bool Rides(WingTargetKind kind)
        {
            return kind == WingTargetKind.Horse || kind == WingTargetKind.Elephants;
        }

        /// <summary>
        /// The enemy a wing rides at: enemy horse first when it is near, strong enough
        /// and not already taken, else the nearest body, archers given a bonus, bodies
        /// already taken or recently struck put further off; elephants only when there
        /// is nothing else. -1 when there is nothing to ride at.
        /// </summary>
        public static int Target(WingBody wing, IReadOnlyList<WingEnemy> enemies, IReadOnlyList<WingBody> inTheWay, IReadOnlyList<int> taken = null, IReadOnlyDictionary<int, int> struck = null, bool horseOnly = false)
        {
            // When ThisBattleIsV3 is false the choice goes to TargetV2, which has no penalty for
            // small horse.
            if (!BattleAi.ThisBattleIsV3)
            {
                return TargetV2(wing, enemies, inTheWay, taken, struck, horseOnly);
            }

            var target = -1;
            var targetGap = float.MaxValue;
            var targetIsHorse = false;
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                if (each.Body.Men < SmallestTarget || !Readable(each.Body))
                {
                    continue;
                }

                var isHorse = each.Kind == WingTargetKind.Horse;
                if (horseOnly && !isHorse)
                {
                    continue;
                }

                if (each.Kind == WingTargetKind.Elephants)
                {
                    continue;
                }

                // Being taken, being small horse and having been struck do not exclude a body.
                // They add distance instead: 300 m for taken, 300 m for small, 250 m per recorded
                // strike.
                var covered = taken != null && Contains(taken, each.Id);
                // Small horse is under a third of the wing's men. Example: a 300-man wing treats
                // horse of 99 men as small and 100 as not. horseOnly drops this test.
                var small = isHorse && !horseOnly && each.Body.Men < wing.Men * HorseFirstShare;
                // A horse that passes this test beats any body that does not, whatever the
                // distances, and among such horse the nearest wins. Without horseOnly it must lie
                // within 400 m, middle to middle.
                var broken = isHorse && !covered && !small && (horseOnly || Distance(wing.Middle, each.Body.Middle) <= HorseFirstMetres);
                // Once a priority horse is held, only another priority horse can replace it.
                if (targetIsHorse && !broken)
                {
                    continue;
                }

                // Only horse is tested for a blocked way. Foot and archers are measured to their
                // rear point instead.
                if (isHorse && Blocked(wing.Middle, each.Body.Middle, inTheWay, wing.Width))
                {
                    continue;
                }

                // Only wings of 200 or more men push struck bodies further off, and the dictionary
                // value is the multiplier. Example: a value of 2 adds 500 m.
                var movedAway = !isHorse && OnABroadFront(wing.Men) && struck != null && struck.TryGetValue(each.Id, out var last) ? last * MoveOnMetres : 0f;
                // Foot and archers are measured to the spot behind them where the run-up starts,
                // horse to its middle. A wing under 200 men takes 80 m off archers' distance, so
                // it may pick archers up to 80 m further than foot.
                var gap = (covered ? TakenMetres : 0f) + (small ? TakenMetres : 0f) + movedAway + (isHorse ? Distance(wing.Middle, each.Body.Middle) : Distance(wing.Middle, Rear(each.Body)) - (each.Kind == WingTargetKind.Archers && !OnABroadFront(wing.Men) ? ArcherBonusMetres : 0f));
                // && binds before ||, so a priority horse replaces a non-priority pick whatever
                // the gap.
                if (broken && !targetIsHorse || gap < targetGap)
                {
                    target = i;
                    targetGap = gap;
                    targetIsHorse = broken;
                }
            }

            // Elephants become a target only when no other body of 10 or more men remains, and
            // never under horseOnly.
            if (target < 0 && !horseOnly && NothingButElephants(enemies))
            {
                return NearestElephants(wing, enemies);
            }

            return target;
        }

        /// <summary>
        /// Nothing on the field but elephants and bodies too small to be targets.
        /// </summary>
        private static bool NothingButElephants(IReadOnlyList<WingEnemy> enemies)
        {
            for (var i = 0; i < enemies.Count; i++)
            {
                if (enemies[i].Kind != WingTargetKind.Elephants && enemies[i].Body.Men >= SmallestTarget)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The nearest body large enough to be a target, for a wing there is nothing else to ride at.
        /// </summary>
        private static int NearestElephants(WingBody wing, IReadOnlyList<WingEnemy> enemies)
        {
            // Takes any readable body of 10 or more men. It is reached only after
            // NothingButElephants holds. A tie keeps the earlier index.
            var nearest = -1;
            for (var i = 0; i < enemies.Count; i++)
            {
                if (enemies[i].Body.Men < SmallestTarget || !Readable(enemies[i].Body))
                {
                    continue;
                }

                if (nearest >= 0 && Distance(wing.Middle, enemies[i].Body.Middle) >= Distance(wing.Middle, enemies[nearest].Body.Middle))
                {
                    continue;
                }

                nearest = i;
            }

            return nearest;
        }

        /// <summary>
        /// How a herd is driven, from the leader's martial skill.
        /// </summary>
        public static HerdPlan HerdPlanFor(int martial)
        {
            // Below 10 is GoesAtOnce, 10 to 19 is LeadsTheArmyIn, 20 and up is FromTheSide.
            if (martial < HerdFlanksMartial)
            {
                if (martial < HerdLeadsMartial)
                {
                    return HerdPlan.GoesAtOnce;
                }

                return HerdPlan.LeadsTheArmyIn;
            }

            return HerdPlan.FromTheSide;
        }

        /// <summary>
        /// Where a herd waits: beside an end of the line, a little ahead of its front.
        /// </summary>
        public static Spot HerdPost(WingLine line, int side, float width)
        {
            var across = side >= 0 ? line.RightEdge : line.LeftEdge;
            // 12 m plus half the width out past the end, and 15 m ahead of the front.
            return Along(line, across + (side >= 0 ? 1f : -1f) * (Margin + Math.Max(0f, width) / 2f), line.FrontAhead + HerdAheadMetres);
        }

        /// <summary>
        /// The front line of enemy foot standing in a herd's way: the foot bodies at
        /// the front, their ends across the herd's course, where the herd meets them and
        /// how fast they come on. Nothing when there is no such line or it is too short.
        /// </summary>
        public static FoeLine? FrontLineOf(WingBody herd, IReadOnlyList<WingEnemy> enemies, Spot forward, Spot? way = null, bool back = false)
        {
            if (!Finite(forward) || Dot(forward, forward) < 0.0001f)
            {
                return null;
            }

            var bearing = Unit(forward);
            // Every spot is projected onto toUs and across, taken from world coordinates. These
            // two are unit length and at right angles, so At rebuilds a world point from its two
            // projections.
            var toUs = new Spot(-bearing.X, -bearing.Y);
            var across = RightOf(toUs);
            var front = float.MinValue;
            // front is the edge nearest the herd among foot worth crushing. When none qualifies it
            // stays float.MinValue, the next loop takes nothing, men stays 0 and null comes back.
            for (var i = 0; i < enemies.Count; i++)
            {
                if (InALine(herd, enemies[i]))
                {
                    front = Math.Max(front, FrontTo(enemies[i].Body, toUs));
                }
            }

            var low = float.MaxValue;
            var high = float.MinValue;
            var weightedAlong = 0f;
            var weightedPace = 0f;
            var lowId = -1;
            var highId = -1;
            var men = 0;
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                // Bodies whose edge stands more than 20 m behind the front are left out, so a
                // second line does not widen the first.
                if (!InALine(herd, each) || FrontTo(each.Body, toUs) < front - HoldsBackMetres)
                {
                    continue;
                }

                var middle = Dot(each.Body.Middle, across);
                var half = HalfAlong(each.Body, across);
                if (middle - half < low)
                {
                    lowId = each.Id;
                    low = middle - half;
                }

                if (middle + half > high)
                {
                    highId = each.Id;
                    high = middle + half;
                }

                weightedAlong += Dot(each.Body.Middle, toUs) * each.Body.Men;
                // A body with an unreadable velocity still adds its men to the divisor, so it
                // lowers the mean pace.
                weightedPace += Finite(each.Velocity) ? Dot(each.Velocity, toUs) * each.Body.Men : 0f;
                men += each.Body.Men;
            }

            // Ends less than 30 m apart do not make a line.
            if (men == 0 || high - low < ShortestLineMetres)
            {
                return null;
            }

            // Herd width is capped at 36 m, so at most 18 m is taken off.
            var herdHalf = Math.Min(HerdAlongMetres, Math.Max(0f, herd.Width)) / 2f;
            // With back, the meeting point is the men-weighted middle less half the herd's width.
            // Otherwise it comes no nearer the herd than 5 m past the front edge, less that half.
            // Example: front 100, weighted middle 110 along toUs, herd 30 wide: min(110, 100 + 5 -
            // 15) = 90.
            var along = back ? weightedAlong / men - herdHalf : Math.Min(weightedAlong / men, front + HerdOverlapMetres - herdHalf);
            Spot At(float offset) => new(across.X * offset + toUs.X * along, across.Y * offset + toUs.Y * along);
            // With a way given, Near is the high end when the way points to negative across.
            // Without it, Near is whichever end lies closer across to the herd.
            var nearer = way != null ? Dot(way.Value, across) < 0f : Math.Abs(Dot(herd.Middle, across) - high) < Math.Abs(Dot(herd.Middle, across) - low);
            // Only approach counts. Foot falling back gives a pace of 0, never a negative one.
            var per = Math.Max(0f, weightedPace / men);
            var motion = new Spot(toUs.X * per, toUs.Y * per);
            return nearer ? new FoeLine(At(high), At(low), highId, motion) : new FoeLine(At(low), At(high), lowId, motion);
        }

        /// <summary>
        /// Where the line will be by the time a herd has covered the given distance at
        /// its pace, moved by no more than the given room.
        /// </summary>
        public static FoeLine AsItWillBe(FoeLine line, float metres, float pace, float room)
        {
            var length = (float)Math.Sqrt(Dot(line.Comes, line.Comes));
            // The time is the distance over the herd's pace held to 4 to 7 m/s. The line then
            // moves by its approach over that time, but never more than room. Example: 70 m at 10
            // m/s uses 7 m/s, so 10 s. At an approach of 2 m/s the line would move 20 m; with room
            // 15 it moves 15 m. A line with no approach does not move.
            var seconds = Math.Max(0f, metres) / Math.Max(HerdSlowest, Math.Min(HerdFastest, pace));
            if (length > 0f && length * seconds > room)
            {
                seconds = Math.Max(0f, room) / length;
            }

            var relative = new Spot(line.Comes.X * seconds, line.Comes.Y * seconds);
            return line with
            {
                Near = new(line.Near.X + relative.X, line.Near.Y + relative.Y),
                Far = new(line.Far.X + relative.X, line.Far.Y + relative.Y),
            };
        }

        /// <summary>
        /// A point out past the near end of the line.
        /// </summary>
        public static Spot BesideTheLine(FoeLine line)
        {
            // 30 m past Near, on the bearing from Far.
            return Beyond(line.Far, line.Near, HerdTurnsMetres);
        }

        /// <summary>
        /// A point out past the far end of the line, by how deep the herd stands.
        /// </summary>
        public static Spot AlongTheLine(FoeLine line, float depth)
        {
            return Beyond(line.Near, line.Far, OutBy(depth));
        }

        internal static float OutBy(float depth)
        {
            // At least 40 m; a deeper herd goes its depth plus 12. Example: depth 50 gives 62.
            return Math.Max(ThroughMetres, depth + Margin);
        }

        public static bool HerdArrived(WingBody herd, Spot place, Spot facing)
        {
            return Arrived(herd.Middle, place) || HerdRests(herd, place, facing);
        }

        /// <summary>
        /// Whether a herd stands where it was sent, measured from its rear.
        /// </summary>
        internal static bool HerdRests(WingBody herd, Spot place, Spot facing)
        {
            var rear = Math.Max(0f, herd.Depth) / 2f;
            // Facing is used as given, so the offset is half the depth only for a unit facing.
            // Within 11 m counts.
            return Distance(herd.Middle, new Spot(place.X - facing.X * rear, place.Y - facing.Y * rear)) <= HerdRestsMetres;
        }

        /// <summary>
        /// Whether a herd stands beside the near end of the line, not past it.
        /// </summary>
        public static bool IsBeside(WingBody herd, FoeLine line)
        {
            var onIt = Unit(Minus(line.Far, line.Near));
            var relative = Minus(herd.Middle, line.Near);
            // Not past Near toward Far, and within 35 m of the line through both ends.
            return Dot(relative, onIt) <= 0f && Math.Abs(Dot(relative, RightOf(onIt))) <= HerdBesideMetres;
        }

        internal static bool InALine(WingBody herd, WingEnemy enemy)
        {
            // Example: a 90-strong herd ignores foot under 30 men.
            return enemy.Kind == WingTargetKind.Foot && enemy.Body.Men >= SmallestTarget && enemy.Body.Men >= herd.Men * WorthCrushing && Readable(enemy.Body);
        }

        internal static float FrontTo(WingBody body, Spot way)
        {
            return Dot(body.Middle, way) + HalfAlong(body, way);
        }

        internal static float HalfAlong(WingBody body, Spot way)
        {
            var bearing = Unit(body.Facing);
            // Half the body's extent along a unit way. Example: 40 wide and 10 deep, with the way
            // straight across it, gives 20.
            return Math.Abs(Dot(bearing, way)) * body.Depth / 2f + Math.Abs(Dot(RightOf(bearing), way)) * body.Width / 2f;
        }

        /// <summary>
        /// A point past the second spot, on the bearing from the first.
        /// </summary>
        private static Spot Beyond(Spot from, Spot to, float metres)
        {
            var bearing = Unit(Minus(to, from));
            return new(to.X + bearing.X * metres, to.Y + bearing.Y * metres);
        }

        /// <summary>
        /// A point through and past a block, on the bearing from the herd to it.
        /// </summary>
        public static Spot Through(WingBody herd, WingBody block)
        {
            // A herd on the block's middle uses its own facing.
            var way = Toward((herd.Middle), (block.Middle)) is { } value ? value : Unit(herd.Facing);
            var bearing = Unit(block.Facing);
            // Example: a block 40 wide and 10 deep met head on by a herd 20 deep: 5 + max(40, 32)
            // = 45 m past its middle.
            var clear = Math.Abs(Dot(bearing, way)) * block.Depth / 2f + Math.Abs(Dot(RightOf(bearing), way)) * block.Width / 2f + OutBy(herd.Depth);
            return new(block.Middle.X + way.X * clear, block.Middle.Y + way.Y * clear);
        }

        /// <summary>
        /// The leg a wing rides, moved beside the first herd standing on it.
        /// </summary>
        public static Spot ClearOfHerds(WingBody wing, Spot leg, IReadOnlyList<WingBody> herds, Spot forward, int side)
        {
            // Null herds, an unusable forward, or a leg under 0.5 m away return the leg unchanged.
            if (herds == null || !Finite(forward) || Dot(forward, forward) < 0.0001f || Distance(wing.Middle, leg) < 0.5f)
            {
                return leg;
            }

            var bearing = Unit(Minus(leg, wing.Middle));
            var ownAcross = RightOf(bearing);
            var heading = RightOf(Unit(forward));
            // Only the first herd in list order that stands on the leg is dodged, not the nearest.
            foreach (var each in herds)
            {
                if (!Readable(each))
                {
                    continue;
                }

                var relative = Minus(each.Middle, wing.Middle);
                var ahead = Dot(relative, bearing);
                var ownSide = HalfAlong(each, ownAcross) + Math.Max(0f, wing.Width) / 2f + Margin;
                // A herd counts when it lies ahead and its near edge starts before the leg's end.
                // Its middle must also lie within its half-breadth plus half the wing's width plus
                // 12 m of the leg's line.
                if (ahead <= 0f || ahead - HalfAlong(each, bearing) >= Distance(wing.Middle, leg) || Math.Abs(Dot(relative, ownAcross)) >= ownSide)
                {
                    continue;
                }

                var itsForward = Unit(forward);
                var across = HalfAlong(each, heading) + Math.Max(0f, wing.Width) / 2f + Margin;
                var ahead1 = HalfAlong(each, itsForward) + Math.Max(0f, wing.Depth) + Margin;
                // A wing already ahead of the herd by the herd's half-depth plus its own depth
                // rides on as sent.
                if (-Dot(relative, itsForward) >= ahead1 - Margin)
                {
                    continue;
                }

                // A wing already out to the given side, by the herd's half-breadth plus half its
                // own width, gets a spot pushed forward past the herd. The push is the herd's
                // half-depth, the wing's depth and 12 m. Any other wing gets a spot level with the
                // herd's middle.
                var at = -Dot(relative, heading) * side >= across - Margin ? ahead1 : 0f;
                var x = each.Middle.X + heading.X * side * across + itsForward.X * at;
                var y = each.Middle.Y + heading.Y * side * across + itsForward.Y * at;
                return new Spot(x, y);
            }

            return leg;
        }

        /// <summary>
        /// Whether a herd stands close ahead of the wing, in its way.
        /// </summary>
        public static bool BehindAHerd(WingBody wing, IReadOnlyList<WingBody> herds, Spot forward)
        {
            if (herds is null)
            {
                return false;
            }

            var bearing = Unit(forward);
            for (var i = 0; i < herds.Count; i++)
            {
                var each = herds[i];
                var relative = Minus(each.Middle, wing.Middle);
                var ahead = Dot(relative, bearing);
                var across = Math.Abs(Dot(relative, RightOf(bearing)));
                // The herd must be ahead, overlap across by the two half-widths, and be within 10
                // m edge to edge. An unreadable herd never counts.
                if (ahead > 0f && across < (wing.Width + each.Width) / 2f && Gap(wing, each) <= FollowsAHerdMetres)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The body to ride straight at: strong foot first, then weaker foot, then
        /// archers, then anything else, the nearest of each.
        /// </summary>
        public static int StraightTarget(WingBody wing, IReadOnlyList<WingEnemy> enemies)
        {
            var best = -1;
            var rank = int.MaxValue;
            var gap = float.MaxValue;
            for (var i = 0; i < enemies.Count; i++)
            {
                var candidate = enemies[i];
                if (candidate.Body.Men < SmallestTarget || !Readable(candidate.Body))
                {
                    continue;
                }

                // Rank 0 is foot of at least a third of the wing's men, 1 smaller foot, 2 archers,
                // 3 the rest, horse and elephants included. A lower rank wins at any distance;
                // within a rank the smaller gap wins.
                var order = candidate.Kind == WingTargetKind.Foot ? candidate.Body.Men >= wing.Men * WorthCrushing ? 0 : 1 : candidate.Kind == WingTargetKind.Archers ? 2 : 3;
                var measure = Gap(wing, candidate.Body);
                if (order >= rank && (order != rank || measure >= gap))
                {
                    continue;
                }

                best = i;
                rank = order;
                gap = measure;
            }

            return best;
        }

        public static Spot Rear(WingBody target, float ownDepth = 0f)
        {
            var bearing = Unit(target.Facing);
            // Example under ThisBattleIsV3: target depth 10 and own depth 20 give 5 + 60 + 10 = 75
            // m behind its middle.
            var along = target.Depth / 2f + RunUpMetres + Math.Max(0f, ownDepth) / 2f;
            return new Spot(target.Middle.X - bearing.X * along, target.Middle.Y - bearing.Y * along);
        }

        public static Spot RearOnItsSide(WingBody target, Spot ownForward, int side, float width, float ownDepth = 0f)
        {
            var rear = Rear(target, ownDepth);
            if (!Finite(ownForward) || Dot(ownForward, ownForward) < 0.0001f)
            {
                return rear;
            }

            var toward = Aside(ownForward, side);
            // The shift is half the width plus 12 m, to the given side of the wing's forward. An
            // unusable forward returns the plain rear.
            var holdOut = Math.Max(0f, width) / 2f + Margin;
            return new Spot(rear.X + toward.X * holdOut, rear.Y + toward.Y * holdOut);
        }

        /// <summary>
        /// The bearing to the given side of forward.
        /// </summary>
        public static Spot Aside(Spot ownForward, int side)
        {
            var along = RightOf(Unit(ownForward));
            var change = side >= 0 ? 1f : -1f;
            return new Spot(along.X * change, along.Y * change);
        }

        public static bool OnABroadFront(int men)
        {
            return men >= BroadFrontMen;
        }

        /// <summary>
        /// The enemy horse threatening the wing's own archers or coming up behind the
        /// line, preferring one not already taken and then the nearest; -1 when none.
        /// </summary>
        public static int AtOurs(WingBody wing, IReadOnlyList<WingEnemy> enemies, IReadOnlyList<WingBody> ownArchers, WingLine? line, IReadOnlyList<WingBody> inTheWay, IReadOnlyList<int> taken = null)
        {
            var best = -1;
            var bestGap = float.MaxValue;
            // Starting at true lets the first candidate in. After that, an untaken horse beats any
            // taken one.
            var bestCovered = true;
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                if (each.Kind != WingTargetKind.Horse || each.Body.Men < SmallestTarget || !Readable(each.Body))
                {
                    continue;
                }

                var position = each.Body.Middle;
                var engaged = false;
                if (ownArchers != null)
                {
                    foreach (var men in ownArchers)
                    {
                        // A horse is near own archers when within 50 m plus half their larger
                        // side, measured to their middle.
                        engaged |= men.Men > 0 && Distance(position, men.Middle) <= GuardsMetres + Math.Max(men.Width, men.Depth) / 2f;
                    }
                }

                if (!engaged && line is { } against)
                {
                    var across = RightOf(Unit(against.Forward));
                    var side = Dot(Minus(position, against.Reference), across);
                    var spot = Dot(Minus(position, against.Reference), Unit(against.Forward));
                    var ahead = against.FrontAhead - BackOfTheLineMetres;
                    // Otherwise it must be in a box round the line: within 50 m beyond either end,
                    // and 15 to 65 m behind the front reach.
                    engaged = side >= against.LeftEdge - GuardsMetres && side <= against.RightEdge + GuardsMetres && spot < ahead && spot > ahead - GuardsMetres;
                }

                if (!engaged || Blocked(wing.Middle, position, inTheWay, wing.Width))
                {
                    continue;
                }

                var covered = taken != null && Contains(taken, each.Id);
                var gap = Distance(wing.Middle, position);
                if (!covered && bestCovered || covered == bestCovered && gap < bestGap)
                {
                    best = i;
                    bestGap = gap;
                    bestCovered = covered;
                }
            }

            return best;
        }

        public static bool PastItsPost(Spot at, Spot post, WingLine line, int side)
        {
            // True once the spot is further out on its side than the post; only the across
            // direction counts.
            return Dot(Minus(at, post), RightOf(Unit(line.Forward))) * (side >= 0 ? 1f : -1f) > 0f;
        }

        public static bool InCloseOrder(int men)
        {
            // 1 to 199 men.
            return men > 0 && !OnABroadFront(men);
        }

        /// <summary>
        /// Marks into the set every enemy foot body the wing is among or has reached.
        /// </summary>
        public static void AmongThem(WingBody wing, Spot front, IReadOnlyList<WingEnemy> enemies, ISet<int> into)
        {
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                // Archers count as foot here, and there is no size limit. The set is added to,
                // never cleared.
                if (Rides(each.Kind) || !Readable(each.Body))
                {
                    continue;
                }

                if (Gap(wing, each.Body) <= Margin || Reached(front, each.Body))
                {
                    into.Add(each.Id);
                }
            }
        }

        /// <summary>
        /// The bearing across one body toward another, or nothing when they stand one over the other.
        /// </summary>
        public static Spot? AlongItsLine(WingBody from, WingBody to)
        {
            var across = RightOf(Unit(from.Facing));
            var along = Dot(Minus(to.Middle, from.Middle), across);
            // Less than 1 m across, or NaN, gives null.
            if (float.IsNaN(along) || Math.Abs(along) < 1f)
            {
                return null;
            }

            return along > 0f ? across : new Spot(-across.X, -across.Y);
        }

        /// <summary>
        /// Whether another taken body stands within the wing's width across the target.
        /// </summary>
        public static bool CrowdedBy(WingBody target, float width, IReadOnlyList<WingEnemy> enemies, IReadOnlyList<int> taken)
        {
            if (taken is null)
            {
                return false;
            }

            var across = RightOf(Unit(target.Facing));
            var clear = Math.Max(0f, width) / 2f + Margin;
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                if (Readable(each.Body) && Contains(taken, each.Id))
                {
                    if (Math.Abs(Dot(Minus(each.Body.Middle, target.Middle), across)) <= clear)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The first enemy foot body the wing has struck, or nothing.
        /// </summary>
        public static WingEnemy? StruckAny(Spot from, Spot front, IReadOnlyList<WingEnemy> enemies)
        {
            // Returns the first in list order, not the nearest. Mounted, small and unreadable
            // bodies are skipped.
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                if (Rides(each.Kind))
                {
                    continue;
                }

                if (each.Body.Men < SmallestTarget || !Readable(each.Body))
                {
                    continue;
                }

                if (Reached(from, each.Body) || Reached(front, each.Body))
                {
                    return each;
                }
            }

            return null;
        }

        public static bool ClearRideAtArchers(Spot from, WingBody target, WingLine? enemyLine, IReadOnlyList<WingBody> others, float width)
        {
            if (TooCloseForACharge(from, target))
            {
                return false;
            }

            if (enemyLine is { } line)
            {
                var spot = Dot(Minus(from, line.Reference), line.Forward);
                // A wing standing beyond the enemy line's front reach, in the enemy's forward, has
                // no clear ride.
                if (spot > line.FrontAhead)
                {
                    return false;
                }
            }

            return !Blocked(from, target.Middle, others, width);
        }

        /// <summary>
        /// Whether the wing is too close to the body to reach a gallop before it.
        /// </summary>
        public static bool TooCloseForACharge(Spot from, WingBody target)
        {
            // Under 60 m (ThisBattleIsV3) or 90 m from the target's edge.
            return Gap(target, new WingBody(from, target.Facing, 0f, 0f, 1)) < LeastRunUpMetres;
        }

        public static bool Behind(Spot from, WingBody target)
        {
            if (!BattleAi.ThisBattleIsV3)
            {
                return BehindV2(from, target);
            }

            var bearing = Unit(target.Facing);
            var relative = Minus(from, target.Middle);
            // At least LeastRunUpMetres behind the rear edge, and within half the width plus 110 m
            // across.
            return Dot(relative, bearing) <= -(target.Depth / 2f + LeastRunUpMetres) && Math.Abs(Dot(relative, RightOf(bearing))) <= target.Width / 2f + BehindAcrossMetres;
        }

        /// <summary>
        /// The next leg toward a rear point: straight there if nothing blocks it,
        /// else round the nearer end of the enemy line.
        /// </summary>
        public static Spot NextLeg(Spot from, Spot rear, WingLine? enemyLine, IReadOnlyList<WingBody> inTheWay, float width)
        {
            if (enemyLine is null || !Blocked(from, rear, inTheWay, width))
            {
                return rear;
            }

            var line = enemyLine.Value;
            var side = SideOf(line, from);
            // The leg goes round the end on the wing's side, 12 m plus half its width out, level
            // in depth with the rear spot.
            var across = (side >= 0 ? line.RightEdge : line.LeftEdge) + (side >= 0 ? 1f : -1f) * (Margin + Math.Max(0f, width) / 2f);
            var sideways = Along(line, across, Dot(Minus(rear, line.Reference), line.Forward));
            // A wing in front of the enemy line whose sideways leg is blocked first goes to that
            // end, 12 m ahead of the front.
            if (Dot(Minus(from, line.Reference), line.Forward) > line.FrontAhead && Blocked(from, sideways, inTheWay, width))
            {
                return Along(line, across, line.FrontAhead + Margin);
            }

            return sideways;
        }

        public static bool Blocked(Spot from, Spot to, IReadOnlyList<WingBody> bodies, float width)
        {
            // Clearance is half the width, at most 25 m.
            var clearance = Math.Min(MostClearance, Math.Max(0f, width) / 2f);
            foreach (var each in bodies)
            {
                if (BlockedBy(from, to, each, clearance))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether the way from one spot to another crosses the body, unless it starts
        /// inside the body and leads out of it.
        /// </summary>
        internal static bool BlockedBy(Spot from, Spot to, WingBody body, float clearance)
        {
            // Unreadable bodies never block. A way that starts inside the grown rectangle still
            // blocks when it heads further in, so a wing that already overlaps a body is not
            // routed deeper through it.
            return Readable(body) && Crosses(from, to, body, clearance) && (!Inside(from, body, clearance) || EntersFurther(from, to, body));
        }

        /// <summary>
        /// The nearest friendly body of target size, or herd, that blocks the way of a charge.
        /// </summary>
        public static WingBody? InTheWayOfACharge(Spot from, Spot to, IReadOnlyList<WingBody> friends, IReadOnlyList<WingBody> herds, float width, float wider = 0f)
        {
            // wider is added to the usual clearance, which is half the width capped at 25 m.
            var clearance = Math.Min(MostClearance, Math.Max(0f, width) / 2f) + Math.Max(0f, wider);
            WingBody? hit = null;
            var wayHit = float.MaxValue;
            foreach (var each in friends)
            {
                // Friends under 10 men are skipped unless they equal one of the herds.
                if (each.Men < SmallestTarget && !IsOneOf(each, herds))
                {
                    continue;
                }

                if (!BlockedBy(from, to, each, clearance))
                {
                    continue;
                }

                // Nearest is measured to the blocker's middle, not to where the way meets it.
                var gap = Distance(from, each.Middle);
                if (gap < wayHit)
                {
                    wayHit = gap;
                    hit = each;
                }
            }

            return hit;
        }

        /// <summary>
        /// A point behind the friendly bodies between the wing and its post, so it
        /// rides round their rear; nothing when the way is clear.
        /// </summary>
        public static Spot? RoundTheirRear(Spot from, Spot post, Spot forward, IReadOnlyList<WingBody> friends, IReadOnlyList<WingBody> herds, WingBody wing)
        {
            // Null unless a friend of 10 or more men, or a herd, blocks the straight way to the
            // post.
            if (friends == null || !Finite(forward) || Dot(forward, forward) < 0.0001f || InTheWayOfACharge(from, post, friends, herds, wing.Width) == null)
            {
                return null;
            }

            var ahead = Unit(forward);
            var right = RightOf(ahead);
            Spot At(float acrossAt, float alongAt) => new(right.X * acrossAt + ahead.X * alongAt, right.Y * acrossAt + ahead.Y * alongAt);
            var mine = Dot(from, right);
            var theirs = Dot(post, right);
            // This corridor runs across the advance from the wing to the post, widened by half the
            // wing's width each side. Friends of any size overlapping it count here, unlike in the
            // blocking test.
            var leftmost = Math.Min(mine, theirs) - wing.Width / 2f;
            var rightmost = Math.Max(mine, theirs) + wing.Width / 2f;
            var nearest = float.MaxValue;
            foreach (var each in friends)
            {
                if (each.Men <= 0 || !Finite(each.Middle) || !Finite(each.Facing))
                {
                    continue;
                }

                var itsForward = Unit(each.Facing);
                var itsRight = RightOf(itsForward);
                var itsAcross = Math.Abs(Dot(itsForward, right)) * each.Depth / 2f + Math.Abs(Dot(itsRight, right)) * each.Width / 2f;
                var itsAhead = Math.Abs(Dot(itsForward, ahead)) * each.Depth / 2f + Math.Abs(Dot(itsRight, ahead)) * each.Width / 2f;
                var across = Dot(each.Middle, right);
                if (across + itsAcross < leftmost || across - itsAcross > rightmost)
                {
                    continue;
                }

                // nearest ends as the rearmost edge of those friends along forward.
                nearest = Math.Min(nearest, Dot(each.Middle, ahead) - itsAhead);
            }

            if (nearest == float.MaxValue)
            {
                return null;
            }

            // The line sits behind that edge by half the wing's depth, the blocking clearance, and
            // 12 m. Example: edge 50, depth 20, width 80: 50 - 10 - 25 - 12 = 3.
            var rear = nearest - wing.Depth / 2f - Math.Min(MostClearance, Math.Max(0f, wing.Width) / 2f) - Margin;
            var behindPost = At(theirs, rear);
            // First case: the wing is more than 25 m ahead of the line. Second case: it is ahead
            // and the way to the spot behind the post is blocked. Either way it drops straight
            // back at its own place across; otherwise it goes behind the post.
            if (Dot(from, ahead) > rear + MostClearance || Dot(from, ahead) > rear && InTheWayOfACharge(from, behindPost, friends, herds, wing.Width) != null)
            {
                return At(mine, rear);
            }

            return behindPost;
        }

        /// <summary>
        /// The corner of a friendly body to pass by on the way: one the wing can reach
        /// freely, preferring one from which the rest of the way is clear and then the
        /// shortest detour; nothing when no corner will do.
        /// </summary>
        public static Spot? RoundAFriend(Spot from, Spot to, WingBody inTheWay, IReadOnlyList<WingBody> friends, IReadOnlyList<WingBody> herds, float width)
        {
            var clearance = Math.Min(MostClearance, Math.Max(0f, width) / 2f);
            var bearing = Unit(inTheWay.Facing);
            var across = RightOf(bearing);
            // Corners lie clear of the body by the blocking clearance plus 12 m, so the way on
            // from a corner does not catch this body's edge.
            var ofCorner = Math.Max(0f, inTheWay.Width) / 2f + clearance + Margin;
            var alongCorner = Math.Max(0f, inTheWay.Depth) / 2f + clearance + Margin;
            Spot? via = null;
            var viaClear = false;
            var viaWeight = float.MaxValue;
            for (var side = -1; side <= 1; side += 2)
            {
                for (var end = -1; end <= 1; end += 2)
                {
                    var corner = new Spot(inTheWay.Middle.X + across.X * ofCorner * side + bearing.X * alongCorner * end, inTheWay.Middle.Y + across.Y * ofCorner * side + bearing.Y * alongCorner * end);
                    // A corner is dropped when any friend of 10 or more men, or any herd, blocks
                    // the way to it. This body is included.
                    if (InTheWayOfACharge(from, corner, friends, herds, width) != null)
                    {
                        continue;
                    }

                    var clear = !BlockedBy(corner, to, inTheWay, clearance);
                    var weight = Distance(from, corner) + Distance(corner, to);
                    // Corners adding over 150 m to the straight way are dropped. Example: 100 m
                    // straight against 120 + 140 via a corner adds 160 m and is dropped.
                    if (weight - Distance(from, to) > MostRoundAFriendMetres)
                    {
                        continue;
                    }

                    // A corner from which the way on clears this body beats any that does not.
                    // Among equals the shorter total wins.
                    if (clear && !viaClear || clear == viaClear && weight < viaWeight)
                    {
                        via = corner;
                        viaClear = clear;
                        viaWeight = weight;
                    }
                }
            }

            return via;
        }

        private static bool IsOneOf(WingBody body, IReadOnlyList<WingBody> bodies)
        {
            if (bodies is null)
            {
                return false;
            }

            for (var i = 0; i < bodies.Count; i++)
            {
                // Compared with Equals, so a body matches a herd only when all its values agree.
                if (bodies[i].Equals(body))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool Arrived(Spot from, Spot place)
        {
            return Distance(from, place) <= ArriveMetres;
        }

        /// <summary>
        /// The middle of a body's front.
        /// </summary>
        public static Spot FrontOf(WingBody body)
        {
            var bearing = Unit(body.Facing);
            var forward = Math.Max(0f, body.Depth) / 2f;
            return new Spot(body.Middle.X + bearing.X * forward, body.Middle.Y + bearing.Y * forward);
        }

        /// <summary>
        /// The share of the wing that must be gathered before it charges: the close
        /// order figure for a small wing, else falling from the small to the large
        /// wing's figure as the wing grows.
        /// </summary>
        public static float GatherShareFor(int men)
        {
            // Close order is tested first, so every wing of 1 to 199 men gets 0.9. The later
            // branches see only 200 or more men, or none.
            if (InCloseOrder(men))
            {
                return CloseOrderGatherShare;
            }

            if (men <= SmallWingMen)
            {
                return GatherShare;
            }

            if (men >= LargeWingMen)
            {
                return LargeWingGatherShare;
            }

            // Example: 300 men: (300 - 100) / 300 = 0.667, so 0.7 - 0.2 × 0.667 = 0.567. 200 men
            // gives 0.633.
            var unitsToGo = (men - SmallWingMen) / (float)(LargeWingMen - SmallWingMen);
            return GatherShare - (GatherShare - LargeWingGatherShare) * unitsToGo;
        }

        public static float GatherMetres(float width, float depth)
        {
            // 25 m plus the larger of half the width and the whole depth.
            return MostClearance + Math.Max(Math.Max(0f, width) / 2f, Math.Max(0f, depth));
        }

        /// <summary>
        /// How wide a deep wing opens out once gathered, or nothing when it need not.
        /// </summary>
        public static float OpensTo(int men, float width, float depth)
        {
            if (men <= 0 || float.IsNaN(depth) || depth <= MostRidingDepthMetres)
            {
                return 0f;
            }

            // Example: 240 men in 8 ranks make 30 files of 3.7 m, 111 m. A wing 80 wide opens to
            // 111; one 110.5 wide stays as it is.
            var toReach = Math.Min(MostRidingWidthMetres, men / (float)RidingRanks * RidingFileMetres);
            return toReach > width + 1f ? toReach : 0f;
        }

        /// <summary>
        /// The frontage a wing narrows to for its charge: wide enough to cover the target
        /// and the foot beside it in its way, never below what its men fill in the most
        /// ranks; nothing when that would be no narrower than it stands.
        /// </summary>
        public static float ChargeFrontage(WingBody wing, WingBody target, IReadOnlyList<WingEnemy> enemies, bool inALine, bool elephants)
        {
            if (wing.Men <= 0 || !Readable(wing) || !Readable(target) || !(wing.Width > 0f))
            {
                return 0f;
            }

            var relative = Minus(target.Middle, wing.Middle);
            // A target within 0.1 m uses the wing's own facing as the bearing.
            var bearing = Dot(relative, relative) > 0.01f ? Unit(relative) : Unit(wing.Facing);
            var across = RightOf(bearing);
            var middle = Dot(relative, across);
            var targetHalf = HalfAlong(target, across);
            var left = middle - targetHalf;
            var right = middle + targetHalf;
            var parallel = Dot(relative, bearing);
            var targetForward = HalfAlong(target, bearing);
            for (var i = 0; i < (enemies != null ? enemies.Count : 0); i++)
            {
                var each = enemies[i];
                if (Rides(each.Kind) || !Readable(each.Body))
                {
                    continue;
                }

                if (each.Body.Men <= 0)
                {
                    continue;
                }

                var body = Minus(each.Body.Middle, wing.Middle);
                var eachHalf = HalfAlong(each.Body, across);
                var itsAcross = Dot(body, across);
                // Foot beside the target counts when level with it in depth, within both
                // half-depths plus 12 m, and overlapping the wing's present width.
                if (Math.Abs(Dot(body, bearing) - parallel) > targetForward + HalfAlong(each.Body, bearing) + Margin || itsAcross + eachHalf < -(wing.Width / 2f) || itsAcross - eachHalf > wing.Width / 2f)
                {
                    continue;
                }

                left = Math.Min(left, itsAcross - eachHalf);
                right = Math.Max(right, itsAcross + eachHalf);
            }

            // File breadth is 4.3 m for elephants, 2.4 m in a line, else 3.7 m.
            var depth = elephants ? ElephantFileMetres : inALine ? LineFileMetres : RidingFileMetres;
            // Example: a 40 m span at 3.7 gives 47.4. 200 men need 200 × 3.7 / 20 = 37, so the
            // frontage is 47.4.
            var said = Math.Max(right - left + 2f * depth, wing.Men * depth / MostChargeRanks);
            // Narrowing by one file or less gives 0, and the negated test also gives 0 for NaN.
            if (!(said < wing.Width - depth))
            {
                return 0f;
            }

            return said;
        }

        /// <summary>
        /// How far off the course a body may drift before rejoining it means a gallop.
        /// </summary>
        public static float StrayEnoughToGallop(float deviation, float topSpeed)
        {
            // Example: top speed 8 gives 25 m unless the deviation is larger.
            return Math.Max(deviation, Math.Max(0f, topSpeed) * 3f + 1f);
        }

        public static bool Within(Spot from, Spot place, float metres)
        {
            return Distance(from, place) <= metres;
        }

        /// <summary>
        /// Whether a spot is close enough to a body for the charge to have struck it.
        /// </summary>
        public static bool Reached(Spot from, WingBody target)
        {
            // The spot is a zero-size body, so this means within 12 m of the target's edge.
            return Gap(target, new WingBody(from, target.Facing, 0f, 0f, 1)) <= Margin;
        }

        /// <summary>
        /// Whether a charge is over: a close-order charge or one that never made
        /// contact after its longest time, a mounted fight after its time, a charge
        /// into foot after its contact time (longer for a deeper body), once bogged
        /// down, or once it has lost contact for a while.
        /// </summary>
        public static bool ChargeEnds(WingTargetKind kind, float chargeSeconds, float contactSeconds, float boggedSeconds, float depth = 0f, bool closeOrder = false, float apartSeconds = 0f)
        {
            // A close-order charge ends after 60 s even while in contact.
            if (closeOrder && chargeSeconds >= MostChargeSeconds)
            {
                return true;
            }

            if (Rides(kind))
            {
                // Mounted targets: 25 s of contact, or 60 s with none.
                return contactSeconds >= HorseFightSeconds || contactSeconds <= 0f && chargeSeconds >= MostChargeSeconds;
            }

            // Foot ends the charge after 8 s of contact plus a tenth of its depth; depth 30 gives
            // 11 s. It also ends after 2.5 s bogged, 3 s apart after contact, or 60 s without
            // contact.
            return contactSeconds >= ContactSeconds + Math.Max(0f, depth) / 10f || boggedSeconds >= BoggedSeconds || contactSeconds > 0f && apartSeconds >= LostThemSeconds || contactSeconds <= 0f && chargeSeconds >= MostChargeSeconds;
        }

        /// <summary>
        /// Where a wing rallies after its charge: behind the body when it came from
        /// the rear, else back out the way it came, shifted aside when asked.
        /// </summary>
        public static Spot RallyFrom(WingBody target, Spot from, Spot cameFrom, Spot? aside = null)
        {
            // A unit aside moves the rally 60 m.
            var a = aside is { } v ? new Spot(v.X * FanMetres, v.Y * FanMetres) : new Spot(0f, 0f);
            var bearing = Unit(target.Facing);
            // A wing that came from behind the target's middle, as the target faces, rallies
            // straight behind it at its present place across.
            if (Dot(Minus(cameFrom, target.Middle), bearing) < 0f)
            {
                var across = RightOf(bearing);
                var side = Dot(Minus(from, target.Middle), across);
                // Example under ThisBattleIsV3: depth 10 gives 5 + 85 = 90 m behind the middle.
                var back = target.Depth / 2f + RideOutMetres;
                return new(target.Middle.X + across.X * side - bearing.X * back + a.X, target.Middle.Y + across.Y * side - bearing.Y * back + a.Y);
            }

            var fromIt = Minus(cameFrom, target.Middle);
            // A cameFrom within 0.1 m of the middle sends the wing out behind the target.
            var beyond = Finite(fromIt) && Dot(fromIt, fromIt) >= 0.01f ? Unit(fromIt) : new Spot(-bearing.X, -bearing.Y);
            return new(target.Middle.X + beyond.X * RideOutMetres + a.X, target.Middle.Y + beyond.Y * RideOutMetres + a.Y);
        }

        /// <summary>
        /// Whether a ride-out is over: arrived, stopped too long, or out of time.
        /// </summary>
        public static bool RideOutEnds(Spot from, Spot rally, float seconds, float stoppedSeconds = 0f)
        {
            // Within 25 m, 6 s stopped, or 60 s riding.
            return Arrived(from, rally) || stoppedSeconds >= StoppedSeconds || seconds >= MostRideOutSeconds;
        }

        public static bool Moved(Spot given, Spot now, float metres = ReissueMetres)
        {
            // Only strictly over the distance counts, 15 m by default.
            return Distance(given, now) > metres;
        }

        private static bool Contains(IReadOnlyList<int> ids, int id)
        {
            for (var i = 0; i < ids.Count; i++)
            {
                if (ids[i] == id)
                {
                    return true;
                }
            }

            return false;
        }

        internal static float MetresBetween(Spot one, Spot other)
        {
            return Distance(one, other);
        }

        private static float Distance(Spot one, Spot other)
        {
            var between = Minus(one, other);
            return (float)Math.Sqrt(Dot(between, between));
        }

        private static bool Inside(Spot at, WingBody body, float clearance)
        {
            var bearing = Unit(body.Facing);
            var relative = Minus(at, body.Middle);
            return Math.Abs(Dot(relative, bearing)) <= body.Depth / 2f + clearance && Math.Abs(Dot(relative, RightOf(bearing))) <= body.Width / 2f + clearance;
        }

        /// <summary>
        /// Looks at the face the start lies furthest beyond, or least deep inside. When the two
        /// excesses are within 0.0001 of each other, it looks at both. True only when the move goes
        /// inward through that face by more than 0.0001. A start exactly on a middle line counts
        /// any move along that axis as outward.
        /// </summary>
        private static bool EntersFurther(Spot from, Spot to, WingBody body)
        {
            var bearing = Unit(body.Facing);
            var across = RightOf(bearing);
            var relative = Minus(from, body.Middle);
            var way = Minus(to, from);
            var side = Dot(relative, across);
            var ahead = Dot(relative, bearing);
            var outSide = Math.Abs(side) - body.Width / 2f;
            var outAhead = Math.Abs(ahead) - body.Depth / 2f;
            var outward = float.NegativeInfinity;
            if (outSide >= outAhead - 0.0001f)
            {
                var move = Dot(way, across);
                outward = side == 0f ? Math.Abs(move) : side > 0f ? move : -move;
            }

            if (outAhead >= outSide - 0.0001f)
            {
                var move = Dot(way, bearing);
                var onward = ahead == 0f ? Math.Abs(move) : ahead > 0f ? move : -move;
                outward = Math.Max(outward, onward);
            }

            return outward < -0.0001f;
        }

        /// <summary>
        /// Tests the segment against the body's rectangle grown by clearance on every side, in the
        /// body's own axes and with doubles. The range starts as the whole segment, 0 to 1, and
        /// both axes must leave part of it. Example: a body 40 wide with clearance 10 spans -30 to
        /// 30 across.
        /// </summary>
        internal static bool Crosses(Spot from, Spot to, WingBody body, float clearance)
        {
            var bearing = Unit(body.Facing);
            var across = RightOf(bearing);
            var start = Minus(from, body.Middle);
            var end = Minus(to, body.Middle);
            var low = 0d;
            var high = 1d;
            // The second Clip runs only when the first succeeds, and it works on the range the
            // first one narrowed.
            return Clip(Dot(start, across), Dot(end, across) - Dot(start, across), body.Width / 2d + clearance, ref low, ref high) && Clip(Dot(start, bearing), Dot(end, bearing) - Dot(start, bearing), body.Depth / 2d + clearance, ref low, ref high);
        }

        /// <summary>
        /// Narrows the segment's parameter range [low, high] to one slab of half-width half around
        /// zero. origin is the start's coordinate on this axis and delta its change over the whole
        /// segment. A change under 1e-06 keeps the range only when the start already lies inside
        /// the slab. low and high are narrowed in place for the next axis, and false means the
        /// range is empty.
        /// </summary>
        internal static bool Clip(double origin, double delta, double half, ref double low, ref double high)
        {
            if (Math.Abs(delta) < 1e-06)
            {
                return origin >= -half && origin <= half;
            }

            var enter = (-half - origin) / delta;
            var leave = (half - origin) / delta;
            if (enter > leave)
            {
                var swap = enter;
                enter = leave;
                leave = swap;
            }

            low = Math.Max(low, enter);
            high = Math.Min(high, leave);
            return low <= high;
        }

        private static Spot Along(WingLine line, float across, float ahead)
        {
            var right = RightOf(line.Forward);
            return new Spot(line.Reference.X + right.X * across + line.Forward.X * ahead, line.Reference.Y + right.Y * across + line.Forward.Y * ahead);
        }

        internal static bool Readable(WingBody body)
        {
            // Men is not checked. Callers that need men test for them themselves.
            return Finite(body.Middle) && Finite(body.Facing) && Dot(body.Facing, body.Facing) >= 0.0001f && !float.IsNaN(body.Width) && !float.IsInfinity(body.Width) && body.Width >= 0f && !float.IsNaN(body.Depth) && !float.IsInfinity(body.Depth) && body.Depth >= 0f;
        }

        internal static bool Finite(Spot value)
        {
            return !float.IsNaN(value.X) && !float.IsInfinity(value.X) && !float.IsNaN(value.Y) && !float.IsInfinity(value.Y);
        }

        internal static Spot RightOf(Spot forward)
        {
            // Turns a bearing a quarter clockwise with Y up: (0, 1) gives (1, 0). Every right,
            // across and side sign in this class rests on this direction.
            return new Spot(forward.Y, -forward.X);
        }

        internal static Spot Minus(Spot one, Spot other)
        {
            return new Spot(one.X - other.X, one.Y - other.Y);
        }

        internal static float Dot(Spot one, Spot other)
        {
            return one.X * other.X + one.Y * other.Y;
        }

        internal static Spot Unit(Spot value)
        {
            var length = (float)Math.Sqrt(Dot(value, value));
            // A zero, tiny or non-finite vector comes back as (0, 1) rather than NaN, so a body
            // with no facing is treated as facing +Y.
            if (!(length > 0.0001f) || float.IsNaN(length) || float.IsInfinity(length))
            {
                return new Spot(0f, 1f);
            }

            return new Spot(value.X / length, value.Y / length);
        }

        public static float BreakMetresV2(float topSpeed)
        {
            if (!(topSpeed > 0f) || float.IsNaN(topSpeed) || float.IsInfinity(topSpeed))
            {
                return ReachMetres;
            }

            // Example: top speed 8 gives 16 m.
            return 2f * topSpeed;
        }

        public static bool GoesV2(WingBody wing, IReadOnlyList<WingBody> ownFoot, IReadOnlyList<WingEnemy> enemies, bool fightBegun = false, bool bowsFiring = false, WingWaits waits = WingWaits.TheBows)
        {
            if (!TheClashHasComeV2(ownFoot, enemies, fightBegun, bowsFiring, waits))
            {
                if (!HorseOnTheField(enemies) || !TheEngage(wing, ownFoot, enemies))
                {
                    return NobodyToCharge(enemies);
                }
            }

            return true;
        }

        public static bool TheClashHasComeV2(IReadOnlyList<WingBody> ownFoot, IReadOnlyList<WingEnemy> enemies, bool fightBegun = false, bool bowsFiring = false, WingWaits waits = WingWaits.TheBows)
        {
            if (!(ownFoot.Count == 0 || fightBegun) && !LinesHaveMet(ownFoot, enemies))
            {
                // Firing bows begin the clash for every waiting kind but TheClash, TheCharge
                // included.
                if (!bowsFiring || waits == WingWaits.TheClash)
                {
                    return waits == WingWaits.TheEngage && LinesWithin(ownFoot, enemies, EngageMetres);
                }
            }

            return true;
        }

        public static WingWaits WaitsForV2(int tactics, IReadOnlyList<WingEnemy> enemies)
        {
            // Under these rules enemy horse gives TheBows, as do tactics below 30.
            if (tactics < ReadsHisArmyTactics || enemies == null || HorseOnTheField(enemies))
            {
                return WingWaits.TheBows;
            }

            var archers = 0f;
            var foot = 0f;
            foreach (var each in enemies)
            {
                if (each.Kind == WingTargetKind.Archers)
                {
                    archers += each.Body.Men;
                    continue;
                }

                if (each.Kind == WingTargetKind.Foot)
                {
                    foot += each.Body.Men;
                }
            }

            var of = archers + foot;
            if (of <= 0f)
            {
                return WingWaits.TheBows;
            }

            if (archers >= of * ManyArchersShare)
            {
                return WingWaits.InRange;
            }

            return !(archers <= of * FewArchersShare) ? WingWaits.TheBows : WingWaits.TheClash;
        }

        public static int OnItV2(WingBody wing, IReadOnlyList<WingEnemy> enemies, int menInMelee, int fighting = -1)
        {
            var target = -1;
            var targetGap = float.MaxValue;
            var keeping = -1;
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                if (each.Body.Men <= 0)
                {
                    continue;
                }

                var gap = Gap(wing, each.Body);
                // Here the fought body gets 25 m only when men are in melee.
                var inReach = menInMelee > 0 ? OnItMetres : 10f;
                if (gap > inReach)
                {
                    continue;
                }

                if (each.Id == fighting)
                {
                    keeping = i;
                }

                if (gap < targetGap)
                {
                    target = i;
                    targetGap = gap;
                }
            }

            return keeping < 0 ? target : keeping;
        }

        public static int TargetV2(WingBody wing, IReadOnlyList<WingEnemy> enemies, IReadOnlyList<WingBody> inTheWay, IReadOnlyList<int> taken = null, IReadOnlyDictionary<int, int> struck = null, bool horseOnly = false)
        {
            var target = -1;
            var targetGap = float.MaxValue;
            var targetIsHorse = false;
            for (var i = 0; i < enemies.Count; i++)
            {
                var each = enemies[i];
                if (each.Body.Men < SmallestTarget || !Readable(each.Body))
                {
                    continue;
                }

                var isHorse = each.Kind == WingTargetKind.Horse;
                if (horseOnly && !isHorse)
                {
                    continue;
                }

                if (each.Kind == WingTargetKind.Elephants)
                {
                    continue;
                }

                var covered = taken != null && Contains(taken, each.Id);
                var broken = isHorse && !covered && (horseOnly || Distance(wing.Middle, each.Body.Middle) <= HorseFirstMetres);
                if (targetIsHorse && !broken)
                {
                    continue;
                }

                if (isHorse && Blocked(wing.Middle, each.Body.Middle, inTheWay, wing.Width))
                {
                    continue;
                }

                var movedAway = !isHorse && OnABroadFront(wing.Men) && struck != null && struck.TryGetValue(each.Id, out var last) ? last * MoveOnMetres : 0f;
                var gap = (covered ? TakenMetres : 0f) + movedAway + (isHorse ? Distance(wing.Middle, each.Body.Middle) : Distance(wing.Middle, Rear(each.Body)) - (each.Kind == WingTargetKind.Archers && !OnABroadFront(wing.Men) ? ArcherBonusMetres : 0f));
                if (broken && !targetIsHorse || gap < targetGap)
                {
                    target = i;
                    targetGap = gap;
                    targetIsHorse = broken;
                }
            }

            return !(target >= 0 || horseOnly) && NothingButElephants(enemies) ? NearestElephants(wing, enemies) : target;
        }

        public static bool BehindV2(Spot from, WingBody target)
        {
            var bearing = Unit(target.Facing);
            var relative = Minus(from, target.Middle);
            // The across allowance is RunUpMetres, 110 m while ThisBattleIsV3 is false.
            return Dot(relative, bearing) <= -(target.Depth / 2f + LeastRunUpMetres) && Math.Abs(Dot(relative, RightOf(bearing))) <= target.Width / 2f + RunUpMetres;
        }
    }
}
