namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Lays a force standing in the open into its defensive array: the line, the reserve, the flank
/// guards, the archers and the horse. Only places are worked out; no body is commanded.
/// </summary>
public static class DefensiveArray
{
    /// <summary>Tactics from which a counter-attack is drawn at less than twice the enemy's
    /// estimated strength.</summary>
    public const int ReserveTactics = 30;

    /// <summary>Tactics from which two lines are seen to.</summary>
    public const int TwoLinesTactics = 40;

    /// <summary>Tactics from which the line is anchored.</summary>
    public const int AnchoredTactics = 50;

    /// <summary>Ground left between neighbouring bodies in a line.</summary>
    public const float SideGap = 6f;

    /// <summary>Front-to-back interval between standing ranks.</summary>
    public const float StandGapMetres = 4f;

    /// <summary>Ground left between the line and the rows behind it.</summary>
    public const float RowGap = 8f;

    /// <summary>Front-to-back interval between a row and the row supporting it.</summary>
    public const float SupportGapMetres = 4f;

    /// <summary>The widest a line may be before bodies are held back out of it.</summary>
    public const float MostLineMetres = 125f;

    /// <summary>Two metres of ground are allowed for every root of a regiment's men, so a line
    /// of big companies is not held to the same width as one of small ones.</summary>
    public const float LineWidthPerRootOfMen = 2f;

    /// <summary>No more than this share of the host is held back in the reserve.</summary>
    public const float MostReserveShare = 0.35f;

    /// <summary>When there are levies in the line, men-at-arms may be held back up to this share
    /// of the host.</summary>
    public const float MostBehindTheLeviesShare = 0.5f;

    /// <summary>The flank guards are turned back this many degrees from the line.</summary>
    public const float RefusedDegrees = 30f;

    public const float AnchorMetres = 15f;

    /// <summary>The farthest along the front the whole line may be moved for it to stand there.</summary>
    public const float MostAnchorShiftMetres = 90f;

    /// <summary>The step by which the line is tried along its own front.</summary>
    public const float AnchorStepMetres = 15f;

    /// <summary>How far apart the ground is tested along the line, and how far past its end a
    /// wing is tested.</summary>
    public const float LineProbeMetres = 15f;

    /// <summary>How far back refused wings stand.</summary>
    public const float WingsStandBackMetres = 30f;

    /// <summary>Fewest men for an enemy body to count as a threat.</summary>
    public const int ThreatMen = 20;

    /// <summary>A threat must be no further than this ahead of the line to count.</summary>
    public const float ThreatAheadMetres = 200f;

    /// <summary>How far inside the end of the line a threat's outer edge may stay and still count
    /// on that flank.</summary>
    public const float ThreatPastEndMetres = -5f;

    /// <summary>How often the reserve may be moved over to the threatened end.</summary>
    public const float ReserveMovesEverySeconds = 45f;

    /// <summary>
    /// The regiments as the brain sees them, our own only, each counted with the men still
    /// coming. When there is foot outside the Guard that is not champions, the champions are left
    /// out, and the Guard too when champions are mustered outside it.
    /// </summary>
    public static List<ArrayRegiment> StandingRegiments(IReadOnlyList<BrainRegiment> seen)
    {
        if (seen is null)
            throw new ArgumentNullException(nameof(seen));
        // Both tests run over every regiment seen, before the enemy's are passed over below.
        // Archers count as foot here; only horse is excluded.
        bool everyLevyKinded = seen.Any(r => !r.Guard && !r.Champions && r.Kind != ArrayKind.Horse);
        bool mustersAGuard = seen.Any(r => !r.Guard && r.Champions);
        var regiments = new List<ArrayRegiment>(seen.Count);
        foreach (BrainRegiment r in seen)
        {
            if (!r.Ours)
                continue;
            // Under that rule a Guard regiment is dropped only when champions are mustered outside
            // it, and any other regiment only when it is champions.
            if (everyLevyKinded && (r.Guard ? mustersAGuard : r.Champions))
                continue;
            // Men still coming are counted as already present, so the array is laid for the full
            // strength.
            regiments.Add(new ArrayRegiment(r.Id, r.Kind, r.Men + r.Coming, r.Width, r.Depth,
                                            r.Front, r.Guard, r.AssaultFoot));
        }

        return regiments;
    }

