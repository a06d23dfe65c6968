/*
 * Builds the list of battle participants that should each own one row in a side's after-action
 * result array, then reads that array from game memory and pairs each participant with exactly one
 * row. Subjects is static and uses only the plan and the battle index. Snapshot then reads each
 * side's rows once through Rows and resolves every subject through Locate and Candidates. When a
 * match is ambiguous or memory is unreadable, the result is a baseline with a refusal message and
 * a null address, not a guess.
 */
using JalleDex.Core.Ck3;
using JalleDex.Core.Writeback;

namespace JalleDex.Ck3;

/// <summary>
/// Finds the result row of each ledger subject in a battle's result block and reads
/// what it holds before anything is added to it.
/// </summary>
public sealed class Ck3ResultLedger(ICk3Memory process, Ck3Layout layout)
{
    private readonly ICk3Memory _process = process ?? throw new ArgumentNullException(nameof(process));
    private readonly Ck3Layout _layout = layout ?? throw new ArgumentNullException(nameof(layout));

    /// <summary>
    /// Collects men-at-arms regiments found in the index, levies, and characters that have a ledger
    /// row and a handle. Entries that cannot be placed are reported in notes rather than thrown.
    /// </summary>
    public static IReadOnlyList<LedgerSubject> Subjects(WritebackPlan plan, BattleIndex index, ICollection<string> notes)
    {
        var found = new List<LedgerSubject>();
        foreach (var sw in plan.Sides)
        {
            // Attacker maps to side 0 and every other role to side 1, matching the two combat
            // sides that Rows accepts.
            var sideOfBattle = sw.Role == SideRole.Attacker ? 0 : 1;
            foreach (var c in sw.Regiments)
            {
                if (string.IsNullOrEmpty(c.FormationId))
                {
                    continue;
                }

                if (!index.MenAtArms.TryGetValue((c.Side, c.RealmIndex, c.ArmyIndex, c.RegimentIndex), out var live))
                {
                    notes.Add($"{c.Path}: no regiment in memory, so it has no ledger row");
                    continue;
                }

                // MaxMen is multiplied by 100000 so it can be compared directly with a row's
                // Strength in Candidates; for example, 500 men gives 50,000,000.
                found.Add(new LedgerSubject(c.FormationId, LedgerRowKind.MenAtArms, sideOfBattle, live.Handle, live.Address, live.MaxMen * 100000L));
            }

            foreach (var l in sw.Levies)
            {
                if (!string.IsNullOrEmpty(l.FormationId))
                {
                    // Levies carry handle -1 and no address, so Candidates can match them only by
                    // an absent row key and an owner that is not a men-at-arms type.
                    found.Add(new LedgerSubject(l.FormationId, LedgerRowKind.Levy, sideOfBattle, -1, null, 0));
                }
            }

            foreach (var f in sw.Characters)
            {
                if (!f.HasLedgerRow || f.Handle is not { } handle)
                {
                    continue;
                }

                // Knights have no address; only the handle takes part in matching.
                found.Add(new LedgerSubject(f.Id, LedgerRowKind.Knight, sideOfBattle, handle, null, 100000L));
            }
        }

        var distinct = new List<LedgerSubject>();
        // One id may appear more than once. Copies that agree on kind, handle and address collapse
        // to the first, while any disagreement drops the id entirely and leaves a note.
        foreach (var id in found.GroupBy(s => s.RequestId, StringComparer.Ordinal))
        {
            var first = id.First();
            if (id.Where(s => s.Kind != first.Kind || s.Handle != first.Handle || s.Address != first.Address).ToList() is { Count: > 0 })
            {
                notes.Add($"'{first.RequestId}' names more than one CK3 object, so its after-action row cannot be known");
            }
            else
            {
                distinct.Add(first);
            }
        }

        return distinct;
    }

    public IReadOnlyList<LedgerBaseline> Snapshot(LiveBattle battle, IReadOnlyList<LedgerSubject> subjects)
    {
        var results = new List<LedgerBaseline>();
        // Grouping by side means each result array is read once, and every subject in the group
        // shares that side's refusal if the read failed.
        foreach (var side in subjects.GroupBy(s => s.SideIndex))
        {
            var rows = Rows(battle, side.Key, out var refusal);
            foreach (var subject in side)
            {
                if (refusal != null) { results.Add(new(subject, null, null, null, refusal)); continue; }
                // Every subject on this side is passed along so Locate can learn the side's
                // men-at-arms types and find rows that other subjects also match.
                results.Add(Locate(subject, rows, side.ToList()));
            }
        }

        return results;
    }

