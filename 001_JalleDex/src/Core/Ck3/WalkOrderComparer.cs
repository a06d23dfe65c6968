/*
 * Compares two walks of the same battle and reports where the second one differs from the first,
 * plus where one army's regiments could be confused with each other in the second walk. Compare
 * passes one shared difference list down through side, realm, army and regiment, in that order,
 * and each level adds to it. At every level, Align handles any difference in how many entries
 * there are and returns how many leading positions are then compared pair by pair. The overall
 * verdict is the greatest difference kind found. Ambiguities scans only the second walk, grouping
 * regiments that share base type and full strength.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Ck3;

/// <summary>
/// Compares two walks of the same battle and reports where their order or their counts differ.
/// </summary>
public static class WalkOrderComparer
{
    /// <summary>Compares the two walks side by side, army against army and regiment against regiment.</summary>
    /// <remarks>
    /// Entries found only at the end of the second walk are <see cref="WalkOrderVerdict.Appended"/>; entries missing
    /// from the second walk, or a different entry in the same position, are <see cref="WalkOrderVerdict.OrderDiffers"/>.
    /// </remarks>
    public static WalkOrderReport Compare(Ck3Battle before, Ck3Battle after)
    {
        if (before is null)
        {
            throw new System.ArgumentNullException(nameof(before));
        }
        if (after is null)
        {
            throw new System.ArgumentNullException(nameof(after));
        }

        // Both sides add to this one list, so differences come out attacker first, then defender,
        // each in walk order.
        List<WalkOrderDifference> differences = new();
        CompareSide(before.Attacker, after.Attacker, differences);
        CompareSide(before.Defender, after.Defender, differences);

        // The verdict is the largest Kind value by enum comparison, so the ordering of
        // WalkOrderVerdict decides which difference dominates. Identical is used only when the
        // list is empty.
        WalkOrderVerdict overall = differences.Count == 0 ? WalkOrderVerdict.Identical : differences.Max(d => d.Kind);
        (IReadOnlyList<WalkOrderAmbiguity> tied, IReadOnlyList<WalkOrderAmbiguity> untied) = Ambiguities(after);
        return new WalkOrderReport(overall, differences, tied, untied);
    }

    /// <summary>
    /// The places, in the given walk, where regiments of one army share base type and full strength.
    /// </summary>
    /// <remarks>
    /// Groups whose current counts are also equal are returned as tied, one entry per level group; groups whose
    /// current counts all differ are returned as settled.
    /// </remarks>
    public static (IReadOnlyList<WalkOrderAmbiguity> Tied, IReadOnlyList<WalkOrderAmbiguity> Settled) Ambiguities(Ck3Battle battle)
    {
        if (battle is null)
        {
            throw new System.ArgumentNullException(nameof(battle));
        }

        List<WalkOrderAmbiguity> tied = new();
        List<WalkOrderAmbiguity> settled = new();
        foreach (Ck3Side side in battle.Sides)
        {
            // The indices restart for each side and are increased before use, so the first realm
            // and first army are numbered 1, matching the positions used in difference paths.
            int realmIndex = 0;
            foreach (Ck3Realm realm in side.Realms)
            {
                realmIndex++;
                int armyIndex = 0;
                foreach (Ck3Army army in realm.Armies)
                {
                    armyIndex++;
                    string path = ArmyPath(side, realmIndex, realm, armyIndex);
                    // The outer grouping keeps only (base type, full strength) pairs held by two
                    // or more regiments of the same army; a single regiment can never be
                    // ambiguous.
                    foreach (IGrouping<(string BaseType, int Max), Ck3Regiment> typeGroup in
                        army.Regiments.GroupBy(r => (r.RawBaseType, r.Max)).Where(g => g.Count() > 1))
                    {
                        // Within a type group, regiments are grouped again by current count. For
                        // example, currents 100, 100 and 80 give one tied entry with count 2 and
                        // no settled entry. Currents 100, 90 and 80 leave this list empty, which
                        // produces one settled entry with count 3.
                        List<IGrouping<int, Ck3Regiment>> level = typeGroup.GroupBy(r => r.Current).Where(g => g.Count() > 1).ToList();
                        foreach (IGrouping<int, Ck3Regiment> group in level)
                        {
                            tied.Add(new WalkOrderAmbiguity(path, $"({typeGroup.Key.BaseType}, {group.Key}, {typeGroup.Key.Max})", group.Count()));
                        }
                        // A settled entry is added only when no current count repeats. A group
                        // with any tie reports only its tied subgroups, and its other regiments
                        // are not listed.
                        if (level.Count == 0)
                        {
                            settled.Add(new WalkOrderAmbiguity(path, $"({typeGroup.Key.BaseType}, max {typeGroup.Key.Max})", typeGroup.Count()));
                        }
                    }
                }
            }
        }

        return (tied, settled);
    }

    /// <summary>Records entries the second walk added or lost. Returns the number of positions that can be compared.</summary>
    private static int Align<T>(
        IReadOnlyList<T> before,
        IReadOnlyList<T> after,
        string path,
        string noun,
        Func<T, string> describe,
        List<WalkOrderDifference> differences)
    {
        // If the first walk had 3 entries and the second has 5, this records "realm 4–5 joined at
        // the end (…); the first 3 were already there" and returns 3, so only the first three
        // pairs are compared. With exactly one extra entry the range collapses to a single number,
        // such as "realm 4".
        if (after.Count > before.Count)
        {
            IEnumerable<string> joined = after.Skip(before.Count).Select(describe);
            differences.Add(new WalkOrderDifference(
                WalkOrderVerdict.Appended,
                path,
                $"{noun} {before.Count + 1}" + (after.Count > before.Count + 1 ? $"–{after.Count}" : string.Empty) +
                $" joined at the end ({string.Join(", ", joined)}); the first {before.Count} were already there"));
            return before.Count;
        }

        // A shorter second walk returns 0. Nothing below this path is compared pairwise, because
        // every later position may have shifted.
        if (after.Count < before.Count)
        {
            differences.Add(new WalkOrderDifference(
                WalkOrderVerdict.OrderDiffers,
                path,
                $"walked {before.Count} {noun}(s) first time, {after.Count} second — something was removed, so the positions after it cannot be trusted"));
            return 0;
        }

        return before.Count;
    }

    private static void CompareSide(Ck3Side before, Ck3Side after, List<WalkOrderDifference> differences)
    {
        // The path begins with the side's role in lower case, and each deeper level appends to it.
        string path = before.Role.ToString().ToLowerInvariant();

        // Commanders and knights are compared before realms, and each list is aligned on its own.
        CompareCharacters(before.Commanders, after.Commanders, path, "commander", differences);
        CompareCharacters(before.Knights, after.Knights, path, "knight", differences);

        int shared = Align(before.Realms, after.Realms, path, "realm", r => r.RulerName, differences);
        for (int i = 0; i < shared; i++)
        {
            CompareRealm(before.Realms[i], after.Realms[i], $"{path}/realm {i + 1}", differences);
        }
    }

    private static void CompareCharacters(
        IReadOnlyList<Ck3Character> before,
        IReadOnlyList<Ck3Character> after,
        string path,
        string noun,
        List<WalkOrderDifference> differences)
    {
        int shared = Align(before, after, path, noun, c => c.Name, differences);

        for (int i = 0; i < shared; i++)
        {
            Ck3Character was = before[i];
            Ck3Character now = after[i];
            string where = $"{path}/{noun} {i + 1}";

            // A different name at the same position counts as an order change, and the prowess
            // check is skipped for that pair.
            if (!string.Equals(was.Name, now.Name, System.StringComparison.Ordinal))
            {
                differences.Add(new WalkOrderDifference(WalkOrderVerdict.OrderDiffers, where, $"was {was.Name}, now {now.Name}"));
                continue;
            }

            // Prowess is compared only when both walks have a value; if either one is missing, no
            // difference is recorded.
            if (was.Prowess is { } p1 && now.Prowess is { } p2 && p1 != p2)
            {
                differences.Add(new WalkOrderDifference(WalkOrderVerdict.CountsMoved, where, $"{now.Name} had prowess {p1}, now {p2}"));
            }
        }
    }

    private static void CompareRealm(Ck3Realm before, Ck3Realm after, string path, List<WalkOrderDifference> differences)
    {
        // A changed ruler at this position stops the comparison here, so none of this realm's
        // armies are examined.
        if (!string.Equals(before.RulerName, after.RulerName, System.StringComparison.Ordinal))
        {
            differences.Add(new WalkOrderDifference(WalkOrderVerdict.OrderDiffers, path, $"was {before.RulerName}, now {after.RulerName}"));
            return;
        }

        // Army and regiment paths include the ruler's name, in the same format ArmyPath builds, so
        // difference paths and ambiguity paths line up.
        string name = path + " (" + after.RulerName + ")";
        int shared = Align(before.Armies, after.Armies, name, "army", a => $"an army of {a.Size}", differences);
        for (int i = 0; i < shared; i++)
        {
            CompareArmy(before.Armies[i], after.Armies[i], $"{name}/army {i + 1}", differences);
        }
    }

    private static void CompareArmy(Ck3Army before, Ck3Army after, string path, List<WalkOrderDifference> differences)
    {
        // The size check below does not depend on the alignment result, so one army can report
        // both appended regiments and a changed size.
        int shared = Align(before.Regiments, after.Regiments, path, "regiment", r => $"{r.Current} {r.RawBaseType}", differences);

        if (before.Size != after.Size)
        {
            differences.Add(new WalkOrderDifference(
                WalkOrderVerdict.CountsMoved,
                path,
                $"army of {before.Size}, now {after.Size}"));
        }

        for (int i = 0; i < shared; i++)
        {
            CompareRegiment(before.Regiments[i], after.Regiments[i], $"{path}/regiment {i + 1}", differences);
        }
    }

    private static void CompareRegiment(Ck3Regiment before, Ck3Regiment after, string path, List<WalkOrderDifference> differences)
    {
        // The checks run in order: base type, then full strength, then current count. The first
        // two mean a different regiment sits at this position and stop further checks. Only a
        // change in current count is treated as counts moving.
        if (!string.Equals(before.RawBaseType, after.RawBaseType, System.StringComparison.Ordinal))
        {
            differences.Add(new WalkOrderDifference(
                WalkOrderVerdict.OrderDiffers,
                path,
                $"was {before.RawBaseType}, now {after.RawBaseType}"));
            return;
        }

        if (before.Max != after.Max)
        {
            differences.Add(new WalkOrderDifference(
                WalkOrderVerdict.OrderDiffers,
                path,
                $"{after.RawBaseType} at full strength {before.Max}, now {after.Max} — a different regiment, or one that grew"));
            return;
        }

        if (before.Current != after.Current)
        {
            differences.Add(new WalkOrderDifference(
                WalkOrderVerdict.CountsMoved,
                path,
                $"{after.RawBaseType} {before.Current}/{before.Max}, now {after.Current}/{after.Max}"));
        }
    }

    /// <summary>
    /// This produces, for example, "attacker/realm 1 (Ruler)/army 2", the same path CompareArmy
    /// receives for that army.
    /// </summary>
    private static string ArmyPath(Ck3Side side, int realmIndex, Ck3Realm realm, int armyIndex)
        => $"{side.Role.ToString().ToLowerInvariant()}/realm {realmIndex} ({realm.RulerName})/army {armyIndex}";
}
