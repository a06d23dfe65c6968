using JalleDex.Ck3.Agent;
using JalleDex.Core.Ck3;
using System.Runtime.Versioning;

namespace JalleDex.Ck3;

/// <summary>
/// Puts the taking of a keep on the war's own books, as CK3 keeps it.
/// </summary>
/// <remarks>
/// The battle result is made by CK3's own constructor, called from a stub run at a paused game
/// thread; the sides' figures and the participants' credit-book deltas are worked out here, and
/// the record is read back off the war afterwards to confirm it is the assault's.
/// </remarks>
public static class Ck3AssaultWar
{
    /// <summary>
    /// The battle contribution the assault is worth: the smaller side's men times the multiplier,
    /// which is in hundred-thousandths.
    /// </summary>
    public static int ContributionValue(int firstBrought, int secondBrought, long multiplier)
        => (int)(Math.Max(0, Math.Min(firstBrought, secondBrought)) * multiplier / 100000L);

    /// <summary>
    /// A participant's share of <paramref name="value"/> at the casus belli's participation
    /// multiplier, which is in hundred-thousandths.
    /// </summary>
    public static int Scaled(int value, long participationMult)
        => (int)(value * participationMult / 100000L);

    /// <summary>
    /// The one owner of a side's battle contribution, if there is exactly one.
    /// </summary>
    public static int? SoleOwner(IEnumerable<(int Owner, int Weight)> owners)
    {
        // The distinct owners who brought anyone, or null unless there is exactly one.
        var distinct = owners.Where(o => o.Weight > 0).Select(o => o.Owner).Distinct().ToList();
        // An empty list, or one whose owners all brought nobody, also gives null. An owner listed
        // twice counts once.
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>That the battle is the war's attacking side's win or loss.</summary>
    /// <remarks>
    /// The besiegers' own result when they are the war's attackers, its reverse when they are
    /// its defenders.
    /// </remarks>
    public static bool AttackerWon(bool besiegersWon, bool besiegerAttacks)
        => besiegersWon == besiegerAttacks;

    /// <summary>
    /// This settled assault's credit-book deltas, one per participant - and nothing else.
    /// </summary>
    /// <remarks>
    /// Each besieger in the war is booked its own losses, the war's defender the garrison's dead,
    /// and, when both multipliers read, the besiegers' sole owner and the defender each a share of
    /// the assault's battle contribution.
    /// </remarks>
    public static IReadOnlyList<AssaultCredit> Credits(
        AssaultWar war,
        IReadOnlyList<ParticipationShare> besiegerShares,
        AssaultSide besiegers,
        AssaultSide garrison,
        long? contributionMultiplier,
        List<string> lines)
    {
        // All five are required; a null one throws before anything is booked or logged.
        ArgumentNullException.ThrowIfNull(war);
        ArgumentNullException.ThrowIfNull(besiegerShares);
        ArgumentNullException.ThrowIfNull(besiegers);
        ArgumentNullException.ThrowIfNull(garrison);
        ArgumentNullException.ThrowIfNull(lines);

        var order = new List<AssaultParticipant>();
        var dead = new Dictionary<AssaultParticipant, int>();
        var contribution = new Dictionary<AssaultParticipant, int>();

        void Book(AssaultParticipant participant, int men, int share)
        {
            // A participant's first booking fixes its place in the output. Later bookings for the
            // same participant add to its totals.
            if (!dead.ContainsKey(participant))
            {
                order.Add(participant);
                dead[participant] = 0;
                contribution[participant] = 0;
            }

            // Negative losses or shares book as zero.
            dead[participant] += Math.Max(0, men);
            contribution[participant] += Math.Max(0, share);
        }

        // THE BESIEGERS: each owner's own losses.

        foreach (var brought in besiegerShares)
        {
            // A besieger missing from the war has its losses logged but booked to nobody.
            var participant = war.Find(brought.Owner);
            if (participant is not null)
            {
                Book(participant, brought.Losses, 0);
            }
            else
            {
                lines.Add(
                    $"war ledger: character {brought.Owner} brought {brought.Weight:N0} men to the assault and " +
                    $"lost {brought.Losses:N0}, but is not in {war.Said}, so it counts none of them - " +
                    "as CK3 credits a battle.");
            }
        }

        // THE GARRISON: its dead go to the war's defender.

        var defender = war.Find(war.Defender);
        if (defender is not null)
        {
            Book(defender, garrison.Dead, 0);
        }
        else
        {
            lines.Add(
                $"war ledger: character {war.Defender}, whom the siege's war is with, is not on its lists, " +
                $"so the garrison's {garrison.Dead:N0} dead count for nobody.");
        }

        if (contributionMultiplier is not { } multiplier)
        {
            lines.Add(
                "war ledger: BATTLE_WAR_CONTRIBUTION_MULTIPLIER did not read, so the assault adds to nobody's " +
                "battle contribution.");
            // Without the multiplier, losses are still returned, only with no contribution.
            return order.Where(p => dead[p] > 0 || contribution[p] > 0).Select(p => new AssaultCredit(p, dead[p], contribution[p])).ToList();
        }

        if (war.BattleParticipationMult is not { } participationMult)
        {
            lines.Add(
                "war ledger: the casus belli's battle_participation_mult did not read, so the assault adds to nobody's " +
                "battle contribution.");
            return order.Where(p => dead[p] > 0 || contribution[p] > 0).Select(p => new AssaultCredit(p, dead[p], contribution[p])).ToList();
        }

        var value = ContributionValue(besiegers.Brought, garrison.Brought, multiplier);
        // For example, 1,000 besiegers against 400 garrison with a multiplier of 50000 is worth
        // 200. A participation multiplier of 150000 then gives each side 300.
        var share = Scaled(value, participationMult);
        lines.Add(
            $"war ledger: the assault is worth {value:N0} battle contribution (the smaller side's {Math.Min(besiegers.Brought, garrison.Brought):N0} men × {multiplier / 100000d:0.###}), {share:N0} to each side's sole owner by the casus belli's × {participationMult / 100000d:0.###}.");

        // ITS OWN CONTRIBUTION: only a besieging side with a sole owner is credited.

        if (SoleOwner(besiegerShares.Select(s => (s.Owner, s.Weight))) is { } owner)
        {
            var participant = war.Find(owner);
            if (participant is not null)
            {
                Book(participant, 0, share);
            }
            else
            {
                lines.Add(
                    $"war ledger: character {owner}, the besiegers' sole owner, is not in the war, so their " +
                    "side's share goes to nobody.");
            }
        }
        else
        {
            lines.Add(
                $"war ledger: {besiegerShares.Count(s => s.Weight > 0)} owners brought men to the besieging " +
                "side, so CK3's whole-number split gives none of them its contribution, as in a battle.");
        }

        // The defender is credited only when the garrison had men. The besiegers are credited only
        // through a sole owner.
        if (defender is not null && garrison.Brought > 0)
        {
            Book(defender, 0, share);
        }

        // Participants with neither dead nor contribution are dropped, so a defender booked zero
        // of everything does not appear.
        return order
            .Where(p => dead[p] > 0 || contribution[p] > 0)
            .Select(p => new AssaultCredit(p, dead[p], contribution[p]))
            .ToList();
    }

    /// <summary>
    /// The combat block the assault's battle result is built from, laid out as the combat's own
    /// fields: both sides' identities, the winner, the place, and each side's starting and
    /// remaining men.
    /// </summary>
    public static byte[] StandIn(Ck3Layout layout, AssaultStandInSpec spec)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(spec);

        if (spec.Location == 0)
        {
            throw new ArgumentException(
                "the assault has no place; a battle result's is read through",
                nameof(spec));
        }

        var data = new byte[layout.CombatSize];

        // The values go in the machine's byte order, at the offsets the layout gives.
        void Put32(int at, int value) => BitConverter.GetBytes(value).CopyTo(data, at);
        void Put64(int at, long value) => BitConverter.GetBytes(value).CopyTo(data, at);

        // SIDE 1 IS THE ATTACKER and side 2 the defender - CK3's own order. A stub that got these
        // the other way round would write someone else's battle.

        Put32(layout.CombatSide1 + layout.SideIdentity, spec.Besieger);
        // The war's defender goes into side 2 whatever the assault's outcome; the winner is
        // written separately.
        Put32(layout.CombatSide2 + layout.SideIdentity, spec.Defender);

        // The winner as a side index: 0 the besiegers, 1 the garrison.
        Put32(layout.CombatWinner, spec.BesiegersWon ? 0 : 1);
        // The place is a 64-bit field, unlike the 32-bit identities.
        Put64(layout.CombatLocation, spec.Location);

        var sides = new[] { (Offset: layout.CombatSide1, Side: spec.Besiegers), (Offset: layout.CombatSide2, Side: spec.Garrison) };
        foreach (var (offset, side) in sides)
        {
            var brought = Math.Max(0, side.Brought);
            // Dead is held between zero and the men brought, so the remaining total is never
            // negative. IsThisAssault clamps the same way, so a record made from this block
            // compares equal to it.
            var dead = Math.Min(brought, Math.Max(0, side.Dead));

            // Men are written in hundred-thousandths. With 1,200 brought and 300 dead, the
            // starting total is 120,000,000 and the current total is 90,000,000.
            Put64(offset + layout.SideStartingTotal, brought * 100000L);
            Put64(offset + layout.SideCurrentTotal, (brought - dead) * 100000L);
        }

        return data;
    }

