/*
 * Turns a writeback plan and a battle result into the kill ledger. Allocate first totals each
 * formation's or character's losses from the plan, then gathers whom the result says killed whom,
 * and splits each victim's loss total among its named killers by largest remainder. Losses with no
 * named killer, or shared out to a null killer, count as uncredited, and kills credited to an id
 * that has no row of its own move to the unrepresentable list. If no result side carries a fatal
 * list, every row's kills stay null instead of zero. Describe renders the finished rows as text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Writeback;

/// <summary>
/// The kill ledger as it will stand after writeback: one row per formation or character
/// that took part, what could not be carried, and how many losses were credited to nobody.
/// </summary>
public sealed record LedgerAllocation(
    IReadOnlyList<LedgerRow> Rows,
    IReadOnlyList<string> Unrepresentable,
    int Uncredited,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// A row whose Kills is null counts as having none, since the lifted comparison with zero is
    /// false.
    /// </summary>
    public bool HasKills => Rows.Any(r => r.Kills > 0);

    public static readonly LedgerAllocation Nothing = new(
        Array.Empty<LedgerRow>(), Array.Empty<string>(), 0, Array.Empty<string>());
}

public static class LedgerPlanner
{
    public static LedgerAllocation Allocate(WritebackPlan plan, BattleResult result)
    {
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }
        if (result is null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var notes = new List<string>();
        var unrepresentable = new List<string>();
        // Keyed by formation or character id: the side is taken from the first entry seen for that
        // id, and the dead count is the sum across every regiment, levy or character sharing it.
        var dead = new Dictionary<string, (SideRole Side, int Dead)>(StringComparer.Ordinal);

        foreach (SideWriteback side in plan.Sides)
        {
            foreach (RegimentCasualty regiment in side.Regiments)
            {
                Record(dead, regiment.FormationId, regiment.Side, regiment.Losses, notes,
                    $"{regiment.Path} lost {regiment.Losses:N0}");
            }
            foreach (LevyCasualty levy in side.Levies)
            {
                Record(dead, levy.FormationId, levy.Side, levy.Losses, notes,
                    $"{levy.Side} realm {levy.RealmIndex} levies lost {levy.Losses:N0}");
            }
            foreach (CharacterFate character in side.Characters)
            {
                // A character counts as exactly one death or none, and passes no description, so a
                // character without an id is dropped without a note.
                Record(dead, character.Id, character.Side,
                    character.Outcome == CharacterOutcome.Died ? 1 : 0, notes, null);
            }
        }

        Dictionary<string, IReadOnlyList<(string? Killer, int Count)>> killers =
            ObservedKillers(result, out bool reported);
        // Reported is set as soon as any side has a fatal list, even an empty one, so an empty
        // list still takes the crediting path and leaves every loss uncredited.
        if (!reported)
        {
            notes.Add("this result reports no fatal attribution, so CK3's kill columns are left exactly as they are");
            // Null kills, not zero, mark each row's kills as unknown, which Describe prints as
            // "unknown".
            return new LedgerAllocation(
                dead.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => new LedgerRow(p.Key, p.Value.Side, p.Value.Dead, null))
                    .ToList(),
                unrepresentable,
                0,
                notes);
        }

        var credited = new Dictionary<string, int>(StringComparer.Ordinal);
        int uncredited = 0;
        // Ordinal ordering keeps the notes and the crediting order the same from run to run.
        foreach (KeyValuePair<string, (SideRole Side, int Dead)> victim in dead.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (victim.Value.Dead <= 0)
            {
                continue;
            }

            if (!killers.TryGetValue(victim.Key, out IReadOnlyList<(string? Killer, int Count)>? named) || named.Count == 0)
            {
                uncredited += victim.Value.Dead;
                notes.Add($"{victim.Key}: {victim.Value.Dead:N0} lost with nobody named as having killed them");
                continue;
            }

            // The victim's own dead count is what gets shared out; the observed counts only weight
            // it, so observed and recorded totals need not agree.
            foreach ((string? killer, int count) in Apportion(victim.Value.Dead, named))
            {
                if (killer is null)
                {
                    uncredited += count;
                }
                else
                {
                    credited[killer] = credited.TryGetValue(killer, out int already) ? already + count : count;
                }
            }
        }

        // The keys are copied with ToList before the loop, because removing from credited while
        // enumerating its live key collection would throw.
        foreach (string killer in credited.Keys
            .Where(k => !dead.ContainsKey(k))
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList())
        {
            unrepresentable.Add($"{killer} killed {credited[killer]:N0} and has no CK3 result row to carry it");
            credited.Remove(killer);
        }

        if (uncredited > 0)
        {
            notes.Add($"{uncredited:N0} hard casualties are credited to nobody");
        }

        // A row that killed nobody gets zero here rather than null, because attribution was
        // reported.
        return new LedgerAllocation(
            dead.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new LedgerRow(p.Key, p.Value.Side, p.Value.Dead,
                    credited.TryGetValue(p.Key, out int kills) ? kills : 0))
                .ToList(),
            unrepresentable,
            uncredited,
            notes);
    }

    /// <summary>
    /// Shares <paramref name="total"/> losses among the killers in proportion to what each
    /// was seen to kill, handing the rounding leftovers to the largest remainders first.
    /// </summary>
    public static IReadOnlyList<(string? Killer, int Count)> Apportion(int total, IReadOnlyList<(string? Killer, int Count)> killers)
    {
        // No killers, or counts summing to zero or less, give an empty list, so the caller credits
        // none of the total.
        int seen = killers.Sum(k => k.Count);
        if (seen <= 0)
        {
            return Array.Empty<(string?, int)>();
        }

        var shares = killers
            .Select(k => new { k.Killer, Exact = (double)total * k.Count / seen })
            .Select(k => new { k.Killer, Whole = (int)Math.Floor(k.Exact), Remainder = k.Exact - Math.Floor(k.Exact) })
            .ToList();
        // Each floor drops less than one, so the leftover is always smaller than the number of
        // killers and the loop below stays in range.
        int leftover = total - shares.Sum(s => s.Whole);

        // Ties on remainder go to the killer id in ordinal order, with a null killer sorted as the
        // empty string. For example, 10 lost to A, B and C seen 1 each gives 3.33 each, wholes of
        // 3, a leftover of 1, and A ends with 4 while B and C keep 3.
        var byRemainder = shares
            .OrderByDescending(s => s.Remainder)
            .ThenBy(s => s.Killer ?? string.Empty, StringComparer.Ordinal)
            .ToList();
        Dictionary<string, int> given = byRemainder.ToDictionary(
            s => s.Killer ?? string.Empty, s => s.Whole, StringComparer.Ordinal);
        for (int i = 0; i < leftover && i < byRemainder.Count; i++)
        {
            given[byRemainder[i].Killer ?? string.Empty]++;
        }

        // The result keeps the input order of killers, not the remainder order.
        return shares.Select(s => (s.Killer, given[s.Killer ?? string.Empty])).ToList();
    }

    private static Dictionary<string, IReadOnlyList<(string? Killer, int Count)>> ObservedKillers(BattleResult result, out bool reported)
    {
        reported = false;
        var byVictim = new Dictionary<string, List<(string? Killer, int Count)>>(StringComparer.Ordinal);

        // A null side list, a null side or a side without casualties is skipped, and only a
        // present fatal list marks attribution as reported.
        foreach (ResultSide side in result.Sides ?? Array.Empty<ResultSide>())
        {
            IReadOnlyList<FatalAttribution>? fatal = side?.Casualties?.Fatal;
            if (fatal is null)
            {
                continue;
            }

            reported = true;
            foreach (FatalAttribution attribution in fatal)
            {
                // Entries with no victim id or a non-positive count add nothing, but the side
                // still counts as reported.
                if (attribution is null || string.IsNullOrWhiteSpace(attribution.VictimId) || attribution.Count <= 0)
                {
                    continue;
                }

                if (!byVictim.TryGetValue(attribution.VictimId, out List<(string? Killer, int Count)>? list))
                {
                    list = new List<(string? Killer, int Count)>();
                    byVictim[attribution.VictimId] = list;
                }
                list.Add((attribution.KillerId, attribution.Count));
            }
        }

        // Repeated entries for the same killer against one victim, including across sides, are
        // summed into one weight, and the killers are ordered by id with null first.
        return byVictim.ToDictionary(
            p => p.Key,
            p => (IReadOnlyList<(string? Killer, int Count)>)p.Value
                .GroupBy(k => k.Killer, StringComparer.Ordinal)
                .Select(g => (g.Key, g.Sum(k => k.Count)))
                .OrderBy(k => k.Key ?? string.Empty, StringComparer.Ordinal)
                .ToList(),
            StringComparer.Ordinal);
    }

    private static void Record(
        Dictionary<string, (SideRole Side, int Dead)> into,
        string id,
        SideRole side,
        int lost,
        List<string> notes,
        string? what)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            // The note is only raised when the caller supplied a description and something was
            // actually lost.
            if (what is not null && lost > 0)
            {
                notes.Add(what + ", and carries no formation id, so its ledger row cannot be found from what Bannerlord reported");
            }
            return;
        }

        into[id] = into.TryGetValue(id, out (SideRole Side, int Dead) existing)
            ? (existing.Side, existing.Dead + Math.Max(0, lost))
            : (side, Math.Max(0, lost));
    }

    /// <summary>
    /// Only rows that lost someone or were credited with kills are listed; an unknown (null) kill
    /// count survives the filter only when the row also lost someone.
    /// </summary>
    public static IEnumerable<string> Describe(LedgerAllocation allocation) =>
        allocation.Rows
            .Where(r => r.Dead > 0 || r.Kills > 0)
            .Select(r => string.Format(
                CultureInfo.InvariantCulture,
                "{0}: {1} killed, {2:N0} lost",
                r.RequestId,
                r.Kills is int kills ? kills.ToString("N0", CultureInfo.InvariantCulture) : "unknown",
                r.Dead));
}

/// <summary>How one ledger key moved across the samples it was watched in.</summary>
public sealed record LedgerWatchRow(
    string Key,
    int FirstSample,
    int LastSample,
    double FirstSeenSeconds,
    double LastSeenSeconds,
    int Moves);
