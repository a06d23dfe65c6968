using System.Collections.Generic;

namespace JalleDex.Core.Battlefield {
    /// <summary>
    /// Where one regiment is to go, and why — worked out from where its men are standing and where the
    /// enemy is. Kept here, away from any engine.
    /// </summary>
    public static class RegimentAdvance {
        /// <summary>
        /// Distances are in metres and times in seconds.
        /// </summary>
        public const float TakeMetres = 40f;
        public const float ChargeMetres = 30f;
        public const float StepMetres = 30f;
        public const int SmallestRegiment = 10;
        public const int SmallestEnemy = 4;
        public const float ReissueMetres = 8f;
        public const float ArrivedMetres = 4f;
        public const float NextPlaceMetres = 1f;
        public const float IntervalMetres = 3f;
        public const float WaitSeconds = 6f;
        public const float RoundAFriendSeconds = 15f;
        public const float BehindAFriendMetres = 60f;
        public const float NeedsBackingShare = 1.25f;
        public const float StuckSeconds = 15f;
        public const float StuckSpeed = 1f;
        public const int MostTimesStuck = 2;
        public const int KnightsAreFewerThan = 15;
        public const float CatchableSpeed = 3f;
        public const float RidersMetres = 60f;
        public const float ScreenedMetres = 150f;
        public const float StandingSeconds = 12f;
        public const float LaneCosine = 0.7071f;
        public const float LaneMetres = 80f;
        public const float ContactMetres = 8f;
        public const float TouchingMetres = 4.5f;
        public const float EngagedMetres = 150f;
        public const float DealtWithMetres = 300f;
        public const float StaleChargeSeconds = 15f;
        public const float InHandShare = 2f;

        /// <summary>Whether the friends in contact with an enemy number at least InHandShare times its men.</summary>
        public static bool InHand(AdvanceBody enemy, IReadOnlyList<AdvanceBody> friends) {
            // An enemy with no men is never in hand.
            if (enemy.Men <= 0 || friends == null) {
                return false;
            }
            var onHim = 0;
            foreach (var friend in friends) {
                if (Gap(friend, enemy) <= ContactMetres) {
                    onHim += friend.Men;
                }
            }
            // An enemy of 20 needs 40 friendly men within ContactMetres.
            return onHim >= enemy.Men * InHandShare;
        }

