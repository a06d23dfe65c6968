using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Core;
using JalleDex.Core.Localization;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// All setup knowledge in one place: which add-on mods count, where their copies are looked for,
/// whether the game build and the module are usable, and the load order to launch with.
/// </summary>
public static class JalleDexSetup
{
    // The mods' home. One link to that page, with its own name on it, is what the setup places behind every RTS mod: a link per
    // file would be dozens, and clicking it installs nothing.
    internal const string RtsCameraReleases = "https://github.com/example-modder/RTSCamera/releases";

    /// <summary>
    /// A flavour row has no workshop item, so its copies rank only by Modules folder versus
    /// workshop. Its module ids are the pack's donors plus any extra ids it also holds.
    /// </summary>
    private static JalleDexSetupMod Flavour(
        string id, string name, string description,
        string pack, string page, IReadOnlyList<string>? alsoHolds = null)
        => new(id, name, description
            , BannerlordModuleFolder.FlavourDonors(pack).Concat(alsoHolds ?? []).ToArray().AsReadOnly()
            , WorkshopId: null, SteamPage: null
            , WebPage: page
            , Required: false, null, null, null, pack);

    // Whether Harmony is selected to load before JalleDex and the Native modules it patches: before Native where Native is listed,
    // and before JalleDex where JalleDex is listed.
    public static bool HarmonySelected(IReadOnlyList<string> order)
    {
        // Each index keeps its first match only; a later duplicate entry is ignored.
        int harmony = -1;
        int native = -1;
        int jalleDex = -1;
        for (int i = 0; i < order.Count; i++)
        {
            if (harmony < 0 && string.Equals(order[i], "Bannerlord.Harmony", StringComparison.OrdinalIgnoreCase))
                harmony = i;
            else if (native < 0 && string.Equals(order[i], "Native", StringComparison.OrdinalIgnoreCase))
                native = i;
            else if (jalleDex < 0 && string.Equals(order[i], "JalleDex", StringComparison.OrdinalIgnoreCase))
                jalleDex = i;
        }
        // Harmony must be listed. A missing Native or JalleDex puts no bound on it:
        // ["Bannerlord.Harmony", "JalleDex"] passes, ["Native", "Bannerlord.Harmony"] fails.
        return harmony >= 0 && (native < 0 || harmony < native) && (jalleDex < 0 || harmony < jalleDex);
    }

