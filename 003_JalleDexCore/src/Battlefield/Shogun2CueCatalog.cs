/*
 * Maps Shogun 2 cue ids to the pool root each one draws from, and to a predicate over the hero,
 * the battle context and the speech facts. BuildCues runs once, during static initialisation. Its
 * local helpers register every listed take as its own id, made of a prefix plus a two-digit take
 * number. All takes of one call share a single Cue. PoolFor looks up an id and returns its pool
 * only when the predicate holds. Ids gives the same keys in ordinal order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>CK3-side cue eligibility. It answers whether a contractually chosen speaker may use a
/// typed Shogun 2 cue; it never trusts an authored speaker or substitutes a local pool.</summary>
public static class Shogun2CueCatalog
{
    /// <summary>The cue's actual pool root for a selected speaker, or null when the speaker,
    /// situation, or faction context is not supported by the common corpus.</summary>
    public static string? PoolFor(string id, RequestHero hero, CommanderSpeechContext context,
        Shogun2SpeechFacts facts)
    {
        // The id lookup is ordinal and case-sensitive, so "Intro_Trait_Brave_01" misses. An
        // unknown id and a failed predicate both give null.
        if (!Cues.TryGetValue(id, out var cue) || !cue.Matches(hero, context, facts)) return null;
        return cue.Pool;
    }

    private delegate bool Eligibility(RequestHero hero, CommanderSpeechContext context, Shogun2SpeechFacts facts);
    /// <summary>
    /// All takes registered in one call share the same Cue, so they share its pool and predicate.
    /// </summary>
    private sealed record Cue(string Pool, Eligibility Matches);

    /// <summary>
    /// Static field initialisers run in text order, so Cues must stay declared above Ids. Otherwise
    /// Ids would read a null dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Cue> Cues = BuildCues();

    public static IReadOnlyList<string> Ids { get; } = Array.AsReadOnly(
        Cues.Keys.OrderBy(id => id, StringComparer.Ordinal).ToArray());

    private static IReadOnlyDictionary<string, Cue> BuildCues()
    {
        // Dictionary.Add throws on a duplicate key, so registering any id twice breaks static
        // initialisation. Prefixes may repeat when their take numbers differ, as with
        // quip_vs_shogun_ashikaga.
        var cues = new Dictionary<string, Cue>(StringComparer.Ordinal);

        // Character biography is universal.
        Cue("intro_trait_brave", "trait.brave",
            (hero, _, _) => Has(hero, "brave") && !Has(hero, "craven"), [1, 2, 3]);
        // Intro and ending groups for one trait keep separate take lists under different prefixes.
        TraitCue("drunkard", "intro_trait_drunkard", "drunkard", [1, 2, 3]);
        TraitCue("drunkard", "ending_trait_drunkard", "drunkard", [1, 2]);
        Cue("intro_trait_mad", "trait.mad",
            (hero, _, _) => Has(hero, "lunatic_1") || Has(hero, "lunatic_genetic"), [2]);
        TraitCue("poet", "intro_trait_skill_poet", "lifestyle_poet", [1, 2, 3]);
        TraitCue("poet", "ending_trait_skill_poet", "lifestyle_poet", [2, 3]);
        TraitCue("legendary", "intro_trait_skill_legendary", "legend", [1, 3]);
        TraitCue("legendary", "ending_trait_skill_legendary", "legend", [1, 2]);
        TraitCue("strategist", "ending_trait_skill_strategist", "strategist", [1, 3]);
        TraitCue("inspiring", "ending_trait_skill_inspiring", "inspiring_leader", [2, 3]);

        // The common corpus already names every source clan; never alias one clan to another.
        ClanCue("chosokabe", [3, 7], [1, 6], [3, 7]);
        ClanCue("date", [2, 6], [1], [7]);
        ClanCue("hattori", [2, 4], [7], [1]);
        ClanCue("hojo", [2], [1, 9], [4, 8]);
        ClanCue("mori", [3, 6], [2, 8], [8]);
        ClanCue("oda", [2], [1], [3, 8]);
        ClanCue("shimazu", [8], [2, 6], [6]);
        ClanCue("takeda", [3, 6], [6, 9], [6, 8]);
        ClanCue("tokugawa", [2, 5], [2, 6], [5]);
        // An empty take list registers no ids, so uesugi has no intro cue here.
        ClanCue("uesugi", [], [9], [5]);

        Cue("quip_clan_uesugi", "clan.uesugi", (_, _, facts) => Is(facts.Clan, "uesugi"), [6, 7, 9]);
        // Takes 01, 04 and 10 need an opposing Ashikaga clan and the shogun flag. Takes 03 and 09
        // of the same prefix need only the opposing clan.
        Cue("quip_vs_shogun_ashikaga", "rival.ashikaga",
            (_, _, facts) => OpposesClan(facts, "ashikaga") && facts.EnemyAshikagaShogun, [1, 4, 10]);
        Cue("id_enemy_clan_ashikaga_shogunate_hated", "rival.ashikaga",
            (_, _, facts) => OpposesClan(facts, "ashikaga"), [4]);
        // Positional source evidence: line 3 is an explicit "him" alliance draft; 9 is one of two
        // irreducible generic siege hail keys. No clan/rank predicate may promote either to a duel.
        Cue("quip_vs_shogun_ashikaga", "rival.ashikaga",
            (_, _, facts) => OpposesClan(facts, "ashikaga"), [3, 9]);
        Cue("quip_vs_clan_wee_faction", "rival.minor_realm",
            (_, _, facts) => facts.EnemyMinorRealm, [5, 9]);

        // A friendly or hostile presence draws only from real multi/possessive context pools.
        PresenceGroup("ashikaga", [3], [2], bank: "ashikaga_shogunate");
        PresenceGroup("chosokabe", [1], [2, 3]);
        PresenceGroup("date", [], [3]);
        PresenceGroup("hattori", [1], [2]);
        PresenceGroup("hojo", [], [2]);
        PresenceGroup("mori", [2], [1]);
        PresenceGroup("oda", [1, 3], [1, 2]);
        PresenceGroup("shimazu", [1], [3]);
        PresenceGroup("takeda", [2], [1]);
        PresenceGroup("tokugawa", [3], [1]);
        PresenceGroup("uesugi", [1], [2, 3]);
        PresenceGroup("minor", [3], [1, 2], bank: "wee_faction");

        // CK3 relationships choose a genuine target-shaped cue class.
        FamilyCue("leader", "intro_family_1_leader", [3]);
        FamilyCue("heir", "intro_family_2_heir", [5]);
        // This registers intro_general_family_5_unrelated_age_1_youth_02 with pool age.young. It
        // matches only when AgeBand returns "young" for the hero's age.
        AgeCue("young", "1_youth", [2]);
        AgeCue("older", "3_old", [1, 2]);

        // Because the checks compare against true and false explicitly, an unset role or night
        // flag, where the type allows one, matches neither night cue.
        Cue("battle_land_attack_night", "terrain.night_attack",
            (_, context, facts) => context.IsAttacker == true && facts.AtNight == true, [1, 2, 3]);
        Cue("battle_land_defend_night", "terrain.night_defend",
            (_, context, facts) => context.IsAttacker == false && facts.AtNight == true, [1, 2, 3]);

        // Terrain needs both battle role and selected ground. `forest` is the source spelling of woods.
        TerrainCue("hills", true, [1]);
        TerrainCue("hills", false, [1, 2]);
        TerrainCue("woods", false, [2]);
        TerrainCue("bridge", true, [1, 2, 3]);
        TerrainCue("bridge", false, [2]);
        TerrainCue("paddy", true, [2]);
        TerrainCue("paddy", false, [3]);
        TerrainCue("beach", false, [2]);

        // Fair weather also requires the night flag to be explicitly false.
        Cue("battle_land_weather_good", "weather.fair",
            (_, _, facts) => facts.AtNight == false && (Is(facts.Weather, "clear") || Is(facts.Weather, "partly_cloudy")), [2]);
        Cue("battle_land_weather_snow_now", "weather.snow",
            (_, _, facts) => Is(facts.Weather, "snow"), [1, 2]);
        Cue("battle_land_weather_mists", "weather.fog", (_, _, facts) => Is(facts.Weather, "fog"), [1]);
        Cue("battle_land_weather_no_guns_rain_now", "weather.rain",
            (_, _, facts) => Is(facts.Weather, "rain"), [2, 3]);

        Cue("army_enemy_special_muskets", "army.enemy_muskets", (_, _, facts) => facts.EnemyMusketeersPresent, [3]);
        // The friendly horse share must lie in [0, 0.15). For example, 0.10 matches, while 0.15
        // and any negative value do not. Siege battles are excluded.
        Cue("army_clan_cavalry_not_enough", "army.few_friendly_cavalry",
            (_, context, _) => context.IsSiege == false && context.FriendlyHorse is >= 0 and < 0.15f, [2]);
        // The enemy horse share must lie in [0.60, 1]. Both ends are inclusive.
        Cue("army_enemy_cavalry_too_many", "army.many_enemy_cavalry",
            (_, context, _) => context.IsSiege == false && context.EnemyHorse is >= 0.60f and <= 1, [2]);
        // The ratio must be strictly between 0 and 1. A ratio of 0.5 matches, while 0 and exactly
        // 1 do not.
        Cue("army_comparison_them_strong_more_men", "army.outnumbered",
            (_, context, _) => context.FriendlyToEnemyRatio is > 0 and < 1, [3]);

        return cues;

        void Cue(string prefix, string pool, Eligibility matches, int[] takes)
        {
            var cue = new Cue(pool, matches);
            // The format "00" pads each take to two digits: 3 becomes "03" and 10 stays "10".
            foreach (var take in takes) cues.Add(prefix + "_" + take.ToString("00", CultureInfo.InvariantCulture), cue);
        }

        void TraitCue(string trait, string group, string ck3Trait, int[] takes)
            => Cue(group, $"trait.{trait}", (hero, _, _) => Has(hero, ck3Trait), takes);

        void ClanCue(string clan, int[] intro, int[] enemy, int[] ending)
        {
            var pool = $"clan.{clan}";
            Cue($"intro_clan_{clan}", pool, (_, _, facts) => Is(facts.Clan, clan), intro);
            Cue($"ending_clan_{clan}", pool, (_, _, facts) => Is(facts.Clan, clan), ending);
            Cue($"quip_vs_clan_{clan}", $"rival.{clan}", (_, _, facts) => OpposesClan(facts, clan), enemy);
        }

        void PresenceGroup(string clan, int[] friendly, int[] enemy, string? bank = null)
        {
            var cue = $"{bank ?? clan}_here_adequate";
            Cue($"allies_clan_{cue}", $"allies.friendly.{clan}",
                (_, _, facts) => facts.FriendlyAlliedClans?.Contains(clan, StringComparer.OrdinalIgnoreCase) == true, friendly);
            Cue($"allies_enemy_{cue}", $"allies.enemy.{clan}",
                (_, _, facts) => facts.EnemyAlliedClans?.Contains(clan, StringComparer.OrdinalIgnoreCase) == true, enemy);
        }

        void FamilyCue(string role, string group, int[] takes)
            => Cue(group, $"family.{role}", (_, _, facts) => Is(facts.FamilyRole, role), takes);

        void AgeCue(string band, string group, int[] takes)
            => Cue($"intro_general_family_5_unrelated_age_{group}", $"age.{band}",
                (hero, _, _) => Is(CommanderSpeechProductionCast.AgeBand(hero.Age), band), takes);

        void TerrainCue(string feature, bool attacker, int[] takes)
        {
            var battle = attacker ? "attack" : "defend";
            // The woods cue also accepts "forest" as the selected ground. Like all terrain cues,
            // it requires an explicit non-siege battle and a matching attacker role.
            Cue($"battle_land_{battle}_{feature}", $"terrain.{feature}_{battle}",
                (_, context, facts) => context.IsSiege == false && context.IsAttacker == attacker &&
                    (Is(facts.SelectedGround, feature) || feature == "woods" && Is(facts.SelectedGround, "forest")), takes);
        }
    }

    private static bool Has(RequestHero hero, string trait)
        => hero.Traits?.Any(held => Is(held.Key, trait)) == true;

    private static bool OpposesClan(Shogun2SpeechFacts facts, string clan)
        => Is(facts.EnemyClan, clan) && !Is(facts.Clan, clan);

    private static bool Is(string? value, string expected)
        => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
}
