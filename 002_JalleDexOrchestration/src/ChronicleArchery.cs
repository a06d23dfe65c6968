using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>
/// One contestant's line in the announced archery standing: who shot, what they scored, and
/// the value they tied the bout on.
/// </summary>
/// <param name="HeroId">The scoring hero's stable campaign id.</param>
/// <param name="Name">The name the story's roster gives that hero, or the result's own name
/// when the roster has none.</param>
/// <param name="Points">The points scored — the standing's rank.</param>
/// <param name="ShootOffScores">The shoot-off points behind the value the tie was broken on,
/// in the order shot; empty for a contestant the shoot-off never reached.</param>
/// <param name="ShootingSeconds">The contestant's shooting time, or <see langword="null"/>
/// when none was recorded.</param>
public sealed record StoryArcheryStanding(
    string HeroId,
    string Name,
    int Points,
    IReadOnlyList<int> ShootOffScores,
    float? ShootingSeconds)
{
    /// <summary>
    /// Omitted from JSON when false, so only the player's own row carries the flag.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsYou { get; init; }
}

/// <summary>
/// The reading of an archery bout's announcement: the bout's own
/// <see cref="ArcheryScore"/> case against the story's roster it was played under, so its
/// standing names contestants by the rest of the book. Where the two do not match up
/// nothing is claimed at all.
/// </summary>
public static class ChronicleArchery
{
    /// <summary>
    /// The bout's own announcement against the story's roster; <see langword="null"/> when
    /// either would say nothing. Any part short of a clean announcement yields no standing
    /// at all.
    /// </summary>
    public static IReadOnlyList<StoryArcheryStanding>? Of(BattleStory story, BattleResult result)
    {
        // Any mismatch between story and result, a disgraced retreat, or any score problem yields
        // no standing rather than a partial one.
        if (story.Kind != "archery" || result.BattleId != story.BattleId
            || result.Archery?.Scores is not { } scores
            || result.Outcome == BattleOutcome.RetreatDisgrace
            || ArcheryContest.ScoreProblems(scores).Count > 0)
        {
            return null;
        }

        // A null side or hero list would throw inside SelectMany below.
        if (result.Sides is null || result.Sides.Any(side => side?.Heroes is null))
        {
            return null;
        }

        var heroes = result.Sides.SelectMany(side => side.Heroes).ToArray();
        // Missing or duplicate ids would make ToDictionary throw or leave a score's name
        // ambiguous, so both refuse the whole standing.
        if (heroes.Any(hero => hero == null || string.IsNullOrWhiteSpace(hero.Id))
            || heroes.Select(hero => hero.Id).Distinct(StringComparer.Ordinal).Count() != heroes.Length)
        {
            return null;
        }

        var names = heroes.ToDictionary(
            hero => hero.Id,
            hero => hero.Name,
            StringComparer.Ordinal);
        // Every score must belong to a hero the result names.
        if (scores.Any(score => !names.ContainsKey(score.HeroId)))
        {
            return null;
        }

        // Row order is OrderedStandings' order, and PlaceOfYou reads a place from it as index + 1.
        return ArcheryContest.OrderedStandings(scores).Select(score =>
        {
            // The story's roster names the hero by the rest of the book; the result's own
            // name stands in otherwise.
            StoryMember? member = null;
            if (story.Roster?.TryGetValue(score.HeroId, out var found) == true)
            {
                member = found;
            }

            // A roster entry with a null name also falls back to the result's name.
            var name = member?.Name ?? names[score.HeroId];
            return new StoryArcheryStanding(
                score.HeroId,
                name,
                score.Points.Value,
                score.ShootOffScores.ToArray(),
                score.ShootingSeconds)
            { IsYou = member?.IsYou ?? false };
        }).ToArray();
    }

    // Where the player placed in the announced standing: the marked row, else first on a
    // victory, else the one row carrying the player's name.
    public static int? PlaceOfYou(BattleStory story)
    {
        ArgumentNullException.ThrowIfNull(story);

        var standings = story.Result?.ArcheryStandings;
        if (standings is null || standings.Count <= 0)
        {
            return null;
        }

        var you = standings
            .Select((row, index) => (row, index))
            .Where(pair => pair.row.IsYou)
            .ToList();
        // Two or more marked rows are treated like none and fall through to the outcome and name
        // checks.
        if (you.Count == 1)
        {
            return you[0].index + 1;
        }

        // No marked row, yet standings were announced: the outcome, then the player's own
        // name, decide where he finished.
        if (story.Result.Outcome == "victory")
        {
            return 1;
        }

        var named = standings.Select((row, index) => (row, index))
            .Where(pair => pair.row.Name == story.You)
            .ToList();
        // A name shared by two rows, or found in none, gives no place.
        return named.Count == 1 ? named[0].index + 1 : null;
    }

    public static string ShootingTime(float? seconds)
    {
        // TimeSpan.FromSeconds throws on NaN and on values past TimeSpan's range, so those and
        // negatives show a dash. The format drops hours and truncates to tenths: 83.46 s reads
        // 1:23.4, and 3725 s reads 2:05.0.
        return seconds is not { } value || float.IsNaN(value) || float.IsInfinity(value)
            || value < 0 || value >= TimeSpan.MaxValue.TotalSeconds
            ? "—"
            : TimeSpan.FromSeconds(value).ToString(
                "m\\:ss\\.f",
                System.Globalization.CultureInfo.InvariantCulture);
    }

}
