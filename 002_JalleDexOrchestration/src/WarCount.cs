using JalleDex.Ck3;
using JalleDex.Core.Ck3;

namespace JalleDex.Orchestration;

/// <summary>Credits a war's battles and assaults to the year's books.</summary>
public static class WarCount
{
    /// <summary>The result fought in <paramref name="province"/>, or null where there is none.</summary>
    public static Ck3WarResult? Ours(IReadOnlyList<Ck3WarResult> since, int province)
    {
        ArgumentNullException.ThrowIfNull(since);
        // Only the first result in the province is returned; any later result for the same
        // province is ignored.
        return since.FirstOrDefault(r => r.Province == province);
    }

    /// <summary>The book line a year CREDITED its decisive battle has earned — the ledger's score and the side that won it.</summary>
    /// <remarks>The shares gained are read from the ledgers only where exactly one battle is credited and both ledgers are there.</remarks>
    public static StoryWarCredit OfBattle(StoryWar war, Ck3WarResult ours,
        int since, Ck3WarLedger? before, Ck3WarLedger? after)
    {
        ArgumentNullException.ThrowIfNull(war); ArgumentNullException.ThrowIfNull(ours);
        // The stored score is in hundred-thousandths, so 2_500_000 reads as 25.0. Shares come from
        // the ledgers only when exactly one battle was credited.
        return new StoryWarCredit(
            ours.WarScore / 100_000.0,
            ours.AttackersWon,
            since == 1 && before is not null && after is not null ? Gained(war, before, after) : [],
            false
        );
    }

    /// <summary>
    /// The line a year's CHAPTER earns — what its assaults added up to, and the score read the assault that was made from.
    /// </summary>
    /// <remarks>
    /// No ledger comparison: the credited shares are summed per realm and side, and shares with neither dead nor contribution
    /// are dropped. <c>null</c> score and side only where no assault record was made.
    /// </remarks>
    public static StoryWarCredit OfAssault(StoryWar war, IReadOnlyList<AssaultCredit> credited, AssaultRecordRead? made)
    {
        ArgumentNullException.ThrowIfNull(war); ArgumentNullException.ThrowIfNull(credited);
        // Grouping is by realm name and side, so two characters of one realm on one side fold into
        // a single share. An unnamed character keeps its own 'character N' line.
        List<StoryWarShare> shares = [.. credited.Select(c => new
        {
            Who = NameOf(war, c.Participant.Character), c.Participant.Attacking, c.Dead, c.Contribution
        })
        .GroupBy(c => (c.Who, c.Attacking))
        .Select(g => new StoryWarShare(g.Key.Who, g.Key.Attacking,
            g.Sum(c => c.Dead), g.Sum(c => c.Contribution)))
        .Where(s => s.Dead > 0 || s.Contribution > 0)];
        // With no record made, the null-conditional reads leave both score and side null rather
        // than zero or false.
        return new StoryWarCredit(made?.WarScore / 100_000.0, made?.AttackerWon, shares, false);
    }

    /// <summary>The shares gained between two readings of the war ledger.</summary>
    /// <remarks>
    /// A participant's handle is the one handle on both sides — losses and <c>contribution_battles</c> differenced against the
    /// list the war already carried in.
    /// </remarks>
    private static IReadOnlyList<StoryWarShare> Gained(StoryWar war, Ck3WarLedger before, Ck3WarLedger after)
    {
        // A handle listed twice, or on both sides, keeps its first reading, and attackers are read
        // first.
        Dictionary<int, Ck3WarParticipant> was = before.Attackers.Participants.Concat(before.Defenders.Participants)
            .GroupBy(p => p.Handle).ToDictionary(g => g.Key, g => g.First());
        List<(string Who, bool Attacking, int Dead, int Contribution)> gained = [];
        foreach ((IReadOnlyList<Ck3WarParticipant> side, bool attacking) in new[] { (after.Attackers.Participants, true), (after.Defenders.Participants, false) })
        {
            foreach (Ck3WarParticipant now in side)
            {
                if (!was.TryGetValue(now.Handle, out Ck3WarParticipant? then)) continue;  // a participant new since the last look carries what piled up before anyone was watching.
                // Negative differences clamp to zero: losses read as 120 then 100 give 0, not -20.
                gained.Add((NameOf(war, now.Handle), attacking,
                    Math.Max(0, now.BattleLosses - then.BattleLosses),
                    Math.Max(0, now.ContributionBattles - then.ContributionBattles)));
            }
        }
        // Grouping runs again because several handles can resolve to the same realm name.
        return [.. gained
            .GroupBy(g => (g.Who, g.Attacking))
            .Select(g => new StoryWarShare(g.Key.Who, g.Key.Attacking, g.Sum(x => x.Dead), g.Sum(x => x.Contribution)))
            .Where(s => s.Dead > 0 || s.Contribution > 0)];
    }

    /// <summary>The name of the character's realm; unnamed, 'character N'.</summary>
    private static string NameOf(StoryWar war, int character)
        => war.RealmOf(character)?.Name ?? $"character {character}";
}
