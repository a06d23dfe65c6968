/*
 * Plans what a commander says before a battle: which library passages become timed cues, which
 * voice and recordings play them, and what morale delta and health multiplier the speech grants.
 * Create first asks M2twOration for a plan. Otherwise it builds a legacy plan, either one rally
 * passage when the rally bank passage exists or a chain of opening, martial, personality, odds,
 * battle and closing passages. It may then rescore that plan from the character assessment and
 * tries to replace it with an R2_ contextual rally whose metadata fits the battle. Choices among
 * alternatives are ordered by StableHash over hero id, battle seed and a category or id, and
 * durations come from playable recordings or from word counts clamped to fixed limits.
 */
using JalleDex.Core.Contract;

using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

public static class CommanderSpeechPlanner
{
    /// <summary>
    /// Gap AddCue leaves between consecutive cues; if the first cue ends at 5.0 seconds, the next
    /// starts at 5.2.
    /// </summary>
    public const float InterClipPauseSeconds = 0.2f;
    /// <summary>
    /// Lower bound for legacy rally recordings and for craven subtitle timing; R2_ passages need
    /// two seconds more. Outcome also reuses this value as the morale granted to a brave commander
    /// with high martial.
    /// </summary>
    public const float MinimumRallySeconds = 10f;
    /// <summary>
    /// Upper bound for non-craven legacy rally recordings and for non-craven subtitle timing.
    /// </summary>
    public const float MaximumRallySeconds = 35f;
    /// <summary>
    /// Upper bound for craven rallies; SubtitleRallySeconds also uses it as the lower bound for
    /// non-craven subtitle timing.
    /// </summary>
    public const float MaximumCravenRallySeconds = 20f;
    /// <summary>
    /// Upper bound for R2_ contextual rally recordings and for their word-count duration estimate.
    /// </summary>
    public const float MaximumContextualRallySeconds = 26f;
    /// <summary>
    /// A non-blank passage with this id switches CreateLegacy onto the rally path. It is also the
    /// last-resort passage when no culture or universal rally set exists, and the first choice in
    /// the fixed-voice recording fallback.
    /// </summary>
    public const string RallyBankMarker = "R_UNIVERSAL_NEUTRAL_01";
    /// <summary>
    /// Halved tactics below this value count as low: Outcome returns a penalty, and CreateLegacy
    /// picks the M_LOW_ family with variant 02 ahead of 01.
    /// </summary>
    public const int MinimumPacingMartial = 10;
    /// <summary>
    /// Maps a personality family to the trait keys that trigger its P_&lt;family&gt;_01 passage.
    /// For a non-craven hero, every matching family is offered in this table order before Vary
    /// rotates the list.
    /// </summary>
    private static readonly (string Family, string[] Traits)[] PersonalityTraits = new[]
    {
        ("BRAVE", new[] { "brave" }),
        ("COMPASSIONATE", new[] { "compassionate" }),
        ("CALLOUS", new[] { "callous" }),
        ("SADISTIC", new[] { "sadistic" }),
        ("ZEALOUS", new[] { "zealous" }),
        ("CYNICAL", new[] { "cynical" }),
        ("ARROGANT", new[] { "arrogant" }),
        ("HUMBLE", new[] { "humble" }),
        ("AMBITIOUS", new[] { "ambitious" }),
        ("CONTENT", new[] { "content" }),
        ("GENEROUS", new[] { "generous" }),
        ("GREEDY", new[] { "greedy" }),
        ("PATIENT", new[] { "patient" }),
        ("IMPATIENT", new[] { "impatient" }),
        ("LUNATIC", new[] { "lunatic_1", "lunatic_genetic" }),
        ("DRUNKARD", new[] { "drunkard" }),
    };
    /// <summary>
    /// Used when none of the requested slots resolves to a passage; a non-blank library passage
    /// with this id wins over the built-in text.
    /// </summary>
    private const string PracticalId = "S_PRACTICAL_01";
    private const string PracticalText = "Keep your companies together, attend the signals, and let no companion stand alone through another's haste. We have work before us. Do it well.";

    /// <summary>
    /// Callers in this class pass half the tactics value. Checks run in order: unknown or
    /// non-finite gives neutral (0, 1); below 10 gives a penalty; craven gives -3; below the
    /// positive-martial mark gives neutral; 25 or more gives a boost; anything else gives 4. For
    /// example, martial 20 with the default mark of 15 and no craven trait yields (4, 1).
    /// </summary>
    public static (float Morale, float Health) Outcome(float? adjustedMartial, bool brave, bool craven, int? positiveMartial = null)
    {
        if (adjustedMartial is null || float.IsNaN(adjustedMartial.Value) || float.IsInfinity(adjustedMartial.Value))
        {
            return (0f, 1f);
        }
        if (adjustedMartial < MinimumPacingMartial)
        {
            // Craven is checked only after the low band, so a craven commander with martial 6 gets
            // (-8, 0.95) and not (-3, 1).
            return craven ? (-8f, 0.95f) : (-4f, 1f);
        }
        if (craven)
        {
            return (-3f, 1f);
        }
        // Same clamp as PositiveMartialMark. A mark below 10 has no effect, because lower martial
        // values have already returned above.
        int threshold = Math.Max(0, Math.Min(100, positiveMartial ?? 15));
        if (adjustedMartial < threshold)
        {
            return (0f, 1f);
        }
        // The 25 cutoff is fixed. With a mark of 30, martial 27 has already returned neutral above
        // and never reaches the boost.
        if (adjustedMartial >= 25)
        {
            return brave ? (MinimumRallySeconds, 1.05f) : (8f, 1.04f);
        }
        return (4f, 1f);
    }