    /// <summary>
    /// The last battle result on a war, read back out of the game, or null when the war has none
    /// or it cannot be read.
    /// </summary>
    public static AssaultRecordRead? LastRecord(ICk3Memory memory, Ck3Layout layout, long war)
    {
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(layout);

        // A count that is zero or below, or above 100000, is taken as an unreadable war rather
        // than followed into memory.
        if (memory.ReadInt32(war + layout.WarBattleResultCount) is not { } count || count <= 0 || count > 100000)
        {
            return null;
        }

        if (memory.ReadInt64(war + layout.WarBattleResultArray) is not { } results || results == 0)
        {
            return null;
        }

        // The result array holds one 8-byte pointer per battle, so the last one sits at (count -
        // 1) * 8. A count of 3 reads the pointer at offset 16.
        if (memory.ReadInt64(results + (count - 1) * 8L) is not { } address || address == 0)
        {
            return null;
        }

        var data = memory.Read(address, layout.BattleResultSize);
        if (data is null)
        {
            return null;
        }

        return new AssaultRecordRead(
            address,
            BitConverter.ToInt32(data, layout.BattleResultAttackerCommander),
            BitConverter.ToInt32(data, layout.BattleResultAttackerMen),
            BitConverter.ToInt32(data, layout.BattleResultAttackerCasualties),
            BitConverter.ToInt32(data, layout.BattleResultDefenderCommander),
            BitConverter.ToInt32(data, layout.BattleResultDefenderMen),
            BitConverter.ToInt32(data, layout.BattleResultDefenderCasualties),
            BitConverter.ToInt64(data, layout.BattleResultLocation),
            BitConverter.ToInt64(data, layout.BattleResultWarScore),
            data[layout.BattleResultAttackerWon] != 0,
            data[layout.BattleResultAttackerInitiated] != 0);
    }

