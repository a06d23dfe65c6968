/*
 * Reads the player's pending melee event and turns it into one fixed-point progress total per
 * team, plus a winner-share weight for each team. Read first checks the event and that no
 * contestant sits on both teams. TeamTotal then sums each team's aptitude and score variables onto
 * a fixed base. Calculate hands both totals to Weight in both orders, so each team is judged
 * against the other. Any failed check, or an overflow in the checked arithmetic, gives null with
 * the reason in why; success leaves why empty.
 */
namespace JalleDex.Ck3;

/// <summary>
/// A melee's team progress and each team's winner-share weight, in fixed point.
/// </summary>
public sealed record Ck3MeleeProgress(long AlphaProgress, long BetaProgress, long AlphaWeight, long BetaWeight)
{
    public static Ck3MeleeProgress Calculate(long alphaProgress, long betaProgress)
        => new(alphaProgress, betaProgress, Weight(alphaProgress, betaProgress), Weight(betaProgress, alphaProgress));

    public static Ck3MeleeProgress Read(Ck3TournamentMelee melee, int valueType, out string why)
    {
        ArgumentNullException.ThrowIfNull(melee);

        // All three conditions must hold: the event key, Type 2 and ForYou; otherwise no progress
        // is computed.
        if (melee.Event.Key != "contest_events.0610" || melee.Event.Type != 2 || !melee.Event.ForYou)
        {
            why = "The pending event is not the player's unresolved melee pivotal event.";
            return null;
        }

        // A handle found in both rosters fails the whole read; repeats within one team are caught
        // later by TeamTotal.
        var alphaIds = new HashSet<int>();
        foreach (var contestant in melee.Alpha!.Members)
            alphaIds.Add(contestant.Handle);

        foreach (var contestant in melee.Beta!.Members)
            if (alphaIds.Contains(contestant.Handle))
            {
                why = $"Contestant {contestant.Handle} is on both melee teams.";
                return null;
            }

        try
        {
            // The || short-circuits, so when Alpha fails, Beta is never totalled and why keeps
            // Alpha's reason.
            if (!TeamTotal(melee.Alpha, valueType, out var alpha, out why)
                || !TeamTotal(melee.Beta!, valueType, out var beta, out why))
                return null;

            why = string.Empty;
            return Calculate(alpha, beta);
        }
        catch (OverflowException)
        {
            why = "The melee's team values exceed the diagnostic's fixed-point range.";
            return null;
        }
    }

    static bool TeamTotal(Ck3MeleeTeam team, int valueType, out long total, out string why)
    {
        // The base is set before any check, so on failure the out total still holds 2,500,000.
        total = 25 * 100_000;
        if (team.Members.Count == 0)
        {
            why = team.Key + " has no contestants.";
            return false;
        }

        var seen = new HashSet<int>();
        foreach (var contestant in team.Members)
        {
            if (!seen.Add(contestant.Handle))
            {
                why = $"{team.Key} repeats contestant {contestant.Handle}.";
                return false;
            }

            // Readable is compared with true, so a null value counts as unreadable.
            if (contestant.Readable != true || contestant.Variables is null)
            {
                why = $"{team.Key} contestant {contestant.Handle} is dead or its variables cannot be read.";
                return false;
            }

            var aptitude = Ck3TournamentBouts.Variable(contestant, "contest_aptitude");
            var progress = Ck3TournamentBouts.Variable(contestant, "progress_to_victory_score");
            // Aptitude is required and must match valueType; the victory score may be absent but
            // must match when present.
            if (aptitude is null || aptitude.Type != valueType
                || (progress is not null && progress.Type != valueType))
            {
                why = $"{team.Key} contestant {contestant.Handle} has no readable numeric aptitude or score.";
                return false;
            }

            checked
            {
                total += (long)aptitude.Payload / 10;
                if (progress is not null)
                    total += (long)progress.Payload / 10;
            }
        }

        why = string.Empty;
        return true;
    }

    static long Weight(long own, long other)
    {
        checked
        {
            // Example: own 300,000 against 200,000 gives 400,000, doubled to 800,000, no bonus, so
            // weight 8; swapped, it gives 300,000 and weight 3.
            long value = 100_000 + own;
            if (own > other)
                value *= 2;
            // Example: own 500,000 against 200,000 gives 250,000 >= 200,000, so the bonus applies:
            // 1,200,000 + 100,000,000 gives weight 1012.
            if (Math.Max(own / 2, 100_000) >= other)
                value += 100_000 * 1000L;

            // Integer division truncates, and the result is clamped so a weight is never negative.
            return Math.Max(value / 100_000, 0);
        }
    }
}
