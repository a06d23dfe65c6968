using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Writeback;

namespace JalleDex.Ck3;

/// <summary>
/// Turns a <see cref="WritebackPlan"/> into what may actually be written, having
/// re-read the battle.
///
/// The plan was made from an earlier read of the game, and a regiment's own
/// <c>Men</c> may no longer be what the plan decided losses against. So every target
/// is matched, the value it held is checked against the value the plan assumed, and
/// the field bounds checked, and a mismatch is refused with the reason rather than
/// written.
/// </summary>
public static class LiveWriteback
{
    /// <param name="only">The one side to write, or <see langword="null"/> to take
    /// <paramref name="plan"/> whole.</param>
    /// <param name="garrison">Which of the planned sides is a garrison: only its
    /// stationed regiments are written, and its levies and characters are left
    /// alone.</param>
    public static LiveWritebackPlan Plan(
        WritebackPlan plan,
        BattleIndex index,
        SideRole? only = null,
        SideRole? garrison = null)
    {
        // Two refusal sources feed this list: the checks below and the levy spread, which adds its
        // own.
        var writes = new List<PlannedWrite>();
        var refusals = new List<string>();

        if (plan.Winner is null)
        {
            refusals.Add("the battle has no winner, so nothing is written at all");
        }

        // With no winner this stays null, so no side is treated as having run wholesale.
        var lost = plan.Winner switch
        {
            SideRole.Attacker => SideRole.Defender,
            SideRole.Defender => SideRole.Attacker,
            _ => (SideRole?)null,
        };

        foreach (var targetSide in plan.Sides)
        {
            // With only set, the other side's regiments, levies and characters are skipped
            // entirely.
            if (only is { } o && targetSide.Role != o) continue;

            bool hold = garrison is { } g && targetSide.Role == g;

            foreach (var casualty in targetSide.Regiments)
            {
                // The key uses the casualty's own Side, not the role of the side it is listed
                // under.
                var key = (casualty.Side, casualty.RealmIndex,
                    casualty.ArmyIndex, casualty.RegimentIndex);
                if (!index.MenAtArms.TryGetValue(key, out var now))
                {
                    refusals.Add($"{casualty.Path}: no regiment in memory at that position");
                    continue;
                }

                // Of a garrison, only what is stationed on the walls is written.
                if (hold && !now.Stationed)
                {
                    continue;
                }

                // The plan worked out losses against Before, so if the game has moved Men since,
                // writing After would apply those losses to a different number of men.
                if (now.Men != casualty.Before)
                {
                    refusals.Add(
                        $"{casualty.Path}: held {casualty.Before:N0} when the battle was " +
                        $"read and holds {now.Men:N0} now");
                    continue;
                }

                // After is the absolute count to write, not a delta, so it has to fit the
                // regiment's 0..MaxMen on its own.
                int manForMan = casualty.After;
                if (manForMan < 0 || manForMan > now.MaxMen)
                {
                    refusals.Add($"{casualty.Path}: {manForMan:N0} is outside 0..{now.MaxMen:N0}");
                    continue;
                }

                // On the losing side everything that is left ran.
                bool lost_ = lost is { } l && casualty.Side == l;
                // For example, a losing regiment left with 300 after the battle has all 300 marked
                // as fleeing, whatever Routed says.
                int fleeing = lost_ ? manForMan : casualty.Routed;

                writes.Add(new PlannedWrite(
                    now,
                    now.Men,
                    manForMan,
                    $"{casualty.BaseType} lost {casualty.Losses:N0}" +
                        (fleeing > 0 ? $", {fleeing:N0} of the rest ran" : string.Empty),
                    casualty.Side,
                    fleeing));
            }

            // Entries for the same realm are merged first so the stack total is compared and
            // spread once, not once per entry against the whole realm.
            foreach (var levy in OneOfEachRealm(targetSide.Levies))
            {
                if (hold) continue;

                bool routing = (lost is { } l && levy.Side == l) || levy.Routed > 0;
                // A levy that lost nobody and routed nobody, and is not on the losing side, needs
                // no write.
                if (levy.Losses <= 0 && !routing) continue;

                if (!index.Levies.TryGetValue((levy.Side, levy.RealmIndex), out var stacks) ||
                    stacks.Count == 0)
                {
                    refusals.Add(
                        $"{levy.Side} realm {levy.RealmIndex}: {levy.Losses:N0} levy losses and {levy.Routed:N0} withdrawn " +
                        "with no levy stacks to take them");
                    continue;
                }

                // Every stack of the realm together must still hold what the merged entry read as
                // Before.
                int held = stacks.Sum(s => s.Men);
                if (held != levy.Before)
                {
                    refusals.Add(
                        $"{levy.Side} realm {levy.RealmIndex}: its levies held {levy.Before:N0} when the battle was read and hold {held:N0} now");
                    continue;
                }

                foreach (var write in DistributeLevies(levy, stacks, refusals, lost))
                {
                    writes.Add(write);
                }
            }

            foreach (var fate in targetSide.Characters)
            {
                // Only knights own a regiment of their own.
                if (hold || !HeroRoles.HasKnightRole(fate.Role) || fate.Handle is not { } handle)
                {
                    continue;
                }

                if (!index.Champions.TryGetValue(handle, out var champion))
                {
                    refusals.Add($"{fate.Name}: no regiment in memory for this champion");
                    continue;
                }

                // A champion's regiment holds one man: 0 if the knight died, otherwise 1.
                int count = fate.Outcome == CharacterOutcome.Died ? 0 : 1;

                bool lost_ = lost is { } l && fate.Side == l;
                bool fled = fate.BattleState is HeroState.Fled or HeroState.Captured;
                // A knight on the losing side flees even if not marked fled or captured; a dead
                // one has nothing left to flee with.
                int fleeing = lost_ || fled ? count : 0;

                writes.Add(new PlannedWrite(
                    champion,
                    champion.Men,
                    count,
                    $"{fate.Name} {fate.Outcome.ToString().ToLowerInvariant()}",
                    fate.Side,
                    fleeing));
            }
        }

        // The winner goes out as 0 for the attacker, 1 for the defender, and null when there is
        // none.
        int? winnerSide = plan.Winner switch
        {
            SideRole.Attacker => 0,
            SideRole.Defender => 1,
            _ => null,
        };

        return new LiveWritebackPlan(writes, winnerSide, refusals);
    }