    /// <summary>
    /// Whether a battle result carries exactly the assault's place, leaders, numbers and outcome.
    /// </summary>
    public static bool IsThisAssault(AssaultRecordRead result, PendingAssaultRecord pending)
    {
        var spec = pending.StandIn;
        // These clamps must stay the same as StandIn's; otherwise a result built from the block
        // would never read as this assault.
        var besiegersBrought = Math.Max(0, spec.Besiegers.Brought);
        var garrisonBrought = Math.Max(0, spec.Garrison.Brought);

        return result.Location == spec.Location
            && result.AttackerCommander == spec.Besieger
            && result.DefenderCommander == spec.Defender
            && result.AttackerMen == besiegersBrought
            && result.AttackerCasualties == Math.Min(besiegersBrought, Math.Max(0, spec.Besiegers.Dead))
            && result.DefenderMen == garrisonBrought
            && result.DefenderCasualties == Math.Min(garrisonBrought, Math.Max(0, spec.Garrison.Dead))
            && result.AttackerWon == pending.AttackerWon
            && result.AttackerInitiated == pending.AttackerInitiated;
    }

    /// <summary>
    /// The war's last battle, when it is already this assault.
    /// </summary>
    public static AssaultRecordRead? AlreadyOnTheWar(ICk3Memory memory, Ck3Layout layout, PendingAssaultRecord pending)
    {
        ArgumentNullException.ThrowIfNull(pending);

        var last = LastRecord(memory, layout, pending.War.Address);
        // A last battle that reads but is not this assault gives null, the same as no battle at
        // all.
        return last is not null && IsThisAssault(last, pending) ? last : null;
    }

