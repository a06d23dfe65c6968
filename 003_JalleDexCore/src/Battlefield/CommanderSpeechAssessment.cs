/*
 * Holds the outcome of a commander speech assessment: each skill reading and its score
 * contribution, trait counts and contribution, tone-only traits, themes, conflicting trait pairs,
 * the clamped total score and its quality band. Explanation joins these into one readable line,
 * and Signed formats every number in it with an explicit sign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    public sealed record CommanderSpeechAssessment(
        int? Martial,
        int? Diplomacy,
        bool TraitsKnown,
        int MartialContribution,
        int DiplomacyContribution,
        int HelpfulTraitCount,
        int HarmfulTraitCount,
        int TraitContribution,
        IReadOnlyList<string> ToneOnlyTraits,
        IReadOnlyList<string> PersonalityThemes,
        IReadOnlyList<string> ConflictingTraits,
        int Score,
        CommanderSpeechQuality Quality)
    {
        /// <summary>
        /// Defaults to an empty array, so callers that do not set it in an initializer still get a
        /// non-null list.
        /// </summary>
        public IReadOnlyList<ResultSpeechTrait> ScoredTraits { get; init; } = Array.Empty<ResultSpeechTrait>();
        /// <summary>
        /// Faith doctrine and devotion are fixed here: the contribution is always 0 and both known
        /// flags are always false, which is why Explanation always prints them as unread with zero.
        /// </summary>
        public int ReligiousContribution => 0;
        public bool FaithDoctrineKnown => false;
        public bool DevotionKnown => false;
        /// <summary>
        /// Upper-cases the enum name with invariant rules, so Effective becomes "EFFECTIVE" on any
        /// machine culture.
        /// </summary>
        public string QualityTag => Quality.ToString().ToUpperInvariant();
        /// <summary>
        /// Example: Effective, score 3, Martial 20, Diplomacy unread, traits known with 2 helpful
        /// and 0 harmful at +3 gives "Effective (+3): Martial 20 (+2), Diplomacy unread (+0),
        /// traits 2 helpful/0 harmful (+3); faith doctrine/devotion unread (0)". The theme and
        /// conflict parts are appended only when those lists are non-empty.
        /// </summary>
        public string Explanation =>
            $"{Quality} ({Score.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture)}): " +
            $"Martial {(Martial.HasValue ? Martial.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "unread")} ({Signed(MartialContribution)}), " +
            $"Diplomacy {(Diplomacy.HasValue ? Diplomacy.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "unread")} ({Signed(DiplomacyContribution)}), " +
            $"{(TraitsKnown ? $"traits {HelpfulTraitCount} helpful/{HarmfulTraitCount} harmful ({Signed(TraitContribution)})" : "traits unread (0)")}; " +
            "faith doctrine/devotion unread (0)" +
            (PersonalityThemes.Count == 0 ? "" : $"; themes {string.Join(", ", PersonalityThemes)}") +
            (ConflictingTraits.Count == 0 ? "" : $"; conflicting traits {string.Join(", ", ConflictingTraits)}");

        /// <summary>
        /// The "+0;-0;0" format gives positives a plus sign and prints zero as a bare "0", so 2
        /// becomes "+2" and -3 becomes "-3".
        /// </summary>
        private static string Signed(int value) => value.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
