namespace JalleDex.Core.Battlefield;

/// <summary>What a battle is to an ally.</summary>
/// <param name="TheirWar">Whether the battle is of the war their own side is in.</param>
/// <param name="PlayersWar">Whether the battle is of the player's war. Null when nothing names a war leader.</param>
/// <param name="CouldFightAlone">Whether what the ally itself has here would not be finished by this battle.</param>
public readonly record struct AllyStanding(bool TheirWar, bool? PlayersWar, bool CouldFightAlone)
{
    /// <summary>The war leader the ally's own fighting is of.</summary>
    /// <remarks>
    /// When the battle is not their war, it is the player's when the war is the player's and nobody's otherwise. When it is
    /// their war, it is the ally's own if it could fight alone and the player's if not.
    /// </remarks>
    public int? WarLeader(int player, int ally) => !TheirWar ? PlayersWar == true ? player : null : CouldFightAlone ? ally : player;

    /// <summary>The ally's own host when it could not fight alone; null when it could.</summary>
    public int? NotAlone(int ally) => CouldFightAlone ? null : ally;
}
