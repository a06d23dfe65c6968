/*
 * Builds, checks and measures a data-only game module by pairing embedded template file sets with
 * pinned armour source modules found in the game's Modules folder or a Steam workshop folder. Each
 * template carries a JSON receipt that ValidateTemplate checks once, lazily, against the
 * template's own files, and the receipt's source locks decide which template matches the installed
 * source versions. Status and Install both locate sources with FindSources, verify their files
 * against locked sizes and SHA-256 hashes, and compare a module folder with the file set Planned
 * derives from the template. Install writes into a uniquely named staging folder, validates it,
 * then swaps it in with directory moves and deletes the leftovers.
 */
using System.IO.Compression;
using JalleDex.Core;
using JalleDex.Core.Localization;
using JalleDex.Orchestration.Installs;
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Orchestration.LateCultures;

/// <summary>Builds late culture packs from the installed armour modules.</summary>
public static class LateCulturesInstall
{
    /// <summary>The generated module. It never contains copied armour assets.</summary>
    public const string ModuleId = "JalleDexLateCultures";

    /// <summary>Records the input locks for the generated files.</summary>
    public const string BuildRecord = "late-cultures-build.json";

    /// <summary>
    /// Each prefix selects one embedded resource set, and its index also indexes ShippedTemplates
    /// and ShippedReceipts, so index 0 is the fallback template.
    /// </summary>
    private static readonly string[] ResourcePrefixes = ["JalleDex.LateCultures/", "JalleDex.LateCultures-Ben-v1.5.7/"];
    /// <summary>
    /// Every ID here must be pinned by each receipt and found exactly once among installed modules;
    /// FindSources returns its results in this order.
    /// </summary>
    private static readonly string[] SourceIds = ["XIIIc Armory", "Ben's Armory"];
    /// <summary>
    /// A receipt's profiles must equal this list in this order, and each profile needs at least one
    /// XML file under ModuleData/cultures/&lt;profile&gt;/.
    /// </summary>
    private static readonly string[] Profiles = ["era_1168", "era_1259", "era_1380"];

