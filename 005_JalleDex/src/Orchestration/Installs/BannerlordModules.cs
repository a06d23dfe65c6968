using System.Xml.Linq;
using JalleDex.Core;
using JalleDex.Orchestration;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// Works out which modules the install keeps enabled in the Bannerlord launcher, in
/// the order they must load.
/// </summary>
public static class BannerlordModules
{
    /// <summary>The module id of this mod.</summary>
    public const string JalleDexModuleId = "JalleDex";

    /// <summary>The module id this mod was released under before.</summary>
    public const string LegacyOkanosBladeModuleId = "OkanosBlade";

    /// <summary>The fallback order when the launcher holds no list: the vanilla
    /// modules, then this one.</summary>
    private static readonly string[] Minimum = ["Native", "SandBoxCore", "CustomBattle", JalleDexModuleId,];

    /// <summary>
    /// Builds the final order from the part before the add-ons. Example: selected [Native, X, SrcA,
    /// JalleDex] and add-on Pack1 drawing on SrcA give [Native, X, JalleDex, Sandbox,
    /// StoryMode, SrcA, Pack1]. With no sources, the base modules are not added and the add-ons are
    /// simply appended.
    /// </summary>
    private static IReadOnlyList<string> WithCulturePackSources(
        IEnumerable<string> selected,
        List<string> addOns)
    {
        var order = selected.ToList();
        // The packs' source modules go after the base game modules, ahead of the
        // packs themselves.
        var sources = addOns
            .SelectMany(BannerlordModuleFolder.CulturePackSources)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (sources.Count > 0)
        {
            // A source already in the selection is removed first so it moves behind the base
            // modules instead of keeping its earlier place. A base module that is already present
            // keeps its place, and a missing one goes at the end.
            order.RemoveAll(id => sources.Contains(id, StringComparer.OrdinalIgnoreCase));
            foreach (var id in new[]
                     {
                         "Native", "SandBoxCore", "CustomBattle", "Sandbox", "StoryMode",
                     }.Concat(sources))
            {
                if (!order.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    order.Add(id);
                }
            }
        }

        // The add-ons load last, after what they draw on.
        order.AddRange(addOns);
        return order;
    }