    public static CommanderSpeechPlan Create(RequestHero hero, CommanderSpeechContext context, CommanderSpeechLibrary library)
    {
        if (hero is null)
        {
            throw new ArgumentNullException(nameof(hero));
        }
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        if (library is null)
        {
            throw new ArgumentNullException(nameof(library));
        }
        // A plan from M2twOration is returned unchanged, so it skips legacy scoring, contextual
        // rallies and the voice stripping at the end.
        CommanderSpeechPlan? m2Oration = M2twOration.Create(hero, context, CommanderSpeechCharacter.Assess(hero));
        if (m2Oration != null)
        {
            return m2Oration;
        }
        // The legacy plan is built even when a contextual rally later replaces it, because
        // contextual selection reads its VoiceId and CanPace.
        CommanderSpeechPlan legacy = CreateLegacy(hero, context, library);
        string? family = CultureFamily(hero.CultureKey, library.CultureFamilies);
        var assessment = CommanderSpeechCharacter.Assess(hero);
        var learned = context.UseCharacterScoring;
        // With character scoring, the assessment-based outcome replaces the legacy one, but only
        // if a martial cue actually made it into the plan.
        if (learned)
        {
            bool craven = HasTrait(hero, "craven");
            // Underscores on both sides keep the test to the disposition segment of ids such as
            // R_UNIVERSAL_BRAVE_01.
            string disposition = craven ? "_CRAVEN_" : HasTrait(hero, "brave") ? "_BRAVE_" : "_NEUTRAL_";
            // Because && binds tighter than ||, any M_ cue counts, while an R_ cue counts only if
            // it carries the hero's disposition.
            bool martial = legacy.Cues.Any(c => c.SourceId.StartsWith("M_", StringComparison.Ordinal) || c.SourceId.StartsWith("R_", StringComparison.Ordinal) && c.SourceId.Contains(disposition));
            (float learnedMorale, float learnedHealth) = martial ? CharacterOutcome(assessment, context.CommanderSpeechPositiveMartial) : (0f, 1f);
            // When no martial cue is present, the reason recorded is ZealNotSettled if the
            // assessed quality carries nonzero morale, and NotEnoughPoints otherwise.
            legacy = legacy with
            {
                MoraleDelta = learnedMorale,
                HealthMultiplier = learnedHealth,
                Withheld = martial ? MartialWithheld(assessment, context.CommanderSpeechPositiveMartial) : Math.Abs(CommanderSpeechCharacter.MoraleFor(assessment.Quality)) > 0 ? SpeechWithheld.ZealNotSettled : SpeechWithheld.NotEnoughPoints
            };
        }

        // A true rally may replace an otherwise ordinary speech. Existing board
        // M*/P*/R* speeches remain untouched as supporting evidence.
        CommanderSpeechPlan contextual = TryCreateContextualRally(hero, context, library, family, assessment, legacy) ??
            legacy with { Assessment = assessment, WritingCultureFamily = family ?? "UNIVERSAL", VoiceCultureFamily = library.Voices.FirstOrDefault(v => v.Id == legacy.VoiceId)?.CultureFamily };
        // Applies to whichever plan survived. Without a contextual rally, the legacy plan gains
        // the assessment, a writing family (UNIVERSAL when unknown) and the culture of its chosen
        // voice.
        return context.MedievalSpeeches ? contextual.WithoutVoices() : contextual;
    }

