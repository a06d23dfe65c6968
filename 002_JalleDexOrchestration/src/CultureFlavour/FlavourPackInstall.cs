/*
 * Builds, checks and installs culture flavour packs under the game's Modules folder from the
 * player's installed donor mods, and records what it built in a JSON receipt. Prepare reads donor
 * items and troops, writes the outputs into a staging folder, and for
 * JalleDexFlavourBurningEmpires also adds an art package and map scenes. Swapped then moves the
 * staging folder into place under a named mutex. Status compares the receipt against fresh
 * fingerprints of the donors and shipped files to report Ready, Outdated, NotPrepared or
 * SourceMissing. PrepareWhenNeeded joins the two, and Space estimates sizes by running the same
 * content build without writing anything.
 */
using JalleDex.Core;
using JalleDex.Core.Mapping;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.LateCultures;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// Every member is static, so the only state shared between calls is the lazily computed
/// ShippedLate digest and the files on disk.
/// </summary>
public static class FlavourPackInstall
{
    /// <summary>
    /// The receipt sits in the module root. Intact expects it next to the listed files, and
    /// Swapped's ownership check looks for it.
    /// </summary>
    public const string ReceiptName = "culture-flavour-build.json";
    /// <summary>
    /// Relative paths in this class always use '/' and are turned into platform paths only through
    /// SafeFile or an explicit Replace.
    /// </summary>
    internal const string ItemsFile = "ModuleData/flavour_items.xml";
    /// <summary>
    /// Its recorded hash is taken over the bytes that GameVersionLabels.For returns for the
    /// placeholder version, not over the raw file.
    /// </summary>
    private const string Manifest = "SubModule.xml";
    /// <summary>
    /// It is only produced for JalleDexFlavourBurningEmpires. Intact checks it by length only.
    /// </summary>
    private const string ArtPackage = "AssetPackages/kb_burning_empires_equipment.tpac";
    /// <summary>
    /// Any receipt whose Recipe differs from this value is reported as Outdated, and Status never
    /// reports it as Ready.
    /// </summary>
    private const int Recipe = 7;
    /// <summary>
    /// Given to GameVersionLabels.For when hashing the manifest, both in Prepare and in Intact, so
    /// the two hashes agree.
    /// </summary>
    private static readonly Version PlaceholderVersion = new(0, 0, 0);
    /// <summary>
    /// Indented output only affects the receipt's layout on disk. Reading does not depend on it.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptOptions = new() { WriteIndented = true };

    /// <summary>
    /// Computed once per process, on first use. It is a digest of each embedded late-culture data
    /// file and the provenance file, one "key hash" line each. Digest sorts the lines, so the
    /// orderby does not change the result.
    /// </summary>
    private static readonly Lazy<string> ShippedLate = new(() => Digest(from pair in LateCulturesInstall.EmbeddedTemplate()
                                                                        where pair.Key.StartsWith("ModuleData/late_", StringComparison.Ordinal)
                                                                            || pair.Key is "item-provenance.json"
                                                                        orderby pair.Key, StringComparer.Ordinal
                                                                        select pair.Key + " " + Hash(pair.Value)));

