/*
 * Prepares, arms, cancels and observes a single-use result for a CK3 tournament melee by
 * exchanging commands with a native agent through a per-process shared memory section. Prepare
 * checks the live game and executable bytes, takes a save backup, writes a plan into the section
 * and waits for the agent to acknowledge it. Arm then writes the winning team's commit, and Cancel
 * or Observe settle the plan afterwards. Every entry point locks Gate around the Plans dictionary,
 * keyed by the CK3 instance. Writers to the section also hold a named per-pid mutex shared with
 * other Host processes.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Reflection.PortableExecutable;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// Establishes and conditions one single-use CK3 native melee return.
/// </summary>
public static partial class MeleeReturn
{
    /// <summary>
    /// Used as the refusal text by the overload that has no session, and as its tail when no melee
    /// was read.
    /// </summary>
    public const string UnavailableReason = "An exact writable CK3 session with the N8 melee agent and reviewed tournament scripts is required.";

    /// <summary>
    /// Bundles what Prepare established. Session is compared by reference later, so a new session
    /// object for the same instance never passes IsPrepared or Cancel.
    /// </summary>
    private sealed record Prepared(
        Ck3Session Session,
        Ck3TournamentMelee Melee,
        Ck3MeleeEffectPlan Effect,
        AgentMeleePlan Wire);
    /// <summary>
    /// Monitor locks are re-entrant, so methods that call each other while holding Gate, such as
    /// Prepare calling CanReturn, do not deadlock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// At most one plan per CK3 instance key, compared ordinally. Entries are removed only when the
    /// agent reports a terminal state or Prepare fails.
    /// </summary>
    private static readonly Dictionary<string, Prepared> Plans = new(StringComparer.Ordinal);

    /// <summary>
    /// Without a session nothing can be checked, so this overload always returns false and only
    /// chooses the wording.
    /// </summary>
    public static bool CanReturn(Ck3TournamentMelee? melee, out string why)
    {
        why = melee is null
            ? "CK3's current melee and both teams have not been read. " + UnavailableReason
            : UnavailableReason;
        return false;
    }

    [SupportedOSPlatform("windows")]
    public static bool CanReturn(Ck3Session session, Ck3TournamentMelee? melee, out string why)
    {
        lock (Gate)
        {
            // A null melee overrides whatever reason Authority gave, so the caller is told to read
            // the melee first.
            if (!Authority(session, out why) || melee is null)
            {
                if (melee is null) why = "CK3's current melee and both teams have not been read.";
                return false;
            }
            // An existing plan is dropped when the agent acknowledged Cancelled or Refused, or
            // reports Consumed for a different session object. Otherwise, including an unreadable
            // or foreign slot, the answer is whether that plan is still prepared.
            if (Plans.TryGetValue(session.Authority.Instance, out var plan))
            {
                var state = Ck3Agent.ReadMelee(session.Pid, out _);
                var owned = state is not null && Owned(state, plan.Wire) && state.Acknowledged;
                if (owned && (state!.Status is AgentMeleeStatus.Cancelled or AgentMeleeStatus.Refused ||
                        (!ReferenceEquals(plan.Session, session) && state.Status == AgentMeleeStatus.Consumed)))
                {
                    Plans.Remove(session.Authority.Instance);
                }
                else return IsPrepared(session, melee, out why);
            }
            // A fresh preparation needs the agent running (health Responding), not merely present.
            if (!Scripts(session.ExePath, out why) || !Agent(session, running: true, out why)) return false;
            var existing = Ck3Agent.ReadMelee(session.Pid, out why);
            if (existing is null) return false;
            // An unacknowledged command or a Prepared/Consuming status means some plan, possibly
            // another Host's, still occupies the single slot.
            if (!existing.Acknowledged || existing.Status is AgentMeleeStatus.Prepared or AgentMeleeStatus.Consuming)
            {
                why = "Another melee result is still pending in this CK3 process."; return false;
            }
            // Success requires that the effect plan can be resolved now. Prepare repeats this
            // reading under the mutex.
            var reading = session.Reader.ReadMeleeEffect(melee, recorder: null);
            why = reading.Why;
            return reading.Plan is not null;
        }
    }

    [SupportedOSPlatform("windows")]
    public static bool Prepare(Ck3Session session, Ck3TournamentMelee melee, Action<string> report, out string why)
    {
        lock (Gate)
        {
            if (!CanReturn(session, melee, out why)) return false;
            // Idempotent: CanReturn just confirmed the existing plan via IsPrepared, so no second
            // preparation is written.
            if (Plans.ContainsKey(session.Authority.Instance)) return true;
            // A named mutex serialises the read-modify-write of the shared section across Host
            // processes, which Gate cannot do.
            var mutex = OperationMutex(session.Pid);
            try
            {
                if (!Enter(mutex, out why)) return false;
                try
                {
                    // The game is re-read under the mutex, so a melee that changed since CanReturn
                    // is refused here.
                    var before = session.Reader.ReadMelee(recorder: null, pending: null);
                    var drift = StageService.WhyNotTheMeleeToStage(melee, before);
                    if (drift is not null) { why = drift; return false; }
                    var effect = session.Reader.ReadMeleeEffect(melee, recorder: null);
                    var bytes = effect.Plan;
                    if (bytes is null) { why = effect.Why; return false; }
                    var host = ProcessInstanceIdentity.OfCurrent();
                    if (host is null) { why = "The Host process identity could not be established."; return false; }
                    // The 16 bytes at both execute addresses must still equal the executable file
                    // before any plan that names them is written.
                    if (!OriginalBytes(session, bytes.OriginalExecute, out var original, out why) ||
                        !OriginalBytes(session, bytes.ExecuteBranch, out var branch, out why)) return false;
                    // The backup is taken and reported before anything is written to CK3, and a
                    // failed backup stops preparation.
                    var backup = SaveBackup.Take("melee");
                    report(SaveBackup.Describe(backup));
                    if (!backup.Backed) { why = backup.Refusal ?? "The save backup failed."; return false; }
                    // Both the agent and the host process are identified by pid plus start time as
                    // a FILETIME, and two independent random tokens are drawn.
                    var wire = new AgentMeleePlan(
                        (uint)host.Pid, (uint)melee.Activity,
                        (ulong)new DateTime(host.StartedUtcTicks, DateTimeKind.Utc).ToFileTimeUtc(), NewToken(),
                        (ulong)bytes.ActivityAddress, (uint)melee.PhaseIndex, 208,
                        (ulong)bytes.PhaseDefinition, (ulong)bytes.Selector,
                        (ulong)bytes.OriginalVtable, (ulong)bytes.OriginalExecute,
                        (ulong)bytes.ExecuteBranch, (ulong)bytes.AlphaBranch,
                        (ulong)bytes.BetaBranch, (ulong)bytes.DatabaseGlobal,
                        (ulong)bytes.ActivityDatabase, original, branch,
                        0, NewToken(), bytes.Layout.AgentProtocol);
                    // The section is named from the CK3 pid, and OpenExisting fails unless the
                    // agent has already created it.
                    using var map = MemoryMappedFile.OpenExisting(AgentBlockLayout.SectionName(session.Pid));
                    using var view = map.CreateViewAccessor(0, 9384, MemoryMappedFileAccess.ReadWrite);
                    var current = Read(view);
                    // The slot is checked again on the mapped view itself, because another Host
                    // may have used it since CanReturn's read.
                    if (!current.Acknowledged || current.Status is AgentMeleeStatus.Prepared or AgentMeleeStatus.Consuming)
                    {
                        why = "The native melee slot is already in use."; return false;
                    }
                    if (AgentMelee.ProtocolRefusal(current.Protocol, wire.Protocol) is { Length: > 0 } protocol)
                    {
                        why = protocol; return false;
                    }
                    // The whole plan is serialised into a full-size buffer, but only selected
                    // ranges are copied out: 4 bytes at 9156, 168 bytes from 9168, and the owner
                    // lease at 9376.
                    var raw = new byte[9384];
                    AgentMelee.WritePlan(raw, wire);
                    view.WriteArray(9156, raw, 9156, 4);
                    view.WriteArray(9168, raw, 9168, 168);
                    view.Write(9376, wire.OwnerLease);
                    // The plan is recorded before publishing, so the exception path below can find
                    // it and queue a Cancel.
                    Plans[session.Authority.Instance] = new Prepared(session, melee, bytes, wire);
                    // Publish writes the Prepare command and bumps the sequence past the one just
                    // read.
                    Publish(view, current.Sequence, AgentMeleeCommand.Prepare);
                    var clock = Stopwatch.StartNew();
                    AgentMeleeState state;
                    // Polls every 20 ms until the agent acknowledges, for at most 4 seconds or
                    // until CK3 exits, whichever comes first.
                    do
                    {
                        state = Read(view);
                        if (state.Acknowledged) break;
                        Thread.Sleep(20);
                    } while (clock.Elapsed < TimeSpan.FromSeconds(4) && session.IsAlive);
                    // Success also needs a non-zero ShadowVtable, which Objects later compares
                    // against the live selector.
                    if (Owned(state, wire) && state.Acknowledged && state.Status == AgentMeleeStatus.Prepared &&
                        state.Refusal == AgentMeleeRefusal.None && state.ShadowVtable != 0)
                    {
                        report($"Prepared dormant melee selector for activity {melee.Activity}, phase {melee.PhaseIndex}; token {wire.Token}.");
                        why = "";
                        return true;
                    }
                    why = state.Acknowledged
                        ? $"The native melee preparation was refused: {state.Refusal}."
                        : "The native melee preparation was not acknowledged.";
                    // On refusal or timeout a Cancel is queued against the latest sequence and the
                    // local plan is dropped.
                    Publish(view, state.Sequence, AgentMeleeCommand.Cancel);
                    Plans.Remove(session.Authority.Instance);
                    return false;
                }
                catch (Exception ex) when (TransportException(ex))
                {
                    why = "The melee return could not be prepared: " + ex.Message;
                    // Cancel takes the same named mutex again. A Windows mutex is re-entrant for
                    // the thread that owns it, so this does not block.
                    if (Plans.ContainsKey(session.Authority.Instance)) Cancel(session, null, out _);
                    return false;
                }
                finally { mutex.ReleaseMutex(); }
            }
            finally { mutex.Dispose(); }
        }
    }

    [SupportedOSPlatform("windows")]
    public static bool IsPrepared(Ck3Session session, Ck3TournamentMelee melee, out string why)
    {
        lock (Gate)
        {
            if (!Authority(session, out why)) return false;
            // Only the same session object and the same melee, per SameMelee, match the stored
            // plan.
            if (!Plans.TryGetValue(session.Authority.Instance, out var plan) ||
                !ReferenceEquals(plan.Session, session) || !Ck3TournamentMelees.SameMelee(plan.Melee, melee))
            {
                why = "This exact CK3 session, melee, teams and captains have no prepared return."; return false;
            }
            // running: false accepts a paused game, so a prepared plan can be confirmed while CK3
            // is not responding.
            if (!Agent(session, running: false, out why)) return false;
            if (Ck3Agent.ReadMelee(session.Pid, out why) is not { } state) return false;
            if (!Owned(state, plan.Wire) || !state.Acknowledged || state.Command != AgentMeleeCommand.Prepare ||
                state.Status != AgentMeleeStatus.Prepared || state.Refusal != AgentMeleeRefusal.None)
            {
                why = "The exact native melee preparation is no longer available."; return false;
            }
            // Live memory must still hold the activity, phase and selector the plan was built
            // from.
            if (!Objects(session.Memory, plan, state))
            { why = "CK3's activity, phase or prepared selector changed."; return false; }
            why = ""; return true;
        }
    }

    [SupportedOSPlatform("windows")]
    public static MeleeReturnTicket? Arm(
        Ck3Session session, Ck3TournamentMelee melee, BattleRequest request, BattleResult result,
        Action<string> report, out string why)
    {
        lock (Gate)
        {
            // The result is validated before any CK3 state is touched.
            if (ResultRefusal(melee, request, result) is { } refusal) { why = refusal; return null; }
            if (!IsPrepared(session, melee, out why)) return null;
            // Game drift is checked once more, just before the commit is written.
            if (StageService.WhyNotTheMeleeToStage(melee, session.Reader.ReadMelee(recorder: null, pending: null)) is { } drift)
            { why = drift; return null; }
            var host = ProcessInstanceIdentity.OfCurrent();
            var game = ProcessInstanceIdentity.Of(session.Pid, "ck3");
            // The request's source must name this exact CK3 process and this Host process, each by
            // pid and start ticks, and must carry a non-blank lease.
            if (host is null || game is null || request.Source is not { } source ||
                source.Ck3Pid != game.Pid || source.Ck3StartedUtcTicks != game.StartedUtcTicks ||
                source.HostPid != host.Pid || source.HostStartedUtcTicks != host.StartedUtcTicks ||
                string.IsNullOrWhiteSpace(source.HostLeaseId))
            { why = "The melee request does not belong to these CK3 and Host process instances and lease."; return null; }
            var mutex = OperationMutex(session.Pid);
            try
            {
                if (!Enter(mutex, out why)) return null;
                MeleeReturnTicket? uncertain = null;
                try
                {
                    var prepared = Plans[session.Authority.Instance];
                    using var map = MemoryMappedFile.OpenExisting(AgentBlockLayout.SectionName(session.Pid));
                    using var view = map.CreateViewAccessor(0, 9384, MemoryMappedFileAccess.ReadWrite);
                    var state = Read(view);
                    // ResultRefusal already limited the winner to team_alpha or team_beta, so 1
                    // means alpha and 2 means beta.
                    var armed = result.Melee.WinnerTeamId == "team_alpha" ? 1u : 2u;
                    var commit = AgentMelee.EncodeArm(prepared.Wire.Token, armed);
                    // A non-zero ArmCommit equal to this commit is accepted, so re-arming with the
                    // same winner is harmless. A different commit is refused.
                    if (!Owned(state, prepared.Wire) || !state.Acknowledged || state.Command != AgentMeleeCommand.Prepare ||
                        state.Status != AgentMeleeStatus.Prepared || state.Refusal != AgentMeleeRefusal.None ||
                        (state.ArmCommit != 0 && state.ArmCommit != commit))
                    { why = "The native melee preparation changed or already carries a different result."; return null; }
                    report($"Committing {result.Melee.WinnerTeamId} for CK3's ordinary phase-end selection; not consumed yet.");
                    // The ticket is built before the write so that, if an exception strikes
                    // mid-write, the catch can still hand it back marked uncertain.
                    uncertain = new MeleeReturnTicket(prepared.Wire.Token, melee.Activity, melee.PhaseIndex, armed == 1, false);
                    // The barriers keep the commit write from being reordered with the state read
                    // before it and the verification read after it.
                    Thread.MemoryBarrier();
                    view.Write(9168, commit);
                    Thread.MemoryBarrier();
                    // The commit is read back, and a mismatch queues a Cancel rather than leaving
                    // an unknown commit in place.
                    if (Read(view).ArmCommit != commit)
                    {
                        Publish(view, state.Sequence, AgentMeleeCommand.Cancel);
                        why = "The melee winner commit could not be verified; cancellation was queued."; return null;
                    }
                    why = "";
                    return uncertain;
                }
                catch (Exception ex) when (TransportException(ex))
                {
                    var cancelled = Cancel(session, null, out var cancel);
                    why = cancelled ? ex.Message + "; cancellation was queued." :
                        "The melee commit could not be confirmed or cancelled: " + ex.Message + "; " + cancel;
                    // Returns null when a Cancel was queued or no write was attempted. Otherwise
                    // it returns the ticket with CommitUncertain set, because the commit may have
                    // landed.
                    return cancelled || uncertain is null ? null : uncertain with { CommitUncertain = true };
                }
                finally { mutex.ReleaseMutex(); }
            }
            finally { mutex.Dispose(); }
        }
    }

    [SupportedOSPlatform("windows")]
    public static bool Cancel(Ck3Session session, MeleeReturnTicket? ticket, out string why)
    {
        lock (Gate)
        {
            if (!Authority(session, out why)) return false;
            // With no plan there is nothing to cancel, which counts as success.
            if (!Plans.TryGetValue(session.Authority.Instance, out var prepared)) { why = ""; return true; }
            // A ticket, when given, must carry the plan's token, and the session must be the very
            // object that prepared it.
            if (!ReferenceEquals(prepared.Session, session) || (ticket is not null && ticket.Token != prepared.Wire.Token))
            { why = "The cancellation does not own this prepared melee."; return false; }
            var mutex = OperationMutex(session.Pid);
            try
            {
                if (!Enter(mutex, out why)) return false;
                try
                {
                    using var map = MemoryMappedFile.OpenExisting(AgentBlockLayout.SectionName(session.Pid));
                    using var view = map.CreateViewAccessor(0, 9384, MemoryMappedFileAccess.ReadWrite);
                    var state = Read(view);
                    if (state.Token != prepared.Wire.Token || state.OwnerLease != prepared.Wire.OwnerLease)
                    { why = "The native melee token changed."; return false; }
                    // Once the agent is consuming or has consumed, the branch has run or is
                    // running, so cancellation is refused.
                    if (state.Status is AgentMeleeStatus.Consuming or AgentMeleeStatus.Consumed)
                    { why = "CK3 is executing or has completed the chosen team branch; cancellation cannot undo it."; return false; }
                    // The plan is removed locally only once the agent has acknowledged a terminal
                    // state.
                    if (state.Acknowledged && state.Status is AgentMeleeStatus.Cancelled or AgentMeleeStatus.Refused)
                    { Plans.Remove(session.Authority.Instance); why = ""; return true; }
                    // Otherwise the Cancel is only queued and the plan stays, until Observe or
                    // CanReturn sees Cancelled.
                    Publish(view, state.Sequence, AgentMeleeCommand.Cancel);
                    why = "Cancellation queued; the native worker restores the selector when CK3 resumes.";
                    return true;
                }
                catch (Exception ex) when (TransportException(ex)) { why = ex.Message; return false; }
                finally { mutex.ReleaseMutex(); }
            }
            finally { mutex.Dispose(); }
        }
    }

    [SupportedOSPlatform("windows")]
    public static MeleeReturnReading? Observe(Ck3Session session)
    {
        lock (Gate)
        {
            // Returns null when this instance has no plan, which is different from an Unavailable
            // reading.
            if (!Plans.TryGetValue(session.Authority.Instance, out var prepared)) return null;
            var state = Ck3Agent.ReadMelee(session.Pid, out var why);
            if (state is null || !Owned(state, prepared.Wire))
                return new(prepared.Wire.Token, MeleeReturnState.Unavailable,
                    why.Length > 0 ? why : "The native melee token no longer matches.");
            var reading = Reading(state);
            // Terminal states release the plan, so a later Prepare can start fresh.
            if (reading.State is MeleeReturnState.Consumed or MeleeReturnState.Cancelled or MeleeReturnState.Refused)
                Plans.Remove(session.Authority.Instance);
            return reading;
        }
    }

    /// <summary>Decode an exact return state, independently of organizer testimony.</summary>
    public static MeleeReturnReading Reading(AgentMeleeState state)
    {
        // A reading is trusted only if the protocol is spoken, the token is non-zero and within
        // the 62-bit range NewToken produces, the lease is set, the observed token matches and the
        // agent has acknowledged. Consumed additionally needs exactly one match and a non-zero run
        // tick.
        if (!AgentMelee.Speaks(state.Protocol) || state.Token == 0 || state.Token > 0x3FFFFFFFFFFFFFFFUL || state.OwnerLease == 0 ||
            state.ObservedToken != state.Token || !state.Acknowledged ||
            (state.Status == AgentMeleeStatus.Consumed && (state.Matches != 1 || state.LastRunTick == 0)))
            return new(state.Token, MeleeReturnState.Unavailable, "The native melee observation is incomplete or belongs to another token.");
        // Prepared maps to Armed when the agent reports Armed, and to Prepared only when no commit
        // was written. A written but unreported commit therefore falls through to Unavailable.
        var report = state.Status switch
        {
            AgentMeleeStatus.Consumed => MeleeReturnState.Consumed,
            AgentMeleeStatus.Prepared when state.Armed => MeleeReturnState.Armed,
            AgentMeleeStatus.Prepared when state.ArmCommit == 0 => MeleeReturnState.Prepared,
            AgentMeleeStatus.Consuming => MeleeReturnState.Consuming,
            AgentMeleeStatus.Cancelled => MeleeReturnState.Cancelled,
            AgentMeleeStatus.Refused => MeleeReturnState.Refused,
            _ => MeleeReturnState.Unavailable,
        };
        // Refused has no wording of its own, so it uses the default text, which shows the refusal
        // code.
        var detail = report switch
        {
            MeleeReturnState.Consumed => "CK3 completed the chosen team branch in its phase-end context.",
            MeleeReturnState.Armed => "The winning team is ready for CK3's phase end; not yet consumed.",
            MeleeReturnState.Consuming => "CK3 is executing the winning team's branch.",
            MeleeReturnState.Prepared => "The exact selector is prepared; no winning team has been committed.",
            MeleeReturnState.Cancelled => "The prepared return was cancelled.",
            _ => $"The native melee return is unavailable ({state.Refusal}).",
        };
        return new(state.Token, report, detail);
    }

    public static string? ResultRefusal(Ck3TournamentMelee melee, BattleRequest request, BattleResult result)
    {
        // Contract problems come first, and all of them are joined into one message.
        if (ContractValidator.Problems(request, result) is { Count: > 0 } problems)
            return string.Join("; ", problems);
        if (request.Engagement != EngagementKind.Melee || request.Melee is null ||
            result.Outcome == BattleOutcome.Draw ||
            result.Melee?.WinnerTeamId is not ("team_alpha" or "team_beta"))
            return "The result does not name a completed CK3 melee winning team.";
        // CK3's own team terms are derived from the melee and the request's sides, and a failure
        // returns its reason.
        var terms = StageService.MeleeTermsFor(melee, request.Sides, request.Melee.Sparring, out var why);
        if (terms is null) return why;
        // For each team CK3 lists, the request's team with the same Id must agree on captain, role
        // and entrants. Entrants are compared as (Id, handle) pairs sorted by Id, so their order
        // does not matter.
        foreach (var team in terms.Teams)
        {
            var expected = request.Melee.Teams.SingleOrDefault(t => t.Id == team.Id);
            if (expected is null || expected.CaptainId != team.CaptainId || expected.Role != team.Role ||
                !expected.Entrants.Select(h => (h.Id, h.Ck3Handle)).OrderBy(h => h.Id).SequenceEqual(
                    team.Entrants.Select(h => (h.Id, h.Ck3Handle)).OrderBy(h => h.Id)))
                return "The request's teams or captains do not match CK3's exact melee roster.";
        }
        return null;
    }

    internal static bool Authority(Ck3Session session, out string why)
    {
        // The instance key is recomputed from the pid, so a new CK3 process that reuses the pid
        // does not pass as the old one.
        if (session.Authority.Synthetic || !session.IsAlive ||
            session.Memory.Instance != session.Authority.Instance ||
            Ck3BuildIdentity.InstanceKey(session.Pid) != session.Authority.Instance)
        { why = "The exact live CK3 process instance is no longer available."; return false; }
        return session.Authority.MayModify(out why);
    }

    [SupportedOSPlatform("windows")]
    private static bool Agent(Ck3Session session, bool running, out string why)
    {
        var block = Ck3Agent.Read(session.Pid, out why);
        if (block is null) return false;
        // The agent must describe the same module base and size that this session's memory reader
        // attached to.
        if (block.ModuleBase != session.Memory.ModuleBase.ToInt64() || block.ModuleSize != session.Memory.ModuleSize)
        { why = "The native agent names a different CK3 image."; return false; }
        if (running && block.Health != AgentHealth.Responding)
        { why = "The native agent is not responding. Resume CK3 before preparing a melee."; return false; }
        if (Ck3Agent.ReadMelee(session.Pid, out why) is not { } state) return false;
        // An empty refusal string means the agent's phase, block size and protocol support melee
        // returns.
        why = AgentMelee.CapabilityRefusal(block.Phase, block.BlockSize, state.Protocol);
        return why.Length == 0;
    }

    /// <summary>
    /// Ownership needs all four to agree: protocol, token, owner lease, and the token the agent
    /// reports having observed.
    /// </summary>
    private static bool Owned(AgentMeleeState state, AgentMeleePlan wire)
        => state.Protocol == wire.Protocol && state.Token == wire.Token &&
           state.OwnerLease == wire.OwnerLease && state.ObservedToken == wire.Token;

    private static bool Objects(ICk3Memory memory, Prepared p, AgentMeleeState state)
    {
        var e = p.Effect;
        // A nullable read that fails compares unequal, so any unreadable address fails the check.
        // The selector must hold the shadow vtable, and its child list must report a count of 2.
        if (state.ShadowVtable == 0 || memory.ReadInt64(e.Selector) != (long)state.ShadowVtable ||
            memory.ReadInt64(e.DatabaseGlobal) != e.ActivityDatabase ||
            memory.ReadInt64(e.ActivityAddress) != e.ActivityVtable ||
            memory.ReadInt32(e.ActivityAddress + 8) != e.ActivityHandle ||
            (e.ActivityTag != 0 && memory.ReadInt32(e.ActivityAddress + 12) != e.ActivityTag) ||
            memory.ReadInt32(e.ActivityAddress + 992) != e.PhaseIndex ||
            memory.ReadInt64(e.PhaseDefinition) != e.PhaseVtable ||
            memory.ReadInt64(e.Selector + e.Layout.Children) != e.Branches ||
            memory.ReadInt32(e.Selector + e.Layout.Children + 12) != 2)
            return false;
        // The database entry and the phase array are read as pointers, and a null read refuses the
        // check.
        var database = memory.ReadInt64(e.ActivityDatabase + 32);
        var active = memory.ReadInt64(e.ActivityAddress + 968);
        var branches = memory.ReadInt64(e.Branches);
        var second = memory.ReadInt64(e.Branches + sizeof(long));
        // The two branches may appear in either order. The handle's low 24 bits index 16-byte
        // records whose second 8 bytes must point back at the activity, so for low bits 5 the
        // offset is 5*16+8 = 88. Phase 3 must sit at 3*56 = 168 bytes into the active array.
        if (database is null || active is null ||
            !((branches == e.AlphaBranch && second == e.BetaBranch) ||
              (branches == e.BetaBranch && second == e.AlphaBranch)) ||
            memory.ReadInt64(database.Value + ((e.ActivityHandle & 0xFFFFFF) * 16L + 8)) != e.ActivityAddress ||
            memory.ReadInt64(active.Value + e.PhaseIndex * 56L) != e.PhaseDefinition)
            return false;
        return true;
    }

    internal static bool OriginalBytes(Ck3Session session, long address, out byte[] bytes, out string why)
    {
        bytes = null!;
        try
        {
            // The runtime address becomes an offset from the module base, and checked arithmetic
            // turns an out-of-range offset into an OverflowException, which the catch below
            // reports.
            var rva = checked((int)(address - session.Memory.ModuleBase.ToInt64()));
            using var file = File.OpenRead(session.ExePath);
            using var pe = new PEReader(file);
            // Sixteen bytes at that offset are read from the executable file's section data and
            // then compared with the same span in the live process.
            var content = pe.GetSectionData(rva).GetContent(0, 16);
            bytes = content.ToArray();
            var live = session.Memory.Read(address, bytes.Length);
            if (live is null || !live.SequenceEqual(bytes)) { why = "The native execution bytes differ from the gated executable."; return false; }
            why = ""; return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or BadImageFormatException or OverflowException)
        { why = "The native bytes could not be attested: " + ex.Message; return false; }
    }

    internal static ulong NewToken()
    {
        ulong value;
        // Masking clears the two top bits, keeping the value within the range Reading accepts.
        // Zero is redrawn, because Reading treats a zero token as unavailable.
        do value = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) & 0x3FFFFFFFFFFFFFFFUL;
        while (value == 0);
        return value;
    }

    /// <summary>
    /// The name holds the CK3 pid, so all Hosts in the session namespace that work on one CK3
    /// process share this mutex.
    /// </summary>
    private static Mutex OperationMutex(int pid) => new(false, "Local\\JalleDex.MeleeReturn." + pid);

    internal static bool Enter(Mutex mutex, out string why)
    {
        try
        {
            // Waits at most one second. An abandoned mutex is still acquired by the waiter, so it
            // is treated as entered.
            if (mutex.WaitOne(TimeSpan.FromSeconds(1))) { why = ""; return true; }
        }
        catch (AbandonedMutexException) { why = ""; return true; }
        why = "Another Host is working with CK3's melee return.";
        return false;
    }

    private static AgentMeleeState Read(MemoryMappedViewAccessor view)
    {
        var raw = new byte[9384];
        // The whole block is copied first, and the barrier keeps decoding from using values read
        // before the copy.
        view.ReadArray(0, raw, 0, raw.Length);
        Thread.MemoryBarrier();
        return AgentMelee.Read(raw);
    }

    private static void Publish(MemoryMappedViewAccessor view, uint before, AgentMeleeCommand command)
    {
        // The command is written before the sequence, so a reader that sees the incremented
        // sequence at 9148 already finds the command at 9144.
        view.Write(9144, (uint)command);
        Thread.MemoryBarrier();
        view.Write(9148, before + 1);
    }

    /// <summary>
    /// Only these exception types are treated as transport failures. Any other exception escapes
    /// the callers' catch blocks.
    /// </summary>
    internal static bool TransportException(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ArgumentException or
           InvalidOperationException or System.ComponentModel.Win32Exception;

    /// <summary>
    /// Four game-relative script paths, used through the Scripts check that CanReturn calls.
    /// </summary>
    private static readonly string[] ReviewedScripts = [
        "common/scripted_effects/04_dlc_ep2_tournament_effects.txt",
        "events/activities/tournaments/contest_events.txt",
        "common/script_values/04_ep2_tournament_values.txt",
        "common/activities/activity_types/tournament.txt",
    ];
    /// <summary>
    /// Four sets of strings, each with one entry per path in ReviewedScripts.
    /// </summary>
    private static readonly string[][] ReviewedSets = [
        ["5693F98ACB65853C1BF616BE35D2B8152EED17469231A9B99BEAB2CECE8C07E6",
         "E3BFF3BD68AA3DB84C4E4F430CB7FE87E9B88F0F7B5BC692DF80F7485CE8A02F",
         "57466032CBB8BA9892855CF3B7E2E1DCA5F84684E9F489D84B5516CE0A59C8F2",
         "BD94FFF05891272E99D6DC02D451C5BE55C2F1B26E029515C8D1A9A9CD6F4E14"],
        ["D328E30B5B9326430033107F2ED500BA0319387C97FA958B7C590BE45F0EE9E1",
         "E3BFF3BD68AA3DB84C4E4F430CB7FE87E9B88F0F7B5BC692DF80F7485CE8A02F",
         "FA0F40318FDCB7E613955C1F655714111DD3C0C3B9C4FE4AD5C3A89B7F4670DE",
         "550E83069A4FEF9AC15AB94821782D98C15231D5E12AF555C557E6235E0B4092"],
        ["45BA2E03A4F47BA37AA9F37B8B2BF7B4E29B8D1BE131094C3F9197606730BFF8",
         "DF1040FBCB1B471E063B64C23217669E489737395422632A27A8BBEA1FA1BA6A",
         "57466032CBB8BA9892855CF3B7E2E1DCA5F84684E9F489D84B5516CE0A59C8F2",
         "EF4D31181654A9825D60E50B9E25C695DD2FA02AC8CB0DF1B6A7939773BE7254"],
        ["CE7F08005DE8A96BF9E3261706EA6B8DA8AF24138EEB18B9CD381D749503D0D8",
         "91D60753C8C75A7186CB09AE7B16D9D78C9DABDB776D562135DF81CBEFA6A03B",
         "FA0F40318FDCB7E613955C1F655714111DD3C0C3B9C4FE4AD5C3A89B7F4670DE",
         "EB4DA41A03C491071BCF72BC7B66540077BAD8C05E65A24552578E3393C93241"],
    ];
    /// <summary>
    /// Case-insensitive cache keyed by string, holding a (string, bool, string) tuple per entry.
    /// </summary>
    private static readonly Dictionary<string, (string, bool, string)> ScriptsChecked =
        new(StringComparer.OrdinalIgnoreCase);
}
