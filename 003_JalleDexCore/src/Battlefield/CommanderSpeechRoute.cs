using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

// Where the commander stands while he speaks, and how far he legitimately rides to keep
// his own men in earshot.
//
// This class does not trigger or animate; it chooses a path and how fast to ride it.
public static class CommanderSpeechRoute
{
    // A close standing nearer than this is no move at all.
    public const float ShortestRide = 5f;

    // How far past the outermost foot the ride starts when no horse holds that flank.
    public const float PastTheLastMan = 3f;

    // Below this forward speed a horse needs no braking.
    public const float HorseHaltsItselfBelow = 0.5f;

    public const float TopOfSomethingAbove = 1.5f;

    public const float LineSpreadsAlongItAtLeast = 2f;

    public const float LineTurnsFromItsFacingAtMost = 45f;

    // The near end of each stretch: past it the next is what he is heading for.
    private const float ReachesAMarkWithin = 0.75f;

    // A ride that does not shorten its way by this is standing in their way, not moving
    // toward them.
    private const float MakesProgressBy = 0.5f;

    private const float FastestHorse = 6f;
    private const float FastestOnFoot = 1.75f;

    private const float GettingUpToSpeed = 1f;

    private const float RallyRideShare = 0.75f;
    private const float HorseLimitFloor = 1f;
    private const float HorseBrakesOverItsLimit = 9f;
    private const float HorseBrakes = 3.5f;
    private const float HorseSettles = 1.5f;
    private const float CloseEnough = 0.5f;

    // Where the army stands, from the forming points it was drawn at.
    public static ArmyLine? LineOfTheArmy(IReadOnlyList<Spot> men, Spot facing)
    {
        if (men is null) throw new ArgumentNullException(nameof(men));
        double facingLength = Math.Sqrt(facing.X * facing.X + facing.Y * facing.Y);
        // The negated test also rejects a NaN facing.
        if (!(facingLength > 0.001) || double.IsInfinity(facingLength)) return null;
        double fx = facing.X / facingLength;
        double fy = facing.Y / facingLength;
        var leftward = new Spot((float)-fy, (float)fx);
        var forward = new Spot((float)fx, (float)fy);
        // With fewer than two men, or all men on one spot, the axes come from the facing alone.
        if (men.Count < 2) return new ArmyLine(leftward, forward, false, 0f, 0f);

        double cx = 0, cy = 0;
        foreach (var m in men) { cx += m.X; cy += m.Y; }
        cx /= men.Count;
        cy /= men.Count;
        double sxx = 0, syy = 0, sxy = 0;
        foreach (var m in men)
        {
            double dx = m.X - cx, dy = m.Y - cy;
            sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
        }
        // The principal axis of the spread: the angle and the eigenvalues of the covariance of the
        // men's positions.
        double angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        double trace = (sxx + syy) / 2, disc = Math.Sqrt((sxx - syy) * (sxx - syy) / 4 + sxy * sxy);
        double along = trace + disc, across = Math.Max(0, trace - disc);
        if (along <= 0) return new ArmyLine(leftward, forward, false, 0f, 0f);
        // The axis is flipped to the same side as leftward, so turn stays within ±90°.
        double direction = Math.Cos(angle) * leftward.X + Math.Sin(angle) * leftward.Y >= 0 ? 1 : -1;
        double ux = Math.Cos(angle) * direction, uy = Math.Sin(angle) * direction;
        float turn = (float)(Math.Atan2(leftward.X * uy - leftward.Y * ux, leftward.X * ux + leftward.Y * uy) * 180 / Math.PI);
        // Square root of the spread ratio. Variances 400 along and 100 across give 2.
        float aspect = across > 0 ? (float)Math.Sqrt(along / across) : float.PositiveInfinity;
        // The line is accepted when the variance along is at least twice the variance across and
        // it turns no more than 45°. Forward is Along turned clockwise, the same rule that relates
        // leftward to forward.
        return along >= 2 * across && Math.Abs(turn) <= LineTurnsFromItsFacingAtMost
            ? new ArmyLine(new Spot((float)ux, (float)uy), new Spot((float)uy, (float)-ux), true,
                turn, aspect)
            : new ArmyLine(leftward, forward, false, turn, aspect);
    }

