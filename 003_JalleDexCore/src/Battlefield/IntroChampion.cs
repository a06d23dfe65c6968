/*
 * Holds one champion's details for a battle intro and turns them into display strings, passing
 * Language to the CharacterSheetWords helpers that take it.
 */
using System.Collections.Generic;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;
namespace JalleDex.Core.Battlefield;
public sealed record IntroChampion(
    string Name,
    string? Realm,
    bool FightsFor,
    string TitleKey,
    RequestRealmBanner? Banner,
    string? Culture,
    string? Faith,
    int? Age,
    int? Prowess,
    int? Martial,
    IReadOnlyList<string>? Traits,
    bool IsPlayer,
    RequestCharacterSheet? Sheet = null)
{
    public string? Language { get; init; }
    public int? MountedSkill { get; init; }
    /// <summary>
    /// A null Realm gives an empty string, and FightsFor wraps the realm in the localized "fights
    /// for" phrase.
    /// </summary>
    public string RealmInWords() => Realm is null ? string.Empty : FightsFor
        ? BattleText.For(Language).Interpolated($"fights for {Realm}") : Realm;
    public string OriginInWords() => CharacterSheetWords.Origin(Culture, Faith);
    public string FactsInWords()
    {
        var facts = CharacterSheetWords.Facts(Age, Prowess, Language);
        if (MountedSkill is not { } mounted) return facts;
        var text = BattleText.For(Language);
        // Riding and Polearm both show the same MountedSkill value.
        var riding = text.Interpolated($"Riding {mounted}") + " · " + text.Interpolated($"Polearm {mounted}");
        // With empty facts only the riding text is returned; otherwise an arrow joins the two.
        return facts.Length == 0 ? riding : facts + " → " + riding;
    }
    public string SkillsInWords() => CharacterSheetWords.Skills(Sheet, Martial, Language);
    public string StandingInWords() => CharacterSheetWords.Standing(Sheet, Language);
    public string TraitsInWords() => CharacterSheetWords.Traits(Traits);
}
