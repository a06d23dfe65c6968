using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Joins the planned counts to what actually stood, and works out the shortfall.
/// </summary>
public static class SpawnCensus
{
    /// <summary>
    /// What each group was owed against what stood, over every group on either side, in group order.
    /// A group with neither a plan nor a man standing is left out.
    /// </summary>
    public static IReadOnlyList<SpawnedGroup> Groups(
        IReadOnlyDictionary<int, int> planned, IReadOnlyDictionary<int, int> standing) =>
        planned.Keys.Union(standing.Keys).OrderBy(group => group)
            .Select(group => new SpawnedGroup(
                group,
                planned.TryGetValue(group, out var wanted) ? wanted : 0,
                standing.TryGetValue(group, out var stood) ? stood : 0))
            .Where(group => group.Planned > 0 || group.Standing > 0)
            .ToList();

    /// <summary>How many men were planned and did not stand, summed over every group — never negative.</summary>
    public static int Missing(IReadOnlyList<SpawnedGroup> groups) =>
        Math.Max(0, groups.Sum(group => group.Planned) - groups.Sum(group => group.Standing));

    /// <summary>
    /// The summary line: the totals first, then each group by name with its planned count, and its
    /// standing count where the two differ.
    /// </summary>
    public static string Describe(IReadOnlyList<SpawnedGroup> groups, Func<int, string> name)
    {
        // An empty list still gives "0 planned, 0 standing".
        var line = new StringBuilder()
            .Append(Count(groups.Sum(group => group.Planned))).Append(" planned, ")
            .Append(Count(groups.Sum(group => group.Standing))).Append(" standing");
        // The shortfall is net across groups, so a surplus in one group hides a shortfall in
        // another. Planned {10, 5} against standing {7, 9} gives 15 against 16, so nothing is
        // reported missing.
        var missing = Missing(groups);
        if (missing > 0) line.Append(", ").Append(Count(missing)).Append(" NOT ON THE FIELD");
        // The first group follows ": " and each later group follows "; ".
        var separator = ": ";
        foreach (var group in groups)
        {
            line.Append(separator).Append(name(group.Group)).Append(' ').Append(Count(group.Planned));
            // A group that fell short reads like "Spearmen 100 planned, 80 standing". A group that
            // stood in full shows one number only.
            if (group.Planned != group.Standing) line.Append(" planned, ").Append(Count(group.Standing)).Append(" standing");
            separator = "; ";
        }
        return line.ToString();
    }

    /// <summary>
    /// The counts use invariant grouping, so 12345 always prints as "12,345" whatever the machine's
    /// culture.
    /// </summary>
    private static string Count(int men) => men.ToString("N0", CultureInfo.InvariantCulture);
}
