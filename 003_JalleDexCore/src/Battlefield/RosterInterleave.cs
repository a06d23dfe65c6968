namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One run of a roster: the id of the men it asks for and how many.
/// </summary>
public readonly struct RosterRun
{
    public RosterRun(string id, int count)
    {
        Id = id;
        Count = count;
    }

    /// <summary>The run's own id.</summary>
    public string Id { get; }

    /// <summary>The number of men the run asks for.</summary>
    public int Count { get; }
}

/// <summary>
/// Spaces several runs of one roster by those runs, rather than stringing
/// them end to end (<see cref="Runs"/>).
/// </summary>
public static class RosterInterleave
{
    /// <summary>
    /// The roster's runs, interleaved one man at a time so each run's men
    /// are spread over the roster in proportion to its count (the run
    /// furthest behind its share goes next). Runs of no men are dropped,
    /// and men of one id that land next to each other are joined into one
    /// run. A roster of at most one run is returned as it is.
    /// </summary>
    public static IReadOnlyList<RosterRun> Runs(IReadOnlyList<RosterRun> groups)
    {
        if (groups == null) throw new ArgumentNullException(nameof(groups));
        // A negative count is rejected rather than dropped, since it would make the total and the
        // shares meaningless.
        if (groups.Any(g => g.Count < 0)) throw new ArgumentException("a group cannot have a negative count", nameof(groups));
        // Empty runs are removed before the total, so they are never chosen.
        var ordered = groups.Where(g => g.Count > 0).ToList();
        // An empty roster returns an empty list.
        if (ordered.Count <= 1) return ordered;
        int total = ordered.Sum(g => g.Count);
        var emitted = new int[ordered.Count];
        var result = new List<RosterRun>();
        for (int step = 1; step <= total; step++)
        {
            int chosen = -1;
            double bestError = double.NegativeInfinity;
            for (int g = 0; g < ordered.Count; g++)
            {
                if (emitted[g] >= ordered[g].Count) continue;
                // This is how far the run lags its ideal share after this many men. With A 2 and B
                // 1 (total 3): step 1 gives A 0.67 and B 0.33, so A. Step 2 gives A 0.33 and B
                // 0.67, so B. Step 3 gives A 1 and B 1, so A. The result is A, B, A.
                double error = (double)ordered[g].Count * step / total - emitted[g];
                // The comparison is strict, so a tie goes to the earlier run in the input.
                if (error > bestError)
                {
                    bestError = error;
                    chosen = g;
                }
            }

            // There are exactly total steps, so at every step some run still has men left and
            // chosen is never -1.
            emitted[chosen]++;
            // Two input runs with the same id merge whenever they fall side by side.
            if (result.Count > 0 && string.Equals(result[result.Count - 1].Id, ordered[chosen].Id, StringComparison.Ordinal))
                result[result.Count - 1] = new RosterRun(result[result.Count - 1].Id, result[result.Count - 1].Count + 1);
            else
                result.Add(new RosterRun(ordered[chosen].Id, 1));
        }

        return result;
    }
}