    /// <summary>
    /// A merged entry sums Before, Losses and Routed, and keeps the first entry's FormationId.
    /// </summary>
    static IEnumerable<LevyCasualty> OneOfEachRealm(
        IReadOnlyList<LevyCasualty> levies)
        => levies
        .GroupBy(levy => (levy.Side, levy.RealmIndex))
        .Select(realm => realm.Count() == 1
            ? realm.First()
            : new LevyCasualty(
                realm.Key.Side,
                realm.Key.RealmIndex,
                Before: realm.Sum(levy => levy.Before),
                Losses: realm.Sum(levy => levy.Losses),
                Routed: realm.Sum(levy => levy.Routed),
                FormationId: realm.First().FormationId));

    /// <summary>Spreads a realm's levy losses, and then its routed men, over its levy
    /// stacks in proportion to what each holds, largest stack first.</summary>
    static IEnumerable<PlannedWrite> DistributeLevies(
        LevyCasualty levy,
        IReadOnlyList<LiveRegiment> stacks,
        List<string> refusals,
        SideRole? losingSide)
    {
        int present = stacks.Sum(s => s.Men);
        // Too many losses refuses the whole realm; no stack of it is written.
        if (levy.Losses > present)
        {
            refusals.Add(
                $"{levy.Side} realm {levy.RealmIndex}: {levy.Losses:N0} levy losses " +
                $"against {present:N0} levies present");
            yield break;
        }

        // The handle breaks ties between equal stacks so repeated runs spread losses identically.
        var ordered = stacks
            .OrderByDescending(s => s.Men)
            .ThenBy(s => s.Handle)
            .ToList();
        var men = ordered.Select(s => s.Men).ToList();

        // Apportion never gives a stack more than it holds, so no after value drops below zero.
        int[] losses = Apportion(levy.Losses, men);
        int[] after = new int[ordered.Count];
        for (int i = 0; i < ordered.Count; i++)
        {
            after[i] = men[i] - losses[i];
        }

        // On the losing side everything that is left ran.
        int[] routed = losingSide is { } l && levy.Side == l
            ? after
            : Apportion(Math.Min(levy.Routed, after.Sum()), after);

        for (int i = 0; i < ordered.Count; i++)
        {
            // Stacks with neither losses nor routed men are left unwritten.
            if (losses[i] == 0 && routed[i] == 0) continue;

            yield return new PlannedWrite(
                ordered[i],
                men[i],
                after[i],
                $"levies lost {losses[i]:N0}" +
                    (routed[i] > 0 ? $", {routed[i]:N0} of the rest ran" : string.Empty),
                levy.Side,
                routed[i]);
        }
    }

