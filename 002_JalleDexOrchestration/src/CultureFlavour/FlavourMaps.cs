using JalleDex.Ck3;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// Burning Empires' maps, read from their own records.
/// </summary>
public sealed partial class FlavourMaps
{
    /// <summary>No maps at all.</summary>
    public static readonly FlavourMaps None = new FlavourMaps(
        new FlavourMapList(1, Array.Empty<FlavourMap>(), Array.Empty<FlavourMap>(), Array.Empty<FlavourMap>()));

    /// <summary>
    /// The catalogue's maps whose scenes are installed in the Burning Empires' module.
    ///
    /// A module whose scene folder is missing contributes none.
    /// </summary>
    public static FlavourMaps Prepared(string bannerlordRoot)
    {
        // The module's scene folder decides readiness. Without it no catalogue map is offered,
        // even when the catalogue lists some.
        string scenes = Path.Combine(
            FlavourPackInstall.ModuleDirectory(bannerlordRoot, "JalleDexFlavourBurningEmpires"),
            "SceneObj");
        if (!Directory.Exists(scenes)) return None;

        FlavourMapList maps = FlavourMapList.Current;
        // A catalogue entry counts only when its scene.xscene file exists under the folder named
        // by its Id.
        bool Scened(FlavourMap map) =>
            File.Exists(Path.Combine(scenes, map.Id, "scene.xscene"));
        // The with expression keeps the catalogue's other members and replaces only the three
        // lists with their installed subset.
        return new FlavourMaps(maps with
        {
            Fields = maps.Fields.Where(Scened).ToArray(),
            Arenas = maps.Arenas.Where(Scened).ToArray(),
            Sieges = maps.Sieges.Where(Scened).ToArray(),
        });
    }

    /// <summary>
    /// How many maps the catalogue lists, for every kind of fight.
    /// </summary>
    public static (int Places, int Landmarks, int Arenas, int Sieges) Listed
    {
        get
        {
            FlavourMapList all = FlavourMapList.Current;
            // Field maps with no At are places and those with an At are landmarks. This counts the
            // whole catalogue, installed or not.
            return (all.Fields.Count(map => map.At is null), all.Fields.Count(map => map.At is not null),
                    all.Arenas.Length, all.Sieges.Length);
        }
    }

    private readonly FlavourMapList _maps;

    private FlavourMaps(FlavourMapList maps) => _maps = maps;

    /// <summary>How many maps this holds.</summary>
    public int Count => _maps.All.Count();

    /// <summary>
    /// Burning Empires' maps, when its flavour module is among the add-ons; otherwise none.
    /// </summary>
    public static FlavourMaps For(string? bannerlordRoot, IEnumerable<string> addOns)
    {
        // A blank root, null add-ons or a list without the module all give None. The module id is
        // matched ignoring case.
        if (string.IsNullOrWhiteSpace(bannerlordRoot)
            || addOns is null
            || !addOns.Contains("JalleDexFlavourBurningEmpires", StringComparer.OrdinalIgnoreCase))
            return None;

        return Prepared(bannerlordRoot);
    }

    /// <summary>
    /// The map a field battle happens on.
    ///
    /// A map standing at the province comes first; then the European field scenes,
    /// offered the maps whose places the province stands in; then the scene chooser.
    /// </summary>
    public ChosenScene Field(
        IReadOnlyList<BattleScene> scenes, TerrainKind terrain, string? rawTerrain, string battleId,
        int? province, Ck3Regions? regions, Ck3Titles? titles,
        Func<IReadOnlyList<BattleScene>, BattleScene>? deal = null)
    {
        // These field maps are worked out before the landmark check, so both choosers below get
        // the same list.
        IReadOnlyList<BattleScene> third = Fields(terrain, province, regions, titles);

        // A landmark always wins. Each later step runs only when the one before returns null.
        return Landmark(province, titles)
            ?? EuropeanFieldScenes.Choose(scenes, province, rawTerrain, battleId, regions, titles, third, deal)
            ?? SceneChooser.Choose(scenes, terrain, battleId, third, deal);
    }

    /// <summary>
    /// The scene a siege happens on, together with the scene the chooser picks on its own.
    ///
    /// A Burning Empires' siege map standing at the province with walls at this level comes first;
    /// otherwise the chooser picks among the people's siege maps.
    /// </summary>
    public (ChosenScene Scene, ChosenScene Fallback) Siege(
        IReadOnlyList<BattleScene> scenes, string battleId, string? bannerlord,
        string? culture, string? heritage, int level, int? province, Ck3Titles? titles)
    {
        // The chooser's own pick is worked out first so that both branches return it as the
        // fallback.
        ChosenScene chosen = SceneChooser.ChooseSiege(scenes, battleId, bannerlord);

        FlavourMap? at = SiegeAt(province, titles, level);
        // A siege landmark ignores the culture and heritage, and it is reported on plains.
        if (at is not null)
            return (new ChosenScene(at.Id, TerrainKind.Plains,
                $"siege -> {at.Id}, Burning Empires' that stands at CK3 province {province}."), chosen);

        return (SceneChooser.ChooseSiege(scenes, battleId, bannerlord, Sieges(culture, heritage, level)), chosen);
    }
}
