using System.Runtime.Versioning;
using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// What became of one report of a bout's loser to CK3, with the bout CK3 named.
/// </summary>
/// <param name="Status">This bout's fate in CK3.</param>
/// <param name="Why">
/// Plain words for the player: why nothing was posted, or what CK3's own aptitude read back.
/// </param>
/// <param name="Bout">
/// The bout CK3 named, when CK3's own state named one.
/// </param>
public sealed record BoutReturnOutcome(DuelReturnStatus Status, string Why, Ck3TournamentBout? Bout = null);

/// <summary>
/// The return of a tournament bout fought in Bannerlord back to CK3: the loser's aptitude is
/// posted through CK3's own set-variable command on the trait-application path, and CK3's own
/// state is read back to see whether it landed.
///
/// CK3 runs the command in its own update, not inside the call, so a read-back that still
/// misses the landing is <see cref="DuelReturnStatus.NotSeen"/>, not a reason to retry.
/// </summary>
public static class BoutReturn
{
    /// <summary>
    /// Whether a bout's loser can be returned to CK3 before anything is posted for it, and
    /// why not when it cannot.
    /// </summary>
    /// <param name="session">The open CK3.</param>
    /// <param name="bout">The bout the fate would be reported under.</param>
    /// <param name="why">Plain words for the player when the return is refused.</param>
    /// <returns><see langword="true"/> only when a command can be planned for either
    /// loser.</returns>
    [SupportedOSPlatform("windows")]
    public static bool CanReturn(Ck3Session session, Ck3TournamentBout bout, out string? why)
    {
        // The read-only reason doubles as the refusal text. On every path that reaches the plans,
        // why is overwritten, so the empty string is never what a caller sees.
        why = session.ReadOnly ?? string.Empty;
        if (session.ReadOnly != null)
        {
            return false;
        }

        var targets = Ck3FateAddresses.For(session.Layout, out var noTargets);
        if (targets == null)
        {
            // For may give no reason of its own, so a fixed one stands in and why is never left
            // null here.
            why = noTargets ?? "CK3 has no supported contest return command";
            return false;
        }

        var route = Ck3Duel.For(session.Layout.Tables, out var noRoute);
        if (route == null)
        {
            why = noRoute;
            return false;
        }

        var agent = Ck3Agent.Read(session.Pid, out var noAgent);
        if (agent == null)
        {
            why = "there is no CK3 agent to return the joust through: " + noAgent;
            return false;
        }

        // Only an agent past the first fate shape, with nothing refusing it, takes the command.
        if (agent.Phase < 6
            || AgentBlockLayout.ArmRefusal(agent.Phase) is { Length: > 0 })
        {
            why = "the running CK3 agent cannot accept the contest return command";
            return false;
        }

        // Both losers must be plannable, so the return can go whichever way the bout ends.
        var helmRoot = session.Memory.ModuleBase.ToInt64();
        // The first plan has the player as loser and the second has the opponent. Both write why,
        // and && stops at the first failing plan, so why keeps that plan's reason.
        var winnerPlan = Ck3TournamentBouts.Plan(bout, true, route, targets, (ulong)helmRoot, out why);
        return winnerPlan != null
            && Ck3TournamentBouts.Plan(bout, false, route, targets, (ulong)helmRoot, out why) != null;
    }