    /// <summary>
    /// Builds a plan from fixed-id passages only. It returns early into CreateRally when the rally
    /// bank exists, and otherwise fills ordered slots of alternatives and turns them into
    /// sequential cues.
    /// </summary>
    private static CommanderSpeechPlan CreateLegacy(RequestHero hero, CommanderSpeechContext context, CommanderSpeechLibrary library)
    {
        string? family = CultureFamily(hero.CultureKey, library.CultureFamilies);
        var craven = HasTrait(hero, "craven");
        var brave = HasTrait(hero, "brave") && !craven;
        var tactics = CommanderTactics.For(hero.Martial, context.CommanderTacticsMultiplier);
        // Unknown tactics leaves martial null, which removes the martial slot and forces a neutral
        // outcome.
        float? martial = tactics is null ? null : tactics.Value / 2f;
        bool hasRallyBank = library.Passages.Any(p => p.SourceId == RallyBankMarker && !string.IsNullOrWhiteSpace(p.Text));
        if (hasRallyBank)
        {
            return CreateRally(hero, context, library, family, brave, craven, tactics, martial);
        }
        // Each entry is one slot of alternative ids in preference order, and the order of the Add
        // calls is the speaking order.
        var requested = new List<IReadOnlyList<string>>();
        var culture = family ?? "UNIVERSAL";
        requested.Add(new[] { "C_" + culture + "_OPEN_01" });
        // Bands for halved tactics: 12 gives M_MID_, 30 gives M_HIGH_ and 8 gives M_LOW_.
        string? martialFamily = martial is null ? null : martial < MinimumPacingMartial ? "M_LOW_" : martial < 25 ? "M_MID_" : "M_HIGH_";
        if (martialFamily is not null)
        {
            string[] variants = (martial < MinimumPacingMartial ? new[] { "02", "01", "03" } : new[] { "01", "02", "03" });
            requested.Add(Vary(variants.Select(v => martialFamily + v).ToArray(), hero.Id, context.BattleSeed, "martial"));
        }
        if (craven)
        {
            requested.Add(new[] { "P_CRAVEN_01" });
        }
        else
        {
            var personality = PersonalityTraits
                .Where(personality => personality.Traits.Any(trait => HasTrait(hero, trait)))
                .Select(personality => "P_" + personality.Family + "_01")
                .ToArray();
            if (personality.Length > 0)
            {
                requested.Add(Vary(personality, hero.Id, context.BattleSeed, "personality"));
            }
        }
        var ratio = context.FriendlyToEnemyRatio;
        // Ratios strictly between 0.5 and 0.8 add the fewer slot, and 0.8 up to but not including
        // 1.25 add the even slot. A null ratio, a ratio of 0.5 or less, or 1.25 or more adds no
        // odds slot.
        if (ratio is not null && ratio > 0.5f && ratio < 0.8f)
        {
            requested.Add(new[] { "O_FEWER_01" });
        }
        else if (ratio is >= 0.8f and < 1.25f)
        {
            requested.Add(new[] { "O_EVEN_01" });
        }
        // The battle slot needs both flags known; if either is null, no battle passage is
        // requested.
        if (context.IsAttacker is not null && context.IsSiege is not null)
        {
            requested.Add(new[] { context.IsSiege is true
                ? (context.IsAttacker is true ? "B_SIEGE_ATTACK_01" : "B_SIEGE_DEFEND_01")
                : (context.IsAttacker is true ? "B_FIELD_ATTACK_01" : "B_FIELD_DEFEND_01") });
        }
        requested.Add(new[] { "C_" + culture + "_CLOSE_01" });
        // The voice is chosen before the cues so that, within each slot, an alternative with a
        // recording for that voice can win.
        var voice = PickVoice(hero, family, requested, library);
        var cues = new List<CommanderSpeechCue>();
        foreach (var ids in requested)
        {
            // Ids missing from the library or with blank text are dropped, and a slot with nothing
            // left is skipped.
            var passages = ids.Select(id => library.Passages.FirstOrDefault(p => p.SourceId == id)).Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Text)).ToArray();
            // Prefers the first alternative the chosen voice has recorded with a non-blank audio
            // path, and otherwise takes the first in rotated order.
            var passage = passages.FirstOrDefault(p => voice is not null && library.Recordings.Any(r => r.VoiceId == voice.Id && r.SourceId == p!.SourceId && !string.IsNullOrWhiteSpace(r.AudioPath))) ?? passages.FirstOrDefault();
            if (passage is null)
            {
                continue;
            }
            AddCue(cues, passage, voice, library);
        }
        // Guarantees at least one cue, so a library with none of the requested ids still yields
        // the practical passage.
        if (cues.Count == 0)
        {
            var practical = library.Passages.FirstOrDefault(p => p.SourceId == PracticalId);
            AddCue(cues, practical is not null && !string.IsNullOrWhiteSpace(practical.Text) ? practical : new CommanderSpeechPassage(PracticalId, PracticalText, null, null, null, null, null, null), voice, library);
        }
        float morale;
        float health;
        // Morale is granted only if a cue from the chosen martial family was actually included. If
        // the library lacks every M_MID_ passage, for example, the outcome stays (0, 1).
        if (martialFamily is null || !cues.Any(c => c.SourceId.StartsWith(martialFamily, StringComparison.Ordinal)))
        {
            health = 1f;
            morale = 0f;
        }
        else
        {
            (morale, health) = Outcome(martial, brave, craven, context.CommanderSpeechPositiveMartial);
        }
        // A null tactics value makes the lifted comparison false, so pacing needs a known trait
        // list, no craven trait and tactics of at least 20.
        bool canPace = hero.Traits is not null && !craven && tactics >= 20;
        return new CommanderSpeechPlan(hero.Id, voice?.Id, canPace, morale, health, cues.ToArray());
    }

    /// <summary>
    /// Select the authored Rally passage whose prose, trait theme, and existing
    /// hook situation all name this actual battle. Empty metadata is treated as
    /// an explicit wildcard; absent metadata is not invented by this method.
    /// </summary>
    private static CommanderSpeechPlan? TryCreateContextualRally(RequestHero hero, CommanderSpeechContext context, CommanderSpeechLibrary library, string? family, CommanderSpeechAssessment assessment, CommanderSpeechPlan legacy)
    {
        // Ranking runs from most specific metadata to best theme overlap, and the hash of hero,
        // battle seed and source id breaks remaining ties the same way each time for that hero and
        // battle.
        var passages = library.Passages
            .Where(p => ContextEligible(p, hero, context, family, assessment))
            .OrderByDescending(p => ContextSpecificity(p.Selection, family))
            .ThenByDescending(p => ThemeScore(p, assessment))
            .ThenByDescending(p => StableHash(hero.Id + "|" + context.BattleSeed + "|" + p.SourceId))
            .ToArray();
        // No voice is chosen when a pinned production voice is required but none is pinned.
        // Otherwise the production cast selects one, passing the pinned id or the legacy voice as
        // the preference.
        var voice = context.RequirePinnedProductionVoice && context.PinnedVoiceId is null
            ? null
            : CommanderSpeechProductionCast.Select(hero, family, library.Voices, context.PinnedVoiceId ?? legacy.VoiceId);
        // With PreferVoicedRally set, the contextual rally is abandoned if it would change the
        // speaker of an already voiced legacy plan.
        if (context.PreferVoicedRally && legacy.VoiceId is not null && voice?.Id != legacy.VoiceId)
        {
            return null;
        }
        // PreferVoicedRally accepts only a passage with a playable recording for the voice.
        // Without it, the top-ranked passage is used even if it is unvoiced.
        var passage = context.PreferVoicedRally
            ? passages.FirstOrDefault(p => voice is not null && library.Recordings.Any(r =>
                r.VoiceId == voice.Id && r.SourceId == p.SourceId && IsPlayableRally(r)))
            : passages.FirstOrDefault();
        if (passage is null)
        {
            return null;
        }
        var recording = voice is null ? null : library.Recordings.FirstOrDefault(r =>
            r.VoiceId == voice.Id && r.SourceId == passage.SourceId && IsPlayableRally(r));
        int words = passage.Text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        // Without a recording, 0.375 seconds per word is clamped to 12 through 26. Forty words
        // give 15 seconds, and twenty words give 7.5, raised to 12.
        float duration = recording?.DurationSeconds ?? Math.Max(MinimumRallySeconds + 2, Math.Min(MaximumContextualRallySeconds, words * 0.375f));
        // The outcome comes from the assessment alone, whatever the legacy plan computed.
        var (morale, health) = CharacterOutcome(assessment, context.CommanderSpeechPositiveMartial);
        return new CommanderSpeechPlan(hero.Id, voice?.Id, legacy.CanPace, morale, health,
            new[] { new CommanderSpeechCue(passage.SourceId, passage.Text, recording?.AudioPath, 0, duration, passage.ClosingLine) })
        {
            Assessment = assessment,
            Withheld = MartialWithheld(assessment, context.CommanderSpeechPositiveMartial),
            WritingCultureFamily = family ?? "UNIVERSAL",
            VoiceCultureFamily = voice?.CultureFamily,
            TemporaryVoiceFallback = family == "JAPANESE" && voice is not null,
        };
    }

    /// <summary>
    /// Every test must pass for a passage to be ranked; any single mismatch, blocked data gate or
    /// missing required fact excludes it.
    /// </summary>
    private static bool ContextEligible(CommanderSpeechPassage passage, RequestHero hero, CommanderSpeechContext context, string? family, CommanderSpeechAssessment assessment)
    {
        // A null family matches only UNIVERSAL entries, and a passage listing no culture family at
        // all is rejected. Role, ground and odds use Matches wildcards. A wall level or breach
        // count applies only in a siege whose value is in range and equal to the selected one.
        if (!passage.SourceId.StartsWith("R2_", StringComparison.Ordinal)
            || !string.Equals(passage.ScriptStatus, "production_ready", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(passage.Text)
            || !HasExactClosingLine(passage)
            || passage.Selection is not { } selection
            || !(string.Equals(selection.Quality, assessment.QualityTag, StringComparison.OrdinalIgnoreCase)
                || assessment.Quality == CommanderSpeechQuality.Ordinary && string.Equals(selection.Quality, "neutral", StringComparison.OrdinalIgnoreCase))
            || !(selection.CultureFamilies ?? Array.Empty<string>()).Concat(string.IsNullOrWhiteSpace(selection.CultureFamily) ? Array.Empty<string>() : new[] { selection.CultureFamily }).Any(c => string.Equals(c, family, StringComparison.OrdinalIgnoreCase) || string.Equals(c, "UNIVERSAL", StringComparison.OrdinalIgnoreCase))
            || !Matches(selection.Role, ContextRole(context))
            || !Matches(selection.Ground, KnownGround(context.Ground))
            || !Matches(selection.Odds, ContextOdds(context.FriendlyToEnemyRatio))
            || selection.WallLevel is { } selectedWall && (!(context.IsSiege is true) || selectedWall is < 1 or > 3 || context.WallLevel != selectedWall)
            || selection.Breaches is { } selectedBreach && (!(context.IsSiege is true) || selectedBreach is < 0 or > 2 || context.Breaches != selectedBreach)
            || selection.PersonalityThemesAny is { } themes && !themes.Any(t => assessment.PersonalityThemes.Contains(t, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }
        // Used only by the personality_theme_match fact; it is false when the selection lists no
        // themes.
        var personalityMatch = selection.PersonalityThemesAny is { } expected && expected.Any(t => assessment.PersonalityThemes.Contains(t, StringComparer.OrdinalIgnoreCase));
        if (passage.DataGateStatus is { } gate && (gate.Equals("blocked", StringComparison.OrdinalIgnoreCase)
            || gate.Equals("rejected", StringComparison.OrdinalIgnoreCase)
            || gate.Equals("disabled", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        // Any fact name not listed in the switch yields false, so a passage requiring an
        // unrecognised fact is never eligible.
        foreach (var fact in passage.RequiredFacts ?? Array.Empty<string>())
        {
            bool present = fact switch
            {
                "actual_commander_identity" => !string.IsNullOrWhiteSpace(hero.Id),
                "actual_commander_culture_family" => family is not null,
                "actual_commander_traits" => assessment.TraitsKnown,
                "personality_theme_match" => personalityMatch,
                "available_character_skills_and_traits" => assessment.Martial.HasValue || assessment.Diplomacy.HasValue || assessment.TraitsKnown,
                "battle_type" => context.IsSiege is not null,
                "speaker_side_role" => context.IsAttacker is not null,
                "selected_scene_ground" => KnownGround(context.Ground) is not null,
                "scene_upgrade_level" => context.IsSiege is true && context.WallLevel is >= 1 and <= 3,
                "breached_walls" => context.IsSiege is true && context.Breaches is >= 0 and <= 2,
                "friendly_to_enemy_ratio" => ContextOdds(context.FriendlyToEnemyRatio) is not null,
                _ => false,
            };
            if (!present)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A blank closing line imposes nothing. Otherwise the text must end with it, after whitespace
    /// that follows sentence punctuation or the start of the text. "Hold fast. For home!" with
    /// closing "For home!" passes, and "we fight For home!" fails on the t.
    /// </summary>
    private static bool HasExactClosingLine(CommanderSpeechPassage passage)
    {
        if (string.IsNullOrWhiteSpace(passage.ClosingLine))
        {
            return true;
        }
        if (!passage.Text.EndsWith(passage.ClosingLine, StringComparison.Ordinal))
        {
            return false;
        }
        int start = passage.Text.Length - passage.ClosingLine.Length;
        // The whole text is the closing line.
        if (start == 0) return true;
        // The quoted final words must be the final utterance. Do not accept a
        // substring embedded inside a longer sentence.
        if (!char.IsWhiteSpace(passage.Text[start - 1])) return false;
        int before = start - 1;
        while (before >= 0 && char.IsWhiteSpace(passage.Text[before])) before--;
        return before < 0 || passage.Text[before] == '.' || passage.Text[before] == '!' || passage.Text[before] == '?';
    }

    /// <summary>
    /// A blank or "any" requirement matches anything, including an unknown actual value. Any other
    /// requirement needs a known actual value that is equal ignoring case.
    /// </summary>
    private static bool Matches(string? required, string? actual) =>
        string.IsNullOrWhiteSpace(required) || string.Equals(required, "any", StringComparison.OrdinalIgnoreCase) || actual is not null && string.Equals(required, actual, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unknown siege or attacker state gives null, so only wildcard-role passages can pass.
    /// </summary>
    private static string? ContextRole(CommanderSpeechContext context) =>
        context.IsSiege is null || context.IsAttacker is null ? null : context.IsSiege is true
            ? context.IsAttacker is true ? "siege_attack" : "siege_defend"
            : context.IsAttacker is true ? "field_attack" : "field_defend";

    /// <summary>
    /// A ratio of 0.6 is outnumbered, 1.0 is even and 2 is superior. Zero, negative, non-finite or
    /// null ratios give null, so odds-specific passages and the ratio fact fail.
    /// </summary>
    private static string? ContextOdds(float? ratio) =>
        // A zero-respawn siege may legitimately have no reserve follow-on wave.
        // The engine clamps that real "no further forces" state to a zero ratio.
        ratio is { } value && CommanderSpeechHandover.IsFinite(value) && value > 0
            ? value < .8f ? "outnumbered" : value < 1.25f ? "even" : "superior"
            : null;

    /// <summary>
    /// Returns the lowercased ground if it is one of the seven known words, and null for anything
    /// else including null.
    /// </summary>
    private static string? KnownGround(string? ground) => ground?.ToLowerInvariant() switch
    {
        "plain" or "hills" or "swamp" or "river" or "forest" or "steppe" or "desert" => ground.ToLowerInvariant(),
        _ => null,
    };

    /// <summary>
    /// Weights: ground 8, breaches 8, wall level 4, then 2 each for themes, odds and role, and 1
    /// for naming the hero's own family. A passage with ground forest, role siege_defend and a
    /// matching family scores 8 + 2 + 1 = 11.
    /// </summary>
    private static int ContextSpecificity(CommanderSpeechSelection selection, string? family) =>
        (string.IsNullOrWhiteSpace(selection.Ground) || selection.Ground == "any" ? 0 : 8)
        + (selection.Breaches.HasValue ? 8 : 0)
        + (selection.WallLevel.HasValue ? 4 : 0)
        + (selection.PersonalityThemesAny?.Count > 0 ? 2 : 0)
        + (string.IsNullOrWhiteSpace(selection.Odds) || selection.Odds == "any" ? 0 : 2)
        + (string.IsNullOrWhiteSpace(selection.Role) || selection.Role == "any" ? 0 : 2)
        + (string.Equals(selection.CultureFamily, family, StringComparison.OrdinalIgnoreCase) || selection.CultureFamilies?.Contains(family ?? "", StringComparer.OrdinalIgnoreCase) == true ? 1 : 0);

    /// <summary>Map a concrete battle declaration to the board's small ground vocabulary.</summary>
    public static string? GroundFromScene(string? declaredTerrain, string? authoredName)
    {
        // Only a declared plain is refined by the authored name. Other known grounds return
        // unchanged, and an unknown declared terrain returns null without the name being checked.
        string? terrain = KnownGround(declaredTerrain);
        if (terrain != "plain")
        {
            return terrain;
        }
        string name = authoredName ?? string.Empty;
        // The first needle found, case-insensitive and in list order, decides the ground. Declared
        // plain with the name "Black Marsh Crossing" gives swamp, and no match keeps plain.
        foreach ((string needle, string ground) in new[]
        {
            ("swamp", "swamp"), ("marsh", "swamp"), ("bog", "swamp"), ("fen", "swamp"),
            ("forest", "forest"), ("woods", "forest"), ("jungle", "forest"),
            ("mountain", "hills"), ("hill", "hills"), ("plateau", "hills"), ("cliff", "hills"), ("highland", "hills"),
            ("riverbed", "river"), ("river", "river"), ("creek", "river"),
        })
        {
            if (name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ground;
            }
        }
        return terrain;
    }

    /// <summary>
    /// A null setting means 15; any value is clamped to 0 through 100.
    /// </summary>
    public static int PositiveMartialMark(int? positiveMartial) => Math.Max(0, Math.Min(100, positiveMartial ?? 15));

    /// <summary>
    /// Only qualities with positive morale can be withheld, and only when martial is unknown or
    /// below the mark. Negative-morale qualities are never withheld for martial.
    /// </summary>
    public static SpeechWithheld MartialWithheld(CommanderSpeechAssessment assessment, int? positiveMartial) =>
        CommanderSpeechCharacter.MoraleFor(assessment.Quality) > 0 && (assessment.Martial is null || assessment.Martial < PositiveMartialMark(positiveMartial))
        ? SpeechWithheld.MartialTooLow
        : SpeechWithheld.None;

    /// <summary>Derive morale and health multiplier from the character's assessment.</summary>
    public static (float Morale, float Health) CharacterOutcome(CommanderSpeechAssessment assessment, int? positiveMartial = null)
    {
        if (assessment is null)
        {
            throw new ArgumentNullException(nameof(assessment));
        }
        // A withheld quality yields (0, 1). Otherwise the quality's morale is kept, and health
        // rises to 1.04 only for an Inspiring quality with positive morale and martial of at least
        // 25.
        float morale = CommanderSpeechCharacter.MoraleFor(assessment.Quality);
        if (MartialWithheld(assessment, positiveMartial) != SpeechWithheld.None)
        {
            return (0f, 1f);
        }
        return (morale, morale > 0 && assessment.Quality == CommanderSpeechQuality.Inspiring && assessment.Martial >= 25 ? 1.04f : 1f);
    }

    /// <summary>
    /// Counts passage themes the assessment shares, ignoring case, and subtracts 3 when a cautious
    /// or restrained assessment meets a fierce or ambitious passage. Themes [fierce, ambitious]
    /// against [cautious, fierce] score 1 - 3 = -2.
    /// </summary>
    private static int ThemeScore(CommanderSpeechPassage passage, CommanderSpeechAssessment assessment)
    {
        if (passage.PersonalityThemes is null)
        {
            return 0;
        }
        int score = passage.PersonalityThemes.Count(t => assessment.PersonalityThemes.Contains(t, StringComparer.OrdinalIgnoreCase));
        if (assessment.PersonalityThemes.Contains("cautious") || assessment.PersonalityThemes.Contains("restrained"))
        {
            if (passage.PersonalityThemes.Any(t => t == "fierce" || t == "ambitious"))
            {
                score -= 3;
            }
        }
        return score;
    }

    /// <summary>
    /// Builds a one-cue rally plan. The culture set is tried first, then the universal set, then
    /// the bank passage. Voice and recording fallbacks follow, and the outcome is granted only when
    /// a real culture or universal set was found.
    /// </summary>
    private static CommanderSpeechPlan CreateRally(RequestHero hero, CommanderSpeechContext context, CommanderSpeechLibrary library, string? family, bool brave, bool craven, int? tactics, float? martial)
    {
        string disposition = craven ? "CRAVEN" : brave ? "BRAVE" : "NEUTRAL";
        string culture = family ?? "UNIVERSAL";

        // Produces the rotated ids R_<family>_<disposition>_01 to 03 and keeps those present with
        // non-blank text, preserving the rotated order.
        CommanderSpeechPassage[] RallySet(string c)
        {
            return Vary(new[] { "01", "02", "03" }.Select(v => "R_" + c + "_" + disposition + "_" + v).ToArray(),
                hero.Id, context.BattleSeed, "rally")
                .Select(id => library.Passages.FirstOrDefault(p => p.SourceId == id && !string.IsNullOrWhiteSpace(p.Text)))
                .Where(p => p is not null).Select(p => p!).ToArray();
        }
        var selected = RallySet(culture);
        if (selected.Length == 0)
        {
            culture = "UNIVERSAL";
            selected = RallySet(culture);
        }
        bool localRallyAvailable = selected.Length > 0;
        if (!localRallyAvailable)
        {
            // This can only run from CreateLegacy after hasRallyBank was true, so the lookup finds
            // the bank passage.
            selected = new[] { library.Passages.FirstOrDefault(p => p.SourceId == RallyBankMarker && !string.IsNullOrWhiteSpace(p.Text))! };
        }
        var voice = PickRallyVoice(hero, culture, disposition, selected.Select(p => p.SourceId).ToArray(), library);
        // Prefers a passage the chosen voice has a playable recording of, and otherwise takes the
        // first in rotated order.
        var passage = selected.FirstOrDefault(p => voice is not null && library.Recordings.Any(r =>
            r.VoiceId == voice.Id && r.SourceId == p.SourceId && IsPlayableRally(r))) ?? selected[0];
        var recording = voice is null ? null : library.Recordings.FirstOrDefault(r =>
            r.VoiceId == voice.Id && r.SourceId == passage.SourceId && IsPlayableRally(r));
        // For a hero of known gender and a culture-specific set with no playable recording, the
        // universal set and its voice are tried. They are adopted only if one of that set's
        // passages has a playable recording for that voice.
        if (context.PreferVoicedRally && recording is null && hero.Female.HasValue && culture != "UNIVERSAL" && localRallyAvailable)
        {
            var sharedSet = RallySet("UNIVERSAL");
            var sharedVoice = PickRallyVoice(hero, "UNIVERSAL", disposition, sharedSet.Select(p => p.SourceId).ToArray(), library);
            if (sharedSet.FirstOrDefault(p => sharedVoice is not null && library.Recordings.Any(r =>
                r.VoiceId == sharedVoice.Id && r.SourceId == p.SourceId && IsPlayableRally(r))) is { } sharedPassage)
            {
                voice = sharedVoice;
                passage = sharedPassage;
                // First cannot throw here, because the same predicate just matched for this voice
                // and passage.
                recording = library.Recordings.First(r => r.VoiceId == voice!.Id && r.SourceId == passage.SourceId && IsPlayableRally(r));
            }
        }
        // For the fixed male NORSE voice with no playable recording, any playable NORSE or
        // UNIVERSAL rally it recorded with the same disposition or NEUTRAL is used. The bank
        // passage is preferred, then universal ids, then ordinal id order.
        if (context.PreferVoicedRally && recording is null && IsOriginalNorseVoice(hero, family, voice))
        {
            var universalNeutral = library.Recordings
                .Where(r => r.VoiceId == voice!.Id
                    && (r.SourceId.StartsWith("R_NORSE_" + disposition + "_", StringComparison.Ordinal)
                        || r.SourceId.StartsWith("R_UNIVERSAL_" + disposition + "_", StringComparison.Ordinal)
                        || r.SourceId.StartsWith("R_NORSE_NEUTRAL_", StringComparison.Ordinal)
                        || r.SourceId.StartsWith("R_UNIVERSAL_NEUTRAL_", StringComparison.Ordinal))
                    && IsPlayableRally(r))
                .Select(r => new
                {
                    Recording = r,
                    Passage = library.Passages.FirstOrDefault(p => p.SourceId == r.SourceId && !string.IsNullOrWhiteSpace(p.Text)),
                })
                .Where(t => t.Passage is not null)
                .OrderByDescending(t => t.Recording.SourceId == RallyBankMarker)
                .ThenByDescending(t => t.Recording.SourceId.StartsWith("R_UNIVERSAL_", StringComparison.Ordinal))
                .ThenBy(t => t.Recording.SourceId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (universalNeutral is not null)
            {
                passage = universalNeutral.Passage!;
                recording = universalNeutral.Recording;
            }
        }

        float morale;
        float health;
        // A recording's own duration is used as is; otherwise SubtitleRallySeconds estimates one
        // from the text.
        float duration = recording?.DurationSeconds ?? SubtitleRallySeconds(passage.Text, craven);
        var cue = new CommanderSpeechCue(passage.SourceId, passage.Text, recording?.AudioPath, 0, duration, null);
        // A bank-only fallback speaks but grants no morale or health change.
        if (!localRallyAvailable)
        {
            health = 1f;
            morale = 0f;
        }
        else
        {
            (morale, health) = Outcome(martial, brave, craven, context.CommanderSpeechPositiveMartial);
        }
        bool canPace = hero.Traits is not null && !craven && tactics >= 20;
        return new CommanderSpeechPlan(hero.Id, voice?.Id, canPace, morale, health, new[] { cue });
    }

    /// <summary>
    /// Returns null for unknown gender, and the fixed NORSE voice when it applies. Otherwise it
    /// filters voices by gender and disposition, then by family with a universal fallback, and
    /// ranks them by recordings of these ids, then age band, then hash.
    /// </summary>
    private static CommanderSpeechVoice? PickRallyVoice(RequestHero hero, string family, string disposition, IReadOnlyList<string> sourceIds, CommanderSpeechLibrary library)
    {
        if (hero.Female is null)
        {
            return null;
        }
        if (OriginalNorseVoice(hero, CultureFamily(hero.CultureKey, library.CultureFamilies), library) is { } originalNorse)
        {
            return originalNorse;
        }
        var candidates = library.Voices
            .Where(v => v.Female == hero.Female.Value && CanDeliverRally(v, disposition))
            .ToArray();
        var matching = candidates
            .Where(v => MatchesRallyFamily(v, family))
            .ToArray();
        if (matching.Length == 0)
        {
            // If no voice belongs to the culture, fall back to the universal
            // voices rather than leaving the battle silent.
            matching = candidates.Where(v => MatchesRallyFamily(v, "UNIVERSAL")).ToArray();
        }
        // Under 30 is young, under 55 is adult and the rest is older; a negative or unknown age
        // skips the age preference. Age 42 gives adult.
        string? ageBand = hero.Age is null || hero.Age < 0 ? null : hero.Age < 30 ? "young" : hero.Age < 55 ? "adult" : "older";
        return matching
            .OrderByDescending(v => library.Recordings.Any(r =>
                r.VoiceId == v.Id && sourceIds.Contains(r.SourceId) && IsPlayableRally(r)))
            .ThenByDescending(v => ageBand is not null && string.Equals(v.AgeBand, ageBand, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(v => StableHash(hero.Id + "|" + v.Id))
            .FirstOrDefault();
    }

    /// <summary>
    /// A voice without a disposition list can deliver any rally except CRAVEN; with a list, the
    /// disposition must appear in it, ignoring case.
    /// </summary>
    private static bool CanDeliverRally(CommanderSpeechVoice voice, string disposition)
    {
        return voice.RallyDispositions is null
            ? disposition != "CRAVEN"
            : voice.RallyDispositions.Any(d => string.Equals(d, disposition, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Either the voice's own culture family or its separate rally family may match, ignoring case.
    /// </summary>
    private static bool MatchesRallyFamily(CommanderSpeechVoice voice, string family)
    {
        return string.Equals(voice.CultureFamily, family, StringComparison.OrdinalIgnoreCase)
            || string.Equals(voice.RallyCultureFamily, family, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// R2_ ids are capped at 26 seconds, other ids containing _CRAVEN_ at 20, and everything else
    /// at 35.
    /// </summary>
    public static float RallyDurationLimit(string sourceId)
    {
        if (sourceId.StartsWith("R2_", StringComparison.Ordinal))
        {
            return MaximumContextualRallySeconds;
        }
        return sourceId.IndexOf("_CRAVEN_", StringComparison.Ordinal) >= 0
            ? MaximumCravenRallySeconds
            : MaximumRallySeconds;
    }

    /// <summary>
    /// R2_ ids need at least 12 seconds, and all other ids need 10.
    /// </summary>
    public static float MinimumRallyFor(string sourceId) =>
        sourceId.StartsWith("R2_", StringComparison.Ordinal) ? MinimumRallySeconds + 2 : MinimumRallySeconds;

    /// <summary>
    /// A recording plays only if it is eligible, has an audio path and has a finite duration inside
    /// its id's bounds. A 9-second R_ rally, an 11-second R2_ rally or a 22-second craven rally are
    /// all rejected.
    /// </summary>
    private static bool IsPlayableRally(CommanderSpeechRecording recording)
    {
        return recording.PlaybackEligible
            && !string.IsNullOrWhiteSpace(recording.AudioPath)
            && !float.IsNaN(recording.DurationSeconds)
            && !float.IsInfinity(recording.DurationSeconds)
            && recording.DurationSeconds >= MinimumRallyFor(recording.SourceId)
            && recording.DurationSeconds <= RallyDurationLimit(recording.SourceId);
    }

    private static float SubtitleRallySeconds(string text, bool craven)
    {
        // Uses 0.43 seconds per word, clamped to 10 through 20 for craven and 20 through 35
        // otherwise. Thirty words give 12.9, which stays 12.9 for craven and is raised to 20 for
        // others.
        int words = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        return Math.Max(craven ? MinimumRallySeconds : MaximumCravenRallySeconds,
            Math.Min(craven ? MaximumCravenRallySeconds : MaximumRallySeconds, words * 0.43f));
    }

    /// <summary>
    /// A null trait list means no traits; keys compare ignoring case.
    /// </summary>
    private static bool HasTrait(RequestHero hero, string key)
        => hero.Traits is { } traits && traits.Any(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rotates the list so the hash of hero, seed and category picks the first alternative, keeping
    /// the cyclic order. With three alternatives and hash mod 3 equal to 2, [a, b, c] becomes [c,
    /// a, b]. A blank seed or a single alternative returns the list unchanged.
    /// </summary>
    private static IReadOnlyList<string> Vary(string[] alternatives, string heroId, string? battleSeed, string category)
    {
        if (alternatives.Length < 2 || string.IsNullOrEmpty(battleSeed))
        {
            return alternatives;
        }
        int start = (int)(StableHash(heroId + "|" + battleSeed + "|" + category) % (ulong)alternatives.Length);
        return Enumerable.Range(0, alternatives.Length).Select(i => alternatives[(start + i) % alternatives.Length]).ToArray();
    }

    /// <summary>
    /// Scans every pair for a case-insensitive key match, skips blank values and returns the family
    /// uppercased. A blank culture or no match gives null.
    /// </summary>
    private static string? CultureFamily(string? culture, IReadOnlyDictionary<string, string> families)
    {
        if (string.IsNullOrWhiteSpace(culture))
        {
            return null;
        }
        foreach (var pair in families)
        {
            if (string.Equals(pair.Key, culture, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(pair.Value))
            {
                return pair.Value.ToUpperInvariant();
            }
        }
        return null;
    }

    /// <summary>
    /// Only voices of the hero's gender are scored: 100 per slot with a recording that has an audio
    /// path, 20 for the same family and 5 for the same age band. Two recorded slots plus the same
    /// family score 220. Ties go to the larger hash, and unknown gender returns null.
    /// </summary>
    private static CommanderSpeechVoice? PickVoice(RequestHero hero, string? family, IReadOnlyList<IReadOnlyList<string>> requested, CommanderSpeechLibrary library)
    {
        if (hero.Female is null)
        {
            return null;
        }
        if (OriginalNorseVoice(hero, family, library) is { } originalNorse)
        {
            return originalNorse;
        }
        string? ageBand = hero.Age is null || hero.Age < 0 ? null : hero.Age < 30 ? "young" : hero.Age < 55 ? "adult" : "older";
        CommanderSpeechVoice? best = null;
        int bestScore = int.MinValue;
        ulong bestHash = 0;
        foreach (var candidate in library.Voices)
        {
            if (candidate.Female != hero.Female)
            {
                continue;
            }
            int score = (family is not null && string.Equals(candidate.CultureFamily, family, StringComparison.OrdinalIgnoreCase) ? 20 : 0)
                + (ageBand is not null && string.Equals(candidate.AgeBand, ageBand, StringComparison.OrdinalIgnoreCase) ? 5 : 0)
                + requested.Count(ids => library.Recordings.Any(r => r.VoiceId == candidate.Id && ids.Contains(r.SourceId) && !string.IsNullOrWhiteSpace(r.AudioPath))) * 100;
            ulong hash = StableHash(hero.Id + "|" + candidate.Id);
            if (best is null || score > bestScore || (score == bestScore && hash > bestHash))
            {
                best = candidate;
                bestScore = score;
                bestHash = hash;
            }
        }
        return best;
    }

    /// <summary>
    /// Applies only to a hero known to be male with family NORSE, looking up that fixed id among
    /// male voices; if the library lacks it, normal selection continues.
    /// </summary>
    private static CommanderSpeechVoice? OriginalNorseVoice(RequestHero hero, string? family, CommanderSpeechLibrary library)
    {
        if (hero.Female != false || !string.Equals(family, "NORSE", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return library.Voices.FirstOrDefault(v => v.Id == "norse_mature_male_weathered" && !v.Female);
    }

    /// <summary>
    /// Checks whether the chosen voice is the fixed id for a male NORSE hero, which decides if
    /// CreateRally tries the recording fallback.
    /// </summary>
    private static bool IsOriginalNorseVoice(RequestHero hero, string? family, CommanderSpeechVoice? voice)
    {
        return hero.Female == false
            && string.Equals(family, "NORSE", StringComparison.OrdinalIgnoreCase)
            && voice?.Id == "norse_mature_male_weathered";
    }

    /// <summary>
    /// Any recording of the passage by the voice is used if its duration is finite and positive,
    /// with no playability check. Otherwise 0.43 seconds per word is clamped to 4 through 24, so
    /// ten words give 4.3. Each cue starts at the previous cue's EndSeconds plus the pause.
    /// </summary>
    private static void AddCue(List<CommanderSpeechCue> cues, CommanderSpeechPassage passage, CommanderSpeechVoice? voice, CommanderSpeechLibrary library)
    {
        var recording = voice is null ? null : library.Recordings.FirstOrDefault(r => r.VoiceId == voice.Id && r.SourceId == passage.SourceId);
        float duration = recording?.DurationSeconds ?? 0;
        if (float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0)
        {
            int words = passage.Text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            duration = Math.Max(4f, Math.Min(24f, words * 0.43f));
        }
        float start = cues.Count == 0 ? 0f : cues[cues.Count - 1].EndSeconds + InterClipPauseSeconds;
        cues.Add(new CommanderSpeechCue(passage.SourceId, passage.Text, string.IsNullOrWhiteSpace(recording?.AudioPath) ? null : recording!.AudioPath, start, duration, null));
    }

    /// <summary>
    /// The repeatable rotations and tie-breaks above rely on SpeechHash.Of returning the same value
    /// for the same string.
    /// </summary>
    private static ulong StableHash(string value) => SpeechHash.Of(value);
}
