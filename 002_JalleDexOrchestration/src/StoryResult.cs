using System.Linq;
using System.Text.Json;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>
/// The one answer about a fight, as told to the player, for the steps after it.
/// </summary>
public sealed record StoryResult(
    string Outcome,
    string Why,
    IReadOnlyList<StoryLoss> Losses,
    IReadOnlyList<StoryKiller> MostKills,
    IReadOnlyList<StoryFate> Fates,
    IReadOnlyList<int> Untouched,
    IReadOnlyList<string> Afterwards)
{
    /// <summary>The archery standings.</summary>
    public IReadOnlyList<StoryArcheryStanding> ArcheryStandings { get; init; }

    /// <summary>The tournament winner, when there is one.</summary>
    public StoryTournamentWinner? TournamentWinner { get; init; }

    /// <summary>The joust, when one ran.</summary>
    public StoryJoust? Joust { get; init; }

    /// <summary>How a siege ended, when the fight ended one.</summary>
    public StorySiegeAftermath? SiegeAftermath { get; init; }

    /// <summary>What the leaders said.</summary>
    public IReadOnlyList<StorySpeech> Speeches { get; init; }

    /// <summary>The reason text per language. The plain <see cref="Why"/> stays.</summary>
    public StoryText? WhyText { get; init; }

    /// <summary>
    /// Text for afterwords, by the line it belongs to. A line with no entry shows unchanged.
    /// </summary>
    public IReadOnlyList<StoryTextAtLine>? AfterwardsText { get; init; }

    /// <summary>The reason in one language, falling back to <see cref="Why"/>.</summary>
    public string WhyInLanguage(string language) => WhyText?.InLanguage(language, Why) ?? Why;

    /// <summary>
    /// The afterwords in one language. The siege ending line is worded from
    /// <see cref="SiegeAftermath"/>; the others from <see cref="AfterwardsText"/> or left unchanged.
    /// </summary>
    public IReadOnlyList<string> AfterwardsInLanguage(string language) =>
        Afterwards.Select((line, index) =>
        {
            // The siege ending is checked first, so an AfterwardsText entry at the same index is
            // never used. A LineIndex outside the afterword range replaces nothing.
            if (SiegeAftermath is { } ending && index == ending.LineIndex)
                return ending.InLanguage(language);
            // Each line scans the whole list. Null entries are skipped, and when two entries share
            // an index the first one wins.
            var note = AfterwardsText?.FirstOrDefault(text => text?.LineIndex == index);
            // The original line is passed on as the fallback and is also used when no entry
            // matched or the entry holds no Text. That way every index always yields a line.
            return note?.Text?.InLanguage(language, line) ?? line;
        }).ToArray();
}

/// <summary>One thing a leader said, with the side he spoke for.</summary>
public sealed record StorySpeech(SideRole Role, bool IsYours, ResultSpeech Speech);

/// <summary>
/// How a siege ended. <paramref name="LineIndex"/> is the afterword line it replaces.
/// </summary>
public sealed record StorySiegeAftermath(int LineIndex, bool Defended, bool Concluded, bool BesiegersWon,
    int? GarrisonLeft)
{
    /// <summary>The siege ending worded in one language.</summary>
    public string InLanguage(string language) =>
        BattleStory.SiegeEnding(Defended, Concluded, BesiegersWon, GarrisonLeft, language);
}
