/*
 * Lists the battle advisor speeches to import. Each entry pairs a speech id and event key with the
 * archive path of its audio and with the localisation file and key that hold its caption. Both
 * factory methods build the same audio path from the id, and differ only in which caption table
 * and key prefix they use.
 */
namespace JalleDex.Orchestration.Shogun2Speeches;

/// <summary>
/// ArchivePath and CaptionFile use backslashes, matching how Shogun2Archive normalises entry names,
/// so they can be looked up directly.
/// </summary>
internal sealed record Shogun2AdvisorCue(
    string Id,
    string EventKey,
    string ArchivePath,
    string CaptionFile,
    string CaptionKey);

internal static class Shogun2AdvisorCatalog
{
    /// <summary>
    /// Entries keep the order listed here. The two Result entries read their captions from the
    /// battle script table instead of the advisor table.
    /// </summary>
    internal static IReadOnlyList<Shogun2AdvisorCue> Cues { get; } =
    [
        Cue("adc_enemy_general_killed", "enemy_commander_down"),
        Cue("adc_own_general_killed", "player_commander_down"),
        Cue("adc_winning", "winning"),
        Cue("adc_losing", "losing"),
        Result("creativeassembly.hb_okehazama_battle_won", "victory"),
        Result("creativeassembly.hb_okehazama_battle_lost", "defeat"),
        Cue("adc_own_unit_routed", "player_unit_routed"),
        Cue("adc_allied_general_killed", "allied_commander_down"),
        Cue("adc_enemy_allied_general_killed", "enemy_allied_commander_down"),
        Cue("adc_own_general_attacked", "player_commander_attacked"),
        Cue("adc_own_general_injured", "player_commander_injured"),
        Cue("adc_own_reinforcements", "player_reinforcements"),
        Cue("adc_enemy_reinforcements", "enemy_reinforcements"),
        Cue("adc_own_unit_lost", "player_unit_lost"),
        Cue("adc_own_unit_exhausted", "player_unit_exhausted"),
        Cue("adc_own_unit_out_of_ammo", "player_unit_out_of_ammo"),
        Cue("adc_own_ally_attacked", "allied_force_attacked"),
        Cue("adc_own_ally_destroyed", "allied_force_destroyed"),
        Cue("adc_enemy_hidden_unit_spotted", "enemy_hidden_unit_spotted"),
        Cue("adc_own_hidden_unit_spotted", "player_hidden_unit_spotted"),
        Cue("adc_own_allied_hidden_unit_spotted", "allied_hidden_unit_spotted"),
        Cue("adc_building_captured", "player_building_captured"),
        Cue("adc_enemy_captured_building", "enemy_building_captured"),
        Cue("adc_enemy_captured_strategic_point", "enemy_strategic_point_captured"),
        Cue("adc_enemy_gates_captured", "enemy_gates_captured"),
        Cue("adc_own_gates_lost", "player_gates_lost"),
        Cue("adc_enemy_tower_captured", "enemy_tower_captured"),
        Cue("adc_enemy_tower_destroyed", "enemy_tower_destroyed"),
        Cue("adc_own_tower_destroyed", "player_tower_destroyed"),
        Cue("adc_own_tower_lost", "player_tower_lost"),
        Cue("adc_enemy_walls_breached", "enemy_walls_breached"),
        Cue("adc_own_walls_breached", "player_walls_breached")
    ];

    const string AdvisorCaptions = @"text\db\aide_de_camp_speeches.loc";
    const string BattleScriptCaptions = @"text\db\battle_script_strings.loc";

    /// <summary>
    /// Example: Cue("adc_winning", "winning") gives audio advisor\adc\adc_winning.mp3 and caption
    /// key aide_de_camp_speeches_text_adc_winning in the advisor caption file.
    /// </summary>
    static Shogun2AdvisorCue Cue(string id, string eventKey) =>
        new(id, eventKey, $@"advisor\adc\{id}.mp3", AdvisorCaptions,
            $"aide_de_camp_speeches_text_{id}");

    /// <summary>
    /// Uses the same audio folder as Cue, but the caption key is the id prefixed with
    /// battle_script_strings_string_ and is read from the battle script table.
    /// </summary>
    static Shogun2AdvisorCue Result(string id, string eventKey) =>
        new(id, eventKey, $@"advisor\adc\{id}.mp3", BattleScriptCaptions,
            $"battle_script_strings_string_{id}");
}
