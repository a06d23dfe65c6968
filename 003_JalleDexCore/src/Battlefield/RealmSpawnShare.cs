using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Deals out a battle's places to spawn between the realms that hold them.
/// </summary>
public static class RealmSpawnShare
{
    /// <summary>
    /// Deals <paramref name="wanted"/> spawns out between the realms in proportion to the men each has still to send
    /// — a short detachment earns a short share while a detachment with the men gets the war the larger part.
    /// </summary>
    /// <param name="wanted">Places to deal out.</param>
    /// <param name="remaining">
    /// Men each realm still has to send, in the war's own realm order; realms with nothing to send get nothing.
    /// </param>
    /// <returns>One share per realm, entry for entry with <paramref name="remaining"/>.</returns>
    public static int[] Split(int wanted, IReadOnlyList<int> remaining)
    {
        // A null list throws, while an empty list gives an empty result.
        if (remaining is null)
        {
            throw new ArgumentNullException(nameof(remaining));
        }
        var shares = new int[remaining.Count];
        // Negative counts are left out, so a realm owing men cannot shrink the others' shares.
        long outstanding = remaining.Where(r => r > 0).Sum();
        if (wanted <= 0 || outstanding <= 0)
        {
            return shares;
        }
        // Never deals out more places than there are men left to send.
        int needed = (int)Math.Min(wanted, outstanding);
        int granted = 0;
        var fractions = new List<(int Realm, double Fraction)>(remaining.Count);
        for (int i = 0; i < remaining.Count; i++)
        {
            // For wanted 5 and remaining [3, 3, 1]: 7 outstanding, exact 2.14, 2.14 and 0.71,
            // floors [2, 2, 0], and the one place left goes to the third realm, giving [2, 2, 1].
            double exact = Math.Max(0, remaining[i]) * (double)needed / outstanding;
            int floor = (int)Math.Floor(exact);
            shares[i] = floor;
            granted += floor;
            fractions.Add((i, exact - floor));
        }
        // The places the floors left out go to the largest fractions first, then to the realm with the most men
        // still to send, and then to the earliest realm.
        foreach (var (realm, _) in fractions.OrderByDescending(f => f.Fraction).ThenByDescending(f => Math.Max(0, remaining[f.Realm])).ThenBy(f => f.Realm))
        {
            if (granted >= needed)
            {
                break;
            }
            // Each realm is visited once here, so it gains at most one place over its floor and
            // never more than it has to send.
            if (shares[realm] < remaining[realm])
            {
                shares[realm]++;
                granted++;
            }
        }
        return shares;
    }

    /// <summary>
    /// Deals <paramref name="wanted"/> places out between the realms so each comes out with the same share of its
    /// own men at the start of the battle, counting those of them the drawing has already set down.
    /// </summary>
    /// <param name="wanted">Places to deal out.</param>
    /// <param name="menAtStart">
    /// Every realm's men at the start of the battle, in the war's own realm order; realms with nothing get nothing.
    /// </param>
    /// <param name="menDrawn">
    /// The men of each realm the drawing has already set down, entry for entry with <paramref name="menAtStart"/>.
    /// </param>
    /// <returns>One share per realm, entry for entry with <paramref name="menAtStart"/>.</returns>
    public static int[] Fair(int wanted, IReadOnlyList<int> menAtStart, IReadOnlyList<int> menDrawn)
    {
        if (menAtStart is null)
        {
            throw new ArgumentNullException(nameof(menAtStart));
        }
        if (menDrawn is null)
        {
            throw new ArgumentNullException(nameof(menDrawn));
        }
        if (menAtStart.Count != menDrawn.Count)
        {
            throw new ArgumentException("every realm needs both its men at the start and its men drawn", nameof(menDrawn));
        }
        int realms = menAtStart.Count;
        var start = new long[realms];
        var drawn = new long[realms];
        var left = new long[realms];
        for (int i = 0; i < realms; i++)
        {
            start[i] = Math.Max(0, menAtStart[i]);
            // Drawn men are held between zero and the realm's start, so no realm has fewer than
            // zero left.
            drawn[i] = Math.Min(Math.Max(0, menDrawn[i]), start[i]);
            left[i] = start[i] - drawn[i];
        }
        var share = new int[realms];
        long outstanding = left.Sum();
        if (wanted <= 0 || outstanding <= 0)
        {
            return share;
        }
        int needed = (int)Math.Min(wanted, outstanding);
        // Once every place is worked out each realm holds as many men as the places' total shared among the realms
        // in proportion to the men each had at the start — so whoever drew first earns no credit for the drawing.
        long menDrawnIn = drawn.Sum() + needed;
        long menAtStartIn = start.Sum();
        var fair = new double[realms];
        var want = new double[realms];
        for (int i = 0; i < realms; i++)
        {
            // With start [100, 50], drawn [30, 0] and wanted 15: 45 drawn out of 150, so fair is
            // [30, 15] and want [0, 15], and the second realm takes all 15.
            fair[i] = start[i] * (double)menDrawnIn / menAtStartIn;
            // A realm at or past its fair share wants nothing here, and no realm wants more than
            // it has left.
            want[i] = Math.Min(Math.Max(0, fair[i] - drawn[i]), left[i]);
        }
        double committed = want.Sum();
        int granted = 0;
        // When no realm wants anything, every place falls to the loop below.
        if (committed > 0)
        {
            var exact = new double[realms];
            for (int i = 0; i < realms; i++)
            {
                exact[i] = needed * want[i] / committed;
                // Capped at the men left, so rounding never deals a realm more than it can send.
                share[i] = (int)Math.Min(Math.Floor(exact[i]), left[i]);
                granted += share[i];
            }
            // The remainder goes by how far a realm's need still runs once its floor is in — the longest run earns
            // the next place, a tie going to whoever had the most men at the start, and then to the earliest realm.
            foreach (int realm in Enumerable.Range(0, realms).OrderByDescending(i => exact[i] - share[i]).ThenByDescending(i => start[i]).ThenBy(i => i))
            {
                if (granted >= needed)
                {
                    break;
                }
                // A realm whose floor already meets its exact share takes no place here.
                if (share[realm] < left[realm] && exact[realm] - share[realm] > 0)
                {
                    share[realm]++;
                    granted++;
                }
            }
        }
        // Whatever is still left goes one place at a time to the realm furthest short of its fair share, a tie to
        // whoever has the most men left to send, then to whoever had the most men at the start, then the earliest realm.
        while (granted < needed)
        {
            int realm = Enumerable.Range(0, realms).Where(i => share[i] < left[i]).OrderByDescending(i => fair[i] - drawn[i] - share[i]).ThenByDescending(i => left[i] - share[i]).ThenByDescending(i => start[i]).ThenBy(i => i).First();
            share[realm]++;
            granted++;
        }
        return share;
    }
}
