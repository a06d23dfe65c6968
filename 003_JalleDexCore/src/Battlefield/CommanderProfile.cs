/*
 * Turns a commander's martial or tactics value and his trait keys into a CommanderProfile. The
 * trait keys are trimmed and deduplicated without regard to case. Any opposed pairs are then
 * removed, and what is left is summed through three lookup tables into boldness, judgement and a
 * combined ground liking, with the two sums clamped to -2..2. Of builds the profile itself only
 * when BattleAi.ThisBattleIsV3 holds, and it also sets PlanMartial. Otherwise it hands off to
 * OfV2, which leaves PlanMartial equal to Martial. Traits lists every key that the tables and
 * pairs know.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// One commander's skills and traits collapsed to the values the battle model's decision gates consume: a martial value, temperament from the traits, a ground liking, and the army's leaning from its culture or heritage.
/// </summary>
public sealed record CommanderProfile(int? Martial, int Boldness, int Judgement, GroundLiking Likes, ArmyLeaning Leaning)
{
    /// <summary>
    /// Same value as the upper bound that the boldness and judgement sums are clamped to.
    /// </summary>
    public const int Most = 2;

    /// <summary>
    /// Equals Martial unless Of overrides it through the init-only setter.
    /// </summary>
    public int? PlanMartial { get; private init; } = Martial;

    /// <summary>A profile with nothing known: no martial value, neutral temperament, no ground liking.</summary>
    public static CommanderProfile Unknown { get; } = new(null, 0, 0, GroundLiking.None, ArmyLeaning.Neutral);

    /// <summary>
    /// Weights summed into boldness; patient, impatient, wrathful and reckless also appear in
    /// JudgementOf, so one trait can move both scores.
    /// </summary>
    private static readonly Dictionary<string, int> BoldnessOf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["brave"] = 2,
        ["reckless"] = 2,
        ["aggressive_attacker"] = 2,
        ["berserker"] = 1,
        ["wrathful"] = 1,
        ["ambitious"] = 1,
        ["arrogant"] = 1,
        ["viking"] = 1,
        ["impatient"] = 1,
        ["unyielding_defender"] = -1,
        ["patient"] = -1,
        ["content"] = -1,
        ["craven"] = -2,
        ["cautious_leader"] = -2,
    };

    private static readonly Dictionary<string, int> JudgementOf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["strategist"] = 2, ["calm"] = 2, ["patient"] = 1, ["flexible_leader"] = 1, ["organizer"] = 1,
        ["diligent"] = 1, ["impatient"] = -1, ["wrathful"] = -1, ["reckless"] = -1, ["lazy"] = -1,
        ["eccentric"] = -2,
    };

    /// <summary>
    /// A trait with no entry adds no ground; entries are OR'd together, so a commander with
    /// forest_fighter and forder likes both woods and water.
    /// </summary>
    private static readonly Dictionary<string, GroundLiking> GroundOf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["rough_terrain_expert"] = GroundLiking.Hills,
        ["forest_fighter"] = GroundLiking.Woods, ["jungle_stalker"] = GroundLiking.Woods,
        ["forder"] = GroundLiking.Water, ["the_wake"] = GroundLiking.Water,
        ["open_terrain_expert"] = GroundLiking.Open, ["desert_warrior"] = GroundLiking.Desert,
        ["winter_soldier"] = GroundLiking.Snow,
    };

    /// <summary>Trait pairs that cancel: a commander carrying both of a pair counts neither.</summary>
    private static readonly (string A, string B)[] Opposed =
    {
        ("brave", "craven"), ("reckless", "cautious_leader"), ("wrathful", "calm"),
        ("ambitious", "content"), ("patient", "impatient"), ("diligent", "lazy"), ("arrogant", "humble"),
        ("eccentric", "fickle"), ("eccentric", "stubborn"),
    };

    /// <summary>Every trait the profile reads, in ordinal order.</summary>
    public static IReadOnlyCollection<string> Traits
    {
        get
        {
            // A new set on each read; humble, fickle and stubborn enter it only through the
            // opposed pairs, since they carry no weight themselves.
            var all = new SortedSet<string>(BoldnessOf.Keys, StringComparer.Ordinal);
            all.UnionWith(JudgementOf.Keys);
            all.UnionWith(GroundOf.Keys);
            foreach (var (a, b) in Opposed)
            {
                all.Add(a);
                all.Add(b);
            }
            return all;
        }
    }

    public static CommanderProfile Of(int? martial, int? tactics = null, int? multiplier = null, IEnumerable<string>? traits = null, string? cultureKey = null, string? heritageKey = null)
    {
        if (!BattleAi.ThisBattleIsV3)
        {
            return OfV2(martial, tactics, multiplier, traits, cultureKey, heritageKey);
        }

        // Trimming plus the case-insensitive set make " Brave" and "brave" one trait, counted
        // once.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in traits ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(t))
            {
                set.Add(t.Trim());
            }
        }

        // Both members of a matched pair go, even when one also sits in another pair: eccentric
        // with fickle removes eccentric and fickle.
        var contested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (a, b) in Opposed)
        {
            if (set.Contains(a) && set.Contains(b))
            {
                contested.Add(a);
                contested.Add(b);
            }
        }
        // Example: brave, craven, reckless and calm leave reckless and calm, giving boldness 2 and
        // judgement -1 + 2 = 1.
        set.ExceptWith(contested);

        var boldness = 0;
        var judgement = 0;
        var likes = GroundLiking.None;
        foreach (var t in set)
        {
            boldness += BoldnessOf.TryGetValue(t, out var b) ? b : 0;
            judgement += JudgementOf.TryGetValue(t, out var j) ? j : 0;
            likes |= GroundOf.TryGetValue(t, out var g) ? g : GroundLiking.None;
        }
        // The plan value prefers what For gives from martial and multiplier, falling back to the
        // raw tactics; when both are null, PlanMartial is set to null even if Martial is known.
        var martialOf = CommanderTactics.For(martial, multiplier) ?? tactics;
        // A given martial, floored at zero, wins over one derived from tactics; with neither,
        // Martial is null.
        return new CommanderProfile(
            martial is { } m ? Math.Max(0, m) : tactics is { } known ? CommanderTactics.MartialOf(known, multiplier) : null,
            Within(boldness),
            Within(judgement),
            likes,
            ArmyLeanings.Of(cultureKey, heritageKey))
        { PlanMartial = martialOf is { } plan ? CommanderTactics.MartialOf(plan) : null };
    }

    private static int Within(int value)
    {
        // Example: brave, reckless and aggressive_attacker sum to 6 and clamp to 2.
        return Math.Max(-2, Math.Min(2, value));
    }

    /// <summary>
    /// Same steps as Of except the martial plan: PlanMartial keeps its default, the Martial value.
    /// </summary>
    public static CommanderProfile OfV2(int? martial, int? tactics = null, int? multiplier = null, IEnumerable<string>? traits = null, string? cultureKey = null, string? heritageKey = null)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in traits ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(t))
            {
                set.Add(t.Trim());
            }
        }

        // Opposed pairs cancel first: a commander carrying both "brave" and "craven" weighs neither.
        var contested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (a, b) in Opposed)
        {
            if (set.Contains(a) && set.Contains(b))
            {
                contested.Add(a);
                contested.Add(b);
            }
        }
        set.ExceptWith(contested);

        var boldness = 0;
        var judgement = 0;
        var likes = GroundLiking.None;
        foreach (var t in set)
        {
            boldness += BoldnessOf.TryGetValue(t, out var b) ? b : 0;
            judgement += JudgementOf.TryGetValue(t, out var j) ? j : 0;
            likes |= GroundOf.TryGetValue(t, out var g) ? g : GroundLiking.None;
        }

        return new CommanderProfile(
            martial is { } m ? Math.Max(0, m) : tactics is { } known ? CommanderTactics.MartialOf(known, multiplier) : null,
            Math.Max(-2, Math.Min(2, boldness)),
            Math.Max(-2, Math.Min(2, judgement)),
            likes,
            ArmyLeanings.Of(cultureKey, heritageKey));
    }
}