    /// <summary>A battle result in one line.</summary>
    public static string Describe(AssaultRecordRead result)
        => $"{result.AttackerMen:N0} besiegers ({result.AttackerCasualties:N0} dead) against {result.DefenderMen:N0} " +
           $"({result.DefenderCasualties:N0} dead), war score {result.WarScore / 100000d:0.##} " +
           $"to the war's {(result.AttackerWon ? "attackers" : "defenders")}";

    /// <summary>
    /// Has CK3 put the assault on its war as a battle, by its own battle-result constructor, and
    /// reads the result back to say what was made.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static AssaultRecorded Record(Ck3WriteAuthority authority, ICk3Memory memory, Ck3Layout layout, PendingAssaultRecord pending)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(pending);

        var war = pending.War;

        AssaultRecorded No(string why)
            => new AssaultRecorded(false, $"war ledger: the assault was NOT put on {war.Said}: {why}.");

        var spec = pending.StandIn;
        // This is checked before StandIn, which would throw for the same reason.
        if (spec.Location == 0)
        {
            return No("it has no place, and a battle result's place is read through");
        }

        // Only the war's last battle is checked, so the same assault is not put on twice in a row.
        var already = AlreadyOnTheWar(memory, layout, pending);
        if (already is not null)
        {
            return new AssaultRecorded(
                false,
                $"war ledger: the assault is already {war.Said}'s last battle ({Describe(already)}), so it was " +
                "not put on twice.",
                already);
        }

        var fate = Ck3FateAddresses.For(layout, out var fateProblem);
        if (fate is null)
        {
            return No(fateProblem);
        }

        if (fate.OperatorNew is not { } operatorNew
            || fate.BattleResultConstructor is not { } constructor
            || fate.PointerVectorPush is not { } push
            || fate.RelationBetween is not { } relationBetween)
        {
            // All four functions must be mapped for this build, or nothing is attempted.
            return No("CK3 " + layout.Build + "'s battle result functions are not mapped");
        }

        var globals = Ck3DatabaseGlobals.For(layout.Tables, out var globalsProblem);
        if (!globals.TryGetValue("CWar", out var warDatabase) || !globals.TryGetValue("CCharacter", out var characterDatabase))
        {
            return No(globalsProblem.Length > 0 ? globalsProblem : "the war and character databases' globals are not known");
        }

        if (!Ck3EffectResolver.MayRun(authority, memory, out var mayNot))
        {
            return No(mayNot);
        }

        // Each failing check overwrites notCallable, and the chain stops at the first one that
        // fails, so the message names that function.
        if (!operatorNew.Callable(memory, out var operatorNewAt, out var notCallable)
            || !constructor.Callable(memory, out var constructorAt, out notCallable)
            || !push.Callable(memory, out var pushAt, out notCallable)
            || !relationBetween.Callable(memory, out var relationBetweenAt, out notCallable))
        {
            return No(notCallable);
        }

        // The database globals are offsets from the module base, and this turns them into
        // addresses in the running game.
        var moduleBase = (ulong)memory.ModuleBase.ToInt64();