    /// <summary>Whether <paramref name="id"/> names <paramref name="moduleId"/>,
    /// ignoring case.</summary>
    private static bool Is(string id, string moduleId)
        => string.Equals(id, moduleId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the module is one of the conversions or weapon packs the
    /// install draws its content from; those stay off.</summary>
    private static bool IsSourceModule(string id)
        => BannerlordModuleFolder.ShokuhoModules.Contains(id, StringComparer.OrdinalIgnoreCase)
           || BannerlordModuleFolder.RoyalWeaponSourceModules.Contains(id, StringComparer.OrdinalIgnoreCase);

    // -- reading the launcher's own memory ---------------------------------------

    /// <summary>Where the launcher keeps which modules are switched on, and in what
    /// order.</summary>
    public static string LauncherDataPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Mount and Blade II Bannerlord", "Configs", "LauncherData.xml");

    /// <summary>The module order to launch with: the launcher's selection without
    /// the add-ons, the folded-in and the source modules, with <c>JalleDex</c>
    /// added when missing, followed by the chosen add-ons and the sources they need;
    /// when the launcher holds no list, <see cref="Minimum"/> plus the add-ons.</summary>
    /// <param name="launcherDataPath">The launcher's save
    /// (<see cref="LauncherDataPath"/>), or any stand-in for it.</param>
    /// <param name="addOns">Which of the known add-ons to load; when null there are
    /// none.</param>
    /// <param name="launcherPart">Adjusts the part of the order that comes before the
    /// add-ons; when it returns null that part stays as it is.</param>
    public static BannerlordModuleOrder Order(
        string? launcherDataPath = null,
        IReadOnlyCollection<string>? addOns = null,
        Func<IReadOnlyList<string>, IReadOnlyList<string>>? launcherPart = null)
    {
        var launcher = Selected(launcherDataPath ?? LauncherDataPath);
        // The add-ons follow the order of BannerlordModuleFolder.AddOns, not the caller's order.
        // Ids outside that list are dropped, repeats collapse, and a null addOns yields none.
        var load = BannerlordModuleFolder.AddOns.Where(id => addOns?.Contains(id, StringComparer.OrdinalIgnoreCase) == true).ToList();
        if (launcher.Count == 0)
        {
            return new BannerlordModuleOrder(
                WithCulturePackSources(launcherPart?.Invoke(Minimum) ?? Minimum, load),
                FromLauncher: false,
                AddedJalleDex: false);
        }

        // These reports are read from the launcher list before the removal below empties those
        // entries out of it.
        var switchedOff = launcher.Where(id => BannerlordModuleFolder.AddOns.Contains(id, StringComparer.OrdinalIgnoreCase) && !load.Contains(id, StringComparer.OrdinalIgnoreCase)).ToList();
        var foldedIn = launcher.Where(id => Is(id, "RealisticBattleSounds")).ToList();
        var neverLoaded = launcher.Where(IsSourceModule).ToList();
        // When a Burning Empires source module is on, the add-ons that flavour it
        // stay off.
        var blockedByBurningEmpires = launcher.Any(BannerlordModuleFolder.IsBurningEmpiresSource)
            ? load.Where(BannerlordModuleFolder.IsBurningEmpiresFlavour).ToArray()
            : Array.Empty<string>();
        // The blocked list is taken from load before this removal, so it still names what was left
        // out.
        load.RemoveAll(id => blockedByBurningEmpires.Contains(id));
        launcher.RemoveAll(id => BannerlordModuleFolder.AddOns.Contains(id, StringComparer.OrdinalIgnoreCase) || Is(id, "RealisticBattleSounds") || IsSourceModule(id));
        // This is checked after the removal, and JalleDex goes at the end of the launcher part.
        // launcherPart then sees the list with it already added.
        var addedJalleDex = !launcher.Contains(JalleDexModuleId, StringComparer.OrdinalIgnoreCase);
        if (addedJalleDex)
        {
            launcher.Add(JalleDexModuleId);
        }

        // launcherPart receives the same list instance; a null return keeps it unchanged.
        return new BannerlordModuleOrder(
            WithCulturePackSources(launcherPart?.Invoke(launcher) ?? launcher, load),
            FromLauncher: true,
            addedJalleDex)
        {
            SwitchedOff = switchedOff,
            FoldedIn = foldedIn,
            NeverLoaded = neverLoaded,
            BlockedByBurningEmpires = blockedByBurningEmpires,
        };
    }

    /// <summary>The module ids the launcher is set to start the game with, in the
    /// launcher's own order; empty when the launcher's save is missing, unreadable,
    /// or holds no list.</summary>
    /// <param name="launcherDataPath">The launcher's save
    /// (<see cref="LauncherDataPath"/>), or any stand-in for it.</param>
    public static List<string> Selected(string launcherDataPath)
    {
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        XDocument document;
        try
        {
            if (!File.Exists(launcherDataPath))
            {
                return ids;
            }
            document = XDocument.Load(launcherDataPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // A launcher file is produced by another program; an unreadable one is
            // not a reason to stop the build.
            return ids;
        }

        var mods = document.Root?
            .Element("SingleplayerData")?
            .Element("ModDatas");
        if (mods is null)
        {
            return ids;
        }
        // Ids keep file order. Only entries whose trimmed IsSelected reads "true" in any case
        // count. A repeated id, compared without case, keeps its first place.
        foreach (var entry in mods.Elements("UserModData"))
        {
            var id = entry.Element("Id")?.Value?.Trim();
            var selected = entry.Element("IsSelected")?.Value?.Trim();
            if (!string.IsNullOrEmpty(id) && string.Equals(selected, "true", StringComparison.OrdinalIgnoreCase) && seen.Add(id))
            {
                ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>The launch arguments for a single-player game loading
    /// <paramref name="moduleIds"/>, as a <c>_MODULES_</c> list joined with
    /// <c>*</c>, which is how the launcher writes it.</summary>
    /// <param name="moduleIds">The modules the game should load, in load order.</param>
    public static string CommandLine(IReadOnlyList<string> moduleIds)
    {
        // Example: [Native, JalleDex] gives "/singleplayer
        // _MODULES_*Native*JalleDex*_MODULES_", and an empty list gives "/singleplayer
        // _MODULES_*_MODULES_". Null, blank and '*'-bearing ids are skipped, since a '*' would
        // split one id into two.
        var list = new System.Text.StringBuilder("/singleplayer _MODULES_");
        foreach (var id in moduleIds)
        {
            var clean = (id ?? "").Trim();
            if (clean.Length > 0 && clean.IndexOf('*') < 0)
            {
                list.Append('*').Append(clean);
            }
        }
        return list.Append("*_MODULES_").ToString();
    }

    /// <summary>Whether <paramref name="moduleId"/> is installed under
    /// <paramref name="bannerlordRoot"/>.</summary>
    /// <param name="bannerlordRoot">The game folder (contains <c>Modules\</c>).</param>
    /// <param name="moduleId">The folder name under <c>Modules\</c>.</param>
    public static bool IsInstalled(string bannerlordRoot, string moduleId)
    {
        try
        {
            // A malformed root or module id counts as not installed rather than throwing.
            return !string.IsNullOrWhiteSpace(bannerlordRoot)
                   && File.Exists(Path.Combine(bannerlordRoot, "Modules", moduleId, "SubModule.xml"));
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