    /// <summary>
    /// True only when all four are listed in this relative order, with other ids allowed between
    /// them.
    /// </summary>
    public static bool NativeModulesSelected(IReadOnlyList<string> order)
    {
        int Index(string id)
        {
            for (int i = 0; i < order.Count; i++)
                if (string.Equals(order[i], id, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
        int native = Index("Native"), core = Index("SandBoxCore"), battle = Index("CustomBattle"), module = Index("JalleDex");
        // Each index must exceed the one before, and native is at least 0, so a missing id (-1)
        // always fails the chain.
        return native >= 0 && core > native && battle > core && module > battle;
    }

    /// The load order to launch with: the read order, extended to the base-game modules where it lacks them, and with Harmony first when
    /// the build needs it — wherever the user had it, since a stray placement loads Delayed and takes every patch past the point code
    /// patches run at (BL157).
    public static IReadOnlyList<string> ForLaunch(IReadOnlyList<string> order, bool harmonyInstalled)
    {
        string[] core = ["Native", "SandBoxCore", "CustomBattle"];
        var list = order.ToList();
        // A missing JalleDex also fails this test, so the three base modules are moved to the
        // front even when they were already in order.
        if (!NativeModulesSelected(list))
        {
            // Every copy of the base modules is removed before reinserting, so none is listed
            // twice. ["JalleDex", "Native"] becomes ["Native", "SandBoxCore", "CustomBattle",
            // "JalleDex"].
            list.RemoveAll(id => core.Contains(id, StringComparer.OrdinalIgnoreCase));
            list.InsertRange(0, core);
        }
        // This runs after the base modules are placed, so inserting at 0 puts Harmony ahead of
        // them. Every listed copy is dropped and one is put back if any was listed or it is
        // installed.
        if (list.RemoveAll(id => string.Equals(id, "Bannerlord.Harmony", StringComparison.OrdinalIgnoreCase)) > 0 | harmonyInstalled)
            list.Insert(0, "Bannerlord.Harmony");
        return list;
    }

    public static bool JalleDexModuleInstalled(string bannerlord)
        => !string.IsNullOrWhiteSpace(bannerlord)
            && JalleDexModuleLocation.Find(bannerlord) is { } location
            && WholeModule(location, bannerlord);

    // Every complete copy of the module, in the order the game reads them: the one the setup places first, and the campaign's own
    // copy — a manual install beside a workshop one. Null when there is no module at all, or its only copies are unreadable.
    public static JalleDexModuleCopy? JalleDexModule(string bannerlord)
    {
        if (string.IsNullOrWhiteSpace(bannerlord))
            return null;
        var locations = JalleDexModuleLocation.Copies(bannerlord);
        // Only the copy read first decides. A complete later copy does not rescue an incomplete
        // first one.
        if (locations.Count == 0 || !WholeModule(locations[0], bannerlord))
            return null;
        return new JalleDexModuleCopy(
            locations[0],
            !string.Equals(locations[0], JalleDexModuleLocation.InModules(bannerlord), StringComparison.OrdinalIgnoreCase),
            locations.Skip(1).ToList().AsReadOnly(),
            JalleDexModuleLocation.Version(locations[0]));
    }

    // The one test a version note goes by: the same note the setup's panel names.
    public static bool SameVersion(JalleDexModuleCopy module, string appVersion)
        => module.Version is null || appVersion.Length == 0 || string.Equals(module.Version, appVersion, StringComparison.Ordinal);

    // How a module copy's version lines up against the app's.
    public static ModuleVersionGap VersionGap(JalleDexModuleCopy? module, string appVersion)
        => module is null || SameVersion(module, appVersion)
            ? ModuleVersionGap.None
            : JalleDex.Core.HostVersion.Compare(module.Version, appVersion) switch
            {
                > 0 => ModuleVersionGap.ModuleNewer,
                < 0 => ModuleVersionGap.ModuleOlder,
                _ => ModuleVersionGap.Unordered,
            };

    // What one module copy's row of the setup says, and whether that row is fine.
    public static (string Line, bool Ok) ModuleLine(JalleDexModuleCopy? module, string appVersion, string? language = null)
    {
        var text = DomainText.For("Setup", language);

        if (module is null)
            return (text.Literal("JalleDex module — missing. Extract the matching JalleDex module download into Bannerlord's Modules folder."), false);

        // Any version gap is reported before where the copy came from.
        return VersionGap(module, appVersion) switch
        {
            ModuleVersionGap.ModuleNewer
                => (text.Interpolated($"JalleDex module — version {module.Version}, newer than this app ({appVersion}). Update the app from battlecompanion.example."), false),
            ModuleVersionGap.ModuleOlder
                => (text.Interpolated($"JalleDex module — version {module.Version}, older than this app ({appVersion}). Update the module from battlecompanion.example."), false),
            ModuleVersionGap.Unordered
                => (text.Interpolated($"JalleDex module — version {module.Version}, and this app is {appVersion}. Install the same version of both."), false),
            _ when module.FromWorkshop => (text.Literal("JalleDex module — installed from the Steam Workshop."), true),
            _ => (
                module.Unused.Count > 0
                    ? text.Literal("JalleDex module — installed in Bannerlord's Modules folder, which Bannerlord loads instead of your Steam Workshop copy.")
                    : text.Literal("JalleDex module — installed in Bannerlord."),
                true),
        };
    }

    // The sentence about one module copy's version that both tools report: the launcher's warning above a build that cannot line it
    // up, the setup's panel beside the rest, so the reason the build stops is the same wherever it meets the player. Null where
    // the copies agree or the module is not readable at all — missing is the other line's part.
    public static string? VersionWarning(JalleDexModuleCopy? module, string appVersion, string? language = null)
        => VersionGap(module, appVersion) switch
        {
            ModuleVersionGap.ModuleNewer => DomainText.For("Setup", language).Interpolated($"JalleDex's Bannerlord module is version {module!.Version}, newer than this app ({appVersion}). Update the app from battlecompanion.example: until both are the same version, a battle may not stage or be written back as it should."),
            ModuleVersionGap.ModuleOlder => DomainText.For("Setup", language).Interpolated($"JalleDex's Bannerlord module is version {module!.Version}, older than this app ({appVersion}). Update the module from battlecompanion.example: until both are the same version, a battle may not stage or be written back as it should."),
            ModuleVersionGap.Unordered => DomainText.For("Setup", language).Interpolated($"JalleDex's Bannerlord module is version {module!.Version}, and this app is {appVersion}. Install the same version of both: a battle may not stage or be written back as it should."),
            _ => null,
        };

    // The one sentence about a Bannerlord the app does not support that both tools report: null where the build supports the game,
    // and where the game could not be asked — its version is another row's business.
    public static string? GameWarning(Version? game, string? language = null)
    {
        if (game is null || ModuleBuilds.Supports(game))
            return null;
        var builds = SupportedGames.BannerlordBuilds;
        // The sentence needs at least two supported builds and names only the first two.
        return DomainText.For("Setup", language).Interpolated($"Bannerlord {GameVersionLabels.Shown(game)} is not a supported version. JalleDex supports Bannerlord {builds[0]} and {builds[1]}: on any other version, a battle may fail.");
    }

    // Whether the folder is a complete JalleDex module: a SubModule.xml naming it with a readable version, and the DLLs that file
    // lists present in its bin folder.
    private static bool WholeModule(string? folder, string bannerlord)
    {
        if (folder is null)
            return false;
        try
        {
            // A DTD is refused and surfaces as an XmlException, which counts the folder as not the
            // module.
            using var reader = XmlReader.Create(Path.Combine(folder, "SubModule.xml")
                , new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var subModule = XDocument.Load(reader).Root;
            var version = (string?)subModule?.Element("Version")?.Attribute("value");
            // The loader drops a SubModule.xml whose id or version it cannot parse, and an id other than JalleDex names a module it
            // never reaches: neither counts as the module, whatever DLLs the folder holds.
            if (subModule?.Name != "Module"
                || (string?)subModule.Element("Id")?.Attribute("value") != "JalleDex"
                || version is null || !version.StartsWith("v", StringComparison.Ordinal)
                || !Version.TryParse(version[1..], out var reported) || reported.Build < 0)
                return false;

            var bin = Path.Combine(folder, "bin", "Win64_Shipping_Client");
            // A SubModule entry without a DLLName yields null, which matches neither DLL name
            // below.
            var entries = (subModule.Element("SubModules")?.Elements("SubModule")
                .Select(subModule => (string?)subModule.Element("DLLName")?.Attribute("value")) ?? [])
                .ToList();
            // Listing JalleDex.dll means the per-build layout. It also needs JalleDex.Core.dll
            // and a JalleDex.Module.v*.dll that ModuleBuilds.Choose accepts for the installed
            // game's build.
            if (entries.Contains("JalleDex.dll"))
                return File.Exists(Path.Combine(bin, "JalleDex.dll")) && File.Exists(Path.Combine(bin, "JalleDex.Core.dll"))
                    && ModuleBuilds.Choose(BannerlordGame(bannerlord),
                        (from file in Directory.EnumerateFiles(bin, "JalleDex.Module.v*.dll") select ModuleBuilds.GameOf(Path.GetFileName(file))).OfType<Version>()) is not null;
            // Otherwise only the single JalleDex.Module.dll layout counts, and it must be both
            // listed and present.
            return entries.Contains("JalleDex.Module.dll") && File.Exists(Path.Combine(bin, "JalleDex.Module.dll"));
        }
        catch (Exception ex) when (Unreadable(ex) || ex is XmlException)
        {
            // A missing SubModule.xml or bin folder arrives here as an IOException.
            return false;
        }
    }

    public static JalleDexSetupSnapshot Find(string bannerlord, IEnumerable<string>? libraries = null)
    {
        var installed = new Dictionary<string, List<JalleDexSetupInstall>>(StringComparer.OrdinalIgnoreCase);
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var install in Roots(bannerlord, libraries ?? []))
        {
            var (directory, workshop) = install;
            // Roots can repeat, for example a library given both directly and through the game's
            // path. Each is scanned once, compared case-insensitively.
            if (!roots.Add(directory))
                continue;
            foreach (var folder in Directories(directory))
            {
                // A workshop item's folder name is its item id, used below to rank the copies.
                var item = workshop ? Path.GetFileName(folder) : null;
                ReadInstall(folder, item, installed);
                // One level down too: a workshop item may hold the module in a folder of its own.
                if (workshop)
                    foreach (var nested in Directories(folder))
                        ReadInstall(nested, item, installed);
            }
        }

        var statuses = Mods.Select(mod =>
        {
            // A folder found under two of the mod's ids is counted once.
            var copies = mod.ModuleIds
                .SelectMany(id => installed.GetValueOrDefault(id) ?? Enumerable.Empty<JalleDexSetupInstall>())
                .DistinctBy(copy => copy.Folder, StringComparer.OrdinalIgnoreCase)
                .OrderBy(copy => !copy.FromWorkshop
                    ? 0
                    : string.Equals(copy.WorkshopItem, mod.WorkshopId, StringComparison.Ordinal)
                        ? 1
                        : 2)
                .ToList();

            // The first copy ranked is the one used; the rest are reported as extras.
            return new JalleDexSetupModStatus(mod, copies.FirstOrDefault(), copies.Skip(1).ToList().AsReadOnly());
        }).ToArray();

        return new JalleDexSetupSnapshot(Array.AsReadOnly(statuses));
    }

    private static JalleDexSetupMod Workshop(
        string id, string name, string description, string moduleId, string workshopId, bool required = false, EquipmentEra? era = null, string? minimumVersion = null)
        => new(id, name, description, [moduleId], workshopId,
            "steam://url/CommunityFilePage/" + workshopId,
            "https://steamcommunity.com/sharedfiles/filedetails/?id=" + workshopId,
            required, era, minimumVersion);

    // Nexus Mods is not where an armoury can be downloaded without an account and a browser's session, so the row names the file.
    private static JalleDexSetupMod BensArmory()
        => new("bens-armory", "Ben's Ultimate Armory",
            "1168 horse covers and 1380 full plate. Download it from Nexus Mods, then install it from the download here.",
            ["Ben's Armory"],
            WorkshopId: "3769870741",
            SteamPage: null,
            WebPage: "https://www.nexusmods.com/mountandblade2bannerlord/mods/12219?tab=files&file_id=74544",
            Required: false,
            Era: EquipmentEra.Renaissance);

    private static JalleDexSetupMod RtsRelease(string id, string name, string description, string moduleId, string workshopId)
        => new(id, name, description, [moduleId], workshopId, SteamPage: null, WebPage: RtsCameraReleases, Required: false);

    // The installed game's build, read from the singleplayer version in its Version.xml. Null when the folder holds no readable
    // Version.xml: a path that is not the game is already named separately.
    public static Version? BannerlordGame(string? bannerlord)
    {
        if (string.IsNullOrWhiteSpace(bannerlord))
            return null;

        try
        {
            using var stream = File.OpenRead(Path.Combine(bannerlord, "bin", "Win64_Shipping_Client", "Version.xml"));
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var shown = (string?)XDocument.Load(reader).Root?.Element("Singleplayer")?.Attribute("Value");
            // The pattern needs a "v" and at least one more character before parsing. "v1.2.3"
            // gives 1.2.3, while a two-part version is rejected like an unreadable one.
            return shown is ['v', _, ..] && Version.TryParse(shown[1..], out var build) && build.Build >= 0
                ? build : null;
        }
        catch (Exception ex) when (Unreadable(ex) || ex is XmlException)
        {
            return null;
        }
    }

    internal static IReadOnlyList<(string Directory, bool Workshop)> Roots(
        string bannerlord,
        IEnumerable<string> libraries)
    {
        var roots = new List<(string, bool)>();
        if (!string.IsNullOrWhiteSpace(bannerlord))
        {
            try
            {
                // Each failing step drops only the root it would have added.
                var install = Path.GetFullPath(bannerlord);
                roots.Add((Path.Combine(install, "Modules"), false));

                // The trim keeps a trailing separator from making the parent the install itself.
                // "D:\Steam\steamapps\common\Game\" gives common "...\common" and parent
                // "...\steamapps".
                var common = Path.GetDirectoryName(install.TrimEnd('\\', '/'));
                var parent = common is null ? null : Path.GetDirectoryName(common);
                // A workshop root is added only when the game sits two levels under a folder named
                // steamapps.
                if (parent is not null && string.Equals(Path.GetFileName(parent), "steamapps", StringComparison.OrdinalIgnoreCase))
                    roots.Add((WorkshopRoot(parent), true));
            }
            catch (Exception ex) when (Unreadable(ex))
            {
            }
        }

        foreach (var library in libraries)
        {
            if (string.IsNullOrWhiteSpace(library))
                continue;

            try
            {
                // Each library is taken as a Steam library root holding its own steamapps folder.
                roots.Add((WorkshopRoot(Path.Combine(Path.GetFullPath(library), "steamapps")), true));
            }
            catch (Exception ex) when (Unreadable(ex))
            {
            }
        }

        return roots;
    }

    private static string WorkshopRoot(string steamapps)
        => Path.Combine(steamapps, "workshop", "content", 261550.ToString(CultureInfo.InvariantCulture));

    internal static string[] Directories(string folder)
    {
        try
        {
            var directories = Directory.GetDirectories(folder);
            // Sorting fixes the scan order, so which copy wins a ranking tie does not depend on
            // the file system's listing order.
            Array.Sort(directories, StringComparer.OrdinalIgnoreCase);
            return directories;
        }
        catch (Exception ex) when (Unreadable(ex))
        {
            // An unreadable or missing folder is treated as empty.
            return [];
        }
    }

    private static void ReadInstall(
        string folder,
        string? workshopItem,
        Dictionary<string, List<JalleDexSetupInstall>> installed)
    {
        try
        {
            using var reader = XmlReader.Create(Path.Combine(folder, "SubModule.xml"), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });

            var submodule = XDocument.Load(reader).Root;
            if (submodule?.Name != "Module")
                return;

            // The module's own id, whatever its folder is called.
            var id = (string?)submodule.Element("Id")?.Attribute("value");
            // Only modules whose id belongs to one of the listed mods are recorded, matched
            // case-insensitively.
            if (id is null || !Mods.Any(mod => mod.ModuleIds.Contains(id, StringComparer.OrdinalIgnoreCase)))
                return;

            if (!installed.TryGetValue(id, out var copies))
                installed.Add(id, copies = []);

            copies.Add(new JalleDexSetupInstall(
                folder,
                id,
                (string?)submodule.Element("Version")?.Attribute("value") ?? string.Empty,
                workshopItem is not null,
                workshopItem));
        }
        catch (Exception ex) when (Unreadable(ex) || ex is XmlException)
        {
        }
    }

    /// <summary>
    /// These cover missing files and folders, denied access and malformed paths.
    /// FileNotFoundException, DirectoryNotFoundException and PathTooLongException are all
    /// IOExceptions.
    /// </summary>
    internal static bool Unreadable(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException;

    /// <summary>
    /// Find reports its statuses in this order.
    /// </summary>
    public static IReadOnlyList<JalleDexSetupMod> Mods { get; } = Array.AsReadOnly(
    [
        Workshop("harmony", "Harmony", "Required by JalleDex. Enable Harmony in Bannerlord's launcher before JalleDex.", "Bannerlord.Harmony", "2859188632", required: true, minimumVersion: "2.4.2"),
        Workshop("dismemberment-plus", "Dismemberment (Plus)", "Optional dismemberment support, including JalleDex's Decapitation = Death option.", "DismembermentPlus", "2875093027"),
        RtsRelease("rts-camera", "RTS Camera", "Optional battle camera. Install together with RTS Command System.", "RTSCamera", "3747725551"),
        RtsRelease("rts-command", "RTS Command System", "Optional battle commands. Install together with RTS Camera.", "RTSCamera.CommandSystem", "3747771970"),
        new(
            "rbm",
            "Realistic Battle Mod (RBM)",
            "Optional armour, damage and battle AI. Free from RBM's public releases; install it under RBM CULTURE PACKS in chapter IV.",
            ["RBM"],
            WorkshopId: null,
            SteamPage: null,
            WebPage: "https://www.patreon.com/collection/1912737?view=expanded",
            Required: false),
        new(
            "vlandian-tournament-lances",
            "Vlandian Knight's Lances Redux",
            "Optional Vlandian tournament lances. Download version 1.3.3 from Nexus, then prepare the original ZIP below. Requires War Sails.",
            ["VlandianKnightsLancesRedux"],
            WorkshopId: null,
            SteamPage: null,
            WebPage: "https://www.nexusmods.com/mountandblade2bannerlord/mods/6526?tab=files&file_id=53822",
            Required: false,
            MinimumVersion: "1.3.3"),
        new(
            "xiiic-armory",
            "XIIIc Armory",
            "1259 reinforced mail. Download it from Nexus Mods, then install it from the download here.",
            ["XIIIc Armory"],
            WorkshopId: null,
            SteamPage: null,
            WebPage: "https://www.nexusmods.com/mountandblade2bannerlord/mods/5608",
            Required: false,
            Era: EquipmentEra.Transitional),
        BensArmory(),
        Flavour(
            "eoe-flavour", "EOE Flavour Pack",
            "Kits for every era. Download the EOE Flavour Pack and its Weaponry and Shields Addon from Nexus Mods, then install both here.",
            "JalleDexFlavourEOE", "https://www.nexusmods.com/mountandblade2bannerlord/mods/7465"),
        Flavour(
            "swadian-armoury", "Swadian Armoury",
            "Kits for the late eras' troops. Download it from Nexus Mods, then install it here.",
            "JalleDexFlavourSwadian", "https://www.nexusmods.com/mountandblade2bannerlord/mods/2349"),
        Flavour(
            "burning-empires", "Burning Empires",
            "Kits, war elephants, and its battlefields, arenas and castles. Download it from Nexus Mods, then install it here.",
            "JalleDexFlavourBurningEmpires", "https://www.nexusmods.com/mountandblade2bannerlord/mods/7750?tab=files&file_id=66762",
            alsoHolds: BannerlordModuleFolder.FlavourDonors("JalleDexWarElephants")),
    ]);
}
