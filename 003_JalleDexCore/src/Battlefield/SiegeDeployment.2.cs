/*
 * Plans the opening positions of a siege force on a battlefield map: which anchor each manned
 * group stands at, with what footprint, spacing and duty. Plan sorts groups by role and size and
 * tries each group's anchors in turn, first with SpreadGap clearance and then, from scratch, with
 * MinimumGap. Each candidate footprint is checked against reservations, handed to the caller's
 * projectAndValidate callback, then checked again, and every refusal goes to the optional rejected
 * callback. Guard and knights first try command posts built from bodies already placed. Groups
 * still without a place are packed into camp boundaries by a bounded backtracking search.
 * Accommodates rechecks a finished plan, and CampAnchors builds reserve strips a caller can hand
 * to Plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Plans where a siege's opening formations stand: on gate, lane and archer posts, beside or behind
/// the command, or packed into the camp's reserve ground.
/// </summary>
public static class SiegeDeployment
{
    /// <summary>Shortest physical clearance one projected footprint admits from another.</summary>
    public const float MinimumGap = 2f;
    /// <summary>
    /// Clearance between neighbouring footprints on the first, spread-out attempt. The plan falls back
    /// to <see cref="MinimumGap"/> when that attempt leaves a group unplaced.
    /// </summary>
    public const float SpreadGap = 10f;
    public const int LineRanks = 8;
    /// <summary>
    /// Target ratio of files to ranks used by Shapes: the preferred rank count is the square root
    /// of men divided by this, so 150 men give round(√25) = 5 ranks.
    /// </summary>
    private const double LineAspect = 6d;
    /// <summary>
    /// Absorbs the rounding between a footprint's length and its fitted files.
    /// </summary>
    private const float StepSlack = 0.05f;
    /// <summary>
    /// Caps the ranks Shapes considers and its preferred rank count, the lateral steps each side of
    /// centre in Find, and the depth rows Find walks.
    /// </summary>
    private const int MaximumRows = 8;
    private const int MaximumColumns = 17;
    /// <summary>
    /// Caps both the anchors Plan considers and the total strips CampAnchors returns across all
    /// boundaries.
    /// </summary>
    private const int MaximumAnchors = 64;
    /// <summary>
    /// Budgets for PackCamp: projection calls across the whole search, and recursive Search calls
    /// counted as nodes; reaching either makes pending branches fail.
    /// </summary>
    private const int MaximumPackingProbes = 2048;
    private const int MaximumPackingNodes = 256;
    /// <summary>
    /// Successful placements one Search level tries for its group before it gives up on that
    /// group's alternatives.
    /// </summary>
    private const int MaximumAlternatives = 24;
    /// <summary>
    /// FindNear's lattice: points 3 m apart, 20 columns each side of the centre and 12 rows back,
    /// so 41 × 13 = 533 points before clipping to the feasible region.
    /// </summary>
    private const float NearStep = 3f;
    private const int NearColumns = 20;
    private const int NearRows = 12;
    /// <summary>
    /// Projection calls FindNear allows per shape; spots rejected by an overlap before projection
    /// do not count toward it.
    /// </summary>
    private const int NearProbes = 136;
    /// <summary>
    /// Distance CommandAreas adds beyond the source body's depth when it sets the post behind the
    /// centre.
    /// </summary>
    public const float CommandBehind = 15f;
    /// <summary>
    /// Anchor names for the two command posts; PackCamp also reuses the first, with " packed"
    /// appended, for knights it sets beside a packed guard.
    /// </summary>
    public const string BesideTheGuard = "beside the guard";
    public const string BehindTheCentre = "behind the centre";

    /// <summary>
    /// Only a known value above 10 counts: null or 10 gives false, 11 gives true. Plan returns an
    /// empty unorganised plan otherwise, and Accommodates rejects any unorganised plan.
    /// </summary>
    public static bool IsOrganised(int? rawMartial) =>
        rawMartial is { } raw && raw > 10;

    /// <summary>
    /// A ram always takes a gate post, as does any warrior on the gate lane while that lane has no ram;
    /// every other warrior takes a lane post.
    /// </summary>
    public static SiegeAnchorKind LaneKind(bool isRam, bool onGateLane, bool laneHasRam) =>
        isRam || (onGateLane && !laneHasRam)
            ? SiegeAnchorKind.Gate
            : SiegeAnchorKind.Lane;

    /// <summary>
    /// The melee formation that takes the gate: levies first, then foot, then the largest, then the
    /// lowest slot.
    /// </summary>
    public static OpeningGroup? GateGroup(IEnumerable<OpeningGroup> active) =>
        active.Where(g => Melee(g.Role))
              .OrderByDescending(g => g.Role == OpeningRole.Levies)
              .ThenByDescending(g => g.Role == OpeningRole.Foot)
              .ThenByDescending(g => g.Men)
              .ThenBy(g => g.Slot)
              .FirstOrDefault();

    /// <summary>
    /// Checks that a plan places every group with men exactly once, on foot, with a footprint whose
    /// files and ranks at the group's spacing hold all its men.
    /// </summary>
    public static bool Accommodates(
        SiegeDeploymentPlan plan,
        IReadOnlyList<OpeningGroup> groups,
        OpeningSpacing spacing,
        Func<OpeningGroup, OpeningSpacing> spacingFor = null)
    {
        // Null arguments throw, but every other failure, including bad spacing or a plan with
        // leftovers, gives false rather than an exception.
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        if (groups == null) throw new ArgumentNullException(nameof(groups));
        if (spacing == null) throw new ArgumentNullException(nameof(spacing));
        // A plan from an unorganised commander, or one that left any slot unplaced, is never
        // accepted, whatever its places hold.
        if (!plan.Organised || plan.UnplacedSlots.Count > 0
            || !Positive(spacing.File) || !Positive(spacing.Rank) || !Positive(spacing.Diameter))
            return false;

        // Groups with zero or fewer men are ignored, so the count test demands one place per
        // manned group; the two distinct checks reject duplicate slots on either side, and the
        // lookup below then pairs each group with its own place.
        var garrison = groups.Where(g => g.Men > 0).ToList();
        if (garrison.Count != plan.Places.Count
            || garrison.Select(g => g.Slot).Distinct().Count() != garrison.Count
            || plan.Places.Select(p => p.Slot).Distinct().Count() != plan.Places.Count)
            return false;
        foreach (var group in garrison)
        {
            var place = plan.Places.FirstOrDefault(p => p.Slot == group.Slot);
            // The place's role must match the group's, and a mounted group fails outright.
            if (place is null || place.Role != group.Role || group.Mounted || !ValidFootprint(place.Footprint)) return false;
            var footprint = place.Footprint;
            // Per-group spacing follows the same override Plan uses, falling back to the shared
            // spacing.
            var groupSpacing = spacingFor?.Invoke(group) ?? spacing;
            if (!ValidSpacing(groupSpacing)) return false;
            // The stored margin may exceed, but not fall short of, the margin the spacing implies,
            // with a 0.001 tolerance for float rounding.
            if (footprint.PositionMargin + 1e-3f < PositionMargin(groupSpacing)) return false;

            // The order width Plan recorded takes precedence; otherwise it is derived back from
            // the footprint by NativeWidth.
            var nativeWidth = place.OrderWidth ?? NativeWidth(footprint, groupSpacing);
            // Files and ranks are recounted the way Shapes built them. With file and rank 1 and
            // diameter 0.5 (margin 0.20625), a 30.9125 by 4.9125 footprint has order width 29.5,
            // giving 1 + floor(29.001) = 30 files and 1 + floor(4.001) = 5 ranks, enough for 150
            // men.
            var angularFiles =
                Math.Floor(((double)nativeWidth - groupSpacing.Diameter + 1e-3) / groupSpacing.File);
            var angularRanks =
                Math.Floor(((double)footprint.Depth - 2 * footprint.PositionMargin - groupSpacing.Diameter + 1e-3)
                    / groupSpacing.Rank);
            // Math.Max keeps a footprint smaller than one man from producing a negative count.
            var nativeFiles = Math.Max(0, 1 + angularFiles);
            var nativeRanks = Math.Max(0, 1 + angularRanks);
            // Placed width adds back the extra file a multi-rank order takes and both margins; in
            // the example 29.5 + 1 + 0.4125 = 30.9125, which must not exceed the footprint's
            // width.
            var placedWidth = nativeWidth
                + (nativeRanks > 1 ? groupSpacing.File : 0f)
                + 2 * footprint.PositionMargin;
            // Besides holding every man, the order must be at least MinimumFiles wide, so 150 men
            // in 3 files fail even if their ranks would hold them.
            if (nativeFiles < MinimumFiles(group.Men)
                || nativeFiles * nativeRanks < group.Men
                || placedWidth > footprint.Width + 1e-3)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Inclusive point containment for a polygon, including points on an edge.
    /// </summary>
    public static bool Contains((float x, float z) point, IReadOnlyList<(float x, float z)> boundary) =>
        new SiegeBoundary(boundary).Contains(point);

    /// <summary>
    /// Five reserve strips across each valid camp boundary, for troops posted with no wall to hold.
    /// Returns nothing when the origin or direction is invalid; skips boundaries too narrow to stand in.
    /// </summary>
    public static IReadOnlyList<SiegeAnchor> CampAnchors(
        IEnumerable<IReadOnlyList<(float x, float z)>> boundaries,
        (float x, float z) origin,
        (float x, float z) forward)
    {
        // Null boundaries throw; a non-finite origin or a forward vector of length 0.001 or less
        // gives an empty list instead.
        if (boundaries is null) throw new ArgumentNullException(nameof(boundaries));
        if (!ValidDirection(forward) || !Finite(origin.x) || !Finite(origin.z)) return Array.Empty<SiegeAnchor>();
        // Forward is normalised and left is its perpendicular (−z, x), so each vertex can be
        // expressed as (across, ahead) in the commander's frame.
        var length = (float)Math.Sqrt((double)forward.x * forward.x + (double)forward.z * forward.z);
        var direction = (forward.x / length, forward.z / length);
        var left = (-direction.Item2, direction.Item1);
        var anchors = new List<SiegeAnchor>();
        var index = 0;
        // The camp number counts only boundaries that pass validation, and is taken before the
        // width check, so a too-narrow camp still uses up a number.
        foreach (var relative in boundaries)
        {
            var boundary = new SiegeBoundary(relative);
            if (!boundary.IsValid) continue;
            ++index;
            // Each finite vertex is projected onto left and forward relative to the origin.
            var local = relative.Where(p => Finite(p.x) && Finite(p.z)).Select(p => (
                (p.x - origin.x) * left.Item1 + (p.z - origin.z) * left.Item2,
                (p.x - origin.x) * direction.Item1 + (p.z - origin.z) * direction.Item2)).ToArray();
            // Usable strip width is the across extent less MinimumGap on each side, so a camp 4 m
            // or less across is skipped.
            var camp = local.Max(p => p.Item1) - local.Min(p => p.Item1) - 2 * MinimumGap;
            if (!Positive(camp)) continue;
            // Strips are centred on the midpoint of the across extent, not on the polygon's
            // centroid.
            var centre = (local.Max(p => p.Item1) + local.Min(p => p.Item1)) / 2;
            // Top and bottom sit MinimumGap inside the largest and smallest ahead extents.
            var top = local.Max(p => p.Item2) - MinimumGap;
            var bottom = local.Min(p => p.Item2) + MinimumGap;
            // Five strips evenly spaced from top to bottom: an ahead range of 0 to 40 gives strips
            // at 38, 29, 20, 11 and 2. The anchor cap counts across all camps, so later camps can
            // lose strips.
            for (var i = 0; i < 5 && anchors.Count < MaximumAnchors; ++i)
            {
                var depth = top + (bottom - top) * i / 4;
                // Each strip faces forward, spans the whole usable width and carries the camp's
                // boundary, which AtObjective, FindNear and PackCamp rely on.
                anchors.Add(new SiegeAnchor($"camp {index} strip {i + 1}", SiegeAnchorKind.Reserve,
                    (origin.x + centre * left.Item1 + depth * direction.Item1,
                     origin.z + centre * left.Item2 + depth * direction.Item2),
                    direction, camp) { Boundary = boundary });
            }
        }
        return anchors;
    }

    /// <summary>
    /// Unorganised commanders get an empty plan. Otherwise manned groups are placed in priority
    /// order at anchors, with SpreadGap clearance and then MinimumGap, and leftovers are packed
    /// into camp boundaries when any exist. The plan names the slot holding the gate assault, if
    /// one was placed.
    /// </summary>
    public static SiegeDeploymentPlan Plan(
        int? rawMartial,
        IReadOnlyList<OpeningGroup> groups,
        IReadOnlyList<SiegeAnchor> anchors,
        Func<SiegeFootprint, SiegeFootprint> projectAndValidate,
        OpeningSpacing spacing,
        IReadOnlyList<SiegeFootprint> occupied = null,
        IReadOnlyList<SiegeFootprint> corridors = null,
        Action<int, string, SiegePlacementRejection> rejected = null,
        Func<OpeningGroup, OpeningSpacing> spacingFor = null,
        int? maximumRanks = null,
        OpeningSpacing shieldWall = null)
    {
        // Spacing must be finite and positive; shieldWall is optional but checked the same way
        // when given. Per-group spacing is only checked as each group is placed.
        if (groups == null) throw new ArgumentNullException(nameof(groups));
        if (anchors == null) throw new ArgumentNullException(nameof(anchors));
        if (projectAndValidate == null) throw new ArgumentNullException(nameof(projectAndValidate));
        if (spacing == null) throw new ArgumentNullException(nameof(spacing));
        if (!ValidSpacing(spacing)) throw new ArgumentException("Troop spacing must be finite positive metres.", nameof(spacing));
        if (shieldWall != null && !ValidSpacing(shieldWall))
            throw new ArgumentException("Shield-wall spacing must be finite positive metres.", nameof(shieldWall));
        // Argument checks above still run for an unorganised commander; only then does the empty
        // plan return.
        if (!IsOrganised(rawMartial))
            return new SiegeDeploymentPlan(false, Array.Empty<SiegePlacement>(), Array.Empty<int>(), null);
        // Empty groups are dropped; duplicate slots among the rest throw.
        var order = groups.Where(g => g.Men > 0).OrderBy(g => g.Slot).ToList();
        if (order.Select(g => g.Slot).Distinct().Count() != order.Count)
            throw new ArgumentException("A regiment slot can appear only once.", nameof(groups));

        // Invalid anchors are dropped without report and at most 64 kept, in the caller's order.
        var areas = anchors.Where(ValidAnchor).Take(MaximumAnchors).ToList();
        // A gate group is chosen only when some valid gate anchor exists.
        var gate = areas.Any(a => a.Kind == SiegeAnchorKind.Gate) ? GateGroup(order) : null;
        // Occupied ground and corridors are fixed obstacles that every attempt starts from.
        var fixedReservations = new List<SiegeFootprint>();
        if (occupied != null) fixedReservations.AddRange(occupied);
        if (corridors != null) fixedReservations.AddRange(corridors);
        // Placement priority: gate group, other melee, archers, guard, knights, then the rest.
        // Guard and knights come after the bodies their command posts are built from, and guard
        // before knights so knights can stand beside it.
        int Rank(OpeningGroup g) =>
            g == gate ? 0
            : Melee(g.Role) ? 1
            : g.Role == OpeningRole.Archers ? 2
            : g.Role == OpeningRole.Guard ? 3
            : g.Role == OpeningRole.Knights ? 4
            : 5;
        // Within one priority larger groups choose first, and slot breaks ties, so the order is
        // fully determined.
        var ordered = order.OrderBy(Rank).ThenByDescending(g => g.Men).ThenBy(g => g.Slot).ToList();

        (List<SiegePlacement> Placements, List<int> Unplaced) Attempt(
            float gap, Action<int, string, SiegePlacementRejection> report)
        {
            // Each attempt starts from the fixed obstacles only, so placements from an earlier
            // attempt never carry over.
            var reservations = new List<SiegeFootprint>(fixedReservations);
            var placements = new List<SiegePlacement>();
            var unplaced = new List<int>();
            // use counts groups placed per anchor, for ordering and for the one-group limit on
            // archer posts; placedAt remembers each slot's anchor so command posts can inherit its
            // boundary.
            var use = new Dictionary<SiegeAnchor, int>();
            var placedAt = new Dictionary<int, SiegeAnchor>();
            foreach (var group in ordered)
            {
                // An invalid per-group spacing throws in the middle of an attempt rather than
                // leaving the group unplaced.
                var groupSpacing = spacingFor?.Invoke(group) ?? spacing;
                if (!ValidSpacing(groupSpacing))
                    throw new ArgumentException("Every group's spacing must be finite positive metres.", nameof(spacingFor));
                // The gate group may fall back to lane posts; other melee take lanes, archers
                // archer posts, while guard, knights and any other role have no post kinds and
                // reach only command posts and reserve anchors.
                var kinds = group == gate ? new[] { SiegeAnchorKind.Gate, SiegeAnchorKind.Lane }
                    : Melee(group.Role) ? new[] { SiegeAnchorKind.Lane }
                    : group.Role == OpeningRole.Archers ? new[] { SiegeAnchorKind.Archers }
                    : Array.Empty<SiegeAnchorKind>();
                // Objective posts before plain ones; an archer post holds one group, other posts
                // prefer the least used.
                IEnumerable<SiegeAnchor> Posts(bool objective) => kinds.SelectMany(kind => areas
                    .Where(a => a.Kind == kind && AtObjective(a) == objective)
                    .Where(a => a.Kind != SiegeAnchorKind.Archers || !use.ContainsKey(a))
                    .OrderBy(a => use.TryGetValue(a, out var used) ? used : 0));
                // Every group, whatever its role, falls back to all reserve anchors after its own
                // posts. Posts is lazy, so the use counts it reads reflect the groups placed
                // before this one.
                var candidates = Posts(true).Concat(Posts(false))
                    .Concat(areas.Where(a => a.Kind == SiegeAnchorKind.Reserve));

                SiegePlacement placement = null;
                // Guard and knights try command posts first; these placements get Reserve duty and
                // add nothing to use.
                foreach (var (area, companion) in CommandAreas(group, placements, placedAt))
                {
                    // faceIt is false here, so the formation keeps the post's forward instead of
                    // turning toward its objective.
                    var found = FindNear(group, area, groupSpacing, projectAndValidate, reservations, report,
                        gap, maximumRanks, false, companion);
                    if (found != null)
                    {
                        placement = new SiegePlacement(group.Slot, group.Role, SiegeDuty.Reserve, area.Name, found,
                            NativeWidth(found, groupSpacing), groupSpacing);
                        placedAt[group.Slot] = area;
                        break;
                    }
                }
                foreach (var area in placement == null ? candidates : Enumerable.Empty<SiegeAnchor>())
                {
                    // Shield-wall spacing replaces the group's own only for foot and levies at
                    // objective posts; the placement records whichever spacing was used.
                    var areaSpacing = AtObjective(area) && shieldWall != null
                        && (group.Role == OpeningRole.Foot || group.Role == OpeningRole.Levies)
                            ? shieldWall
                            : groupSpacing;
                    // Objective posts search outward from the objective; plain posts walk Find's
                    // fixed lattice.
                    var found = AtObjective(area)
                        ? FindNear(group, area, areaSpacing, projectAndValidate, reservations, report, gap, maximumRanks, true, null)
                        : Find(group, area, areaSpacing, projectAndValidate, reservations, report, gap, maximumRanks);
                    if (found != null)
                    {
                        placement = new SiegePlacement(group.Slot, group.Role, DutyAt(area.Kind), area.Name, found,
                            NativeWidth(found, areaSpacing), areaSpacing);
                        // Counted only on success, so a post that failed for one group stays least
                        // used for the next.
                        use[area] = (use.TryGetValue(area, out var count) ? count : 0) + 1;
                        placedAt[group.Slot] = area;
                        break;
                    }
                }
                // A placed footprint becomes a reservation at once, so later groups in this
                // attempt must keep clear of it.
                if (placement == null)
                    unplaced.Add(group.Slot);
                else
                {
                    placements.Add(placement);
                    reservations.Add(placement.Footprint);
                }
            }
            return (placements, unplaced);
        }

        // Try a spread-out layout first, then the minimum clearance.
        var attempt = Attempt(SpreadGap, rejected);
        // The retry rebuilds every placement at MinimumGap, not just the leftovers.
        if (attempt.Unplaced.Count > 0) attempt = Attempt(MinimumGap, rejected);
        // Packing runs only when some reserve anchor carries a valid boundary; otherwise the plan
        // keeps its leftovers.
        if (attempt.Unplaced.Count > 0
            && areas.Any(a => a.Kind == SiegeAnchorKind.Reserve && (a.Boundary?.IsValid ?? false)))
        {
            // Pack only the stragglers into the camp around the posts already taken; failing that,
            // pack every group into the camp.
            if (attempt.Placements.Count > 0)
            {
                // Stragglers are packed around the attempt's footprints, and the placements are
                // passed along so knights can find a guard placed earlier.
                var packed = PackCamp(order.Where(g => attempt.Unplaced.Contains(g.Slot)).ToList(), areas,
                    fixedReservations.Concat(attempt.Placements.Select(p => p.Footprint)).ToList(),
                    projectAndValidate, spacing, spacingFor, rejected, maximumRanks, attempt.Placements);
                // On success both sets are merged by slot; the gate slot still comes from the
                // attempt.
                if (packed is not null)
                    return new SiegeDeploymentPlan(true, attempt.Placements.Concat(packed.Places)
                            .OrderBy(p => p.Slot).ToArray(),
                        Array.Empty<int>(), attempt.Placements.FirstOrDefault(p => p.Duty == SiegeDuty.GateAssault)?.Slot);
            }
            // If the stragglers alone cannot be packed, every group is repacked into the camps
            // from scratch; that plan has Reserve duty throughout and no gate slot.
            var fallback = PackCamp(order, areas, fixedReservations, projectAndValidate, spacing,
                spacingFor, rejected, maximumRanks);
            if (fallback is not null) return fallback;
        }
        // Leftover slots are reported in ascending order beside whatever was placed.
        return new SiegeDeploymentPlan(true,
            attempt.Placements.OrderBy(p => p.Slot).ToArray(),
            attempt.Unplaced.OrderBy(s => s).ToArray(),
            attempt.Placements.FirstOrDefault(p => p.Duty == SiegeDuty.GateAssault)?.Slot);
    }

    /// <summary>
    /// Tries each shape across the area's lateral and depth lattice, returning the first projected
    /// footprint that keeps its size and stays clear of every reservation. A shape wider than the area
    /// is skipped.
    /// </summary>
    static SiegeFootprint Find(OpeningGroup group, SiegeAnchor area, OpeningSpacing spacing,
        Func<SiegeFootprint, SiegeFootprint> projectAndValidate, List<SiegeFootprint> reservations,
        Action<int, string, SiegePlacementRejection> rejected, float gap = SpreadGap,
        int? maximumRanks = null)
    {
        // Shapes come in preference order, so the first shape that fits anywhere wins over later
        // shapes that might also fit.
        foreach (var shape in Shapes(group, spacing, maximumRanks))
        {
            if (shape.width > area.Width)
            {
                rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.TooWide);
                // Narrower shapes may still fit.
                continue;
            }
            // Adjacent centres sit one shape width plus gap plus 0.05 apart, so neighbouring
            // formations keep at least gap between them.
            var step = shape.width + gap + 0.05f;
            // available is how far the centre may shift sideways and stay within the area.
            // Example: area 50, shape 10, gap 10 give step 20.05 and available 19.95, so no whole
            // step fits and the centres are 0, 19.95 and −19.95.
            var available = Math.Max(0, (area.Width - shape.width) / 2 - 0.05f);
            var maxLateralStep = Math.Min(MaximumRows, (int)(available / step));
            var centres = new List<float> { 0f };
            for (var i = 1; i <= maxLateralStep; ++i) { centres.Add(i * step); centres.Add(-i * step); }
            // The two extreme offsets are added unless a lattice centre already lies within 0.01
            // of them.
            if (available > 0.01f)
            {
                if (!centres.Any(c => Math.Abs(c - available) < 0.01f)) centres.Add(available);
                if (!centres.Any(c => Math.Abs(c + available) < 0.01f)) centres.Add(-available);
            }
            for (var row = 0; row < MaximumRows; row++)
            {
                // Reserve anchors alternate around the anchor row, 0, +1, −1, +2, −2, +3, −3, +4
                // in row units; other anchors step one way only, 0 to 7. A row unit is the shape
                // depth plus gap plus 0.05.
                var depth = (area.Kind == SiegeAnchorKind.Reserve
                        ? row == 0 ? 0 : row % 2 == 1 ? (row + 1) / 2 : -(row / 2)
                        : row)
                    * (shape.depth + gap + 0.05f);
                foreach (var centre in centres)
                {
                    var start = new SiegeFootprint(area.Front, area.Forward, shape.width, shape.depth)
                    {
                        Spacing = spacing,
                        PositionMargin = PositionMargin(spacing),
                    };
                    // The candidate keeps the area's facing; only its front moves, to the lattice
                    // offset via PointAt.
                    var desired = start with { Front = start.PointAt(centre, depth) };
                    // This overlap test runs before projection, so occupied spots cost no call to
                    // projectAndValidate.
                    if (reservations.Any(r => desired.Overlaps(r, gap)))
                    {
                        rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.Occupied);
                        continue;
                    }

                    // The callback may refuse the ground with null or return a moved footprint; a
                    // result resized by more than 0.01 is refused, and the overlap test is
                    // repeated on the moved footprint.
                    var actual = projectAndValidate(desired);
                    if (actual == null)
                        rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.Ground);
                    else if (!ValidFootprint(actual)
                        || Math.Abs(actual.Width - desired.Width) > 0.01f
                        || Math.Abs(actual.Depth - desired.Depth) > 0.01f)
                        rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.InvalidProjection);
                    else if (reservations.Any(r => actual.Overlaps(r, gap)))
                        rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.ProjectedCollision);
                    else return actual with
                    {
                        // Keep the deployer's own spacing and margin on the projected result.
                        Spacing = spacing,
                        PositionMargin = desired.PositionMargin,
                    };
                }
            }
        }
        // Null once every shape has failed at every lattice spot, each failure already reported.
        return null;
    }

    /// <summary>Command posts for a guard or knights: beside an already placed guard (knights only), then
    /// behind the placed centre body. Each post keeps the boundary of the ground its source body holds;
    /// the guard's footprint is returned as the companion of the post beside it.</summary>
    private static IEnumerable<(SiegeAnchor area, SiegeFootprint companion)> CommandAreas(
        OpeningGroup group,
        IReadOnlyList<SiegePlacement> places,
        IReadOnlyDictionary<int, SiegeAnchor> placedAt)
    {
        // Only guard and knights have command posts; every other role gets an empty sequence.
        if (group.Role != OpeningRole.Guard && group.Role != OpeningRole.Knights) yield break;

        // Knights look for the first guard placed so far; a guard is never offered a beside post.
        var companion = group.Role == OpeningRole.Knights
            ? places.FirstOrDefault(p => p.Role == OpeningRole.Guard)
            : null;
        // The beside post exists only when the guard's own anchor has a valid boundary, since
        // FindNear searches inside it; its objective is the guard's front.
        if (companion != null && placedAt.TryGetValue(companion.Slot, out var guardArea)
            && (guardArea.Boundary?.IsValid ?? false))
            yield return (new SiegeAnchor(BesideTheGuard, SiegeAnchorKind.Reserve,
                    companion.Footprint.Front, companion.Footprint.Forward,
                    companion.Footprint.Width) {
                        Objective = companion.Footprint.Front, Boundary = guardArea.Boundary
                    },
                    companion.Footprint);

        // The source must stand on an anchor with a valid boundary; reserve bodies are preferred,
        // then lane assaults, then others, then the largest footprint area, and guard and knights
        // are never sources.
        var source = places
            .Where(p => placedAt.TryGetValue(p.Slot, out var a) && (a.Boundary?.IsValid ?? false))
            .OrderBy(p => p.Duty == SiegeDuty.Reserve ? 0 : p.Duty == SiegeDuty.LaneAssault ? 1 : 2)
            .ThenByDescending(p => p.Footprint.Width * p.Footprint.Depth)
            .FirstOrDefault(p => p.Role != OpeningRole.Guard && p.Role != OpeningRole.Knights);
        if (source is not null && placedAt.TryGetValue(source.Slot, out var sourceArea) && (sourceArea.Boundary?.IsValid ?? false))
        {
            // The post sits on the source's centre line at its depth plus 15 along the footprint's
            // depth axis.
            var focus = source.Footprint.PointAt(0, source.Footprint.Depth + CommandBehind);
            var area = new SiegeAnchor(BehindTheCentre, SiegeAnchorKind.Reserve, focus,
                    source.Footprint.Forward, source.Footprint.Width)
                { Objective = focus, Boundary = sourceArea.Boundary };
            // No companion, so every reservation, the source body included, needs the full gap.
            yield return (area, null);
        }
    }

    /// <summary>Tries a lattice of fronts nearest the area's objective, inside the fronts its boundary
    /// admits for each shape. A companion footprint needs only the minimum clearance.</summary>
    private static SiegeFootprint FindNear(OpeningGroup group, SiegeAnchor area, OpeningSpacing spacing,
        Func<SiegeFootprint, SiegeFootprint> projectAndValidate, List<SiegeFootprint> reservations,
        Action<int, string, SiegePlacementRejection> rejected, float gap, int? maximumRanks,
        bool faceIt = true, SiegeFootprint companion = null)
    {
        // Assumes the area carries an objective and a boundary, as AtObjective posts and both
        // command posts do.
        var boundary = area.Boundary;
        var target = area.Objective!.Value;
        var nearest = boundary.Nearest(target);
        // With faceIt, the formation faces from the nearest boundary point toward the objective
        // when that point is over 1 m away (squared distance above 1); otherwise it keeps the
        // area's forward.
        var away = Subtract(target, nearest);
        var forward = faceIt && Dot(away, away) > 1f ? Normalise(away) : Normalise(area.Forward);
        var left = (-forward.Item2, forward.Item1);
        // The companion needs only 2 m, so knights can close up on the guard even during the
        // spread attempt.
        float Clearance(SiegeFootprint r) => ReferenceEquals(r, companion) ? 2f : gap;
        foreach (var shape in Shapes(group, spacing, maximumRanks))
        {
            // Each shape gets its own feasible region of fronts; an empty region is reported as
            // TooWide.
            var feasible = new SiegeBoundary(FeasibleFronts(boundary, forward, shape.width, shape.depth));
            if (!feasible.IsValid)
            {
                rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.TooWide);
                continue;
            }
            (float x, float z) centre = feasible.Nearest(target);
            var points = new List<(float x, float z)>();
            for (var row = 0; row <= NearRows; row++)
            for (var i = -NearColumns; i <= NearColumns; i++)
            {
                var point = (centre.x + (left.Item1 * i - forward.Item1 * row) * NearStep,
                    centre.z + (left.Item2 * i - forward.Item2 * row) * NearStep);
                if (feasible.Contains(point)) points.Add(point);
            }
            var probes = 0;
            // Points are tried nearest the objective first, by squared distance.
            var ordered = points.OrderBy(point => Dot(Subtract(point, target), Subtract(point, target)));
            foreach (var point in ordered)
            {
                var desired = new SiegeFootprint(point, forward, shape.width, shape.depth)
                {
                    Spacing = spacing,
                    PositionMargin = PositionMargin(spacing),
                };
                // Spots rejected here do not consume probes.
                if (reservations.Any(r => desired.Overlaps(r, Clearance(r))))
                {
                    rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.Occupied);
                    continue;
                }
                // After 136 projections this shape is abandoned and the next shape tried.
                if (++probes > NearProbes) break;
                var actual = projectAndValidate(desired);
                if (actual == null)
                    rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.Ground);
                else if (!ValidFootprint(actual)
                    || Math.Abs(actual.Width - desired.Width) > 0.01f
                    || Math.Abs(actual.Depth - desired.Depth) > 0.01f)
                    rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.InvalidProjection);
                else if (reservations.Any(r => actual.Overlaps(r, Clearance(r))))
                    rejected?.Invoke(group.Slot, area.Name, SiegePlacementRejection.ProjectedCollision);
                else return actual with { Spacing = spacing, PositionMargin = desired.PositionMargin };
            }
        }
        // Null after every shape has failed or used up its probes.
        return null;
    }

    /// <summary>
    /// Candidate (width, depth) footprints for a group: the file counts for rank counts nearest the
    /// line aspect first, then the widest front the group's own width allows, then every other
    /// whole-file count. Each file count is returned once.
    /// </summary>
    static IEnumerable<(float width, float depth)> Shapes(
        OpeningGroup group,
        OpeningSpacing spacing,
        int? maximumRanks = null)
    {
        // Minimum files is the floor of √men, at least 1, so 150 men need 12 files.
        int minimumFiles = MinimumFiles(group.Men);
        // returned dedupes file counts, since the three candidate sources overlap.
        var returned = new HashSet<int>();
        var margin = PositionMargin(spacing);
        // widestFiles is how many files the group's own width holds at this spacing, clamped
        // between minimumFiles and men; without a positive width it is just minimumFiles.
        var widestFiles = Positive(group.Width)
            ? Math.Max(minimumFiles, (int)Math.Min(group.Men,
                Math.Floor(Math.Max(0, group.Width - spacing.Diameter) / spacing.File) + 1))
            : minimumFiles;
        // Preferred rank count is √(men/6), rounded and clamped to 1–8: 150 men give 5, 600 men
        // give 10, clamped to 8.
        var line = Math.Max(1, Math.Min(MaximumRows, (int)Math.Round(Math.Sqrt(group.Men / LineAspect))));
        // Rank counts 1–8 are ordered by distance from the preferred count, deeper first on ties,
        // then turned into files: for 150 men ranks 5, 6, 4, 7, 3, 8, 2, 1 give 30, 25, 38, 22,
        // 50, 19, 75, 150. The last source, ranks 1 to 13, adds 17, 15, 14, 13 and 12.
        var candidates = (from ranks in Enumerable.Range(1, MaximumRows)
                    orderby Math.Abs(ranks - line), ranks descending
                    select Ceiling(@group.Men, ranks))
            .Concat(new[] { widestFiles })
            .Concat(Enumerable.Range(1, Ceiling(group.Men, minimumFiles))
                .Select(ranks => Ceiling(group.Men, ranks)));
        foreach (var f in candidates)
        {
            // Counts below the minimum are skipped, as are repeats.
            if (f < minimumFiles || !returned.Add(f)) continue;

            // Ranks are recomputed from the files, so 38 files for 150 men give 4 ranks.
            var ranks = Ceiling(group.Men, f);
            // A command ceiling, when supplied, bounds the whole order's depth.
            if (ranks > maximumRanks) continue;
            // Width runs from the outer edges of the end files, plus one extra file when there is
            // more than one rank and a margin each side; depth likewise from ranks. With file and
            // rank 1 and diameter 0.5, 30 files by 5 ranks measure 30.9125 by 4.9125.
            yield return ((f - 1) * spacing.File + spacing.Diameter
                + (ranks > 1 ? spacing.File : 0f) + 2 * margin,
                (ranks - 1) * spacing.Rank + spacing.Diameter + 2 * margin);
        }
    }

    /// <summary>
    /// Bounded backtracking search that packs groups into the valid camp boundaries, clear of the
    /// occupied ground and of each other. Returns null when no packing is found within the probe and
    /// node caps.
    /// </summary>
    static SiegeDeploymentPlan PackCamp(
        IReadOnlyList<OpeningGroup> groups,
        IReadOnlyList<SiegeAnchor> areas,
        IReadOnlyList<SiegeFootprint> occupied,
        Func<SiegeFootprint, SiegeFootprint> project,
        OpeningSpacing spacing,
        Func<OpeningGroup, OpeningSpacing> spacingFor,
        Action<int, string, SiegePlacementRejection> rejected,
        int? maximumRanks,
        IReadOnlyList<SiegePlacement> placedBefore = null)
    {
        // One anchor is kept per distinct boundary, so several strips of one camp count as a
        // single camp.
        var camps = areas
            .Where(a => a.Kind == SiegeAnchorKind.Reserve && (a.Boundary?.IsValid ?? false))
            .GroupBy(a => a.Boundary).Select(g => g.First()).ToArray();
        // Null when no anchor has a valid boundary to pack into.
        if (camps.Length == 0) return null;
        // Knights go last, so they can stand beside a guard already packed.
        var order = groups
            .OrderBy(g => g.Role == OpeningRole.Knights ? 1 : 0).ThenByDescending(g => g.Men).ThenBy(g => g.Slot).ToArray();
        // reservations and placements act as stacks: each choice pushes onto both and backtracking
        // pops them.
        var reservations = new List<SiegeFootprint>(occupied);
        var placements = new List<SiegePlacement>();
        // cache maps a desired footprint to its projection, or to null for a refusal, so
        // revisiting a candidate after backtracking costs no probe.
        var cache = new Dictionary<SiegeFootprint, SiegeFootprint>();
        var probes = 0;
        var nodes = 0;
        // Places order[at] and recurses on the next group; true once every group is placed.
        bool Search(int at)
        {
            if (at == order.Length) return true;
            // Node and probe budgets are shared by the whole search, so once either is spent every
            // pending branch fails.
            if (++nodes > MaximumPackingNodes || probes >= MaximumPackingProbes) return false;
            var group = order[at];
            var groupSpacing = spacingFor?.Invoke(group) ?? spacing;
            // For knights, the first guard among this search's placements or those placed before;
            // its footprint anchors three beside spots.
            var excluded = group.Role == OpeningRole.Knights
                ? placements.Concat(placedBefore ?? Array.Empty<SiegePlacement>())
                    .FirstOrDefault(p => p.Role == OpeningRole.Guard) : null;
            if (excluded != null)
            {
                foreach (var shape in Shapes(group, groupSpacing, maximumRanks))
                {
                    var guard = excluded.Footprint;
                    // The side offset puts the knights' centre half of both widths plus MinimumGap
                    // and StepSlack from the guard's centre line; the third spot sits the guard's
                    // depth plus the same clearance along its depth axis.
                    var side = guard.Width / 2 + MinimumGap + StepSlack + shape.width / 2;
                    var points = new[] { guard.PointAt(side, 0), guard.PointAt(-side, 0),
                        guard.PointAt(0, guard.Depth + MinimumGap + StepSlack) };
                    for (var po = 0; po < points.Length; po++)
                    {
                        var desired = new SiegeFootprint(points[po], guard.Forward, shape.width, shape.depth)
                        {
                            Spacing = groupSpacing,
                            PositionMargin = PositionMargin(groupSpacing),
                        };
                        if (reservations.Any(r => desired.Overlaps(r, MinimumGap))) continue;
                        if (!cache.TryGetValue(desired, out var projected))
                        {
                            // A cache miss needs a probe; once the budget is spent this node
                            // fails.
                            if (probes >= MaximumPackingProbes) return false;
                            ++probes;
                            projected = project(desired);
                            if (projected == null) rejected?.Invoke(group.Slot, BesideTheGuard, SiegePlacementRejection.Ground);
                            else if (!ValidFootprint(projected)
                                || Math.Abs(projected.Width - desired.Width) > 0.01f
                                || Math.Abs(projected.Depth - desired.Depth) > 0.01f
                                || !camps.Any(c => projected.Corners.All(c.Boundary.Contains)))
                            {
                                rejected?.Invoke(group.Slot, BesideTheGuard, SiegePlacementRejection.InvalidProjection);
                                projected = null;
                            }
                            if (projected != null) projected = projected with
                            {
                                Spacing = groupSpacing, PositionMargin = desired.PositionMargin,
                            };
                            cache[desired] = projected;
                        }
                        // A cached projection is rechecked against the current reservations, which
                        // may have changed since it was cached.
                        if (projected == null || reservations.Any(r => projected.Overlaps(r, MinimumGap))) continue;
                        placements.Add(new SiegePlacement(group.Slot, group.Role, SiegeDuty.Reserve,
                            BesideTheGuard + " packed", projected, NativeWidth(projected, groupSpacing), groupSpacing));
                        reservations.Add(projected);
                        // If the deeper search fails the push is undone and the next spot tried;
                        // when none work, the knights fall through to the ordinary camp search
                        // below.
                        if (Search(at + 1)) return true;
                        reservations.RemoveAt(reservations.Count - 1);
                        placements.RemoveAt(placements.Count - 1);
                    }
                }
            }
            // A channel is one camp, one facing and one shape whose feasible region is a polygon;
            // its fronts are built against the reservations as they stand at this node.
            var channels = new List<PackingChannel>();
            foreach (var area in camps)
                foreach (var forward in Facings(area))
                    foreach (var shape in Shapes(group, groupSpacing, maximumRanks))
                    {
                        var front = FeasibleFronts(area.Boundary, forward, shape.width, shape.depth);
                        if (front.Count >= 3) channels.Add(new PackingChannel(area, forward, shape.width, shape.depth,
                            CandidateFronts(front, forward, shape.width, shape.depth, reservations)));
                    }
            var successfulAlternatives = 0;
            var attempts = 0;
            var widest = channels.Count == 0 ? 0 : channels.Max(c => c.Fronts.Count);
            // Round-robin the tiers across every feasible channel.
            for (var tier = 0; tier < widest && successfulAlternatives < MaximumAlternatives; tier++)
                for (var channel = 0; channel < channels.Count; channel++)
                {
                    // Tier t of channel c uses front (t + c) mod count, so channels start on
                    // different fronts yet each front of a channel comes up once across its tiers.
                    var item = channels[channel];
                    // A channel with fewer fronts drops out of later tiers; once the node budget
                    // is passed the rest are skipped.
                    if (tier >= item.Fronts.Count || nodes > MaximumPackingNodes) continue;
                    // Rotate the front order independently between channels.
                    var shape = (tier + channel) % item.Fronts.Count;
                    var desired = new SiegeFootprint(item.Fronts[shape], item.Forward, item.Width, item.Depth)
                    {
                        Spacing = groupSpacing,
                        PositionMargin = PositionMargin(groupSpacing),
                    };
                    if (reservations.Any(r => desired.Overlaps(r, MinimumGap))) continue;
                    if (!cache.TryGetValue(desired, out var actual))
                    {
                        // Fresh projections are capped per node, 768 for the first group and 128
                        // for later ones; reaching that cap or the global probe budget fails the
                        // node.
                        if (probes >= MaximumPackingProbes || attempts >= (at == 0 ? 768 : 128))
                            return false;
                        ++probes;
                        ++attempts;
                        actual = project(desired);
                        if (actual == null)
                            rejected?.Invoke(group.Slot, item.Area.Name, SiegePlacementRejection.Ground);
                        else if (!ValidFootprint(actual) || Math.Abs(actual.Width - desired.Width) > 0.01f
                            || Math.Abs(actual.Depth - desired.Depth) > 0.01f
                            || !actual.Corners.All(item.Area.Boundary.Contains))
                        {
                            rejected?.Invoke(group.Slot, item.Area.Name, SiegePlacementRejection.InvalidProjection);
                            actual = null;
                        }
                        if (actual != null) actual = actual with
                        {
                            Spacing = groupSpacing,
                            PositionMargin = desired.PositionMargin,
                        };
                        cache[desired] = actual;
                    }
                    if (actual == null || reservations.Any(r => actual.Overlaps(r, MinimumGap))) continue;
                    // Every accepted placement counts, whether or not the deeper search then
                    // succeeds; after 24 this node stops trying alternatives.
                    ++successfulAlternatives;
                    placements.Add(new SiegePlacement(group.Slot, group.Role, SiegeDuty.Reserve,
                        $"{item.Area.Name} packed", actual, NativeWidth(actual, groupSpacing), groupSpacing));
                    reservations.Add(actual);
                    if (Search(at + 1)) return true;
                    reservations.RemoveAt(reservations.Count - 1);
                    placements.RemoveAt(placements.Count - 1);
                    if (successfulAlternatives >= MaximumAlternatives) break;
                }
            return false;
        }
        // The packed plan has no unplaced slots and no gate slot; a failed search gives null.
        return Search(0) ? new SiegeDeploymentPlan(true,
            placements.OrderBy(p => p.Slot).ToArray(), Array.Empty<int>(), null) : null;
    }

    /// <summary>
    /// One packing option: a camp, a facing, a shape and that shape's candidate fronts in search
    /// order.
    /// </summary>
    sealed record PackingChannel(
        SiegeAnchor Area,
        (float x, float z) Forward,
        float Width,
        float Depth,
        IReadOnlyList<(float x, float z)> Fronts);

    /// <summary>
    /// Directions worth trying in a camp: the area's forward, each edge's normal and direction, and
    /// forward rotated in 15° steps up to 90°. Each is flipped into forward's half-plane and
    /// dropped when within about 1.1° of one kept (dot above 0.9998); the result is sorted closest
    /// to forward first.
    /// </summary>
    static IReadOnlyList<(float x, float z)> Facings(SiegeAnchor area)
    {
        var forward = Normalise(area.Forward);
        var result = new List<(float x, float z)> { forward };
        var points = area.Boundary.Points;
        for (var i = 0; i < points.Count; i++)
        {
            var edge = Subtract(points[(i + 1) % points.Count], points[i]);
            AddFacing((-edge.Item2, edge.Item1));
            AddFacing(edge);
        }
        foreach (var degrees in new[] { 15, -15, 30, -30, 45, -45, 60, -60, 75, -75, 90f })
        {
            var radians = degrees * Math.PI / 180;
            AddFacing(((float)(forward.x * Math.Cos(radians) - forward.z * Math.Sin(radians)),
                (float)(forward.x * Math.Sin(radians) + forward.z * Math.Cos(radians))));
        }
        return result.OrderByDescending(d => Dot(d, forward)).ToList();

        void AddFacing((float x, float z) value)
        {
            var direction = Normalise(value);
            // A facing opposite to forward is flipped, so an edge and its reverse yield one
            // candidate, not two.
            if (Dot(direction, forward) < 0) direction = (-direction.x, -direction.z);
            if (!result.Any(d => Dot(d, direction) > 0.9998f)) result.Add(direction);
        }
    }

    /// <summary>Clips the boundary to the fronts from which a footprint of this width and depth, facing
    /// forward, stays inside it.
    /// </summary>
    static IReadOnlyList<(float x, float z)> FeasibleFronts(
        SiegeBoundary boundary,
        (float x, float z) forward,
        float width,
        float depth)
    {
        IReadOnlyList<(float x, float z)> points = boundary.Points;
        var polygon = points.ToList();
        var left = (-forward.Item2, forward.Item1);
        // Each boundary edge in turn clips the running polygon; the loop stops once nothing is
        // left, and an empty result means the shape fits nowhere.
        for (var i = 0; i < points.Count && polygon.Count > 0; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            // Edge normal, oriented inward for a clockwise polygon.
            var inside = (a.z - b.z, b.x - a.x);
            // How far the footprint reaches toward this edge from its front: half the width scaled
            // by the normal's sideways share, plus the depth only where the normal has a positive
            // forward share. Both are in units of the unnormalised normal.
            var margin = Math.Abs(Dot(inside, left)) * width / 2f
                + Math.Max(0, Dot(inside, forward) * depth);
            // limit shifts the edge line inward by that margin plus StepSlack, the slack scaled by
            // the normal's length to stay in the same units.
            var limit = Dot(inside, a) + margin + StepSlack * (float)Math.Sqrt(Dot(inside, inside));

            var clipped = new List<(float x, float z)>();
            var previous = polygon[polygon.Count - 1];
            var previousValue = Dot(inside, previous) - limit;
            foreach (var current in polygon)
            {
                var currentValue = Dot(inside, current) - limit;
                // Where consecutive vertices fall on opposite sides of the shifted line, the
                // crossing at t = previous / (previous − current) is kept, as is every vertex on
                // the inner side.
                if ((previousValue >= 0) != (currentValue >= 0))
                {
                    var t = previousValue / (previousValue - currentValue);
                    clipped.Add((previous.x + t * (current.x - previous.x), previous.z + t * (current.z - previous.z)));
                }
                if (currentValue >= 0) clipped.Add(current);
                previous = current;
                previousValue = currentValue;
            }
            polygon = clipped;
        }
        return polygon;
    }

    /// <summary>
    /// A deterministic lattice of fronts inside a feasible polygon: its centre, points near its
    /// vertices, fronts just clear of each reservation, points along its edges and a grid, each once.
    /// The same polygon and reservations always return the same fronts in the same order.
    /// </summary>
    static IReadOnlyList<(float x, float z)> CandidateFronts(
        IReadOnlyList<(float x, float z)> polygon,
        (float x, float z) forward,
        float width,
        float depth,
        IReadOnlyList<SiegeFootprint> reservations)
    {
        // Fronts are generated in a fixed priority order, and PackCamp's tiers follow it, so
        // earlier fronts are tried first.
        var left = (-forward.Item2, forward.Item1);
        (float x, float z) centre = (polygon.Average(p => p.x), polygon.Average(p => p.z));
        var boundary = new SiegeBoundary(polygon);
        var candidates = new List<(float x, float z)>();
        var seen = new HashSet<(int, int)>();
        // Add keeps only points inside the polygon and drops any that round to the same centimetre
        // as one already kept.
        void Add((float x, float z) point)
        {
            if (!boundary.Contains(point)) return;
            if (seen.Add(((int)Math.Round(point.x * 100), (int)Math.Round(point.z * 100))))
                candidates.Add(point);
        }
        // At turns across and ahead coordinates in the forward frame, measured from the world
        // origin, back into a world point.
        void At(float across, float ahead) =>
            Add((across * left.Item1 + ahead * forward.Item1, across * left.Item2 + ahead * forward.Item2));
        Add(centre);
        // Vertices are pulled 1% toward the centre, so corners are sampled just inside the region.
        foreach (var p in polygon)
            Add((p.x * 0.99f + centre.x * 0.01f, p.z * 0.99f + centre.z * 0.01f));

        // Across and ahead values of every vertex and the centre, paired below with each
        // reservation's clearance lines.
        var acrossValues = polygon.Select(p => Dot(p, left)).Append(Dot(centre, left)).ToArray();
        var aheadValues = polygon.Select(p => Dot(p, forward)).Append(Dot(centre, forward)).ToArray();
        // Fronts just clear of each reservation's sides, front and rear.
        foreach (var footprint in reservations)
        {
            var corners = footprint.Corners;
            // Lateral lines where the footprint's side, half its width from the front, clears the
            // reservation by MinimumGap plus 0.01.
            var supportAcross = new[]
            {
                corners.Min(p => Dot(p, left)) - width / 2 - MinimumGap - 0.01f,
                corners.Max(p => Dot(p, left)) + width / 2 + MinimumGap + 0.01f,
            };
            // Ahead lines: the reservation's smallest ahead value less MinimumGap and 0.01, and
            // its largest plus the footprint's depth, MinimumGap and 0.01.
            var supportAhead = new[]
            {
                corners.Min(p => Dot(p, forward)) - MinimumGap - 0.01f,
                corners.Max(p => Dot(p, forward)) + depth + MinimumGap + 0.01f,
            };
            // Each lateral line is paired with every vertex ahead value and both ahead lines, and
            // each ahead line with every vertex across value.
            foreach (var across in supportAcross)
            {
                foreach (var ahead in aheadValues)
                    At(across, ahead);
                foreach (var ahead in supportAhead)
                    At(across, ahead);
            }
            foreach (var ahead in supportAhead)
            foreach (var across in acrossValues)
                At(across, ahead);
        }
        // A shallow or compact region can otherwise have no interior sample at all.
        for (var i = 0; i < polygon.Count; i++)
        foreach (var fraction in new[] { 0.5f, 0.25f, 0.75f })
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            Add((current.x + fraction * (next.x - current.x), current.z + fraction * (next.z - current.z)));
        }
        // The grid spans the polygon's bounding box in world x and z, not the forward frame.
        var minimumAcross = polygon.Min(p => p.x);
        var maximumAcross = polygon.Max(p => p.x);
        var minimumAhead = polygon.Min(p => p.z);
        var maximumAhead = polygon.Max(p => p.z);
        // Spacing aims at about 128 grid points over the box, never closer than 2 m: a 100 by 60
        // box gives √(6000/128) ≈ 6.85 m.
        var spacing = Math.Max(2f, (float)Math.Sqrt((maximumAcross - minimumAcross)
            * (maximumAhead - minimumAhead) / 128f));
        for (var ahead = minimumAhead; ahead <= maximumAhead; ahead += spacing)
        for (var across = minimumAcross; across <= maximumAcross; across += spacing)
            Add((across, ahead));
        return candidates;
    }

    /// <summary>
    /// Floor of √men, at least 1: 150 gives 12, 3 gives 1.
    /// </summary>
    static int MinimumFiles(int men) => Math.Max(1, (int)Math.Sqrt(men));

    /// <summary>
    /// Grows with the gap between a man's diameter and the file spacing, and is zero once the
    /// diameter reaches the file: file 1, diameter 0.5 give 0.5 × 0.5 × 0.825 = 0.20625.
    /// </summary>
    static float PositionMargin(OpeningSpacing spacing) =>
        Math.Max(0f, spacing.File - spacing.Diameter)
        * spacing.Diameter * 0.75f * 1.1f;
    /// <summary>
    /// Inverts Shapes' width: removes both margins and, when the depth holds more than one rank,
    /// the extra file; 30.9125 by 4.9125 with the example spacing give 29.5.
    /// </summary>
    static float NativeWidth(SiegeFootprint footprint, OpeningSpacing spacing) =>
        footprint.Width - 2 * footprint.PositionMargin
        - (footprint.Depth - 2 * footprint.PositionMargin > spacing.Diameter + 0.001f ? spacing.File : 0f);
    static bool ValidSpacing(OpeningSpacing spacing) => spacing != null && Positive(spacing.File)
        && Positive(spacing.Rank) && Positive(spacing.Diameter);
    static (float x, float z) Normalise((float x, float z) direction)
    {
        var length = (float)Math.Sqrt(Dot(direction, direction));
        return (direction.x / length, direction.z / length);
    }
    static float Dot((float x, float z) a, (float x, float z) b) => a.x * b.x + a.z * b.z;
    static (float x, float z) Subtract((float x, float z) a, (float x, float z) b) => (a.x - b.x, a.z - b.z);
    /// <summary>
    /// Integer ceiling of men / per for positive men: 150 and 8 give 149 / 8 + 1 = 19.
    /// </summary>
    static int Ceiling(int men, int per) => (men - 1) / per + 1;
    /// <summary>
    /// Cavalry counts as melee, so it can take lane posts and the gate, though GateGroup ranks it
    /// after levies and foot.
    /// </summary>
    static bool Melee(OpeningRole role) => role is OpeningRole.Foot or OpeningRole.Levies or OpeningRole.Cavalry;

    /// <summary>
    /// Gate, lane and archer posts give their matching duties; reserve anchors and anything else
    /// give Reserve.
    /// </summary>
    static SiegeDuty DutyAt(SiegeAnchorKind kind) => kind switch
    {
        SiegeAnchorKind.Archers => SiegeDuty.RangedSupport,
        SiegeAnchorKind.Lane => SiegeDuty.LaneAssault,
        SiegeAnchorKind.Gate => SiegeDuty.GateAssault,
        _ => SiegeDuty.Reserve,
    };

    /// <summary>
    /// An anchor is an objective post only with a finite objective and a valid boundary, the two
    /// things FindNear reads.
    /// </summary>
    static bool AtObjective(SiegeAnchor a) => a.Objective is { } p
        && Finite(p.x) && Finite(p.z) && (a.Boundary?.IsValid ?? false);

    static bool Positive(float value) => Finite(value) && value > 0;
    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Plan drops anchors failing this: null, blank name, non-positive width, near-zero forward or
    /// non-finite front.
    /// </summary>
    static bool ValidAnchor(SiegeAnchor a) => a != null && !string.IsNullOrWhiteSpace(a.Name)
        && Positive(a.Width) && ValidDirection(a.Forward) && Finite(a.Front.x) && Finite(a.Front.z);
    /// <summary>
    /// Squared length must exceed 1e-6, that is length above 0.001, computed in double.
    /// </summary>
    static bool ValidDirection((float x, float z) direction) => Finite(direction.x)
        && Finite(direction.z) && (double)direction.x * direction.x + (double)direction.z * direction.z > 1e-6;

    /// <summary>
    /// Applied to every projected footprint before it is accepted.
    /// </summary>
    static bool ValidFootprint(SiegeFootprint f) => Positive(f.Width) && Positive(f.Depth)
        && Finite(f.Front.X) && Finite(f.Front.Y) && ValidDirection(f.Forward);
}
