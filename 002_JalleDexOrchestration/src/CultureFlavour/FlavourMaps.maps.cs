using JalleDex.Ck3;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration.CultureFlavour;

public sealed partial class FlavourMaps
{
    /// <summary>The field map standing at the province, if there is one.</summary>
    internal ChosenScene? Landmark(int? province, Ck3Titles? titles)
    {
        // When several field maps stand at the same barony, the first in catalogue order wins.
        FlavourMap? map = _maps.Fields.FirstOrDefault(map => StandsAt(map, province, titles));
        if (map is null)
            return null;

        // The scene takes the map's first named terrain, not the battle's terrain.
        BattleScene scene = Scene(map, Terrain(map.Terrains[0]));
        return new ChosenScene(scene.Id, scene.Terrain,
            $"CK3 province {province} is where it stands: Burning Empires' {scene.Id}.", false, null, scene.Ground);
    }

    /// <summary>
    /// The field maps of this terrain whose places the province stands in.
    /// </summary>
    internal IReadOnlyList<BattleScene> Fields(
        TerrainKind terrain, int? province, Ck3Regions? regions, Ck3Titles? titles) =>
        [.. _maps.Fields
            .Where(map => map.Where is not null
                && map.Terrains.Any(named => Terrain(named) == terrain)
                && map.Where.Any(place => Within(place, province, regions, titles)))
            .Select(map => Scene(map, terrain))];

    /// <summary>
    /// The arenas of this people, followed by those whose places the province stands in.
    /// </summary>
    internal IReadOnlyList<FlavourMap> Arenas(string? culture, string? heritage, int? province, Ck3Regions? regions, Ck3Titles? titles)
    {
        // Union keeps first occurrences, so the people's arenas lead and an arena matched both
        // ways appears once.
        List<FlavourMap> peoples = Peoples(_maps.Arenas, culture, heritage);
        return [.. peoples.Union(_maps.Arenas.Where(map =>
                map.Where is { } places && places.Any(place => Within(place, province, regions, titles))))];
    }

    private FlavourMap? SiegeAt(int? province, Ck3Titles? titles, int level) =>
        _maps.Sieges.FirstOrDefault(map => StandsAt(map, province, titles) && HasWalls(map, level));

    /// <summary>The people's siege maps that have walls at this level.</summary>
    internal IReadOnlyList<BattleScene> Sieges(string? culture, string? heritage, int level) =>
        [.. Peoples(_maps.Sieges, culture, heritage)
            .Where(map => HasWalls(map, level))
            .Select(map => new BattleScene(map.Id, string.Empty, TerrainKind.Plain, OpenField: false, SiegeMap: true))];

    /// <summary>
    /// A map that lists no levels counts as having walls at every level.
    /// </summary>
    private static bool HasWalls(FlavourMap map, int level) =>
        map.Levels is null || map.Levels.Contains(level);

    /// <summary>The maps naming this culture, else those naming this heritage.</summary>
    private static List<FlavourMap> Peoples(IReadOnlyList<FlavourMap> maps, string? culture, string? heritage)
    {
        // A null key or a map without names never matches. Names compare ignoring case.
        bool Is(string[]? names, string? key) =>
            key is not null && names?.Contains(key, StringComparer.OrdinalIgnoreCase) == true;

        // Heritage is a fallback only. Any culture match shuts out the heritage maps.
        List<FlavourMap> peoples = [.. maps.Where(map => Is(map.Cultures, culture))];
        return peoples.Count > 0 ? peoples : [.. maps.Where(map => Is(map.Heritages, heritage))];
    }

    /// <summary>Whether the map stands at the province's barony.</summary>
    private static bool StandsAt(FlavourMap map, int? province, Ck3Titles? titles)
    {
        // Maps without an At, or battles without a province, never stand anywhere.
        if (map.At is null || province is not { } number)
            return false;

        string? barony = titles?.BaronyKeyOfProvince(number);
        // Barony keys compare case-sensitively, unlike culture names.
        return barony is not null && map.At.Contains(barony, StringComparer.Ordinal);
    }

    /// Whether the place stands in the province, the barony by the province's chain, the region by its definition.
    private static bool Within(string place, int? province, Ck3Regions? regions, Ck3Titles? titles)
    {
        // A province number of zero or less is never within any place.
        if (province is not { } number || number <= 0)
            return false;

        IReadOnlyList<string> baronies = titles?.DeJureOfProvince(number) ?? [];
        // A place starting with "world_" is a region and must be known to the regions. Any other
        // place is a barony key from the province's de jure chain.
        return place.StartsWith("world_", StringComparison.Ordinal)
            ? regions is not null && regions.Knows(place) && regions.Contains(place, number, baronies)
            : baronies.Contains(place, StringComparer.Ordinal);
    }

    /// <summary>
    /// Enum.Parse is case-sensitive and throws on a name that is not a TerrainKind.
    /// </summary>
    private static TerrainKind Terrain(string named) => Enum.Parse<TerrainKind>(named);

    /// <summary>
    /// The map's own ground wins. Otherwise the terrain's default ground is used.
    /// </summary>
    private static BattleScene Scene(FlavourMap map, TerrainKind terrain) =>
        new(map.Id, string.Empty, terrain, OpenField: true, SiegeMap: false)
        {
            Ground = map.Ground ?? BannerlordScenes.GroundOf(terrain, false),
        };
}