    /// <summary>
    /// The battle's result block for one of its sides.
    /// </summary>
    private IReadOnlyList<Ck3ResultLedger.Row> Rows(LiveBattle battle, int sideIndex, out string? refusal)
    {
        refusal = null;
        // The uint cast turns negative indices into large values, so this single test rejects
        // everything except 0 and 1.
        if ((uint)sideIndex > 1)
        {
            refusal = $"there is no side {sideIndex + 1}";
            return Array.Empty<Ck3ResultLedger.Row>();
        }

        var root = battle.Address + (sideIndex == 0 ? _layout.CombatSide1 : _layout.CombatSide2);
        // The pointer chain runs from the side's offset in the battle to the result holder, then
        // to the array pointer and row count; a zero or unreadable link stops with a refusal.
        if (_process.ReadInt64(root + _layout.SideResultHolder) is not { } holder || holder == 0)
        {
            refusal = $"side {sideIndex + 1} has no result holder";
            return Array.Empty<Ck3ResultLedger.Row>();
        }

        var arrayRead = _process.ReadInt64(holder + _layout.ResultArray);
        var countRead = _process.ReadInt32(holder + _layout.ResultCount);
        if (arrayRead is not { } array || array == 0)
        {
            refusal = $"side {sideIndex + 1}'s result array could not be read";
            return Array.Empty<Ck3ResultLedger.Row>();
        }

        if (countRead is not { } count || count <= 0)
        {
            refusal = $"side {sideIndex + 1}'s result array has no rows";
            return Array.Empty<Ck3ResultLedger.Row>();
        }

        var rows = new List<Ck3ResultLedger.Row>();
        // Row r starts at array + r * stride. If any owner or key cannot be read, all rows are
        // discarded. An unreadable strength becomes 0, which never equals a positive full
        // strength.
        for (var r = 0; r < count; r++)
        {
            var address = array + (long)r * _layout.ResultRowStride;
            var owner = _process.ReadInt64(address);
            var key = _process.ReadInt32(address + _layout.ResultRowKey);
            if (owner is null || key is null)
            {
                refusal = $"row {r} of side {sideIndex + 1}'s result array could not be read";
                return Array.Empty<Ck3ResultLedger.Row>();
            }

            rows.Add(new(address, owner.Value, key.Value, _process.ReadInt64(address + _layout.ResultRowStrength) ?? 0));
        }

        return rows;
    }

    private LedgerBaseline Locate(LedgerSubject subject, IReadOnlyList<Ck3ResultLedger.Row> rows, IReadOnlyList<LedgerSubject> onThisSide)
    {
        // Values at or below 65536 are ignored. The set lets Candidates keep levies off any row
        // owned by a men-at-arms type on this side.
        var maaTypes = new HashSet<long>();
        foreach (var side in onThisSide)
        {
            if (side.Kind == LedgerRowKind.MenAtArms && TypeDefinitionOf(side) is > 65536L and var type)
            {
                maaTypes.Add(type);
            }
        }

        var mine = Candidates(subject, rows, maaTypes);
        if (mine.Count == 0)
        {
            return new(subject, null, null, null, $"{subject.RequestId} has no result row on side {subject.SideIndex + 1}");
        }

        if (mine.Count > 1)
        {
            return new(subject, null, null, null, $"{subject.RequestId} matches {mine.Count} result rows on side {subject.SideIndex + 1}, so which one is theirs cannot be known");
        }

        // Even a single match for a knight or men-at-arms subject is refused when another subject
        // with a different id also resolves to that same row; levies skip this check.
        if (subject.Kind != LedgerRowKind.Levy)
        {
            var shared = onThisSide.Where(other => !ReferenceEquals(other, subject)
                && !string.Equals(other.RequestId, subject.RequestId, StringComparison.Ordinal)
                && Candidates(other, rows, maaTypes).Any(r => r.Address == mine[0].Address)).ToList();
            if (shared.Count > 0)
            {
                return new(subject, null, null, null, subject.RequestId + " and " + string.Join(", ", shared.Select(c => c.RequestId)) + " all match one result row, so none of them may take it");
            }
        }

        var row = mine[0];
        // Both counters must be readable for the row to be accepted, and their current values
        // become the baseline.
        var dead = _process.ReadInt64(row.Address + _layout.ResultRowKill);
        var already = _process.ReadInt64(row.Address + _layout.ResultRowDead);
        if (dead is null || already is null)
        {
            return new(subject, null, null, null, subject.RequestId + "'s result row could not be read, so nothing may be added to it");
        }

        return new(subject, row.Address, dead, already, null);
    }

    private List<Ck3ResultLedger.Row> Candidates(LedgerSubject subject, IReadOnlyList<Ck3ResultLedger.Row> rows, IReadOnlyCollection<long> maaTypes)
    {
        var mine = new List<Ck3ResultLedger.Row>();
        foreach (var row in rows)
        {
            // Knights match when their handle is present and equals the row key. Men-at-arms match
            // when the regiment's type definition equals the row owner and the key is absent.
            // Levies match any keyless row whose owner is not a known men-at-arms type.
            var match = subject.Kind switch
            {
                LedgerRowKind.Knight => PackedHandle.IsPresent(subject.Handle) && row.Key == subject.Handle,
                LedgerRowKind.MenAtArms => TypeDefinitionOf(subject) is > 65536L and var type
                    && row.Owner == type && PackedHandle.IsAbsent(row.Key),
                LedgerRowKind.Levy => PackedHandle.IsAbsent(row.Key) && !maaTypes.Contains(row.Owner),
                _ => false,
            };
            if (match)
            {
                mine.Add(row);
            }
        }

        // Several rows can share one definition; the full strength then tells them apart.
        if (mine.Count > 1 && subject.Kind == LedgerRowKind.MenAtArms && subject.FullStrength > 0)
        {
            // For example, with two rows of the same owner at strengths 50,000,000 and 30,000,000,
            // a 500-man regiment keeps only the first. If none or several match, every candidate
            // is returned and Locate refuses.
            var byStrength = mine.Where(r => r.Strength == subject.FullStrength).ToList();
            if (byStrength.Count == 1)
            {
                return byStrength;
            }
        }

        return mine;
    }

    /// <summary>
    /// Yields null when the subject has no address, as for levies and knights, and also when the
    /// read fails.
    /// </summary>
    private long? TypeDefinitionOf(LedgerSubject subject)
        => subject.Address is { } address ? _process.ReadInt64(address + _layout.RegimentTypeDefinition) : null;

    /// <summary>
    /// Holds the row's address together with the owner, key and strength that Rows read from it.
    /// </summary>
    private sealed record Row(long Address, long Owner, int Key, long Strength);
}