    /// <summary>
    /// All mounted tries come before any on foot, short reaches before long ones, and the first
    /// non-null route wins. Returns null when nothing is reachable.
    /// </summary>
    public static T? FirstReachableStop<T>(Func<float, float, bool, T?> routeTo) where T : class
    {
        foreach (var mounted in new[] { true, false })
        {
            foreach (var reach in new[] { 5f, 8f, 12f, 16f, 24f })
            {
            foreach (var nudge in Nudges)
            {
                var route = routeTo(reach, nudge, mounted);
                if (route is not null) return route;
            }
        }
        }
        return default;
    }

    // Lateral offsets tried at each reach, so that a blocked first start does not fail the
    // whole ride. Mounted routes are tried first, then the same search on foot.
    public static readonly float[] Nudges = { 0, 5, -5, 10, -10, 15, -15, 20, -20 };

    // Where the ride starts at either end of the line: past the outermost foot, or at the
    // near edge of any horse standing out beyond it.
    public static (float, float) EdgesToStartFrom(IReadOnlyList<RegimentOnTheLine> regiments)
    {
        // With nothing placed, both edges are 0. With only horse, the edges are the outermost men
        // ± 3.
        var placed = regiments.Where(r => r.Along.Count > 0).ToList();
        if (placed.Count == 0) return (0f, 0f);
        var foot = placed.Where(r => !r.IsCavalry).ToList();
        if (foot.Count == 0)
        {
            return (placed.Min(r => r.Along.Min()) - PastTheLastMan,
                placed.Max(r => r.Along.Max()) + PastTheLastMan);
        }
        float footLeft = foot.Min(r => r.Along.Min());
        float footRight = foot.Max(r => r.Along.Max());
        // Horse counts as a flank only when its average lies beyond the foot. The ride starts at
        // the horse edge nearest the foot.
        var leftHorse = placed.Where(r => r.IsCavalry && r.Along.Average() < footLeft).ToList();
        var rightHorse = placed.Where(r => r.IsCavalry && r.Along.Average() > footRight).ToList();
        return (leftHorse.Count > 0 ? leftHorse.Max(r => r.Along.Max()) : footLeft - PastTheLastMan,
            rightHorse.Count > 0 ? rightHorse.Min(r => r.Along.Min()) : footRight + PastTheLastMan);
    }

    /// <summary>
    /// Never negative. A route width of 1 or less allows no ride.
    /// </summary>
    public static float MostRide(float speechSeconds, bool mounted) =>
        Math.Max(0, CommanderSpeechHandover.MaximumRouteWidth(speechSeconds, 1f)
            - 1f) * Fastest(mounted);

    public static float RideLength(float toTheEdge, float speechSeconds, bool mounted) =>
        Usable(toTheEdge) ? Math.Min(toTheEdge, MostRide(speechSeconds, mounted)) : 0f;

    public static float Pace(float frontage, float ride, float speechSeconds, bool mounted,
        bool shortRally)
    {
        var floor = CommanderSpeechPresentation.RallyPacingSpeed(mounted);
        var departsAfter = CommanderSpeechHandover.CameraBlendStart(speechSeconds);
        // Frontage 40 over a 30 s speech gives 80 / 28 ≈ 2.86. Ride 20 departing at 12 s gives 20
        // / 11 ≈ 1.82. The larger, 2.86, is used.
        var ordinary = Math.Max(frontage * 2f / Math.Max(8f, speechSeconds - 2f),
            ride / Math.Max(1f, departsAfter - 1f));
        var rallyPace = shortRally ? ride / Math.Max(1f, departsAfter * RallyRideShare) : ordinary;
        // An unusable pace falls back to the floor. Otherwise the pace lies between the floor and
        // the top speed.
        return !Usable(rallyPace) ? floor : Math.Max(floor, Math.Min(Fastest(mounted), rallyPace));
    }

    // The stretches a ride this long wants to make, farthest first, then shorter and shorter
    // down to the shortest ride.
    public static IEnumerable<float> Starts(float wanted)
    {
        // At or below 5, or NaN, the wanted value is yielded alone, even if 0.
        if (!(wanted > ShortestRide))
        {
            yield return wanted;
            yield break;
        }
        // 40 yields 40, 35, … 10, then 5. 80 steps by 10 down to 10, then 5.
        float step = Math.Max(ShortestRide, wanted / 8f);
        for (float reach = wanted; reach > ShortestRide; reach -= step) yield return reach;
        yield return ShortestRide;
    }

