/*
 * Caps how many held men each feed may release when feeds share ladders. ReleaseLimits turns each
 * feed's admission into a demand and passes them all to Share. Share groups feeds whose ladder
 * sets overlap, directly or through others, and splits each group's queue capacity among them.
 * Every feed first keeps the men it already stages, then gets the rest one man at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Men is what the feed asks for and Committed is the part it keeps whatever happens; Share clamps
/// Committed to the range 0 to Men.
/// </summary>
public sealed record FeedDemand(
    int Id,
    int Men,
    int Committed,
    System.Collections.Generic.IReadOnlyList<int> Ladders);

public sealed record FeedAdmission(
    int Id,
    int Free,
    System.Collections.Generic.IReadOnlyList<int> Ladders,
    FeedCall Decision);

public static class LadderFeedBudget
{
    /// <summary>
    /// Example: Free 12, Hold 2 and Release 5 give projected 10 and a demand of 15. If Share grants
    /// 13, the feed may release min(5, 13 - 10) = 3.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<int, int> ReleaseLimits(
        System.Collections.Generic.IReadOnlyList<FeedAdmission> feeds)
    {
        if (feeds == null)
            throw new System.ArgumentNullException(nameof(feeds));

        // men a feed holds leave its free count; each feed may release only
        // what its share of the ladders allows above what it already stages
        var projected = feeds.ToDictionary(f => f.Id, f => Math.Max(0, f.Free - f.Decision.Hold.Count));
        var allowances = Share(feeds
            .Select(f => new FeedDemand(
                f.Id,
                projected[f.Id] + f.Decision.Release.Count,
                projected[f.Id],
                f.Ladders))
            .ToList());
        return feeds.ToDictionary(
            f => f.Id,
            f => Math.Min(
                f.Decision.Release.Count,
                Math.Max(0, allowances[f.Id] - projected[f.Id])));
    }

    /// <summary>share ladder capacity among feeds that overlap on their ladders</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<int, int> Share(
        System.Collections.Generic.IReadOnlyList<FeedDemand> groups)
    {
        if (groups == null)
            throw new System.ArgumentNullException(nameof(groups));
        // Ordering by Id makes both the component walk and the round-robin deterministic. A
        // repeated Id makes granted.Add throw.
        var ordered = groups.OrderBy(g => g.Id).ToList();
        var granted = new System.Collections.Generic.Dictionary<int, int>();
        var ladders = new List<HashSet<int>>();
        var men = new List<int>();
        var committed = new List<int>();
        foreach (var group in ordered)
        {
            if (group.Ladders == null)
                throw new System.ArgumentException("a feed must name its physical ladders", nameof(groups));
            int requested = Math.Max(0, group.Men);
            int minimum = Math.Max(0, Math.Min(requested, group.Committed));
            granted.Add(group.Id, 0);
            ladders.Add(new HashSet<int>(group.Ladders));
            men.Add(requested);
            committed.Add(minimum);
        }

        // Breadth-first walk: a feed joins the component when its ladders overlap the union
        // gathered so far, so feeds linked only through a third still share.
        var unvisited = new HashSet<int>(Enumerable.Range(0, ordered.Count));
        while (unvisited.Count > 0)
        {
            int start = unvisited.Min();
            unvisited.Remove(start);
            var component = new List<int>();
            var physical = new HashSet<int>();
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                component.Add(index);
                physical.UnionWith(ladders[index]);
                foreach (int other in unvisited.Where(i => ladders[i].Overlaps(physical)).ToList())
                {
                    unvisited.Remove(other);
                    queue.Enqueue(other);
                }
            }
            // A component naming no ladders has no capacity, so its grants stay 0.
            if (physical.Count == 0)
                continue;
            component.Sort();
            // Capacity counts each distinct ladder once, PerLadder (26) men each, however many
            // feeds name it.
            int capacity = LadderFeed.PerLadder * physical.Count;
            int protectedTotal = component.Sum(i => committed[i]);
            foreach (int index in component)
                granted[ordered[index].Id] = committed[index];
            // A lone feed gets the whole capacity, not capped by its Men.
            if (component.Count == 1)
            {
                int index = component[0];
                granted[ordered[index].Id] = Math.Max(committed[index], capacity);
                continue;
            }
            // Example: two feeds on one ladder committing 10 and 4 leave 26 - 14 = 12 to hand out,
            // one man per feed per pass.
            int remaining = Math.Max(0, capacity - protectedTotal);
            while (remaining > 0)
            {
                bool offered = false;
                foreach (int index in component)
                {
                    int id = ordered[index].Id;
                    // A feed stops taking men at its request or at what its own ladders hold,
                    // whichever is smaller, but never below its committed count.
                    int ceiling = Math.Max(
                        committed[index],
                        Math.Min(men[index], LadderFeed.PerLadder * ladders[index].Count));
                    if (granted[id] >= ceiling)
                        continue;
                    granted[id]++;
                    remaining--;
                    offered = true;
                    if (remaining == 0)
                        break;
                }
                // A pass that grants nothing means every feed is at its ceiling. Any capacity
                // still left stays unassigned.
                if (!offered)
                    break;
            }
        }
        return granted;
    }
}