    /// <summary>Splits <paramref name="total"/> over <paramref name="weights"/> by
    /// largest remainder, never giving a share more than its weight.</summary>
    static int[] Apportion(int total, IReadOnlyList<int> weights)
    {
        var shares = new int[weights.Count];
        int sum = weights.Sum();
        // Zero or negative totals, no weights, or no men give all-zero shares.
        if (total <= 0 || weights.Count == 0 || sum <= 0)
        {
            return shares;
        }

        // Capping at the sum lets every share reach its full weight, so the fill below can always
        // place everything.
        total = Math.Min(total, sum);
        int given = 0;
        var remainders = new List<(int Index, double Fraction)>(weights.Count);
        for (int i = 0; i < weights.Count; i++)
        {
            // For example, 5 over weights 3, 3, 4 (sum 10) gives 1.5, 1.5, 2.0; floors 1, 1, 2
            // leave one, which goes to index 0 on the remainder, weight and index ties, making 2,
            // 1, 2.
            double exact = (double)weights[i] * total / sum;
            int floor = (int)Math.Floor(exact);
            shares[i] = floor;
            given += floor;
            remainders.Add((i, exact - floor));
        }

        foreach (var (i, _) in remainders
            .OrderByDescending(r => r.Fraction)
            .ThenByDescending(r => weights[r.Index])
            .ThenBy(r => r.Index))
        {
            if (given >= total) break;
            if (shares[i] < weights[i])
            {
                shares[i]++;
                given++;
            }
        }

        // Whatever is still unplaced is filled from index 0, each share up to its weight.
        for (int i = 0; i < weights.Count && given < total; i++)
        {
            int more = Math.Min(weights[i] - shares[i], total - given);
            shares[i] += more;
            given += more;
        }

        return shares;
    }

    /// <summary>A garrison's men before the battle and its dead, or the problem that
    /// kept them from being counted.</summary>
    public sealed record GarrisonCount(
        int Staged,
        int Dead,
        string? Problem,
        int OwnDead = 0);

    public static GarrisonCount GarrisonOf(
        WritebackPlan plan, BattleIndex index, SideRole walls)
    {
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        if (index is null) throw new ArgumentNullException(nameof(index));

        var garrison = plan.Sides.FirstOrDefault(s => s.Role == walls);
        if (garrison is null)
        {
            return new(0, 0, "the plan has no side on the walls");
        }

        // Levies are counted in full from the plan, without checking memory.
        int staged = garrison.Levies.Sum(l => l.Before);
        int dead = garrison.Levies.Sum(l => l.Losses);
        foreach (var regiment in garrison.Regiments)
        {
            var key = (regiment.Side, regiment.RealmIndex,
                regiment.ArmyIndex, regiment.RegimentIndex);
            if (!index.MenAtArms.TryGetValue(key, out var now))
            {
                // A missing regiment stops the count; the counts so far come back with the
                // problem.
                return new(staged, dead, $"{regiment.Path}: no regiment at that position");
            }

            // Stationed regiments and champions are not counted.
            if (now.Stationed || now.Kind == RegimentKind.Champion)
            {
                continue;
            }

            staged += regiment.Before;
            dead += regiment.Losses;
        }

        // Dead is what GarrisonSize makes of the raw count and the garrison extras; OwnDead keeps
        // the raw count.
        return new(
            staged,
            GarrisonSize.DeadInCk3Numbers(
                staged, dead, garrison.GarrisonExtraBefore, garrison.GarrisonExtraLost),
            Problem: null,
            OwnDead: dead);
    }
}
