using System;
using System.Collections.Generic;
using System.Linq;


namespace JalleDex.Core.Battlefield;

/// <summary>
/// An assault group at the breaches: its slot, how many men still stand, the lane it
/// holds, the lane it planned to take, whether it is a crew and whether it is kept back.
/// </summary>
public sealed record LaneGroup(int Slot, int Men, string Lane, string Planned, bool Crew, bool KeptBack);


/// <summary>One breach into the castle — the gate or a wall section — and its capacity.</summary>
public sealed record AssaultLane(string Side, int WaysIn, bool RollingRam);


/// <summary>
/// A ladder group at the wall: its slot, how many men still stand, and the ladder it
/// planned to use.
/// </summary>
public sealed record LadderGroup(int Slot, int Men, int? PlannedLadder);


/// <summary>
/// Deals a castle's surviving assault groups into its individual breaches — the gate,
/// each wall section — as the battle resolves.
/// </summary>
public static class AssaultLanes
{
    /// <summary>
    /// Deals every group in <paramref name="groups"/> into one of <paramref name="lanes"/>.
    /// Groups kept back get no lane. A lane is open while it has ways in and no rolling ram
    /// blocks it. The result maps each group's slot to its lane.
    /// </summary>
    public static IReadOnlyDictionary<int, string> Deal(
        IReadOnlyList<LaneGroup> groups,
        IReadOnlyList<AssaultLane> lanes,
        bool gateStands)
    {
        if (groups is null) throw new ArgumentNullException(nameof(groups));
        if (lanes is null) throw new ArgumentNullException(nameof(lanes));

        var byName = new Dictionary<string, AssaultLane>(StringComparer.Ordinal);
        foreach (var l in lanes) byName[l.Side] = l;

        var dealt = new Dictionary<int, string?>();
        var load = byName.Keys.ToDictionary(k => k, _ => 0, StringComparer.Ordinal);

        bool Open(string? side)
            => side is not null && byName.TryGetValue(side, out var l) && l.WaysIn > 0 && !l.RollingRam;

        void Bring(LaneGroup group, string? side)
        {
            dealt[group.Slot] = side;
            // Groups with zero or negative men add nothing, and a lane missing from the list
            // carries no load.
            if (side is not null && load.ContainsKey(side))
                load[side] += Math.Max(0, group.Men);
        }

        foreach (var g in groups.Where(g => g.KeptBack)) dealt[g.Slot] = null;

        var standing = groups.Where(g => !g.KeptBack).OrderByDescending(g => g.Men).ThenBy(g => g.Slot).ToList();

        // While the gate no longer stands, every group keeps the lane it already holds.
        if (!gateStands)
        {
            // No lane is checked and no load is counted here, so closed or unknown lanes are kept
            // as they are.
            foreach (var g in standing) dealt[g.Slot] = g.Lane;
            return dealt;
        }

        // Crews keep their own lane; every other group takes the lane it planned for while
        // that lane is open.
        foreach (var g in standing.Where(g => g.Crew)) Bring(g, g.Lane);

        var planned = standing.Where(g => !g.Crew && Open(g.Planned)).ToList();
        foreach (var g in planned) Bring(g, g.Planned);

        // Each open lane that nobody holds yet gets the strongest group standing in it.
        var rest = standing.Where(g => !g.Crew && !planned.Contains(g)).ToList();
        // A lane counts as unheld while its load is zero, so a lane holding only groups of zero
        // men can still take a keeper. Load is read once, before any keeper is brought.
        var keepers = rest
            .Where(g => Open(g.Lane) && load[g.Lane] == 0)
            .GroupBy(g => g.Lane, StringComparer.Ordinal)
            .Select(lane => lane.OrderByDescending(g => g.Men).ThenBy(g => g.Slot).First())
            .ToList();
        foreach (var g in keepers) Bring(g, g.Lane);

        // The remaining groups go where the load per way in stays lowest, preferring their
        // own lane on a tie; with no lane open they stay where they are.
        foreach (var g in rest.Where(g => !keepers.Contains(g)))
        {
            // Open guarantees WaysIn above zero. With 10 men on a lane with 2 ways in, a group of
            // 4 scores (10 + 4) / 2 = 7. Groups come strongest first, so each one's men count
            // against those after it.
            var least = lanes.Where(l => Open(l.Side))
                .OrderBy(l => (double)(load[l.Side] + Math.Max(0, g.Men)) / l.WaysIn)
                .ThenBy(l => l.Side == g.Lane ? 0 : 1)
                .Select(l => l.Side)
                .FirstOrDefault();
            // With no lane open, the group keeps its own lane even if that lane is closed.
            Bring(g, least ?? g.Lane);
        }

        return dealt;
    }


    /// <summary>
    /// One garrison's ladders dealt out over its ladder groups: each group first gets the
    /// ladder it planned to use, the rest go to the groups most in need, and no group is
    /// left without a ladder.
    /// </summary>
    public static IReadOnlyDictionary<int, IReadOnlyList<int>> ShareLadders(
        IReadOnlyList<LadderGroup> groups, IReadOnlyList<int> ladders)
    {
        if (groups is null) throw new ArgumentNullException(nameof(groups));
        if (ladders is null) throw new ArgumentNullException(nameof(ladders));

        var shares = groups.ToDictionary(g => g.Slot, _ => new List<int>());
        if (groups.Count == 0 || ladders.Count == 0)
            return shares.ToDictionary(p => p.Key, p => (IReadOnlyList<int>)p.Value);

        // A single group takes every ladder, including any listed twice, and its plan is not
        // consulted.
        if (groups.Count == 1)
            return new Dictionary<int, IReadOnlyList<int>> { [groups[0].Slot] = ladders.ToList() };

        // Every ladder is first offered to the group that planned it, in order of strength;
        // the rest go to groups without a ladder first, then to those with the most men
        // per ladder.
        var remaining = ladders.ToList();
        // The stronger group wins a contested ladder. Remove takes one copy, so a ladder listed
        // twice can serve two plans.
        foreach (var g in groups.OrderByDescending(g => g.Men).ThenBy(g => g.Slot))
            if (g.PlannedLadder is { } own && remaining.Remove(own))
                shares[g.Slot].Add(own);

        foreach (var ladder in remaining)
        {
            // A group of 30 men on 2 ladders (15) outranks one of 12 men on 1 ladder (12).
            var target = groups.OrderBy(g => shares[g.Slot].Count == 0 ? 0 : 1)
                .ThenByDescending(g => (double)Math.Max(0, g.Men) / Math.Max(1, shares[g.Slot].Count))
                .ThenBy(g => g.Slot).First();
            shares[target.Slot].Add(ladder);
        }

        // A group still without a ladder shares the first ladder of the group with the
        // fewest men per ladder.
        foreach (var starved in groups.Where(g => shares[g.Slot].Count == 0).ToList())
        {
            // Reached only with fewer ladders than groups. Some group holds a ladder, so First
            // always finds one, and a group that has just been given a share can donate to the
            // next.
            var donor = groups.Where(g => shares[g.Slot].Count > 0)
                .OrderBy(g => (double)Math.Max(0, g.Men) / Math.Max(1, shares[g.Slot].Count))
                .ThenBy(g => g.Slot).First();
            // The ladder is shared, not moved, so the donor keeps it and its count stays the same.
            shares[starved.Slot].Add(shares[donor.Slot][0]);
        }

        return shares.ToDictionary(p => p.Key, p => (IReadOnlyList<int>)p.Value);
    }
}
