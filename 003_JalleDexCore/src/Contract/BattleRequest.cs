using System.Collections.Generic;
using System.Linq;

using JalleDex.Core.Localization;

namespace JalleDex.Core.Contract;

/// <summary>
/// One battle as a source handed to JalleDex (for example, exported from Kingdom Kompanion).
/// Every side, text, image, and battle kind needed to write and draw the battle is inside it.
/// </summary>
public sealed record BattleRequest(
    /// <summary>
    /// Which version of this request format is used.
    /// </summary>
    string Schema,
    /// <summary>
    /// A unique ID for this battle request.
    /// </summary>
    string BattleId,
    /// <summary>
    /// The time this request was made, in UTC.
    /// </summary>
    System.DateTimeOffset CreatedUtc,
    /// <summary>
    /// Which game created or exported this request.
    /// </summary>
    RequestSource Source,
    /// <summary>
    /// The sides taking part in the battle or duel.
    /// </summary>
    IReadOnlyList<RequestSide> Sides,
    /// <summary>
    /// The battlefield region and responders used for in-world scene correlation.
    /// </summary>
    RequestScene? Scene = null,
    /// <summary>
    /// The kind of battle.
    /// </summary>
    EngagementKind Engagement = EngagementKind.Unspecified,
    /// <summary>
    /// Round-by-round survival data for a duel or tournament match, when present.
    /// Absent for pitched battles and sieges.
    /// </summary>
    RequestDuel? Duel = null,
    /// <summary>
    /// The words at the top of the report: title, date, and contest, in each language provided.
    /// Absent for a battle where nothing is known about when or where it happened.
    /// </summary>
    RequestHeading? Heading = null,
    /// <summary>
    /// The preferred output language: a Kingdom Kompanion language (for example <c>en</c>), or a Bannerlord display name (<c>English</c>, <c>Deutsch</c>, "Español (Castellano)", <c>Português (Brasil)</c>).
    /// </summary>
    string? Language = null,
    /// <summary>
    /// Melee-only enrichment when <see cref="Engagement"/> is <see cref="EngagementKind.Melee"/>.
    /// Carries the battle-size tier and the per-player combat stats the renderer uses.
    /// Absent for pitched battles, sieges, joust, or duel-only requests.
    /// </summary>
    RequestMelee? Melee = null,
    /// <summary>
    /// Archery- and siege-defence-specific enrichment. Carries the per-shooter aggregate
    /// arrow counts (independent of <see cref="Duel"/>), the tournament/siege
    /// registration flag, and the per-side ceiling level the renderer uses for
    /// kill-vs-level grading. Null for non-archery engagements.
    /// </summary>
    RequestArchery? Archery = null,
    /// <summary>
    /// Joust-specific report overlay.
    /// </summary>
    RequestJoust? Joust = null,
    /// <summary>
    /// The Kingdom Kompanion language the player chose at handoff (for example <c>en</c>). <see cref="InBannerlordsLanguage"/> falls back to it when the Bannerlord language it is given is not one it recognises.
    /// </summary>
    string? FallbackLanguage = null,
    bool? ShowTitles = null,
    string? QualificationNoun = null
)
{
    /// <summary>
    /// The schema this contract is written against.
    /// </summary>
    public const string CurrentSchema = "battle-request/v1";

    /// <summary>
    /// The language the report is written in, resolved from <see cref="Language"/> — see <see cref="JalleDex.Core.Localization.JalleDexLanguages"/>.
    /// </summary>
    public string PresentationLanguage()
        => JalleDexLanguages.Resolve(Language);

    /// <summary>
    /// This request with the language taken from <paramref name="bannerlordLanguage"/>, the game's current display language. When that name is not recognised, a supported <see cref="FallbackLanguage"/> is used instead.
    /// Returns this request unchanged when the name is blank, when no language can be found, or when the request already uses that language.
    ///
    /// <para>The heading follows as well: when <see cref="RequestHeading.Languages"/> carries words for that language, its title, date, and contest replace the original's.</para>
    /// </summary>
    public BattleRequest InBannerlordsLanguage(string bannerlordLanguage)
    {
        // A blank or whitespace name returns early, so FallbackLanguage is never tried in that
        // case.
        if (string.IsNullOrWhiteSpace(bannerlordLanguage))
        {
            return this;
        }

        // The game's name wins; FallbackLanguage is consulted only when FromBannerlord gives null,
        // and only if IsSupported accepts it. Language ends up null when neither yields one.
        var language = JalleDexLanguages.FromBannerlord(bannerlordLanguage)
            ?? (JalleDexLanguages.IsSupported(FallbackLanguage) ? JalleDexLanguages.Resolve(FallbackLanguage) : null);

        // This compares the resolved language against the stored Language string as given, so a
        // Language written in another spelling still produces a copy.
        if (language == null || language == Language)
        {
            return this;
        }

        // Entries are matched on exact string equality with the resolved language. Null entries
        // are skipped, and if two entries share a language the first one wins.
        var said = Heading?.Languages?.FirstOrDefault(said => said != null && said.Language == language);

        // The with copy keeps every other member, including Scene, Sides and the per-kind extras.
        // Only Title, Date and Contest are swapped, so Where, Book, Country, War and the other
        // heading fields stay as first given. A matched entry with a null Date or Contest
        // overwrites the original's with null. With no match, the heading keeps its original words
        // even though Language changes.
        return this with
        {
            Language = language,
            Heading = Heading != null && said != null
                ? Heading with { Title = said.Title, Date = said.Date, Contest = said.Contest }
                : Heading,
        };
    }
}

