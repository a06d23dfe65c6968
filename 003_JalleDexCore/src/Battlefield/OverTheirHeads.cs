/*
 * Decides which enemy bodies an archer body may shoot at, and what share of its men can, without
 * friendly bodies lying where Clears forbids along the shot. Pick scores every foot and shooter
 * enemy through Off and keeps the lowest. Off measures from the archers' front centre, while
 * ShareThatCanHit lays the archers out as a grid of men and asks CanHit for each man. Both reduce
 * the friends in the way to a near and far span along the shot, and Clears compares that span with
 * limits derived from Rise.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public static class OverTheirHeads
    {
        /// <summary>
        /// Reach is multiplied by this to get the farthest near-edge distance, plus archer depth,
        /// that Off still accepts.
        /// </summary>
        public const float LongShotShare = 2.142857f;

        public const float UsualArrowSpeed = 70f;

        /// <summary>
        /// Taken off a shooting enemy's distance in Pick, so shooters beat foot that are up to 15 m
        /// nearer.
        /// </summary>
        public const float ShootersCountNearerMetres = 15f;

        /// <summary>
        /// Taken off the current target's distance in Pick, so a new target must be more than 15 m
        /// nearer to replace it.
        /// </summary>
        public const float BetterByMetres = 15f;

        /// <summary>
        /// Share of the archers' width added to a friend's half-width when Off tests whether that
        /// friend stands in the lane.
        /// </summary>
        public const float LaneShare = 0.25f;

        #region Geometry
        private const float BowMetres = 1.5f;
        private const float AimMetres = 1.31f;
        private const float HeadMetres = 1.92f;
        private const float RayMetres = 0.3f;

        /// <summary>
        /// ManMetres and FileMetres set how many men fit in one rank in ShareThatCanHit.
        /// </summary>
        private const float ManMetres = 0.76f;
        private const float FileMetres = 1.52f;
        private const float RankMetres = 1.56f;
        public static float StandsBackMetres => BattleAi.ThisBattleIsV3 ? BetterByMetres : 20f;
        #endregion

        #region The flight's size in the book
        /// <summary>
        /// Grows with distance squared over speed squared, plus a distance-to-the-fourth term. A
        /// speed that is not positive, is infinite or is NaN falls back to 70. Example: distance 70
        /// at speed 70 gives 1.2258 × 1 × 1.164 ≈ 1.43.
        /// </summary>
        public static float Rise(float distance, float speed)
        {
            float usable = speed > 0f && !float.IsInfinity(speed) ? speed : UsualArrowSpeed;
            return 1.2258f * distance * distance / (usable * usable) * (1f + 3.35e-05f * distance * distance);
        }

        /// <summary>
        /// Rise is floored at 0.001 so neither limit divides by zero. At distance 70 and speed 70,
        /// NearestOfOurs is about 17.7 m and LastOfOurs about 22.3 m.
        /// </summary>
        public static float NearestOfOurs(float distance, float speed) => 0.72f * distance / (2f * Math.Max(0.001f, Rise(distance, speed)));

        public static float LastOfOurs(float distance, float speed) => 0.9100001f * distance / (2f * Math.Max(0.001f, Rise(distance, speed)));

        /// <summary>
        /// True when there is no span (far not beyond near), or when the span starts at least
        /// NearestOfOurs out and ends at least LastOfOurs short of the target. At distance 70 and
        /// speed 70, friends must lie between about 17.7 m and 47.7 m.
        /// </summary>
        public static bool Clears(float distance, float near, float far, float speed)
            => far <= near || (near >= NearestOfOurs(distance, speed) && distance - far >= LastOfOurs(distance, speed));
        #endregion

        /// <summary>
        /// Returns the Id with the lowest weighted distance, or -1 when Off rejects every
        /// candidate. Foot are scanned before shooters, and only a strictly lower score replaces
        /// the best, so ties keep the earlier body. Example: foot at 40 m against shooters at 52 m
        /// scores 40 against 37, so the shooters win. If the foot are the current target, they
        /// score 25 instead.
        /// </summary>
        public static int Pick(AdvanceBody archers, float reach, float speed,
                               IReadOnlyList<BrainEnemy> foot, IReadOnlyList<BrainEnemy> shooters,
                               IReadOnlyList<AdvanceBody> friends, int now)
        {
            int best = -1;
            float bestAt = float.MaxValue;

            void Look(IReadOnlyList<BrainEnemy> his, bool shoots)
            {
                foreach (BrainEnemy candidate in his)
                {
                    float? distance = Off(archers, reach, speed, candidate.Body, friends);
                    if (distance is null) continue;

                    float at = distance.Value - (shoots ? ShootersCountNearerMetres : 0f)
                                              - (candidate.Body.Id == now ? BetterByMetres : 0f);
                    if (at < bestAt) { bestAt = at; best = candidate.Body.Id; }
                }
            }

            Look(foot, false);
            Look(shooters, true);
            return best;
        }

        /// <summary>
        /// Gives the distance to the enemy's near edge, or null when it may not be shot. Mounted
        /// bodies, bodies under 4 men and unreadable bodies are never targets.
        /// </summary>
        public static float? Off(AdvanceBody archers, float reach, float speed,
                                 AdvanceBody enemy, IReadOnlyList<AdvanceBody> friends)
        {
            if (enemy.Riders || enemy.Men < 4 ||
                !Readable(enemy) || !Readable(archers)) return null;

            Spot its = Centre(enemy);
            float toHimX = its.X - archers.Front.X, toHimY = its.Y - archers.Front.Y;
            float overHim = (float)Math.Sqrt(toHimX * toHimX + toHimY * toHimY);
            // The negated test also rejects a NaN distance.
            if (!(overHim > 0.1f)) return null;

            var across = new Spot(toHimX / overHim, toHimY / overHim);
            Spot along = Unit(archers.Facing);
            // A dot product below 0.5 puts the enemy centre more than 60 degrees off the archers'
            // facing.
            if (across.X * along.X + across.Y * along.Y < 0.5f) return null;   // not his to shoot at

            float distance = overHim - HalfAlong(enemy, across);
            if (distance <= 0f) return null;

            // Depth is added so that the rear ranks also stay within the extended reach.
            if (distance + Math.Max(0f, archers.Depth) > reach * LongShotShare) return null;

            var athwart = new Spot(across.Y, -across.X);
            float nearer = float.MaxValue, farther = 0f;
            foreach (AdvanceBody anyOf in friends)
            {
                if (anyOf.Men <= 0 || !Readable(anyOf)) continue;

                Spot them = Centre(anyOf);
                float dx = them.X - archers.Front.X, dy = them.Y - archers.Front.Y;
                float height = dx * across.X + dy * across.Y;
                float deep = HalfAlong(anyOf, across);
                float wide = HalfAlong(anyOf, athwart);

                // Skips friends whose side offset reaches their half-width plus a quarter of the
                // archers' width.
                if (Math.Abs(dx*athwart.X + dy*athwart.Y) >= wide + archers.Width*LaneShare) continue;
                // Friends wholly behind the archers' front, or wholly past the enemy's far edge,
                // cannot block.
                if (height + deep <= 0f || height - deep >= distance + HalfAlong(enemy, across)*2f) continue;

                // Friends straddling the front clamp to zero. The span runs from the nearest near
                // edge to the farthest far edge.
                nearer = Math.Min(nearer, Math.Max(0f, height - deep));
                farther = Math.Max(farther, height + deep);
            }

            return nearer == float.MaxValue || Clears(distance, nearer, farther, speed)
                ? distance : null;
        }

        /// <summary>
        /// Returns 0 to 1. Each man's spot in the grid is tested with CanHit, and an empty or
        /// unreadable archer body, or an unreadable enemy, gives 0.
        /// </summary>
        public static float ShareThatCanHit(AdvanceBody archers, float reach, float speed,
                                            AdvanceBody enemy, IReadOnlyList<AdvanceBody> friends)
        {
            int all = archers.Men;
            if (all <= 0 || !Readable(archers) || !Readable(enemy)) return 0f;

            Spot along = Unit(archers.Facing);
            var across = new Spot(along.Y, -along.X);

            // Men per rank is round((Width − 0.76) / 1.52) + 1, clamped to 1..Men. Example: width
            // 16 with 50 men gives 11 per rank in 5 ranks, 6 men in the last, spaced 1.524 m
            // apart.
            int file = Math.Max(1, Math.Min(all,
                (int)Math.Round((archers.Width - ManMetres) / FileMetres) + 1));
            int banks = (all + file - 1) / file;
            float step = file > 1 ? Math.Max(0f, archers.Width - ManMetres) / (file - 1) : 0f;
            float stride = banks > 1 ? Math.Max(0f, archers.Depth - ManMetres) / (banks - 1) : 0f;
            float rear = Math.Min(ManMetres, archers.Depth) / 2f;

            var able = 0;
            for (var row = 0; row < banks; row++)
            {
                // The last rank holds the remainder. Each rank is centred by starting at minus
                // half its span.
                int inThis = row < banks - 1 ? file : all - file * (banks - 1);
                float back = rear + row * stride;
                float toThis = -(inThis - 1) * step / 2f;

                for (var place = 0; place < inThis; place++)
                {
                    float aside = toThis + place * step;
                    var from = new Spot(archers.Front.X + across.X*aside - along.X*back,
                                        archers.Front.Y + across.Y*aside - along.Y*back);
                    if (CanHit(from, reach, speed, enemy, friends)) able++;
                }
            }

            return (float)able / all;
        }

        /// <summary>
        /// Aims at the enemy's nearest point and fails beyond reach or on a NaN distance. Friends
        /// crossed by the line, with 0.15 m padding, form a span in metres that Clears must accept.
        /// </summary>
        public static bool CanHit(Spot from, float reach, float speed,
                                  AdvanceBody enemy, IReadOnlyList<AdvanceBody> friends)
        {
            Spot its = NearestOf(enemy, from);
            float toHimX = its.X - from.X, toHimY = its.Y - from.Y;
            float overHim = (float)Math.Sqrt(toHimX * toHimX + toHimY * toHimY);
            if (!(overHim <= reach)) return false;

            float nearer = float.MaxValue, farther = 0f;
            foreach (AdvanceBody anyOf in friends)
            {
                if (anyOf.Men <= 0 || !Readable(anyOf)) continue;

                (float start, float end)? crossing = Through(from, its, anyOf, 0.15f);
                if (crossing is null) continue;
                nearer = Math.Min(nearer, crossing.Value.start * overHim);
                farther = Math.Max(farther, crossing.Value.end * overHim);
            }

            return nearer == float.MaxValue || Clears(overHim, nearer, farther, speed);
        }

        /// <summary>
        /// The rectangle runs from Front back by Depth and Width/2 to each side. Clamping the
        /// offset on each axis gives its closest point, so a point inside returns itself.
        /// </summary>
        private static Spot NearestOf(AdvanceBody body, Spot from)
        {
            Spot along = Unit(body.Facing);
            var across = new Spot(along.Y, -along.X);
            float dX = from.X - body.Front.X, dY = from.Y - body.Front.Y;

            float outward = Math.Max(-body.Width / 2f, Math.Min(body.Width / 2f,
                dX*across.X + dY*across.Y));
            float back = Math.Max(-body.Depth, Math.Min(0f, dX*along.X + dY*along.Y));

            return new Spot(body.Front.X + across.X*outward + along.X*back,
                            body.Front.Y + across.Y*outward + along.Y*back);
        }

        /// <summary>
        /// Clips the segment against the body's rectangle, grown by pad, as two slabs through its
        /// centre. Returns entry and exit fractions within 0..1, or null on a miss.
        /// </summary>
        private static (float start, float end)? Through(Spot from, Spot to, AdvanceBody body, float pad)
        {
            Spot along = Unit(body.Facing);
            var across = new Spot(along.Y, -along.X);
            Spot centre = Centre(body);

            float fromX = from.X - centre.X, fromY = from.Y - centre.Y;
            float changeAlong = (to.X - from.X) * across.X + (to.Y - from.Y) * across.Y;
            float changeBi = (to.X - from.X) * along.X + (to.Y - from.Y) * along.Y;

            float low = 0f, high = 1f;
            bool entered = Slab(fromX*across.X + fromY*across.Y,
                                changeAlong,
                                body.Width / 2f + pad, ref low, ref high)
                        && Slab(fromX*along.X + fromY*along.Y,
                                changeBi,
                                body.Depth / 2f + pad, ref low, ref high);

            return entered ? (low, high) : null;
        }

        /// <summary>
        /// Narrows [low, high] to where |start + t·change| ≤ half. A near-parallel line leaves the
        /// range as is and passes only if it starts inside. Example: start −5, change 10, half 1
        /// gives 0.4 to 0.6.
        /// </summary>
        private static bool Slab(float start, float change, float half, ref float low, ref float high)
        {
            if (Math.Abs(change) < 1e-6f) return Math.Abs(start) <= half;

            float at1 = (-half - start) / change, at2 = (half - start) / change;
            low = Math.Max(low, Math.Min(at1, at2));
            high = Math.Min(high, Math.Max(at1, at2));
            return low <= high;
        }

        /// <summary>
        /// Requires finite front, facing and sizes, non-negative width and depth, and a squared
        /// facing length of at least 1e-4.
        /// </summary>
        private static bool Readable(AdvanceBody body)
            => Finite(body.Front.X) && Finite(body.Front.Y) &&
               Finite(body.Facing.X) && Finite(body.Facing.Y) &&
               body.Facing.X * body.Facing.X + body.Facing.Y * body.Facing.Y >= 1e-4f &&
               Finite(body.Width) && Finite(body.Depth) &&
               body.Width >= 0f && body.Depth >= 0f;

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// A zero vector yields NaN components; Readable keeps such facings out for bodies that
        /// pass it.
        /// </summary>
        private static Spot Unit(Spot way)
        {
            float length = (float)Math.Sqrt(way.X * way.X + way.Y * way.Y);
            return new Spot(way.X / length, way.Y / length);
        }

        private static Spot Centre(AdvanceBody body)
        {
            Spot along = Unit(body.Facing);
            return new Spot(body.Front.X - along.X * body.Depth / 2f,
                            body.Front.Y - along.Y * body.Depth / 2f);
        }

        /// <summary>
        /// Half-extent projected on a unit line: |cos|·Depth/2 + |sin|·Width/2. Along the facing
        /// this gives Depth/2, across it Width/2.
        /// </summary>
        private static float HalfAlong(AdvanceBody body, Spot line)
        {
            Spot along = Unit(body.Facing);
            return Math.Abs(along.X*line.X + along.Y*line.Y) * body.Depth / 2f
                 + Math.Abs(along.Y*line.X - along.X*line.Y) * body.Width / 2f;
        }
    }
}
