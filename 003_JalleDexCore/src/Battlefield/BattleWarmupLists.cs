using System.Text.RegularExpressions;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Which sounds and effects a battle can reach, derived from the game's own data
/// rather than a transcription, which can only ever match the day it was copied.
/// </summary>
public static class BattleWarmupLists
{
    // Every sound event under one of these is a battle sound.
    public static readonly string[] BattleSoundGroups =
    [
        "event:/voice/combat/",
        "event:/mission/combat/",
        "event:/mission/movement/",
        "event:/mission/siege/",
        "event:/physics/",
        "event:/alerts/rally/",
        "event:/alerts/horns/",
        "event:/mod/mission/",
    ];

    // Children of the groups above that no battle plays.
    public static readonly string[] NotInBattle =
    [
        "event:/physics/vessel/",
    ];

    /// <summary>Whether a path lies under a battle sound group and outside every
    /// group no battle plays.</summary>
    public static bool IsBattleSound(string? path) =>
        path is not null
        && BattleSoundGroups.Any(group => path.StartsWith(group, StringComparison.Ordinal))
        && !NotInBattle.Any(group => path.StartsWith(group, StringComparison.Ordinal));

    /// <summary>
    /// The sound events under <see cref="BattleSoundGroups"/> in this game's own
    /// sound event data, distinct and in a fixed order.
    ///
    /// Taking the path as text and matching the folder is what keeps this right
    /// as the game adds events; a copied list is right on the day it is copied.
    /// </summary>
    public static IReadOnlyList<string> SoundEvents(string? soundEventData)
    {
        // Null or empty data gives an empty list.
        if (string.IsNullOrEmpty(soundEventData)) return [];
        // Paths under event:/physics/vessel/ are dropped though event:/physics/ is a battle group.
        // The ordinal distinct and sort keep the list identical for the same data on any culture.
        return EventPath.Matches(soundEventData)
            .Cast<Match>()
            .Select(match => match.Groups[1].Value)
            .Where(IsBattleSound)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Takes only double-quoted path attributes whose value starts with event:/. The group filter
    /// comes after.
    /// </summary>
    private static readonly Regex EventPath = new("path=\"(event:/[^\"]+)\"", RegexOptions.CultureInvariant);

    public static readonly string[] BattleSoundBanks =
    [
        "combat.bank", "foley.bank", "footsteps.bank",
        "physics.bank", "siege.bank", "voice.bank",
    ];

    /// <summary>Particles added to every list regardless of the collision tables.</summary>
    public static readonly string[] BloodAndHitParticles =
    [
        "psys_game_blood_1", "psys_game_blood_2", "psys_game_blood_3",
        "psys_game_blood_4", "psys_game_blood_5", "psys_game_blood_6",
        "psys_game_blood_7", "psys_game_blood_sword_enter",
        "psys_game_blood_sword_exit", "psys_game_blood_sword_inside",
        "psys_game_broken_arrow",
        "psys_game_shield_break", "psys_game_sparkle_a", "psys_game_sparkle_b",
        "psys_game_wood_dust_a", "psys_game_wood_splinter_a",
        "psys_game_stone_dust_a", "psys_game_missile_default_coll",
    ];

    public static readonly string[] PackedHitParticles =
    [
        "psys_game_sweat_sword_enter",
    ];

    // The particles a battle can reach: those the given collision tables name,
    // plus the fixed lists above, distinct and in a fixed order.
    public static IReadOnlyList<string> Particles(string? collisionInfos)
    {
        // Without tables, the fixed lists still come back.
        IEnumerable<string> fromTables = string.IsNullOrEmpty(collisionInfos)
            ? []
            : Particle.Matches(collisionInfos).Cast<Match>().Select(match => match.Groups[1].Value);
        // A name found both in the tables and in the fixed lists appears once.
        return fromTables
            .Concat(BloodAndHitParticles)
            .Concat(PackedHitParticles)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Only double-quoted particle attributes naming a psys_ effect are taken.
    /// </summary>
    private static readonly Regex Particle = new("particle=\"(psys_[^\"]+)\"", RegexOptions.CultureInvariant);
}
