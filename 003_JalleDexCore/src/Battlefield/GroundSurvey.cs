/*
 * Plans, reads and interprets a grid of ground samples around pairs of army fronts. PlanFor builds
 * a Look for each pair, sizes one GroundGrid over all their Corners, and lists GroundSample reads
 * in order: ground first, then water, then trunks, because water depth and trunk tests need
 * heights already on the grid. Read walks that list through caller-supplied callbacks until the
 * time budget is spent, filling Height, Walkable, Water and Trunks, and then MarkWoods derives
 * Wooded. The private fact methods walk the same Look places over that grid, and most of them give
 * null unless their Tally found at least half of those places read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalleDex.Core.Battlefield;

public static partial class GroundSurvey
{
    /// <summary>Metres between the ground reads.</summary>
    public const float SpacingMetres = 10f;

    /// <summary>The most reads a survey asks for.</summary>
    public const int MostReads = 4_000;

    /// <summary>How long reading the ground may take before the rest is left unread.</summary>
    public const double BudgetMilliseconds = 30.0;

    /// <summary>
    /// The coarsest spacing PlanFor tries; once the spacing grows past this, it returns the empty
    /// fallback plan.
    /// </summary>
    private const float MostSpacingMetres = 120f;
    /// <summary>
    /// A cap on grid points (columns times rows); PlanAt rejects a spacing whose grid would exceed
    /// it, and PlanFor then widens the spacing by half.
    /// </summary>
    private const int MostPoints = 40_000;

    /// <summary>
    /// The bound Sound uses: a middle or facing component at or beyond it in magnitude is refused,
    /// and so is a width at or beyond it.
    /// </summary>
    private const float NoPlaceMetres = 100_000f;
    /// <summary>
    /// Added in Points before flooring, so a distance counts a point once it reaches three quarters
    /// of a step: 17.5 m at step 10 gives floor(2.0) = 2 points, while 17 m gives 1.
    /// </summary>
    private const float ShortOfAPoint = 0.25f;
    /// <summary>
    /// FrontOf keeps the men's weighted facing only when their summed facing vector is at least
    /// half their number long; two equal groups facing opposite ways sum to zero, so the front
    /// turns towards the enemy.
    /// </summary>
    private const float OneWayShare = 0.5f;

    /// <summary>
    /// The depth sampled in front of and behind the line; at spacing 10 this is one row each way.
    /// </summary>
    public const float LineDepthMetres = 10f;
    public const float SlopeRunMetres = 30f;
    public const float BlockMetres = 30f;
    public const float ApproachMetres = 60f;
    /// <summary>
    /// Water at least WetMetres deep counts as wet on the way; at BarrierMetres or deeper, Passable
    /// calls a place blocked.
    /// </summary>
    public const float WetMetres = 0.5f;
    public const float BarrierMetres = 1f;
    public const float BeyondEndMetres = 100f;
    public const float FlankBehindMetres = 20f;
    /// <summary>
    /// FlankBehindMetres and FlankAheadMetres set the rows of each flank column, and
    /// BeyondEndMetres sets how many steps outward from the end of the line it runs.
    /// </summary>
    public const float FlankAheadMetres = 40f;
    public const float OpenByMetres = 25f;
    public const float OpenBySteps = 2.5f;
    /// <summary>
    /// The number of trunks a MarkWoods window needs before a point counts as wooded.
    /// </summary>
    public const int WoodTrunks = 2;

    /// <summary>
    /// The result of Flank, in metres from the end of the line: the furthest step seen open, how
    /// far it can run before a closed step, and the unbroken open run from the first step.
    /// </summary>
    private readonly record struct OpenGround(float Open, float AtMost, float Sure);

    /// <summary>
    /// Places to sample for one army facing another, in world coordinates: lanes run sideways at
    /// the grid spacing, and rows run forwards, either along the way to the enemy or along the
    /// army's own facing.
    /// </summary>
    private sealed class Look
    {
        private readonly Spot _middle;
        private readonly Spot _facing;
        private readonly float _halfWidth;
        private readonly int _lineRows;

        public Look(ArmyFront own, ArmyFront his, float spacing)
        {
            _middle = own.Middle;
            _halfWidth = own.Width / 2f;
            Step = spacing;

            // A way exists only when the middles are at least a metre apart; without one there is
            // a single row spanning that short distance, and Ahead falls back to the facing.
            var distance = HoldTheGround.Distance(own.Middle, his.Middle);
            HasAWay = distance >= 1f;
            var ahead = HasAWay ? HoldTheGround.Towards(own.Middle, his.Middle) : new Spot(0f, 1f);
            var facing = (float)Math.Sqrt(own.Facing.X * own.Facing.X + own.Facing.Y * own.Facing.Y);
            // A facing shorter than 0.001 counts as absent and is replaced by the direction to the
            // enemy, or by the positive Y axis when there is no way.
            _facing = facing < 0.001f ? ahead : new Spot(own.Facing.X / facing, own.Facing.Y / facing);
            Ahead = HasAWay ? ahead : _facing;
            // Rows are whole steps, so RowStep stretches the spacing to put the last row exactly
            // on the enemy's middle: 95 m at spacing 10 gives 10 rows of 9.5 m.
            Rows = HasAWay ? Math.Max(1, (int)Math.Round(distance / spacing)) : 1;
            RowStep = distance / Rows;
            Lanes = Math.Max(1, Points(_halfWidth));
            // Across reaches past the wider front by BeyondEndMetres and is never fewer than
            // Lanes: fronts of 200 and 300 m at spacing 10 give floor(25.25) = 25 lanes on each
            // side.
            Across = Math.Max(Lanes, Points(Math.Max(own.Width, his.Width) / 2f + BeyondEndMetres));
            Beyond = Math.Max(1, Points(BeyondEndMetres));
            Behind = Points(FlankBehindMetres);
            InFront = Points(FlankAheadMetres);
            _lineRows = Points(LineDepthMetres);
        }

        public float Step { get; }
        public bool HasAWay { get; }
        public Spot Ahead { get; }
        public int Rows { get; }
        public float RowStep { get; }
        public int Lanes { get; }
        public int Across { get; }
        public int Beyond { get; }
        public int Behind { get; }
        public int InFront { get; }

        /// <summary>
        /// The way uses Ahead and RowStep rows, while PastTheEnd and Line use the army's own facing
        /// and whole Step rows.
        /// </summary>
        public Spot OnTheWay(int lane, int row) => At(Ahead, lane * Step, row * RowStep);
        /// <summary>
        /// side is -1 or 1, and step counts grid steps outward beyond the half-width.
        /// </summary>
        public Spot PastTheEnd(int side, int step, int row) => At(_facing, side * (_halfWidth + step * Step), row * Step);

        /// <summary>
        /// Half 0 gives the middle lane and the even lanes, half 1 the odd ones, and each spans the
        /// whole width. ReadsOf asks for half 0 of an area before half 1, so reading cut short
        /// inside an area still covers it at about twice the spacing.
        /// </summary>
        public IEnumerable<Spot> Line(int half)
        {
            foreach (var lane in LanesOf(Lanes, half))
            {
                for (var row = -_lineRows; row <= _lineRows; row++) yield return At(_facing, lane * Step, row * Step);
            }
        }

        public IEnumerable<Spot> Way(int half, int lanes, int first, int last)
        {
            foreach (var lane in LanesOf(lanes, half))
            {
                for (var row = first; row <= last; row++) yield return OnTheWay(lane, row);
            }
        }

        /// <summary>
        /// Rows 0 and Rows are left out, so neither line counts as ground between them.
        /// </summary>
        public IEnumerable<Spot> WayBetween() => Way(0, Lanes, 1, Rows - 1).Concat(Way(1, Lanes, 1, Rows - 1));

        public IEnumerable<Spot> Flanks(int half)
        {
            for (var step = 1; step <= Beyond; step++)
            {
                for (var row = -Behind; row <= InFront; row++)
                {
                    // Splits the flank rows by parity, as LanesOf splits lanes.
                    if (Math.Abs(row) % 2 == half)
                    {
                        yield return PastTheEnd(-1, step, row);
                        yield return PastTheEnd(1, step, row);
                    }
                }
            }
        }

        /// <summary>
        /// The outermost places of the line, the flanks and the full-width way on both sides;
        /// PlanAt sizes the grid so that it contains them.
        /// </summary>
        public IEnumerable<Spot> Corners()
        {
            foreach (var side in new[] { -1, 1 })
            {
                yield return At(_facing, side * Lanes * Step, -_lineRows * Step);
                yield return At(_facing, side * Lanes * Step, _lineRows * Step);
                yield return PastTheEnd(side, Beyond, -Behind);
                yield return PastTheEnd(side, Beyond, InFront);
                yield return OnTheWay(side * Across, 0);
                yield return OnTheWay(side * Across, Rows);
            }
        }

        /// <summary>
        /// With most 3, half 0 yields 0, -2, 2 and half 1 yields -1, 1, -3, 3.
        /// </summary>
        private static IEnumerable<int> LanesOf(int most, int half)
        {
            if (half == 0) yield return 0;
            for (var lane = half == 0 ? 2 : 1; lane <= most; lane += 2)
            {
                yield return -lane;
                yield return lane;
            }
        }

        private int Points(float metres) => (int)Math.Floor(metres / Step + ShortOfAPoint);

        /// <summary>
        /// Offsets are from the army's middle: right along RightOf(forward) and ahead along
        /// forward.
        /// </summary>
        private Spot At(Spot forward, float right, float ahead)
        {
            var beside = RightOf(forward);
            return new Spot(_middle.X + beside.X * right + forward.X * ahead, _middle.Y + beside.Y * right + forward.Y * ahead);
        }
    }

    /// <summary>
    /// Counts the places asked for and those found read. Enough needs at least one asked and at
    /// least half read, so 10 asked with 5 read is enough, but 10 with 4 is not.
    /// </summary>
    private struct Tally
    {
        private int _needed;

        public int Read { get; private set; }
        public bool Enough => _needed > 0 && Read * 2 >= _needed;

        public void Count(bool read)
        {
            ++_needed;
            if (read) ++Read;
        }
    }

    /// <summary>A plan for reading the ground between two armies, from either side.</summary>
    public static GroundPlan PlanFor(ArmyFront one, ArmyFront other) => PlanFor(new[] { (one, other), (other, one) });

    /// <summary>
    /// One plan fit for several pairs of armies on the same battle: the finest spacing whose reads stay
    /// within the limit.
    /// </summary>
    public static GroundPlan PlanFor(IReadOnlyList<(ArmyFront Own, ArmyFront His)> armies)
    {
        if (armies == null) throw new ArgumentNullException(nameof(armies));

        // Pairs with an unsound front are dropped; if none are left, the empty fallback plan is
        // returned.
        var usable = armies.Where(a => Sound(a.Own) && Sound(a.His)).ToList();
        if (usable.Count > 0)
        {
            // Starts at the finest spacing and widens until the reads fit under MostReads or the
            // spacing passes MostSpacingMetres.
            for (var spacing = SpacingMetres; spacing <= MostSpacingMetres; )
            {
                var plan = PlanAt(usable, spacing);
                if (plan != null && plan.Reads.Count <= MostReads) return plan;

                // Reads grow roughly with area, so the spacing grows by the square root of the
                // overshoot: 9,000 reads give sqrt(2.25) = 1.5, taking 10 m to 15 m. A grid over
                // MostPoints widens by 1.5, and every pass widens by at least 5%, so the loop
                // ends.
                var cutBack = plan == null ? 1.5 : Math.Sqrt((double)plan.Reads.Count / MostReads);
                spacing *= Math.Max(1.05f, (float)cutBack);
            }
        }

        // The fallback: a one-point grid at the origin with no reads.
        return new GroundPlan(new GroundGrid(new Spot(0f, 0f), new Spot(0f, 1f), SpacingMetres, 1, 1), Array.Empty<GroundSample>());
    }

    private static GroundPlan PlanAt(IReadOnlyList<(ArmyFront Own, ArmyFront His)> armies, float about)
    {
        var (first, afterFirst) = armies[0];
        var far = HoldTheGround.Distance(first.Middle, afterFirst.Middle);
        // Snaps the spacing so the first pair's distance is a whole number of spacings: 95 m asked
        // at 10 becomes 10 spacings of 9.5 m. Armies closer than the asked spacing keep it as
        // asked.
        var spacing = far >= about ? (float)Math.Round(far / about) is var n ? far / n : about : about;

        var looks = armies.Select(a => new Look(a.Own, a.His, spacing)).ToList();
        var (own, ahead) = (armies[0].Own.Middle, looks[0].Ahead);
        // Despite its name, this is the grid's sideways axis, to the right of the first army's
        // way; ahead is the row axis.
        var facing = RightOf(ahead);

        // The bounds start at zero, so the first army's middle always lies inside the grid.
        double left = 0d, right = 0d, back = 0d, front = 0d;
        foreach (var corner in looks.SelectMany(l => l.Corners()))
        {
            var away = corner.X - own.X;
            var beside = corner.Y - own.Y;
            var across = (away * facing.X + beside * facing.Y) / spacing;
            var along = (away * ahead.X + beside * ahead.Y) / spacing;
            left = Math.Min(left, across);
            right = Math.Max(right, across);
            back = Math.Min(back, along);
            front = Math.Max(front, along);
        }

        // Corners are measured in spacing units, and flooring or ceiling with an extra cell on
        // each side leaves a margin: left -12.3 and right 12.3 give a first column at -14 and 13 +
        // 2 + 14 = 29 columns.
        var sideways = Math.Floor(left) - 1d;
        var length = Math.Floor(back) - 1d;
        var columns = (int)(Math.Ceiling(right) + 2d - sideways);
        var rows = (int)(Math.Ceiling(front) + 2d - length);
        // Too many points at this spacing, so null tells PlanFor to widen it.
        if ((double)columns * rows > MostPoints) return null;

        var grid = new GroundGrid(
            new Spot(own.X + (float)(facing.X * sideways * spacing + ahead.X * length * spacing), own.Y + (float)(facing.Y * sideways * spacing + ahead.Y * length * spacing)),
            ahead, spacing, columns, rows);

        return new GroundPlan(grid, ReadsOf(grid, looks));
    }

    /// <summary>
    /// Builds the ordered read list for all looks. Ground comes first, then water, then trunks,
    /// because Read goes in this order and ReadWater and ReadTrunk need heights already stored.
    /// </summary>
    private static List<GroundSample> ReadsOf(GroundGrid grid, IReadOnlyList<Look> looks)
    {
        var reads = new List<GroundSample>();
        // One flag per ask kind and grid point, so each point is asked each kind at most once
        // across all looks; the GroundAsk value is the first index.
        var planned = new bool[3, grid.Columns * grid.Rows];
        var woods = new List<int>();

        void Add(int index, GroundAsk ask)
        {
            if (index < 0 || planned[(byte)ask, index]) return;
            planned[(byte)ask, index] = true;
            reads.Add(new GroundSample(index, grid.PointAt(index), ask));
        }

        // Line and way places also ask for the grid points CornersOf gives for them, as well as
        // the point they fall on.
        void AddGround(Spot at)
        {
            Add(grid.IndexAt(at), GroundAsk.Ground);
            foreach (var (index, _) in grid.CornersOf(at)) Add(index, GroundAsk.Ground);
        }

        // Runs half 0 of every look before half 1, so the coarse pass of all looks comes ahead of
        // the fill-in.
        void Each(Func<Look, int, IEnumerable<Spot>> area, Action<Spot> add)
        {
            for (var half = 0; half <= 1; half++)
            {
                foreach (var look in looks)
                {
                    foreach (var at in area(look, half)) add(at);
                }
            }
        }

        // The lines themselves.
        Each((look, half) => look.Line(half), AddGround);
        // The way between them.
        Each((look, half) => look.Way(half, look.Lanes, 0, look.Rows), AddGround);
        // The ground past the ends of the line, which flanking is measured on.
        Each((look, half) => look.Flanks(half), at => Add(grid.IndexAt(at), GroundAsk.Ground));
        // The width of the way, which the narrowest gap is measured on.
        Each((look, half) => look.Way(half, look.Across, 1, look.Rows - 1), at => Add(grid.IndexAt(at), GroundAsk.Ground));

        // The trunks of the way and of the flanks, with the eastward neighbour each is read against.
        Each((look, half) => look.Way(half, look.Lanes, 1, look.Rows - 1), at => woods.Add(grid.IndexAt(at)));
        Each((look, half) => look.Flanks(half), at => woods.Add(grid.IndexAt(at)));
        // A trunk is tested between a point and its eastward neighbour, so that neighbour's height
        // is asked for too, except from the last column, where index + 1 would wrap into the next
        // row.
        foreach (var trunk in woods)
        {
            if (trunk >= 0 && (trunk + 1) % grid.Columns != 0) Add(trunk + 1, GroundAsk.Ground);
        }

        // Water on the way, across it and along the flanks, and then the trunks themselves.
        Each((look, half) => look.Way(half, look.Lanes, 1, look.Rows - 1), at => Add(grid.IndexAt(at), GroundAsk.Water));
        Each((look, half) => look.Way(half, look.Across, 1, look.Rows - 1), at => Add(grid.IndexAt(at), GroundAsk.Water));
        Each((look, half) => look.Flanks(half), at => Add(grid.IndexAt(at), GroundAsk.Water));
        // Trunks go last, and Add drops the duplicates in woods.
        foreach (var trunk in woods) Add(trunk, GroundAsk.Woods);

        return reads;
    }

    /// <summary>
    /// Reads the ground on the grid in the plan's order until the time budget is spent. What is left
    /// is left unread.
    /// </summary>
    public static GroundAccount Read(GroundPlan plan, Func<double> milliseconds, Func<Spot, GroundThere> groundAt, Func<Spot, float?> waterLevelAt, Func<Spot, float, Spot, float, bool?> trunkBetween)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        if (milliseconds == null) throw new ArgumentNullException(nameof(milliseconds));
        if (groundAt == null) throw new ArgumentNullException(nameof(groundAt));
        if (waterLevelAt == null) throw new ArgumentNullException(nameof(waterLevelAt));
        if (trunkBetween == null) throw new ArgumentNullException(nameof(trunkBetween));

        var grid = plan.Grid;
        var read = 0;
        var broke = false;
        string fault = null;
        var failed = new HashSet<GroundAsk>();
        foreach (var sample in plan.Reads)
        {
            // The clock is checked before every read; once the budget is spent, the rest are left
            // unread and broke is set.
            if (OutOfTime(milliseconds())) { broke = true; break; }
            // A kind whose callback threw is skipped for the rest of the plan.
            if (failed.Contains(sample.Ask)) continue;

            try
            {
                var ok = sample.Ask switch
                {
                    GroundAsk.Water => ReadWater(grid, sample, waterLevelAt),
                    GroundAsk.Woods => ReadTrunk(grid, sample, trunkBetween),
                    _ => ReadGround(grid, sample, groundAt),
                };
                // read counts only the reads that yielded a usable value, not every read asked
                // for.
                if (ok) ++read;
            }
            catch (Exception e)
            {
                // A reader that has gone wrong is not asked again, and only the first fault is kept.
                failed.Add(sample.Ask);
                fault ??= $"{sample.Ask} at ({Whole(sample.At.X)}, {Whole(sample.At.Y)}): {e.GetType().Name}: {e.Message}";
            }
        }

        // Woods are marked from whatever trunks were read, even when the budget cut reading short.
        MarkWoods(grid);
        // Reports the reads asked for and those done, whether reading was cut short, the time
        // taken, and the first fault or null.
        return new GroundAccount(plan.Reads.Count, read, broke, milliseconds(), fault);
    }

    /// <summary>A trunk belongs to itself and to its eastward neighbour.</summary>
    public static void MarkWoods(GroundGrid grid)
    {
        // Wooded is set for every point whose trunk was read.
        if (grid == null) throw new ArgumentNullException(nameof(grid));

        for (var row = 0; row < grid.Rows; row++)
        {
            for (var column = 0; column < grid.Columns; column++)
            {
                var index = grid.IndexOf(column, row);
                if (grid.Trunks[index] == GroundMark.Unread) continue;

                var trunks = 0;
                for (var r = Math.Max(0, row - 1); r <= Math.Min(grid.Rows - 1, row + 1); r++)
                {
                    // The window takes the row above and the row below, and columns from two west
                    // to one east, because a trunk read at a point stands between it and its
                    // eastward neighbour; near the edges the window is clipped.
                    for (var c = Math.Max(0, column - 2); c <= Math.Min(grid.Columns - 1, column + 1); c++)
                    {
                        if (grid.Trunks[grid.IndexOf(c, r)] == GroundMark.Yes) ++trunks;
                    }
                }

                // Two trunks in the clipped window make the point wooded.
                grid.Wooded[index] = trunks >= WoodTrunks ? GroundMark.Yes : GroundMark.No;
            }
        }
    }

    private static bool ReadGround(GroundGrid grid, GroundSample read, Func<Spot, GroundThere> groundAt)
    {
        var there = groundAt(read.At);
        // A missing or non-finite height is stored as NaN, which later code treats as unread.
        var height = there.Height is { } up && Finite(up) ? up : float.NaN;

        grid.Height[read.Index] = height;
        grid.Walkable[read.Index] = there.Walkable switch { true => GroundMark.Yes, false => GroundMark.No, _ => GroundMark.Unread };
        // A read counts only when both the height and the walkability came back.
        return !float.IsNaN(height) && there.Walkable != null;
    }

    private static bool ReadWater(GroundGrid grid, GroundSample read, Func<Spot, float?> waterLevelAt)
    {
        // Depth needs the ground height already read, and water lying below the ground gives 0: a
        // level of 12.3 over ground at 12.0 is 0.3 m deep, while a level of 11 gives 0.
        var ground = grid.Height[read.Index];
        if (float.IsNaN(ground) || waterLevelAt(read.At) is not { } level || !Finite(level)) return false;

        grid.Water[read.Index] = Math.Max(0f, level - ground);
        return true;
    }

    private static bool ReadTrunk(GroundGrid grid, GroundSample read, Func<Spot, float, Spot, float, bool?> trunkBetween)
    {
        // The test runs from this point to its eastward neighbour, which must lie in the same row
        // and have a height.
        var next = read.Index + 1;
        if (next % grid.Columns == 0 || float.IsNaN(grid.Height[read.Index]) || float.IsNaN(grid.Height[next])) return false;

        // A null answer from the callback leaves the trunk unread.
        if (trunkBetween(read.At, grid.Height[read.Index], grid.PointAt(next), grid.Height[next]) is not { } cut) return false;

        grid.Trunks[read.Index] = cut ? GroundMark.Yes : GroundMark.No;
        return true;
    }

    /// <summary>The mean height under the line. Null where less than half of it was read.</summary>
    private static float? UnderTheLine(GroundGrid grid, Look look) => MeanHeight(grid, look.Line(0).Concat(look.Line(1)));

    /// <summary>The mean height of the way between the lines.</summary>
    private static float? BetweenTheLines(GroundGrid grid, Look look) => MeanHeight(grid, look.WayBetween());

    /// <summary>
    /// Every place with a read height counts towards the Tally, but places known to be unwalkable
    /// are left out of the mean; places of unknown walkability are kept.
    /// </summary>
    private static float? MeanHeight(GroundGrid grid, IEnumerable<Spot> places)
    {
        var counted = new Tally();
        double sum = 0d;
        var used = 0;
        foreach (var at in places)
        {
            var height = grid.HeightAt(at);
            counted.Count(!float.IsNaN(height));
            if (!float.IsNaN(height) && grid.WalkableAt(at) != GroundMark.No)
            {
                sum += height;
                ++used;
            }
        }

        // Null unless half the places were read and at least one height was used.
        return counted.Enough && used > 0 ? (float)(sum / used) : null;
    }

    /// <summary>
    /// The steepest climb along the way, averaged over a block of lanes and taken over a run of rows.
    /// </summary>
    private static float? SteepestOnTheWay(GroundGrid grid, Look look)
    {
        if (!look.HasAWay) return null;

        // Heights of every lane from -Lanes to Lanes over rows 0 to Rows, so both lines are
        // included; unwalkable places are NaN.
        var across = 2 * look.Lanes + 1;
        var read = new Tally();
        var height = new float[across, look.Rows + 1];
        for (var i = 0; i < across; i++)
        {
            for (var row = 0; row <= look.Rows; row++) height[i, row] = Walked(grid, look.OnTheWay(i - look.Lanes, row), ref read);
        }

        // The run of rows and the block of lanes are the nearest whole counts to 30 m, clamped to
        // what the way has: at a RowStep of 10, the run is 3 rows.
        var rows = Math.Max(1, Math.Min(look.Rows, (int)Math.Round(SlopeRunMetres / look.RowStep)));
        var lanes = Math.Max(1, Math.Min(across, (int)Math.Round(BlockMetres / look.Step)));

        var steepest = float.NaN;
        for (var i = 0; i + lanes <= across; i++)
        {
            for (var row = 0; row + rows <= look.Rows; row++)
            {
                float climbed = 0f;
                var counted = 0;
                for (var y = i; y < i + lanes; y++)
                {
                    var up = height[y, row + rows] - height[y, row];
                    if (float.IsNaN(up)) continue;
                    climbed += up;
                    ++counted;
                }

                // A window needs both ends read in at least half of its lanes.
                if (counted * 2 < lanes) continue;
                // The mean climb per lane divided by the run in metres: 6 m up over 3 rows of 10 m
                // gives 0.2. A positive value means the ground rises towards the enemy.
                var climb = climbed / counted / (rows * look.RowStep);
                // The first value replaces the NaN start, and after that the largest climb is
                // kept.
                if (float.IsNaN(steepest) || climb > steepest) steepest = climb;
            }
        }

        return read.Enough && !float.IsNaN(steepest) ? steepest : null;
    }

    /// <summary>The slope the other army climbs over the last stretch of the way to the line, fitted lane by lane.</summary>
    private static float? SlopeInFront(GroundGrid grid, Look look)
    {
        if (!look.HasAWay) return null;

        // The rows nearest the own line that cover ApproachMetres: at a RowStep of 10, these are
        // rows 0 to 6.
        var rows = Math.Max(1, Math.Min(look.Rows, (int)Math.Round(ApproachMetres / look.RowStep)));
        var read = new Tally();
        double rising = 0d;
        var lanes = 0;
        for (var lane = -look.Lanes; lane <= look.Lanes; lane++)
        {
            double sigma = 0d;
            double sigmaY = 0d;
            double sigmaTT = 0d;
            double sigmaTY = 0d;
            var counted = 0;
            for (var row = 0; row <= rows; row++)
            {
                var height = Walked(grid, look.OnTheWay(lane, row), ref read);
                if (float.IsNaN(height)) continue;

                double met = row * look.RowStep;
                sigma += met;
                sigmaY += height;
                sigmaTT += met * met;
                sigmaTY += met * height;
                ++counted;
            }

            if (counted < 2) continue;

            // The least-squares slope of height against distance from the line for this lane,
            // weighted by the number of places it used.
            rising += (sigmaTY - sigma * sigmaY / counted) / (sigmaTT - sigma * sigma / counted) * counted;
            lanes += counted;
        }

        // Negated, so that ground falling away from the line, which the enemy must climb, comes
        // out positive: heights 10, 9 and 8 at 0, 10 and 20 m fit a slope of -0.1 and give 0.1.
        return read.Enough && lanes > 0 ? (float)(-(rising / lanes)) : null;
    }

    /// <summary>The height at a place, counted as read where it was; NaN where the place is not walkable.</summary>
    private static float Walked(GroundGrid grid, Spot at, ref Tally read)
    {
        // A place counts as read on its height alone, so unwalkable ground still counts as read
        // even though it gives NaN.
        var up = grid.HeightAt(at);
        read.Count(!float.IsNaN(up));
        return grid.WalkableAt(at) != GroundMark.No ? up : float.NaN;
    }

    /// <summary>
    /// The share of the way between the lines under water, the deepest of it, and the longest
    /// wading along any one lane.
    /// </summary>
    private static (float? wet, float? deep, float? wading) WaterOnTheWay(GroundGrid grid, Look look)
    {
        var counted = new Tally();
        var wet = 0;
        var deep = 0f;
        var wading = 0;
        for (var lane = -look.Lanes; lane <= look.Lanes; lane++)
        {
            var way = 0;
            for (var row = 1; row < look.Rows; row++)
            {
                var up = grid.WaterAt(look.OnTheWay(lane, row));
                counted.Count(!float.IsNaN(up));
                // Unread places neither count nor break a wading run.
                if (float.IsNaN(up)) continue;

                // A place at least WetMetres deep lengthens the current lane's run, and a
                // shallower one ends it.
                if (up >= WetMetres) { ++wet; ++way; }
                else way = 0;

                if (up > deep) deep = up;
                wading = Math.Max(wading, way);
            }
        }

        if (!counted.Enough) return (null, null, null);

        // The share is taken over the places read, and wading turns the longest run of rows into
        // metres: 40 read with 10 wet gives 0.25.
        return ((float)wet / counted.Read, deep, wading * look.RowStep);
    }

    /// <summary>The share of the way between the lines that is wooded.</summary>
    private static float? WoodsOnTheWay(GroundGrid grid, Look look)
    {
        // Points whose Wooded mark is still Unread are left out of the share.
        var counted = new Tally();
        var woods = 0;
        foreach (var at in look.WayBetween())
        {
            var mark = grid.WoodedAt(at);
            counted.Count(mark != GroundMark.Unread);
            if (mark == GroundMark.Yes) ++woods;
        }

        return counted.Enough ? (float)woods / counted.Read : null;
    }

    /// <summary>
    /// The narrowest gap across the way: the fewest walkable places a crossing from one side of the
    /// way to the other has to pass through.
    /// </summary>
    private static float? NarrowestOnTheWay(GroundGrid grid, Look look)
    {
        // Rows between the lines are sampled across the full Across width; rows with less than
        // half read are skipped, and the rest have their gaps filled before the search.
        var counted = new Tally();
        var cells = new List<GroundMark[]>();
        for (var row = 1; row < look.Rows; row++)
        {
            var cell = new GroundMark[2 * look.Across + 1];
            var walked = 0;
            for (var lane = 0; lane < cell.Length; lane++)
            {
                cell[lane] = Passable(grid, look.OnTheWay(lane - look.Across, row));
                counted.Count(cell[lane] != GroundMark.Unread);
                if (cell[lane] != GroundMark.Unread) ++walked;
            }

            if (walked * 2 < cell.Length) continue;

            FillUnread(cell);
            cells.Add(cell);
        }

        // The fence cost is a count of walkable places, turned into metres by the lane spacing.
        return counted.Enough && cells.Count > 0 ? ShortestFence(cells) * look.Step : null;
    }

    /// <summary>
    /// Finds a path from the first lane to the last, moving to any of the eight neighbours among
    /// the kept rows, that passes through the fewest walkable places; blocked places cost nothing.
    /// A blocked wall right across gives 0, and a wall with a two-place opening gives 2.
    /// </summary>
    private static int ShortestFence(IReadOnlyList<GroundMark[]> rows)
    {
        var lanes = rows[0].Length;
        var reached = new bool[rows.Count, lanes];

        // Places that cost nothing to cross are taken first; a walkable place costs one more and waits its turn.
        var here = new Stack<(int Row, int Lane)>();
        // Two stacks make a 0-1 search: here holds the places at the current cost and next those
        // costing one more; when here empties, the stacks swap and the cost rises.
        var next = new Stack<(int Row, int Lane)>();

        void Reach(int row, int lane)
        {
            if (row < 0 || row >= rows.Count || lane < 0 || lane >= lanes) return;
            if (reached[row, lane]) return;

            (rows[row][lane] == GroundMark.Yes ? next : here).Push((row, lane));
        }

        // The first lane of every row is a start.
        for (var row = 0; row < rows.Count; row++) Reach(row, 0);

        for (var horses = 0; ; horses++)
        {
            while (here.Count != 0)
            {
                var (row, lane) = here.Pop();
                // A place may be pushed more than once, and only its first pop counts.
                if (reached[row, lane]) continue;
                reached[row, lane] = true;
                // The first place reached in the last lane ends the search, so the cost returned
                // is the least.
                if (lane == lanes - 1) return horses;

                for (var r = row - 1; r <= row + 1; r++)
                {
                    for (var l = lane - 1; l <= lane + 1; l++) Reach(r, l);
                }
            }

            (here, next) = (next, here);
        }
    }

    /// <summary>Fills unread gaps: walkable where the marks on both sides of the gap are, not walkable otherwise.</summary>
    private static void FillUnread(GroundMark[] marks)
    {
        for (var lane = 0; lane < marks.Length; lane++)
        {
            if (marks[lane] != GroundMark.Unread) continue;

            var end = lane;
            while (end < marks.Length && marks[end] == GroundMark.Unread) ++end;
            // At the left edge, the mark on the right stands for both sides; at the right edge,
            // the mark on the left does. Yes, Unread, Unread, Yes fills with Yes, and Yes, Unread,
            // No fills with No.
            var near = lane > 0 ? marks[lane - 1] : end < marks.Length ? marks[end] : GroundMark.No;
            var near2 = end < marks.Length ? marks[end] : near;
            for (var gap = lane; gap < end; gap++) marks[gap] = near == GroundMark.Yes && near2 == GroundMark.Yes ? GroundMark.Yes : GroundMark.No;

            // Jumps past the run just filled.
            lane = end - 1;
        }
    }

    /// <summary>Walkable where the ground is and the water is shallower than a barrier; unread where either was not read.</summary>
    private static GroundMark Passable(GroundGrid grid, Spot at)
    {
        // Ground that is unwalkable or unread is returned as it is; only walkable ground is
        // checked for water.
        var walked = grid.WalkableAt(at);
        if (walked != GroundMark.Yes) return walked;

        var water = grid.WaterAt(at);
        // Unread water leaves the place unread, and water 1 m or deeper blocks it.
        return float.IsNaN(water) ? GroundMark.Unread : water < BarrierMetres ? GroundMark.Yes : GroundMark.No;
    }

    /// <summary>
    /// How far open ground runs out past one end of the line: how far it is open, how far it can be at
    /// most, and how far it is surely open. Null where too little was read.
    /// </summary>
    private static OpenGround? Flank(GroundGrid grid, Look look, int side)
    {
        // Steps outward one grid step at a time, each step a column of rows from -Behind to
        // InFront.
        var read = new Tally();
        var across = look.Behind + look.InFront + 1;
        var at = 0;
        var verged = 0;
        for (var step = 1; step <= look.Beyond; step++)
        {
            var block = 0;
            var wood = 0;
            for (var row = -look.Behind; row <= look.InFront; row++)
            {
                var here = look.PastTheEnd(side, step, row);
                var walked = Passable(grid, here);
                var woods = walked == GroundMark.Yes ? grid.WoodedAt(here) : GroundMark.No;
                // A place is known when it is blocked, or when it is passable and its wooded mark
                // was read.
                var under = walked == GroundMark.No || (walked == GroundMark.Yes && woods != GroundMark.Unread);
                read.Count(under);
                if (!under) continue;

                ++block;
                // wood counts the known places that are passable and not wooded, that is, the open
                // ones.
                if (walked == GroundMark.Yes && woods != GroundMark.Yes) ++wood;
            }

            // Sure grows only while every step from the first has more than half of its whole
            // column open.
            if (wood * 2 > across && verged == step - 1) verged = step;

            // A step with at least half of its column known decides the flank: mostly open moves
            // Open out to it, and mostly closed ends the flank with AtMost one step short. Steps
            // known less than that change nothing.
            if (block * 2 >= across)
            {
                if (wood * 2 >= block) at = step;
                else return read.Enough ? new OpenGround(at * look.Step, (step - 1) * look.Step, verged * look.Step) : null;
            }
        }

        // No closed step was found, so AtMost is the full reach past the end.
        return read.Enough ? new OpenGround(at * look.Step, look.Beyond * look.Step, verged * look.Step) : null;
    }

    /// <summary>
    /// Which flank is open: 1 for the right, -1 for the left, 0 for neither; null where it cannot be told.
    /// </summary>
    private static int? TheOpenOne(OpenGround? left, OpenGround? right, float step)
    {
        if (left is not { } leftGround || right is not { } rightGround) return null;

        // The margin is the larger of 25 m and 2.5 steps, so 25 m at spacing 10. A flank is open
        // when its sure reach beats the other's most by that margin, as with 80 against 40.
        var wide = Math.Max(OpenByMetres, step * OpenBySteps);
        if (rightGround.Sure - leftGround.AtMost >= wide) return 1;
        if (leftGround.Sure - rightGround.AtMost >= wide) return -1;
        // Returns 0 when neither flank could beat the other by the margin; otherwise the readings
        // leave it unsettled and null is returned.
        return rightGround.AtMost - leftGround.Sure < wide && leftGround.AtMost - rightGround.Sure < wide ? 0 : null;
    }

    private static bool Sound(ArmyFront front)
    {
        // Refuses fronts whose middle or facing has a component of 100 km or more in magnitude, or
        // whose width is negative or at least that.
        if (Math.Abs(front.Middle.X) >= NoPlaceMetres || Math.Abs(front.Middle.Y) >= NoPlaceMetres
            || Math.Abs(front.Facing.X) >= NoPlaceMetres || Math.Abs(front.Facing.Y) >= NoPlaceMetres) return false;

        return front.Width >= 0f && front.Width < NoPlaceMetres;
    }

    /// <summary>
    /// A clockwise quarter turn: forward (0, 1) has (1, 0) on its right.
    /// </summary>
    private static Spot RightOf(Spot forward) => new Spot(forward.Y, -forward.X);

    /// <summary>
    /// A whole number in invariant culture, used in fault messages and Said.
    /// </summary>
    private static string Whole(float value) => value.ToString("0", CultureInfo.InvariantCulture);

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
