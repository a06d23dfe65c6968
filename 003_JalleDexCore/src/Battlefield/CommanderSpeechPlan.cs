/*
 * An immutable record describing a commander's speech: its timed cues, its morale change and
 * health multiplier, and optional assessment, culture and voice details. Each transformation
 * returns a changed copy made with `with`. WithImpact scales the effects and may mark the plan as
 * withheld, WithoutVoices strips all audio, and ForVoicePlayback drops unrecorded personality cues
 * and re-times the rest. Report turns the assessment into a ResultSpeech contract, or null when
 * there is none, and EffectText and EffectWords render the effects as text.
 */
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed record CommanderSpeechPlan(
        string HeroId,
        string? VoiceId,
        bool CanPace,
        float MoraleDelta,
        float HealthMultiplier,
        IReadOnlyList<CommanderSpeechCue> Cues)
    {
        public CommanderSpeechAssessment? Assessment { get; init; }
        public string? WritingCultureFamily { get; init; }
        public string? VoiceCultureFamily { get; init; }
        public bool TemporaryVoiceFallback { get; init; }
        public SpeechWithheld Withheld { get; init; } = SpeechWithheld.None;
        public IReadOnlyList<M2twDealtTake> TakesDealt { get; init; } = Array.Empty<M2twDealtTake>();

        /// <summary>
        /// The length is the last cue's EndSeconds, which assumes the cues are in time order; an
        /// empty list gives 0.
        /// </summary>
        public float DurationSeconds => Cues.Count == 0 ? 0f : Cues[Cues.Count - 1].EndSeconds;
        /// <summary>
        /// True only when there is exactly one cue and its SourceId has one of these three ordinal
        /// prefixes.
        /// </summary>
        public bool IsCompactRally =>
            Cues.Count == 1 &&
            (Cues[0].SourceId.StartsWith("R_", StringComparison.Ordinal) ||
             Cues[0].SourceId.StartsWith("R2_", StringComparison.Ordinal) ||
             Cues[0].SourceId.StartsWith("S2_PBS_", StringComparison.Ordinal));

        /// <summary>
        /// Scales morale and health by percentages clamped to 0..200. The cues
        /// stay as they are; when scaling removes an effect that was there, the
        /// plan is marked as withheld. Zero withholds impact, never a line.
        /// </summary>
        public CommanderSpeechPlan WithImpact(int moralePercent, int healthPercent)
        {
            // Morale is scaled directly and health only by its distance from 1. For example,
            // MoraleDelta 2 at 150% gives 3, and HealthMultiplier 1.1 at 50% gives 1.05. Zero
            // percent gives exactly 0 and 1, and 300 is clamped to 200.
            var scaled = this with
            {
                MoraleDelta = MoraleDelta * Math.Max(0, Math.Min(200, moralePercent)) / 100f,
                HealthMultiplier = 1f + (HealthMultiplier - 1f) * Math.Max(0, Math.Min(200, healthPercent)) / 100f
            };
            // Withheld changes only when an effect existed before scaling and none is left;
            // otherwise the copy keeps the earlier Withheld value.
            return HasEffect && !scaled.HasEffect
                ? scaled with { Withheld = SpeechWithheld.ImpactOff }
                : scaled;
        }

        /// <summary>
        /// The small tolerance lets float values that are near zero count as having no effect.
        /// </summary>
        private bool HasEffect => Math.Abs(MoraleDelta) > 0.0001f || Math.Abs(HealthMultiplier - 1f) > 0.0001f;

        /// <summary>The serialised contract that conveys this decision to the launcher.</summary>
        public ResultSpeech? Report(string commander, int? positiveMartial, bool sergeantsTookCommand = false) => Assessment is { } a
            ? new ResultSpeech(HeroId, commander, a.Quality.ToString(), a.Score, MoraleDelta, HealthMultiplier,
                a.Martial, a.MartialContribution, a.Diplomacy, a.DiplomacyContribution,
                a.ScoredTraits, a.TraitContribution, Withheld,
                Withheld == SpeechWithheld.MartialTooLow ? CommanderSpeechPlanner.PositiveMartialMark(positiveMartial) : null,
                sergeantsTookCommand)
            : null;

        /// <summary>
        /// Making VoiceId null also makes ForVoicePlayback return the plan unchanged.
        /// </summary>
        public CommanderSpeechPlan WithoutVoices() => this with
        {
            VoiceId = null,
            Cues = Cues.Select(cue => cue with { AudioPath = null }).ToArray()
        };

        /// <summary>
        /// Personality cues without a recording are left out of voice playback
        /// and the remaining cues are laid out again one after another, rather
        /// than muting the whole speech.
        /// </summary>
        public CommanderSpeechPlan ForVoicePlayback()
        {
            // A plan with no voice plays nothing, so no cues need dropping.
            if (VoiceId is null) return this;
            var missing = false;
            foreach (var cue in Cues)
                if (UnrecordedPersonality(cue)) { missing = true; break; }
            // The first pass skips building a new list when every personality cue has a recording.
            if (!missing) return this;

            var cues = new List<CommanderSpeechCue>();
            foreach (var cue in Cues)
            {
                if (UnrecordedPersonality(cue)) continue;
                // The first kept cue starts at 0, and each later one starts 0.2 seconds after the
                // previous kept cue's EndSeconds. For example, a kept cue ending at 2.0 makes the
                // next one start at 2.2.
                var start = cues.Count == 0 ? 0f : cues[cues.Count - 1].EndSeconds + 0.2f;
                cues.Add(cue with { StartSeconds = start });
            }
            return this with { Cues = cues.ToArray() };
        }
        /// <summary>
        /// A personality cue is one whose SourceId starts with "P_" and whose AudioPath is null,
        /// empty or whitespace.
        /// </summary>
        private static bool UnrecordedPersonality(CommanderSpeechCue cue) =>
            cue.SourceId.StartsWith("P_", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(cue.AudioPath);

        public string EffectText
        {
            get
            {
                // The format always writes a sign and up to two decimals: 1.5 becomes "+1.5", and
                // -0.25 stays "-0.25".
                var moraleText = Math.Abs(MoraleDelta) < 0.001f
                    ? null : $"Morale {MoraleDelta.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture)}";
                // The multiplier is shown as a percentage change, so 1.15 is shown as "+15%".
                var percent = (HealthMultiplier - 1f) * 100f;
                var healthText = Math.Abs(percent) < 0.01f
                    ? null : $"Health {percent.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture)}%";
                // Both parts are joined with a bar; if only one exists it stands alone, and if
                // neither exists a fixed message is used.
                return moraleText is null || healthText is null
                    ? moraleText ?? healthText ?? "No morale or health change"
                    : $"{moraleText}  |  {healthText}";
            }
        }

        /// <summary>Balance numerals, syntax and ratios are locale-neutral.</summary>
        public string EffectInLanguage(string language)
            => EffectWords(MoraleDelta, HealthMultiplier, language);

        /// <summary>
        /// This matches EffectText, but the text goes through the BattleText words for the
        /// language. The numbers are formatted with the invariant culture before they are passed
        /// in.
        /// </summary>
        public static string EffectWords(float moraleDelta, float healthMultiplier, string language)
        {
            var words = BattleText.For(language);
            var morale = Math.Abs(moraleDelta) < 0.001f
                ? null : words.Interpolated($"Morale {moraleDelta.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture)}");
            var percent = (healthMultiplier - 1f) * 100f;
            var health = Math.Abs(percent) < 0.01f
                ? null : words.Interpolated($"Health {percent.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture)}%");
            return morale is null || health is null
                ? morale ?? health ?? words.Literal("No morale or health change")
                : $"{morale}  |  {health}";
        }
    }
}
