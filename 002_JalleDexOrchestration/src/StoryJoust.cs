// The embedded JoustResult is the contest playing itself back; this prefers it,
// pairing each score to its hero by id and cross-checking the scores before
// trusting them, and leaves everything the chronicle cannot cleanly account
// for to its own reading of the same paragraph.
namespace JalleDex.Orchestration;

using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

public sealed record StoryJoustRider(
    string HeroId,
    string Name,
    int Points,
    bool Unhorsed,
    bool KnockedOut,
    bool Disqualified)
{
    /// <summary>
    /// A false IsYou is left out of the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsYou { get; init; }
}

/// <summary>The embedded <see cref="JoustResult"/> once it has cleared its cross-checks.</summary>
public sealed record StoryJoust(JoustDecision Decision, int Passes, IReadOnlyList<StoryJoustRider> Riders);

public static class ChronicleJoust
{
    /// <summary>The joust's embedded resolution, or null where the chronicle's own reading should stand.</summary>
    public static StoryJoust? Of(BattleStory story, BattleResult? result)
    {
        ArgumentNullException.ThrowIfNull(story);
        // A result from a different battle is ignored.
        if (story.Kind != "joust" || result is null || result.BattleId != story.BattleId)
            return null;

        JoustResult? contest = result.Joust;
        var scores = contest?.Scores;
        // Any failure here returns null so the chronicle's own reading stands: there must be
        // exactly two scores with distinct non-blank hero ids, each worth 0 to 3 points, and a
        // non-negative pass count.
        bool consistent = scores is not null
            && scores.Count == 2
            && contest!.Passes >= 0
            && !scores.Any(score => score is null || string.IsNullOrWhiteSpace(score.HeroId) || score.Points is < 0 or > 3)
            && scores[0].HeroId != scores[1].HeroId;
        if (!consistent)
            return null;

        // Null sides, hero lists and heroes are skipped.
        var heroes = (result.Sides ?? Array.Empty<ResultSide>())
            .Where(side => side?.Heroes is not null)
            .SelectMany(side => side.Heroes!)
            .Where(hero => hero is not null)
            .ToList();
        // Sorting descending on IsYou puts the player's rider first; the sort is stable, so
        // otherwise score order is kept.
        var riders = scores!
            .Select(score =>
            {
                StoryMember? member = null;
                if (story.Roster?.TryGetValue(score.HeroId, out var found) == true)
                    member = found;
                // The name comes from the roster, then the result's heroes, and finally the raw
                // hero id.
                string name = member?.Name
                    ?? heroes.FirstOrDefault(hero => hero.Id == score.HeroId)?.Name
                    ?? score.HeroId;
                return new StoryJoustRider(
                    score.HeroId,
                    name,
                    score.Points,
                    score.Unhorsed,
                    score.KnockedOut,
                    score.Disqualified) { IsYou = member?.IsYou ?? false };
            })
            .OrderByDescending(rider => rider.IsYou)
            .ToArray();
        return new StoryJoust(contest!.Decision, contest.Passes, riders);
    }

    /// <summary>One decided verdict for a joust's stage card, in the reader's language.</summary>
    public static string Decided(StoryJoust joust, string? language = null)
    {
        ArgumentNullException.ThrowIfNull(joust);

        DomainText text = DomainText.For("Screens", language);
        string how = joust.Decision switch
        {
            JoustDecision.Points => text.Literal("Decided by points"),
            JoustDecision.Unhorsed => text.Literal("Decided by unhorsing"),
            JoustDecision.KnockedOut => text.Literal("Decided by knockout"),
            JoustDecision.Disqualified => text.Literal("Decided by disqualification"),
            _ => text.Literal("Decided by an unfinished contest")
        };
        int passes = joust.Passes;
        // One pass uses its own singular text. For example, Points over 3 passes gives "Decided by
        // points · 3 passes".
        return $"{how} · {(passes == 1 ? text.Literal("1 pass") : text.Interpolated($"{passes} passes"))}";
    }

    /// <summary>The whole-sentence verdict prefix this chronicle also prints.</summary>
    public static bool IsItsSentence(string source) =>
        source.StartsWith("Joust decided by ", StringComparison.Ordinal);
}
