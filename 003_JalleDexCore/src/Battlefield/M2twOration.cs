/*
 * Builds a commander's pre-battle speech plan out of imported Medieval II speech lines. Create
 * maps the hero's culture to a voice set. It then fills either a single one-liner slot or an
 * opening, up to four middle elements and an ending, each chosen by trait value, by condition
 * match or by a hash of hero and battle seed. Within deals one take per slot from the take deck
 * and drops middle elements until the total length fits BudgetSeconds; the kept takes become cues
 * spaced 0.2 s apart. Why follows Create's early exits in the same order to explain a null plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Builds a commander's pre-battle discourse from imported Medieval II speech lines.
    /// </summary>
    public static class M2twOration
    {
        /// <summary>Seconds of imported speech in one discourse.</summary>
        public const float BudgetSeconds = 100f;
        /// <summary>
        /// Thresholds that Troops compares against the context's horse and missile values; FewHorse
        /// is the low bar an enemy must stay under for the friendly-cavalry boast.
        /// </summary>
        const float ManyHorse = 0.3f;
        const float FewHorse = 0.15f;
        const float TooMuchHorse = 0.55f;
        const float ManyMissiles = 0.3f;

        /// <summary>The middle elements, in the order they are said.</summary>
        static readonly string[] Middle =
        [
            "ENEMY_ID",
            "STRATEGIC_SITUATION",
            "BATTLE_TERRAIN",
            "TROOP_COMPARISON"
        ];

        /// <summary>
        /// Returns null when speeches are off, no pack was read, the culture has no accent, or no
        /// slot yields a take; otherwise every cue comes from the pack.
        /// </summary>
        public static CommanderSpeechPlan Create(
            RequestHero hero,
            CommanderSpeechContext context,
            CommanderSpeechAssessment? assessment = null)
        {
            // Both arguments are dereferenced at once, so nulls are rejected before any other
            // check.
            if (hero is null)
                throw new ArgumentNullException(nameof(hero));
            if (context is null)
                throw new ArgumentNullException(nameof(context));

            // A pack alone is not enough; the context must also ask for Medieval speeches.
            M2twSpeechPack? pack = context.MedievalPack;
            if (pack is null || !context.MedievalSpeeches)
                return null;

            // An unknown culture and a known culture without a recorded accent both end here with
            // null; Why tells these two cases apart.
            M2twVoice found = M2twPrebattleSpeeches.VoiceFor(hero.CultureKey);
            string accent = found?.Accent;
            if (accent is null)
                return null;

            // A passed assessment is used as is; otherwise one is computed from the hero. The same
            // scale drives the opening, the ending and the outcome values below.
            CommanderSpeechAssessment scale = assessment ?? CommanderSpeechCharacter.Assess(hero);
            var slots = new List<(string Element, int Variant)>();

            // found is non-null here because its accent was just read as non-null.
            if (found!.Coverage == M2twAccentCoverage.OneLiner)
            {
                // One-liner voice sets get exactly one slot; if no one-liner is found, slots stays
                // empty and the plan becomes null.
                M2twVariant line = M2twPrebattleSpeeches.OneLinerFor(
                    accent,
                    hero.Id,
                    context.BattleSeed);
                if (line is not null)
                    slots.Add(("ONE_LINER", line.Number));
            }
            else
            {
                // A variant matching the hero's trait wins; failing that, a hashed plain variant
                // is used, and if neither exists Add leaves the opening out.
                Add(slots, accent, "VNV_OPENING",
                    Trait(accent, "VNV_OPENING",
                        M2twPrebattleSpeeches.OpeningFor(hero, context.BattleSeed, scale)?.Variant) ??
                    Plain(accent, "VNV_OPENING", hero, context));
                // The calls run in the same order as Middle, which is also the speaking order;
                // each may return null and is then skipped.
                Add(slots, accent, "ENEMY_ID", Enemy(accent, context));
                Add(slots, accent, "STRATEGIC_SITUATION", Situation(accent, context));
                Add(slots, accent, "BATTLE_TERRAIN", Terrain(accent, context));
                Add(slots, accent, "TROOP_COMPARISON", Troops(accent, context));
                Add(slots, accent, "VNV_END",
                    Trait(accent, "VNV_END",
                        M2twPrebattleSpeeches.EndingFor(hero, context.BattleSeed, scale)?.Variant) ??
                    Plain(accent, "VNV_END", hero, context));
            }

            IReadOnlyList<M2twDealtTake> takes = Within(slots, accent, context, pack);
            if (takes.Count == 0)
                return null;

            var cues = new List<CommanderSpeechCue>();
            // The first cue starts at 0; each later cue starts 0.2 s after the previous cue's
            // EndSeconds, so a cue ending at 3.0 is followed by one starting at 3.2.
            foreach (M2twSpeechLine take in takes.Select(take => take.Take))
            {
                float start = cues.Count == 0
                    ? 0f
                    : cues[cues.Count - 1].EndSeconds + 0.2f;
                // The path may be null, since Within falls back to takes without audio when none
                // in a pool have any; lines with no measured length get an estimate from Spoken.
                string audio = pack.AudioPath(take);
                cues.Add(new CommanderSpeechCue(
                    take.SourceId,
                    take.Text,
                    audio,
                    start,
                    take.Seconds > 0f ? take.Seconds : Spoken(take.Text),
                    null));
            }

            (float bel, float supremacy) = CommanderSpeechPlanner.CharacterOutcome(
                scale,
                context.CommanderSpeechPositiveMartial);
            // A null rating fails the rating >= 20 test below.
            int? rating = CommanderTactics.For(
                hero.Martial,
                context.CommanderTacticsMultiplier);

            // The third argument is true only when the hero has a trait list, carries no craven
            // trait and rates at least 20. The writing and voice families are both taken from the
            // matched voice.
            return new CommanderSpeechPlan(
                hero.Id,
                M2twVoiceId(accent),
                hero.Traits is not null && !Craven(hero) &&
                    rating >= 20,
                bel,
                supremacy,
                cues.ToArray())
            {
                Assessment = scale,
                Withheld = CommanderSpeechPlanner.MartialWithheld(
                    scale,
                    context.CommanderSpeechPositiveMartial),
                WritingCultureFamily = found.Family,
                VoiceCultureFamily = found.Family,
                TakesDealt = takes
            };
        }

        /// <summary>
        /// The voice id for an accent.
        /// </summary>
        public static string M2twVoiceId(string accent) =>
            "m2tw_" + accent.ToLowerInvariant();

        /// <summary>
        /// Null variants add nothing, so an element with no matching variant simply has no slot.
        /// </summary>
        static void Add(
            List<(string Element, int Variant)> slots,
            string accent,
            string element,
            int? variant)
        {
            if (variant is { } number)
                slots.Add((element, number));
        }

        /// <summary>
        /// The variant whose value matches the character's trait variant.
        /// </summary>
        static int? Trait(string accent, string element, string variant)
        {
            // A null trait variant returns null so the caller falls back to Plain; otherwise the
            // first variant whose Value matches ordinally is used.
            if (variant is null)
                return null;

            return M2twPrebattleSpeeches.VariantsFor(accent, element)
                .FirstOrDefault(v => string.Equals(
                    v.Value,
                    variant,
                    StringComparison.Ordinal))?.Number;
        }

        /// <summary>
        /// A plain variant of the element, picked by hero and battle, where there is one.
        /// </summary>
        static int? Plain(
            string accent,
            string element,
            RequestHero hero,
            CommanderSpeechContext context)
        {
            // An element with no plain variants yields null.
            IReadOnlyList<M2twVariant> plain =
                M2twPrebattleSpeeches.PlainFor(accent, element);
            if (plain.Count == 0)
                return null;

            // The hash key joins hero id, battle seed and element, so the pick is fixed for that
            // triple; with 3 variants and a hash of 10, index 10 % 3 = 1 is chosen.
            ulong hash = SpeechHash.Of(
                hero.Id + "|" + context.BattleSeed + "|" + element);
            return plain[(int)(hash % (ulong)plain.Count)].Number;
        }

        static int? Enemy(string accent, CommanderSpeechContext context)
        {
            // The enemy is named through the voice of the enemy's culture; the variant sought has
            // the value "Neutral " followed by that faction.
            string faction = M2twPrebattleSpeeches
                .VoiceFor(context.EnemyCultureKey)?.EnemyFaction;
            if (faction is null)
                return null;

            return M2twPrebattleSpeeches.VariantsFor(accent, "ENEMY_ID")
                .FirstOrDefault(v => string.Equals(
                    v.Value,
                    "Neutral " + faction,
                    StringComparison.Ordinal))?.Number;
        }

        static int? Situation(string accent, CommanderSpeechContext context)
        {
            // Only sieges with a known side produce a situation line; field battles and an unknown
            // side get none.
            if (context.IsSiege is not true || context.IsAttacker is null)
                return null;

            bool acting = context.IsAttacker.Value;
            string condition =
                acting ? "ATTACKING_A_MAJOR_CASTLE" : "DEFENDING_A_MAJOR_CASTLE";
            return Condition(accent, "STRATEGIC_SITUATION", condition);
        }

        static int? Terrain(string accent, CommanderSpeechContext context)
        {
            // An unknown side gives no terrain line; ground other than hills or forest yields a
            // null condition, which Condition turns into null.
            if (context.IsAttacker is not { } attacker)
                return null;

            string condition = context.Ground switch
            {
                "hills" => attacker ? "ATTACKING_HILLS" : "DEFENDING_HILLS",
                "forest" => attacker ? "ATTACKING_WOODS" : "DEFENDING_WOODS",
                _ => null
            };

            return Condition(accent, "BATTLE_TERRAIN", condition);
        }

        /// <summary>
        /// Only when one side has a glaring advantage.
        /// </summary>
        static int? Troops(string accent, CommanderSpeechContext context)
        {
            // Both horse values must be known. The checks below run in priority order and the
            // first match wins: at friendly 0.4 and enemy 0.6 outside a siege, the enemy test at
            // 0.55 picks THEY_LOTS_OF_CAVALRY_4.
            if (context.FriendlyHorse is not { } friendlyHorse ||
                context.EnemyHorse is not { } enemyHorse)
            {
                return null;
            }

            string condition = null;
            // In a siege, friendly horse at or above 0.3 wins whatever the enemy fields.
            if (context.IsSiege == true && friendlyHorse >= ManyHorse)
            {
                condition = "WE_LOTS_OF_CAVALRY_3";
            }
            else if (enemyHorse >= TooMuchHorse)
            {
                condition = "THEY_LOTS_OF_CAVALRY_4";
            }
            else if (enemyHorse >= ManyHorse && friendlyHorse >= ManyHorse)
            {
                condition = "THEY_LOTS_OF_CAVALRY_2";
            }
            else if (friendlyHorse >= ManyHorse && enemyHorse < FewHorse)
            {
                // Needs a lopsided field, such as 0.35 friendly against 0.1 enemy.
                condition = "WE_LOTS_OF_CAVALRY_1";
            }
            else if (context.EnemyMissiles is >= ManyMissiles)
            {
                condition = "THEY_LOTS_OF_MISSILES";
            }
            else if (context.FriendlyMissiles is >= ManyMissiles)
            {
                condition = "WE_LOTS_OF_MISSILES";
            }

            return Condition(accent, "TROOP_COMPARISON", condition);
        }

        /// <summary>
        /// Shared lookup for condition-driven elements: the first variant whose Value equals the
        /// condition ordinally, or null.
        /// </summary>
        static int? Condition(string accent, string element, string condition)
        {
            if (condition is null)
                return null;

            return M2twPrebattleSpeeches.VariantsFor(accent, element)
                .FirstOrDefault(v => string.Equals(
                    v.Value,
                    condition,
                    StringComparison.Ordinal))?.Number;
        }

        /// <summary>
        /// Deals a take for each slot, then drops middle elements until the discourse fits the budget.
        /// </summary>
        static IReadOnlyList<M2twDealtTake> Within(
            IReadOnlyList<(string Element, int Variant)> slots,
            string accent,
            CommanderSpeechContext context,
            M2twSpeechPack pack)
        {
            // Without a deck from the context, the empty deck is used; the deal is keyed by
            // accent, element and variant and seeded by the battle.
            M2twTakeDeck deck = context.MedievalTakes ?? M2twTakeDeck.Empty;
            var dealt = new List<(string Element, M2twDealtTake Take)>();

            foreach ((string element, int variant) in slots)
            {
                // A slot whose pool has no takes is dropped here, before any budget trimming.
                IReadOnlyList<M2twSpeechLine> pool = pack.Takes(accent, element, variant);
                if (pool.Count == 0)
                    continue;

                // Takes that have audio are preferred; the whole pool is used only when none of
                // them do.
                M2twSpeechLine[] spoken = pool.Where(take => pack.AudioPath(take) is not null).ToArray();
                dealt.Add((
                    element,
                    deck.Deal(
                        M2twTakeDeck.VariantKey(accent, element, variant),
                        spoken.Length == 0 ? pool : spoken,
                        context.BattleSeed)));
            }

            // Middle elements are removed last-said first, and the length is checked before each
            // removal. Opening, ending and one-liner are never removed, so if the discourse still
            // runs long after all four are gone, it is returned as is.
            foreach (string element in new[] { "TROOP_COMPARISON", "BATTLE_TERRAIN", "STRATEGIC_SITUATION", "ENEMY_ID" })
            {
                if (Seconds(dealt) <= BudgetSeconds)
                    break;

                dealt.RemoveAll(slot => slot.Element == element);
            }

            return dealt.Select(slot => slot.Take).ToArray();
        }

        /// <summary>
        /// Each line counts its measured or estimated length plus the same 0.2 s gap the cue timing
        /// uses, including a gap after the last line.
        /// </summary>
        static float Seconds(IEnumerable<(string Element, M2twDealtTake Take)> slots) =>
            slots.Select(slot => slot.Take.Take).Sum(line =>
                (line.Seconds > 0f ? line.Seconds : Spoken(line.Text)) + 0.2f);

        /// <summary>
        /// How long a line takes to speak, for lines that carry no measured length.
        /// </summary>
        static float Spoken(string text)
        {
            // Words are runs between spaces, tabs and line breaks, at 0.43 s each, clamped to 2–40
            // s: 10 words give 4.3 s, 3 words give 2 s and 100 words give 40 s.
            int words = text.Split(
                [' ', '\t', '\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries)
                .Length;
            return Math.Max(2f, Math.Min(40f, words * 0.43f));
        }

        /// <summary>
        /// Trait keys are matched without regard to case.
        /// </summary>
        static bool Craven(RequestHero hero) =>
            hero.Traits is not null &&
            hero.Traits.Any(trait => string.Equals(trait.Key, "craven", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Why there is no discourse to speak this battle, in words somebody can act on.
        /// </summary>
        public static M2twFallback Why(
            RequestHero hero,
            CommanderSpeechContext context)
        {
            if (hero is null)
                throw new ArgumentNullException(nameof(hero));
            if (context is null)
                throw new ArgumentNullException(nameof(context));

            // The checks follow the order of Create's early returns, so the first reason found
            // matches the exit Create took.
            if (!context.MedievalSpeeches)
            {
                return new M2twFallback(
                    "this battle did not ask for them; the tick is on the JalleDex that staged it, not the one that imported",
                    true);
            }

            if (context.MedievalPack is null)
            {
                return new M2twFallback(
                    "no pack was read: either nothing is imported into the data folder this module was pointed at, or the mission was not warmed beneath a loading screen",
                    true);
            }

            M2twVoice found = M2twPrebattleSpeeches.VoiceFor(hero.CultureKey);
            if (found is null)
            {
                // A blank culture key is reported as "unread".
                string culture = string.IsNullOrWhiteSpace(hero.CultureKey)
                    ? "unread"
                    : hero.CultureKey;
                return new M2twFallback($"culture {culture} is in none of our Medieval II families", false);
            }

            if (found.Accent is null)
            {
                return new M2twFallback(
                    $"Medieval II recorded no voice set for {found.Family}",
                    false);
            }

            // Create is rerun with a computed assessment; if it now produces a plan there is
            // nothing to explain and null is returned.
            if (Create(hero, context) is not null)
                return null;

            return new M2twFallback(
                "the imported copy has no " + found.Accent + " lines for any slot",
                true);
        }

        /// <summary>
        /// Whether every cue of this plan is a Medieval II line.
        /// </summary>
        public static bool IsOration(CommanderSpeechPlan plan) =>
            plan?.Cues.Count > 0 &&
            plan.Cues.All(cue => cue.SourceId.StartsWith(
                "M2TW_",
                StringComparison.Ordinal));
    }
}
