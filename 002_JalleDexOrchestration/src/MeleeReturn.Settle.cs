using System.Runtime.Versioning;
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

public static partial class MeleeReturn
{
    /// <summary>One way to settle a prepared return that was never armed.</summary>
    public delegate bool Settling(Ck3Session session, out string why);

    /// <summary>Settles the return back: the prepared selector is cancelled, so CK3 decides the melee itself.</summary>
    [SupportedOSPlatform("windows")]
    public static bool Rearm(Ck3Session session, out string why) => Cancel(session, null, out why);

    /// <summary>
    /// Settles the return prepared for <paramref name="melee"/> the given way; true only once it is confirmed that
    /// nothing of it is left in CK3 (no plan, or the agent reads it cancelled or refused).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool Settle(Ck3Session session, Ck3TournamentMelee melee, Settling how, out string why)
    {
        lock (Gate)
        {
            if (!Plans.TryGetValue(session.Authority.Instance, out var prepared)) { why = string.Empty; return true; }
            if (prepared.Melee.Activity != melee.Activity) { why = "The prepared return is for another melee."; return false; }
        }
        if (!how(session, out why)) return false;
        var reading = Observe(session);
        bool settled = reading is null || reading.State is MeleeReturnState.Cancelled or MeleeReturnState.Refused;
        if (!settled && why.Length == 0) why = "CK3 has not yet confirmed the prepared return was settled: " + reading!.Why;
        return settled;
    }
}
