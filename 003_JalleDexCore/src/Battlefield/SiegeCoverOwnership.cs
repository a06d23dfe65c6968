using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>One squad's share of the assault's delegated strength.</summary>
public sealed record SiegeCoverGroup(int Slot, int Men, bool Delegated, ulong Cover);

/// <summary>
/// Resolves the assault squads down to one owner per cover. Only delegated squads with men and
/// a cover take part; the result names the squads whose cover another squad already owns.
/// </summary>
public static class SiegeCoverOwnership
{
    /// <summary>
    /// Every squad to drop: within a cover the squad with the most men (the lowest slot on a tie)
    /// is kept and the others are returned.
    /// </summary>
    public static IReadOnlyList<int> DuplicateOwners(IEnumerable<SiegeCoverGroup> groups)
    {
        if (groups is null)
        {
            throw new ArgumentNullException(nameof(groups));
        }

        // Men descending, slot ascending: every cover keeps its strongest squad.
        var kept = new HashSet<ulong>();
        var duplicates = new List<int>();
        // Squads that are not delegated, have no men or have a zero cover are never kept and never
        // returned. On a tie, the lowest slot is kept. For example, slots 3 and 1 with 40 men each
        // on one cover return slot 3.
        foreach (var group in groups.Where(g => g.Delegated && g.Men > 0 && g.Cover != 0).OrderByDescending(g => g.Men).ThenBy(g => g.Slot))
        {
            // A failed add means a stronger squad already owns this cover.
            if (!kept.Add(group.Cover))
            {
                duplicates.Add(group.Slot);
            }
        }

        // The slots come back strongest first, not in slot order.
        return duplicates;
    }
}
