using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core.Ck3;
using JalleDex.Orchestration;

namespace JalleDex.Host;

internal sealed record DuelReturnOutcome(DuelReturnStatus Status, string Why);

// A duel won in Bannerlord handed back to CK3's duel window: the winner's score posted through CK3's own
// set-variable command, then watched until the window shows it.
internal static class DuelReturn
{
    internal static DuelReturnOutcome PostWinner(Ck3Session session, SideRole winner, DuelSnapshot duel, Action<string> report, TimeSpan within)
    {
        if (session.ReadOnly is { } readOnly) return NotPosted("CK3 is open read-only (" + readOnly + "). Nothing was posted.");
        var targets = Ck3FateAddresses.For(session.Layout, out var noTargets);
        if (targets == null) return NotPosted(noTargets + ". Nothing was posted.");
        var route = Ck3Duel.For(session.Layout.Tables, out var noRoute);
        if (route == null) return NotPosted(noRoute + ". Nothing was posted.");
        var agent = Ck3Agent.Read(session.Pid, out var noAgent);
        if (agent == null) return NotPosted("there is no agent in CK3 to post through (" + noAgent + "). Nothing was posted.");
        if (agent.Phase < 6 || AgentBlockLayout.ArmRefusal(agent.Phase) is { Length: > 0 })
            return NotPosted("the agent in CK3 is phase N" + agent.Phase + " and cannot post a command. Nothing was posted.");

        var calls = Ck3DuelResult.Plan(duel, winner, route, targets, (ulong)(long)session.Memory.ModuleBase, out var problem);
        if (calls == null) return NotPosted(problem);
        foreach (var call in calls)
        {
            report("posting the duel's winner through CK3's own set-variable command: " + call.What);
            if (!Ck3TraitApply.Apply(session.Authority, session.Memory, targets, call, out var landWhy))
            {
                report("  NOT POSTED: " + call.What + " - " + landWhy);
                return NotPosted("CK3 would not take the winner's score (" + landWhy + "). Nothing was posted.");
            }
            report("  posted: " + call.What + " - queued; CK3 runs it in its own update.");
        }

        bool landed = Ck3DuelResult.Confirm(() => session.Reader.ReadDuel(null), duel, winner, within,
            TimeSpan.FromMilliseconds(100), out var reading);
        return new(landed ? DuelReturnStatus.Landed : DuelReturnStatus.NotSeen, reading);
    }

    // A result that went out, seen or not, may still be taken by CK3: the duel stays fought.
    internal static bool StaysFought(DuelReturnStatus? posted) => posted is DuelReturnStatus.Landed or DuelReturnStatus.NotSeen;

    // Null when the duel on screen is the one fought; otherwise what tells them apart.
    internal static string? WhyNotTheDuelFought(DuelSnapshot fought, DuelSnapshot duel)
    {
        if (fought.InstanceId != duel.InstanceId) return "CK3 shows another duel window";
        if (fought.Attacker.Handle != duel.Attacker.Handle || fought.Defender.Handle != duel.Defender.Handle)
            return "the duel is between other fighters";
        return null;
    }

    static DuelReturnOutcome NotPosted(string why) => new(DuelReturnStatus.NotPosted, why);
}
