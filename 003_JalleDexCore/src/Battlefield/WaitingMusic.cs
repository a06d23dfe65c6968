namespace JalleDex.Core.Battlefield;

/// <summary>
/// Why Phase 6's JalleDexBattleState does not put Bannerlord's own waiting music on: the theme a
/// soundtrack file plays at all times instead, a battle whose own music theme is not null never
/// consulting the prefab's music event (MissionState.OnTick in both vanillas). Reinstalled at each
/// waiting-room restart instead - BattleState is rebuilt whole and its own Tick over them is lost.
/// </summary>
public static class WaitingMusic
{
    /// <summary>How many music events the mission's music prefab carries.</summary>
    public const int MusicChannels = 9;

    /// <summary>Whether the game's menu music plays: only where the game asks for it and the mod is not waiting on its own.</summary>
    public static bool PlaysMenuMusic(bool gameSays, bool waitsForJalleDex) => gameSays && !waitsForJalleDex;

    /// <summary>
    /// What the mission plays as it comes live: the game's own theme when its prefab had set one -
    /// a battle that keeps its own music (MissionState.CollectObjects in both vanillas, where a
    /// non-null theme returns first) - and none when the prefab left it null and the soundtrack file
    /// plays instead, the others stopped: the main menu's theme and every one of the prefab's nine
    /// channels. The line written says what was still heard as the battle loads.
    /// </summary>
    /// <param name="battleId">The battle that is said of.</param>
    /// <param name="menuTheme">Whether the main menu's theme was still playing when the mission came live.</param>
    /// <param name="theme">Whichever game theme was still playing over this one's, if any - null where none was.</param>
    /// <param name="channelsStopped">How many of the prefab's nine music channels (<see cref="MusicChannels"/>) were still sounding.</param>
    public static string SaidAtLoad(string battleId, bool menuTheme, string? theme, int channelsStopped)
    {
        var heard = new List<string>();
        // The menu theme takes precedence: when it played, any other theme is not named.
        if (menuTheme)
        {
            heard.Add("the main menu's theme was still playing, and is stopped");
        }
        else if (!string.IsNullOrEmpty(theme))
        {
            heard.Add("Bannerlord's " + theme + " was still playing, and is stopped");
        }

        // Zero or a negative count adds nothing. The count is not checked against MusicChannels.
        if (channelsStopped == 1)
        {
            heard.Add($"1 of its {MusicChannels} music channels was still sounding, and is stopped at once");
        }
        else if (channelsStopped > 1)
        {
            heard.Add($"{channelsStopped} of its {MusicChannels} music channels were still sounding, and are stopped at once");
        }

        // The line begins with two spaces; with nothing heard it says so rather than leaving the
        // list empty.
        return $"  MUSIC as {battleId} loads: {(heard.Count == 0 ? "nothing of Bannerlord's was playing" : string.Join("; ", heard))}.";
    }
}
