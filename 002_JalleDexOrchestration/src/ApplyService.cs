using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Writeback;

namespace JalleDex.Orchestration;

/// <summary>
/// Puts a battle result back into CK3: <see cref="Prepare"/> plans it without writing, <see cref="Commit"/>
/// writes the regiments, the garrison and the siege's end, and the steps after it record the assault, take
/// the captives and post the champions' fates. Joins the planners and commits that each do one part.
/// </summary>
public static class ApplyService
{
    /// <summary>The folder the request and result are exchanged through with Bannerlord.</summary>
    public static string ExchangeDirectory => JalleDexPaths.Folder("exchange");

    /// <summary>Where Bannerlord writes the result of the battle it fought.</summary>
    public static string DefaultResultPath => Path.Combine(ExchangeDirectory, "battle-result.json");

    /// <summary>
    /// Whether the combat the result at <paramref name="resultPath"/> is for is really running in CK3.
    /// <paramref name="started"/> is the combat's number when it reads as still pending, else null.
    /// </summary>
    public static bool IsBattleRunning(Ck3Session session, string resultPath, out int? started)
    {
        started = null;
        BattleResult? result = null;
        string? problem = null;
        if (!File.Exists(resultPath) || !ContractJson.TryRead(resultPath, ref result, ref problem) || result is null
            || !BattleRequestAttempt.TryCombatId(result.BattleId, out int combat))
            return true;
        var battle = session.ReadBattles().FirstOrDefault(each => each.Id == combat);
        if (battle is null || battle.IsFightable && !battle.IsReadyToFight) started = combat;
        return battle is not null && (battle.IsReadyToFight || battle.IsInPursuit || battle.IsFinalising);
    }

    /// <summary>Plans the write-back of the result at <paramref name="resultPath"/>; nothing is written.</summary>
    public static ApplyOutcome Prepare(Ck3Session session, string resultPath, WritebackOptions? options = null,
        Ck3DataTables? tables = null)
    {
        BattleResult? result = null;
        string? problem = null;
        if (!File.Exists(resultPath) || !ContractJson.TryRead(resultPath, ref result, ref problem) || result is null)
            return ApplyOutcome.Refused("the result could not be read" + (problem is null ? "" : ": " + problem));
        BattleRequest? request = null;
        string staged = BattleRequestFiles.CanonicalArchivePath(ExchangeDirectory, "staged", result.BattleId);
        if (!File.Exists(staged) || !ContractJson.TryRead(staged, ref request, ref problem) || request is null
            || request.BattleId != result.BattleId)
            return ApplyOutcome.Refused($"the battle request for {result.BattleId} is not kept in {Path.GetDirectoryName(staged)}");
        if (result.Outcome is BattleOutcome.Abandoned)
            return ApplyOutcome.Refused("the battle was left before it was decided") with { Result = result, Request = request };

        WritebackPlan plan = WritebackPlanner.Build(request, result, options);
        if (!BattleRequestAttempt.TryCombatId(result.BattleId, out int combat))
            return ApplyOutcome.Refused("the battle id names no CK3 combat", plan.Issues) with { Plan = plan, Result = result, Request = request };
        LiveBattle? battle = session.ReadBattles().FirstOrDefault(each => each.Id == combat);
        if (battle is null)
            return ApplyOutcome.Refused($"CK3 no longer holds combat {combat}", plan.Issues) with { Plan = plan, Result = result, Request = request };
        AdaptResult adapted = LiveBattleAdapter.Adapt(battle, tables?.Types);
        if (adapted.Index is not { } index)
            return ApplyOutcome.Refused("the battle's regiments did not read", plan.Issues) with { Plan = plan, Result = result, Request = request };

        LiveWritebackPlan memory = LiveWriteback.Plan(plan, index);
        var fates = plan.Sides.SelectMany(side => side.Characters).ToList();
        string? refusal = memory.Refusals.Count > 0 ? string.Join("; ", memory.Refusals)
            : !plan.IsSafeToWrite ? "the plan is not safe to write" : null;
        return new ApplyOutcome(memory, plan, battle, fates, plan.Issues, refusal, index, result, Request: request);
    }

