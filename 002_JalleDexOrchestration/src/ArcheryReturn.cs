/*
 * Hands an archery podium that a battle result has already earned back to CK3 by driving a native
 * agent through a shared memory section named per CK3 process id. CanReturn checks readiness,
 * Prepare asks the agent to install shadow ranking selectors, and Arm writes the podium and a
 * commit token. Observe and Cancel then follow or withdraw the plan until the agent reports a
 * terminal state. Every public step that touches the section runs under the in-process Gate lock
 * and, for writes, a named per-pid mutex. The Plans map remembers which section each CK3 identity
 * owns between those calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;
using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>
/// Returns an already-earned archery podium to CK3's own ranking effects through the native
/// N9 agent section; this never recomputes scores.
/// </summary>
public static class ArcheryReturn
{
    /// <summary>
    /// Serialises every public operation inside this process; Prepare and Arm call CanReturn and
    /// IsPrepared while already holding it, which works because C# lock is re-entrant.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Remembered plans keyed by session.Authority.Instance with ordinal comparison; an entry here
    /// is the local claim on that CK3 process's native archery slot and stays until a terminal
    /// native state or a failed prepare removes it.
    /// </summary>
    private static readonly Dictionary<string, Prepared> Plans = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns true only when a return can start or is already prepared for this exact session and
    /// contest; why carries the refusal text otherwise.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool CanReturn(Ck3Session session, Ck3TournamentArchery? contest, out string why)
    {
        lock (Gate)
        {
            if (!MeleeReturn.Authority(session, out why) || contest is null)
            {
                // When contest is null this message replaces any authority refusal, so a missing
                // contest is always the reported reason.
                if (contest is null) why = "CK3's archery contest and qualified field have not been read.";
                return false;
            }
            // The native section already owned by this exact CK3 identity is this service's
            // implicit lease.
            if (Plans.TryGetValue(session.Authority.Instance, out var owned))
            {
                // A null read leaves ownedPodium false, so the call falls through to IsPrepared
                // rather than dropping the plan.
                var ownedState = Ck3Agent.ReadArchery(session.Pid, out var ownedObservationWhy);
                // The plan is released only when the slot still carries this plan's protocol,
                // token and lease and is acknowledged, and CK3 either cancelled or refused it, or
                // a different session object sees it consumed.
                var ownedPodium = ownedState is not null && Owned(ownedState, owned.Wire) &&
                    ownedState.Acknowledged &&
                    (ownedState.Status is AgentArcheryStatus.Cancelled or AgentArcheryStatus.Refused ||
                        (!ReferenceEquals(owned.Session, session) &&
                            ownedState.Status == AgentArcheryStatus.Consumed));
                if (ownedPodium)
                {
                    // Once CK3 has cancelled or refused the section, or another session finds it
                    // consumed, the remembered section must not gate a new return forever.
                    // Never clear work in progress.
                    Plans.Remove(session.Authority.Instance);
                }
                else
                {
                    // An existing plan that is still live short-circuits the fresh checks: the
                    // answer is whether it is prepared for this same session and field.
                    return IsPrepared(session, contest, out why);
                }
            }
            // Fresh returns need the scripts check to pass and an agent that is currently
            // responding (running: true).
            if (!MeleeReturn.Scripts(session.ExePath, out why) || !Agent(session, running: true, out why)) return false;
            var state = Ck3Agent.ReadArchery(session.Pid, out why);
            if (state is null) return false;
            // An unacknowledged command or a Prepared/Consuming status means some other plan holds
            // the slot, even though this process has none.
            if (!state.Acknowledged || state.Status is AgentArcheryStatus.Prepared or AgentArcheryStatus.Consuming)
            {
                why = "Another archery podium is still pending in this CK3 process.";
                return false;
            }
            // The final answer depends only on whether the reader can locate an effect plan for
            // this contest; its Why is passed through either way.
            var reading = session.Reader.ReadArcheryEffect(contest);
            why = reading.Why;
            return reading.Plan is not null;
        }
    }

    /// <summary>
    /// Installs the prepared selectors in CK3 and waits up to four seconds for the agent to
    /// acknowledge. It returns true with an empty why, or true without work when a plan already
    /// exists.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool Prepare(Ck3Session session, Ck3TournamentArchery contest, Action<string> report,
        out string why)
    {
        lock (Gate)
        {
            if (!CanReturn(session, contest, out why)) return false;
            // Reached only after CanReturn succeeded, so an existing entry means IsPrepared
            // already confirmed it; repeating Prepare is therefore harmless.
            if (Plans.ContainsKey(session.Authority.Instance)) return true;
            // The named mutex serialises operations on the same CK3 pid across processes; Gate
            // only covers this one. It is released in finally only after Enter succeeded.
            using var operation = OperationMutex(session.Pid);
            if (!MeleeReturn.Enter(operation, out why)) return false;
            try
            {
                var staging = StageService.WhyNotTheArcheryToStage(contest, session.Reader.ReadArchery());
                if (staging is not null) { why = staging; return false; }
                var reading = session.Reader.ReadArcheryEffect(contest);
                if (reading.Plan is not { } effect) { why = reading.Why; return false; }
                var authority = ProcessInstanceIdentity.OfCurrent();
                if (authority is null)
                {
                    why = "The Host process instance could not be established.";
                    return false;
                }
                // Captures the current bytes at the three native routines the plan will replace,
                // so they can travel in the plan; any failure aborts before a backup is taken.
                if (!MeleeReturn.OriginalBytes(session, effect.OriginalSelect, out var selectOriginal, out why) ||
                    !MeleeReturn.OriginalBytes(session, effect.BuildCandidates, out var buildOriginal, out why) ||
                    !MeleeReturn.OriginalBytes(session, effect.ExecuteChild, out var executeOriginal, out why))
                {
                    return false;
                }
                // The backup is described through report even when it fails, and a failed backup
                // stops the prepare before anything is written to CK3.
                var backup = SaveBackup.Take("archery");
                report(SaveBackup.Describe(backup));
                if (!backup.Backed)
                {
                    why = backup.Refusal ?? "The save backup failed.";
                    return false;
                }
                // The plan binds the Host's own pid and start time (as a UTC file time) to the
                // activity, phase, effect addresses, one node per selector, the original bytes and
                // two fresh tokens from NewToken.
                var plan = new AgentArcheryPlan(
                    (uint)authority.Pid,
                    (uint)contest.Activity,
                    (ulong)new DateTime(authority.StartedUtcTicks, DateTimeKind.Utc).ToFileTimeUtc(),
                    MeleeReturn.NewToken(),
                    (ulong)effect.ActivityAddress,
                    (uint)effect.PhaseIndex,
                    240u,
                    (ulong)effect.PhaseDefinition,
                    (ulong)effect.OriginalVtable,
                    (ulong)effect.OriginalSelect,
                    (ulong)effect.BuildCandidates,
                    (ulong)effect.ExecuteChild,
                    (ulong)effect.DatabaseGlobal,
                    (ulong)effect.ActivityDatabase,
                    effect.Selectors.Select(n => new AgentArcheryNode((ulong)n.Selector,
                        (ulong)n.CandidateBuilder, (ulong)n.Children, (ulong)n.SaveEffect,
                        n.Place, n.SaveKey)).ToList(),
                    selectOriginal, buildOriginal, executeOriginal, MeleeReturn.NewToken(),
                    effect.Layout.AgentProtocol);

                using var file = MemoryMappedFile.OpenExisting(AgentBlockLayout.SectionName(session.Pid));
                using var view = file.CreateViewAccessor(0, 9848,
                    MemoryMappedFileAccess.ReadWrite);
                // The slot must be idle (acknowledged and neither Prepared nor Consuming) before
                // it is overwritten, which matches the check in CanReturn but is repeated under
                // the mutex.
                var before = Read(view);
                if (!before.Acknowledged || before.Status is AgentArcheryStatus.Prepared or AgentArcheryStatus.Consuming)
                {
                    why = "The native archery slot is already in use.";
                    return false;
                }
                var refusal = AgentArchery.ProtocolRefusal(before.Protocol, plan.Protocol);
                // A null or empty refusal both mean the agent's protocol accepts this plan.
                if (refusal is not null && refusal.Length > 0) { why = refusal; return false; }
                var block = new byte[9848];
                // The full block is laid out in a scratch buffer, but only the two plan ranges are
                // copied into the live view, so the command and sequence words are written later
                // by Publish alone.
                AgentArchery.WritePlan(block, plan);
                view.WriteArray(9396L, block, 9396, 4);
                view.WriteArray(9408L, block, 9408, 360);
                // The plan is recorded before the Prepare command is published, so a transport
                // exception after publishing still finds the entry and can queue a cancel.
                Plans[session.Authority.Instance] = new Prepared(session, contest, effect, plan);
                Publish(view, before.Sequence, AgentArcheryCommand.Prepare);
                var timer = Stopwatch.StartNew();
                AgentArcheryState state;
                // Polls every 20 ms until the agent acknowledges, four seconds pass, or CK3 exits;
                // the last read state is what gets judged.
                do
                {
                    state = Read(view);
                    if (state.Acknowledged) break;
                    Thread.Sleep(20);
                }
                while (timer.Elapsed < TimeSpan.FromSeconds(4) && session.IsAlive);
                // Success needs the slot to still be owned by this plan, acknowledged, Prepared
                // with no refusal, and every shadow vtable reported as non-zero.
                if (Owned(state, plan) && state.Acknowledged &&
                    state.Status == AgentArcheryStatus.Prepared &&
                    state.Refusal == AgentArcheryRefusal.None &&
                    state.ShadowVtables.All(v => v != 0))
                {
                    why = string.Empty;
                    report("Prepared the exact archery ranking selectors; no podium committed yet.");
                    return true;
                }
                why = state.Acknowledged
                    ? $"Native archery preparation was refused: {state.Refusal}."
                    : "Native archery preparation was not acknowledged.";
                // Any other outcome, including a timeout without acknowledgement, queues a Cancel
                // on the current sequence and forgets the plan locally.
                Publish(view, state.Sequence, AgentArcheryCommand.Cancel);
                Plans.Remove(session.Authority.Instance);
                return false;
            }
            catch (Exception ex) when (MeleeReturn.TransportException(ex))
            {
                // Only a plan that was recorded gets a cancel; errors before that point just
                // report the message.
                if (Plans.ContainsKey(session.Authority.Instance)) Cancel(session, null, out _);
                why = ex.Message;
                return false;
            }
            finally { operation.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Confirms that the remembered plan belongs to this very session object and the same archery
    /// field, that the agent block matches the process image (no responsiveness required), and that
    /// the native objects still match.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool IsPrepared(Ck3Session session, Ck3TournamentArchery contest, out string why)
    {
        lock (Gate)
        {
            if (!MeleeReturn.Authority(session, out why)) return false;
            if (!Plans.TryGetValue(session.Authority.Instance, out var prepared) ||
                !ReferenceEquals(prepared.Session, session) ||
                !Ck3TournamentArcheries.SameArchery(prepared.Contest, contest))
            {
                why = "This exact CK3 session and archery field have no prepared podium return.";
                return false;
            }
            if (!Agent(session, running: false, out why)) return false;
            var state = Ck3Agent.ReadArchery(session.Pid, out why);
            if (state is null) return false;
            // Command must still be Prepare, so a slot that has moved on to a Cancel command no
            // longer counts as prepared even if its status lags.
            if (!Owned(state, prepared.Wire) || !state.Acknowledged ||
                state.Command != AgentArcheryCommand.Prepare ||
                state.Status != AgentArcheryStatus.Prepared ||
                state.Refusal != AgentArcheryRefusal.None || !Objects(session, prepared, state))
            {
                why = "The exact archery activity, phase or prepared ranking selectors changed.";
                return false;
            }
            why = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Validates the battle result against the prepared field, then writes the earned podium and
    /// the arm token into the slot. It returns a ticket, or null with why.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static ArcheryReturnTicket? Arm(Ck3Session session, Ck3TournamentArchery contest,
        BattleRequest request, BattleResult result, Action<string> report, out string why)
    {
        lock (Gate)
        {
            var refusal = ResultRefusal(contest, request, result);
            if (refusal is not null) { why = refusal; return null; }
            if (!IsPrepared(session, contest, out why)) return null;
            var staging = StageService.WhyNotTheArcheryToStage(contest, session.Reader.ReadArchery());
            if (staging is not null) { why = staging; return null; }
            var authority = ProcessInstanceIdentity.OfCurrent();
            var target = ProcessInstanceIdentity.Of(session.Pid, "ck3");
            // The request must carry the pid and start ticks of both this Host and the target CK3
            // process and a non-blank HostLeaseId; any mismatch or missing field refuses before
            // the mutex is taken.
            if (authority is null || target is null || request.Source is not
                { Ck3Pid: { } csp, Ck3StartedUtcTicks: { } cst, HostPid: { } hp, HostStartedUtcTicks: { } hst } ||
                csp != target.Pid || cst != target.StartedUtcTicks ||
                hp != authority.Pid || hst != authority.StartedUtcTicks ||
                string.IsNullOrWhiteSpace(request.Source.HostLeaseId))
            {
                why = "This archery request belongs to different CK3/Host process instances or has no operation lease.";
                return null;
            }
            using var operation = OperationMutex(session.Pid);
            if (!MeleeReturn.Enter(operation, out why)) return null;
            ArcheryReturnTicket? ticket = null;
            try
            {
                // Plans is read by indexer without a check because IsPrepared above has already
                // required the entry.
                var prepared = Plans[session.Authority.Instance];
                using var file = MemoryMappedFile.OpenExisting(AgentBlockLayout.SectionName(session.Pid));
                using var view = file.CreateViewAccessor(0, 9848,
                    MemoryMappedFileAccess.ReadWrite);
                var before = Read(view);
                // Each podium entrant id from the scores is mapped to the single request entrant
                // with that id and its CK3 handle; ResultRefusal has already required that podium
                // to exist.
                var commit = ArcheryContest.Podium(result.Archery!.Scores)!
                    .Select(id => (uint)request.Archery!.Entrants.Single(e => e.Id == id).Ck3Handle!.Value)
                    .ToList();
                var token = AgentArchery.EncodeArm(prepared.Wire.Token);
                // A slot already carrying an arm commit is accepted only if it is this plan's
                // token with the same podium, which makes repeating Arm idempotent instead of
                // overwriting a different result.
                if (!Owned(before, prepared.Wire) || !before.Acknowledged ||
                    before.Command != AgentArcheryCommand.Prepare ||
                    before.Status != AgentArcheryStatus.Prepared ||
                    before.Refusal != AgentArcheryRefusal.None ||
                    (before.ArmCommit != 0 && (before.ArmCommit != token || prepared.Podium is null ||
                        !prepared.Podium.SequenceEqual(commit))))
                {
                    why = "The archery preparation changed or already carries a different podium.";
                    return null;
                }
                report("Committing the earned archery podium for CK3's own ranking effects; not consumed yet.");
                // Publish the user's podium only after this command-sequence owns phase preparation.
                if (before.ArmCommit == 0)
                {
                    // WritePodium lays the handles out in a full-size scratch block and only its
                    // 12-byte podium range is copied, which holds the three uint handles.
                    var podium = new byte[9848];
                    AgentArchery.WritePodium(podium, commit);
                    view.WriteArray(9744L, podium, 9744, 12);
                    // The podium and ticket are recorded before the token is written, so the
                    // transport catch below can hand back the ticket even if the write itself
                    // throws.
                    Plans[session.Authority.Instance] = prepared with { Podium = commit };
                    ticket = new ArcheryReturnTicket(prepared.Wire.Token, contest.Activity,
                        contest.PhaseIndex, false);
                    // The barriers keep the podium bytes ahead of the token write, so the agent
                    // never sees the commit token with a stale podium.
                    Thread.MemoryBarrier();
                    view.Write(9408L, token);
                    Thread.MemoryBarrier();
                }
                else
                    ticket = new ArcheryReturnTicket(prepared.Wire.Token, contest.Activity,
                        contest.PhaseIndex, false);
                // Reads the slot back; if the token did not stick, a cancel is queued on the
                // pre-arm sequence and no ticket is returned.
                var confirmed = Read(view);
                if (confirmed.ArmCommit != token)
                {
                    Publish(view, before.Sequence, AgentArcheryCommand.Cancel);
                    why = "The podium commit could not be verified; cancellation was queued.";
                    return null;
                }
                why = string.Empty;
                return ticket;
            }
            catch (Exception ex) when (MeleeReturn.TransportException(ex))
            {
                // A transport/timeout error may happen after the commit publish. Queue cancellation
                // against the same native slot and expose the existing ticket for future recovery;
                // never clear a locally remembered podium while the native commit value is unknown.
                var cancelled = Cancel(session, null, out var cancelWhy);
                why = cancelled
                    ? ex.Message + "; cancellation was queued."
                    : "Archery delivery could not be confirmed or cancelled: " + ex.Message + "; " + cancelWhy;
                return cancelled || ticket is null
                    ? null
                    : ticket with { CommitUncertain = true };
            }
            finally { operation.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Returns null when the result can be returned, otherwise a reason. It checks contract
    /// problems first (joined with "; "), then that this is a non-stalemate archery engagement with
    /// a complete podium, then that the field still matches.
    /// </summary>
    public static string? ResultRefusal(Ck3TournamentArchery contest, BattleRequest request,
        BattleResult result)
    {
        var problems = ContractValidator.Problems(request, result);
        if (problems.Count != 0) return string.Join("; ", problems);
        if (request.Engagement != EngagementKind.Archery || request.Archery is null ||
            result.Outcome == BattleOutcome.Stalemate || result.Archery is null ||
            ArcheryContest.Podium(result.Archery.Scores) is null)
            return "The archery contest has no complete earned podium to return.";
        // Rebuilds the archery terms from the live contest and the request's sides; a null field
        // passes the builder's reason straight through.
        var field = StageService.ArcheryTermsFor(contest, request.Sides, out var why);
        if (field is null) return why;
        // Every earned place must map to one exact qualified entry of the frozen field.
        if (!field.Entrants.Select(e => (e.Id, e.Ck3Handle)).OrderBy(e => e.Id)
            .SequenceEqual(request.Archery.Entrants.Select(e => (e.Id, e.Ck3Handle)).OrderBy(e => e.Id)))
            return "The archery request no longer matches the exact CK3 field.";
        return null;
    }

    /// <summary>
    /// Withdraws this session's plan. No plan counts as success, a ticket must match the plan's
    /// token, and once CK3 has started consuming the podium nothing is undone.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool Cancel(Ck3Session session, ArcheryReturnTicket? ticket, out string why)
    {
        lock (Gate)
        {
            if (!MeleeReturn.Authority(session, out why)) return false;
            if (!Plans.TryGetValue(session.Authority.Instance, out var prepared))
            {
                why = string.Empty;
                return true;
            }
            if (!ReferenceEquals(prepared.Session, session) ||
                ticket is not null && ticket.Token != prepared.Wire.Token)
            {
                why = "The cancellation does not own this prepared archery return.";
                return false;
            }
            using var operation = OperationMutex(session.Pid);
            if (!MeleeReturn.Enter(operation, out why)) return false;
            try
            {
                using var file = MemoryMappedFile.OpenExisting(AgentBlockLayout.SectionName(session.Pid));
                using var view = file.CreateViewAccessor(0, 9848,
                    MemoryMappedFileAccess.ReadWrite);
                var state = Read(view);
                // If the slot now carries another token or lease, it no longer belongs to this
                // plan, and the local entry is left in place.
                if (state.Token != prepared.Wire.Token || state.OwnerLease != prepared.Wire.OwnerLease)
                {
                    why = "The native archery token changed.";
                    return false;
                }
                // Any stage count above zero also blocks cancellation, even while the status has
                // not yet reached Consuming.
                if (state.Status is AgentArcheryStatus.Consuming or AgentArcheryStatus.Consumed ||
                    state.Stages != 0)
                {
                    why = "CK3 has started binding the podium; cancellation cannot undo it.";
                    return false;
                }
                // A slot that CK3 already ended is released locally at once; otherwise the Cancel
                // command is only queued and the entry stays until Observe or CanReturn sees the
                // terminal status.
                if (state.Acknowledged && state.Status is AgentArcheryStatus.Cancelled or
                    AgentArcheryStatus.Refused)
                {
                    Plans.Remove(session.Authority.Instance);
                    why = string.Empty;
                    return true;
                }
                Publish(view, state.Sequence, AgentArcheryCommand.Cancel);
                why = "Archery cancellation queued; the native worker restores its selectors on resume.";
                return true;
            }
            catch (Exception ex) when (MeleeReturn.TransportException(ex))
            {
                why = ex.Message;
                return false;
            }
            finally { operation.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Reports the live state of this process's plan, or null when there is none, with the
    /// activity, planned phase and currently readable phase filled in.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static ArcheryReturnReading? Observe(Ck3Session session)
    {
        lock (Gate)
        {
            if (!Plans.TryGetValue(session.Authority.Instance, out var prepared)) return null;
            var native = Ck3Agent.ReadArchery(session.Pid, out var whyNative);
            // When the read fails, the native reason is used if non-empty; otherwise the slot is
            // reported as no longer carrying the plan's token.
            if (native is null || !Owned(native, prepared.Wire))
                return new ArcheryReturnReading(prepared.Wire.Token, ArcheryReturnState.Unavailable,
                    whyNative.Length>0?whyNative:"The native archery token changed.", native,
                    prepared.Contest.Activity, prepared.Contest.PhaseIndex, null);
            // If the phase is not readable, keep the native state but leave the phase unknown.
            var observed = Reading(native) with
            {
                Activity = prepared.Contest.Activity,
                ExpectedPhaseIndex = prepared.Contest.PhaseIndex,
                CurrentPhaseIndex = ObservedPhase(session, prepared)
            };
            // Consumed is only trusted when CK3's observed podium equals the podium Arm committed;
            // a mismatch reports Unavailable and keeps the plan.
            if (observed.State == ArcheryReturnState.Consumed &&
                (prepared.Podium is null || !prepared.Podium.SequenceEqual(native.ObservedPodium)))
                return observed with
                {
                    State = ArcheryReturnState.Unavailable,
                    Why = "CK3's observed podium does not match the committed result."
                };
            if (observed.State is ArcheryReturnState.Consumed or ArcheryReturnState.Refused or
                ArcheryReturnState.Cancelled)
                // A terminal native state releases this process's ownership.
                Plans.Remove(session.Authority.Instance);
            return observed;
        }
    }

    /// <summary>
    /// Maps a raw agent snapshot to a public state and message. Any integrity failure yields
    /// Unavailable, for example an unsupported protocol, a zero or out-of-range token, a zero
    /// lease, an unacknowledged or foreign observation, or a Consumed status without exactly 3
    /// stages, 3 matches, a run tick and 3 distinct podium handles.
    /// </summary>
    public static ArcheryReturnReading Reading(AgentArcheryState state)
    {
        if (!AgentArchery.Speaks(state.Protocol) || state.Token == 0 || state.Token > 0x3FFFFFFFFFFFFFFFUL ||
            state.OwnerLease == 0 || state.ObservedToken != state.Token || !state.Acknowledged ||
            (state.Status == AgentArcheryStatus.Consumed && (state.Stages != 3u ||
                state.Matches != 3UL || state.LastRunTick == 0 ||
                state.ObservedPodium.Count != 3 ||
                state.ObservedPodium.Distinct().Count() != 3)))
            return new ArcheryReturnReading(state.Token, ArcheryReturnState.Unavailable,
                "The native archery observation is incomplete or belongs to another result.", state);
        // A Prepared status maps to Armed when the agent reports Armed, to Prepared when no commit
        // is written, and to Unavailable when a commit exists but is not yet armed.
        var result = state.Status switch
        {
            AgentArcheryStatus.Prepared when state.Armed => ArcheryReturnState.Armed,
            AgentArcheryStatus.Prepared when state.ArmCommit == 0 => ArcheryReturnState.Prepared,
            AgentArcheryStatus.Consuming => ArcheryReturnState.Consuming,
            AgentArcheryStatus.Consumed => ArcheryReturnState.Consumed,
            AgentArcheryStatus.Cancelled => ArcheryReturnState.Cancelled,
            AgentArcheryStatus.Refused => ArcheryReturnState.Refused,
            _ => ArcheryReturnState.Unavailable
        };
        // Refused and Unavailable share the default message, which embeds the native refusal code.
        var why = result switch
        {
            ArcheryReturnState.Consumed => "CK3 bound all three earned podium places in its own ranking effects.",
            ArcheryReturnState.Armed => "The archery podium is ready for CK3's phase end; not consumed yet.",
            ArcheryReturnState.Consuming => "CK3 is binding the archery podium.",
            ArcheryReturnState.Prepared => "The archery ranking selectors are prepared; no podium committed yet.",
            ArcheryReturnState.Cancelled => "The prepared archery return was cancelled.",
            _ => $"Archery result return is unavailable ({state.Refusal})."
        };
        return new ArcheryReturnReading(state.Token, result, why, state);
    }

    /// <summary>
    /// Reports whether two readings differ in any public field or any native snapshot field; two
    /// nulls count as unchanged and one null as changed.
    /// </summary>
    public static bool ObservationChanged(ArcheryReturnReading? before, ArcheryReturnReading? after)
    {
        if (before is null || after is null) return before != after;
        if (before.Token != after.Token || before.State != after.State || before.Why != after.Why ||
            before.Activity != after.Activity ||
            before.ExpectedPhaseIndex != after.ExpectedPhaseIndex ||
            before.CurrentPhaseIndex != after.CurrentPhaseIndex)
            return true;
        var a = before.Native;
        var b = after.Native;
        if (a is null || b is null) return a != b;
        return a.Command != b.Command || a.Sequence != b.Sequence || a.Ack != b.Ack ||
            a.Protocol != b.Protocol || a.Status != b.Status || a.Refusal != b.Refusal ||
            a.ArmCommit != b.ArmCommit || a.Token != b.Token || a.OwnerLease != b.OwnerLease ||
            a.LastRunTick != b.LastRunTick || a.Matches != b.Matches || a.Delegated != b.Delegated ||
            a.ObservedToken != b.ObservedToken || a.Stages != b.Stages ||
            !a.ShadowVtables.SequenceEqual(b.ShadowVtables) ||
            !a.ObservedPodium.SequenceEqual(b.ObservedPodium);
    }

    /// <summary>
    /// Formats a one-line diagnostic: activity and phase context when an activity is known, then
    /// every native field with the commit and handles in hex and stages shown out of 3.
    /// </summary>
    public static string Diagnostics(ArcheryReturnReading reading)
    {
        var context = reading.Activity is { } activity
            ? $"activity {activity}, phase {reading.CurrentPhaseIndex?.ToString() ?? "unreadable"} " +
              $"(planned {reading.ExpectedPhaseIndex?.ToString() ?? "unknown"}); "
            : string.Empty;
        var n = reading.Native;
        return n is null ? context + "N9 snapshot unavailable" :
            context + $"N9 protocol {n.Protocol}, command {n.Command}, sequence/ACK {n.Sequence}/{n.Ack}, " +
            $"native {n.Status}/{n.Refusal}, " +
            $"commit 0x{n.ArmCommit:X}, observed token {n.ObservedToken}, owner lease {n.OwnerLease}, " +
            $"stages {n.Stages}/3, " +
            $"matches {n.Matches}, delegated {n.Delegated}, last native report tick {n.LastRunTick}, " +
            $"observed podium [{string.Join(",", n.ObservedPodium.Select(h => $"0x{h:X8}"))}], " +
            $"shadows [{string.Join(",", n.ShadowVtables.Select(v => $"0x{v:X}"))}]";
    }

    /// <summary>
    /// Reads the activity's current phase straight from CK3 memory. It returns null unless the
    /// object's vtable, handle and (when non-zero) tag still match, and its child count is 1 to 32.
    /// It also returns null unless the phase lies from 0 to that count inclusive.
    /// </summary>
    private static int? ObservedPhase(Ck3Session session, Prepared p)
    {
        var memory = session.Memory;
        var activity = p.Effect.ActivityAddress;
        // Without a native route the expected vtable becomes the module base minus one, so the
        // check fails and the phase reads as unknown.
        if (memory.ReadInt64(activity) != (long)memory.ModuleBase +
                (Ck3MeleeNativeRoute.For(session.Layout.Tables)?.ActivityVtable ?? -1L) ||
            memory.ReadInt32(activity + 8) != p.Contest.Activity ||
            p.Effect.ActivityTag != 0 && memory.ReadInt32(activity + 12) != p.Effect.ActivityTag)
            return null;
        if (memory.ReadInt32(activity + 0x3D4) is not { } childrenRaw || childrenRaw is < 1 or > 32)
            return null;
        var children = childrenRaw;
        if (memory.ReadInt32(activity + 992) is not { } phase || phase < 0 || phase > children)
            return null;
        return phase;
    }

    /// <summary>
    /// Checks the agent block for this pid: it must describe the same module base and size as the
    /// session's memory and, when running is true, report Normal health. The capability refusal
    /// must also be empty.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool Agent(Ck3Session session, bool running, out string why)
    {
        var block = Ck3Agent.Read(session.Pid, out why);
        if (block is null) return false;
        if (block.ModuleBase != session.Memory.ModuleBase.ToInt64() ||
            block.ModuleSize != session.Memory.ModuleSize)
        {
            why = "The agent describes a different CK3 process image.";
            return false;
        }
        if (running && block.Health != AgentHealth.Normal)
        {
            why = "Resume CK3 before preparing the archery return; its agent must be responding.";
            return false;
        }
        var state = Ck3Agent.ReadArchery(session.Pid, out why);
        if (state is null) return false;
        why = AgentArchery.CapabilityRefusal(block.Phase, block.BlockSize, state.Protocol);
        return why.Length == 0;
    }

    /// <summary>
    /// A snapshot belongs to a plan only when protocol, token and owner lease all match and the
    /// agent's observed token equals the plan token.
    /// </summary>
    private static bool Owned(AgentArcheryState s, AgentArcheryPlan p) =>
        s.Protocol == p.Protocol && s.Token == p.Token && s.OwnerLease == p.OwnerLease &&
        s.ObservedToken == p.Token;

    /// <summary>
    /// Podium stays null until Arm commits one; Observe compares it against CK3's observed podium.
    /// </summary>
    private sealed record Prepared(Ck3Session Session, Ck3TournamentArchery Contest,
        Ck3ArcheryEffectPlan Effect, AgentArcheryPlan Wire, IReadOnlyList<uint>? Podium = null);

    /// <summary>
    /// Re-verifies in CK3 memory that every object the plan points at is unchanged. That covers the
    /// database global, the activity's vtable, handle, tag and phase, the phase definition's
    /// vtable, and the registry and phase-table entries that point back to them.
    /// </summary>
    private static bool Objects(Ck3Session session, Prepared p, AgentArcheryState state)
    {
        var memory = session.Memory;
        var effect = p.Effect;
        var row = Ck3MeleeNativeRoute.For(session.Layout.Tables);
        // The archery route is looked up only when a melee route exists, so a non-null route
        // guarantees row is non-null for the later row! uses.
        var route = row is null ? null : Ck3ArcheryEffectRoute.For(session.Layout.Tables);
        if (route is null || state.ShadowVtables.Count != 4 || effect.Selectors.Count != 4 ||
            memory.ReadInt64(effect.DatabaseGlobal)
                is not { } global || global != effect.ActivityDatabase ||
            memory.ReadInt64(effect.ActivityAddress) !=
                (long)memory.ModuleBase + row!.ActivityVtable ||
            memory.ReadInt32(effect.ActivityAddress + 8) != effect.ActivityHandle ||
            !row.Tagged(memory, effect.ActivityAddress) ||
            memory.ReadInt32(effect.ActivityAddress + 992) != effect.PhaseIndex ||
            memory.ReadInt64(effect.PhaseDefinition) !=
                (long)memory.ModuleBase + row.PhaseVtable ||
            memory.ReadInt64(effect.ActivityDatabase + 32) is not { } registry ||
            memory.ReadInt64(effect.ActivityAddress + 968) is not { } phaseTable ||
            memory.ReadInt32(effect.ActivityDatabase + 44) is not
                { } activityCapacity ||
            activityCapacity is < 0 or > 0x01000000 ||
            (effect.ActivityHandle & 0xFFFFFF) >= activityCapacity ||
            memory.ReadInt32(effect.ActivityAddress + 980) is not { } phaseCount ||
            phaseCount is < 1 or > 32 ||
            effect.PhaseIndex >= phaseCount ||
            memory.ReadInt64(registry +
                (effect.ActivityHandle & 0xFFFFFF) * 16L + 8) !=
                effect.ActivityAddress ||
            memory.ReadInt64(phaseTable + effect.PhaseIndex * 56L) != effect.PhaseDefinition)
            return false;
        // Each of the four selectors must now carry the shadow vtable the agent reported, with a
        // single child that is the expected save effect. That save effect must have the route's
        // save vtable and the planned save key.
        for (var index = 0; index < effect.Selectors.Count; index++)
        {
            var selector = effect.Selectors[index];
            if (state.ShadowVtables[index] == 0 ||
                memory.ReadInt64(selector.Selector) != (long)state.ShadowVtables[index] ||
                memory.ReadInt64(selector.Selector + effect.Layout.Children) != selector.Children ||
                memory.ReadInt32(selector.Selector + effect.Layout.Children + 12) != 1 ||
                memory.ReadInt64(selector.Children) != selector.SaveEffect ||
                memory.ReadInt64(selector.SaveEffect) !=
                    (long)memory.ModuleBase + route.SaveVtable ||
                memory.ReadInt32(selector.SaveEffect + effect.Layout.SaveKey) !=
                    (int)selector.SaveKey)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The Local prefix scopes the mutex to the current session namespace; the pid suffix gives
    /// each CK3 process its own lock.
    /// </summary>
    private static Mutex OperationMutex(int pid) => new(false, $@"Local\JalleDex.ArcheryReturn.{pid}");

    /// <summary>
    /// Copies the whole block before parsing, and the barrier keeps the parse from running ahead of
    /// the copy.
    /// </summary>
    private static AgentArcheryState Read(MemoryMappedViewAccessor view)
    {
        var bytes = new byte[9848];
        view.ReadArray(0, bytes, 0, bytes.Length);
        Thread.MemoryBarrier();
        return AgentArchery.Read(bytes);
    }

    /// <summary>
    /// Writes the command first and then the sequence as before + 1, with a barrier between, so a
    /// reader that sees the new sequence also sees the command; callers pass the sequence from
    /// their latest read.
    /// </summary>
    private static void Publish(MemoryMappedViewAccessor view, uint before, AgentArcheryCommand command)
    {
        view.Write(9384L, (uint)command);
        Thread.MemoryBarrier();
        view.Write(9388L, before + 1);
    }
}
