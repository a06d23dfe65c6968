using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The pure rules for which held groups and men come out first when troops are spawned.
/// </summary>
public static class SpawnOrder
{
    /// <summary>
    /// Whether the held-back groups go first: only when the opening wave is not already being filled.
    /// </summary>
    public static bool HeldBackGoFirst(bool fillingTheOpeningWave) => !fillingTheOpeningWave;

    /// <summary>
    /// One man for each troop type that has none drawn yet and men left, front to back, up to
    /// <paramref name="wanted"/>, so the troop types interleave instead of each standing as one block.
    /// </summary>
    public static IReadOnlyList<int> OneOfEach(
        int wanted, IReadOnlyList<int> menDrawn, IReadOnlyList<int> menLeft)
    {
        if (menDrawn is null) throw new ArgumentNullException(nameof(menDrawn));
        if (menLeft is null) throw new ArgumentNullException(nameof(menLeft));
        if (menDrawn.Count != menLeft.Count)
            throw new ArgumentException("every realm needs both its men drawn and its men left", nameof(menLeft));
        // A negative wanted count is treated as zero.
        var remaining = Math.Max(0, wanted);
        var queued = new int[menDrawn.Count];
        for (var index = 0; index < menDrawn.Count && remaining > 0; index++)
        {
            // Each troop type gets at most one man. With drawn {0, 2, 0}, left {3, 1, 0} and
            // wanted 5, the result is {1, 0, 0}.
            if (menDrawn[index] > 0 || menLeft[index] <= 0) continue;
            queued[index] = 1;
            remaining--;
        }
        return queued;
    }

    /// <summary>
    /// The men to stand now and the men to keep for later: every hero first, then foot in roster order
    /// while any are wanted, and — only when <paramref name="fillWithMounted"/> — the mounted after them.
    /// <paramref name="hero"/> runs parallel to <paramref name="mounted"/>.
    /// </summary>
    public static Pick FootFirst(
        IReadOnlyList<bool> mounted, IReadOnlyList<bool> hero, int wanted, bool fillWithMounted)
    {
        if (mounted is null) throw new ArgumentNullException(nameof(mounted));
        if (hero is null) throw new ArgumentNullException(nameof(hero));
        if (mounted.Count != hero.Count)
            throw new ArgumentException("every man must be said to be mounted or not, and a hero or not", nameof(hero));
        var take = new bool[mounted.Count];
        var remaining = Math.Max(0, wanted);
        // Every hero is taken whatever is wanted, so remaining can go below zero. Wanted 1 with
        // two heroes stands both heroes and no one else.
        for (var index = 0; index < mounted.Count; index++)
            if (hero[index])
            {
                take[index] = true;
                remaining--;
            }
        // Foot are taken in roster order until the count is met. Later foot go to the kept list.
        for (var index = 0; index < mounted.Count && remaining > 0; index++)
            if (!take[index] && !mounted[index])
            {
                take[index] = true;
                remaining--;
            }
        // When this is false, any mounted man not yet taken is kept, even if more men are still
        // wanted.
        if (fillWithMounted)
            for (var index = 0; index < mounted.Count && remaining > 0; index++)
                if (!take[index])
                {
                    take[index] = true;
                    remaining--;
                }
        var standNow = new List<int>();
        var keep = new List<int>();
        // Every index lands in exactly one of the two lists, and both lists come out in ascending
        // order.
        for (var index = 0; index < mounted.Count; index++) (take[index] ? standNow : keep).Add(index);
        return new Pick(standNow, keep);
    }

    /// <summary>
    /// The guard before the champion: what is wanted beyond the heroes owed is taken from each group's
    /// guard in order, as much as each has left.
    /// </summary>
    public static IReadOnlyList<int> GuardFirst(int wanted, int heroesOwed, IReadOnlyList<int> guardLeft)
    {
        if (guardLeft is null) throw new ArgumentNullException(nameof(guardLeft));
        // Guard is counted only after the heroes: wanted 10 with 3 heroes owed leaves 7 for the
        // guard. A negative hero count is treated as zero.
        var supply = Math.Max(0, wanted - Math.Max(0, heroesOwed));
        var queued = new int[guardLeft.Count];
        for (var index = 0; index < guardLeft.Count && supply > 0; index++)
        {
            // A group with negative guard left gives nothing and uses none of the supply.
            var took = Math.Min(supply, Math.Max(0, guardLeft[index]));
            queued[index] = took;
            supply -= took;
        }
        return queued;
    }

    /// <summary>
    /// The champions in order: each group's heroes owed, taken front to back up to <paramref name="wanted"/>.
    /// </summary>
    public static IReadOnlyList<int> ChampionsFirst(int wanted, IReadOnlyList<int> heroesOwed)
    {
        if (heroesOwed is null) throw new ArgumentNullException(nameof(heroesOwed));
        var remaining = Math.Max(0, wanted);
        var queued = new int[heroesOwed.Count];
        for (var index = 0; index < heroesOwed.Count && remaining > 0; index++)
        {
            // Front groups fill first: wanted 3 against owed {2, 2} gives {2, 1}.
            var took = Math.Min(remaining, Math.Max(0, heroesOwed[index]));
            queued[index] = took;
            remaining -= took;
        }
        return queued;
    }

    /// <param name="Take">The men to stand now, in roster index order.</param>
    /// <param name="Defer">The men to keep for a later spawn.</param>
    public sealed record Pick(IReadOnlyList<int> Take, IReadOnlyList<int> Defer);
}