    /// <summary>
    /// Writes a prepared outcome into CK3, after backing up the saves. The champions' fates are held as
    /// pending traits when <paramref name="fateEffects"/> resolved, and their captures as pending captures.
    /// </summary>
    public static ApplyCommitOutcome Commit(Ck3Session session, ApplyOutcome outcome, Ck3FateEffects? fateEffects = null)
    {
        SaveBackupOutcome backup = SaveBackup.Take("battle");
        if (!outcome.CanApply)
            return new ApplyCommitOutcome(false, backup, 0, false, outcome.Refusal ?? "nothing can be written");
        if (!backup.Backed)
            return new ApplyCommitOutcome(false, backup, 0, false, backup.Refusal);

        var notes = new List<string>();
        Ck3Writer writer = session.OpenWriter();
        int written = 0;
        foreach (PlannedWrite write in outcome.Memory!.Writes)
        {
            if (!writer.Write(write, out string problem))
                return new ApplyCommitOutcome(false, backup, written, written > 0, problem, notes);
            written++;
        }
        if (ParticipationCommit.Take(writer, outcome, ParticipationCommit.WarOf(session)) is { } participation)
            notes.AddRange(participation.Problems);
        AssaultCommit? assault = AssaultCommit.Take(session, outcome);
        if (assault is not null) notes.AddRange(assault.Lines);

        var traits = new List<PendingTrait>();
        var captures = new List<PendingCapture>();
        IReadOnlyDictionary<string, ulong>? traitKeys = fateEffects is null ? null
            : Ck3Traits.Resolve(session.Memory, fateEffects.Fate, Ck3TraitApply.Keys.ToList(), out string traitProblem) is { Count: > 0 } found
                ? found : null;
        var roll = new Random();
        foreach (CharacterFate fate in outcome.Fates)
        {
            if (fateEffects is not null && traitKeys is not null && fate.Outcome is CharacterOutcome.Wounded or CharacterOutcome.Killed
                && fateEffects.AddressOf(fate.Handle) is long character
                && Ck3TraitApply.Plan(session.Memory, character, fate.WoundRank, fate.Maim, fate.LegacyWoundKind, roll.Next(100),
                    traitKeys, session.Layout, fateEffects.Fate, out _, out string planProblem) is { } calls)
                traits.AddRange(calls.Select(call => new PendingTrait(fate, call)));
            if (fate.Captured && fate.Handle is int captive
                && CaptorOf(fate.Side, outcome.Conclusion?.Siege ?? outcome.Garrison?.Siege, outcome.Battle, out _) is var (captor, captorName))
                captures.Add(new PendingCapture(fate, new Ck3CapturePlan(fate.Name, captive,
                    new Ck3Character(captorName, null, Handle: captor), captorName)));
        }

        return new ApplyCommitOutcome(true, backup, written, true, null, notes,
            outcome.Fates.Select(fate => new AppliedFate(fate, FateApplication.RecordedNotApplied, "recorded; the fate goes to CK3 after the reload")).ToList(), traits,
            outcome.Conclusion?.WillConclude == true, assault?.Record, assault?.Credits)
        {
            PendingCaptures = captures,
            GarrisonLeft = outcome.Garrison is { WillWrite: true } garrison ? garrison.Losses!.After : null,
        };
    }

    /// <summary>Puts the fought assault on its war, when the commit found one to record.</summary>
    public static AssaultRecorded? RecordAssault(Ck3Session session, ApplyCommitOutcome commit, Action<string> log)
    {
        if (commit.AssaultRecord is not { } pending) return null;
        AssaultRecorded recorded = Ck3AssaultWar.Record(session.Authority, session.Memory, session.Layout, pending);
        log(recorded.Said);
        return recorded;
    }

    /// <summary>Takes the captives the commit held, each line told as it lands.</summary>
    public static CapturePresentationRun TakeCaptivesWithPresentation(Ck3Session session, ApplyCommitOutcome commit,
        Action<string> log, Action<string> callback)
    {
        var events = new List<ApplyPresentationEvent>();
        var captives = new List<CaptiveTaken>();
        foreach (PendingCapture pending in commit.PendingCaptures)
        {
            Ck3CaptureTaken taken = pending.Plan.Take(session);
            log(taken.Said);
            callback(taken.Said);
            ApplyPresentationEvent said = ApplyPresentation.CaptureResult(pending, taken);
            events.Add(said);
            captives.Add(new CaptiveTaken(pending, taken));
        }
        return new CapturePresentationRun(captives, events);
    }

    /// <summary>Posts the champions' pending wounds and deaths to CK3, one line each.</summary>
    public static IReadOnlyList<ApplyPresentationEvent> ApplyPendingTraitsWithPresentation(Ck3Session session,
        ApplyCommitOutcome commit, Action<string> log, Action<string> callback)
    {
        var events = new List<ApplyPresentationEvent>();
        if (commit.PendingTraits.Count == 0) return events;
        if (Ck3FateAddresses.For(session.Layout, out string why) is not { } addresses)
        {
            log("champion effects unavailable: " + why);
            return events;
        }
        foreach (PendingTrait pending in commit.PendingTraits)
        {
            bool accepted = Ck3TraitApply.Apply(session.Authority, session.Memory, addresses, pending.Call, out string problem);
            ApplyPresentationEvent said = ApplyPresentation.EffectResult(pending, accepted, problem);
            log(said.English);
            callback(said.English);
            events.Add(said);
        }
        return events;
    }

    /// <summary>The fates the plan takes prisoner.</summary>
    public static IReadOnlyList<CharacterFate> CapturesToWrite(WritebackPlan plan) =>
        plan.Sides.SelectMany(side => side.Characters).Where(fate => fate.Captured).ToList();

    /// <summary>The fates the plan lets get away.</summary>
    public static IReadOnlyList<CharacterFate> GotAway(WritebackPlan plan) =>
        plan.Sides.SelectMany(side => side.Characters).Where(fate => fate.GotAway).ToList();

    /// <summary>
    /// Who takes a captive of <paramref name="side"/>: the other side's leader, as (handle, name); null with
    /// <paramref name="cannotSay"/> when it does not read.
    /// </summary>
    public static (int, string)? CaptorOf(SideRole side, LiveSiege? siege, LiveBattle? battle, out string cannotSay)
    {
        cannotSay = string.Empty;
        int captors = side == SideRole.Attacker ? 1 : 0;
        if (siege?.Besieger is { } besieger && side == SideRole.Defender)
            return (besieger.OwnerHandle, besieger.OwnerName ?? $"character {besieger.OwnerHandle}");
        if (battle is null || battle.Sides.Count <= captors)
        {
            cannotSay = "the battle did not read";
            return null;
        }
        if (battle.Sides[captors].Identity is not { } leader)
        {
            cannotSay = "the other side's leader did not read";
            return null;
        }
        return (leader.Handle, leader.Name);
    }
}