    /// <summary>
    /// Each resource set becomes a frozen dictionary keyed by forward-slash relative path; this is
    /// loaded first because ShippedReceipts reads it.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<IReadOnlyDictionary<string, byte[]>>> ShippedTemplates = new(() =>
        ResourcePrefixes.Select(ReadEmbeddedTemplate).ToList().AsReadOnly());

    /// <summary>
    /// Receipts keep the order of ShippedTemplates so ReceiptFor can map a template to its receipt
    /// by index; with the default Lazy mode an invalid shipped template makes every access rethrow
    /// the same exception.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Receipt>> ShippedReceipts = new(() =>
        ShippedTemplates.Value.Select(ValidateTemplate).ToList().AsReadOnly());

    /// <summary>
    /// JSON shape of the build record; ValidateTemplate checks the nullable members, after which
    /// other methods dereference SourceModules and GeneratedFiles with the null-forgiving operator.
    /// </summary>
    private sealed class Receipt
    {
        [JsonPropertyName("schema")] public int Schema { get; init; }
        [JsonPropertyName("module_id")] public string? ModuleId { get; init; }
        [JsonPropertyName("profiles")] public string[]? Profiles { get; init; }
        [JsonPropertyName("source_modules")] public List<SourceLock>? SourceModules { get; init; }
        [JsonPropertyName("generated_files")] public List<LockedFile>? GeneratedFiles { get; init; }
        /// <summary>
        /// Base-game troop IDs that culture mappings may name besides generated troops; none may
        /// start with kb_late_.
        /// </summary>
        [JsonPropertyName("fallback_troop_ids")] public string[]? FallbackTroopIds { get; init; }
        /// <summary>
        /// Template paths left out of the default pack and written only when the full pack is
        /// requested.
        /// </summary>
        [JsonPropertyName("full_only")] public string[]? FullOnly { get; init; }
        /// <summary>
        /// Alternative manifest that is written as SubModule.xml in the full pack; it must itself
        /// be listed in FullOnly.
        /// </summary>
        [JsonPropertyName("full_manifest")] public string? FullManifest { get; init; }
    }

    /// <summary>
    /// One pinned source version and its files; an ID may be locked at several versions, but each
    /// (Id, Version) pair only once.
    /// </summary>
    private sealed class SourceLock
    {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("version")] public string Version { get; init; } = "";
        [JsonPropertyName("files")] public List<LockedFile>? Files { get; init; }
    }

    /// <summary>
    /// Relative path, byte length and lowercase hex SHA-256 of one expected file.
    /// </summary>
    private sealed class LockedFile
    {
        [JsonPropertyName("path")] public string Path { get; init; } = "";
        [JsonPropertyName("size")] public long Size { get; init; }
        [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    }

    /// <summary>The module folder JalleDex owns.</summary>
    public static string ModuleDirectory(string bannerlordRoot) =>
        Path.Combine(bannerlordRoot, "Modules", ModuleId);

    /// <summary>The single pinned payload for <paramref name="id"/> across the shipped artifact sets.</summary>
    public static (string Version, IReadOnlyList<(string Path, long Size, string Sha256)> Files) LockedSource(string id) =>
        LockedSources(id).Single();

    /// <summary>Every shipped version of a pinned source payload.</summary>
    public static IReadOnlyList<(string Version, IReadOnlyList<(string Path, long Size, string Sha256)> Files)> LockedSources(string id) =>
        ShippedReceipts.Value.SelectMany(receipt => receipt.SourceModules!).Where(module => module.Id == id)
            .DistinctBy(module => module.Version).Select(locked => (locked.Version,
                (IReadOnlyList<(string, long, string)>)locked.Files!.Select(file =>
                    (file.Path, file.Size, file.Sha256)).ToList().AsReadOnly())).ToList().AsReadOnly();

    /// <summary>
    /// Returns the first template whose receipt pins exactly the installed version of every given
    /// source; if none does, the first template is returned and later source validation reports the
    /// mismatch. For example, if the installed versions match only the second receipt's locks, the
    /// loop returns templates[1].
    /// </summary>
    internal static IReadOnlyDictionary<string, byte[]> TemplateFor(
        IReadOnlyList<LateCulturesSource> sources, IReadOnlyList<IReadOnlyDictionary<string, byte[]>> templates)
    {
        foreach (var template in templates)
        {
            // Shipped templates reuse cached receipts; any other dictionary is validated here.
            var receipt = ReceiptFor(template);
            if (sources.All(source => receipt.SourceModules!.First(module => module.Id == source.Id).Version == source.Version))
                return template;
        }
        return templates[0];
    }

    /// <summary>
    /// A missing or duplicate source, or any other failure ReadFailure accepts, falls back to the
    /// first embedded template so Status and Space still have a receipt to work from.
    /// </summary>
    private static IReadOnlyDictionary<string, byte[]> TemplateFor(string bannerlordRoot)
    {
        try { return TemplateFor(FindSources(bannerlordRoot), ShippedTemplates.Value); }
        catch (Exception ex) when (ReadFailure(ex)) { return EmbeddedTemplate(); }
    }

    /// <summary>Game path JalleDex reserves for the late cultures.</summary>
    public static string CultureRoot(string bannerlordRoot) =>
        Path.Combine(ModuleDirectory(bannerlordRoot), "ModuleData", "cultures");

    /// <summary>The installed pinned sources. Reports missing and duplicate installs.</summary>
    public static IReadOnlyList<LateCulturesSource> FindSources(string bannerlordRoot)
    {
        // An absolute root is needed for the parent lookup below.
        bannerlordRoot = Path.GetFullPath(bannerlordRoot);
        var moduleRoot = Path.Combine(bannerlordRoot, "Modules");
        var roots = new List<string> { moduleRoot };
        // Steam keeps Workshop modules outside the game folder.
        var game = Directory.GetParent(bannerlordRoot);
        // The steamapps folder is searched only when the game root sits directly in a folder named
        // common; for example .../steamapps/common/Bannerlord adds
        // .../steamapps/workshop/content/261550.
        if (game is { Name: var common } && common.Equals("common", StringComparison.OrdinalIgnoreCase) && game.Parent is { } steamapps)
            roots.Add(Path.Combine(steamapps.FullName, "workshop", "content", "261550"));
        // One candidate list per pinned ID; manifests naming any other ID are skipped.
        var found = SourceIds.ToDictionary(id => id, _ => new List<LateCulturesSource>(), StringComparer.Ordinal);
        // Remembers which candidates came from the game's own Modules folder.
        var inModules = new HashSet<LateCulturesSource>();
        // The Modules folder is scanned before the workshop folder, and directories are sorted
        // case-insensitively so the scan order is stable.
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var directory in Directory.EnumerateDirectories(root).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                var manifest = Path.Combine(directory, "SubModule.xml");
                if (!File.Exists(manifest)) continue;
                XDocument xml;
                // An unreadable or malformed manifest skips that directory instead of failing the
                // search.
                try { xml = ReadXml(File.ReadAllBytes(manifest)); }
                catch (Exception ex) when (ReadFailure(ex)) { continue; }
                var id = (string?)xml.Root?.Element("Id")?.Attribute("value");
                if (id is null || !found.TryGetValue(id, out var matches)) continue;
                var path = Path.GetFullPath(directory);
                // A directory already recorded for this ID, compared case-insensitively, is not
                // added twice.
                if (matches.Any(match => match.Directory.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
                // A manifest without a Version attribute is recorded with an empty version.
                var source = new LateCulturesSource(id, path, (string?)xml.Root?.Element("Version")?.Attribute("value") ?? "");
                matches.Add(source);
                // This compares against the same string instance that was put into roots, so only
                // the Modules folder marks a source.
                if (root == moduleRoot) inModules.Add(source);
            }
        // Refuse two sources only when neither lives in the configured Modules folder.
        foreach (var matches in found.Values)
            if (matches.Count(inModules.Contains) == 1) matches.RemoveAll(source => !inModules.Contains(source));
        // An empty list throws the install message and two or more copies throw the duplicate
        // message; the throws fire while ToArray evaluates each ID.
        return SourceIds.Select(id => found[id] is [] ?
            throw LateCulturesBuildException.From($"Install {id} before building the late culture packs.") :
            found[id] is [var source] ? source :
            throw LateCulturesBuildException.From($"More than one installed module has the ID {id}; keep one installed source copy.")).ToArray();
    }

    /// <summary>Checks the generated packs and their pinned input sources on the shipped template.</summary>
    public static LateCulturesStatus Status(string bannerlordRoot, bool validateArt = false, string? language = null) =>
        Status(bannerlordRoot, TemplateFor(bannerlordRoot), validateArt, language);

    /// <summary>Quick helper for callers that only need readiness.</summary>
    public static bool Ready(string bannerlordRoot, bool validateArt = true) => Status(bannerlordRoot, validateArt).Ready;

    /// <summary>Atomically replaces the generated packs from the current armour modules on the shipped template.</summary>
    public static Task<LateCulturesStatus> BuildAsync(
        string bannerlordRoot,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        Func<bool>? canInstall = null, string? language = null, bool full = false) =>
        Task.Run(() => Install(bannerlordRoot, TemplateFor(bannerlordRoot), progress, cancellationToken, null, canInstall, language, full), cancellationToken);

    /// <summary>Measures generated packs and armour inputs on the shipped template.</summary>
    public static LateCulturesSpace Space(string bannerlordRoot)
    {
        // Space measures the matching template even when sources are absent, through the fallback
        // in TemplateFor.
        var template = TemplateFor(bannerlordRoot);
        var receipt = ReceiptFor(template);
        long source;
        // A missing or duplicate source counts as zero source bytes instead of failing.
        try { source = FindSources(bannerlordRoot).Sum(source => ModuleDiskSize.Of(source.Directory)); }
        catch (LateCulturesBuildException) { source = 0; }
        // Pack sizes are sums of planned template bytes before the manifest is rewritten for
        // sources; the full size is zero when the receipt has no full manifest.
        return new(Planned(template, receipt, false).Values.Sum(bytes => (long)bytes.Length),
            receipt.FullManifest is null ? 0 : Planned(template, receipt, true).Values.Sum(bytes => (long)bytes.Length),
            source);
    }

    /// <summary>
    /// Index 0 is the fallback used when no template can be chosen.
    /// </summary>
    internal static IReadOnlyDictionary<string, byte[]> EmbeddedTemplate() => ShippedTemplates.Value[0];

    internal static IReadOnlyList<IReadOnlyDictionary<string, byte[]>> EmbeddedTemplates() => ShippedTemplates.Value;

    /// <summary>
    /// Strips the prefix and turns backslashes into slashes so keys match receipt paths; two
    /// resources that normalise to the same key make Add throw.
    /// </summary>
    private static IReadOnlyDictionary<string, byte[]> ReadEmbeddedTemplate(string prefix)
    {
        var assembly = typeof(LateCulturesInstall).Assembly;
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(prefix, StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            files.Add(name[prefix.Length..].Replace('\\', '/'), memory.ToArray());
        }
        return files.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Matching is by reference identity, not content, so any other dictionary is validated afresh
    /// even if its entries equal a shipped template.
    /// </summary>
    private static Receipt ReceiptFor(IReadOnlyDictionary<string, byte[]> template)
    {
        var shipped = ShippedTemplates.Value;
        for (var index = 0; index < shipped.Count; index++)
            // Mutated dictionaries are not trusted fast paths.
            if (ReferenceEquals(template, shipped[index])) return ShippedReceipts.Value[index];
        return ValidateTemplate(template);
    }

    internal static LateCulturesStatus Status(
        string bannerlordRoot, IReadOnlyDictionary<string, byte[]> template, bool validateArt, string? language = null)
    {
        var module = ModuleDirectory(bannerlordRoot);
        // Stays empty unless FindSources succeeds, so a failure before that reports no sources.
        IReadOnlyList<LateCulturesSource> sources = Array.Empty<LateCulturesSource>();
        try
        {
            var receipt = ReceiptFor(template);
            sources = FindSources(bannerlordRoot);
            // Without validateArt, .tpac packages are checked by size only.
            ValidateSources(receipt, sources, validateArt, null, CancellationToken.None);
            // Whether the full pack is installed is read from the module folder, so the folder is
            // compared with the matching plan.
            var full = InstalledFull(module, receipt);
            ValidateInstalled(module, template, sources, receipt, full);
            return new LateCulturesStatus(true, DomainText.For("Setup", language).Literal("Late culture packs are ready."), module, sources, full);
        }
        catch (Exception ex) when (ReadFailure(ex))
        {
            // Only exceptions ReadFailure accepts become a not-ready status; build exceptions give
            // their localized message, others their plain message, and any other exception
            // propagates.
            return new LateCulturesStatus(false, ex is LateCulturesBuildException lateCultures ? lateCultures.LocalizedMessage(language) : ex.Message, module, sources, false);
        }
    }

    internal static LateCulturesStatus Install(
        string bannerlordRoot,
        IReadOnlyDictionary<string, byte[]> template,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        Action<string, string>? move = null,
        Func<bool>? canInstall = null, string? language = null, bool full = false)
    {
        bannerlordRoot = Path.GetFullPath(bannerlordRoot);
        var module = Path.GetFullPath(ModuleDirectory(bannerlordRoot));
        // The GUID in N format makes staging and backup names unique, and DeleteOwned later checks
        // their fixed prefixes.
        var id = Guid.NewGuid().ToString("N");
        // Staging and backup folders sit directly in the game root, not in Modules.
        var building = Path.Combine(bannerlordRoot, "JalleDex.LateCultures.building-" + id);
        var previous = Path.Combine(bannerlordRoot, "JalleDex.LateCultures.previous-" + id);
        // The move can be injected, but the rollback below always uses Directory.Move.
        move ??= Directory.Move;
        var swapped = false;
        var oldExisted = false;
        try
        {
            var receipt = ReceiptFor(template);
            var sources = FindSources(bannerlordRoot);
            progress?.Report(DomainText.For("Setup", language).Literal("Checking the installed armour sources"));
            // Installing always hashes art packages, unlike Status, whose art check is optional.
            ValidateSources(receipt, sources, true, progress, cancellationToken, language);
            // Refuses to replace or write through reparse points; the staging and backup paths
            // normally do not exist yet, so their checks return at once.
            EnsureNoLinks(module);
            EnsureNoLinks(building);
            EnsureNoLinks(previous);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(DomainText.For("Setup", language).Literal("Preparing horse covers from 1168 and later culture packs"));
            Directory.CreateDirectory(building);
            // Writing in ordinal path order keeps the build deterministic, and cancellation is
            // checked before each file.
            foreach (var (path, bytes) in Planned(template, receipt, full).OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = SafeFile(building, path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Only the manifest is rewritten, so its DependedModule versions name the
                // installed source versions.
                File.WriteAllBytes(target, path == "SubModule.xml" ? ForSources(bytes, sources) : bytes);
            }
            // The staged folder is checked against the same rules Status uses before the live
            // module is touched.
            ValidateInstalled(building, template, sources, receipt, full);
            cancellationToken.ThrowIfCancellationRequested();
            // The caller's check runs last, just before the swap; a false result throws and the
            // staging folder is deleted in finally.
            if (canInstall is not null && !canInstall())
                throw Refuse("Bannerlord started while the packs were building; close it before installing them.");
            Directory.CreateDirectory(Path.GetDirectoryName(module)!);
            oldExisted = Directory.Exists(module);
            // The old module is moved aside first, so a failure moving the new one in can restore
            // it.
            if (oldExisted) move(module, previous);
            try { move(building, module); }
            catch
            {
                if (oldExisted) Directory.Move(previous, module);
                throw;
            }
            // Set only after both moves succeed, so the backup is deleted only for a finished
            // swap.
            swapped = true;
            progress?.Report(DomainText.For("Setup", language).Literal("Late culture packs are ready."));
            return new LateCulturesStatus(true, DomainText.For("Setup", language).Literal("Late culture packs are ready."), module, sources, full);
        }
        finally
        {
            // After a successful swap the staging path no longer exists and DeleteOwned returns at
            // once.
            DeleteOwned(building, bannerlordRoot, "JalleDex.LateCultures.building-");
            if (swapped && oldExisted) DeleteOwned(previous, bannerlordRoot, "JalleDex.LateCultures.previous-");
        }
    }

    /// <summary>
    /// Checks a template against its own receipt in stages and returns the receipt, or throws
    /// LateCulturesBuildException with the first failed rule.
    /// </summary>
    private static Receipt ValidateTemplate(IReadOnlyDictionary<string, byte[]> template)
    {
        if (!template.TryGetValue(BuildRecord, out var receiptBytes)) throw Refuse("The late culture template receipt is missing.");
        var receipt = JsonSerializer.Deserialize<Receipt>(receiptBytes) ?? throw Refuse("The late culture receipt is empty.");
        // Requires schema 1, this module ID, the exact profile list, the same set of source IDs,
        // unique (Id, Version) pairs and at least one generated file.
        if (receipt.Schema != 1 || receipt.ModuleId != ModuleId || receipt.Profiles is null || !receipt.Profiles.SequenceEqual(Profiles) ||
            receipt.SourceModules is null || !SourceIds.ToHashSet(StringComparer.Ordinal).SetEquals(receipt.SourceModules.Select(source => source.Id)) ||
            receipt.SourceModules.Count != receipt.SourceModules.DistinctBy(source => (source.Id, source.Version)).Count() ||
            receipt.GeneratedFiles is null || receipt.GeneratedFiles.Count == 0)
            throw Refuse("The late culture template version is unsupported.");
        var paths = receipt.GeneratedFiles.Select(file => file.Path).ToHashSet(StringComparer.Ordinal);
        // Generated paths must be unique, must not include the build record, and together with the
        // record must equal the template's keys; a template with a receipt listing three files
        // passes only with exactly those four keys.
        if (paths.Count != receipt.GeneratedFiles.Count || paths.Contains(BuildRecord) ||
            !paths.Append(BuildRecord).ToHashSet(StringComparer.Ordinal).SetEquals(template.Keys))
            throw Refuse("The late culture template file list is incomplete.");
        foreach (var file in receipt.GeneratedFiles)
        {
            ValidateRelative(file.Path);
            // Each generated file must be xml, json, txt or md and match its locked size and
            // lowercase SHA-256.
            if (!new[] { ".xml", ".json", ".txt", ".md" }.Contains(Path.GetExtension(file.Path), StringComparer.OrdinalIgnoreCase) ||
                !template.TryGetValue(file.Path, out var bytes) || bytes.Length != file.Size || Hash(bytes) != file.Sha256)
                throw RefuseTemplate($"A late culture template file failed verification: {file.Path}");
        }
        var fullOnly = receipt.FullOnly ?? [];
        // Full-only paths must be generated files other than the manifest and the record; a full
        // manifest must be among them, and without one the list must be empty.
        if (fullOnly.Any(path => !paths.Contains(path) || (path is "SubModule.xml" or BuildRecord)) ||
            (receipt.FullManifest is not null ? !fullOnly.Contains(receipt.FullManifest) : fullOnly.Length != 0))
            throw Refuse("The late culture template's full pack is incomplete.");
        // The default manifest may not register full-only files, while the full manifest may
        // register any template file.
        ValidateDefinitions(template, receipt.FallbackTroopIds ?? [], "SubModule.xml", fullOnly);
        if (receipt.FullManifest is not null)
            ValidateDefinitions(template, receipt.FallbackTroopIds ?? [], receipt.FullManifest, []);
        return receipt;
    }

    private static IReadOnlyDictionary<string, byte[]> Planned(
        IReadOnlyDictionary<string, byte[]> template, Receipt receipt, bool full)
    {
        // Asking for a full pack throws when the receipt has none.
        if (full && receipt.FullManifest is null) throw Refuse("This set of the late culture packs has no full pack.");
        var fullOnly = receipt.FullOnly?.ToHashSet(StringComparer.Ordinal) ?? [];
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // The full manifest is never written under its own path; in full mode its bytes replace
        // SubModule.xml. For a template with SubModule.xml, A, full-only F and full manifest M,
        // the default plan is SubModule.xml, A and the record, and the full plan is SubModule.xml
        // holding M's bytes, A, F and the record.
        foreach (var (path, bytes) in template)
            if (path != receipt.FullManifest!)
                if (full || !fullOnly.Contains(path)) files[path] = full && path == "SubModule.xml" ? template[receipt.FullManifest!] : bytes;
        return files;
    }

    /// <summary>
    /// Reports full when any full-only file other than the full manifest exists in the module
    /// folder.
    /// </summary>
    private static bool InstalledFull(string module, Receipt receipt) => Directory.Exists(module) &&
        (receipt.FullOnly ?? []).Any(path => path != receipt.FullManifest && File.Exists(SafeFile(module, path)));

    private static void ValidateDefinitions(IReadOnlyDictionary<string, byte[]> template, IReadOnlyList<string> fallbackTroops,
        string manifestPath, IReadOnlyList<string> fullOnly)
    {
        if (!template.TryGetValue(manifestPath, out var manifestBytes)) throw Refuse("The late culture manifest is missing.");
        var manifest = ReadXml(manifestBytes).Root;
        // The manifest must carry this module's ID and declare no SubModule entries; a null root
        // fails the first test before Descendants is reached.
        if ((string?)manifest?.Element("Id")?.Attribute("value") != ModuleId || manifest.Descendants("SubModule").Any())
            throw Refuse("The late culture module must contain data only.");
        var dependencies = manifest.Descendants("DependedModule").Select(node => (string?)node.Attribute("Id")).ToHashSet(StringComparer.Ordinal);
        // Every pinned source and JalleDex must appear as a DependedModule.
        if (SourceIds.Any(id => !dependencies.Contains(id)) || !dependencies.Contains("JalleDex"))
            throw Refuse("The late culture source dependencies are incomplete.");
        var troops = new HashSet<string>(StringComparer.Ordinal);
        var items = new HashSet<string>(StringComparer.Ordinal);
        var cultures = new List<XElement>();
        var characters = new List<XElement>();
        // All template XML files are scanned, including full-only files, whichever manifest is
        // being checked.
        foreach (var (path, bytes) in template.Where(pair => pair.Key.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            var xml = ReadXml(bytes).Root ?? throw Refuse("An empty template XML file was found.");
            if (xml.Name == "NPCCharacters")
            {
                // Troop and item IDs must be unique across all files of their kind, not only
                // within one file.
                foreach (var node in xml.Elements("NPCCharacter")) AddId(troops, node);
                characters.Add(xml);
            }
            if (xml.Name == "Items")
                foreach (var node in xml.Elements()) AddId(items, node);
            if (path.StartsWith("ModuleData/cultures/", StringComparison.Ordinal) && xml.Name == "Culture") cultures.Add(xml);
        }
        // A template without troops, items or culture files is refused.
        if (troops.Count == 0 || items.Count == 0 || cultures.Count == 0) throw Refuse("The late culture templates contain no complete roster.");
        var fallback = fallbackTroops.ToHashSet(StringComparer.Ordinal);
        // Fallback IDs must be unique, non-blank and outside the generated kb_late_ namespace.
        if (fallback.Count != fallbackTroops.Count || fallback.Any(id => string.IsNullOrWhiteSpace(id) || id.StartsWith("kb_late_", StringComparison.Ordinal)))
            throw Refuse("The late culture base fallback list is invalid.");
        // Every non-empty bannerlord attribute anywhere in a culture file must name a generated
        // troop or a fallback troop.
        foreach (var culture in cultures)
            foreach (var value in culture.Descendants().Attributes("bannerlord").Select(attribute => attribute.Value).Where(value => value.Length > 0))
                // Mappings may also name base-game troops from the fallback list.
                if (!troops.Contains(value) && !fallback.Contains(value)) throw RefuseTemplate($"A late culture mapping names an undefined troop: {value}");
        // Equipment IDs are checked only for generated armour; "Item.kb_late_helm" drops the
        // five-character "Item." prefix and must match item "kb_late_helm".
        foreach (var id in characters.SelectMany(xml => xml.Descendants("equipment").Attributes("id")).Select(attribute => attribute.Value))
            if (id.StartsWith("Item.kb_late_", StringComparison.Ordinal) && !items.Contains(id[5..])) throw RefuseTemplate($"A generated late troop names undefined armour: {id}");
        // Each profile needs at least one culture XML file under its own folder.
        foreach (var profile in Profiles)
            if (!template.Keys.Any(path => path.StartsWith($"ModuleData/cultures/{profile}/", StringComparison.Ordinal) && path.EndsWith(".xml", StringComparison.Ordinal)))
                throw RefuseTemplate($"The late culture profile is missing: {profile}");
        // Each registered XmlNode path maps to ModuleData/<path>.xml, which must exist, must not
        // be full-only for this manifest and must list the CustomGame game type.
        foreach (var node in manifest.Descendants("XmlNode"))
        {
            var name = (string?)node.Element("XmlName")?.Attribute("path");
            if (name is null || !template.ContainsKey($"ModuleData/{name}.xml") ||
                fullOnly.Contains($"ModuleData/{name}.xml"))
                throw Refuse("A registered late culture data file is missing.");
            if (!node.Descendants("GameType").Any(game => (string?)game.Attribute("value") == "CustomGame"))
                throw Refuse("Late culture data must be registered for CustomGame.");
        }
    }

    /// <summary>
    /// Throws on a blank ID or one already in the set.
    /// </summary>
    private static void AddId(HashSet<string> ids, XElement node)
    {
        var id = (string?)node.Attribute("id");
        if (string.IsNullOrWhiteSpace(id) || !ids.Add(id)) throw RefuseTemplate($"A generated late culture object has a missing or duplicate ID: {id}");
    }

    /// <summary>
    /// Checks each installed source against the lock with its exact ID and version; sizes are
    /// always checked, and hashes for all files except .tpac packages unless fullArt is true.
    /// </summary>
    private static void ValidateSources(Receipt receipt, IReadOnlyList<LateCulturesSource> sources, bool fullArt, IProgress<string>? progress, CancellationToken cancellationToken, string? language = null)
    {
        foreach (var source in sources)
        {
            var locked = receipt.SourceModules!.FirstOrDefault(module => module.Id == source.Id && module.Version == source.Version);
            // A usable lock must list files, including SubModule.xml and at least one file under
            // AssetPackages/.
            if (locked?.Files is not { Count: > 0 } ||
                !locked.Files.Any(file => file.Path == "SubModule.xml") ||
                !locked.Files.Any(file => file.Path.StartsWith("AssetPackages/", StringComparison.Ordinal)))
                throw RefuseTemplate($"The installed source version does not match the late culture selection: {source.Id}");
            if (locked.Files.Select(file => file.Path).Distinct(StringComparer.Ordinal).Count() != locked.Files.Count)
                throw Refuse("The late culture source receipt contains duplicate paths.");
            foreach (var file in locked.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The localized flag marks .tpac files under AssetPackages; with data files and
                // the manifest these are the only paths a receipt may name.
                var localized = file.Path.StartsWith("AssetPackages/", StringComparison.Ordinal) && file.Path.EndsWith(".tpac", StringComparison.Ordinal);
                var data = file.Path.StartsWith("ModuleData/", StringComparison.Ordinal) && new[]
                { ".xml", ".xsl", ".xslt", ".mbproj" }.Contains(Path.GetExtension(file.Path), StringComparer.OrdinalIgnoreCase);
                if (file.Path is not "SubModule.xml" && !localized && !data) throw Refuse("The late culture receipt names an unsupported source path.");
                var path = SafeFile(source.Directory, file.Path);
                // The cheap size check runs before any hashing, so a changed length fails without
                // reading the file.
                if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
                    throw RefuseTemplate($"An installed armour source file is missing or changed: {source.Id}/{file.Path}");
                if (localized && !fullArt) continue;
                // Hash in chunks so large packages stay cancellable.
                progress?.Report(DomainText.For("Setup", language).Interpolated($"Checking {source.Id}: {file.Path}"));
                using var stream = File.OpenRead(path);
                using var hash = SHA256.Create();
                // A one-megabyte buffer with a cancellation check per chunk keeps large packages
                // cancellable mid-file.
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = stream.Read(buffer)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    hash.TransformBlock(buffer, 0, read, buffer, 0);
                }
                hash.TransformFinalBlock([], 0, 0);
                // Receipt hashes are lowercase hex, so the computed hash is lowered before
                // comparing.
                if (Convert.ToHexString(hash.Hash!).ToLowerInvariant() != file.Sha256)
                    throw RefuseTemplate($"An installed armour source file is changed: {source.Id}/{file.Path}");
            }
        }
    }

    private static void ValidateInstalled(
        string module,
        IReadOnlyDictionary<string, byte[]> template,
        IReadOnlyList<LateCulturesSource> sources,
        Receipt receipt,
        bool full)
    {
        if (!Directory.Exists(module)) throw Refuse("Build the half-plate and full-plate culture packs from the installed armour modules.");
        // Linked entries inside an installed folder are refused before any file is read.
        EnsureNoLinks(module);
        var expected = Planned(template, receipt, full);
        // The folder must hold exactly the planned relative paths; an extra or missing file means
        // incomplete.
        var installed = Directory.EnumerateFiles(module, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(module, path).Replace('\\', '/')).ToHashSet(StringComparer.Ordinal);
        if (!installed.SetEquals(expected.Keys)) throw Refuse("The installed late culture pack is incomplete; rebuild it.");
        foreach (var (path, expectedBytes) in expected)
        {
            var file = SafeFile(module, path);
            // The manifest is compared with its source-rewritten form through
            // GameVersionLabels.SameButForGame; other files must match length and hash.
            if (path == "SubModule.xml" ? !GameVersionLabels.SameButForGame(File.ReadAllBytes(file), ForSources(expectedBytes, sources)) :
                new FileInfo(file).Length != expectedBytes.Length || Hash(File.ReadAllBytes(file)) != Hash(expectedBytes))
                throw RefuseTemplate($"The installed late culture pack changed; rebuild it: {path}");
        }
    }

    /// <summary>
    /// For each source, replaces the DependentVersion value of its DependedModule with the
    /// XML-escaped installed version; for example Id="XIIIc Armory" DependentVersion="x" with
    /// installed version 1.2 becomes DependentVersion="1.2". Only elements with Id followed by
    /// DependentVersion in this form are changed.
    /// </summary>
    internal static byte[] ForSources(byte[] manifest, IReadOnlyList<LateCulturesSource> sources)
    {
        var text = Encoding.UTF8.GetString(manifest);
        foreach (var source in sources)
            text = Regex.Replace(text, @"(<DependedModule\s+Id=""" + Regex.Escape(source.Id) + @"""\s+DependentVersion="")[^""]*("")",
                match => match.Groups[1].Value + System.Security.SecurityElement.Escape(source.Version) + match.Groups[2].Value, RegexOptions.CultureInvariant);
        return Encoding.UTF8.GetBytes(text);
    }

    private static string SafeFile(string root, string relative)
    {
        ValidateRelative(relative);
        // The trailing separator keeps a sibling such as ModuleX from passing the prefix test for
        // Module.
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix test ignores case.
        if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw Refuse("A late culture path leaves its module.");
        return path;
    }

    private static void ValidateRelative(string relative)
    {
        // Refuses blank, rooted, backslash and colon paths and any empty, "." or ".." segment, so
        // "a//b", "./a", "../x" and "C:x" all fail.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains('\\') || relative.Contains(':') ||
            relative.Split('/').Any(part => part is "" or "." or ".."))
            throw Refuse("A late culture receipt contains an unsafe path.");
    }

    /// <summary>
    /// Checks the path and then its children, so a reparse point anywhere below throws before its
    /// contents are listed.
    /// </summary>
    private static void EnsureNoLinks(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path)) return;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Refuse("The late culture installation cannot replace linked folders.");
        if (Directory.Exists(path)) foreach (var child in Directory.EnumerateFileSystemEntries(path)) EnsureNoLinks(child);
    }

    /// <summary>
    /// Deletes only a directory directly in parent whose name starts with prefix; anything else
    /// throws.
    /// </summary>
    private static void DeleteOwned(string path, string parent, string prefix)
    {
        if (!Directory.Exists(path)) return;
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(path).StartsWith(prefix, StringComparison.Ordinal))
            throw Refuse("An invalid late culture staging folder was found.");
        // Keep the completed install when its temporary folder changes underfoot.
        try
        {
            // IO and access errors are swallowed, but a link found by EnsureNoLinks still throws
            // out of the finally block.
            EnsureNoLinks(path);
            Directory.Delete(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static XDocument ReadXml(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        // DTDs are prohibited, no resolver is used and documents are capped at 32 Mi characters;
        // exceeding the cap throws XmlException, which ReadFailure accepts.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Lowercase hex matches the format of receipt hashes.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static LateCulturesBuildException Refuse(string message) => new(message);
    /// <summary>
    /// Hands the format and its arguments separately to LateCulturesBuildException.From.
    /// </summary>
    private static LateCulturesBuildException RefuseTemplate(FormattableString message) => LateCulturesBuildException.From(message);
    /// <summary>
    /// Exception kinds that TemplateFor, FindSources and Status treat as expected failures;
    /// InvalidOperationException also covers First finding no match.
    /// </summary>
    private static bool ReadFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or JsonException or XmlException or LateCulturesBuildException or ArgumentException or NotSupportedException or InvalidOperationException;
}