    /// <summary>
    /// Whether two musters lay out alike under the plan. They must hold the same bodies by id with
    /// the same men, size, kind, Guard and assault marks. They must also give the same places, both
    /// with the archers ahead and with the archers laid behind.
    /// </summary>
    public static bool SameStandingLayout(
        IReadOnlyList<ArrayRegiment> proved,
        IReadOnlyList<ArrayRegiment> current,
        DefensivePlan plan,
        Spot centre,
        Spot facing,
        int side = 0)
    {
        if (proved is null) throw new ArgumentNullException(nameof(proved));
        if (current is null) throw new ArgumentNullException(nameof(current));
        // Anything that leaves nothing to compare gives false rather than throwing. That covers no
        // bodies, differing counts, more than 128 bodies, a centre or facing that is not finite, a
        // facing shorter than about 0.001, or a body that is not Spaced.
        if (proved.Count == 0 || proved.Count != current.Count || proved.Count > 128 ||
            !Finite(centre.X) || !Finite(centre.Y) || !Finite(facing.X) || !Finite(facing.Y) ||
            !Finite(facing.X * facing.X + facing.Y * facing.Y) ||
            facing.X * facing.X + facing.Y * facing.Y < 1e-6f ||
            proved.Any(r => !Spaced(r)) || current.Any(r => !Spaced(r)))
            return false;
        // Places are matched by id, so the same places listed in another order still count as the
        // same.
        static bool Same(IReadOnlyList<ArrayPlace> one, IReadOnlyList<ArrayPlace> other) =>
            one.Count == other.Count &&
            one.OrderBy(p => p.Id).SequenceEqual(other.OrderBy(p => p.Id));
        // A repeated id in either list means the two are not the same layout.
        var provedIds = new HashSet<int>();
        var currentIds = new HashSet<int>();
        foreach (ArrayRegiment body in proved)
            if (!provedIds.Add(body.Id))
                return false;
        foreach (ArrayRegiment body in current)
            if (!currentIds.Add(body.Id))
                return false;

        // Positions are not compared here. They bear on the result only through the roles and the
        // order they give, and the laying below shows those.
        foreach (ArrayRegiment body in proved)
        {
            // FirstOrDefault yields a default body for a missing id. The Contains test comes
            // first, so such a default is never compared.
            ArrayRegiment matching = current.FirstOrDefault(r => r.Id == body.Id);
            if (!currentIds.Contains(body.Id) || matching.Men != body.Men ||
                matching.Width != body.Width || matching.Depth != body.Depth ||
                matching.Kind != body.Kind || matching.Guard != body.Guard ||
                matching.AssaultFoot != body.AssaultFoot)
                return false;
        }

        IReadOnlyDictionary<int, ArrayRole> provedRoles = Assign(plan, proved, centre, facing, side);
        IReadOnlyDictionary<int, ArrayRole> currentRoles = Assign(plan, current, centre, facing, side);
        return Same(Lay(proved, provedRoles, centre, facing, side, archersAhead: true, lineGap: StandGapMetres),
                    Lay(current, currentRoles, centre, facing, side, archersAhead: true, lineGap: StandGapMetres)) &&
               Same(LayArchersBehind(proved, provedRoles, centre, facing, side), LayArchersBehind(current, currentRoles, centre, facing, side));
    }

    /// <summary>
    /// The plan a commander of the given tactics holds a standing battle with.
    /// </summary>
    public static DefensivePlan PlanFor(int tactics)
    {
        // ClosedUp is never chosen here, and below 40 tactics the plan is always LineAndReserve.
        if (tactics >= AnchoredTactics)
            return DefensivePlan.Anchored;
        if (tactics >= TwoLinesTactics)
            return DefensivePlan.TwoLines;
        return DefensivePlan.LineAndReserve;
    }

    /// <summary>
    /// How many times the enemy's estimated strength it takes to draw the reserve forward for a
    /// counter-attack: twice below <see cref="ReserveTactics"/>, less as tactics rise, down to
    /// thirteen tenths from <see cref="AnchoredTactics"/>.
    /// </summary>
    public static float CounterAttackAt(int tactics)
    {
        if (tactics >= AnchoredTactics)
            return 1.3f;
        if (tactics >= TwoLinesTactics)
            return 1.5f;
        if (tactics >= ReserveTactics)
            return 1.7f;
        return 2f;
    }

    /// <summary>
    /// Whether the ends are refused: true with two lines, closed up or anchored.
    /// </summary>
    public static bool WingsStandBack(DefensivePlan plan) =>
        plan is DefensivePlan.TwoLines or DefensivePlan.ClosedUp or DefensivePlan.Anchored;

    /// <summary>Every body's width added up, with <paramref name="gap"/> left between neighbouring
    /// bodies.</summary>
    public static float Frontage(IEnumerable<ArrayRegiment> regiments, float gap = SideGap)
    {
        int count = 0;
        float width = 0f;
        foreach (ArrayRegiment r in regiments)
        {
            // Negative widths count as none, and an empty set gives 0, not minus one gap. Widths
            // of 10, 20 and 30 with the usual 6 m gap give 72.
            width += Math.Max(0f, r.Width);
            count++;
        }

        return count == 0 ? 0f : width + gap * (count - 1);
    }

