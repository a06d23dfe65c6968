using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Orchestration;

/// <summary>
/// Who commands a side, as it is to be told. <see cref="Name"/> is the title when
/// <see cref="NameIsTitle"/> is set, else the commander's given name.
/// </summary>
public sealed record StorySide(
    SideRole Role,
    bool IsYours,
    string Name,
    IReadOnlyList<StoryRealm> Realms,
    string? Commander,
    int Men,
    int MenAtArms,
    int Levies,
    int Champions,
    int OnField,
    bool NameIsTitle = true,
    string? Duellist = null,
    string? FightsFor = null,
    StoryDuellist? Card = null,
    RequestRealmBanner? Banner = null,
    string? BannerTitleKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool CommanderIsYours = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool CommanderIsYou = false,
    IReadOnlyList<StoryUnit>? Units = null)
{
    /// <summary>
    /// The side's units, in the order brought. Null when none formed.
    /// </summary>
    public IReadOnlyList<StoryUnit>? Units { get; init; } = Units;

    /// <summary>
    /// The field's contestants' names, in the order they were placed on the roster.
    /// Null when none stepped forward.
    /// </summary>
    public IReadOnlyList<string>? Contestants { get; init; }

    /// <summary>
    /// The skill each individual contestant counts beside, in roster order. Null when not given.
    /// </summary>
    public IReadOnlyList<int?>? ContestSkills { get; init; }

    /// <summary>
    /// The team name a tournament side fields, carried into commentary and the record. Null when not given.
    /// </summary>
    public string? TournamentTeamName { get; init; }

    /// <summary>
    /// The realm that heads the side — the one to name when the people are told — or
    /// null when no realm here heads it.
    /// </summary>
    [JsonIgnore]
    public StoryRealm? Head => Realms.FirstOrDefault(realm => realm.HeadsTheSide);

    /// <summary>
    /// The ruler's own realm on this side, or null when the ruler has none here.
    /// </summary>
    [JsonIgnore]
    public StoryRealm? YourRealm => Realms.FirstOrDefault(realm => realm.IsYours);

    /// <summary>
    /// Whether the side has realms and every one of them is known.
    /// </summary>
    [JsonIgnore]
    public bool KnowsItsRealms =>
        Realms.Count > 0 && Realms.All(realm => realm.AreKnown);

    /// <summary>e.g. "commanded by your uncle", "commanded by you" — empty when the commander is unknown.</summary>
    public string CommandedBy(string? language = null)
    {
        // An unknown commander gives an empty phrase in every language, never a line with a blank
        // name.
        if (Commander is not { } commander)
        {
            return string.Empty;
        }

        // English phrases are built directly here; every other language goes through the "Logs"
        // domain keys below, with the commander passed as "name".
        if (JalleDexLanguages.Resolve(language) == "english")
        {
            if (CommanderIsYou)
            {
                return "commanded by you";
            }

            return CommanderIsYours
                ? $"commanded by your {commander}"
                : $"commanded by {commander}";
        }

        // Being the ruler outranks being the ruler's kin, the same order as the English branch, so
        // both paths pick the same phrase for a given side.
        string key = CommanderIsYou
            ? "story.commanded_by_you"
            : CommanderIsYours
                ? "story.commanded_by_your"
                : "story.commanded_by";
        return DomainText.For("Logs", language).Format(key, ("name", commander));
    }

    /// <summary>
    /// The largest body this side brought to the field — the larger of the men given and the
    /// men-at-arms plus levies.
    /// </summary>
    [JsonIgnore]
    public int Brought => Math.Max(Men, MenAtArms + Levies);
}

/// <summary>
/// A duellist's card: origin, facts, skills, standing and traits, in words.
/// </summary>
public sealed record StoryDuellist(
    string? Culture,
    string? Faith,
    int? Age,
    int? Prowess,
    IReadOnlyList<string> Traits,
    RequestCharacterSheet? Sheet = null)
{
    /// <summary>
    /// The pick's mounted skill, where it comes with a mount. Null is an unmounted pick, and the
    /// facts line then names no riding or polearm.
    /// </summary>
    public int? MountedSkill { get; init; }

    public string OriginInWords() => CharacterSheetWords.Origin(Culture, Faith);

    public string FactsInWords(string? language = null)
    {
        string factsLine = CharacterSheetWords.Facts(Age, Prowess, language);
        // An unmounted pick returns the facts line as is, even when it is empty.
        if (MountedSkill is not { } mounted)
        {
            return factsLine;
        }

        DomainText text = BattleText.For(language);
        // Riding and Polearm both show the single mounted skill; with mounted 8, both read 8.
        var mountedLine = text.Interpolated($"Riding {mounted}") + " · " + text.Interpolated($"Polearm {mounted}");
        // With an empty facts line the mounted part stands alone, so no arrow is left dangling at
        // the start.
        return factsLine.Length == 0 ? mountedLine : $"{factsLine} → {mountedLine}";
    }

    public string SkillsInWords(string? language = null) => CharacterSheetWords.Skills(Sheet, language: language);

    public string StandingInWords(string? language = null) => CharacterSheetWords.Standing(Sheet, language);

    public string TraitsInWords() => CharacterSheetWords.Traits(Traits);

    /// <summary>
    /// MountedSkill is not set here, so a card built from a champion stays unmounted and its facts
    /// line names no riding or polearm until a caller sets MountedSkill.
    /// </summary>
    public static StoryDuellist Of(IntroChampion champion) =>
        new(champion.Culture, champion.Faith, champion.Age, champion.Prowess, champion.Traits, champion.Sheet);
}
