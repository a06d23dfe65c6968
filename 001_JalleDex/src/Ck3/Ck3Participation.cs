/*
 * Reads each combat side's participation vector out of CK3's memory and works out which army
 * owners have no row yet; it also sums, per owner, the losses a set of planned writes would
 * inflict against the men that owner leads. Ready chains the rest: it reads both sides, calls
 * Missing, resolves the row function and the combat database global, then reserves, emits, arms
 * and waits on a stub that asks the game for the rows. Finally it re-reads both sides to count
 * what was added. Every failure before that re-read returns Added 0 with the reason.
 */
using System.Runtime.Versioning;
using JalleDex.Ck3.Agent;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// The participation rows that are there and the ones that must be added.
/// </summary>
public static class Ck3Participation
{
    /// <summary>
    /// A combat names two sides. More rows than this is not a participation vector.
    /// </summary>
    public const int MostRows = 4096;

    /// <summary>
    /// Every row, or nothing and why. A read that fails is not an empty vector.
    /// </summary>
    public static IReadOnlyList<ParticipationRow>? Read(ICk3Memory memory, Ck3Layout layout,
        long side, out string problem)
    {
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(layout);
        // Pointer, capacity and count are each read separately, and any of them may come back
        // null.
        var array = memory.ReadInt64(side + layout.SideParticipationArray);
        var capacity = memory.ReadInt32(side + layout.SideParticipationCapacity);
        var count = memory.ReadInt32(side + layout.SideParticipationCount);
        if (array is not { } rows || capacity is not { } cap || count is not { } havers)
        {
            problem = $"the participation vector of the side at 0x{side:X} could not be read";
            return null;
        }
        // An empty vector is accepted before the pointer is checked, so a side with no rows
        // succeeds even when its pointer is zero.
        if (havers == 0) { problem = string.Empty; return []; }
        // Rejects values that cannot be a real vector. For example, a count of 3 with a capacity
        // of 2 fails, as does any pointer at or below 0x10000 or at or above 0x7FFF_FFFF_FFFF.
        if (havers < 0 || havers > MostRows || cap < havers
            || rows is <= 0x10000 or >= 0x0000_7FFF_FFFF_FFFF)
        {
            problem = $"the participation vector of the side at 0x{side:X} reads {havers} row(s) in " +
                $"room for {cap} at 0x{rows:X}, which is not a vector";
            return null;
        }
        // All rows are fetched in one block of count times stride bytes, which is bounded because
        // the count is at most MostRows.
        var blob = memory.Read(rows, havers * layout.ParticipationStride);
        if (blob is null)
        {
            problem = $"the {havers} participation row(s) at 0x{rows:X} could not be read";
            return null;
        }
        var list = new List<ParticipationRow>(havers);
        for (var i = 0; i < havers; i++)
        {
            // Row i starts at i times the stride inside the block, so with a stride of 24 row 2
            // starts at byte 48. The layout's field offsets are added to that start.
            var start = i * layout.ParticipationStride;
            list.Add(new ParticipationRow(rows + start,
                BitConverter.ToInt32(blob, start + layout.ParticipationOwner),
                BitConverter.ToInt32(blob, start + layout.ParticipationWeight),
                BitConverter.ToInt64(blob, start + layout.ParticipationLosses)));
        }
        problem = string.Empty;
        return list;
    }