    /// <summary>Each body's place in the array under <paramref name="plan"/>, by regiment id.</summary>
    public static IReadOnlyDictionary<int, ArrayRole> Assign(
        DefensivePlan plan,
        IReadOnlyList<ArrayRegiment> regiments,
        Spot centre = default,
        Spot forward = default,
        int anchoredSide = 0)
    {
        var roles = new Dictionary<int, ArrayRole>();
        var foot = new List<ArrayRegiment>();
        foreach (ArrayRegiment r in regiments)
        {
            switch (r.Kind)
            {
                case ArrayKind.Archers:
                    roles[r.Id] = ArrayRole.Archers;
                    break;
                case ArrayKind.Horse:
                    roles[r.Id] = ArrayRole.Horse;
                    break;
                default:
                    foot.Add(r);
                    break;
            }
        }

        // When there is foot outside the Guard, the Guard is held in reserve. When the Guard is
        // all there is, it is the line.
        if (foot.Exists(r => !r.Guard))
        {
            // A copy is walked, since foot is changed inside the loop.
            foreach (ArrayRegiment guard in foot.Where(r => r.Guard).ToList())
            {
                foot.Remove(guard);
                roles[guard.Id] = ArrayRole.Reserve;
            }
        }

        // Every remaining foot body starts in the front; the plans below only move bodies back out
        // of it.
        foreach (ArrayRegiment r in foot)
            roles[r.Id] = ArrayRole.Front;

        switch (plan)
        {
            case DefensivePlan.LineAndReserve:
            {
                foreach (ArrayRegiment r in ReserveFrom(foot))
                    roles[r.Id] = ArrayRole.Reserve;
                break;
            }

            case DefensivePlan.TwoLines:
            case DefensivePlan.Anchored:
                // Only the anchored plan passes its side on; the two-lines plan puts a guard at
                // each end.
                AssignTwoLines(foot, roles, centre, forward, plan == DefensivePlan.Anchored ? anchoredSide : 0);
                break;
        }

        if (plan == DefensivePlan.ClosedUp)
            AssignClosedUp(foot, roles, centre, forward);

        // A line that would still be too wide once the reserve is out has its weakest bodies
        // held back as well.
        if (plan == default(DefensivePlan) || plan == DefensivePlan.LineAndReserve)
            HoldBackWhatWillNotFit(foot, roles);

        return roles;
    }

    /// <summary>
    /// Which row each body behind the line falls in: bodies are taken in id order, and a new row
    /// is begun when the next body would make the row wider than <see cref="MostLineMetres"/>.
    /// A body wider than that gets a row to itself.
    /// </summary>
    public static IReadOnlyDictionary<int, int> RowsBehind(IEnumerable<ArrayRegiment> behind)
    {
        var rows = new Dictionary<int, int>();
        int row = 0;
        float used = 0f;
        foreach (ArrayRegiment r in behind.OrderBy(r => r.Id))
        {
            float width = LineWidthOf(r);
            // Bodies of 400, 900 and 1600 men are 40, 60 and 80 m. The first two share row 0 at 40
            // + 6 + 60 = 106 m, and the third would make 192 m, so it begins row 1.
            if (used > 0f && used + SideGap + width > MostLineMetres)
            {
                row++;
                used = 0f;
            }

            // A gap is left only after a row already has width. A body of no men adds none, so the
            // body after it gets no gap.
            used += used > 0f ? SideGap : 0f;
            used += width;
            rows[r.Id] = row;
        }

        return rows;
    }

    /// <summary>
    /// Negative men count as none; 400 men need 40 m.
    /// </summary>
    private static float LineWidthOf(in ArrayRegiment regiment) =>
        LineWidthPerRootOfMen * (float)Math.Sqrt(Math.Max(0, regiment.Men));

    /// <summary>
    /// Moves bodies from the front into the reserve until the line is no wider than
    /// <see cref="MostLineMetres"/> or only two bodies are left. When there are levies in the line
    /// they are held back last; assault foot go before the rest; with levies present the
    /// men-at-arms with the most men go first, otherwise the bodies with the fewest men; the lower
    /// id breaks a tie.
    /// </summary>
    private static void HoldBackWhatWillNotFit(
        IReadOnlyList<ArrayRegiment> foot,
        IDictionary<int, ArrayRole> roles)
    {
        var line = foot.Where(r => roles[r.Id] == ArrayRole.Front).ToList();
        bool levies = line.Any(r => r.Kind == ArrayKind.Levy);
        foreach (ArrayRegiment body in line
                     .OrderBy(r => levies && r.Kind == ArrayKind.Levy ? 1 : 0)
                     .ThenBy(r => !r.AssaultFoot ? 1 : 0)
                     .ThenBy(r => levies && r.Kind == ArrayKind.MenAtArms ? -r.Men : r.Men)
                     .ThenBy(r => r.Id)
                     .ToList())
        {
            // The line is measured by the root of its men, not by the bodies' own widths. Five
            // bodies of 900 men are 60 m each, 300 + 24 = 324 m. Three are held back, and the last
            // two stay at 126 m, still over the limit, since the line is never cut below two.
            float frontage = line.Sum(r => LineWidthOf(r)) + SideGap * (line.Count - 1);
            if (line.Count <= 2 || frontage <= MostLineMetres)
                continue;

            line.Remove(body);
            roles[body.Id] = ArrayRole.Reserve;
        }
    }

