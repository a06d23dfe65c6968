using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// The module copies found in the game's module folders and in workshop folders. A copy made for a
/// different game release can be set aside by renaming its manifest (<c>SubModule.xml</c>), which is what
/// the game reads to know a folder is a module, and put back later by renaming it again. No other file is
/// touched.
/// </summary>
public static class ModuleCopies
{
    /// <summary>What the manifest is renamed to while set aside.</summary>
    public const string SetAsideName = "SubModule.xml.jalledex-set-aside";

    private const string Manifest = "SubModule.xml";

    /// <summary>
    /// One lock for both renaming directions, so a set-aside and a put-back in this process never
    /// rename manifests at the same time.
    /// </summary>
    private static readonly object Gate = new();

    // The game's own modules and the modules this installer puts there itself: never set aside.
    private static readonly HashSet<string> NeverSetAside = new(StringComparer.OrdinalIgnoreCase)
    {
        "Native", "Multiplayer", "SandBoxCore", "Sandbox", "CustomBattle", "StoryMode", "NavalDLC",
        "BirthAndDeath", "FastMode",
        "Bannerlord.Harmony", "JalleDex", "ShogunsBlade", "KingsArms", "JalleDexLateCultures",
        "JalleDexEditor", "ShogunsBladeEditor",
        "JalleDexFlavourEOE", "JalleDexFlavourSwadian", "JalleDexFlavourBurningEmpires",
        "JalleDexWarElephants", "ShogunsBladeShogunate", "ShogunsBladeShogunateEditor", "JalleDexRBM",
    };

    /// <summary>Whether a manifest's <c>&lt;DependedModule Id="Native" DependentVersion="vX.Y.Z.W" /></c>
    /// field is for the game at <paramref name="game"/>: the same major and minor.</summary>
    public static bool MadeForGame(Version madeFor, Version game) =>
        madeFor != null && madeFor.Major == game.Major && madeFor.Minor == game.Minor;

