namespace JalleDex.Orchestration;

/// <summary>
/// The winner one contest handed the court: a team flew as a banner, one duellist
/// won outright; the scored three-hit contests sit on the same prize.
/// </summary>
public sealed record StoryTournamentWinner(
    string Name,
    bool Team,
    IReadOnlyList<string> Contestants);

/// <summary>
/// The tournament winner and the native surface from which the court asks for
/// it, and the delivery notes its ranking or standing speaks itself — so the
/// seasonal settlement and the chronicle draw one line on delivery.
/// </summary>
public static class ChronicleTournament
{
    /// <summary>
    /// These notes are matched by exact ordinal text, and Afterwards drops them because they only
    /// report delivery to CK3.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> DeliveryNotes = new(
        System.StringComparer.Ordinal)
    {
        "CK3 decides what losing costs, from the winner Bannerlord decided.",
        "The winning team was sent to CK3, but the commit could not be verified. Awaiting CK3's native observation; delivery and consumption remain unconfirmed.",
        "The team result is armed for CK3's phase-end selection. CK3 has not consumed it yet.",
        "CK3 acknowledged the selected team at its own phase-end winner selection.",
        "The scored podium was sent to CK3, but delivery and consumption remain unconfirmed.",
        "The earned podium is armed for CK3's phase-end ranking. CK3 has not consumed it yet.",
        "CK3 acknowledged the earned podium at its own phase-end ranking.",
        "The full earned podium was returned.",
    };

    /// <summary>
    /// The winner a contest handed the court: a team banner of several fighters,
    /// a named duellist for one untouched winner, or an archery standing sorted
    /// first.
    /// </summary>
    public static StoryTournamentWinner? WinnerOf(BattleStory story)
    {
        if (story is null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        if (!story.IsTournament || story.Result is not { } result)
        {
            return null;
        }

        // A winner recorded natively takes precedence over anything derived below.
        if (result.TournamentWinner is { } native)
        {
            return native;
        }

        // Archery takes the first standing as the winner, never as a team.
        if (story.Kind == "archery" && result.ArcheryStandings is { Count: > 0 } standings)
        {
            return new StoryTournamentWinner(standings[0].Name, false, Array.Empty<string>());
        }

        // On a defeat the winning side is the opposite of the player's; a player on neither side,
        // or any other outcome, names no winner.
        return result.Outcome is "victory" or "defeat" && story.YourSide != JalleDex.Core.Ck3.SideRole.Unknown
            ? WinnerOf(story, result.Outcome == "victory"
                ? story.YourSide
                : story.YourSide == JalleDex.Core.Ck3.SideRole.Attacker ? JalleDex.Core.Ck3.SideRole.Defender : JalleDex.Core.Ck3.SideRole.Attacker)
            : null;
    }

    /// <summary>The one side's tournament contest — see <see cref="WinnerOf(BattleStory)" />.</summary>
    internal static StoryTournamentWinner? WinnerOf(BattleStory story, JalleDex.Core.Ck3.SideRole winner)
    {
        if (!story.IsTournament)
        {
            return null;
        }

        var side = story.Sides.FirstOrDefault(side => side.Role == winner);
        if (side is null)
        {
            return null;
        }

        // Only a melee with a non-empty team name yields a team banner, and its contestants
        // default to empty.
        if (story.Kind == "melee" &&
            side.TournamentTeamName is { Length: > 0 } team)
        {
            return new StoryTournamentWinner(team, Team: true, Contestants: side.Contestants ?? Array.Empty<string>());
        }

        // Jousts and bouts need a non-empty duellist name, and any other kind names no winner.
        return (story.Kind == "joust" ||
                story.Kind == "tournament bout") &&
               side.Duellist is { Length: > 0 } bout
            ? new StoryTournamentWinner(bout, false, Array.Empty<string>())
            : null;
    }

    /// <summary>
    /// The afterword sentences the story speaks itself: the native delivery
    /// notes are process provenance, and a joust's podium its own sentences.
    /// A missing result speaks nothing.
    /// </summary>
    public static IReadOnlyList<string> Afterwards(BattleStory story, string? language = null)
    {
        if (story is null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        if (story.Result is not { } result)
        {
            return Array.Empty<string>();
        }

        // The native engine's own sentences travel translated, like every
        // afterword line; the podium names are proper nouns either way.
        var translated = result.AfterwardsInLanguage(language);
        // The podium line needs three or more standings and is dropped only where a note matches
        // it exactly, for example "1. A; 2. B; 3. C".
        var podium = story.Kind == "archery" && result.ArcheryStandings is { Count: >= 3 } standings
            ? string.Join("; ", standings.Take(3).Select((row, index) => $"{index + 1}. {row.Name}"))
            : null;
        var scored = story.Kind == "joust" && result.Joust is not null;
        // Filtering reads the untranslated text, then the kept index picks the translated line, so
        // both lists must keep the same order; non-tournament stories keep every line.
        return story.IsTournament
            ? result.Afterwards
                .Select((source, index) => (source, index))
                .Where(note => !DeliveryNotes.Contains(note.source) &&
                               note.source != podium &&
                               (!scored || !ChronicleJoust.IsItsSentence(note.source)))
                .Select(note => translated[note.index])
                .ToArray()
            : translated;
    }
}