    /// <summary>
    /// Every body's centre, for a line read along <paramref name="forward"/> from
    /// <paramref name="centre"/>: the front line centred on the middle, the flank guards out past
    /// its ends, the archers and the reserve behind the line, the horse behind the reserve.
    /// </summary>
    public static IReadOnlyList<ArrayPlace> Lay(
        IReadOnlyList<ArrayRegiment> regiments,
        IReadOnlyDictionary<int, ArrayRole> roles,
        Spot centre,
        Spot forward,
        int anchoredSide = 0,
        bool archersAhead = false,
        float lineGap = SideGap,
        float archersForward = 0f)
    {
        var places = new List<ArrayPlace>(regiments.Count);
        Spot right = RightOf(forward);

        // Bodies keep their present left-to-right order along the front, with ids breaking ties,
        // so each keeps its side of its neighbours.
        List<ArrayRegiment> LineOf(ArrayRole role) =>
            regiments.Where(r => roles.TryGetValue(r.Id, out ArrayRole found) && found == role)
                     .OrderBy(r => Dot(Minus(r.At, centre), right))
                     .ThenBy(r => r.Id)
                     .ToList();

        List<ArrayRegiment> front = LineOf(ArrayRole.Front);
        float frontage = Frontage(front, lineGap);
        float lineReach = LayRow(front, ArrayRole.Front, centre, forward, right, 0f, places, lineGap);

        List<ArrayRegiment> guards = LineOf(ArrayRole.FlankGuard);
        // The rows behind start clear of both the line's depth and the refused wings, whichever
        // reaches back farther.
        float rear = Math.Max(lineReach, GuardsReachBack(guards, anchoredSide));
        // With nothing deep in front, the rows behind start on the line itself, with no RowGap.
        float behind = rear <= 0f ? 0f : -(rear + RowGap);

        List<ArrayRegiment> archers = LineOf(ArrayRole.Archers);
        List<ArrayRegiment> reserve = LineOf(ArrayRole.Reserve);
        if (archersAhead)
        {
            // The archers stand ahead of the front line, by their own depth and the asked reach
            // beyond it; the rows behind then follow closer to the line.
            float reach = float.IsNaN(archersForward) || float.IsInfinity(archersForward)
                ? 0f
                : Math.Max(0f, archersForward);
            // A row's place is its front edge, so the archers stand this far ahead to keep RowGap
            // and the asked reach between their back and the line.
            LayRow(archers, ArrayRole.Archers, centre, forward, right,
                   RowGap + archers.Select(r => Math.Max(0f, r.Depth)).DefaultIfEmpty(0f).Max() + reach,
                   places, SideGap);
            // The archers take no room behind, so the reserve follows the line at the narrower
            // SupportGapMetres.
            behind = rear <= 0f ? 0f : -(rear + SupportGapMetres);
        }
        else
        {
            float archersReach = LayRow(archers, ArrayRole.Archers, centre, forward, right, behind, places, SideGap);
            if (archers.Count > 0)
                behind -= archersReach + SupportGapMetres;
        }

        IReadOnlyDictionary<int, int> rowOf = RowsBehind(reserve);
        foreach (IGrouping<int, ArrayRegiment> row in reserve
                     .GroupBy(r => rowOf[r.Id])
                     .OrderBy(row => row.Key))
        {
            // Each row's front stands behind the previous row's deepest back by SupportGapMetres.
            // GroupBy keeps the left-to-right order within each row.
            behind -= LayRow(row.ToList(), ArrayRole.Reserve, centre, forward, right, behind, places, lineGap) + SupportGapMetres;
        }

        LayRow(LineOf(ArrayRole.Horse), ArrayRole.Horse, centre, forward, right, behind, places, SideGap);
        LayGuards(guards, centre, forward, right, frontage, anchoredSide, places);
        return places;
    }

