using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration;

/// <summary>
/// One scene of the game module, as the API names it.
/// </summary>
/// <param name="Id">The scene id, verbatim as passed to the API.</param>
/// <param name="Name">The scene's own name; empty when nothing names it.</param>
/// <param name="Terrain">The ground this scene is fought on; <see cref="TerrainKind.Unknown"/> where
/// nothing names it.</param>
/// <param name="OpenField">Whether the map serves for a battle outside a settlement's siege.</param>
/// <param name="SiegeMap">Whether the scene is a siege map.</param>
/// <param name="VillageMap">Whether the scene is a village map.</param>
public sealed record BattleScene(string Id, string Name, TerrainKind Terrain, bool OpenField, bool SiegeMap = false, bool VillageMap = false)
{
    /// <summary>
    /// The label a listing shows: the scene's name with its id when it has one, the id alone otherwise.
    /// </summary>
    public string Label => Name.Length > 0 ? Name + " (" + Id + ")" : Id;

    /// <summary>The scene's name, or null when nothing names it.</summary>
    public string? NameOrNull => Name.Length > 0 ? Name : null;

    /// <summary>
    /// The ground this scene is set in, where known; null where nothing says.
    /// </summary>
    public string? Ground { get; init; }

    /// <summary>A Bannerlord <c>&lt;Scene&gt;</c> as BannerlordScenes reads it: a generic terrain scene serves the open field.</summary>
    public BattleScene(string Id, string Name, TerrainKind Terrain, bool RandomTerrainVariant,
        bool IsSiegeMap, bool IsVillageMap, string? Ground = null)
        : this(Id, Name, Terrain, RandomTerrainVariant, IsSiegeMap, IsVillageMap) => this.Ground = Ground;
}

/// <summary>The scene chosen for a fight: its id and terrain, why it was chosen, and the name and ground it is told by.</summary>
public sealed record ChosenScene(string SceneId, TerrainKind Terrain, string Why, bool Naval = false,
    string? Name = null, string? Ground = null)
{
    /// <summary>The scene's name as the request tells it; the same as <see cref="Name"/>.</summary>
    public string? SceneName => Name;
}
