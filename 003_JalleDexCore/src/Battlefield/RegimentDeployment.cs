namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Decides how the ordered regiments are carried over from one battle's roster to the
/// next battle of the same campaign.
///
/// A change of rank structure makes the strength file and the order list disagree about
/// which regiment has which rank — the columns are ranks, the rows the company groups —
/// so the rosters are read off the <b>order list</b>, which carries both the man and his
/// group. This returns, for every man who changed group, where he goes; regiment counts
/// for the white numbers belong to the battle, since a man who died is no longer on this
/// side and counting him would strand the regiment they were held with.
/// </summary>
public static class RegimentDeployment
{
    // Who changed company (one regiment per battle) — the distinctive commander and each
    // kind of lancer family end with everyone on a company of their own, so a group is
    // filled by waiting until no regiment is still above its share.
    public static IReadOnlyList<RegroupMove> Moves(
        IReadOnlyList<DeploymentMan> men, IReadOnlyList<DeploymentGroup> groups)
    {
        if (men == null) throw new ArgumentNullException(nameof(men));
        if (groups == null) throw new ArgumentNullException(nameof(groups));

        // A lancer family comes as a whole — three regiments of sixty — and the count of
        // each group has to sit in the ratio of the columns it carries before anyone is
        // taken out, or the family empties itself into one company. Built first, on
        // whoever has a group still to fill, so the wait below always has a family to
        // stand on even after it has sent its men away.
        var fills = new Dictionary<int, string>();
        // Only group ids that occur exactly once in groups are considered. A duplicated id is
        // never filled, rebalanced or moved into.
        foreach (var group in groups
                     .GroupBy(g => g.Group)
                     .Where(g => g.Count() == 1)
                     .Select(g => g.Single()))
        {
            // Regiments are compared ordinally, so names that differ only in case count as two
            // families.
            var families = men
                .Where(m => m.Group == group.Group)
                .Select(m => m.Regiment)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // A group that already mixes two or more regiments gets no fill, so its men are never
            // moved.
            if (families.Count == 1)
            {
                fills[group.Group] = families[0];
            }
            else if (families.Count == 0 && group.ReservedFor != null)
            {
                // An empty group is claimed for its reserved regiment even when none of that
                // regiment's men can move.
                fills[group.Group] = group.ReservedFor;
            }
        }

        // Who is still to come — only a regiment waiting on a group nobody has been
        // named for may wait, so a named fill is never taken back from its men.
        var wanting = fills
            .GroupBy(o => o.Value, StringComparer.Ordinal)
            .Select(family =>
                (family.Key,
                 Count: men.Count(m => !m.Fixed && m.Regiment == family.Key
                     && family.Any(o => o.Key == m.Group)),
                 Rank: family.Min(o => o.Key)))
            .Where(r => r.Count > 0)
            .OrderByDescending(r => r.Count)
            .ThenBy(r => r.Rank)
            .Select(r => r.Key)
            .FirstOrDefault();

        // This is null when no filled family has a man who is not Fixed. In that case no vacant
        // group is handed out.
        if (wanting != null)
        {
            foreach (var group in groups
                         .GroupBy(g => g.Group)
                         .Where(g => g.Count() == 1)
                         .Select(g => g.Single()))
            {
                // A group is handed out only when nothing else claims it. A zero weight would get
                // no share, and a man standing in it could mix regiments.
                if (group.Vacant && group.Weight > 0 && group.ReservedFor == null
                    && !fills.ContainsKey(group.Group)
                    && !men.Any(m => m.Group == group.Group))
                {
                    fills[group.Group] = wanting;
                }
            }
        }

        var move = new List<RegroupMove>();

        foreach (var family in fills.GroupBy(o => o.Value, StringComparer.Ordinal))
        {
            var destinations = groups
                .Where(g => family.Any(o => o.Key == g.Group))
                .ToList();

            // With a single destination there is nowhere to send men, so the family is left as it
            // stands.
            if (destinations.Count < 2)
            {
                continue;
            }

            // One negative weight skips the whole family instead of producing negative shares.
            if (destinations.Any(g => g.Weight < 0))
            {
                continue;
            }

            // The sum is taken as long so that many large weights cannot overflow int.
            var weight = destinations.Sum(g => (long)g.Weight);

            // All-zero weights would divide by zero below.
            if (weight == 0)
            {
                continue;
            }

            // How many of each are left to send up, the groups with the largest
            // remainders of the division getting the extra ones it leaves over.
            var mobile = men
                .Where(m => !m.Fixed && m.Regiment == family.Key
                    && destinations.Any(g => g.Group == m.Group))
                .ToList();
            // Fixed men neither move nor count towards a share. Each share is floored, and the
            // long product keeps Count × Weight from overflowing. Example: 7 men over weights 1,
            // 1, 1 gives 2 each, with 1 left over.
            var wanted = destinations.ToDictionary(
                g => g.Group, g => (int)(mobile.Count * (long)g.Weight / weight));
            // This is always fewer than the destinations, since each floor drops less than one
            // man.
            var leftover = mobile.Count - wanted.Values.Sum();

            // In the example every remainder is 7 % 3 = 1, so the tie goes to the lowest group id,
            // giving 3, 2, 2.
            foreach (var pick in destinations
                         .OrderByDescending(g => mobile.Count * (long)g.Weight % weight)
                         .ThenBy(g => g.Group)
                         .Take(leftover))
            {
                wanted[pick.Group]++;
            }

            // The first few each group needs are the men already in it, to keep them
            var surplus = new Queue<DeploymentMan>();

            // The first men of a group in list order keep their place. Those beyond its share are
            // queued in destination order.
            foreach (var group in destinations)
            {
                foreach (var m in mobile.Where(m => m.Group == group.Group)
                             .Skip(wanted[group.Group]))
                {
                    surplus.Enqueue(m);
                }
            }

            foreach (var group in destinations)
            {
                // This is negative for a group over its share, so the loop below does nothing for
                // it.
                var needed = wanted[group.Group]
                    - mobile.Count(m => m.Group == group.Group);

                // The shares sum to the mobile count, so the surplus equals the total need. The
                // guard only stops a Dequeue on an empty queue.
                for (var i = 0; i < needed && surplus.Count > 0; i++)
                {
                    move.Add(new RegroupMove(surplus.Dequeue().Key, group.Group));
                }
            }
        }

        return move;
    }
}
