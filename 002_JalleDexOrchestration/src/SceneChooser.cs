using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration;

/// <summary>
/// Chooses a battle's scene among Bannerlord's installed scenes: by terrain for a field battle, by culture for a
/// siege, the battle's own id picking within the list so the same battle always lands on the same scene.
/// </summary>
public static class SceneChooser
{
    /// <summary>
    /// An open-field scene of the battle's terrain (a naval battle is staged on plains), with <paramref name="also"/>
    /// offered beside them; Bannerlord's default field where there is none.
    /// </summary>
    public static ChosenScene Choose(IReadOnlyList<BattleScene> scenes, TerrainKind terrain, string battleId,
        IReadOnlyList<BattleScene>? also = null, Func<IReadOnlyList<BattleScene>, BattleScene?>? deal = null)
    {
        bool naval = Ck3Terrain.IsNaval(terrain);
        var ground = naval || terrain == TerrainKind.Unknown ? TerrainKind.Plain : terrain;
        var pool = scenes.Where(scene => scene.OpenField && scene.Terrain == ground).ToList();
        IReadOnlyList<BattleScene> pickFrom = also is { Count: > 0 } ? pool.Concat(also).ToList() : pool;
        if (pickFrom.Count == 0)
            return new ChosenScene(DefaultField.SceneId, DefaultField.Terrain,
                $"field, terrain {terrain}: no installed open-field scene of {ground}, so {DefaultField.SceneName} ({DefaultField.SceneId}).",
                naval, DefaultField.SceneName);
        var dealt = deal?.Invoke(pickFrom);
        var chosen = dealt ?? pickFrom[Index(battleId, pickFrom.Count)];
        return new ChosenScene(chosen.Id, chosen.Terrain,
            $"field, terrain {terrain} -> {chosen.Label}, 1 of {pickFrom.Count}{Shared(also)}{(dealt is null ? string.Empty : ", dealt in turn")}.",
            naval, chosen.NameOrNull, chosen.Ground);
    }

    /// <summary>
    /// A siege scene: one of <paramref name="preferred"/> where there are any, else an installed siege map of the
    /// defenders' Bannerlord culture, else any installed siege map; Bannerlord's default field where there is none.
    /// </summary>
    public static ChosenScene ChooseSiege(IReadOnlyList<BattleScene> scenes, string battleId, string? bannerlord,
        IReadOnlyList<BattleScene>? preferred = null)
    {
        var sieges = scenes.Where(scene => scene.SiegeMap).ToList();
        var ours = bannerlord is { Length: > 0 }
            ? sieges.Where(scene => scene.Id.StartsWith(bannerlord + "_", StringComparison.OrdinalIgnoreCase)).ToList()
            : [];
        var (pickFrom, from) = preferred is { Count: > 0 } ? (preferred, "the culture's own siege maps")
            : ours.Count > 0 ? (ours, $"{bannerlord}'s siege maps") : (sieges, "Bannerlord's siege maps");
        if (pickFrom.Count == 0)
            return new ChosenScene(DefaultField.SceneId, DefaultField.Terrain,
                $"siege: no siege map is installed, so {DefaultField.SceneName} ({DefaultField.SceneId}).", false, DefaultField.SceneName);
        var chosen = pickFrom[Index(battleId, pickFrom.Count)];
        return new ChosenScene(chosen.Id, chosen.Terrain, $"siege -> {chosen.Label}, 1 of {pickFrom.Count} of {from}.",
            false, chosen.NameOrNull, chosen.Ground);
    }

    /// <summary>How many of the offered scenes came from beside the installed ones, as a listing's tail.</summary>
    public static string Shared(IReadOnlyList<BattleScene>? also) =>
        also is { Count: > 0 } ? $" ({also.Count} of them the flavour's own)" : string.Empty;

    /// <summary>32-bit FNV-1a of the battle id, so a battle always maps to the same place in the same list.</summary>
    private static int Index(string battleId, int count)
    {
        uint h = 2166136261;
        foreach (char c in battleId ?? string.Empty) { unchecked { h = (h ^ c) * 16777619; } }
        return (int)(h % (uint)count);
    }
}
