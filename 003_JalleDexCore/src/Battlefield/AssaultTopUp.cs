using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The deploy panel's <c>Top up</c> row passes a captain's waiting men to the side whose lead
/// ladder is empty.
/// </summary>
public sealed record TopUpLane(string Side, int Ladders, int Groups, float X, float Y);

/// <summary>
/// A group that may give up some of its waiting men.
/// </summary>
public sealed record TopUpDonor(int Slot, int Waiting, bool Sergeants, float X, float Y);

/// <summary>What the button would do — a donor, an empty side, a size.</summary>
public sealed record TopUpCall(int Donor, string Lane, int Men);

/// <summary>
/// Look makes at most one call per invocation: one donor, one empty side and one size, or null.
/// </summary>
public static class AssaultTopUp
{
    /// <summary>The share of its waiting men a donor gives up.</summary>
    public const float Share = 0.5f;

    /// <summary>The button does nothing for this long after it last did anything.</summary>
    public const float CooldownSeconds = 10f;

    /// <summary>The fewest men a donor must have waiting: two ladders' worth.</summary>
    public static int FewestWaiting => 2 * LadderFeed.PerLadder;

    /// <summary>Who passes whom, or null when nothing should be passed.</summary>
    public static TopUpCall Look(
        IReadOnlyList<TopUpLane> lanes,
        IReadOnlyList<TopUpDonor> donors,
        bool freeSlot)
    {
        if (lanes == null)
        {
            throw new ArgumentNullException(nameof(lanes));
        }
        if (donors == null)
        {
            throw new ArgumentNullException(nameof(donors));
        }
        // Without a free slot no call is made, and the lanes and donors are not even examined.
        if (!freeSlot)
        {
            return null;
        }
        // A side counts as empty only while it still has ladders and no group on them; a side with
        // no ladders is never topped up.
        var sides = lanes.Where(l => l.Ladders > 0 && l.Groups == 0).ToList();
        if (sides.Count == 0)
        {
            return null;
        }
        // Captains first — each one's group.  The largest waiting body, then the lower slot.
        var donor = donors
            .Where(d => d.Sergeants && d.Waiting >= FewestWaiting)
            .OrderByDescending(d => d.Waiting)
            .ThenBy(d => d.Slot)
            .FirstOrDefault();
        // Only groups with sergeants and at least FewestWaiting men can donate; with none, nothing
        // is passed even when a side is empty.
        if (donor == null)
        {
            return null;
        }
        // The side nearest the donor; a tie to the lower name.
        var lane = sides
            .OrderBy(l => (l.X - donor.X) * (l.X - donor.X) + (l.Y - donor.Y) * (l.Y - donor.Y))
            .ThenBy(l => l.Side, StringComparer.Ordinal)
            .First();
        // The size truncates: 25 waiting gives 12. Since a donor has at least 2 × PerLadder
        // waiting, at least PerLadder men are passed.
        return new TopUpCall(donor.Slot, lane.Side, (int)(donor.Waiting * Share));
    }

    /// <summary>
    /// Does such a passed group rejoin now, and carry its bearing back in.
    /// </summary>
    public static bool Rejoins(
        bool partInside, bool groupInside, int partMen, int groupMen, int partLadders)
        => groupMen > 0 &&
           (partMen == 0 ||
            (partInside && groupInside) ||
            (!partInside && partLadders == 0));
}