    /// <summary>The copies of the modules in <paramref name="ids"/> that would be loaded in place of a copy
    /// made for this game, each with the copy that loads once they are set aside.
    /// <paramref name="libraries"/> are the Steam libraries the game was found in.</summary>
    public static IReadOnlyList<ModuleCopySetAside> ToSetAside(string bannerlord, IEnumerable<string> libraries,
        IEnumerable<string> ids, Version game)
    {
        if (game == null || string.IsNullOrWhiteSpace(bannerlord)) return Array.Empty<ModuleCopySetAside>();
        // Modules in NeverSetAside are dropped before grouping, so none of their copies can appear
        // in the result.
        var wanted = ids.Where(id => !NeverSetAside.Contains(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new List<ModuleCopySetAside>();
        // Copies keeps the order the roots are walked, and grouping keeps that order inside each
        // group, so each group's first copy is the one that loads.
        foreach (var copies in Copies(bannerlord, libraries).Where(copy => wanted.Contains(copy.ModuleId))
                     .GroupBy(copy => copy.ModuleId, StringComparer.OrdinalIgnoreCase))
        {
            // A group is never empty, so Loading's inOrder[0] always exists here.
            var (loads, leavesOut) = Loading(copies.ToList(), game);
            result.AddRange(leavesOut.Select(copy => new ModuleCopySetAside(copy, loads)));
        }
        return result;
    }

    /// <summary>Which copy of a module loads, in <paramref name="inOrder"/>, and which copies before it have
    /// to be set aside for that: the first packed copy made for this game loads, unless the first copy is
    /// already made for this game, has no known game, or comes from the workshop. With no copy made for this
    /// game, or with a workshop copy or one of unknown game in front of it, the first copy stays the one that
    /// loads and nothing is set aside.</summary>
    public static (ModuleCopy Loads, IReadOnlyList<ModuleCopy> LeavesOut) Loading(IReadOnlyList<ModuleCopy> inOrder,
        Version game)
    {
        // inOrder must hold at least one copy; an empty list throws.
        var first = inOrder[0];
        if (game == null || first.FromWorkshop || first.MadeFor == null || MadeForGame(first.MadeFor, game))
            return (first, Array.Empty<ModuleCopy>());
        var instead = inOrder.FirstOrDefault(copy => MadeForGame(copy.MadeFor, game));
        if (instead == null) return (first, Array.Empty<ModuleCopy>());
        var leftOut = inOrder.TakeWhile(copy => !ReferenceEquals(copy, instead)).ToList();
        // Only packed copies of a known release are ever renamed; one workshop or unknown copy in
        // front cancels the whole swap.
        if (leftOut.Any(copy => copy.FromWorkshop || copy.MadeFor == null)) return (first, Array.Empty<ModuleCopy>());
        return (instead, leftOut.AsReadOnly());
    }

    /// <summary>Whether a manifest's <c>&lt;DependedModule Id="Native" DependentVersion="vX.Y.Z.W" /></c>
    /// field is for a later release of the same game.</summary>
    public static bool MadeForNewer(Version madeFor, Version game) =>
        madeFor != null && (madeFor.Major > game.Major || madeFor.Major == game.Major && madeFor.Minor > game.Minor);

    /// <summary>The modules that have to be left out: one not in <see cref="NeverSetAside"/> whose first
    /// copy is made for a newer release, and ones that need such a module through their
    /// <c>&lt;DependedModules&gt;</c> (<see cref="ModuleCopy.Needs"/>), each with the name of the module it
    /// needs. <paramref name="ids"/> are in load order, and so is the result.</summary>
    public static IReadOnlyList<ModuleLeftOut> ToLeaveOut(string bannerlord, IEnumerable<string> libraries,
        IReadOnlyList<string> ids, Version game)
    {
        if (game == null || string.IsNullOrWhiteSpace(bannerlord)) return Array.Empty<ModuleLeftOut>();
        var packed = new Dictionary<string, ModuleCopy>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first copy found per id, the one that loads.
        foreach (var copy in Copies(bannerlord, libraries))
            packed.TryAdd(copy.ModuleId, copy);
        var leftOut = new Dictionary<string, ModuleLeftOut>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
            if (!NeverSetAside.Contains(id) && packed.TryGetValue(id, out var copy) && MadeForNewer(copy.MadeFor, game))
                leftOut[id] = new ModuleLeftOut(copy, null);
        bool grew;
        // Repeats until a pass adds nothing, because a module can need one that only gets left out
        // later in the same pass. Each pass that repeats adds at least one id, so the loop ends.
        do
        {
            grew = false;
            foreach (var id in ids)
            {
                if (leftOut.ContainsKey(id) || NeverLeftOut(id) || !packed.TryGetValue(id, out var copy)) continue;
                // The first needed module already left out, in manifest order; the recorded name
                // is that module's, not the seed's.
                var need = copy.Needs.FirstOrDefault(need => leftOut.ContainsKey(need));
                if (need == null) continue;
                leftOut[id] = new ModuleLeftOut(copy, leftOut[need].Copy.Name);
                grew = true;
            }
        } while (grew);
        // Follows the order of ids; an id listed twice appears twice.
        return ids.Where(leftOut.ContainsKey).Select(id => leftOut[id]).ToList();
    }

    /// <summary>Whether a module is never left out for what it needs: every one of
    /// <see cref="NeverSetAside"/> except the build's own modules after the first.</summary>
    private static bool NeverLeftOut(string id) => NeverSetAside.Contains(id) &&
                                                   !OwnModuleManifests.Ids.Skip(1).Contains(id,
                                                       StringComparer.OrdinalIgnoreCase);

    /// <summary>Renames the manifest on disk; null on success or an exception's message. Checks nothing
    /// itself, so the caller works that out (<see cref="ToSetAside"/>).</summary>
    public static string SetAside(ModuleCopy copy)
    {
        lock (Gate)
        {
            try
            {
                // File.Move does not overwrite, so this fails if a set-aside file already exists.
                // Failures that Unreadable accepts become the message; any other failure
                // propagates.
                File.Move(Path.Combine(copy.Folder, Manifest), Path.Combine(copy.Folder, SetAsideName));
                return null;
            }
            catch (Exception exception) when (JalleDexSetup.Unreadable(exception))
            {
                return exception.Message;
            }
        }
    }

    /// <summary>Puts every set-aside manifest back where it was; one result per folder (null on success or
    /// an exception's message).</summary>
    public static IReadOnlyList<ModuleCopyPutBack> PutBack(string bannerlord, IEnumerable<string> libraries)
    {
        lock (Gate)
        {
            var results = new List<ModuleCopyPutBack>();
            foreach (var folder in Folders(bannerlord, libraries).Select(folder => folder.Folder))
            {
                var set = Path.Combine(folder, SetAsideName);
                // Folders with nothing set aside give no result.
                if (!File.Exists(set)) continue;
                // Falls back to the folder name when the set-aside manifest cannot be read.
                var name = Read(folder, SetAsideName, false)?.Name ?? Path.GetFileName(folder);
                try
                {
                    // Fails if a manifest is already in the folder; the set-aside file then stays
                    // and the message is reported.
                    File.Move(set, Path.Combine(folder, Manifest));
                    results.Add(new ModuleCopyPutBack(name, set, null));
                }
                catch (Exception exception) when (JalleDexSetup.Unreadable(exception))
                {
                    results.Add(new ModuleCopyPutBack(name, set, exception.Message));
                }
            }
            return results;
        }
    }

    /// <summary>Whether any module copy is still set aside.</summary>
    public static bool AnySetAside(string bannerlord, IEnumerable<string> libraries) =>
        Folders(bannerlord, libraries).Any(folder => File.Exists(Path.Combine(folder.Folder, SetAsideName)));

    /// <summary>Every module copy under the roots <see cref="JalleDexSetup.Roots"/> gives for the game,
    /// each root once; folders whose manifest cannot be read are skipped.
    /// <paramref name="libraries"/> are the Steam libraries the game was found in.</summary>
    public static IReadOnlyList<ModuleCopy> Copies(string bannerlord, IEnumerable<string> libraries) =>
        Folders(bannerlord, libraries).Select(folder => Read(folder.Folder, Manifest, folder.FromWorkshop))
            .Where(copy => copy != null).Select(copy => copy).ToList();

    private static IEnumerable<(string Folder, bool FromWorkshop)> Folders(string bannerlord,
        IEnumerable<string> libraries)
    {
        // Roots are compared ignoring case, so a root given twice is walked once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (root, fromWorkshop) in JalleDexSetup.Roots(bannerlord, libraries ?? Array.Empty<string>()))
        {
            if (!seen.Add(root)) continue;
            // Lazy: every call walks the disk again, and AnySetAside stops at the first hit.
            foreach (var folder in JalleDexSetup.Directories(root)) yield return (folder, fromWorkshop);
        }
    }

    private static ModuleCopy Read(string folder, string file, bool fromWorkshop)
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(folder, file));
            // A manifest with a DTD throws XmlException and is skipped; nothing outside the file
            // is fetched.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            var root = XDocument.Load(reader).Root;
            var id = (string)root?.Element("Id")?.Attribute("value");
            // Only a Module root with a non-blank Id counts as a module.
            if (root?.Name != "Module" || string.IsNullOrWhiteSpace(id)) return null;
            var dependency = root.Element("DependedModules")?.Elements("DependedModule")
                .FirstOrDefault(dependency =>
                    string.Equals((string)dependency.Attribute("Id"), "Native", StringComparison.OrdinalIgnoreCase));
            var raw = (string)dependency?.Attribute("DependentVersion");
            var madeFor = raw != null && raw.Length > 1 && raw[0] == 'v' &&
                Version.TryParse(raw[1..], out var parsed) && parsed.Build >= 0
                    ? parsed
                    : null;
            // Dependencies marked Optional="true" and ones without an Id are not needs.
            var needs = (root.Element("DependedModules")?.Elements("DependedModule") ?? Enumerable.Empty<XElement>())
                .Where(dependency => !string.Equals((string)dependency.Attribute("Optional"), "true",
                    StringComparison.OrdinalIgnoreCase))
                .Select(dependency => (string)dependency.Attribute("Id"))
                .Where(need => !string.IsNullOrWhiteSpace(need)).Select(need => need).ToList();
            // Name falls back to the id when blank, and Version to empty.
            return new ModuleCopy(folder, id, string.IsNullOrWhiteSpace((string)root.Element("Name")?.Attribute("value")) ? id : (string)root.Element("Name").Attribute("value"), (string)root.Element("Version")?.Attribute("value") ?? string.Empty, madeFor, fromWorkshop,
                needs.AsReadOnly());
        }
        catch (Exception exception) when (JalleDexSetup.Unreadable(exception) || exception is XmlException)
        {
            return null;
        }
    }
}
