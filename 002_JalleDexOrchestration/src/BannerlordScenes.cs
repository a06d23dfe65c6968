using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Core;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration;

/// <summary>
/// Reads the battle grounds the installed Bannerlord modules declare.
/// </summary>
public static class BannerlordScenes
{
    /// <summary>The localisation prefix <c>{=id}</c> of a display name.</summary>
    private static readonly Regex LocalisationId =
        new(@"\{=[^}]*\}", RegexOptions.Compiled);

    // (substring, kind), first match wins, matched case-insensitively.
    private static readonly (string Needle, TerrainKind Kind)[] NameHints =
    [
        ("swamp", TerrainKind.Swamp), ("marsh", TerrainKind.Swamp),
        ("bog", TerrainKind.Swamp), ("fen", TerrainKind.Swamp),
        ("forest", TerrainKind.Forest), ("woods", TerrainKind.Forest),
        ("jungle", TerrainKind.Forest),
        ("mountain", TerrainKind.Mountains), ("hill", TerrainKind.Mountains),
        ("foothill", TerrainKind.Mountains), ("plateau", TerrainKind.Mountains),
        ("cliff", TerrainKind.Mountains), ("highland", TerrainKind.Mountains),
        ("riverbed", TerrainKind.River), ("river", TerrainKind.River),
        ("creek", TerrainKind.River),
    ];

    /// <summary>A scene declared Plain takes the kind its name hints at,
    /// if any.</summary>
    private static TerrainKind Refine(TerrainKind declared, string name)
    {
        // Only Plain is refined. Needles are matched as substrings in table order, so "Foothills"
        // becomes Mountains through "hill".
        if (declared != TerrainKind.Plain)
            return declared;
        foreach (var (needle, kind) in NameHints)
            if (name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                return kind;
        return TerrainKind.Plain;
    }

    /// <summary>
    /// Every installed ground declared by the modules under
    /// <paramref name="bannerlordRoot"/>.
    /// </summary>
    /// <param name="bannerlordRoot">
    /// The directory holding <c>Modules</c>.
    /// </param>
    /// <remarks>
    /// Lists under <c>Languages</c> and outside a module's <c>ModuleData</c>
    /// are skipped. Grounds are merged by their identifier; the first
    /// declaration wins.
    /// </remarks>
    public static IReadOnlyList<BattleScene> Load(string bannerlordRoot) =>
        Load(bannerlordRoot, out _);

    /// <param name="declaredButAbsent">
    /// The ids of grounds that are declared but have no scene file installed.
    /// </param>
    public static IReadOnlyList<BattleScene> Load(
        string bannerlordRoot, out IReadOnlyList<string> declaredButAbsent) =>
        Load(bannerlordRoot, out declaredButAbsent, out _);

    /// <param name="unreadable">Every scene list that would not parse,
    /// named "path: reason".</param>
    public static IReadOnlyList<BattleScene> Load(
        string bannerlordRoot, out IReadOnlyList<string> declaredButAbsent,
        out IReadOnlyList<string> unreadable)
    {
        // Out parameters must be assigned before the early return, so a missing Modules folder
        // gives three empty lists.
        declaredButAbsent = Array.Empty<string>();
        unreadable = Array.Empty<string>();
        var modules = Path.Combine(bannerlordRoot, "Modules");
        if (!Directory.Exists(modules))
            return Array.Empty<BattleScene>();

        // Modules whose grounds are never fought on; their lists are skipped.
        var unfought = Directory.EnumerateDirectories(modules)
            .Where(NeverFoughtOn)
            .Select(folder => folder + Path.DirectorySeparatorChar).ToList();

        // Custom-battle lists are read as they are, campaign lists together
        // with the module they belong to.
        var installed = InstalledSceneIds(modules);
        var found = new List<BattleScene>();
        var absent = new List<string>();
        var slips = new List<string>();
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Custom-battle lists are all read before any campaign list. When both declare the same
        // id, the custom-battle entry, with its display name and siege and village flags, is the
        // one kept. ToList enumerates both file searches before any list is parsed.
        foreach (var (file, grounds) in Directory
            .EnumerateFiles(modules, "*custom_battle_scenes*.xml", SearchOption.AllDirectories)
            .Select(file => (
                file,
                (Func<XDocument, IReadOnlyList<BattleScene>>)FromDocument))
            .Concat(Directory
                .EnumerateFiles(modules, "*sp_battle_scenes*.xml", SearchOption.AllDirectories)
                .Select(file => (
                    file,
                    (Func<XDocument, IReadOnlyList<BattleScene>>)(document =>
                        FromCampaignDocument(document, ModuleOfList(modules, file))))))
            .ToList())
        {
            // Every path here starts with the Modules path, because it was enumerated from there.
            // The trailing separator added to each unfought folder stops "Foo" from also matching
            // "FooBar".
            if (file.Contains(
                    $"{Path.DirectorySeparatorChar}Languages{Path.DirectorySeparatorChar}",
                    StringComparison.OrdinalIgnoreCase)
                || !InModuleData(modules, file)
                || unfought.Any(folder => file.StartsWith(
                    folder, StringComparison.OrdinalIgnoreCase)))
                continue;

            IReadOnlyList<BattleScene> list;
            try
            {
                // Only an XmlException is recorded in unreadable. Any other exception while
                // loading leaves Load.
                list = grounds(XDocument.Load(file));
            }
            catch (XmlException ex)
            {
                slips.Add($"{file}: {ex.Message}");
                continue;
            }
            foreach (var ground in list)
            {
                // The first declaration of an id decides, ignoring case. Later duplicates are
                // dropped, so each id appears at most once across the found and absent results,
                // even when the first one was absent.
                if (!declared.Add(ground.Id))
                    continue;
                if (installed.Contains(ground.Id))
                    found.Add(ground);
                else
                    absent.Add(ground.Id);
            }
        }
        declaredButAbsent = absent;
        unreadable = slips;
        return found;
    }

    /// <summary>
    /// The first module, in name order, that ships the scene's file and is
    /// not excluded, or null.
    /// </summary>
    public static string? ModuleOfScene(string? bannerlordRoot, string sceneId)
    {
        // A null root makes this Modules relative to the working directory. Folders are tried in
        // case-insensitive name order, so the result does not depend on enumeration order.
        var modules = Path.Combine(bannerlordRoot ?? string.Empty, "Modules");
        if (string.IsNullOrWhiteSpace(sceneId) || !Directory.Exists(modules))
            return null;
        foreach (var folder in Directory.EnumerateDirectories(modules)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase))
        {
            var source = Path.Combine(
                folder, "SceneObj", sceneId, "scene.xscene");
            // The scene file is checked first, so SubModule.xml is read only for modules that ship
            // the scene.
            if (File.Exists(source) && !NeverFoughtOn(folder))
                return Path.GetFileName(folder);
        }
        return null;
    }