        /// <summary>The fight has begun when some man of our own foot is in contact with an enemy foot regiment.</summary>
        public static bool FightHasBegun(IReadOnlyList<AdvanceBody> ownFoot, IReadOnlyList<AdvanceBody> enemies) {
            for (var oneOfOurs = 0; oneOfOurs < ownFoot.Count; oneOfOurs++) {
                for (var enemy = 0; enemy < enemies.Count; enemy++) {
                    // Riders are ignored, and the first contact found ends the search.
                    if (!enemies[enemy].Riders && Gap(ownFoot[oneOfOurs], enemies[enemy]) <= ContactMetres) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Whether a regiment that is not fighting takes the ground towards an enemy: once the fight
        /// has begun, or on a charge order while the enemy is farther than TakeMetres.</summary>
        public static bool Takes(bool chargeOrder, bool fightHasBegun, bool fighting, int men, float gap) {
            // Before the fight has begun a regiment needs SmallestRegiment men; afterwards one man
            // is enough. A MaxValue gap means the enemy could not be read.
            if (!fighting && men >= (fightHasBegun ? 1 : SmallestRegiment) && gap < float.MaxValue) {
                // && binds tighter than ||, so a charge order only matters while the enemy is
                // farther than TakeMetres.
                return fightHasBegun || chargeOrder && gap > TakeMetres;
            }
            return false;
        }

        /// <summary>Whether a regiment has stood for less than StandingSeconds.</summary>
        public static bool StandingStill(float seconds) {
            return seconds < StandingSeconds;
        }

        /// <summary>Whether an enemy is within charging reach.</summary>
        public static bool Charges(float gap) {
            return gap <= ChargeMetres;
        }

        /// <summary>Foot can always be caught; riders only while they are no faster than CatchableSpeed.
        /// The units are metres a second.</summary>
        public static bool Catchable(AdvanceBody enemy) {
            return !enemy.Riders || enemy.Speed <= CatchableSpeed;
        }

        /// <summary>The nearest enemy that still stands and can be caught, or -1.</summary>
        public static int Nearest(AdvanceBody own, IReadOnlyList<AdvanceBody> enemies) {
            int best = -1;
            float bestGap = float.MaxValue;
            for (var enemy = 0; enemy < enemies.Count; enemy++) {
                // Enemies under SmallestEnemy men and fast riders are skipped, so the result is -1
                // when none qualify.
                if (enemies[enemy].Men >= SmallestEnemy && Catchable(enemies[enemy])) {
                    var gap = Gap(own, enemies[enemy]);
                    if (gap < bestGap) {
                        best = enemy;
                        bestGap = gap;
                    }
                }
            }
            return best;
        }

        /// <summary>The enemy to fight: the closest edge to this regiment's own, with ground already taken
        /// by friends, riders, the enemy to avoid and screened enemies costed extra, or -1 where there is
        /// nothing to fight.</summary>
        public static int PickFight(AdvanceBody own, IReadOnlyList<AdvanceBody> enemies, IReadOnlyList<AdvanceBody> friends, IReadOnlyList<int> claimed, int avoid = -1, bool everyoneGoes = false) {
            int best = -1;
            float bestCost = float.MaxValue;
            for (var enemy = 0; enemy < enemies.Count; enemy++) {
                var body = enemies[enemy];
                if (body.Men >= SmallestEnemy && Catchable(body)) {
                    var gap = Gap(own, body);
                    // An enemy already held by friends is passed over, unless this regiment is
                    // touching it or everyone goes.
                    if (everyoneGoes || gap <= TouchingMetres || !InHand(body, friends)) {
                        // A missing Claimed list, or one shorter than Enemies, counts as nothing
                        // claimed.
                        var alreadyTook = claimed != null && enemy < claimed.Count ? claimed[enemy] : 0;
                        foreach (var friend in friends) {
                            if (Gap(friend, body) <= ContactMetres) {
                                alreadyTook += friend.Men;
                            }
                        }
                        // No friendly men means no extra. Fewer than the enemy's men adds
                        // EngagedMetres; at least as many adds DealtWithMetres.
                        var defended = alreadyTook <= 0 ? 0f : alreadyTook < body.Men ? EngagedMetres : DealtWithMetres;
                        // Touching enemies are costed by raw gap alone, so one within
                        // TouchingMetres beats any penalised enemy. Otherwise the extras add up:
                        // at 20 m, mounted and screened, the cost is 20 + 60 + 150 = 230, and the
                        // enemy to avoid adds another 600.
                        var stub = gap <= TouchingMetres ? gap : gap + defended + (body.Riders ? RidersMetres : 0f) + (body.Id == avoid ? 600f : 0f) + (Screened(own, body, enemies) ? ScreenedMetres : 0f);
                        if (stub < bestCost) {
                            best = enemy;
                            bestCost = stub;
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>Whether another of the enemy's own foot regiments, of at least SmallestEnemy men, lies
        /// across the line between this regiment's front and the enemy's.</summary>
        public static bool Screened(AdvanceBody own, AdvanceBody enemy, IReadOnlyList<AdvanceBody> enemies) {
            if (!Readable(own) || !Readable(enemy)) {
                return false;
            }
            foreach (var otherEnemy in enemies) {
                // Only enemy foot that crosses the straight line between the two fronts screens.
                if (otherEnemy.Id != enemy.Id && !otherEnemy.Riders && otherEnemy.Men >= SmallestEnemy && Readable(otherEnemy) && Crosses(own.Front, enemy.Front, otherEnemy)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>How far apart two regiments' edges are — float.MaxValue where either is not readable.</summary>
        public static float Gap(AdvanceBody own, AdvanceBody other) {
            if (!Readable(own) || !Readable(other)) {
                // MaxValue is larger than every range constant, so an unreadable regiment is never
                // in contact, in charge reach or taken.
                return float.MaxValue;
            }
            var ownCentre = Centre(own);
            var otherCentre = Centre(other);
            return AllyBattlePlan.EdgeGap((ownCentre.X, ownCentre.Y), (own.Facing.X, own.Facing.Y), own.Width, own.Depth, (otherCentre.X, otherCentre.Y), (other.Facing.X, other.Facing.Y), other.Width, other.Depth);
        }

        /// <summary>The direction a regiment goes towards an enemy: from its front to the enemy's front,
        /// or, past LaneMetres, from the middle of our foot to the middle of the enemy's where that stays
        /// within the lane.</summary>
        public static Spot WayOf(AdvanceBody own, AdvanceBody enemy, IReadOnlyList<AdvanceBody> ownFoot, IReadOnlyList<AdvanceBody> enemies, float gap) {
            var through = Toward(own.Front, enemy.Front, own.Facing);
            var readFromHere = MiddleOf(ownFoot);
            var readFromThere = MiddleOf(enemies);
            // Close in, or with no readable foot on either side, it goes straight at the enemy's
            // front.
            if (gap <= LaneMetres || !readFromHere.HasValue || !readFromThere.HasValue) {
                return through;
            }
            var fromTheMen = Toward(readFromHere.Value, readFromThere.Value, through);
            // 0.7071 is about cos 45°, so the lane between the two armies is taken only within 45°
            // of the direct way.
            if (Dot(fromTheMen, through) < LaneCosine) {
                return through;
            }
            return fromTheMen;
        }

        /// <summary>How much the enemy's foot may outnumber ours before a regiment holds back, by tactics.</summary>
        public static float LapsTheEndsAt(int tactics) {
            // 35 gives 1.15 and 40 or more gives 1. Below 30 it is 1.5 under FirstPlan, otherwise
            // 1.3.
            if (tactics < 40) {
                if (tactics < 30) {
                    if (tactics < CommanderTactics.FirstPlan) {
                        return 1.5f;
                    }
                    return 1.3f;
                }
                return 1.15f;
            }
            return 1f;
        }

        /// <summary>
        /// Whether this regiment should hold back to support the regiment ahead rather than go on
        /// alone.
        /// </summary>
        public static bool BacksUpTheMiddle(AdvanceBody own, AdvanceBody ahead, IReadOnlyList<AdvanceBody> friends, IReadOnlyList<AdvanceBody> enemies, int tactics, float? lapsAt = null) {
            var mine = own.Men;
            foreach (var friend in friends) {
                mine += friend.Men;
            }
            var against = 0f;
            var onHim = 0f;
            foreach (var enemy in enemies) {
                if (!enemy.Riders) {
                    against += enemy.Men;
                    onHim += Gap(ahead, enemy) <= ContactMetres ? enemy.Men : 0f;
                }
            }
            // Holds back when our whole foot and friends fall short of the enemy foot times the
            // share. 100 against 120 at 1.15 needs 138, so it holds back. From FirstPlan tactics
            // up, it also backs the regiment ahead when enemy foot on it number 1.25 times its
            // men.
            return mine < against * (lapsAt ?? LapsTheEndsAt(tactics)) || tactics >= CommanderTactics.FirstPlan && onHim >= ahead.Men * NeedsBackingShare;
        }

        /// <summary>Where a regiment should go along its way, kept clear of the friends in front of it.</summary>
        public static Spot Place(AdvanceBody own, Spot way, float gap, IReadOnlyList<AdvanceBody> friends, float waited, out bool blocked) {
            float side = 0f;
            // 0 means no side is remembered, and the side chosen here is dropped.
            return Place(own, way, gap, friends, waited, ref side, out blocked, out _);
        }

        /// <summary>
        /// Where a regiment should go, and which friend, if any, stands in its way. A regiment that has
        /// waited WaitSeconds tries to step beside that friend, on the side remembered in
        /// <paramref name="side"/>; otherwise it stops short of it.
        /// </summary>
        public static Spot Place(AdvanceBody own, Spot way, float gap, IReadOnlyList<AdvanceBody> friends, float waited, ref float side, out bool blocked, out AdvanceBody? friendAhead) {
            var aimed = RightOf(way);
            // The step stops StepMetres short of the enemy, plus IntervalMetres, capped at
            // StepMetres. A gap of 10 gives 3, 50 gives 23, 100 gives 30.
            var aim = System.Math.Min(StepMetres, System.Math.Max(0f, gap - StepMetres) + IntervalMetres);
            var across = own.Width / 2f;
            blocked = false;
            AdvanceBody? ahead = null;
            // A gap of 10 gives max(6, 10) = 10, so friends up to the enemy itself are looked for.
            var reach = System.Math.Max(aim + IntervalMetres, System.Math.Min(gap, StepMetres));
            foreach (var friend in friends) {
                if (Readable(friend)) {
                    var far = Minus(Centre(friend), own.Front);
                    var along = Dot(far, way);
                    var aside = System.Math.Abs(Dot(far, aimed));
                    var beyond = along - HalfAlong(friend, way);
                    // && binds tighter than ||, so a friend counts either when it sits in the band
                    // ahead, nearer than the current reach, or when a charge would run into it.
                    // Each match shrinks reach, and the last match becomes the friend ahead.
                    if (beyond > -IntervalMetres && aside < across + HalfAlong(friend, aimed) + IntervalMetres && beyond < reach || gap <= ChargeMetres && RunsInto(own, way, gap, friend)) {
                        reach = System.Math.Max(0f, beyond);
                        ahead = friend;
                    }
                }
            }

            friendAhead = ahead;
            if (ahead == null) {
                return Along(own.Front, way, aimed, aim, 0f);
            }
            blocked = true;
            if (waited >= WaitSeconds) {
                var friendsAside = Dot(Minus(Centre(ahead.Value), own.Front), aimed);
                // With no remembered side, the first try steps away from the side the friend
                // stands on, and the second tries the other side. A remembered side gets one try
                // only, so the regiment does not swap sides from call to call.
                var turn = side != 0f ? side : friendsAside > 0f ? -1f : 1f;
                var tries = side != 0f ? 1 : 2;
                for (var attempt = 0; attempt < tries; attempt++) {
                    var away = attempt == 0 ? turn : -turn;
                    // With the friend 2 m to the right, reaching 10 m across, and our half width
                    // 5, stepping left gives 2 - (10 + 5 + 3) = -16.
                    var beside = friendsAside + away * (HalfAlong(ahead.Value, aimed) + across + IntervalMetres);
                    var spot = Along(own.Front, way, aimed, IntervalMetres, beside);
                    var moved = own;
                    moved.Front = spot;
                    var clear = true;
                    foreach (var friend in friends) {
                        if (Readable(friend) && !friend.Equals(ahead.Value) && Gap(moved, friend) < IntervalMetres) {
                            clear = false;
                            break;
                        }
                    }
                    if (clear) {
                        // Remembered through the ref parameter for later calls.
                        side = away;
                        return spot;
                    }
                }
            }

            // Stops IntervalMetres short of the friend ahead, and never behind its own front.
            return Along(own.Front, way, aimed, System.Math.Max(0f, reach - IntervalMetres), 0f);
        }

        /// <summary>Whether going straight on for the whole gap would run through a friend that is not
        /// already behind this regiment's front, widened by both regiments' widths.</summary>
        private static bool RunsInto(AdvanceBody own, Spot way, float gap, AdvanceBody friend) {
            // A friend counts only while our front is no more than IntervalMetres forward of its
            // rear edge, measured along the friend's facing.
            if (Dot(Minus(own.Front, Centre(friend)), Unit(friend.Facing)) > IntervalMetres - friend.Depth / 2f) {
                return false;
            }
            var end = new Spot(own.Front.X + way.X * gap, own.Front.Y + way.Y * gap);
            var widened = friend;
            // The half width grows by our own half width plus 3 m, so a line that would bring our
            // flank against the friend counts as crossing it.
            widened.Width = friend.Width + own.Width + 6f;
            return Crosses(own.Front, end, widened);
        }

        /// <summary>Whether a given place has moved far enough from where it stands now to be given again,
        /// or has crept while the regiment is already at it.</summary>
        public static bool Moved(Spot given, Spot now, Spot at) {
            var drift = Minus(given, now);
            var driftSquared = Dot(drift, drift);
            if (driftSquared > ReissueMetres * ReissueMetres) {
                return true;
            }
            var left = Minus(given, at);
            // Squares are compared to avoid a square root. Within ArrivedMetres of the place, even
            // a 1 m creep is enough to give it again.
            return Dot(left, left) <= ArrivedMetres * ArrivedMetres && driftSquared > NextPlaceMetres * NextPlaceMetres;
        }

        /// <summary>Whether the line from one spot to another passes through a body's rectangle.</summary>
        internal static bool Crosses(Spot from, Spot to, AdvanceBody body) {
            var forward = Unit(body.Facing);
            var right = RightOf(forward);
            var centre = Centre(body);
            var start = Minus(from, centre);
            var end = Minus(to, centre);
            var startAcross = Dot(start, right);
            var startAlong = Dot(start, forward);
            var endAcross = Dot(end, right);
            var endAlong = Dot(end, forward);
            var halfWidth = body.Width / 2f;
            var halfDepth = body.Depth / 2f;
            float first = 0f, last = 1f;
            // Clips the segment's 0..1 range against the two width slabs and the two depth slabs
            // in turn. If any clip leaves it empty, the line misses.
            return Clip(startAcross - endAcross, startAcross + halfWidth, ref first, ref last)
                && Clip(endAcross - startAcross, halfWidth - startAcross, ref first, ref last)
                && Clip(startAlong - endAlong, startAlong + halfDepth, ref first, ref last)
                && Clip(endAlong - startAlong, halfDepth - startAlong, ref first, ref last);
        }

        private static bool Clip(float towards, float room, ref float first, ref float last) {
            // A segment parallel to a slab lies wholly inside or wholly outside it.
            if (System.Math.Abs(towards) < 1e-6f) {
                return room >= 0;
            }

            var point = room / towards;
            if (towards < 0) {
                if (point > last) {
                    return false;
                }
                first = System.Math.Max(first, point);
            } else {
                if (point < first) {
                    return false;
                }
                last = System.Math.Min(last, point);
            }
            return true;
        }

        /// <summary>How far a body's width and depth together reach along this line.</summary>
        private static float HalfAlong(AdvanceBody body, Spot line) {
            var forward = Unit(body.Facing);
            // The rectangle's half extent along the line, with rotation taken into account. It
            // holds for a unit line.
            return System.Math.Abs(Dot(forward, line)) * body.Depth / 2f + System.Math.Abs(Dot(RightOf(forward), line)) * body.Width / 2f;
        }

        /// <summary>A spot a step along the way out of the regiment's front, and a step across from it.</summary>
        private static Spot Along(Spot from, Spot way, Spot right, float ahead, float across) {
            return new Spot(from.X + way.X * ahead + right.X * across, from.Y + way.Y * ahead + right.Y * across);
        }

        /// <summary>Where a regiment's place reads from: the spot it reports is its front centre, so
        /// the rest of it goes the other way from the way it is facing.</summary>
        private static Spot Centre(AdvanceBody body) {
            var forward = Unit(body.Facing);
            // The centre lies half a depth behind the front centre.
            return new Spot(body.Front.X - forward.X * body.Depth / 2f, body.Front.Y - forward.Y * body.Depth / 2f);
        }

        /// <summary>Where a gang of foot stands: the middle of them.</summary>
        private static Spot? MiddleOf(IReadOnlyList<AdvanceBody> bodies) {
            float x = 0, y = 0;
            int count = 0;
            foreach (var body in bodies) {
                if (Readable(body) && !body.Riders) {
                    x += body.Front.X;
                    y += body.Front.Y;
                    count++;
                }
            }

            // Null when no readable foot is listed.
            return count == 0 ? (Spot?)null : new Spot(x / count, y / count);
        }

        private static Spot Toward(Spot from, Spot to, Spot otherwise) {
            var way = Minus(to, from);
            // A way shorter than 0.1 m has no reliable direction, so the fallback is used.
            return Finite(way) && Dot(way, way) >= 0.01f ? Unit(way) : Unit(otherwise);
        }

        private static bool Readable(AdvanceBody body) {
            // The facing length must be at least 0.01, and width and depth must be finite and not
            // negative.
            return Finite(body.Front) && Finite(body.Facing) && Dot(body.Facing, body.Facing) >= 1e-4f && !float.IsNaN(body.Width) && !float.IsInfinity(body.Width) && body.Width >= 0f && !float.IsNaN(body.Depth) && !float.IsInfinity(body.Depth) && body.Depth >= 0f;
        }

        private static bool Finite(Spot value) {
            return !float.IsNaN(value.X) && !float.IsInfinity(value.X) && !float.IsNaN(value.Y) && !float.IsInfinity(value.Y);
        }

        private static Spot RightOf(Spot forward) {
            return new Spot(forward.Y, -forward.X);
        }

        private static Spot Minus(Spot one, Spot other) {
            return new Spot(one.X - other.X, one.Y - other.Y);
        }

        private static float Dot(Spot one, Spot other) {
            return one.X * other.X + one.Y * other.Y;
        }

        private static Spot Unit(Spot value) {
            var length = (float)System.Math.Sqrt(Dot(value, value));
            // A zero or non-finite vector gives (0, 1), so no direction is ever NaN.
            return length <= 1e-4f || float.IsNaN(length) || float.IsInfinity(length) ? new Spot(0, 1) : new Spot(value.X / length, value.Y / length);
        }
    }
}