    /// <summary>
    /// Posts one bout's loser into CK3 and reads back whether CK3's own aptitude caught it.
    /// </summary>
    /// <param name="session">The open CK3.</param>
    /// <param name="youLose"><see langword="true"/> when the player lost; otherwise the
    /// opponent did.</param>
    /// <param name="fought">
    /// The bout that was fought, to refuse from when CK3 now shows another one.
    /// <see langword="null"/> makes the read-back the sole authority.
    /// </param>
    /// <param name="report">What is being done, for the screen's log.</param>
    /// <param name="within">How long to watch CK3's own aptitude land; default five
    /// seconds.</param>
    /// <returns>This bout's fate in CK3, as <see cref="BoutReturnOutcome"/>.</returns>
    [SupportedOSPlatform("windows")]
    public static BoutReturnOutcome PostLoser(
        Ck3Session session,
        bool youLose,
        Ck3TournamentBout? fought,
        Action<string> report,
        TimeSpan? within = null)
    {
        // Both are used on every path below, including inside CurrentBout and the log calls.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(report);

        if (session.ReadOnly is { } readOnly)
        {
            return NotPosted("CK3 is open read-only (" + readOnly + "). Nothing was posted.");
        }

        var targets = Ck3FateAddresses.For(session.Layout, out var noTargets);
        if (targets == null)
        {
            return NotPosted(noTargets + ". Nothing was posted.");
        }

        var route = Ck3Duel.For(session.Layout.Tables, out var noRoute);
        if (route == null)
        {
            return NotPosted(noRoute + ". Nothing was posted.");
        }

        var agent = Ck3Agent.Read(session.Pid, out var noAgent);
        if (agent == null)
        {
            return NotPosted("there is no agent in CK3 to post through (" + noAgent + "). Nothing was posted.");
        }

        // Same gate as CanReturn, so a bout CanReturn accepted is not refused here for the agent's
        // phase.
        if (agent.Phase < 6
            || AgentBlockLayout.ArmRefusal(agent.Phase) is { Length: > 0 })
        {
            return NotPosted(
                "the agent in CK3 is phase N" + agent.Phase + " and cannot post a command. "
                + "Nothing was posted.");
        }

        // CK3's own state names the bout the loss is reported under.
        var ck3Bout = CurrentBout(out var noBout);
        if (ck3Bout == null)
        {
            return NotPosted(noBout + ". Nothing was posted.");
        }

        // With no fought bout, whatever CK3 now shows is taken as the bout, unchecked.
        if (fought != null && !Ck3TournamentBouts.SameBout(fought, ck3Bout))
        {
            return NotPosted(
                "CK3 is showing a different bout from the one fought in Bannerlord. Nothing was posted.",
                ck3Bout);
        }

        var helmRoot = session.Memory.ModuleBase.ToInt64();

        var plan = Ck3TournamentBouts.Plan(
            ck3Bout,
            youLose,
            route,
            targets,
            (ulong)helmRoot,
            out var whyNot);
        if (plan == null)
        {
            return NotPosted(whyNot, ck3Bout);
        }

        var loser = youLose ? ck3Bout.You : ck3Bout.Opponent;
        report(
            "posting the bout's loser through CK3's own set-variable command: " + plan.What
            + " (character " + loser.Handle + ", key 0x" + ck3Bout.AptitudeKey.ToString("X8") + ")");

        // Only a false here means nothing reached CK3; past this point the command is queued and
        // cannot be withdrawn.
        if (!Ck3TraitApply.Apply(
            session.Authority,
            session.Memory,
            targets,
            plan,
            out var landWhy))
        {
            report("  NOT POSTED: " + plan.What + " - " + landWhy);
            return NotPosted("CK3 would not take the loser's aptitude (" + landWhy + "). Nothing was posted.", ck3Bout);
        }

        report("  posted: " + plan.What + " - queued; CK3 runs it in its own update.");

        // Read CK3's own aptitude again until it shows the landing or the watch runs out.
        // The aptitude is written in CK3's own update, so the first read after the call
        // returns can precede it.
        var watch = DateTime.UtcNow + (within ?? TimeSpan.FromSeconds(5));
        // Reads every 100 ms until the deadline. With the default five seconds that is about fifty
        // reads. The only exits are Landed or NotSeen, and NotSeen is not proof that the command
        // failed.
        while (true)
        {
            // A read that names no bout is not final mid-watch; the next read may show one again.
            var now = CurrentBout(out var whyNow);
            if (now != null && Ck3TournamentBouts.Landed(
                posted: ck3Bout,
                now: now,
                youLose: youLose,
                route: route,
                reading: out whyNow))
            {
                return new BoutReturnOutcome(DuelReturnStatus.Landed, whyNow, ck3Bout);
            }

            if (DateTime.UtcNow >= watch)
            {
                // whyNow is the last read's reason, which may be CurrentBout's rather than
                // Landed's.
                return new BoutReturnOutcome(DuelReturnStatus.NotSeen, whyNow, ck3Bout);
            }

            Thread.Sleep(100);
        }

        Ck3TournamentBout? CurrentBout(out string? why)
        {
            // Read once and handed to ReadJoust, so the event check and the joust read use the
            // same pending events.
            var pending = session.Reader.ReadPendingEvents();

            // A jousting bout, or a joust CK3 holds open for the player, is read from the
            // joust itself.
            var settlesAJousting = fought?.Kind == Ck3TournamentBoutKind.Jousting;
            if (settlesAJousting
                || pending.Events.Any(e =>
                    e.ForYou
                    && e.Key == "contest_events.0860"))
            {
                var joust = session.Reader.ReadJoust(pending: pending);
                why = joust.Why;
                // A joust CK3 no longer has on screen names no bout, even when the reader returned
                // one.
                return joust.OnScreen ? joust.Bout : null;
            }

            // Otherwise the bout is looked up among the pending events along the route.
            return Ck3TournamentBouts.Find(pending, route, out why);
        }
    }

    private static BoutReturnOutcome NotPosted(string why, Ck3TournamentBout? bout = null) =>
        new(DuelReturnStatus.NotPosted, why, bout);
}
