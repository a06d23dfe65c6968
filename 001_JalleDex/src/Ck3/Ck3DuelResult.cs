using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using JalleDex.Ck3.Agent;
using JalleDex.Core;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Hands a finished Bannerlord duel back to CK3's scripted duel, whose outcome no in-game action changes.
/// </summary>
public static class Ck3DuelResult
{
    // The winner's success score in CK3's fixed-point form, with five decimals.
    public const long WinnerScore = 1_00000_000L;

    /// <summary>Set the posted duel's winner's score, and that is all - CK3 builds the duel's outcome and of its consequences on event_target:sc_attacker_duel_success_score and event_target:sc_defender_duel_success_score and nothing else.</summary>
    public static IReadOnlyList<Ck3TraitCall> Plan(DuelSnapshot duel, SideRole winner, Ck3DuelRoute route,
        Ck3FateAddresses fate, ulong moduleBase, out string problem)
    {
        if (duel is null) throw new ArgumentNullException(nameof(duel));
        if (route is null) throw new ArgumentNullException(nameof(route));
        if (fate is null) throw new ArgumentNullException(nameof(fate));

        if (winner is not (SideRole.Attacker or SideRole.Defender))
        {
            problem = $"the winner must be the duel's attacker or its defender, not {winner}. Nothing was posted.";
            return null;
        }

        // A window left open in a later round is one CK3 has already fought.
        if (!DuelEligibility.Offered(duel))
        {
            problem = duel.Round is { } round && round != 1
                ? $"the duel is in round {round}: only a duel not yet fought in CK3 takes a result from Bannerlord. Nothing was posted."
                : "the duel's window is not the one in front, or CK3 has decided the duel. Nothing was posted.";
            return null;
        }
        var reason = DuelEligibility.Refusal(duel);
        if (reason is not null)
        {
            problem = reason + ", so the duel stays in CK3. Nothing was posted.";
            return null;
        }

        var post = fate.PostCommand;
        if (post is null || fate.SetVariableCommandVtableRva == 0 || fate.SetVariableCommandCloneRva == 0)
        {
            problem = $"CK3 {fate.Build} has no set-variable command in JalleDex's tables, so a duel's result cannot go back to it. Nothing was posted.";
            return null;
        }
        if (moduleBase == 0)
        {
            problem = "ck3.exe's module base is unknown, so the command's vtables have no address. Nothing was posted.";
            return null;
        }

        var (fighter, variable, role) = winner == SideRole.Attacker
            ? (duel.Attacker, "sc_attacker_duel_success_score", "the winner")
            : (duel.Defender, "sc_defender_duel_success_score", "the winner");

        problem = string.Empty;
        return new[] { Post(fighter, variable, WinnerScore, role, route, fate, post, moduleBase) };
    }

    private static Ck3TraitCall Post(DuelFighter fighter, string variable, long score, string role,
        Ck3DuelRoute route, Ck3FateAddresses fate, Ck3Function post, ulong moduleBase) => new(0,
        post,
        (ulong)fate.PostCommandFlags, 0,
        $"{Who(fighter)}'s {variable} = {score / 100000} ({role})",
        Speak: false,
        fate.SetVariableCommand(moduleBase, checked((ushort)route.TypeCharacter), fighter.Handle,
            checked((ushort)route.TypeValue), score, fighter.ScoreKey.Value),
        OnGameThread: true, fate.PostQueue(moduleBase));

    /// <summary>Whether a fresh reading is the posted duel with the winner's score on it, and if not, what the reading said happened instead.</summary>
    public static bool Landed(DuelSnapshot posted, Ck3DuelReading fresh, SideRole winner, out string reading)
    {
        if (posted is null) throw new ArgumentNullException(nameof(posted));
        if (fresh is null) throw new ArgumentNullException(nameof(fresh));
        if (fresh.Status is not Ck3TraitStatus.Read || fresh.Duel is not { } now)
        {
            reading = $"the duel did not read again ({fresh.Status}: {fresh.Why})";
            return false;
        }
        if (now.InstanceId != posted.InstanceId
            || now.Attacker.Handle != posted.Attacker.Handle || now.Defender.Handle != posted.Defender.Handle)
        {
            reading = "CK3 is showing a different duel window from the one the score was posted to";
            return false;
        }
        var (mine, theirs) = winner == SideRole.Attacker ? (now.Attacker, now.Defender) : (now.Defender, now.Attacker);
        reading = $"{Who(mine)} {Score(mine.SuccessScore)}, {Who(theirs)} {Score(theirs.SuccessScore)}";
        return winner is SideRole.Attacker or SideRole.Defender && mine.SuccessScore == WinnerScore;
    }

    /// <summary>Re-reads the window until the posted score is there, or until the given time has passed.</summary>
    public static bool Confirm(Func<Ck3DuelReading> read, DuelSnapshot posted, SideRole winner,
        TimeSpan within, TimeSpan every, out string reading)
    {
        if (read is null) throw new ArgumentNullException(nameof(read));
        Ck3DuelReading last = null;
        var stop = DateTime.UtcNow + within;
        while (true)
        {
            last = read();
            if (Landed(posted, last, winner, out reading)) return true;
            if (DateTime.UtcNow >= stop) return false;
            Thread.Sleep(every);
        }
    }

    private static string Who(DuelFighter fighter) => fighter.Name ?? $"character {fighter.Handle.ToString(CultureInfo.InvariantCulture)}";

    private static string Score(long? score) => score is { } value ? Ck3CourtGrandeur.Fixed(value) : "unread";
}