    /// <summary>
    /// For every army owner on each side, the losses the writes inflict on its
    /// regiments and the men it leads, ordered by side and owner.
    /// </summary>
    public static IReadOnlyList<ParticipationShare> Shares(LiveBattle battle,
        IReadOnlyList<PlannedWrite> writes)
    {
        ArgumentNullException.ThrowIfNull(battle);
        ArgumentNullException.ThrowIfNull(writes);
        var ownerOf = new Dictionary<(int Side, int Regiment), int>();
        var men = new Dictionary<(int Side, int Owner), int>();
        for (var i = 0; i < battle.Sides.Count; i++)
        {
            var side = battle.Sides[i];
            foreach (var army in side.Armies)
            {
                // Armies without a present owner are skipped, so their regiments never enter
                // ownerOf and their writes are ignored below.
                if (!PackedHandle.IsPresent(army.OwnerHandle)) continue;
                foreach (var regiment in army.Regiments)
                {
                    ownerOf[(side.Index, regiment.Handle)] = army.OwnerHandle;
                    // Champions are mapped to an owner but add no men.
                    if (regiment.Kind != RegimentKind.Champion)
                    {
                        men.TryGetValue((side.Index, army.OwnerHandle), out var have);
                        // A negative men count adds nothing instead of lowering the owner's total.
                        men[(side.Index, army.OwnerHandle)] = have + Math.Max(0, regiment.Men);
                    }
                }
            }
        }
        // Only writes on non-champion regiments with a known owner count, and negative losses
        // count as 0.
        var dead = writes.Where(w => w.Regiment.Kind != RegimentKind.Champion)
            .Where(w => ownerOf.ContainsKey((w.SideIndex, w.Regiment.Handle)))
            .GroupBy(w => (w.SideIndex, ownerOf[(w.SideIndex, w.Regiment.Handle)]))
            .ToDictionary(g => g.Key, g => g.Sum(w => Math.Max(0, w.Losses)));
        // Owners leading 0 men are dropped even if writes hit them. Owners with men but no writes
        // get 0 losses.
        return men.Where(owner => owner.Value > 0)
            .Select(owner => new ParticipationShare(owner.Key.Side, owner.Key.Owner,
                dead.TryGetValue(owner.Key, out var losses) ? losses : 0, owner.Value))
            .OrderBy(share => share.SideIndex).ThenBy(share => share.Owner).ToList();
    }

    /// <summary>
    /// Which battle owners have no row yet, counted only where the read was
    /// whole, because a side we have not read tells us nothing about the others.
    /// </summary>
    public static IReadOnlyList<ParticipationOwner> Missing(LiveBattle battle,
        Ck3Layout layout, IReadOnlyList<IReadOnlyList<ParticipationRow>?> rows)
    {
        ArgumentNullException.ThrowIfNull(battle);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(rows);
        var missing = new List<ParticipationOwner>();
        // Only sides 0 and 1 that have a matching entry in rows are checked. The entry is then
        // indexed by the side's Index.
        foreach (var side in battle.Sides.Where(s => s.Index is 0 or 1 && s.Index < rows.Count))
        {
            var have = new HashSet<int>(rows[side.Index]!.Select(row => row.Owner));
            var offset = side.Index == 0 ? layout.CombatSide1 : layout.CombatSide2;
            // An owner is missing when it leads at least one army that has regiments, is present,
            // and has no row on that side. Distinct keeps owners with several armies from being
            // listed twice.
            foreach (var owner in side.Armies
                .Where(a => a.Regiments.Count > 0)
                .Select(a => a.OwnerHandle)
                .Where(PackedHandle.IsPresent)
                .Distinct()
                .Where(owner => !have.Contains(owner)))
                missing.Add(new ParticipationOwner(offset, owner));
        }
        return missing;
    }