    /// <summary>Points of the ground a body occupies at a place: the front, the middle and the
    /// back of its depth, each across its width, so an overlap between two bodies is measured
    /// against the ground they actually occupy. Empty when the body or place is not finite.</summary>
    public static IReadOnlyList<Spot> OccupiedGround(ArrayRegiment body, ArrayPlace place)
    {
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        if (!Finite(body.Width) || !Finite(body.Depth) || body.Width < 0f || body.Depth < 0f ||
            !Finite(place.Place.X) || !Finite(place.Place.Y) ||
            !Finite(place.Facing.X) || !Finite(place.Facing.Y))
            return Array.Empty<Spot>();
        float length = (float)Math.Sqrt(place.Facing.X * place.Facing.X +
                                        place.Facing.Y * place.Facing.Y);
        // A facing shorter than 0.001 gives no direction to lay the body along.
        if (!Finite(length) || length < 1e-3f)
            return Array.Empty<Spot>();
        var forward = new Spot(place.Facing.X / length, place.Facing.Y / length);
        Spot right = RightOf(forward);
        // Nine points of the occupied rectangle: its four corners, its four sides'
        // middles and its centre, so a body a little broader than the spacing it
        // was laid at overlaps its neighbour somewhere among them even when its
        // centre clears it.
        var ground = new Spot[9];
        int i = 0;
        // The place is the body's front edge, and its depth runs back from there. A body 10 wide
        // and 4 deep at the origin facing (0, 1) covers x of -5, 0 and 5 at y of 0, -2 and -4.
        foreach (float alongForward in new[] { 0f, body.Depth / 2f, body.Depth })
        foreach (float alongRight in new[] { -body.Width / 2f, 0f, body.Width / 2f })
        {
            Spot point = Along(Along(place.Place, forward, -alongForward), right, alongRight);
            // A point that overflows empties the whole set rather than leaving it partial.
            if (!Finite(point.X) || !Finite(point.Y))
                return Array.Empty<Spot>();
            ground[i++] = point;
        }

        return ground;
    }

    /// <summary>
    /// The archers laid behind the front line, the flank guards' reach and every row of the
    /// reserve, so no archer lands on a body of the line.
    /// </summary>
    public static IReadOnlyList<ArrayPlace> LayArchersBehind(
        IReadOnlyList<ArrayRegiment> regiments,
        IReadOnlyDictionary<int, ArrayRole> roles,
        Spot centre,
        Spot forward,
        int anchoredSide = 0)
    {
        var places = new List<ArrayPlace>();
        Spot right = RightOf(forward);
        List<ArrayRegiment> archers = regiments
            .Where(r => roles.TryGetValue(r.Id, out ArrayRole found) && found == ArrayRole.Archers)
            .OrderBy(r => Dot(Minus(r.At, centre), right)).ThenBy(r => r.Id).ToList();
        float lineReach = Math.Max(
            regiments
                .Where(r => roles.TryGetValue(r.Id, out ArrayRole found) && found == ArrayRole.Front)
                .Select(r => Math.Max(0f, r.Depth))
                .DefaultIfEmpty(0f)
                .Max(),
            GuardsReachBack(
                regiments.Where(r => roles.TryGetValue(r.Id, out ArrayRole found) && found == ArrayRole.FlankGuard)
                         .OrderBy(r => Dot(Minus(r.At, centre), right)).ThenBy(r => r.Id)
                         .ToList(),
                anchoredSide));
        float behind = lineReach <= 0f ? 0f : -(lineReach + RowGap);

        List<ArrayRegiment> reserve = regiments
            .Where(r => roles.TryGetValue(r.Id, out ArrayRole found) && found == ArrayRole.Reserve)
            .OrderBy(r => Dot(Minus(r.At, centre), right)).ThenBy(r => r.Id).ToList();
        // With no reserve the archers go straight behind the line, or onto it when nothing there
        // has depth.
        if (reserve.Count == 0)
        {
            LayRow(archers, ArrayRole.Archers, centre, forward, right, behind, places, SideGap);
            return places;
        }

        IReadOnlyDictionary<int, int> rowOf = RowsBehind(reserve);
        foreach (IGrouping<int, ArrayRegiment> row in reserve.GroupBy(r => rowOf[r.Id]))
        {
            // Each reserve row adds its deepest body and SupportGapMetres.
            lineReach += SupportGapMetres + row.Max(r => Math.Max(0f, r.Depth));
        }

        // A front 6 deep and one reserve row 5 deep give 6 + 4 + 5 = 15, so the archers stand at
        // -(15 + 8) = -23. That is RowGap behind the back of the last row as Lay sets the rows
        // when archers stand ahead.
        behind = -(lineReach + RowGap);
        LayRow(archers, ArrayRole.Archers, centre, forward, right, behind, places, SideGap);
        return places;
    }

