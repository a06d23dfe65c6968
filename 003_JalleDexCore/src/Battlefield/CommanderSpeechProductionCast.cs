/*
 * Picks one commander voice for a hero by filtering a voice list on approval, gender and culture
 * family, then ranking what survives. MatchesFamily and IsRegional decide how a voice fits the
 * family, and AgeBand turns the hero's age into the label each voice is compared against.
 * StableHash, keyed on hero and voice id, orders voices that tie on both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

// Deterministic voice selection for the commander cast.
//
// Gender never falls back. The best available culture family is preferred before the
// exact age band, then the remaining reviewed age-flexible voices. A pinned voice id is
// an exact match only - it neither borrows another label nor enters the shuffle.
public static class CommanderSpeechProductionCast
{
    public const string OriginalNorseVoiceId = "norse_mature_male_weathered";

    /// <summary>
    /// Ages under 18 or unknown give null; for example 29 is young, 30 adult and 50 older.
    /// </summary>
    public static string? AgeBand(int? age) => age switch
    {
        null or < 18 => null,
        < 30 => "young",
        < 50 => "adult",
        _ => "older",
    };

    public static CommanderSpeechVoice? Select(
        RequestHero hero, string? characterFamily,
        IReadOnlyList<CommanderSpeechVoice> voices, string? pinnedVoiceId = null)
    {
        // Without a set gender or a non-blank hero id, no voice is chosen.
        if (hero.Female is not { } female || string.IsNullOrWhiteSpace(hero.Id)) return null;
        // JAPANESE heroes are matched against TURKIC voices.
        var family = string.Equals(characterFamily, "JAPANESE", StringComparison.OrdinalIgnoreCase)
            ? "TURKIC" : characterFamily;
        // Ids shared by two or more surviving voices drop out entirely rather than keeping one.
        var candidates = voices
            .Where(v => v.ProductionApproved && v.Female == hero.Female!.Value &&
                        !string.IsNullOrWhiteSpace(v.Id) &&
                        !string.IsNullOrWhiteSpace(v.CanonicalVoiceId) &&
                        MatchesFamily(v, family))
            .GroupBy(v => v.Id, StringComparer.Ordinal)
            .Where(g => g.Count() == 1)
            .Select(g => g.Single())
            .ToArray();
        // The presence check scans the full list, so if that voice failed the filters a male NORSE
        // hero gets null rather than another voice.
        if (!female && string.Equals(family, "NORSE", StringComparison.OrdinalIgnoreCase) &&
            voices.Any(v => v.Id == OriginalNorseVoiceId && !v.Female))
        {
            return candidates.FirstOrDefault(v => v.Id == OriginalNorseVoiceId);
        }
        var band = AgeBand(hero.Age);
        // A pinned voice for a hero with no age band must itself be age-flexible.
        if (pinnedVoiceId is not null)
        {
            return candidates.FirstOrDefault(v => string.Equals(v.Id, pinnedVoiceId, StringComparison.Ordinal) &&
                                                  (band is not null || v.ReviewedAgeFlexible));
        }
        // Ranking puts regional over universal, then the exact band, then the hash key descending,
        // with ordinal id as the final tie-breaker.
        return candidates
            .Where(v => v.ReviewedAgeFlexible ||
                        (band is not null && string.Equals(v.AgeBand, band, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(v => IsRegional(v, family))
            .ThenByDescending(v => band is not null && string.Equals(v.AgeBand, band, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(v => StableHash(hero.Id + "|" + v.Id))
            .ThenBy(v => v.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// A universal voice qualifies only when it is fallback-approved and labelled UNIVERSAL in its
    /// family or its approved list.
    /// </summary>
    private static bool MatchesFamily(CommanderSpeechVoice voice, string? family) =>
        IsRegional(voice, family) ||
        (voice.UniversalFallbackApproved &&
         (string.Equals(voice.CultureFamily, "UNIVERSAL", StringComparison.OrdinalIgnoreCase) ||
          (voice.ApprovedCultureFamilies?.Contains("UNIVERSAL", StringComparer.OrdinalIgnoreCase) ?? false)));

    /// <summary>
    /// Comparisons ignore case, and a blank or UNIVERSAL family never counts as regional.
    /// </summary>
    private static bool IsRegional(CommanderSpeechVoice voice, string? family) =>
        !string.IsNullOrWhiteSpace(family) &&
        !string.Equals(family, "UNIVERSAL", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(voice.CultureFamily, "UNIVERSAL", StringComparison.OrdinalIgnoreCase) &&
        (string.Equals(voice.CultureFamily, family, StringComparison.OrdinalIgnoreCase) ||
         (voice.ApprovedCultureFamilies?.Contains(family, StringComparer.OrdinalIgnoreCase) ?? false));

    private static ulong StableHash(string value) => SpeechHash.Of(value);
}
