/*
 * Plans a camera intro for a duel as timed keyframes and captions. Plan lays out four shots in
 * order: a low approach from behind you looking at them, an arc around you, an arc around them,
 * and a side dolly across the midpoint. Each shot's times start where the previous shot's latest
 * key ended, because NextShot copies shotEnd into shotStart. Every key is clamped inside the field
 * and raised above the ground to at least Clearance.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public sealed record IntroDuelField(
        IntroPoint You,
        IntroPoint Them,
        bool Arena,
        double MinX,
        double MinY,
        double MaxX,
        double MaxY)
    {
        public Func<double, double, bool> Inside { get; init; }
    }

    public static class DuelIntroShots
    {
        public const double Clearance = 1.4;
        public const double EyeHeight = 1.70;
        public const double EdgeMargin = 2.0;
        public const double ArcRadius = 3.4;
        public const double ArcDegrees = 55d;

        public const string Ground = "the ground";
        public const string You = "you";
        public const string Them = "them";
        public const string Two = "the two";

        public static IntroFlight Plan(IntroDuelField field, Func<double, double, double> ground)
        {
            if (field is null) throw new ArgumentNullException(nameof(field));
            if (ground is null) throw new ArgumentNullException(nameof(ground));

            IntroPoint you = field.You;
            IntroPoint them = field.Them;

            double gapX = them.X - you.X;
            double gapY = them.Y - you.Y;
            double gap = Math.Sqrt(gapX * gapX + gapY * gapY);
            // Under half a unit apart there is no usable duel direction, so no flight is planned.
            if (gap < 0.5) return null;

            (double X, double Y) toward = (gapX / gap, gapY / gap);
            (double X, double Y) right = (toward.Y, -toward.X);

            var keys = new List<IntroKey>();
            var captions = new List<IntroCaption>();

            double shotStart = 0;
            double shotEnd = 0;

            // Offsets a point ahead along the duel line and sideways along right, keeping its Z.
            IntroPoint Along(IntroPoint from, double ahead, double aside) => new(
                from.X + toward.X * ahead + right.X * aside,
                from.Y + toward.Y * ahead + right.Y * aside,
                from.Z);

            IntroPoint OnGround(IntroPoint at, double up) => at.At(ground(at.X, at.Y) + up);

            // Clamps the camera to the field bounds inset by EdgeMargin, or to the centre when the
            // field is narrower than two margins, then hands it to IntroShots.InsideTheField with
            // the target. Its height is the ground there plus up, but never less than Clearance.
            void Key(double at, IntroPoint position, double up, IntroPoint target, string shot)
            {
                double x = Clamp(position.X, field.MinX + EdgeMargin, field.MaxX - EdgeMargin);
                double y = Clamp(position.Y, field.MinY + EdgeMargin, field.MaxY - EdgeMargin);
                (x, y) = IntroShots.InsideTheField(x, y, target.X, target.Y, field.Inside, EdgeMargin);

                var route = new IntroPoint(x, y, ground(x, y) + Math.Max(up, Clearance));

                // The first key of every shot after the opening one is marked as a cut, so the
                // camera jumps instead of flying from the previous shot.
                bool cut = keys.Count > 0 && at == 0;
                keys.Add(new IntroKey(shotStart + at, route, target, shot, cut));
                // shotEnd tracks the latest absolute key time, which NextShot turns into the next
                // shot's start.
                shotEnd = Math.Max(shotEnd, shotStart + at);
            }

            void Caption(string kind, double @in, double full, double fade, double @out) =>
                captions.Add(new IntroCaption(kind, shotStart + @in, shotStart + full, shotStart + fade, shotStart + @out));

            void NextShot() => shotStart = shotEnd;

            void Arc(IntroPoint face, double faceX, double faceY, string shot)
            {
                // 55 degrees (ArcDegrees) in radians; the camera swings from +55 to -55 degrees
                // around the face direction.
                const double swing = 0.95993108859688137;
                (double Time, double Angle)[] frames =
                {
                    (0,    swing),
                    (4.5,  0),
                    (9.0,  -swing),
                };

                // Each frame turns the face direction by its angle, puts the camera ArcRadius away
                // at EyeHeight, and looks at a point 1.35 above the ground under face. For you
                // that direction points at them; for them it is reversed.
                foreach ((double time, double angle) in frames)
                {
                    double c = Math.Cos(angle), s = Math.Sin(angle);
                    double turnedX = faceX * c - faceY * s;
                    double turnedY = faceX * s + faceY * c;

                    var route = new IntroPoint(
                        face.X + turnedX * ArcRadius,
                        face.Y + turnedY * ArcRadius,
                        face.Z);

                    Key(time, route, EyeHeight, OnGround(face, 1.35), shot);
                }
            }

            // The opening shot moves in from 9 to 3.2 units behind you over 13 seconds, dropping
            // from 4.2 to 1.9 above the ground.
            Key(0,  Along(you, -9.0, 1.5), 4.2, OnGround(them, 1.3),  Ground);
            Key(13, Along(you, -3.2, 1.1), 1.9, OnGround(them, 1.3), Ground);

            Caption("title", 3.0, 4.5, 11.5, 13.0);
            Caption("date",  5.0, 6.5, 11.5, 13.0);

            // Timing trace: the opening ends at 13, so the arc on you runs 13 to 22, the arc on
            // them 22 to 31, and the side shot 31 to 41. Captions shift the same way, so "yours"
            // appears at 13.8.
            NextShot();
            Arc(you, toward.X, toward.Y, You);
            Caption("yours", 0.8, 2.0, 7.8, 8.6);

            NextShot();
            Arc(them, -toward.X, -toward.Y, Them);
            Caption("theirs", 0.8, 2.0, 7.8, 8.6);

            NextShot();
            var middle = new IntroPoint((you.X + them.X) / 2, (you.Y + them.Y) / 2, (you.Z + them.Z) / 2);
            // The side camera stands at least 7 units off the line; a 16-unit gap gives 12.
            double standBack = Math.Max(7, gap * 0.75);
            int sideFacingPlayer = SideThatFramesThePlayerOnTheRight(toward, right);

            Key(0,  Along(middle, -1.5, sideFacingPlayer * standBack), 2.0, OnGround(middle, 1.2), Two);
            Key(10, Along(middle,  1.5, sideFacingPlayer * standBack), 2.0, OnGround(middle, 1.2), Two);
            Caption("duel", 1.0, 2.4, 8.8, 9.6);

            return new IntroFlight(keys, captions) { Floor = Clearance };
        }

        /// <summary>
        /// Returns +1 or -1 as the sideways sign for the side shot. Example: toward (1,0), right
        /// (0,-1) gives camera (0,1), onTheRight (1,0) and meFrom (-1,0). The dot product is -1, so
        /// it returns -1.
        /// </summary>
        public static int SideThatFramesThePlayerOnTheRight((double X, double Y) toward, (double X, double Y) right)
        {
            (double X, double Y) camera = (-right.X, -right.Y);
            (double X, double Y) onTheRight = (camera.Y, -camera.X);
            (double X, double Y) meFrom = (-toward.X, -toward.Y);

            double facing = meFrom.X * onTheRight.X + meFrom.Y * onTheRight.Y;
            return facing > 0 ? +1 : -1;
        }

        /// <summary>
        /// When the inset bounds cross, it uses their midpoint instead of letting Math.Min and
        /// Math.Max give an edge value.
        /// </summary>
        private static double Clamp(double value, double min, double max) =>
            min > max ? (min + max) / 2 : Math.Max(min, Math.Min(max, value));
    }
}
