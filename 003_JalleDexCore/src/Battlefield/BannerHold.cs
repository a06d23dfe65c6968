using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>Where a group with a banner holds: one line, behind its front troop, with its bannerman in the middle of it.</summary>
    public static class BannerHold
    {
        /// <summary>Metres a body has to have covered since the shape was last built before the shape is decided afresh.</summary>
        public const float MovedOff = 5.0f;

        /// <summary>Metres from the nearest enemy inside which a group stops holding its own line.</summary>
        public const float EnemyClose = 30.0f;

        /// <summary>Metres the line is held behind the rear rank of the men.</summary>
        public const float GapBehind = 3.0f;

        /// <summary>Metres between a troop and the next one down the line.</summary>
        public const float Spacing = 2.0f;

        /// <summary>How many men may be past the back of the line for it to still be taken to be a line.</summary>
        public const float StragglerShare = 0.10f;

        /// <summary>The cosine, between the group's facing and the way towards the enemy, below which a group that has not been turned yet turns about.</summary>
        public const float TurnRoundCosine = -0.5f;

        /// <summary>The same cosine once the group has been turned about, so that it does not swing back and forth.</summary>
        public const float TurnBackCosine = -0.2f;

        /// <summary>Metres a spot is kept back from the wall the ladders stand against.</summary>
        public const float FromTheWall = 28.0f;

        /// <summary>
        /// Which way a group holds: its own facing, turned about where the enemy lies behind it. A group with no
        /// facing holds towards the enemy outright, and one with neither holds nowhere.
        /// </summary>
        public static (Spot? Direction, bool Turned) Forward(Spot? facing, Spot? towardsEnemy, bool wasTurned)
        {
            // A facing of zero or non-finite length counts as no facing at all.
            bool hasFacing = facing.HasValue && Axes(facing.Value, out _, out _);
            bool hasEnemy = towardsEnemy.HasValue && Axes(towardsEnemy.Value, out _, out _);
            if (!hasFacing)
            {
                return (hasEnemy ? towardsEnemy : null, false);
            }
            var way = facing!.Value;
            if (!hasEnemy)
            {
                return (way, false);
            }
            Axes(way, out var f, out _);
            Axes(towardsEnemy!.Value, out var e, out _);
            double cosine = f.Item1 * e.Item1 + f.Item2 * e.Item2;
            // The two thresholds keep a group from flipping back and forth. At a cosine of -0.3, a
            // group that is not turned stays as it is, and a group that is already turned stays
            // turned.
            var turned = wasTurned ? cosine < TurnBackCosine : cosine < TurnRoundCosine;
            // Turning reverses the group's own facing. It does not swing the group onto the
            // bearing of the enemy.
            return (turned ? new Spot(-way.X, -way.Y) : way, turned);
        }

        /// <summary>
        /// Whether a group that holds for its own sake has stopped holding: it was told to move, its body has moved
        /// <see cref="MovedOff"/> metres or more, or the enemy is within <see cref="EnemyClose"/>.
        /// </summary>
        public static DropBackReason DropsBack(bool deploymentOver, GroupOrder order, float metresMoved, float? nearestEnemyMetres)
        {
            // Before deployment is over, or while retreating, nothing else is looked at. After
            // that an order to move forward outranks movement, and movement outranks the enemy's
            // distance.
            if (!deploymentOver || order == GroupOrder.Retreats)
            {
                return DropBackReason.NotYet;
            }
            if (order == GroupOrder.Front || order == GroupOrder.Attacks || order == GroupOrder.Defends || order == GroupOrder.ToPosition)
            {
                return DropBackReason.OrderedForward;
            }
            // Exactly 5 metres of movement already counts as having moved off.
            if (metresMoved >= MovedOff)
            {
                return DropBackReason.MovedOff;
            }
            // An enemy exactly 30 metres off counts as close. With no known enemy distance, the
            // group never drops back for this reason.
            return nearestEnemyMetres.HasValue && nearestEnemyMetres.Value <= EnemyClose
                ? DropBackReason.EnemyClose
                : DropBackReason.NotYet;
        }

        /// <summary>
        /// Whether a group holds the centre rather than the line — its bannerman in the middle of it, front rank
        /// facing the enemy, and the squads either side of it at its spacing.
        /// </summary>
        /// <remarks>
        /// Only a banner group does so, under the V3 AI, outside a siege, and when it is commanded by its army.
        /// </remarks>
        public static bool StaysInTheMiddle(BannerGroup group, bool aiV3, bool siege, bool commandedByItsArmy)
        {
            return aiV3 && !siege && commandedByItsArmy && group != BannerGroup.None;
        }

        /// <summary>
        /// Where bannerman <paramref name="index"/> stands beside the general: alternately to his right and his left,
        /// one spacing further out for every pair, shifted by <paramref name="across"/>.
        /// </summary>
        public static Spot BesideTheGeneral(Spot general, Spot forward, int index, float spacing, float across)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "a bannerman is 0 up");
            }
            // With no usable forward direction, the across axis falls back to +Y, so bannermen
            // still spread out instead of all standing on the general.
            if (!Axes(forward, out _, out var left))
            {
                left = (0, 1);
            }
            var step = index / 2 + 1;
            // Even indices go to the right (negative left axis) and odd ones to the left, one
            // spacing further out for each pair. With spacing 2 and across 0, indices 0 to 3 land
            // at -2, +2, -4 and +4.
            var aside = ((index % 2 == 0) ? -step : step) * spacing + across;
            return new Spot(
                (float)(general.X + left.Item1 * aside),
                (float)(general.Y + left.Item2 * aside));
        }

        /// <summary>
        /// Whether a group keeps its place. A group that has been ordered off to <see cref="GroupOrder.Retreats"/>
        /// or is running away does not.
        /// </summary>
        public static bool KeepsHolding(GroupOrder order, bool runningAway)
            => order != GroupOrder.Retreats && !runningAway;

        /// <summary>
        /// Where troop <paramref name="index"/> of a group's squads (<paramref name="count"/> of them) holds in its
        /// line, or nothing where there are no men or no direction towards the enemy.
        /// </summary>
        public static Spot? Place(IReadOnlyList<Spot> men, Spot towardsEnemy, int index, int count)
        {
            if (men is null)
            {
                throw new ArgumentNullException(nameof(men));
            }
            // The index is checked before measuring, so a bad index throws even when there are no
            // men and the result would otherwise be null.
            CheckIndex(index, count);
            var placement = Measure(men, towardsEnemy);
            return placement is null ? (Spot?)null : placement.Value.Place(index, count);
        }

        /// <summary>
        /// The ground a group's line holds, measured once over its men — the middle and the edges of the band they
        /// form across the enemy's bearing, and how far behind them the line is — so that
        /// <see cref="Placement.Place(int, int)"/> can put as many of its squads on it as it decides.
        /// </summary>
        public static Placement? Measure(IReadOnlyList<Spot> men, Spot towardsEnemy)
        {
            if (men is null)
            {
                throw new ArgumentNullException(nameof(men));
            }
            if (men.Count == 0 || !Axes(towardsEnemy, out var forward, out var left))
            {
                return null;
            }
            var origin = Centre(men);
            var lateral = new double[men.Count];
            var depth = new double[men.Count];
            for (var i = 0; i < men.Count; i++)
            {
                lateral[i] = Dot(men[i], origin, left);
                depth[i] = Dot(men[i], origin, forward);
            }
            // Each array is sorted on its own, so a man's lateral and depth values no longer share
            // an index. Only the percentiles and medians are read after this, so that does not
            // matter.
            Array.Sort(lateral);
            Array.Sort(depth);
            // Sorted ascending, the smallest depths are the men furthest from the enemy. Taking
            // the one at a tenth of the way in leaves out the rearmost stragglers: with 21 men the
            // index is 2, so the two rearmost are ignored, and with fewer than 11 men it is the
            // rearmost man himself.
            var back = depth[(int)Math.Floor(StragglerShare * (depth.Length - 1))];
            var middle = lateral.Length % 2 == 1 ? lateral[lateral.Length / 2]
                : (lateral[lateral.Length / 2 - 1] + lateral[lateral.Length / 2]) / 2;
            // The edges are the 5th and 95th percentiles of the men across the line, so one stray man does not widen it.
            var lowLim = lateral[(int)Math.Floor(0.05f * (lateral.Length - 1))];
            var highLim = lateral[(int)Math.Ceiling(0.95f * (lateral.Length - 1))];
            var midway = depth.Length % 2 == 1 ? depth[depth.Length / 2]
                : (depth[depth.Length / 2 - 1] + depth[depth.Length / 2]) / 2;
            // The 5th percentile goes in as the right edge and the 95th as the left, because the
            // left axis is positive towards the left end. Spread relies on this so that its width
            // comes out at zero or more.
            return new Placement(origin, forward, left, back - GapBehind, middle, lowLim, highLim, midway);
        }

        /// <summary>
        /// Moves <paramref name="spot"/> back from the wall the <paramref name="ladders"/> stand against until it is
        /// at least <see cref="FromTheWall"/> metres clear of it.
        /// </summary>
        public static Spot BackFromTheWall(Spot spot, IReadOnlyList<FeedLadder> ladders)
        {
            if (ladders is null)
            {
                throw new ArgumentNullException(nameof(ladders));
            }
            // With no ladders the spot is returned unchanged before LadderFeed.Back is ever
            // called.
            if (ladders.Count == 0)
            {
                return spot;
            }
            var (wallX, wallY) = LadderFeed.Back(ladders);
            var wallHangs = ladders.Average(l => l.X);
            var wallUp = ladders.Average(l => l.Y);
            // This is the spot's offset from the mean ladder position along the direction
            // LadderFeed.Back returns. A spot on the far side gives a negative offset and is moved
            // further.
            var off = (spot.X - wallHangs) * wallX + (spot.Y - wallUp) * wallY;
            if (off >= FromTheWall)
            {
                return spot;
            }
            // This is only what is missing from FromTheWall. At an offset of 10, the spot is moved
            // by 18 times the returned direction.
            var drop = FromTheWall - off;
            return new Spot(spot.X + wallX * drop, spot.Y + wallY * drop);
        }

        /// <summary>
        /// The ground a group's line holds — measured once for a group (<see cref="Measure"/>) and then the spot of
        /// each squad (<see cref="Place(int, int)"/>, <see cref="InTheMiddle"/>, <see cref="Spread"/>) read off it.
        /// </summary>
        public readonly struct Placement
        {
            private readonly (double, double) _origin, _forward, _left;
            private readonly double _back, _middle, _rightEdge, _leftEdge, _midway;

            internal Placement((double, double) origin, (double, double) forward, (double, double) left,
                double back, double middle, double rightEdge, double leftEdge, double midway)
            {
                _origin = origin; _forward = forward; _left = left;
                _back = back; _middle = middle; _rightEdge = rightEdge; _leftEdge = leftEdge; _midway = midway;
            }

            /// <summary>Where squad <paramref name="index"/> of <paramref name="count"/> holds in the <i>middle</i> of the men — at their middle depth rather than behind them.</summary>
            public Spot InTheMiddle(int index, int count, float spacing, float across)
            {
                CheckIndex(index, count);
                // This uses the same offsets across the line as Place, but at the men's median
                // depth instead of behind them.
                var depth = _middle + (index - (count - 1) / 2.0) * spacing + across;
                return new Spot(
                    (float)(_origin.Item1 + _forward.Item1 * _midway + _left.Item1 * depth),
                    (float)(_origin.Item2 + _forward.Item2 * _midway + _left.Item2 * depth));
            }

            /// <summary>The metres a man is off the centre of the men along the axis across the line (positive towards its left end).</summary>
            public float Across(Spot man) => (float)Dot(man, _origin, _left);

            /// <summary>
            /// Where squad <paramref name="index"/> of <paramref name="count"/> holds when the squads are spread evenly
            /// over the width between the line's edges; where that width is too narrow for them at
            /// <paramref name="spacing"/>, or there is one squad, it is <see cref="Place(int, int, float, float)"/>.
            /// </summary>
            public Spot Spread(int index, int count, float spacing, float across)
            {
                CheckIndex(index, count);
                var strip = _leftEdge - _rightEdge;
                // When the band is narrower than spacing times count, this falls back to the
                // centred line. For example, with 4 squads at spacing 2, the band must be at least
                // 8 metres wide.
                if (count == 1 || strip < spacing * count)
                {
                    return Place(index, count, spacing, across);
                }
                // Each squad takes the middle of its own equal share of the band. For a 10 metre
                // band and 4 squads, they sit 1.25, 3.75, 6.25 and 8.75 metres from the right
                // edge.
                var aside = _rightEdge + (index + 0.5) * strip / count + across;
                return new Spot(
                    (float)(_origin.Item1 + _forward.Item1 * _back + _left.Item1 * aside),
                    (float)(_origin.Item2 + _forward.Item2 * _back + _left.Item2 * aside));
            }

            /// <param name="index">The squad's place on the line, from 0.</param>
            /// <param name="count">Squads to hold the line, at least 1.</param>
            public Spot Place(int index, int count) => Place(index, count, Spacing, 0);

            /// <param name="index">The squad's place on the line, from 0.</param>
            /// <param name="count">Squads to hold the line, at least 1.</param>
            /// <param name="spacing">Metres between a squad and the next one down the line.</param>
            /// <param name="across">Metres the squads are shifted along the axis across the line (positive towards its left end).</param>
            /// <remarks>
            /// The squads stand centred on the middle of the men across the line, at the line's back.
            /// </remarks>
            public Spot Place(int index, int count, float spacing, float across)
            {
                CheckIndex(index, count);
                // This is the offset across the line, not depth. With 3 squads the multipliers are
                // -1, 0 and 1; with 4 they are -1.5, -0.5, 0.5 and 1.5, so the squads stay centred
                // on the median.
                var depth = _middle + (index - (count - 1) / 2.0) * spacing + across;
                return new Spot(
                    (float)(_origin.Item1 + _forward.Item1 * _back + _left.Item1 * depth),
                    (float)(_origin.Item2 + _forward.Item2 * _back + _left.Item2 * depth));
            }
        }

        /// <summary>The back of a group's men along the axis towards the enemy.</summary>
        public readonly struct RearLine
        {
            private readonly (double, double) _origin, _forward;
            private readonly double _rear;

            internal RearLine((double, double) origin, (double, double) forward, double rear)
            {
                _origin = origin; _forward = forward; _rear = rear;
            }

            public float Behind(Spot bannerman) => (float)(_rear - Dot(bannerman, _origin, _forward));
        }

        private static void CheckIndex(int index, int count)
        {
            // A count below 1 is rejected whatever the index is.
            if (count < 1 || index < 0 || index >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, $"a bannerman is 0 to count - 1, and count ({count}) is at least 1");
            }
        }

        /// <summary>
        /// How far the bannerman stands behind the back of the men (positive when behind it), or nothing where there
        /// are no men or no direction towards the enemy.
        /// </summary>
        public static float? Behind(IReadOnlyList<Spot> men, Spot towardsEnemy, Spot bannerman)
        {
            var line = MeasureRear(men, towardsEnemy);
            return line is null ? (float?)null : line.Value.Behind(bannerman);
        }

        /// <summary>
        /// The back of a group's men along the axis towards the enemy, leaving out the stragglers
        /// (<see cref="StragglerShare"/>), or nothing where there are no men or no direction towards the enemy.
        /// </summary>
        public static RearLine? MeasureRear(IReadOnlyList<Spot> men, Spot towardsEnemy)
        {
            if (men is null)
            {
                throw new ArgumentNullException(nameof(men));
            }
            if (men.Count == 0 || !Axes(towardsEnemy, out var forward, out _))
            {
                return null;
            }
            var origin = Centre(men);
            var depth = men.Select(m => Dot(m, origin, forward)).OrderBy(a => a).ToList();
            // This must pick the same percentile as Measure. A bannerman placed by Place(index,
            // count) then reads 3 here, which is GapBehind, because this back has no gap taken off
            // it.
            var back = depth[(int)Math.Floor(StragglerShare * (depth.Count - 1))];
            return new RearLine(origin, forward, back);
        }

        /// <summary>
        /// A unit axis towards the enemy and the one across his line (the one to his left), or nothing if the
        /// direction has no length.
        /// </summary>
        private static bool Axes(Spot towardsEnemy, out (double, double) forward, out (double, double) left)
        {
            // The squares are taken in double so that large coordinates cannot overflow float. A
            // direction that is NaN, infinite or under 1e-6 long counts as having no direction.
            var length = Math.Sqrt(towardsEnemy.X * (double)towardsEnemy.X + towardsEnemy.Y * (double)towardsEnemy.Y);
            if (double.IsNaN(length) || double.IsInfinity(length) || length < 1e-6)
            {
                (forward, left) = ((0, 0), (0, 0));
                return false;
            }
            forward = (towardsEnemy.X / length, towardsEnemy.Y / length);
            // This rotates forward a quarter turn anticlockwise, so a forward of (1, 0) gives a
            // left of (0, 1).
            left = (-forward.Item2, forward.Item1);
            return true;
        }

        /// <summary>
        /// Callers must have at least one man, otherwise this divides by zero. Measure and
        /// MeasureRear both return null on an empty list before calling this.
        /// </summary>
        private static (double, double) Centre(IReadOnlyList<Spot> men)
        {
            double x = 0, y = 0;
            foreach (var man in men)
            {
                x += man.X;
                y += man.Y;
            }
            return (x / men.Count, y / men.Count);
        }

        private static double Dot(Spot point, (double, double) origin, (double, double) axis)
            => (point.X - origin.Item1) * axis.Item1 + (point.Y - origin.Item2) * axis.Item2;
    }
}
