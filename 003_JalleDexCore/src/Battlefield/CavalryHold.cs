using System;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Where a wall of the player's foot is held against horsemen, as pure functions the
    /// tests can drive.
    /// </summary>
    public static class CavalryHold
    {
        /// <summary>
        /// The gap inside which a rider can count as charging, in metres.
        /// </summary>
        public const float WatchMetres = 150f;

        /// <summary>
        /// The speed under which a rider is no longer charging, in metres a second.
        /// </summary>
        public const float ClosingFloor = 2f;

        /// <summary>
        /// The speed over which a rider no longer counts as charging, in metres a second.
        /// </summary>
        public const float ClosingCeiling = 20f;

        /// <summary>
        /// The longest a rider may be from reaching the line and still count as charging,
        /// in seconds.
        /// </summary>
        public const float WarningSeconds = 8f;

        /// <summary>
        /// The smallest a block of foot may be and still be asked to receive.
        /// </summary>
        public const int SmallestBlock = 10;

        /// <summary>
        /// The fewest riders counted against a block that is already holding.
        /// </summary>
        public const int SmallestHorse = 5;

        /// <summary>
        /// The fewest riders counted against a block that is not yet holding.
        /// </summary>
        public const int SmallestCharge = 15;

        /// <summary>
        /// How long the horsemen must have been quiet before a held block is let go.
        /// </summary>
        public const float ClearSeconds = 3f;

        /// <summary>
        /// The longest a block is held.
        /// </summary>
        public const float MostSeconds = 10f;

        public const float RestSeconds = 20f;

        /// <summary>
        /// How close a body may be to the line and still count as contact rather than as
        /// something approaching it, in metres.
        /// </summary>
        public const float ContactMetres = 5f;

        /// <summary>
        /// The smallest change of facing that is seen as a new order for the player's
        /// block rather than as slip.
        /// </summary>
        public const float TurnDegrees = 30f;

        /// <summary>
        /// Whether a body of riders is big enough to be counted, against a block that is
        /// holding or one that is not.
        /// </summary>
        public static bool Counts(int riders, bool holding)
        {
            // Holding lowers the bar from 15 riders to 5, so a charge that thins out does not let
            // go of a block already holding.
            return riders >= (holding ? SmallestHorse : SmallestCharge);
        }

        /// <summary>
        /// How far apart the nearer sides of two bodies are, in metres, along the line
        /// between their middles. Each body reaches along that line by its width and depth
        /// as it faces. The gap is never below nothing.
        /// </summary>
        public static float Gap(HoldBody a, HoldBody b)
        {
            // Worked in double so the differences and squares of large coordinates keep their
            // precision.
            double dx = (double)b.Middle.X - a.Middle.X;
            double dy = (double)b.Middle.Y - a.Middle.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Written negated so a NaN length also gives a zero gap. Middles in the same spot
            // count as touching.
            if (!(length > 1e-4) || double.IsInfinity(length))
            {
                return 0f;
            }

            var ux = dx / length;
            var uy = dy / length;
            // With middles 30 apart along X, a facing along X with depth 10 reaches 5. A facing
            // along Y with width 20 reaches 10. That leaves a gap of 15.
            var gap = length - Reach(a, ux, uy) - Reach(b, ux, uy);
            // Overlapping bodies and a NaN gap both give zero.
            return gap > 0d ? (float)gap : 0f;
        }

        /// <summary>
        /// How a rider closes on a block of foot. This is the gap, his speed along the line
        /// toward the block, and the seconds until he reaches it.
        /// </summary>
        public static RiderApproach Approach(HoldBody foot, HoldBody horse)
        {
            double dx = (double)foot.Middle.X - horse.Middle.X;
            double dy = (double)foot.Middle.Y - horse.Middle.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (!(length > 1e-4) || double.IsInfinity(length))
            {
                return new RiderApproach(0f, 0f, float.PositiveInfinity);
            }

            // The horse's velocity taken along the line from horse to foot. Positive means
            // closing.
            var closing = (horse.Velocity.X * dx + horse.Velocity.Y * dy) / length;
            if (double.IsNaN(closing) || double.IsInfinity(closing))
            {
                // A velocity that is not a finite number counts as not closing.
                return new RiderApproach(Gap(foot, horse), 0f, float.PositiveInfinity);
            }

            var gap = Gap(foot, horse);
            // A rider standing still or moving away never arrives, so the seconds are infinite and
            // Charging fails.
            return new RiderApproach(gap, (float)closing,
                (float)(closing > 0d ? gap / closing : double.PositiveInfinity));
        }

        /// <summary>
        /// Whether the rider closes within the speed window, inside the watched gap, and
        /// soon enough to be warned of.
        /// </summary>
        public static bool Charging(RiderApproach approach)
            => ClosingFloor <= approach.Closing && approach.Closing <= ClosingCeiling
                && approach.Gap <= WatchMetres && approach.Seconds <= WarningSeconds;

        /// <summary>
        /// Whether the rider is charging or already in contact.
        /// </summary>
        public static bool Threatens(RiderApproach approach) => Charging(approach) || approach.Gap <= ContactMetres;

        /// <summary>
        /// Whether one rider reaches before the other. A tie is broken by the smaller gap.
        /// </summary>
        public static bool Sooner(RiderApproach one, RiderApproach other)
            => one.Seconds < other.Seconds || (!(one.Seconds > other.Seconds) && one.Gap < other.Gap);

        /// <summary>
        /// Whether a block of foot can be given these horsemen to receive.
        /// </summary>
        /// <remarks>
        /// The block must be at least <see cref="SmallestBlock"/> men strong and have
        /// files. It must also have a spear for every file.
        /// </remarks>
        public static bool CanReceive(int men, int spears, int files)
            => men >= SmallestBlock && files > 0 && spears >= files;

        /// <summary>
        /// The number of soldiers abreast when <paramref name="men"/> are drawn
        /// <paramref name="ranks"/> deep.
        /// </summary>
        public static int Files(int men, int ranks)
            => men <= 0 ? 0 : ranks <= 1 ? men : (men + ranks - 1) / ranks;

        /// <summary>
        /// The whole of the eligibility decision at once.
        /// </summary>
        public static bool Holds(bool eligible, bool resting, bool footContact, bool canReceive, bool charging)
            => eligible && !resting && !footContact && canReceive && charging;

        /// <summary>
        /// Why a block that was held is let go this time round.
        /// </summary>
        public static CavalryHoldEnd End(bool stillOurs, bool orderedElsewhere, bool footContact,
            float heldSeconds, float quietSeconds)
        {
            // The checks run in this order, so losing the block outranks a new order, and a new
            // order outranks contact.
            if (!stillOurs)
            {
                return CavalryHoldEnd.NotOurs;
            }

            if (orderedElsewhere)
            {
                return CavalryHoldEnd.Ordered;
            }

            if (footContact)
            {
                return CavalryHoldEnd.FootContact;
            }

            // Written negated so a NaN hold time ends the hold. The time limit is tested before
            // quiet, so a block held ten seconds reads TooLong even when the riders have gone.
            return !(heldSeconds < MostSeconds)
                ? CavalryHoldEnd.TooLong
                : quietSeconds >= ClearSeconds ? CavalryHoldEnd.RidersGone : CavalryHoldEnd.Holding;
        }

        /// <summary>
        /// The spot half the block's depth out from its middle, along the way it faces.
        /// </summary>
        /// <remarks>
        /// The middle is returned unchanged where there is no facing to offset along or no
        /// depth to offset by, so the caller can test whether it moved at all.
        /// </remarks>
        public static Spot StandPoint(Spot middle, Spot facing, float depth)
        {
            var size = Math.Sqrt((double)facing.X * facing.X + (double)facing.Y * facing.Y);
            // Written negated so a NaN size is caught. A NaN depth is caught by its own test.
            if (!(size > 1e-4) || double.IsInfinity(size) || float.IsNaN(depth) || depth <= 0f)
            {
                return middle;
            }

            var half = depth / 2d;
            // Middle (0,0), facing (3,4) and depth 10 give (3,4).
            return new Spot((float)(middle.X + facing.X / size * half), (float)(middle.Y + facing.Y / size * half));
        }

        /// <summary>
        /// The unit direction from one spot to another. Gives nothing when the two are the
        /// same spot.
        /// </summary>
        public static Spot? Toward(Spot from, Spot to)
        {
            double dx = (double)to.X - from.X;
            double dy = (double)to.Y - from.Y;
            var size = Math.Sqrt(dx * dx + dy * dy);
            // The 1e-4 floor treats spots that nearly coincide as the same one.
            if (!(size > 1e-4) || double.IsInfinity(size))
            {
                return null;
            }

            return new Spot((float)(dx / size), (float)(dy / size));
        }

        /// <summary>
        /// Whether the block's men are being turned another way than the player's order
        /// holds them. That is a new order asking again.
        /// </summary>
        /// <remarks>
        /// A wanted facing counts as a turn when it is more than <see cref="TurnDegrees"/>
        /// away from the ordered one. It also counts when there was no ordered facing and
        /// there is now a wanted one.
        /// </remarks>
        public static bool TurnsAgain(Spot ordered, Spot wanted)
        {
            var orderedSize = Math.Sqrt((double)ordered.X * ordered.X + (double)ordered.Y * ordered.Y);
            var wantedSize = Math.Sqrt((double)wanted.X * wanted.X + (double)wanted.Y * wanted.Y);
            if (!(orderedSize > 1e-4) || !(wantedSize > 1e-4))
            {
                // No ordered facing with a wanted one is a turn. No wanted facing is never a turn.
                return !(orderedSize > 1e-4) && wantedSize > 1e-4;
            }

            var toward = ((double)ordered.X * wanted.X + (double)ordered.Y * wanted.Y) / (orderedSize * wantedSize);
            // The cosine of 30 degrees is about 0.866, so a turn of exactly 30 degrees does not
            // count.
            return toward < Math.Cos(TurnDegrees * Math.PI / 180d);
        }

        /// <summary>
        /// How far a body reaches from its middle along a direction, by its width and depth
        /// as it faces.
        /// </summary>
        static double Reach(HoldBody body, double ux, double uy)
        {
            var size = Math.Sqrt((double)body.Facing.X * body.Facing.X + (double)body.Facing.Y * body.Facing.Y);
            var width = Math.Max(0d, Sane(body.Width));
            // A width or depth that is not finite, or is negative, counts as zero.
            var depth = Math.Max(0d, Sane(body.Depth));
            if (!(size > 1e-4) || double.IsInfinity(size))
            {
                // With no facing, the larger half-extent is used, which covers either way the body
                // might face.
                return Math.Max(width, depth) / 2d;
            }

            var fx = body.Facing.X / size;
            var fy = body.Facing.Y / size;
            // Along and across are the cosine and sine of the angle to the facing. Facing straight
            // along the direction reaches depth/2, side on it reaches width/2, and at 45 degrees
            // about 0.707 of their sum.
            var along = Math.Abs(ux * fx + uy * fy);
            var across = Math.Abs(ux * fy - uy * fx);
            return along * depth / 2d + across * width / 2d;
        }

        /// <summary>
        /// The value, or nothing where it is not a finite number.
        /// </summary>
        static double Sane(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0d : value;
    }
}