    /// <summary>
    /// Has CK3 a row for every owner, and if not, asks it once for the missing
    /// ones. Every failure says what still holds, because "no" and
    /// "I could not ask" are not the same answer.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static ParticipationReadied Ready(Ck3WriteAuthority authority, ICk3Memory memory,
        Ck3Layout layout, LiveBattle battle)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(battle);
        // Anything but a two-sided, addressed, ongoing battle has nothing to add.
        if (battle.Sides.Count != 2 || battle.Address == 0 || battle.State != Ck3CombatState.Ongoing)
            return new ParticipationReadied(0,
                "not a battle CK3 is fighting, so it has no rows to add");
        var rows = new List<IReadOnlyList<ParticipationRow>>();
        // Sides are read in Index order, so for sides 0 and 1 the list position matches the index
        // that Missing uses. One failed read aborts the whole call.
        foreach (var side in battle.Sides.OrderBy(s => s.Index))
        {
            var read = Read(memory, layout, side.Address, out var problem);
            if (read is null) return new ParticipationReadied(0, problem);
            rows.Add(read);
        }
        var missing = Missing(battle, layout, rows);
        if (missing.Count == 0)
            return new ParticipationReadied(0, "every army owner already has a row");
        var addresses = Ck3FateAddresses.For(layout, out var addressProblem);
        if (addresses is null) return new ParticipationReadied(0, addressProblem);
        var function = addresses.GetOrAddParticipation;
        if (function is null)
            return new ParticipationReadied(0,
                $"CK3 {layout.Build}'s row function is not mapped");
        if (!Ck3DatabaseGlobals.For(layout.Tables, out var globalProblem)
            .TryGetValue("CCombat", out var globalRva))
            return new ParticipationReadied(0, globalProblem.Length > 0 ? globalProblem
                : "the combat database's global is not known");
        if (!Ck3EffectResolver.MayRun(authority, memory, out var mayNot))
            return new ParticipationReadied(0, mayNot);
        if (!function.Callable(memory, out var target, out var callable))
            return new ParticipationReadied(0, callable);
        // The stub guard is given this handle so it can compare the combat against the one read
        // here.
        if (memory.ReadInt32(battle.Address + layout.CombatHandle) is not { } combatHandle
            || !PackedHandle.IsPresent(combatHandle))
            return new ParticipationReadied(0, "the combat's own handle could not be read");
        var module = (ulong)memory.ModuleBase.ToInt64();
        // The reservation is disposed when the method returns, on every path.
        using var stub = Ck3DispatchRun.Reserve(authority,
            Ck3ParticipationStub.SizeFor(missing.Count) + 64, 64, 16,
            14631366225390538255ul, out var reservation);
        // The first 24 data bytes are cleared before the code runs. The result word read back
        // later then starts at zero and not at leftover content.
        if (stub is null || !stub.WriteData(0, new byte[24], out reservation))
            return new ParticipationReadied(0, reservation);
        // The guard carries the database global address, slot layout, battle address, handle, id,
        // the ongoing state and winner -1. Outcome 2 below reports that the combat no longer
        // matched or had finished.
        var code = Ck3ParticipationStub.Emit(new ParticipationCall(target,
            new ParticipationGuard(module + (ulong)globalRva,
                layout.DatabaseSlotArray, layout.DatabaseBound, layout.DatabaseFirstSlot,
                layout.DatabaseSlotStride, (ulong)battle.Address,
                layout.CombatHandle, combatHandle, layout.CombatId, battle.Id,
                layout.CombatState, (int)Ck3CombatState.Ongoing,
                layout.CombatWinner, -1),
            missing, stub.DataAddress, stub.DataAddress + 16ul,
            module + (ulong)addresses.PausedGameThreadEntry.Rva));
        // Arming comes only after a successful Prepare. Either failure returns its message.
        if (!stub.Prepare(code, out var preparation)
            || !stub.Arm(addresses.PausedGameThreadEntry, addresses.CharacterTransactionRva, out preparation))
            return new ParticipationReadied(0, preparation);
        // The wait is five seconds. On timeout the stub's own problem text is returned.
        if (!stub.WaitForFinish(TimeSpan.FromSeconds(5)))
            return new ParticipationReadied(0, stub.Problem);
        // The first 8 data bytes hold the outcome: 2 means no row was asked for, 1 means the call
        // ran, and any other value or a short read leaves the result unknown.
        var outcome = stub.ReadData(0, 8);
        if (outcome?.Length == 8 && BitConverter.ToUInt64(outcome, 0) == 2ul)
            return new ParticipationReadied(0,
                "CK3 had already finished the battle, or it was not this one any more, " +
                "so no row was asked for");
        if (outcome?.Length != 8 || BitConverter.ToUInt64(outcome, 0) != 1ul)
            return new ParticipationReadied(0,
                "the stub finished but its result reads " +
                (outcome?.Length == 8 ? BitConverter.ToUInt64(outcome, 0).ToString() : "unreadable") +
                ", so whether CK3 added the rows is UNKNOWN");
        var added = 0;
        var left = new List<int>();
        foreach (var side in battle.Sides.OrderBy(s => s.Index))
        {
            // If this re-read fails, every owner that was missing on that side is reported as
            // left.
            var now = Read(memory, layout, side.Address, out _);
            var offset = side.Index == 0 ? layout.CombatSide1 : layout.CombatSide2;
            // Missing owners are matched to a side by the side offset that Missing stored, not by
            // index.
            foreach (var owner in missing.Where(m => m.SideOffset == offset))
                if (now is not null && now.Any(r => r.Owner == owner.Owner)) added++;
                else left.Add(owner.Owner);
        }
        // Added counts only rows that are actually visible now, and the message names either the
        // owners still lacking a row or all the owners that were asked for.
        return new ParticipationReadied(added, left.Count != 0
            ? $"CK3 added {added} participation row(s); none reads for " +
              string.Join(", ", left)
            : $"CK3 added {added} participation row(s) for " +
              string.Join(", ", missing.Select(m => m.Owner)));
    }
}

/// <summary>
/// What asking CK3 for the missing rows established. Added is how many of the
/// missing owners have a row afterwards; Said is why.
/// </summary>
public sealed record ParticipationReadied(int Added, string Said);