/// <summary>
/// The words at the top of the report (<c>{TITLE|DATE|AT}</c>): a formal title and the date and
/// place that phrase ordinary prose, in the shape Kingdom Kompanion's report tokens use.
/// </summary>
public sealed record RequestHeading(
    /// <summary>
    /// A formal title for the battle.
    /// </summary>
    string Title,
    /// <summary>
    /// The date the battle took place, already written out.
    /// </summary>
    string? Date = null,
    /// <summary>
    /// The Kingdom Kompanion report type.
    /// </summary>
    RequestWar? War = null,
    /// <summary>
    /// The place where the battle happened, when known.
    /// </summary>
    string? Where = null,
    /// <summary>
    /// The source book name for heading reports.
    /// </summary>
    string? Book = null,
    /// <summary>
    /// The source country name for heading reports.
    /// </summary>
    string? Country = null,
    /// <summary>
    /// The full report timestamp written by Kompanion's joust and duel heading form.
    /// </summary>
    uint? DateHours = null,
    /// <summary>
    /// The contest suffix written beside the heading title.
    /// </summary>
    string? Contest = null,
    /// <summary>
    /// One heading per output language Kompanion already rendered, each in that language's own words.
    /// Null when Kompanion has none.
    /// </summary>
    IReadOnlyList<RequestHeadingWords>? Languages = null,
    /// <summary>
    /// Whether Shogun 2's clan-era renamings of the report-building terms
    /// were in force when the battle log was built. Null when the source has no
    /// way to know.
    /// </summary>
    bool? Shogun2ClanEra = null
)
{
    /// <summary>
    /// <c>{TITLE}</c>, with the contest appended after a colon when there is one
    /// and the date appended after a comma when there is one. Null when there is no title.
    /// </summary>
    public string? ScoreboardTitle()
    {
        // Null, empty or whitespace titles give null even when Contest or Date are set, so a
        // contest or date never shows without a title.
        if (string.IsNullOrWhiteSpace(Title))
        {
            return null;
        }

        // A whitespace-only Contest counts as absent. For example, Title "Siege" with Contest
        // "Final" gives "Siege: Final".
        var title = string.IsNullOrWhiteSpace(Contest) ? Title : $"{Title}: {Contest}";

        // Continuing the example, Date "Spring" gives "Siege: Final, Spring". With no contest the
        // same title and date give "Siege, Spring".
        return string.IsNullOrWhiteSpace(Date) ? title : $"{title}, {Date}";
    }
}

/// <summary>
/// A heading in <see cref="RequestHeading"/>'s <c>title</c>, <c>date</c> and <c>contest</c> fields,
/// worded in one other language.
/// </summary>
public sealed record RequestHeadingWords(
    /// <summary>
    /// The language these words are written in, in Kompanion's spelling.
    /// </summary>
    string Language,
    /// <summary>
    /// The heading's title, in this language.
    /// </summary>
    string Title,
    /// <summary>
    /// The report heading's full date line in this language.
    /// </summary>
    string? Date = null,
    /// <summary>
    /// The contest suffix, already translated. Null when there is none.
    /// </summary>
    string? Contest = null
);