    /// <summary>
    /// Where along its own front the line may stand anchored: the nearest shift, tried both ways,
    /// at which there is ground under the whole line and one wing ends on ground that cannot be
    /// walked, with the side of that wing. A shift away from the centre must be allowed by
    /// <paramref name="mayShiftTo"/>, and the stand by <paramref name="plannedStandFits"/>.
    /// </summary>
    public static (int side, float shift) Anchor(
        Spot centre,
        Spot forward,
        float frontage,
        Func<float, float, float?> heightAt,
        Func<float, float, float?>? walkableAt = null,
        Func<Spot, bool>? mayShiftTo = null,
        Func<Spot, int, bool>? plannedStandFits = null)
    {
        if (heightAt is null) throw new ArgumentNullException(nameof(heightAt));
        Spot right = RightOf(forward);
        float reach = MostAnchorShiftMetres;
        // With no walkable test, ground without a height also counts as unwalkable, so a wing is
        // anchored wherever heightAt gives null.
        Func<float, float, float?> horizontalAt = walkableAt ?? heightAt;
        // Shifts of 0, 15 and so on up to 90 are tried, seven in all. The shift returned is signed
        // along the line's right.
        for (float shift = 0f; shift <= reach; shift += AnchorStepMetres)
        {
            // The unshifted stand is tried once. Each later step tries the shift to the right
            // before the one to the left, so the nearest shift wins and the right breaks a tie.
            foreach (float sign in shift == 0f ? new[] { 0f } : new[] { shift, -shift })
            {
                Spot at = Along(centre, right, sign);
                if (!LineStands(at, right, frontage, heightAt))
                    continue;

                // The right wing is tried before the left. The wing is probed 15 m past the end,
                // so with a frontage of 100 it is probed 65 m from the line's middle.
                foreach (int side in new[] { 1, -1 })
                {
                    Spot wing = Along(at, right, side * (frontage / 2f + LineProbeMetres));
                    // mayShiftTo is asked only for a shift away from the centre; the unshifted
                    // stand never consults it.
                    if (horizontalAt(wing.X, wing.Y) is null && (shift == 0f ||
                        mayShiftTo is null || mayShiftTo(at)) &&
                        (plannedStandFits is null || plannedStandFits(at, side)))
                        return (side, sign);
                }
            }
        }

        // Nowhere along the line's own front can it stand with a wing anchored.
        return (0, 0f);
    }

    /// <summary>1 or -1 for the flank that more threatening men have come in on, judged by where
    /// each body of <see cref="ThreatMen"/> or more men stands along the line's own front, or 0
    /// when there is no threat or it is level.</summary>
    public static int ThreatenedSide(Spot centre, Spot forward, float frontage,
                                     IEnumerable<(Spot at, float width, int men)> enemies)
    {
        Spot right = RightOf(forward);
        int left = 0;
        int toRight = 0;
        foreach ((Spot at, float width, int men) in enemies)
        {
            if (men < ThreatMen)
                continue;

            Spot ahead = Minus(at, centre);
            // Only the distance ahead is capped, so bodies level with the line or behind it still
            // count.
            if (Dot(ahead, forward) > ThreatAheadMetres)
                continue;

            float along = Dot(ahead, right);
            // Counts a body whose edge nearest the middle is no more than 5 m inside the end of
            // the line. With a frontage of 100 and an enemy 20 wide, a body 50 m out along the
            // front gives 50 - 10 - 50 = -10 and is left out. One 56 m out gives -4 and counts.
            if (Math.Abs(along) - width / 2f - frontage / 2f < ThreatPastEndMetres)
                continue;

            // A body exactly on the middle is counted on the left.
            if (along > 0f)
                toRight += men;
            else
                left += men;
        }

        return toRight == left ? 0 : toRight > left ? 1 : -1;
    }

    /// <summary>
    /// The place a body stands at, carried to the end of the line on <paramref name="side"/>:
    /// its centre as far out as half the frontage less half its width, at the same depth through
    /// the line as before.
    /// </summary>
    public static Spot BehindTheEnd(Spot place, Spot centre, Spot forward,
                                    float frontage, float width, int side)
    {
        Spot right = RightOf(forward);
        // Half the frontage less half the width puts the body's outer edge on the line's end. A
        // frontage of 100, width 20 and side 1 give 40 m to the right. A body wider than the
        // frontage stays on the middle, as does one with side 0.
        float lateral = side * Math.Max(0f, frontage / 2f - width / 2f);
        float depth = Dot(Minus(place, centre), forward);
        return Along(Along(centre, right, lateral), forward, depth);
    }

    /// <summary>The reserve is held out of the line, men-at-arms first, as long as no more than
    /// <see cref="MostReserveShare"/> of the host is held back (men-at-arms up to
    /// <see cref="MostBehindTheLeviesShare"/> when there are levies).</summary>
    private static IEnumerable<ArrayRegiment> ReserveFrom(IReadOnlyList<ArrayRegiment> foot)
    {
        // With one body or none, nothing is held back.
        if (foot.Count < 2)
            yield break;

        int manpower = foot.Sum(r => r.Men);
        float limit = manpower * MostReserveShare;
        // With levies in the line, men-at-arms may be held back up to the larger share.
        float behindLevies = foot.Any(r => r.Kind == ArrayKind.Levy)
            ? manpower * MostBehindTheLeviesShare
            : limit;
        float held = 0f;
        int taken = 0;
        foreach (ArrayRegiment r in foot
                     .OrderBy(r => r.Kind == ArrayKind.MenAtArms ? 0 : 1)
                     .ThenBy(r => r.AssaultFoot ? 0 : 1)
                     // Most men first, so the reserve is as strong as the share allows, while at
                     // least one body stays in the line.
                     .ThenByDescending(r => r.Men)
                     .ThenBy(r => r.Id))
        {
            // A body that would go over its share is passed over, not stopped at, so a smaller one
            // later may still fit. The men held are one total across every kind. Of 1000 men with
            // levies, men-at-arms of 300 and 150 are both held (450 ≤ 500), but a levy of 100
            // would then make 550, over the 350 share, so it stays. The count test keeps at least
            // one body in the line.
            if (held + r.Men > (r.Kind == ArrayKind.MenAtArms ? behindLevies : limit) || taken + 1 >= foot.Count)
                continue;

            held += r.Men;
            taken++;
            yield return r;
        }
    }