        DatabaseHold Hold(long database, long address, int handleOffset, int handle)
            => new DatabaseHold(
                moduleBase + (ulong)database,
                layout.DatabaseSlotArray,
                layout.DatabaseBound,
                layout.DatabaseFirstSlot,
                layout.DatabaseSlotStride,
                (ulong)address,
                handleOffset,
                handle);

        var block = StandIn(layout, spec);

        // The first 32 bytes of data are zeroed before the stub runs: the status is read back from
        // offset 0 and the pushed address from 24. A value left there from before cannot then pass
        // for the stub's. The combat block starts at 64.
        using var run = Ck3DispatchRun.Reserve(authority, 607, 64 + block.Length, 16, 14631366225390538255ul, out var runProblem);
        if (run is null || !run.WriteData(0, new byte[32], out runProblem) || !run.WriteData(64, block, out runProblem))
        {
            return No(runProblem);
        }

        var stub = Ck3AssaultRecordStub.Emit(new AssaultRecordCall(
            operatorNewAt,
            constructorAt,
            pushAt,
            relationBetweenAt,
            Hold(warDatabase, war.Address, layout.WarId, war.Handle),
            layout.WarInactive,
            layout.WarBattleResultArray,
            Hold(characterDatabase, war.BesiegerAddress, layout.CharacterId, war.Besieger),
            Hold(characterDatabase, war.DefenderAddress, layout.CharacterId, war.Defender),
            layout.RelationWar,
            layout.BattleResultSize,
            run.DataAddress + 64,
            pending.AttackerWon,
            pending.AttackerInitiated,
            run.DataAddress + 24,
            run.DataAddress,
            run.DataAddress + 16,
            moduleBase + (ulong)fate.PausedGameThreadEntry.Rva));

        // The stub must be prepared before the run is armed at the paused game thread's entry.
        if (!run.Prepare(stub, out var armProblem) || !run.Arm(fate.PausedGameThreadEntry, fate.CharacterTransactionRva, out armProblem))
        {
            return No(armProblem);
        }

        // Returning after five seconds leaves the outcome to run.Problem. Whether the stub ran is
        // not read.
        if (!run.WaitForFinish(TimeSpan.FromSeconds(5)))
        {
            return No(run.Problem);
        }

        // The stub's status: 1 made, 2 the war or a leader no longer held.
        var statusBytes = run.ReadData(0, 8);
        ulong? status = statusBytes is not null ? BitConverter.ToUInt64(statusBytes, 0) : null;

        if (status == 2)
        {
            return No("CK3 no longer held the war or one of its two leaders, or no longer named this war between them, so nothing was made");
        }

        // Anything but 1 or 2, including an unreadable status, is reported as unknown rather than
        // as nothing made.
        if (status != 1)
        {
            return No("the stub finished but its result reads " + (status?.ToString() ?? "unreadable") + ", so whether CK3 made the result is UNKNOWN");
        }

        var pushedBytes = run.ReadData(24, 8);
        // An unreadable pushed address stays 0, which a read-back result address of 0 could never
        // match, since LastRecord refuses 0.
        var pushed = pushedBytes is not null ? BitConverter.ToInt64(pushedBytes, 0) : 0L;

        var result = LastRecord(memory, layout, war.Address);
        // The war's last result must be the very block the stub pushed. Another battle added in
        // the meantime fails here even if its numbers match.
        if (result is null || result.Address != pushed)
        {
            return No($"the stub says CK3 pushed the result at 0x{pushed:X}, but the war's last battle is not it");
        }

        if (!IsThisAssault(result, pending))
        {
            return new AssaultRecorded(
                false,
                "war ledger: CK3 put a battle on " + war.Said + ", but it does not read as the assault's numbers: " + Describe(result) + ".",
                result);
        }

        return new AssaultRecorded(
            true,
            $"war ledger: CK3 put the assault on {war.Said} as a battle, by its own constructor: {Describe(result)}.",
            result);
    }
}
