/*
 * Scores how well a commander's speech lands from three inputs: the martial skill, the diplomacy
 * skill and the trait keys. Each skill falls into a band with a fixed contribution, weighted
 * traits are summed and clamped to ±6, and the total is clamped to ±10 and mapped to a quality
 * band by QualityFor. MoraleFor then turns that band into a morale value. Assess also reports
 * tone-only traits, opposed trait pairs that are both present, and up to two themes drawn from
 * traits that are not in conflict. All lookup tables are static and read-only, so nothing is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    public static class CommanderSpeechCharacter
    {
        /// <summary>
        /// Lookups ignore case. A positive weight counts a trait as helpful and a negative one as
        /// harmful; keys missing from this table add nothing to the score.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> Weights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["brave"] = 2, ["gregarious"] = 2,
            ["calm"] = 1, ["patient"] = 1, ["diligent"] = 1, ["just"] = 1, ["honest"] = 1, ["generous"] = 1, ["compassionate"] = 1, ["humble"] = 1,
            ["craven"] = -2, ["shy"] = -2,
            ["lazy"] = -1, ["impatient"] = -1, ["arbitrary"] = -1, ["deceitful"] = -1, ["greedy"] = -1, ["fickle"] = -1, ["arrogant"] = -1, ["paranoid"] = -1
        };

        /// <summary>
        /// None of these appear in Weights, so they only shape tone and never change the score.
        /// </summary>
        private static readonly string[] ToneTraits =
            { "wrathful", "callous", "sadistic", "zealous", "cynical", "ambitious", "content", "stubborn", "forgiving", "vengeful", "trusting", "temperate" };

        /// <summary>
        /// When both traits of a pair are present, the pair is reported as a conflict and both
        /// traits are kept out of theme selection. A trait may appear in several pairs, as
        /// compassionate does.
        /// </summary>
        private static readonly string[][] OpposedTraits = new[]
        {
            new[] { "brave", "craven" }, new[] { "gregarious", "shy" }, new[] { "calm", "wrathful" },
            new[] { "patient", "impatient" }, new[] { "diligent", "lazy" }, new[] { "just", "arbitrary" },
            new[] { "honest", "deceitful" }, new[] { "generous", "greedy" }, new[] { "compassionate", "callous" },
            new[] { "compassionate", "sadistic" }, new[] { "humble", "arrogant" }, new[] { "zealous", "cynical" },
            new[] { "ambitious", "content" }, new[] { "stubborn", "fickle" }, new[] { "forgiving", "vengeful" },
            new[] { "trusting", "paranoid" }
        };

        /// <summary>
        /// Order matters here: themes are taken in table order, duplicates are dropped and only the
        /// first two are kept. For example, diligent and calm both yield "disciplined", which is
        /// counted once.
        /// </summary>
        private static readonly (string Trait, string Theme)[] Themes =
        {
            ("craven", "cautious"), ("shy", "restrained"), ("compassionate", "protective"),
            ("wrathful", "fierce"), ("callous", "cold"), ("sadistic", "threatening"),
            ("vengeful", "vindictive"), ("arrogant", "boastful"), ("paranoid", "distrustful"),
            ("ambitious", "ambitious"), ("cynical", "pragmatic"), ("diligent", "disciplined"),
            ("calm", "disciplined"), ("patient", "disciplined"), ("just", "dutiful"),
            ("honest", "direct"), ("generous", "communal"), ("gregarious", "communal"),
            ("humble", "communal"), ("brave", "resolute"), ("content", "dutiful"),
            ("stubborn", "resolute"), ("forgiving", "protective"), ("trusting", "communal"),
            ("temperate", "disciplined"), ("impatient", "hurried"), ("lazy", "unprepared"),
            ("arbitrary", "inconsistent"), ("deceitful", "evasive"), ("greedy", "self-interested"),
            ("fickle", "uncertain")
        };

        public static CommanderSpeechAssessment Assess(RequestHero hero)
        {
            if (hero is null)
                throw new ArgumentNullException(nameof(hero));

            // A negative martial value is treated as unread (null), which gives a zero
            // contribution; a null Sheet below does the same for diplomacy.
            var martial = ValidSkill(hero.Martial);
            var diplomacy = ValidSkill(hero.Sheet?.Diplomacy);
            // The case-insensitive set means "Brave" and "brave" count once, and blank keys are
            // dropped before any scoring or matching.
            var traits = new HashSet<string>(
                (hero.Traits ?? Enumerable.Empty<RequestTrait>())
                    .Where(t => !string.IsNullOrWhiteSpace(t.Key))
                    .Select(t => t.Key),
                StringComparer.OrdinalIgnoreCase);

            var helpful = 0;
            var harmful = 0;
            var traitScore = 0;
            foreach (var trait in traits)
            {
                if (!Weights.TryGetValue(trait, out var value))
                    continue;
                if (value > 0) helpful++; else harmful++;
                traitScore += value;
            }
            // Example: brave, gregarious, calm, patient, just and honest sum to 8, which clamps to
            // 6.
            traitScore = Math.Max(-6, Math.Min(6, traitScore));

            // Martial bands: below 8 gives -3, 8 to 14 gives 0, 15 to 24 gives +2, and 25 or more
            // gives +4. Diplomacy uses the same bands with -1, 0, +1 and +2.
            var martialContribution = SkillContribution(martial, low: -3, good: 2, high: 4);
            var diplomacyContribution = SkillContribution(diplomacy, low: -1, good: 1, high: 2);
            // Example: martial 20 (+2), diplomacy 5 (-1) and traits +3 make 4, which is Effective.
            // The raw range is -10 to 12, so only the top end is actually cut.
            var total = Math.Max(-10, Math.Min(10, martialContribution + diplomacyContribution + traitScore));
            var conflicts = OpposedTraits
                .Where(pair => pair.All(traits.Contains))
                .ToArray();
            var conflicted = new HashSet<string>(conflicts.SelectMany(pair => pair), StringComparer.OrdinalIgnoreCase);
            var themes = Themes
                .Where(t => traits.Contains(t.Trait) && !conflicted.Contains(t.Trait))
                .Select(t => t.Theme)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .ToArray();

            // TraitsKnown is true whenever the trait list is non-null, even when it is empty.
            // ScoredTraits keeps the first entry per weighted key, ignoring case, and shows its
            // name, falling back to the key when the name is blank, together with its weight.
            return new CommanderSpeechAssessment(
                martial,
                diplomacy,
                hero.Traits != null,
                martialContribution,
                diplomacyContribution,
                helpful,
                harmful,
                traitScore,
                ToneTraits.Where(traits.Contains).ToArray(),
                themes,
                conflicts.Select(pair => string.Join("/", pair)).ToArray(),
                total,
                QualityFor(total))
            { ScoredTraits = (hero.Traits ?? Enumerable.Empty<RequestTrait>())
                .Where(t => !string.IsNullOrWhiteSpace(t.Key) && Weights.ContainsKey(t.Key))
                .GroupBy(t => t.Key, StringComparer.OrdinalIgnoreCase)
                .Select(same => same.First())
                .Select(t => new ResultSpeechTrait(
                    string.IsNullOrWhiteSpace(t.Name) ? t.Key : t.Name,
                    Weights[t.Key]))
                .ToArray() };
        }

        /// <summary>
        /// Bands: 7 and above is Inspiring, 3 to 6 Effective, -2 to 2 Ordinary, -5 to -3 Weak, and
        /// anything lower Poor.
        /// </summary>
        public static CommanderSpeechQuality QualityFor(int score)
        {
            if (score >= 7) return CommanderSpeechQuality.Inspiring;
            if (score >= 3) return CommanderSpeechQuality.Effective;
            if (score >= -2) return CommanderSpeechQuality.Ordinary;
            if (score >= -5) return CommanderSpeechQuality.Weak;
            return CommanderSpeechQuality.Poor;
        }

        /// <summary>
        /// Ordinary, and any value not listed, gives no morale change.
        /// </summary>
        public static float MoraleFor(CommanderSpeechQuality quality) => quality switch
        {
            CommanderSpeechQuality.Inspiring => 8f,
            CommanderSpeechQuality.Effective => 4f,
            CommanderSpeechQuality.Weak => -2f,
            CommanderSpeechQuality.Poor => -4f,
            _ => 0f
        };

        /// <summary>
        /// Zero counts as a valid reading, so a skill of 0 still falls into the lowest band.
        /// </summary>
        private static int? ValidSkill(int? value) => value.HasValue && value.Value >= 0 ? value : null;

        /// <summary>
        /// The band edges are exclusive upper bounds: 7 is low, 8 and 14 are neutral, 15 is good,
        /// 24 is still good and 25 is high.
        /// </summary>
        private static int SkillContribution(int? skill, int low, int good, int high)
        {
            if (!skill.HasValue) return 0;
            if (skill < 8) return low;
            if (skill < 15) return 0;
            return skill < 25 ? good : high;
        }
    }
}