    private static void AssignClosedUp(
        IReadOnlyList<ArrayRegiment> foot,
        IDictionary<int, ArrayRole> roles,
        Spot centre,
        Spot forward)
    {
        // The foot is first laid as two lines with no anchor, then the front is narrowed.
        AssignTwoLines(foot, roles, centre, forward, 0);
        Spot right = RightOf(forward);
        foreach (ArrayRegiment retained in foot
            .Where(r => roles[r.Id] == ArrayRole.Front)
            .OrderBy(r => Math.Abs(Dot(Minus(r.At, centre), right)))
            .ThenBy(r => r.Id)
            .Skip(Math.Max(2, (foot.Count + 2) / 3)))
            roles[retained.Id] = ArrayRole.Reserve;
    }

    private static void AssignTwoLines(
        IReadOnlyList<ArrayRegiment> foot,
        IDictionary<int, ArrayRole> roles,
        Spot centre,
        Spot forward,
        int anchoredSide)
    {
        if (foot.Count < 2)
            return;

        // With both levies and men-at-arms, the men-at-arms make the second line; otherwise the
        // bodies with the fewest men, up to half of them, do.
        var levies = foot.Where(r => r.Kind == ArrayKind.Levy).ToList();
        var menAtArms = foot.Where(r => r.Kind == ArrayKind.MenAtArms).ToList();
        List<ArrayRegiment> mayHoldBack;
        if (levies.Count > 0 && menAtArms.Count > 0)
        {
            // Every man-at-arms goes back, however many there are, while levies and any other foot
            // hold the line.
            mayHoldBack = menAtArms;
        }
        else
        {
            // The larger half stays in line, so of 5 bodies the 3 with most men stay and 2 are
            // held back.
            int keep = (foot.Count + 1) / 2;
            mayHoldBack = foot
                .OrderByDescending(r => r.Men)
                .ThenBy(r => r.Id)
                .Skip(keep)
                .ToList();
        }

        Spot right = RightOf(forward);
        List<ArrayRegiment> secondLine = mayHoldBack
            .OrderBy(r => Dot(Minus(r.At, centre), right))
            .ThenBy(r => r.Id)
            .ToList();
        foreach (ArrayRegiment r in secondLine)
            roles[r.Id] = ArrayRole.Reserve;
        // A single body held back stays reserve, since guards need two.
        if (secondLine.Count < 2)
            return;

        if (anchoredSide == 0)
        {
            // The outermost bodies of the second line become the guards, one at each end. With
            // just two, none stays in reserve.
            roles[secondLine[0].Id] = ArrayRole.FlankGuard;
            roles[secondLine[secondLine.Count - 1].Id] = ArrayRole.FlankGuard;
        }
        else
        {
            // Side 1 is the line's right. The two guards are taken from the end away from the
            // anchored wing, so when anchored right they are the two leftmost.
            List<ArrayRegiment> wing = anchoredSide > 0 ? secondLine : Enumerable.Reverse(secondLine).ToList();
            roles[wing[0].Id] = ArrayRole.FlankGuard;
            roles[wing[1].Id] = ArrayRole.FlankGuard;
        }
    }

    /// <summary>Lays one row, centred across <paramref name="right"/>, <paramref name="ahead"/>
    /// metres along <paramref name="forward"/> from <paramref name="centre"/>, and returns the
    /// depth of its deepest body.</summary>
    private static float LayRow(
        IReadOnlyList<ArrayRegiment> row,
        ArrayRole role,
        Spot centre,
        Spot forward,
        Spot right,
        float ahead,
        ICollection<ArrayPlace> places,
        float gap = SideGap)
    {
        // A row's ends sit at plus and minus half its frontage. Widths 20 and 30 with a gap of 6
        // give 56, with centres at -18 and 13.
        float across = -Frontage(row, gap) / 2f;
        float off = 0f;
        foreach (ArrayRegiment r in row)
        {
            float width = Math.Max(0f, r.Width);
            Spot at = Along(Along(centre, right, across + width / 2f), forward, ahead);
            places.Add(new ArrayPlace(r.Id, role, at, forward));
            across += width + gap;
            // An empty row, or one with no positive depth, returns 0.
            off = Math.Max(off, r.Depth);
        }

        return off;
    }