    public static float LeftToRide(IReadOnlyList<Spot> marks, int mark, Spot at)
    {
        // mark must be a valid index. This counts from at to that mark, then along the remaining
        // legs.
        float total = Distance(at, marks[mark]);
        for (int leg = mark + 1; leg < marks.Count; leg++)
            total += Distance(marks[leg - 1], marks[leg]);
        return total;
    }

    /// <summary>
    /// Half the wanted ride is enough. A wanted value of zero or less is never satisfied.
    /// </summary>
    public static bool EnoughFromTheLeft(float rode, float wanted) =>
        wanted > 0 && rode >= wanted / 2f;

    // Start, the path's corners spaced at least MakesProgressBy apart, and the end.
    public static IReadOnlyList<Spot> Marks(Spot start, IReadOnlyList<Spot> path, Spot end)
    {
        var marks = new List<Spot> { start };
        foreach (var p in path)
            if (Distance(marks[marks.Count - 1], p) >= MakesProgressBy) marks.Add(p);
        // Start and end are always kept, so there are always at least two marks, even when start
        // equals end.
        if (marks.Count > 1 && Distance(marks[marks.Count - 1], end) < MakesProgressBy)
            marks.RemoveAt(marks.Count - 1);
        marks.Add(end);
        return marks;
    }

    public static float Length(IReadOnlyList<Spot> marks)
    {
        float total = 0;
        for (int i = 1; i < marks.Count; i++) total += Distance(marks[i - 1], marks[i]);
        return total;
    }

    // Points along the route, no farther apart than step.
    public static IEnumerable<Spot> Samples(IReadOnlyList<Spot> marks, float step)
    {
        if (marks.Count > 0) yield return marks[0];
        for (int at = 1; at < marks.Count; at++)
        {
            var a = marks[at - 1];
            var b = marks[at];
            // step must be positive. A leg of 10 with step 3 makes 4 pieces of 2.5. A zero-length
            // leg still yields one repeated point.
            int pieces = Math.Max(1, (int)Math.Ceiling(Distance(a, b) / step));
            for (int piece = 1; piece <= pieces; piece++)
            {
                float f = (float)piece / pieces;
                yield return new Spot(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
            }
        }
    }

    public static int NextMark(IReadOnlyList<Spot> marks, int current, Spot at)
    {
        // Skips every mark already within reach, but never moves past the last mark.
        while (current < marks.Count - 1 && Distance(marks[current], at) < ReachesAMarkWithin)
            current++;
        return current;
    }

    public static bool GotNearer(float left, float leastLeft) => left < leastLeft - MakesProgressBy;

    public static bool HorseNeedsBraking(float forwardSpeed) => forwardSpeed >= HorseHaltsItselfBelow;

    /// <summary>
    /// Three braking phases: 9 above speed 1, 3.5 down to 0.5, then 1.5. The literals 1 and 0.25
    /// are the squares of the thresholds. Speed 3 gives 0.444 + 0.107 + 0.083 ≈ 0.63.
    /// </summary>
    public static float HorseStoppingDistance(float speed)
    {
        if (!Usable(speed)) return 0f;
        float distance = 0;
        if (speed > HorseLimitFloor)
        {
            distance += (speed * speed - 1) / (2 * 9); speed = HorseLimitFloor;
        }
        if (speed > HorseHaltsItselfBelow)
        {
            distance += (speed * speed - 0.25f) / (2 * 3.5f); speed = HorseHaltsItselfBelow;
        }
        return distance + speed * speed / (2 * 1.5f);
    }

    /// <summary>
    /// Nobody stops closer than 0.5. On foot it is always exactly 0.5.
    /// </summary>
    public static float StopsWithin(float speed, bool mounted) =>
        mounted ? Math.Max(CloseEnough, HorseStoppingDistance(speed)) : CloseEnough;

    private static float Fastest(bool mounted) => mounted ? FastestHorse : FastestOnFoot;

    private static float Distance(Spot a, Spot b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Rejects zero, negatives, NaN and infinities.
    /// </summary>
    private static bool Usable(float value) =>
        value > 0 && !float.IsNaN(value) && !float.IsInfinity(value);
}