    /// <summary>
    /// True when the module's <c>SubModule.xml</c> names a module whose
    /// grounds are excluded; false when it cannot be read.
    /// </summary>
    private static bool NeverFoughtOn(string moduleFolder)
    {
        try
        {
            // A missing SubModule.xml throws FileNotFoundException, which is an IOException, so
            // the module counts as fought on. A missing Id element passes null.
            return BannerlordModuleFolder.IsBurningEmpiresSource(XDocument
                .Load(Path.Combine(moduleFolder, "SubModule.xml"))
                ?.Root?.Element("Id")?.Attribute("value")?.Value);
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException or XmlException)
        {
            return false;
        }
    }

    /// <summary>Every scene id with a scene file in an included module's
    /// <c>SceneObj</c> folder.</summary>
    private static HashSet<string> InstalledSceneIds(string modules)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in Directory.EnumerateDirectories(modules))
        {
            var objs = Path.Combine(folder, "SceneObj");
            // Modules without a SceneObj folder are skipped before their SubModule.xml is read.
            if (!Directory.Exists(objs) || NeverFoughtOn(folder))
                continue;
            foreach (var inner in Directory.EnumerateDirectories(objs))
                if (File.Exists(Path.Combine(inner, "scene.xscene")))
                    ids.Add(Path.GetFileName(inner));
        }
        return ids;
    }

    /// <summary>Parses the <c>&lt;Scene&gt;</c> list in one XML document.</summary>
    public static IReadOnlyList<BattleScene> Parse(string xml) =>
        FromDocument(XDocument.Parse(xml.TrimStart('\uFEFF')));

    private static IReadOnlyList<BattleScene> FromDocument(XDocument document)
    {
        var list = new List<BattleScene>();
        // Scene elements are matched by local name at any depth, so namespaced or nested lists
        // still count.
        foreach (var element in document.Descendants().Where(e => e.Name.LocalName == "Scene"))
        {
            var id = (string?)element.Attribute("id");
            if (string.IsNullOrWhiteSpace(id))
                continue;

            // The display name without its localisation prefix.
            var name = LocalisationId.Replace((string?)element.Attribute("name") ?? string.Empty, string.Empty).Trim();

            // A missing or unparsable terrain gives the enum's default value. Enum.TryParse also
            // accepts numeric strings.
            var declared = Enum.TryParse<TerrainKind>(
                (string?)element.Attribute("terrain"), ignoreCase: true, out var parsed)
                ? parsed : default;

            list.Add(new BattleScene(
                id, name, Refine(declared, name),
                RandomTerrainVariant: id.StartsWith("battle_terrain", StringComparison.OrdinalIgnoreCase),
                IsSiegeMap: Flag(element, "is_siege_map"), IsVillageMap: Flag(element, "is_village_map")));
        }
        return list;
    }

    /// <summary>
    /// The same shape read from a campaign scene list: land grounds only,
    /// each with the ground its terrain stands for.
    /// </summary>
    private static IReadOnlyList<BattleScene> FromCampaignDocument(
        XDocument document, string? module)
    {
        // Plain grounds in the NavalDLC module map to "northern_plain" rather than "plain".
        var northern = string.Equals(module, "NavalDLC", StringComparison.OrdinalIgnoreCase);
        var list = new List<BattleScene>();
        foreach (var element in document.Descendants().Where(e => e.Name.LocalName == "Scene"))
        {
            var id = (string?)element.Attribute("id");
            // Flag is true only for the text "true" in any case. Any other value, or no attribute,
            // reads as false.
            if (string.IsNullOrWhiteSpace(id) || Flag(element, "is_naval"))
                continue;

            var declared = Enum.TryParse<TerrainKind>(
                (string?)element.Attribute("terrain"), ignoreCase: true, out var parsed)
                ? parsed : default;
            // Naval terrain is not a land ground.
            if (Ck3Terrain.IsNaval(declared))
                continue;

            // Campaign grounds keep their declared terrain without name refinement. Ground is null
            // for kinds GroundOf does not map.
            list.Add(new BattleScene(
                id, string.Empty, declared,
                RandomTerrainVariant: true,
                IsSiegeMap: false, IsVillageMap: false) { Ground = GroundOf(declared, northern) });
        }
        return list;
    }

    /// <summary>
    /// The ground a terrain kind stands for, or null for kinds without one.
    /// </summary>
    public static string? GroundOf(TerrainKind terrain, bool northern) => terrain switch
    {
        TerrainKind.Plain => northern ? "northern_plain" : "plain",
        TerrainKind.Swamp => "swamp",
        TerrainKind.Desert => "desert",
        TerrainKind.Steppe => "steppe",
        TerrainKind.Forest => "forest",
        TerrainKind.Mountains => "hills",
        TerrainKind.River => "river",
        _ => null,
    };

    private static string? ModuleOfList(string modules, string file)
    {
        // This assumes file begins with modules. For example, "/g/Modules" and
        // "/g/Modules/Native/ModuleData/sp_battle_scenes.xml" give "Native".
        var relative = file[modules.Length..]
            .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var i = relative.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        return i < 0 ? relative : relative[..i];
    }

    private static bool InModuleData(string modules, string file)
    {
        // The file must lie under a module's ModuleData folder.
        var parts = file[modules.Length..]
            .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // At least module, ModuleData and a file name are required. "Native/ModuleData/x.xml"
        // passes and "Native/x.xml" does not. Deeper nesting under ModuleData also passes.
        return parts.Length > 2
            && string.Equals(parts[1], "ModuleData", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Flag(XElement element, string attribute) =>
        string.Equals((string?)element.Attribute(attribute), "true",
            StringComparison.OrdinalIgnoreCase);
}