    /// <summary>
    /// Each entry is passed to ShippedWith as the looks hash, so ShippedAsNow can accept a receipt
    /// built against one of these values.
    /// </summary>
    internal static readonly IReadOnlyList<string> ListAsBefore = ["E7DD2B11027E0756001522FDCD9D7EDB9F978A32C0DFB019096962A72D5C719A", "0D9E1E8318F7343613141A5C0774E78D7D1017799226CE3D8900C51B327CE0D8"];
    /// <summary>
    /// It maps module IDs, ignoring case, to the looks hash a pack must still have before
    /// ShippedAsNow checks its receipt against ListAsBefore.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> PacksAsBefore = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["JalleDexFlavourEOE"] = "3BDD6DB94BDA147CF9AFD16551B7E12CA6285B575735CCA23851EB0018F5CA6A",
        ["JalleDexFlavourSwadian"] = "DD2A3D5E81E09CBBE4B1DF665B1F15F05935BD6E7685875208C8A3D9626EB5EC",
        ["JalleDexFlavourBurningEmpires"] = "BDF094D35A97BD2164650419B94342A88990BA1CC83F45D5CCDD0412DC42C625",
    };

    /// <summary>A source fingerprint names only the source files from which the prepared bytes are built.
    /// It deliberately does not fingerprint unrelated companion or audio files, so adding warrior art to
    /// a source mod cannot mark the culture's own items stale.</summary>
    internal sealed record Donor(string Id, string Fingerprint);
    /// <summary>
    /// Sha256 is empty for map scenes, and Intact never compares it for them or for .tpac files.
    /// </summary>
    private sealed record OutputFile(string Path, string Sha256, long Length);
    /// <summary>
    /// Maps, LeftOut, Full and ArmouryLeftOut take their defaults when the JSON lacks them.
    /// ReadReceipt replaces a null Donors, Files or Shipped with an empty value.
    /// </summary>
    private sealed record Receipt(
        int Recipe,
        string ModuleId,
        string Shipped,
        Donor[] Donors,
        OutputFile[] Files,
        string Art,
        string? Maps = null,
        string[]? LeftOut = null,
        bool Full = false,
        string[]? ArmouryLeftOut = null);

    /// <summary>
    /// Maps one step's progress from 0 to 1 into the range from 'from' to 'to' of the overall
    /// progress. For example, from 0.05 to 0.7 with a value of 0.5 reports 0.05 + 0.65 × 0.5 =
    /// 0.375. A value of 1.5 is clamped and reports 0.7.
    /// </summary>
    internal sealed class Scaled(IProgress<double>? whole, double from, double to) : IProgress<double>
    {
        /// <summary>
        /// A null 'whole' makes reporting do nothing.
        /// </summary>
        public void Report(double value) => whole?.Report(from + (to - from) * Math.Clamp(value, 0.0, 1.0));
    }

    /// <summary>
    /// The result is an absolute path, so it can be compared and moved regardless of how
    /// bannerlordRoot was written.
    /// </summary>
    public static string ModuleDirectory(string bannerlordRoot, string moduleId)
        => Path.GetFullPath(Path.Combine(bannerlordRoot, "Modules", moduleId));

    /// <summary>
    /// Returns null when the pack has not been built or its items file was removed.
    /// </summary>
    public static string? ItemsPath(string bannerlordRoot, string moduleId)
    {
        var path = Path.Combine(
            ModuleDirectory(bannerlordRoot, moduleId),
            ItemsFile.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Unknown IDs throw ArgumentException outside the try, so callers see it rather than a status.
    /// The war elephants pack is handled by its own installer.
    /// </summary>
    public static FlavourPackStatus Status(string bannerlordRoot, string moduleId, string? language = null)
    {
        if (Is(moduleId, "JalleDexWarElephants"))
            return WarElephantsInstall.Status(bannerlordRoot, language);
        var source = FlavourLooks.For(moduleId) ?? throw new ArgumentException("Unknown culture flavour pack.", nameof(moduleId));
        try
        {
            var directory = ModuleDirectory(bannerlordRoot, moduleId);
            // A receipt written for another module ID, or one that is not valid JSON, reads as
            // null.
            var receipt = ReadReceipt(directory, moduleId);
            Dictionary<string, string> donors;
            try
            {
                // It throws FlavourBuildException when a donor is missing or installed twice.
                donors = Donors(bannerlordRoot, source.Donors);
            }
            catch (FlavourBuildException ex) when (receipt is not null && Is(moduleId, "JalleDexFlavourBurningEmpires"))
            {
                // For JalleDexFlavourBurningEmpires, an intact, current receipt keeps the pack
                // Ready even when its donor can no longer be found. Otherwise the donor error is
                // reported as SourceMissing.
                return receipt.Recipe == Recipe && Intact(directory, receipt)
                    && ShippedAsNow(receipt, bannerlordRoot, moduleId)
                    ? new(moduleId, FlavourPackState.Ready, string.Empty, receipt.Full)
                    : new(moduleId, FlavourPackState.SourceMissing,
                        ex.LocalizedMessage(language), receipt.Full);
            }
            catch (FlavourBuildException ex)
            {
                // This filter is tried only after the one above fails, so it covers all other
                // packs and a pack with no receipt.
                return new FlavourPackStatus(moduleId, FlavourPackState.SourceMissing,
                    ex.LocalizedMessage(language), receipt?.Full ?? false);
            }
            // Donors are present but nothing was built yet, so the state is NotPrepared rather
            // than Outdated.
            if (receipt is null) return new FlavourPackStatus(moduleId, FlavourPackState.NotPrepared, string.Empty);
            // Ready needs all four checks: same recipe, output files unchanged, shipped inputs
            // current, and donor fingerprints equal in the same sorted order.
            return receipt.Recipe == Recipe && Intact(directory, receipt)
                && ShippedAsNow(receipt, bannerlordRoot, moduleId)
                && receipt.Donors.SequenceEqual(Fingerprints(donors))
                    ? new FlavourPackStatus(moduleId, FlavourPackState.Ready, string.Empty, receipt.Full)
                    : new FlavourPackStatus(moduleId, FlavourPackState.Outdated, string.Empty, receipt.Full);
        }
        catch (Exception ex) when (Failure(ex))
        {
            // I/O, XML, JSON and data errors while checking are reported as Outdated with the
            // message, so the caller can offer to rebuild.
            return new FlavourPackStatus(
                moduleId, FlavourPackState.Outdated, FlavourBuildException.Said(ex, language));
        }
    }

    /// <summary>
    /// Builds the whole pack into a staging folder handed over by Swapped, which replaces the
    /// module only if the build and the canInstall check succeed. Progress runs to 0.05 for
    /// content, then 0.05 to 0.7 for art and 0.7 to 1.0 for maps.
    /// </summary>
    public static FlavourPackStatus Prepare(string bannerlordRoot, string moduleId, IProgress<double>? progress = null,
        CancellationToken cancellation = default, Func<bool>? canInstall = null, bool? full = null)
    {
        if (Is(moduleId, "JalleDexWarElephants"))
            return WarElephantsInstall.Prepare(bannerlordRoot, progress, cancellation, canInstall, full);
        var source = FlavourLooks.For(moduleId) ?? throw new ArgumentException("Unknown culture flavour pack.", nameof(moduleId));
        // Made absolute before it reaches Swapped, whose staging root and Remove parent check
        // depend on it.
        bannerlordRoot = Path.GetFullPath(bannerlordRoot);
        var directory = ModuleDirectory(bannerlordRoot, moduleId);
        return Swapped(bannerlordRoot, directory, canInstall, cancellation, staging =>
        {
            var previous = ReadReceipt(directory, moduleId);
            // An explicit 'full' wins. Otherwise the previous build's choice is kept, and a first
            // build leaves the armoury out.
            var withArmoury = full ?? previous?.Full ?? false;
            var donors = Donors(bannerlordRoot, source.Donors);
            // These fingerprints and the shipped digest are compared again at the end to spot
            // donors that changed during the build.
            var fingerprints = Fingerprints(donors);
            var shipped = Shipped(bannerlordRoot, moduleId);
            var definitions = Definitions(source, donors);
            var troops = FlavourTroops.Read(
                FlavourTroops.JalleDexDirectory(bannerlordRoot),
                FlavourTroops.GameDirectory(bannerlordRoot));
            var list = FlavourContent.Build(source, troops, definitions);
            XElement? armoury = null;
            IReadOnlyList<string> armouryLeftOut = Array.Empty<string>();
            if (withArmoury)
                (armoury, armouryLeftOut) = Armoury(bannerlordRoot, source, donors, definitions, list, troops, cancellation);
            progress?.Report(0.05);
            cancellation.ThrowIfCancellationRequested();

            // The ordinal SortedDictionary makes the write order and the order of the receipt's
            // file list the same on every run.
            var outputs = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
            {
                [Manifest] = ManifestOf(bannerlordRoot, source, donors, withArmoury),
                [ItemsFile] = ModuleDefinitions.Bytes(list.Items),
                ["ModuleData/flavour.xml"] = ModuleDefinitions.Bytes(CultureFlavourFile.Write(list.List)),
                ["CREDITS.txt"] = Encoding.UTF8.GetBytes(Credits(moduleId)),
            };
            if (armoury is not null)
                outputs["ModuleData/armoury_items.xml"] = ModuleDefinitions.Bytes(armoury);
            foreach (var (relative, bytes) in outputs)
                Write(staging, relative, bytes);
            // Hashes come from the in-memory bytes. For the manifest, FileHash first applies the
            // placeholder version.
            var files = outputs.Select(pair => new OutputFile(pair.Key, FileHash(pair.Key, pair.Value), pair.Value.Length)).ToList();

            string? art = null;
            string? maps = null;
            IReadOnlyList<string> leftOut = Array.Empty<string>();
            // Only this pack carries an art package and map scenes, so only it sets 'art' and
            // 'maps'.
            if (Is(moduleId, "JalleDexFlavourBurningEmpires"))
            {
                var burningEmpires = donors["BurningEmpires"];
                IReadOnlyList<string> armouryNames = armoury is not null ? FlavourArt.Names(armoury) : Array.Empty<string>();
                // The art covers items, armoury pieces when built, and pieces the maps need. The
                // set is without duplicates and sorted ordinally.
                var names = FlavourArt.Names(list.Items)
                    .Union(armouryNames, StringComparer.Ordinal)
                    .Union(FlavourMapBuild.Art(burningEmpires), StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal).ToList();
                // The art digest changes when the piece set, any donor fingerprint or the game
                // build changes. Any such change forces the package to be written again.
                art = Digest(names.Concat(fingerprints.Select(donor => donor.Fingerprint)).Append(GameBuild(bannerlordRoot)));
                var package = Path.Combine(staging, ArtPackage.Replace('/', Path.DirectorySeparatorChar));
                var existing = Path.Combine(directory, ArtPackage.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(package)!);
                // The old package is copied instead of rebuilt only when the art digest matches,
                // the file exists and its length equals the length in the receipt.
                if (previous is not null && previous.Art == art && File.Exists(existing)
                    && previous.Files.Any(file => file.Path == ArtPackage && file.Length == new FileInfo(existing).Length))
                    File.Copy(existing, package);
                else
                    FlavourArt.Write(bannerlordRoot, burningEmpires, package, names, new Scaled(progress, 0.05, 0.7), cancellation);
                // The recorded hash here comes from StampedHash.Of on the staged file, not from
                // in-memory bytes.
                files.Add(new OutputFile(ArtPackage, StampedHash.Of(package), new FileInfo(package).Length));

                // The map digest covers map source stamps, the map list bytes and the game build,
                // so a change in any of them rebuilds the scenes.
                maps = Digest(MapStamps(burningEmpires).Append(Hash(FlavourMapList.Bytes)).Append(GameBuild(bannerlordRoot)));
                IReadOnlyList<string> scenes;
                // Scenes are reused only if every scene in the old receipt is still there with its
                // recorded length.
                if (previous is not null && previous.Maps == maps && MapsThere(directory, previous))
                {
                    scenes = previous.Files.Select(file => file.Path).Where(IsMap).ToList();
                    foreach (var scene in scenes)
                        Copy(directory, staging, scene);
                    // Files the game generated in ShaderCache folders are carried over with reused
                    // scenes. Intact ignores them, so they do not affect readiness.
                    foreach (var own in GamesOwn(directory))
                        Copy(directory, staging, own);
                    // Reused scenes keep the old list of maps that were left out.
                    leftOut = previous.LeftOut ?? Array.Empty<string>();
                }
                else
                {
                    (scenes, leftOut) = FlavourMapBuild.Write(bannerlordRoot, burningEmpires, staging,
                        new Scaled(progress, 0.7, 1.0), cancellation);
                }
                // Scene entries record only their length, read back from the staged files.
                files.AddRange(scenes.Select(scene =>
                    new OutputFile(scene, string.Empty, new FileInfo(SafeFile(staging, scene)).Length)));
            }

            // If a donor or shipped input changed while the build ran, the build is rejected so
            // the receipt never describes inputs it was not built from.
            if (!fingerprints.SequenceEqual(Fingerprints(Donors(bannerlordRoot, source.Donors)))
                || shipped != Shipped(bannerlordRoot, moduleId))
                throw FlavourBuildException.From(FormattableStringFactory.Create(
                    "A mod this pack is made from changed while it was being prepared. Prepare it again."));
            // The receipt is written last, into staging. 'art' is null for packs other than
            // JalleDexFlavourBurningEmpires.
            Write(staging, ReceiptName, JsonSerializer.SerializeToUtf8Bytes(new Receipt(Recipe, moduleId, shipped,
                fingerprints, files.ToArray(), art!, maps, leftOut.ToArray(), withArmoury, armouryLeftOut.ToArray()),
                ReceiptOptions));
        },
        () => ReadReceipt(directory, moduleId) is not null,
        () => Status(bannerlordRoot, moduleId));
    }

    /// <summary>
    /// Estimates sizes without writing anything. The first value counts generated items and titles,
    /// plus maps and art for JalleDexFlavourBurningEmpires. The second adds the armoury bytes, and
    /// its art size includes armoury pieces. The third is the donors' size on disk.
    /// </summary>
    public static (long More, long OnDisk, long Free) Space(string bannerlordRoot, string moduleId,
        CancellationToken cancellation = default)
    {
        if (Is(moduleId, "JalleDexWarElephants"))
        {
            var (files, single) = WarElephantsInstall.Space(bannerlordRoot);
            // The war elephants pack takes its two sizes from its installer and the donor size
            // from its own donor list.
            return (files, single, OnDisk(Donors(
                Path.GetFullPath(bannerlordRoot), BannerlordModuleFolder.FlavourDonors(moduleId))));
        }
        var source = FlavourLooks.For(moduleId) ?? throw new ArgumentException("Unknown culture flavour pack.", nameof(moduleId));
        bannerlordRoot = Path.GetFullPath(bannerlordRoot);
        var donors = Donors(bannerlordRoot, source.Donors);
        var donorsOnDisk = OnDisk(donors);
        var definitions = Definitions(source, donors);
        var troops = FlavourTroops.Read(
            FlavourTroops.JalleDexDirectory(bannerlordRoot),
            FlavourTroops.GameDirectory(bannerlordRoot));
        var list = FlavourContent.Build(source, troops, definitions);
        var items = ModuleDefinitions.Bytes(list.Items);
        var titles = ModuleDefinitions.Bytes(CultureFlavourFile.Write(list.List)).Length;
        var generated = (long)items.Length + titles;
        // The armoury is always built here, whether or not the pack was prepared with it, so the
        // second value can include it.
        var armoury = Armoury(bannerlordRoot, source, donors, definitions, list, troops, cancellation).Armoury;
        var armouryBytes = ModuleDefinitions.Bytes(armoury);
        if (!Is(moduleId, "JalleDexFlavourBurningEmpires"))
            return (generated, generated + armouryBytes.Length, donorsOnDisk);
        var burningEmpires = donors["BurningEmpires"];
        var names = FlavourArt.Names(list.Items).Union(FlavourMapBuild.Art(burningEmpires), StringComparer.Ordinal).ToList();
        // Map files shared by several maps are counted once, with paths compared ignoring case.
        var mapBytes = FlavourMapList.Current.All
            .SelectMany(map => FlavourMapBuild.Files(burningEmpires, map))
            .Distinct(StringComparer.OrdinalIgnoreCase).Sum(path => new FileInfo(path).Length);
        var art = FlavourArt.Size(bannerlordRoot, burningEmpires, names, cancellation);
        return (generated + mapBytes + art,
            generated + armouryBytes.Length + mapBytes + FlavourArt.Size(bannerlordRoot, burningEmpires,
                names.Union(FlavourArt.Names(armoury), StringComparer.Ordinal).ToList(), cancellation), donorsOnDisk);
    }

    /// <summary>
    /// Donor folders listed under more than one ID are counted once.
    /// </summary>
    private static long OnDisk(IReadOnlyDictionary<string, string> donors)
        => donors.Values.Distinct(StringComparer.OrdinalIgnoreCase).Sum(ModuleDiskSize.Of);

    /// <summary>
    /// Indexes every item of every donor by ID. When two donors define the same ID, the donor that
    /// comes later in source.Donors wins.
    /// </summary>
    private static Dictionary<string, XElement> Definitions(FlavourPackSource source,
        IReadOnlyDictionary<string, string> donors)
    {
        var definitions = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var id in source.Donors)
            foreach (var item in ModuleDefinitions.Read(donors[id], "Items", "Items"))
                definitions[ModuleDefinitions.Required(item, "id")] = item;
        return definitions;
    }

    /// <summary>
    /// Gathers what FlavourArmoury.Build needs from the stock Native and SandBoxCore modules and
    /// the donors, then returns its armoury and its list of items left out.
    /// </summary>
    private static (XElement Armoury, IReadOnlyList<string> LeftOut) Armoury(
        string bannerlordRoot, FlavourPackSource source, IReadOnlyDictionary<string, string> donors,
        IReadOnlyDictionary<string, XElement> definitions, FlavourBuild build,
        FlavourTroops troops, CancellationToken cancellation)
    {
        var stock = (from module in new[] { "Native", "SandBoxCore" }
                     select Path.Combine(bannerlordRoot, "Modules", module)).ToList();
        // It collects the IDs of every item modifier group in the stock modules. Entries without
        // an id attribute are dropped.
        var modifierGroups = stock.SelectMany(module => ModuleDefinitions.Read(module, "ItemModifierGroups", "ItemModifierGroups", true))
            .Select(group => (string?)group.Attribute("id"))
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        string[] parts = ["CraftingPieces", "CraftingTemplates"];
        // These are the game's own crafting piece and template IDs.
        var games = stock.SelectMany(module => parts.SelectMany(kind => ModuleDefinitions.Read(module, kind, kind, true)))
            .Select(part => (string?)part.Attribute("id"))
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        // Donated parts are donor crafting pieces and templates whose IDs the game does not
        // already define.
        var donated = donors.Values
            .SelectMany(folder => parts.SelectMany(kind => ModuleDefinitions.Read(folder, kind, kind)))
            .Select(part => (string?)part.Attribute("id"))
            .OfType<string>().Where(id => !games.Contains(id)).ToHashSet(StringComparer.Ordinal);
        // It maps each stock crafting template ID to the piece IDs it can use. Templates with the
        // same ID in both modules merge their pieces.
        var pieces = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var template in stock.SelectMany(module => ModuleDefinitions.Read(module, "CraftingTemplates", "CraftingTemplates", true)))
        {
            var id = (string?)template.Attribute("id");
            if (id is null) continue;
            if (!pieces.TryGetValue(id, out var used)) pieces[id] = used = new HashSet<string>(StringComparer.Ordinal);
            used.UnionWith(template.Descendants("UsablePiece").Select(piece => (string?)piece.Attribute("piece_id")).OfType<string>());
        }
        return FlavourArmoury.Build(source, definitions, build.Worn, troops.Items,
            modifierGroups, FlavourArt.Spellings(bannerlordRoot, source.Donors.Select(id => donors[id]), cancellation),
            donated, pieces.ToDictionary(pair => pair.Key, pair => (ISet<string>)pair.Value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Rebuilds only an Outdated pack. NotPrepared, SourceMissing and Ready come back unchanged,
    /// and remade is true only when the rebuild ends Ready.
    /// </summary>
    public static FlavourPackStatus PrepareWhenNeeded(string bannerlordRoot, string moduleId, out bool remade,
        string? language = null)
    {
        remade = false;
        var status = Status(bannerlordRoot, moduleId, language);
        if (status.State != FlavourPackState.Outdated) return status;
        try
        {
            // It runs without progress, cancellation or a canInstall check.
            status = Prepare(bannerlordRoot, moduleId);
            remade = status.Ready;
            return status;
        }
        catch (Exception ex) when (Failure(ex))
        {
            // On a build failure the Outdated status is kept and the error text is added as its
            // Problem.
            return status with { Problem = FlavourBuildException.Said(ex, language) };
        }
    }

    /// <summary>
    /// Returns the number of prepared maps and the maps the JalleDexFlavourBurningEmpires receipt
    /// lists as left out. The list is empty when there is no receipt.
    /// </summary>
    public static (int Count, IReadOnlyList<string> BurningEmpiresLeftOut) Maps(string bannerlordRoot)
    {
        var receipt = ReadReceipt(ModuleDirectory(bannerlordRoot, "JalleDexFlavourBurningEmpires"),
            "JalleDexFlavourBurningEmpires");
        return (FlavourMaps.Prepared(bannerlordRoot).Count,
            receipt?.LeftOut ?? (IReadOnlyList<string>)System.Array.Empty<string>());
    }

    /// <summary>
    /// It yields one "relative path, length and write time" line per file of every current map. It
    /// is used in both the map digest and the donor fingerprint.
    /// </summary>
    private static IEnumerable<string> MapStamps(string burningEmpires)
        => FlavourMapList.Current.All.SelectMany(map => FlavourMapBuild.Files(burningEmpires, map))
            .Select(path => Path.GetRelativePath(burningEmpires, path) + " " + Stamp(path));

    /// <summary>
    /// Scene paths are told apart only by their "SceneObj/" prefix, in the receipt's '/' form.
    /// </summary>
    private static bool IsMap(string path) => path.StartsWith("SceneObj/", StringComparison.Ordinal);

    /// <summary>
    /// True when every scene named in the receipt exists with its recorded length. A receipt with
    /// no scenes yields true.
    /// </summary>
    private static bool MapsThere(string directory, Receipt receipt)
        => receipt.Files.Where(file => IsMap(file.Path)).All(file =>
        {
            var path = SafeFile(directory, file.Path);
            var info = new FileInfo(path);
            return info is { Exists: true } && info.Length == file.Length;
        });

    /// <summary>
    /// Lists the game-generated files under the pack's SceneObj folder, as '/' relative paths.
    /// </summary>
    private static IEnumerable<string> GamesOwn(string directory)
        => Directory.Exists(Path.Combine(directory, "SceneObj"))
            ? Directory.EnumerateFiles(Path.Combine(directory, "SceneObj"), "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(directory, path).Replace('\\', '/')).Where(IsGamesOwn)
            : Array.Empty<string>();

    /// <summary>
    /// Matches a third path segment of ShaderCache. "SceneObj/scene_a/ShaderCache/x.bin" matches,
    /// but "SceneObj/ShaderCache/x.bin" does not, because its third segment is "x.bin".
    /// </summary>
    private static bool IsGamesOwn(string path)
    {
        var parts = path.Split('/');
        return parts is { Length: >= 3 } && parts[0] == "SceneObj" && parts[2] == "ShaderCache";
    }

    /// <summary>
    /// Both paths go through SafeFile. File.Copy does not overwrite, so a file already in the
    /// target throws.
    /// </summary>
    private static void Copy(string from, string to, string relative)
    {
        var target = SafeFile(to, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(SafeFile(from, relative), target);
    }

    /// <summary>
    /// Resolves each donor ID to exactly one installed folder. The ID comparison is case-sensitive,
    /// while folders are compared ignoring case, so one folder listed twice counts once. A missing
    /// ID or an ID installed in two places throws FlavourBuildException.
    /// </summary>
    internal static Dictionary<string, string> Donors(string bannerlordRoot, IEnumerable<string> ids)
    {
        var copies = ModuleCopies.Copies(bannerlordRoot, null);
        var donors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            var folders = copies.Where(copy => string.Equals(copy.ModuleId, id, StringComparison.Ordinal))
                .Select(copy => copy.Folder).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            donors[id] = folders.Length switch
            {
                1 => folders[0],
                0 => throw FlavourBuildException.From(FormattableStringFactory.Create(
                    "Install {0} first.", id)),
                _ => throw FlavourBuildException.From(FormattableStringFactory.Create(
                    "More than one installed module has the ID {0}; keep one installed source copy.", id)),
            };
        }
        return donors;
    }

    /// <summary>Builds outside Modules, then replaces the module only after the build has finished.
    /// Building the replacement directly inside Modules would delete the user's working pack first.</summary>
    internal static FlavourPackStatus Swapped(string bannerlordRoot, string directory,
        Func<bool>? canInstall, CancellationToken cancellation,
        Action<string> fill, Func<bool> ours, Func<FlavourPackStatus> status)
    {
        // Staging lives beside Modules under a random name, so concurrent builds never share a
        // folder. The folder's 'previous' child holds the old pack during the swap.
        var root = Path.Combine(bannerlordRoot, ".jalledex-flavour-" + Guid.NewGuid().ToString("N"));
        var build = Path.Combine(root, "build");
        var previous = Path.Combine(root, "previous");
        // The mutex name is a hash of the upper-cased module path, so differently cased spellings
        // of one path share a lock. Any process opening the same name contends for it.
        using var mutex = new Mutex(false, "JalleDex.CultureFlavour." + Hash(Encoding.UTF8.GetBytes(directory.ToUpperInvariant())));
        // It does not wait: a second build of the same pack fails at once.
        if (!Acquire(mutex))
            throw FlavourBuildException.From(FormattableStringFactory.Create("This pack is already being prepared."));
        try
        {
            // An existing folder without this pack's receipt belongs to something else and is
            // never replaced.
            if (Directory.Exists(directory) && !ours())
                throw FlavourBuildException.From(FormattableStringFactory.Create(
                    "Modules\\{0} already holds another module.", Path.GetFileName(directory)));
            cancellation.ThrowIfCancellationRequested();
            Directory.CreateDirectory(build);
            fill(build);
            cancellation.ThrowIfCancellationRequested();
            // The check runs after the build and before anything in Modules moves, so a refusal
            // leaves the installed pack as it was.
            if (canInstall is not null && !canInstall())
                throw FlavourBuildException.From(FormattableStringFactory.Create(
                    "Bannerlord started while the packs were building; close it before installing them."));
            var had = Directory.Exists(directory);
            // The old pack is checked for links before it is moved aside.
            if (had) { NoLinks(directory); Directory.Move(directory, previous); }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(directory)!);
                Directory.Move(build, directory);
            }
            catch
            {
                // If the new pack cannot move in, the old one is moved back before the error is
                // raised again.
                if (had) Directory.Move(previous, directory);
                throw;
            }
            // Deleting the old pack swallows I/O errors. If that happens, 'previous' stays and the
            // finally block keeps the staging root.
            if (had) Remove(previous, root);
            return status();
        }
        finally
        {
            // The staging root is removed unless the old pack is still in 'previous', so a failed
            // rollback never deletes the only copy.
            try { if (!Directory.Exists(previous)) Remove(root, bannerlordRoot); }
            finally { mutex.ReleaseMutex(); }
        }
    }

    private static string Shipped(string bannerlordRoot, string moduleId)
        => ShippedWith(bannerlordRoot, LooksHash(FlavourLooks.TextOf(moduleId)));

    internal static string LooksHash(string text) => Hash(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Digest of the looks hash, every JalleDex troop file and SandBoxCore game file, the
    /// late-culture digest and the map list. Files are listed as "relative path hash", and the game
    /// files get a "SandBoxCore/" prefix.
    /// </summary>
    internal static string ShippedWith(string bannerlordRoot, string looks)
    {
        var jalleDex = FlavourTroops.JalleDexDirectory(bannerlordRoot);
        var game = FlavourTroops.GameDirectory(bannerlordRoot);
        return Digest(new[]
            {
                looks,
            }.Concat(from path in FlavourTroops.Files(jalleDex)
                     orderby Path.GetRelativePath(jalleDex, path), StringComparer.Ordinal
                     select Path.GetRelativePath(jalleDex, path) + " " + StampedHash.Of(path))
                .Concat(from path in FlavourTroops.GameFiles(game)
                        orderby Path.GetRelativePath(game, path), StringComparer.Ordinal
                        select "SandBoxCore/" + Path.GetRelativePath(game, path) + " " + StampedHash.Of(path))
                .Append(ShippedLate.Value)
                .Append(Hash(FlavourMapList.Bytes)));
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. So the receipt passes when its digest equals the current
    /// one, or when the module's looks hash still equals its PacksAsBefore entry and the receipt
    /// matches ShippedWith for some ListAsBefore value.
    /// </summary>
    private static bool ShippedAsNow(Receipt receipt, string bannerlordRoot, string moduleId)
        => receipt.Shipped == Shipped(bannerlordRoot, moduleId)
            || (PacksAsBefore.TryGetValue(moduleId, out var looks) && looks == LooksHash(FlavourLooks.TextOf(moduleId)))
            && ListAsBefore.Any(list => receipt.Shipped == ShippedWith(bannerlordRoot, list));

    /// <summary>
    /// It sorts by donor ID so that SequenceEqual against a stored receipt does not depend on
    /// dictionary order.
    /// </summary>
    internal static Donor[] Fingerprints(IReadOnlyDictionary<string, string> donors)
        => donors
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair =>
            {
                var folder = pair.Value;
                var artPackages = ArtPackages(folder).ToList();
                // A donor with no .tpac file under AssetPackages fails here, so Status reports
                // SourceMissing and Prepare stops.
                if (artPackages.Count == 0)
                    throw FlavourBuildException.From(FormattableStringFactory.Create(
                        "{0} is not as published. Install its current download again.", pair.Key));
                // Manifest and item files are content-hashed through StampedHash. Art packages
                // and, for BurningEmpires, map files contribute only length and write time.
                return new Donor(pair.Key, Digest(
                [
                    .. ModuleDefinitions.Files(folder, "Items")
                        .Prepend(Path.Combine(folder, Manifest))
                        .Select(path => Path.GetRelativePath(folder, path)
                            + " " + StampedHash.Of(path)),
                    .. artPackages.Select(path => Path.GetRelativePath(folder, path) + " " + Stamp(path)),
                    .. pair.Key is "BurningEmpires" ? MapStamps(folder) : [],
                ]));
            })
            .ToArray();

    /// <summary>
    /// Only top-level .tpac files are listed, sorted ignoring case. A missing folder yields none.
    /// </summary>
    internal static IEnumerable<string> ArtPackages(string module)
        => Directory.Exists(Path.Combine(module, "AssetPackages"))
            ? Directory.EnumerateFiles(Path.Combine(module, "AssetPackages"), "*.tpac")
                .Order(StringComparer.OrdinalIgnoreCase)
            : [];

    /// <summary>
    /// It returns the file length, a space, and the UTC last-write time in ticks, in invariant
    /// culture. Equal stamps are taken as unchanged without reading the file.
    /// </summary>
    internal static string Stamp(string path)
    {
        var info = new FileInfo(path);
        return FormattableString.Invariant($"{info.Length} {info.LastWriteTimeUtc.Ticks}");
    }

    /// <summary>
    /// An undetected game version yields an empty string, which still takes part in the art and map
    /// digests.
    /// </summary>
    private static string GameBuild(string bannerlordRoot)
        => JalleDexSetup.BannerlordGame(bannerlordRoot)?.ToString() ?? string.Empty;

    /// <summary>
    /// The manifest depends on the stock modules and the JalleDex module at the detected game's
    /// label, with "v1.5.7" used when no game is found. Each culture pack source is tied to its
    /// installed version. The manifest loads flavour_items in custom games, and armoury_items only
    /// when built with the armoury.
    /// </summary>
    private static byte[] ManifestOf(string bannerlordRoot, FlavourPackSource source,
        IReadOnlyDictionary<string, string> donors, bool full)
    {
        var game = JalleDexSetup.BannerlordGame(bannerlordRoot);
        var shown = game is not null ? GameVersionLabels.Shown(game) : "v1.5.7";
        var stockNeeds = new[] { "Native", "SandBoxCore", "CustomBattle", "JalleDex" }
            .Select(id => (id, shown));
        var needs = stockNeeds.Concat(BannerlordModuleFolder.CulturePackSources(source.Module)
            .Select(id => (id, ModuleDefinitions.Version(donors[id], id))));
        return ModuleDefinitions.Bytes(new XElement("Module",
            new XElement("Name", new XAttribute("value", "JalleDex " + BannerlordModuleFolder.DisplayName(source.Module) + " Flavour")),
            new XElement("Id", new XAttribute("value", source.Module)),
            new XElement("Version", new XAttribute("value", shown)),
            new XElement("SingleplayerModule", new XAttribute("value", "true")),
            new XElement("MultiplayerModule", new XAttribute("value", "false")),
            new XElement("DependedModules", from need in needs
                                            select new XElement("DependedModule",
                new XAttribute("Id", need.id), new XAttribute("DependentVersion", need.Item2),
                new XAttribute("Optional", "false"))),
            (BannerlordModuleFolder.IsBurningEmpiresFlavour(source.Module)
                ? new XElement("IncompatibleModules", (from id in new[]
                {
                    "BurningEmpires",
                    "BurningEmpires_Elephants",
                } select new XElement("Module", new XAttribute("Id", id)))) : null),
            new XElement("SubModules"), new XElement("Xmls",
                new XElement("XmlNode", new XElement("XmlName",
                        new XAttribute("id", "Items"), new XAttribute("path", "flavour_items")),
                    new XElement("IncludedGameTypes", new XElement("GameType", new XAttribute("value", "CustomGame")))),
                full ? new XElement("XmlNode", new XElement("XmlName",
                        new XAttribute("id", "Items"), new XAttribute("path", "armoury_items")),
                    new XElement("IncludedGameTypes", new XElement("GameType", new XAttribute("value", "CustomGame")))) : null)));
    }

    private static string Credits(string moduleId) => moduleId switch
    {
        "JalleDexFlavourEOE" => "Equipment from the EOE Flavour Pack by the TA Team and pack_maker.\n"
            + "https://www.nexusmods.com/mountandblade2bannerlord/mods/7465\n",
        "JalleDexFlavourSwadian" => "Equipment from Swadian Armoury by armoury_maker.\n"
            + "https://www.nexusmods.com/mountandblade2bannerlord/mods/2349\n",
        _ => "Equipment and maps by the Burning Empires development team and its contributors.\n"
            + "https://www.nexusmods.com/mountandblade2bannerlord/mods/7750\n"
            + "https://www.moddb.com/downloads/burningempires-20-eastern-update\n"
            + "JalleDex prepares the chosen pieces and maps from the player's own installed copy.\n",
    };

    /// <summary>
    /// A receipt whose ModuleId differs from the requested one is treated as absent. I/O errors are
    /// not caught here and reach the callers' Failure filters.
    /// </summary>
    private static Receipt? ReadReceipt(string directory, string moduleId)
    {
        var path = Path.Combine(directory, ReceiptName);
        if (!File.Exists(path)) return null;
        try
        {
            var receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllBytes(path));
            return receipt?.ModuleId == moduleId
                ? receipt with
                {
                    Donors = receipt.Donors ?? Array.Empty<Donor>(),
                    Files = receipt.Files ?? Array.Empty<OutputFile>(),
                    Shipped = receipt.Shipped ?? string.Empty,
                }
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Intact requires a non-empty file list and a disk that holds exactly the listed files plus
    /// the receipt, with game-generated ShaderCache files not counted. Art packages and scenes are
    /// compared by length. The manifest is compared by its placeholder hash, and every other file
    /// by StampedHash.Of.
    /// </summary>
    private static bool Intact(string directory, Receipt receipt)
    {
        // A link anywhere in the pack throws InvalidDataException, which Status reports as
        // Outdated.
        NoLinks(directory);
        var expected = receipt.Files.Select(file => file.Path)
            .Append(ReceiptName).ToHashSet(StringComparer.Ordinal);
        var actual = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(directory, path).Replace('\\', '/')).Where(path => !IsGamesOwn(path)).ToHashSet(StringComparer.Ordinal);
        return receipt.Files.Length is > 0 && expected.SetEquals(actual)
            && receipt.Files.All(file =>
            {
                var path = SafeFile(directory, file.Path);
                var bytes = file.Path.EndsWith(".tpac", StringComparison.OrdinalIgnoreCase) || IsMap(file.Path)
                    ? null : File.ReadAllBytes(path);
                return bytes is null
                    ? new FileInfo(path).Length == file.Length
                    : file.Sha256 == (file.Path == Manifest ? FileHash(Manifest, bytes) : StampedHash.Of(path));
            });
    }

    private static void Write(string root, string relative, byte[] bytes)
    {
        var path = SafeFile(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// It rejects rooted paths, backslashes, colons and empty, "." or ".." segments, so a receipt
    /// entry cannot point outside 'root'. "SceneObj/a/b" passes, while "a//b" and "../x" throw.
    /// </summary>
    internal static string SafeFile(string root, string path)
    {
        if (Path.IsPathRooted(path) || path.Contains('\\') || path.Contains(':')
            || path.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("The flavour pack's receipt names a file outside it.");
        return Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
    }

    private static string FileHash(string path, byte[] bytes)
        => Hash(path == Manifest
            ? GameVersionLabels.For(bytes, PlaceholderVersion)
            : bytes);

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// The lines are sorted ordinally and joined with '\n' before hashing, so the digest does not
    /// depend on input order. For example, "b","a" and "a","b" both hash "a\nb".
    /// </summary>
    private static string Digest(IEnumerable<string> lines)
    {
        return Hash(Encoding.UTF8.GetBytes(string.Join('\n', lines.Order(StringComparer.Ordinal))));
    }

    /// <summary>
    /// It walks the tree depth-first and throws at the first reparse point, so it never descends
    /// into a linked folder. A path that does not exist is accepted.
    /// </summary>
    internal static void NoLinks(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path)) return;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("A prepared pack cannot hold linked files or folders: " + path);
        if (Directory.Exists(path))
            foreach (var child in Directory.EnumerateFileSystemEntries(path))
                NoLinks(child);
    }

    /// <summary>
    /// It deletes only a folder whose direct parent is 'parent', compared ignoring case. A mismatch
    /// throws, while delete errors, including links found inside, are swallowed and the folder is
    /// left.
    /// </summary>
    private static void Remove(string path, string parent)
    {
        if (!Directory.Exists(path)) return;
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
            Path.TrimEndingDirectorySeparator(parent), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid flavour pack staging path.");
        try { NoLinks(path); Directory.Delete(path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    /// <summary>
    /// It makes one non-blocking attempt. An abandoned mutex means its last holder exited without
    /// releasing it, and the lock is then owned by this thread.
    /// </summary>
    private static bool Acquire(Mutex mutex)
    {
        try { return mutex.WaitOne(0); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Module IDs are compared ignoring case here, unlike the ordinal donor ID lookups in Donors.
    /// </summary>
    private static bool Is(string id, string other)
        => string.Equals(id, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are the failures reported as a status. Anything else, such as ArgumentException or
    /// OperationCanceledException, passes through to the caller.
    /// </summary>
    internal static bool Failure(Exception ex)
        => ex is FlavourBuildException or IOException or InvalidDataException
            or UnauthorizedAccessException or JsonException or XmlException;
}
