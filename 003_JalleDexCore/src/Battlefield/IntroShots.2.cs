using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Plans the camera flights that open a battle: the opening over our
    /// army, the field, each side, the fort and the muster.
    /// </summary>
    public static class IntroShots
    {
        /// <summary>How far above the ground the camera keeps on an open field, in metres.</summary>
        public const double Clearance = 2;

        /// <summary>How far above the ground the camera keeps on a siege field, in metres.</summary>
        public const double SiegeClearance = 15;

        /// <summary>How far the camera keeps from the edge of the map.</summary>
        public const double EdgeMargin = 5;

        /// <summary>How far the camera keeps inside the field's boundary.</summary>
        public const double BoundaryMargin = 10;

        /// <summary>The least distance the opening roll travels, in metres.</summary>
        public const double Cruise = 35;

        /// <summary>
        /// The vertical field of view of the camera, in degrees.
        /// </summary>
        public const double DefaultVerticalFov = 55;

        /// <summary>
        /// The most the camera is ever pitched down.
        /// </summary>
        public const double MostPitch = 15.0;

        /// <summary>
        /// The least the camera is pitched down while it is above its subject.
        /// </summary>
        public const double LeastPitch = 5;

        /// <summary>
        /// How far below the horizon the camera looks at the end of the opening roll.
        /// </summary>
        public const double OpeningPitch = 12;

        /// <summary>
        /// How far below the middle of the screen the subject is held, as a
        /// share of half the screen's height.
        /// </summary>
        public const double SubjectLow = 0.3;

        /// <summary>How far above the men the camera aims, in metres.</summary>
        public const double OverTheMen = 1;

        /// <summary>
        /// How far from the biggest group another group may stand and still
        /// count as part of the main body.
        /// </summary>
        public const double MainBodyReach = 120;

        /// <summary>
        /// The farthest the opening roll travels, in metres.
        /// </summary>
        public const double RollForward = 70;

        /// <summary>
        /// The opening that cranes up over the men instead of rolling forward.
        /// </summary>
        public const int CraneOpening = 2;

        /// <summary>
        /// The angle from the camera's horizon to the subject's feet, at which the
        /// subject is a <see cref="SubjectLow"/> of the way down the lower half of the screen.
        /// </summary>
        public static double SubjectBelow(double verticalFovDegrees) =>
            Math.Atan(SubjectLow * Math.Tan(verticalFovDegrees / 2 * Math.PI / 180)) * 180 / Math.PI;

        /// <summary>How steeply a camera was tilted down, degrees below horizontal.</summary>
        public static double PitchOf(IntroPoint camera, IntroPoint target) =>
            Math.Atan2(camera.Z - target.Z,
                       Math.Sqrt(Square(target.X - camera.X) + Square(target.Y - camera.Y))) * 180 / Math.PI;

        /// <summary>
        /// Which opening and which flank a variant number gives.
        /// </summary>
        /// <param name="variant">Any number; it is taken modulo four.</param>
        public static (int Opening, int Flank) VariantOf(int variant)
        {
            // Keeps negative variants in 0 to 3, so -1 gives 3. 0 and 1 roll forward, 2 and 3
            // crane, and even ones take the left flank.
            int month = (variant % 4 + 4) % 4;
            int opening = month == 2 || month == 3 ? 2 : 0;
            int flank = month == 0 || month == 2 ? -1 : 1;
            return (opening, flank);
        }

        public static string OpeningSaid(int opening) =>
            opening == CraneOpening
                ? "cranes up from over his men's heads"
                : "comes forward over his army from behind it";

        static double Square(double x) => x * x;

        static IntroPoint Toward(IntroPoint from, IntroPoint to, double fraction) =>
            new IntroPoint(from.X + (to.X - from.X) * fraction,
                           from.Y + (to.Y - from.Y) * fraction, from.Z);

        /// <summary>Lays a reel through their field.</summary>
        ///
        /// <param name="field">Where everyone is standing.</param>
        /// <param name="ground">The ground height at a point.</param>
        /// <param name="verticalFovDegrees"> Passed through to <see cref="Framed"/>. </param>
        /// <param name="variant">The branch; see <see cref="VariantOf"/>.</param>
        /// <param name="war">Whether to include the shot across the field.</param>
        /// <returns>
        /// <c>null</c> when <paramref name="field"/> puts nobody on our ground.
        /// </returns>
        public static IntroFlight Plan(IntroField field, Func<double, double, double> ground,
            double verticalFovDegrees = DefaultVerticalFov, int variant = 0, bool war = true)
        {
            var scene = SceneOf(field, ground, verticalFovDegrees);
            if (scene is null) return null;

            (int opening, int flank) = VariantOf(variant);

            var reel = new Reel(scene);
            Opening(reel, scene, opening);
            // Each shot is laid after the last key of the one before.
            reel.NextShot();

            if (war) { War(reel, scene, flank); reel.NextShot(); }

            Side(reel, scene, scene.Side, flank, "your side", "yours");
            reel.NextShot();
            var enemy = scene.Them;
            // The enemy shape faces our centre, so its right is our left. The flank is flipped to
            // film it from the same side as ours.
            if (enemy != null) { Side(reel, scene, enemy, -flank, "their side", "theirs"); reel.NextShot(); }
            Muster(reel, scene, flank);
            return reel.Flight();
        }

        /// <summary>
        /// Every shot the intro can use, one flight each, for a menu to choose from.
        /// </summary>
        /// <param name="field">Where everyone is standing.</param>
        /// <param name="ground">Passed through to <see cref="Plan"/>.</param>
        /// <param name="verticalFovDegrees">Passed through to <see cref="Plan"/>.</param>
        public static IReadOnlyList<Choice> Catalogue(IntroField field,
            Func<double, double, double> ground, double verticalFovDegrees = DefaultVerticalFov)
        {
            var choices = new List<Choice>();
            var scene = SceneOf(field, ground, verticalFovDegrees);
            if (scene is null) return choices;

            void nearby(string name, Action<Reel> shoot)
            {
                var reel = new Reel(scene);
                shoot(reel);
                choices.Add(new Choice(name, reel.Flight()));
            }
            // Each choice is its own reel from time 0, and only the openings carry the titles.
            nearby("Forward over your men", r => Opening(r, scene, 0));
            nearby("Crane up from over your men", r => Opening(r, scene, CraneOpening));
            string across = scene.Them == null ? "The field beyond your army" : "Both armies";
            nearby(across + ", from your left", r => War(r, scene, -1));
            nearby(across + ", from your right", r => War(r, scene, 1));
            nearby("Your side, from your left", r => Side(r, scene, scene.Side, -1, "your side", "yours"));
            nearby("Your side, from your right", r => Side(r, scene, scene.Side, 1, "your side", "yours"));
            var enemy = scene.Them;
            if (enemy != null)
            {
                // Flipped as in Plan, because the enemy shape faces the other way.
                nearby("Their side, from your left", r => Side(r, scene, enemy, 1, "their side", "theirs"));
                nearby("Their side, from your right", r => Side(r, scene, enemy, -1, "their side", "theirs"));
            }
            // Offered on the same conditions War uses for its fort shot.
            if (scene.Field.Siege && !scene.Field.EnemyShown && scene.EnemyAt != null)
                nearby("The fort", r => Fort(r, scene));
            nearby("The muster, from your left", r => Muster(r, scene, -1));
            nearby("The muster, from your right", r => Muster(r, scene, 1));

            return choices;
        }

        static Scene SceneOf(IntroField field, Func<double, double, double> ground, double fov)
        {
            if (field is null) throw new ArgumentNullException(nameof(field));
            if (ground is null) throw new ArgumentNullException(nameof(ground));

            var enemy = Centre(field.Enemy);
            var yours = Shape.Of(field.Yours, enemy);
            // With no men of ours, Plan returns null and Catalogue an empty list.
            if (yours is null) return null;
            // Side adds the allies and falls back to yours.
            var side = Shape.Of(field.Yours.Concat(field.Allies).ToList(), enemy) ?? yours;
            // The enemy shape exists only when the enemy is shown, and faces our centre.
            var them = field.EnemyShown
                ? Shape.Of(field.Enemy, towards: yours.Centre) : null;
            // On a siege the body faces the enemy centre, whatever its men face.
            var body = Shape.Of(MainBody(field.Yours), towards: enemy, faceTowards: field.Siege) ?? yours;

            return new Scene(field, ground, fov, yours, side, them, body, enemy);
        }

        /// <summary>
        /// An empty range, as on a field narrower than twice EdgeMargin, gives its midpoint:
        /// Clamp(x, 5, 3) is 4.
        /// </summary>
        static double Clamp(double value, double min, double max) =>
            min > max ? (min + max) / 2 : Math.Min(Math.Max(value, min), max);

        static IntroPoint OnGround(Scene scene, IntroPoint at, double up) =>
            at.At(scene.Ground(at.X, at.Y) + up);

        static void Opening(Reel reel, Scene scene, int opening)
        {
            foreach (var (at, position, target) in opening == CraneOpening ? Crane(scene) : OpeningRoll(scene))
                reel.Place(at, position, target, "the field");
            Titles(reel);
        }

        static void Titles(Reel reel)
        {
            // Caption times count from the shot's start: the title comes in at 3 s, is full at
            // 4.5, fades at 12 and is gone at 13.5.
            reel.Caption("title", 3, 4.5, 12, 13.5);
            reel.Caption("date", 5.5, 7, 12, 13.5);
        }

        static IEnumerable<(double, IntroPoint, IntroPoint)> Crane(Scene scene)
        {
            var body = scene.Body;
            double level = body.Centre.Z;
            var middle = body.Centre.At(level + OverTheMen);

            // Each crane key backs off from the rear and climbs. Framed may push it farther: 27 m
            // above the aim point needs about 61 m of ground distance.
            foreach (var (at, back, up) in new[] { (0.0, 10.0, 6.0), (7.0, 30.0, 16.0), (14.0, 55.0, 28.0) })
            {
                var spot = body.Point(body.Rear - back, 0);
                // Heights count from the body's centre height, not the ground. Framed still keeps
                // them floor above the ground.
                var (position, target) = Framed(spot.X, spot.Y, (_, _) => level + up, middle,
                    scene.Field, scene.Ground, scene.Floor, scene.Fov);
                yield return (at, position, target);
            }
        }

        static IEnumerable<(double, IntroPoint, IntroPoint)> OpeningRoll(Scene scene)
        {
            var body = scene.Body;
            double level = body.Centre.Z;
            // reach is metres forward per metre of drop at OpeningPitch plus SubjectBelow, about
            // 2.62 at 55°. A camera that drops (up - 1) to a subject that far ahead pitches 12°
            // and holds it SubjectLow down the screen.
            double reach = 1 / Math.Tan((OpeningPitch + SubjectBelow(scene.Fov)) * Math.PI / 180);
            // The last key is 17 m up and looks 16 * reach ahead, so end is set where that lands
            // on the body's front; at 55° that is about 42 m behind the front.
            double end = body.Front - 16 * reach;
            // The roll always covers between Cruise and RollForward metres. For example, Rear -30
            // and end -12 give start -75, a 63 m roll.
            double start = Math.Max(Math.Min(body.Rear - 45, end - Cruise), end - RollForward);

            foreach (var (at, ahead, up) in new[] { (0.0, start, 19.0), (7.0, (start + end) / 2, 18.0), (14.0, end, 17.0) })
            {
                var spot = body.Point(ahead, 0);
                var subject = body.Point(ahead + (up - 1) * reach, 0).At(level + OverTheMen);
                var (position, target) = Framed(spot.X, spot.Y, (_, _) => level + up, subject,
                    scene.Field, scene.Ground, scene.Floor, scene.Fov);
                yield return (at, position, target);
            }
        }

        static void War(Reel reel, Scene scene, int flank)
        {
            var fort = FortFront(scene, false);
            var first = fort ?? scene.Yours;
            double width = scene.Width;
            if (scene.Them is Shape them)
            {
                // Height grows with the gap between the armies, kept between 25 and 50: 100 m
                // apart gives 32 m.
                double reach = Clamp(Math.Sqrt(Square(them.Centre.X - first.Centre.X) +
                    Square(them.Centre.Y - first.Centre.Y)) * 0.12 + 20, 25, 50);
                var seen = fort != null ? first.Centre.At(first.Centre.Z + 1)
                    : OnGround(scene, first.Point(first.Front, 0), 1);
                // Passing the fort's centre height makes key heights count from it rather than
                // from the ground.
                reel.Key(0, first.Point(first.Rear - 60, flank * (0.25 * width + 20)),
                    reach, seen, "both sides", fort?.Centre.Z);
                reel.Key(10, first.Point(first.Rear - 45, flank * (0.25 * width + 30)),
                    reach, seen, "both sides", fort?.Centre.Z);
            }
            else if (scene.Field.Siege && !scene.Field.EnemyShown && scene.EnemyAt != null && flank > 0)
            {
                // Only with flank > 0. From the left, a siege without a shown enemy takes the
                // field-beyond shot.
                Fort(reel, scene);
            }
            else
            {
                var seen = OnGround(scene, first.Point(first.Front, 0), 1);
                reel.Key(0,
                    first.Point(first.Rear - 50, flank * SubjectLow * width), 26, seen, "the field beyond");
                reel.Key(10,
                    first.Point(first.Rear - 30, flank * 0.15 * width), 22, seen, "the field beyond");
            }
            reel.Caption("war", 1, 2.4, 8.8, 9.6);
        }

        static void Side(Reel reel, Scene scene, Shape army, int from, string shot, string caption)
        {
            // Only our own side takes the fort shape. It faces away from the enemy, so its rear is
            // the side towards the enemy.
            var fort = caption == "yours" ? FortFront(scene, true) : null;
            army = fort ?? army;
            double acrossField = army.Right - army.Left;
            double acrossLine = army.Front - army.Rear;
            // Height is a fifth of the larger extent plus 14 m, kept between 16 and 36: an army 80
            // m across gives 30 m.
            double reach = Clamp(Math.Max(acrossField, acrossLine) * 0.20 + 14, 16, 36);
            // An army 100 m across filmed from the right starts at Right + 55.
            double side = from > 0
                ? army.Right + SubjectLow * acrossField + 25
                : army.Left - SubjectLow * acrossField - 25;

            var seen = fort != null ? army.Centre.At(army.Centre.Z + 1) : OnGround(scene, army.Centre, 1);
            // With the fort shape the subject is taken on the rear, the side towards the enemy.
            var body = army.Point((fort != null ? army.Rear : army.Front) * SubjectLow, 0);
            var middle = fort != null ? body.At(army.Centre.Z + 1) : OnGround(scene, body, 1);

            reel.Key(0, army.Point(army.Rear - SubjectLow * acrossLine - BoundaryMargin, side), reach, seen, shot, fort?.Centre.Z);
            reel.Key(10, army.Point((fort != null ? army.Rear : army.Front) * 0.4,
                                    from > 0 ? army.Right + 0.20 * acrossField + 18
                                             : army.Left - 0.20 * acrossField - 18),
                     reach * 0.9, middle, shot, fort?.Centre.Z);
            reel.Caption(caption, 0.8, 2, 8.8, 9.6);
        }

        /// <summary>
        /// Our side as it stands behind the fort's wall, facing away from the
        /// enemy, when we defend that fort; otherwise <c>null</c>.
        /// </summary>
        static Shape FortFront(Scene scene, bool allies) =>
            scene.Field.Siege && scene.Field.Defending &&
                    scene.Field.SceneId == "sturgia_castle_003" && scene.Them is Shape them
                && (Square(them.Centre.X - (allies ? scene.Side.Centre : scene.Yours.Centre).X) +
                    Square(them.Centre.Y - (allies ? scene.Side.Centre : scene.Yours.Centre).Y)) >= 1e-12
                ? Shape.Of(allies ? scene.Field.Yours.Concat(scene.Field.Allies).ToList() : scene.Field.Yours,
                           towards: (allies ? scene.Side.Centre : scene.Yours.Centre) * 2 - them.Centre,
                           faceTowards: true)
                : null;

        static void Fort(Reel reel, Scene scene)
        {
            var yours = scene.Yours;
            var fort = scene.EnemyAt.Value;
            var seen = fort.At(fort.Z + 2);
            double width = scene.Width;

            reel.Key(0, yours.Point(yours.Front - 5, -0.2 * width), 8, seen, "the fort");
            reel.Key(10, yours.Point(yours.Front + 15, 0.1 * width), 6, seen, "the fort");
        }

        static void Muster(Reel reel, Scene scene, int flank)
        {
            var yours = scene.Yours;
            double edge = flank > 0 ? yours.Right : yours.Left;
            // Looks at the front, a tenth of the width over towards the other flank.
            var seen = OnGround(scene, yours.Point(yours.Front, -flank * 0.1 * scene.Width), 1);

            reel.Key(0, yours.Point(yours.Front * 0.5, edge + flank * 40), 20, seen, "the muster");
            reel.Key(14, yours.Point(yours.Front * 0.5 + OpeningPitch, edge + flank * 52), 22, seen, "the muster");
            reel.Caption("muster", 0.8, 2.2, 12.6, 13.6);
        }

        /// <summary>
        /// Where a flight's camera and its view are at a given time.
        /// </summary>
        /// <param name="flight">The reel to play.</param>
        /// <param name="time">Seconds from its start.</param>
        /// <param name="ground">
        /// The ground height at a point, for not putting the camera through a hill.
        /// </param>
        /// <remarks>
        /// The flights keep speed through each key rather than arriving at
        /// rest, which is what camera paths are; and through a cut they end
        /// and begin again, because that's what they are.
        /// </remarks>
        public static (IntroPoint Position, IntroPoint Target) At(
            IntroFlight flight, double time, Func<double, double, double> ground)
        {
            if (flight is null) throw new ArgumentNullException(nameof(flight));
            if (ground is null) throw new ArgumentNullException(nameof(ground));

            var keys = flight.Keys;
            int last = keys.Count - 1;
            if (time <= keys[0].Time) return (keys[0].Position, keys[0].Target);
            if (time >= keys[last].Time) return (keys[last].Position, keys[last].Target);

            int i = 0;
            while (i < last && keys[i + 1].Time <= time) i++;
            // Before a cut key the camera holds the ending shot's last key instead of easing into
            // the next shot.
            if (i == last || keys[i + 1].Cut) return (keys[i].Position, keys[i].Target);

            var position = Hermite(keys, i, time, k => k.Position);
            var target = Hermite(keys, i, time, k => k.Target);
            // The spline can dip between keys that were above the ground, so the floor is applied
            // again here. The target is not lifted.
            double floor = ground(position.X, position.Y) + flight.Floor;
            return (position.Z < floor ? position.At(floor) : position, target);
        }

        /// <summary>
        /// How dark the frame is at <paramref name="time"/>, as a 0-1 alpha over
        /// black.
        /// </summary>
        /// <param name="flight">The reel to play.</param>
        /// <param name="time">Seconds from its start.</param>
        /// <param name="firstLoop">
        /// Whether this is the first time around, which fades in from black
        /// more slowly than later loops.
        /// </param>
        public static double BlackAlpha(IntroFlight flight, double time, bool firstLoop)
        {
            if (flight is null) throw new ArgumentNullException(nameof(flight));

            // The first loop comes in from black over 3.5 s, later ones over 1.6 s.
            double black = firstLoop ? 3.5 : 1.6;
            double alpha = 1 - Smooth(time / black);
            // Fade out over the last 0.6 seconds.
            double from = flight.Duration - 0.6;
            // Taking the max rather than a sum keeps overlapping fades at most fully black.
            alpha = Math.Max(alpha, Smooth((time - from) / 0.6));

            // Around each cut the frame darkens from 0.46 s before to 0.06 s after, then clears
            // over 0.5 s. A cut at 10 s is black from 9.94 to 10.06 and clear by 10.56.
            foreach (var shot in flight.Cuts)
                alpha = Math.Max(alpha, time < shot
                    ? Smooth((time - (shot - 0.06 - 0.4)) / 0.4)
                    : 1 - Smooth((time - (shot + 0.06)) / 0.5));
            return alpha;
        }

        /// <summary>
        /// The most opaque any filed caption is at <paramref name="time"/>,
        /// whatever shot it was filed on.
        /// </summary>
        public static double CaptionAlpha(IntroFlight flight, string kind, double time)
        {
            if (flight is null) throw new ArgumentNullException(nameof(flight));

            double alpha = 0;
            foreach (var caption in flight.Captions)
                if (caption.Kind == kind) alpha = Math.Max(alpha, caption.Alpha(time));
            return alpha;
        }

        internal static double Smooth(double s)
        {
            double x = Clamp(s, 0, 1);
            // Smoothstep: 0 at 0 and 1 at 1, with zero slope at both ends. s outside 0 to 1 is
            // clamped.
            return x * x * (3 - 2 * x);
        }

        /// <summary>
        /// Where the camera stands and what it looks at for a spot near
        /// (<paramref name="x"/>, <paramref name="y"/>), kept inside the field,
        /// above the ground and pitched to hold <paramref name="subject"/> low
        /// on the screen.
        /// </summary>
        public static (IntroPoint, IntroPoint) Framed(double x, double y, Func<double, double, double> height,
            IntroPoint subject, IntroField field, Func<double, double, double> ground,
            double floor, double verticalFovDegrees = DefaultVerticalFov)
        {
            double below = SubjectBelow(verticalFovDegrees);
            // slope is the rise per metre of ground distance at which the subject sits at
            // MostPitch plus SubjectBelow. It is about 0.44 at 55°, so a camera 20 m above the
            // subject needs about 45 m of distance.
            double slope = Math.Tan((MostPitch + below) * Math.PI / 180);
            (x, y) = Inside(x, y);
            double z = Math.Max(height(x, y), ground(x, y) + floor);

            // Moving away changes the ground under the camera, and Inside can pull it back, so the
            // check repeats, at most four times.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                double distance = Distance(x, y);
                double rise = z - subject.Z;
                // Stop once the camera is level with or below the subject, or already shallow
                // enough.
                if (rise <= 0 || distance * slope >= rise - 1e-9) break;

                double awayX, awayY;
                if (distance > 1e-6)
                {
                    awayX = (x - subject.X) / distance;
                    awayY = (y - subject.Y) / distance;
                }
                else
                {
                    // Straight above the subject there is no direction away, so it backs off
                    // towards -Y.
                    awayX = 0;
                    awayY = -1;
                }
                (x, y) = Inside(subject.X + awayX * rise / slope, subject.Y + awayY * rise / slope);
                z = Math.Max(z, ground(x, y) + floor);
            }

            double away = Distance(x, y);
            // If the field would not let it move far enough, the camera is lowered onto the slope
            // instead, but never below ground plus floor.
            if (z - subject.Z > away * slope)
                z = Math.Max(subject.Z + away * slope, ground(x, y) + floor);

            double toSubject = Math.Atan2(z - subject.Z, away) * 180 / Math.PI;
            // Pitching toSubject - below puts the subject SubjectLow down the half screen, kept
            // between LeastPitch and MostPitch: 20° gives 11.1°, 10° gives 5°. Under LeastPitch it
            // looks straight at the subject, and up at it when below it.
            double pitch = Math.Min(MostPitch, Math.Max(toSubject - below, Math.Min(LeastPitch, toSubject)));

            double lookX, lookY;
            if (away > 1e-6)
            {
                lookX = (subject.X - x) / away;
                lookY = (subject.Y - y) / away;
            }
            else
            {
                lookX = 0;
                lookY = 1;
            }
            // The target is at least 1 m out, so the look direction stays defined with the camera
            // over the subject.
            double reach = Math.Max(away, 1);
            var target = new IntroPoint(x + lookX * reach, y + lookY * reach,
                                        z - reach * Math.Tan(pitch * Math.PI / 180));
            return (new IntroPoint(x, y, z), target);

            double Distance(double px, double py) =>
                Math.Sqrt(Square(subject.X - px) + Square(subject.Y - py));

            (double, double) Inside(double px, double py) =>
                InsideTheField(Clamp(px, field.MinX + EdgeMargin, field.MaxX - EdgeMargin),
                               Clamp(py, field.MinY + EdgeMargin, field.MaxY - EdgeMargin),
                               subject.X, subject.Y, field.Inside, BoundaryMargin);
        }

        /// <summary>
        /// Pulls (<paramref name="x"/>, <paramref name="y"/>) back towards the
        /// anchor until it stands inside the field with <paramref name="margin"/>
        /// to spare, or at least inside it where the anchor has no margin itself.
        /// </summary>
        public static (double, double) InsideTheField(double x, double y, double anchorX, double anchorY,
            Func<double, double, bool> inside, double margin)
        {
            bool Clear(double px, double py)
            {
                if (!inside(px, py)) return false;
                // Clear needs the point and eight points at margin around it, every 45°, all
                // inside.
                for (int i = 0; i < 8; i++)
                {
                    double angle = i * Math.PI / 4;
                    if (!inside(px + margin * Math.Cos(angle), py + margin * Math.Sin(angle))) return false;
                }
                return true;
            }

            // inside is tested for null first because Clear calls it. A point already clear, or an
            // anchor outside the field, comes back unmoved.
            if (inside == null || Clear(x, y) || !inside(anchorX, anchorY)) return (x, y);

            bool anchorClear = Clear(anchorX, anchorY);
            double good = 0, bad = 1;
            // Bisects the fraction from anchor to point. good always holds a passing fraction,
            // starting at the anchor, and 24 halvings leave 2^-24 of the span.
            for (int step = 0; step < 24; step++)
            {
                double middle = (good + bad) / 2;
                double px = anchorX + (x - anchorX) * middle;
                double py = anchorY + (y - anchorY) * middle;
                // An anchor without the margin only asks that the result be inside.
                if (anchorClear ? Clear(px, py) : inside(px, py)) good = middle;
                else bad = middle;
            }
            return (anchorX + (x - anchorX) * good, anchorY + (y - anchorY) * good);
        }

        static IntroPoint Hermite(IReadOnlyList<IntroKey> keys, int i, double time,
                                  Func<IntroKey, IntroPoint> of)
        {
            double t0 = keys[i].Time, span = keys[i + 1].Time - t0;
            double u = (time - t0) / span;

            var p0 = of(keys[i]);
            var p1 = of(keys[i + 1]);
            var m0 = Tangent(keys, i, of);
            var m1 = Tangent(keys, i + 1, of);

            double u2 = u * u, u3 = u2 * u;
            // Cubic Hermite. Tangents are per-second velocities, so they are scaled by the span
            // onto the unit interval.
            var h = p0 * (2 * u3 - 3 * u2 + 1)
                  + m0 * ((u3 - 2 * u2 + u) * span)
                  + p1 * (-2 * u3 + 3 * u2)
                  + m1 * ((u3 - u2) * span);
            return h;
        }

        static IntroPoint Tangent(IReadOnlyList<IntroKey> keys, int i,
                                  Func<IntroKey, IntroPoint> of)
        {
            bool atStart = i == 0 || keys[i].Cut;
            bool atEnd = i == keys.Count - 1 || keys[i + 1].Cut;
            // A key that both starts and ends its shot gets zero slope.
            if (atStart && atEnd) return new IntroPoint(0, 0, 0);

            // Take the slope across the neighbouring keys, one-sided at a cut or an end.
            int from = atStart ? i : i - 1;
            int to = atEnd ? i : i + 1;
            return (of(keys[to]) - of(keys[from])) * (1 / (keys[to].Time - keys[from].Time));
        }

        static IReadOnlyList<IntroGroup> MainBody(IReadOnlyList<IntroGroup> groups)
        {
            var counted = groups.Where(g => g != null && g.Men > 0).ToList();
            // An empty list makes Shape.Of return null, and the body falls back to yours.
            if (counted.Count == 0) return counted;

            var biggest = counted.OrderByDescending(g => g.Men).First();
            // Keeps the groups within MainBodyReach of the biggest, compared squared. A tie for
            // biggest takes the first listed.
            return counted.Where(g => Square(g.X - biggest.X) + Square(g.Y - biggest.Y) <= Square(MainBodyReach)).ToList();
        }

        static IntroPoint? Centre(IReadOnlyList<IntroGroup> groups)
        {
            var counted = groups?.Where(g => g != null && g.Men > 0).ToList();
            if (counted == null || counted.Count == 0) return null;

            // Man-weighted mean: 100 men at x 0 and 300 at x 40 centre at x 30.
            double men = counted.Sum(g => g.Men);
            return new IntroPoint(
                counted.Sum(g => g.X * g.Men) / men,
                counted.Sum(g => g.Y * g.Men) / men,
                counted.Sum(g => g.Z * g.Men) / men);
        }

        /// <summary>One shot the menu offers, by name.</summary>
        public sealed record Choice(string Name, IntroFlight Flight);

        sealed class Scene
        {
            public Scene(IntroField field, Func<double, double, double> ground, double fov,
                Shape yours, Shape side, Shape them, Shape body, IntroPoint? enemyAt)
            {
                Field = field;
                Ground = ground;
                Fov = fov;
                Yours = yours;
                Side = side;
                Them = them;
                Body = body;
                EnemyAt = enemyAt;
            }

            public IntroField Field { get; }
            public Func<double, double, double> Ground { get; }
            public double Fov { get; }
            /// <summary>
            /// A siege keeps the camera 15 m above the ground, an open field 2 m.
            /// </summary>
            public double Floor => Field.Siege ? SiegeClearance : Clearance;
            public Shape Yours { get; }
            public Shape Side { get; }
            public Shape Them { get; }
            public Shape Body { get; }
            public IntroPoint? EnemyAt { get; }
            public double Width => Yours.Right - Yours.Left;
        }

        sealed class Reel
        {
            readonly Scene _scene;
            double _start;
            double _end;
            readonly List<IntroKey> _keys = new List<IntroKey>();
            readonly List<IntroCaption> _captions = new List<IntroCaption>();

            public Reel(Scene scene)
            {
                _scene = scene;
            }

            public void Key(double at, IntroPoint spot, double up, IntroPoint subject, string shot, double? level = null)
            {
                var ground = _scene.Ground;
                var (position, target) = Framed(spot.X, spot.Y, (x, y) => (level ?? ground(x, y)) + up,
                    subject, _scene.Field, ground, _scene.Floor, _scene.Fov);
                Place(at, position, target, shot);
            }

            public void Place(double at, IntroPoint position, IntroPoint target, string shot)
            {
                // Every shot puts its first key at 0, so a 0 key after earlier keys marks a cut.
                // The first key of a reel never does.
                bool cut = _keys.Count > 0 && at == 0;
                _keys.Add(new IntroKey(_start + at, position, target, shot, cut));
                _end = Math.Max(_end, _start + at);
            }

            public void Caption(string kind, double @in, double full, double fade, double @out) =>
                _captions.Add(new IntroCaption(kind, _start + @in, _start + full, _start + fade, _start + @out));

            /// <summary>
            /// The next shot starts at the latest key time so far, so its cut key shares that time
            /// with the key before it.
            /// </summary>
            public void NextShot() => _start = _end;

            public IntroFlight Flight() => new IntroFlight(_keys, _captions) { Floor = _scene.Floor };
        }

        sealed class Shape
        {
            Shape(IntroPoint centre, double fx, double fy, double front, double rear, double left, double right)
            {
                Centre = centre;
                Fx = fx;
                Fy = fy;
                Front = front;
                Rear = rear;
                Left = left;
                Right = right;
            }

            public IntroPoint Centre { get; }
            public double Fx { get; }
            public double Fy { get; }
            public double Front { get; }
            public double Rear { get; }
            public double Left { get; }
            public double Right { get; }

            /// <summary>
            /// Right lies along the facing turned a quarter clockwise.
            /// </summary>
            public IntroPoint Point(double ahead, double right) =>
                new IntroPoint(Centre.X + Fx * ahead + Fy * right, Centre.Y + Fy * ahead - Fx * right, Centre.Z);

            public static Shape Of(IReadOnlyList<IntroGroup> groups, IntroPoint? towards, bool faceTowards = false)
            {
                if (!(IntroShots.Centre(groups) is IntroPoint centre)) return null;

                var counted = groups.Where(g => g != null && g.Men > 0).ToList();
                double fx = 0, fy = 0;
                foreach (var g in counted)
                {
                    double length = Math.Sqrt(g.FacingX * g.FacingX + g.FacingY * g.FacingY);
                    if (length > 1e-6)
                    {
                        fx += g.FacingX / length * g.Men;
                        fy += g.FacingY / length * g.Men;
                    }
                }
                double size = Math.Sqrt(fx * fx + fy * fy);
                // Facings are summed as unit vectors weighted by men. If they nearly cancel, or
                // faceTowards is set, the shape faces towards instead.
                if ((faceTowards || size < 1e-6 * counted.Sum(g => g.Men)) && towards is IntroPoint toward)
                {
                    fx = toward.X - centre.X;
                    fy = toward.Y - centre.Y;
                    size = Math.Sqrt(fx * fx + fy * fy);
                }
                // With nothing to face, it faces +Y.
                if (size < 1e-6)
                {
                    fx = 0;
                    fy = 1;
                    size = 1;
                }
                fx /= size;
                fy /= size;

                // Extents start at 0, so Front and Right are never negative and Rear and Left
                // never positive. Each group is padded by half its width and depth, at least 0.5
                // m.
                double front = 0, rear = 0, left = 0, right = 0;
                foreach (var g in counted)
                {
                    double dx = g.X - centre.X;
                    double dy = g.Y - centre.Y;
                    double ahead = dx * fx + dy * fy;
                    // across is positive to the right of the facing, matching Point.
                    double across = dx * fy - dy * fx;
                    double halfWidth = Math.Max(g.Width, 1) / 2;
                    double halfDepth = Math.Max(g.Depth, 1) / 2;
                    front = Math.Max(front, ahead + halfDepth);
                    rear = Math.Min(rear, ahead - halfDepth);
                    left = Math.Min(left, across - halfWidth);
                    right = Math.Max(right, across + halfWidth);
                }
                return new Shape(centre, fx, fy, front, rear, left, right);
            }
        }
    }
}