    /// <summary>The flank a guard stands at: the first half on the left and the rest on the right,
    /// or all on the side away from the anchored one.</summary>
    private static int GuardSide(int index, int count, int anchoredSide) =>
        anchoredSide != 0 ? -anchoredSide : index >= (count + 1) / 2 ? 1 : -1;

    /// <summary>How far back the guards standing at each flank reach, their rows turned back by
    /// <see cref="RefusedDegrees"/>.</summary>
    private static float GuardsReachBack(IReadOnlyList<ArrayRegiment> guards, int anchoredSide)
    {
        double radians = RefusedDegrees * Math.PI / 180.0;
        float cos = (float)Math.Cos(radians);
        float sin = (float)Math.Sin(radians);
        var width = new Dictionary<int, float> { [1] = 0f, [-1] = 0f };
        float reach = 0f;
        for (int i = 0; i < guards.Count; i++)
        {
            int side = GuardSide(i, guards.Count, anchoredSide);
            width[side] += Math.Max(0f, guards[i].Width) + SideGap;
            // A guard row runs back at 30 degrees, so its farthest corner lies back by its run
            // along the row times sin 30 plus its depth times cos 30. One guard 20 wide and 6 deep
            // reaches 20 × 0.5 + 6 × 0.866, about 15.2 m.
            reach = Math.Max(
                reach,
                (width[side] - SideGap) * sin + Math.Max(0f, guards[i].Depth) * cos);
        }

        return reach;
    }

    /// <summary>The flank guards stand out past the ends of the line, their rows reaching back
    /// from it at <see cref="RefusedDegrees"/> and facing outward by as much.</summary>
    private static void LayGuards(
        IReadOnlyList<ArrayRegiment> guards,
        Spot centre,
        Spot forward,
        Spot right,
        float frontage,
        int anchoredSide,
        ICollection<ArrayPlace> places)
    {
        if (guards.Count == 0)
            return;

        double radians = RefusedDegrees * Math.PI / 180.0;
        float cos = (float)Math.Cos(radians);
        float sin = (float)Math.Sin(radians);

        var running = new Dictionary<int, float> { [1] = 0f, [-1] = 0f };
        var deepest = new Dictionary<int, float> { [1] = 0f, [-1] = 0f };
        for (int i = 0; i < guards.Count; i++)
        {
            int side = GuardSide(i, guards.Count, anchoredSide);
            // A body turned outward by 30 degrees swings its back in toward the line by half its
            // depth. Each flank's guards therefore start that much farther out, 4 m for a body 8
            // deep.
            deepest[side] = Math.Max(deepest[side], Math.Max(0f, guards[i].Depth) * sin);
        }

        for (int i = 0; i < guards.Count; i++)
        {
            int side = GuardSide(i, guards.Count, anchoredSide);
            float width = Math.Max(0f, guards[i].Width);
            // Each guard row runs outward and back at RefusedDegrees, and its bodies face square
            // to that row, turned outward by the same angle.
            Spot outward = new(right.X * side * cos - forward.X * sin,
                                right.Y * side * cos - forward.Y * sin);
            Spot facing = new(forward.X * cos + right.X * side * sin,
                               forward.Y * cos + right.Y * side * sin);
            Spot beyond = Along(centre, right, side * (frontage / 2f + SideGap + deepest[side]));
            float along = running[side] + width / 2f;
            places.Add(new ArrayPlace(guards[i].Id, ArrayRole.FlankGuard, Along(beyond, outward, along), facing));
            running[side] += width + SideGap;

        }
    }

    /// <summary>Whether there is ground under the line at every <see cref="LineProbeMetres"/>
    /// along its front, from one end to the other.</summary>
    private static bool LineStands(Spot middle, Spot right, float frontage,
        Func<float, float, float?> heightAt)
    {
        // The far end is probed only when the frontage is a whole number of steps. With a frontage
        // of 100 the probes fall at -50, -35 and so on up to 40, and +50 itself is not tested. A
        // frontage of zero probes the middle alone.
        for (float at = -frontage / 2f; at <= frontage / 2f; at += LineProbeMetres)
        {
            Spot p = Along(middle, right, at);
            if (heightAt(p.X, p.Y) is null)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Turns forward a quarter turn clockwise, so a facing of (0, 1) has (1, 0) as its right.
    /// </summary>
    private static Spot RightOf(Spot forward) => new(forward.Y, -forward.X);

    private static Spot Along(Spot from, Spot direction, float metres) =>
        new(from.X + direction.X * metres, from.Y + direction.Y * metres);

    private static Spot Minus(Spot one, Spot other) => new(one.X - other.X, one.Y - other.Y);

    private static float Dot(Spot one, Spot other) => one.X * other.X + one.Y * other.Y;
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static bool Spaced(ArrayRegiment r) =>
        Finite(r.Width) && Finite(r.Depth) && r.Width >= 0f && r.Depth >= 0f &&
        Finite(r.At.X) && Finite(r.At.Y);
}
