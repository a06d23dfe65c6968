/*
 * Prepares and checks a third-party lance module in the game's Modules folder. Install checks the
 * chosen zip's SHA-256 and every entry path, extracts into a staging folder beside the game root,
 * and checks each file against the manifest embedded in this assembly (Known). It then audits the
 * files against the base-game definitions, packs the lance art and writes a receipt, and only then
 * swaps the staging folder into place, keeping any earlier module as a backup. Status repeats the
 * receipt and file checks without throwing for the listed read failures. ForLaunch uses that
 * status to drop the module from a load order or append it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Orchestration.KingsArms;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Orchestration.Installs;

public static class VlandianLancesInstall
{
    /// <summary>
    /// Every staging, art, backup and temporary-receipt entry Install creates under the game root
    /// starts with this prefix plus a kind. DeleteOwned refuses to delete a folder whose name does
    /// not carry it.
    /// </summary>
    private const string Prefix = "JalleDex.VlandianLances.";
    /// <summary>
    /// Status asks for a fresh preparation when a receipt has a schema below 2 or no pack. It
    /// treats any other schema than 2 as outdated.
    /// </summary>
    private const int ReceiptSchema = 2;

    /// <summary>
    /// Collects the ids the module declares, refuses any base-module element of the same kind with
    /// the same id, then requires the module's XSL transform to do no more than append its own
    /// crafting pieces. Install calls it on the staging folder before packing.
    /// </summary>
    private static void AuditNativeDefinitions(string root, string module, System.Threading.CancellationToken cancellationToken)
    {
        Dictionary<string, HashSet<string>> declared = new(StringComparer.Ordinal)
        {
            ["Item"] = new(StringComparer.Ordinal),
            ["CraftingPiece"] = new(StringComparer.Ordinal),
            ["CraftingTemplate"] = new(StringComparer.Ordinal),
            ["WeaponDescription"] = new(StringComparer.Ordinal)
        };
        // Only these three module files add ids. A missing one throws FileNotFoundException, which
        // Install does not catch.
        foreach (string file in new[] { "TheWeapons.xml", "new_pieces.xml", "new_templates.xml" })
            foreach (XElement element in ReadXml(File.ReadAllBytes(Path.Combine(module, "ModuleData", file))).Descendants())
            {
                // CraftedItem is filed under Item, so a crafted item clashes with a plain
                // base-game Item of the same id.
                string? type = element.Name.LocalName == "CraftedItem" ? "Item" : element.Name.LocalName;
                // WeaponDescription is skipped here, so its set stays empty and a base-game
                // WeaponDescription id never counts as a clash at the check below.
                if (type == "WeaponDescription" || !declared.TryGetValue(type, out var ids)) continue;
                string? id = (string?)element.Attribute("id");
                if (id != null) ids.Add(id);
            }
        // A base module without a ModuleData folder is skipped, so an absent optional module does
        // not stop the audit.
        foreach (string sub in new[] { "Native", "SandBoxCore", "SandBox", "CustomBattle", "StoryMode", "NavalDLC" })
        {
            string data = Path.Combine(root, "Modules", sub, "ModuleData");
            if (!Directory.Exists(data)) continue;
            foreach (string xml in Directory.EnumerateFiles(data, "*.xml", SearchOption.AllDirectories))
            {
                // Cancellation is checked once per file because every XML under these folders is
                // parsed.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (XElement element in ReadXml(File.ReadAllBytes(xml)).Descendants())
                {
                    string? type = element.Name.LocalName == "CraftedItem" ? "Item" : element.Name.LocalName;
                    if (!declared.TryGetValue(type, out var ids)) continue;
                    string? id = (string?)element.Attribute("id");
                    // Kinds must match. If new_pieces.xml declares CraftingPiece "p", any base
                    // file with CraftingPiece id "p" refuses the module, but an Item "p" does not.
                    if (id != null && ids.Contains(id)) throw Refuse($"The lance module conflicts with the installed Native {type} '{id}'; this game build is not qualified.");
                }
            }
        }

        // The transform is read with the same DTD-free reader, so a DTD in it throws XmlException.
        XDocument transform = ReadXml(File.ReadAllBytes(Path.Combine(module, "ModuleData", "weapon_descriptions.xsl")));
        XNamespace xsl = "http://www.w3.org/1999/XSL/Transform";
        // Allowed match patterns are the identity template "@*|node()" and the first
        // AvailablePiece of each of the four polearm WeaponDescriptions.
        HashSet<string> ownedMatches = new(new[] { "OneHandedPolearm", "TwoHandedPolearm", "TwoHandedPolearm_Couchable", "TwoHandedPolearm_Bracing" }.Select(id => $"WeaponDescription[@id='{id}']/AvailablePieces/AvailablePiece[1]").Append("@*|node()"), StringComparer.Ordinal);
        foreach (XElement template in transform.Descendants(xsl + "template"))
        {
            // A template passes when it has exactly one xsl:copy, no other children except
            // AvailablePiece, and each AvailablePiece id is a CraftingPiece declared by this
            // module.
            bool adds = template.Elements(xsl + "copy").Count() == 1 && template.Elements().All(e => e.Name == xsl + "copy" || e.Name.LocalName == "AvailablePiece") && template.Elements("AvailablePiece").All(e => declared["CraftingPiece"].Contains((string?)e.Attribute("id") ?? ""));
            // A missing match attribute becomes an empty string, which is never allowed. One
            // failing template refuses the whole module.
            if (!ownedMatches.Contains((string?)template.Attribute("match") ?? string.Empty) || !adds) throw Refuse("The lance source changes shared Native weapon definitions beyond its own crafting-piece compatibility.");
        }
    }

    public const string SetupId = "vlandian-tournament-lances";
    public const string ModuleId = "VlandianKnightsLancesRedux";
    public const string TournamentItemId = "tournament_lance_1";
    public const string SupportedVersion = "v1.3.3";
    /// <summary>
    /// Known refuses an embedded manifest whose archive hash differs from this. Install compares
    /// the chosen archive's lowercase hex hash with the manifest value.
    /// </summary>
    public const string ArchiveSha256 = "472fbe64fb213d7b8d798e5fd16fb38ccf714457c7143f7458e64739f4448398";
    public const string DownloadPage = "https://www.nexusmods.com/mountandblade2bannerlord/mods/6526?tab=files&file_id=53822";
    /// <summary>
    /// The receipt lives at the game root, not in the module folder, so the file-set check in
    /// ValidateInstalled never sees it.
    /// </summary>
    public const string ReceiptName = "JalleDex.VlandianLances.install.json";

    public static string ModuleDirectory(string root) => Path.Combine(root, "Modules", ModuleId);
    public static string ReceiptPath(string root) => Path.Combine(root, ReceiptName);

    /// <summary>
    /// The public path runs a full status check, so every module file is hashed before launch.
    /// </summary>
    public static IReadOnlyList<string> ForLaunch(IReadOnlyList<string> order, string root, out string message)
        => ForLaunch(order, Status(root, true), out message);

    /// <summary>
    /// Any entry for the module is removed case-insensitively first. The module is then appended
    /// last, and only when ready. For example, [Native, X] when ready becomes [Native, X,
    /// SandBoxCore, CustomBattle, Sandbox, StoryMode, NavalDLC, module].
    /// </summary>
    internal static IReadOnlyList<string> ForLaunch(IReadOnlyList<string> order, VlandianLancesStatus prepared, out string message)
    {
        List<string> retained = order.Where(id => !string.Equals(id, ModuleId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (!prepared.Ready)
        {
            // A message appears only when the order actually held the module. A player who never
            // asked for it sees nothing.
            message = order.Count == retained.Count ? string.Empty : "Vlandian tournament lances were left out: " + prepared.Message;
            return retained;
        }
        // Missing required modules are added after existing entries, in this order, so all of them
        // load before the lance module.
        foreach (string required in new[] { "Native", "SandBoxCore", "CustomBattle", "Sandbox", "StoryMode", "NavalDLC" })
            if (!retained.Contains(required, StringComparer.OrdinalIgnoreCase)) retained.Add(required);
        retained.Add(ModuleId);
        message = "Prepared Vlandian tournament lances are being loaded for qualifying Vlandian jousters.";
        return retained;
    }

    /// <summary>
    /// By default only selected files are hashed (see ValidateInstalled). Passing true hashes all
    /// of them.
    /// </summary>
    public static VlandianLancesStatus Status(string root, bool validateOutputs = false, string? language = null)
        => Status(root, Known.Value, validateOutputs, language);

    /// <summary>
    /// Checks run in this order: manifest, NavalDLC, single copy, receipt, files. Exceptions that
    /// ReadFailure does not list still propagate to the caller.
    /// </summary>
    internal static VlandianLancesStatus Status(string root, Source source, bool full, string? language = null)
    {
        try
        {
            ValidateSource(source);
            RequireWarSails(root);
            RequireSingleCopy(root);
            // A missing receipt throws FileNotFoundException and becomes the download hint below.
            // A receipt holding JSON null is refused.
            Receipt receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllBytes(ReceiptPath(root))) ?? throw Refuse("Prepare the tournament lances from the original Nexus archive.");
            if (receipt.Schema < 2 || receipt.Pack is null) throw Refuse("Prepare the tournament lances again so JalleDex can pack their art for Bannerlord.");
            if (receipt.Schema != 2 || receipt.ArchiveSha256 != source.ArchiveSha256 || receipt.Version != source.Version || receipt.Files is null || receipt.Files.Count != source.Files.Count) throw Refuse("The tournament lance preparation receipt is outdated.");
            // The receipt's timestamps and pack are passed on, so the pack size is always checked
            // and its hash only in full mode.
            ValidateInstalled(ModuleDirectory(root), source, receipt.Files, full, receipt.Pack);
            return new VlandianLancesStatus(true, Text("Tournament lances are prepared. Start Bannerlord through JalleDex.", language), ModuleDirectory(root), source.Version);
        }
        catch (Exception ex) when (ReadFailure(ex))
        {
            // A missing file or folder means nothing is prepared yet, so the user gets the
            // download instruction. Other failures show their own message, localised.
            return new(false, Text(ex is FileNotFoundException or DirectoryNotFoundException ? "Download Vlandian Knight's Lances Redux 1.3.3, then prepare it here." : ex.Message, language), ModuleDirectory(root));
        }
    }

    /// <summary>
    /// Runs Install on the thread pool with the embedded manifest. The gate requires both that no
    /// Bannerlord process runs and that the caller's check passes, and it is evaluated at each
    /// BeforeMutation call.
    /// </summary>
    public static Task<VlandianLancesStatus> InstallAsync(
        string root,
        string archivePath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        Func<bool>? canInstall = null,
        string? language = null) => Task.Run(() =>
            Install(root, archivePath, Known.Value, progress, cancellationToken,
                () => BannerlordClosed() && (canInstall?.Invoke() ?? true), language), cancellationToken);

    /// <summary>
    /// move and pack let a caller replace Directory.Move and BuildPack. The rollback below always
    /// uses Directory.Move.
    /// </summary>
    internal static VlandianLancesStatus Install(
        string root,
        string archivePath,
        Source source,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        Func<bool>? canInstall = null,
        string? language = null,
        Action<string, string>? move = null,
        Func<string, string, string, CancellationToken, VlandianLancesPack>? pack = null)
    {
        // Root is normalised so the staging paths and the parent comparison in DeleteOwned agree.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string destination = Path.GetFullPath(ModuleDirectory(root));
        // A fresh id per run keeps folders from overlapping runs or leftover runs from colliding.
        string id = Guid.NewGuid().ToString("N");
        string staging = Path.Combine(root, Prefix + "building-" + id);
        string artStaging = Path.Combine(root, Prefix + "art-" + id);
        string backup = Path.Combine(root, Prefix + "previous-" + id);
        string receiptTemp = Path.Combine(root, Prefix + id + ".json");
        // Records whether an existing module went to the backup, so the rollback knows to move it
        // back.
        bool replaced = false;
        move ??= Directory.Move;
        // Runs before the first change to the game folder and again just before the swap, so a
        // game started during the long preparation stops the swap.
        void BeforeMutation()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (canInstall?.Invoke() == false) throw Refuse("Close Bannerlord before preparing tournament lances.");
        }
        try
        {
            ValidateSource(source);
            RequireWarSails(root);
            RequireSingleCopy(root);
            BeforeMutation();
            // The destination is checked recursively. Modules is checked only at its top level, so
            // other mods' folders are not walked. The receipt is checked only when it exists.
            EnsureNoLinks(destination);
            EnsureNoLinks(Path.Combine(root, "Modules"), false);
            if (File.Exists(ReceiptPath(root))) EnsureNoLinks(ReceiptPath(root));
            progress?.Report(Text("Checking the original tournament lance archive…", language));
            using (FileStream archive = File.Open(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Hashing reads to the end of the stream, so Position is reset before ZipArchive
                // reads it. leaveOpen keeps the FileStream's own using in charge of closing it.
                if (Hash(archive) != source.ArchiveSha256) throw Refuse("Choose the original Vlandian Knight's Lances Redux 1.3.3 Nexus archive (file 53822).");
                archive.Position = 0;
                using ZipArchive zip = new(archive, ZipArchiveMode.Read, true);
                // Keys are case-insensitive, so two entries differing only in case fail TryAdd and
                // are refused as duplicates.
                Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string raw = entry.FullName;
                    // Each entry must lie under the module folder name, compared case-sensitively.
                    if (!raw.StartsWith(ModuleId + "/", StringComparison.Ordinal))
                        throw Refuse("The lance archive contains a foreign module or path.");
                    // Directory entries have their paths checked but are not stored. The bare
                    // module-folder entry is skipped.
                    if (raw.EndsWith('/'))
                    {
                        if (raw != ModuleId + "/") ValidateRelative(raw[(ModuleId.Length + 1)..].TrimEnd('/'));
                        continue;
                    }
                    string relative = raw[(ModuleId.Length + 1)..];
                    ValidateRelative(relative);
                    // For zips made on Unix, the upper 16 bits of ExternalAttributes hold the file
                    // mode, and type 0xA000 is a symbolic link.
                    if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || !entries.TryAdd(relative, entry))
                        throw Refuse("The lance archive contains a linked or duplicate file.");
                }
                // The set comparison is ordinal, so case must match the manifest exactly. For
                // example, "assets/a.tpac" against a manifest "Assets/a.tpac" refuses, as does any
                // extra or missing file.
                if (!entries.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(source.Files.Select(f => f.Path)))
                    throw Refuse("The original lance archive file list does not match the supported release.");
                progress?.Report(Text("Preparing the original tournament lance module…", language));
                Directory.CreateDirectory(staging);
                // Each file's declared size is checked before extraction and its hash after
                // writing, so a tampered entry stops the run.
                foreach (SourceFile file in source.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ZipArchiveEntry entry = entries[file.Path];
                    if (entry.Length != file.Size) throw Refuse("A tournament lance source file has changed: " + file.Path);
                    string target = SafeFile(staging, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using (Stream input = entry.Open()) using (FileStream output = File.Create(target)) input.CopyTo(output);
                    if (FileHash(target) != file.Sha256) throw Refuse("A tournament lance source file failed verification: " + file.Path);
                }
                // Last-write ticks of each extracted file go into the receipt. Later quick checks
                // hash a file only when its ticks differ.
                List<Stamp> outputs = source.Files.Select(f => new Stamp(f.Path, File.GetLastWriteTimeUtc(SafeFile(staging, f.Path)).Ticks)).ToList();
                // No pack is passed yet, so any extra file in staging still counts as unexpected.
                ValidateInstalled(staging, source, outputs, true);
                progress?.Report(Text("Checking Native item and crafting identities…", language));
                AuditNativeDefinitions(root, staging, cancellationToken);
                progress?.Report(Text("Packing the tournament lance art for Bannerlord…", language));
                // BuildPack writes the package into staging at PackPath and uses artStaging as
                // scratch space.
                VlandianLancesPack packed = (pack ?? BuildPack)(staging, root, artStaging, cancellationToken);
                if (packed.Path != PackPath) throw Refuse("The tournament lance art was packed to an unexpected place.");
                // The second check accepts the new package file and verifies its size and hash.
                ValidateInstalled(staging, source, outputs, true, packed);
                // The receipt goes to a temporary file first and only replaces the live receipt
                // after the module move succeeds.
                File.WriteAllBytes(receiptTemp, JsonSerializer.SerializeToUtf8Bytes(new Receipt(ReceiptSchema, source.Version, source.ArchiveSha256, outputs, packed)));
                BeforeMutation();
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // An existing module is moved aside, not deleted.
                replaced = Directory.Exists(destination);
                if (replaced) move(destination, backup);
                try
                {
                    // If either move fails, the partial destination is removed, the backup is
                    // moved back and the error is rethrown.
                    move(staging, destination);
                    File.Move(receiptTemp, ReceiptPath(root), true);
                }
                catch
                {
                    if (Directory.Exists(destination)) DeleteOwnedModule(destination, root);
                    if (replaced) Directory.Move(backup, destination);
                    throw;
                }
                // The backup keeps its "previous-" name under root. The finally block never
                // deletes it.
                if (replaced) progress?.Report(Text("The previous lance module was retained in a backup beside Bannerlord.", language));
                progress?.Report(Text("Tournament lances prepared. Restart Bannerlord through JalleDex to load them.", language));
                return new(true, Text("Tournament lances are prepared.", language), destination, source.Version);
            }
        }
        finally
        {
            // After a successful move the staging folder no longer exists, so DeleteOwned returns
            // early. After a failure it removes the leftovers.
            DeleteOwned(staging, root, Prefix + "building-");
            DeleteOwned(artStaging, root, Prefix + "art-");
            if (File.Exists(receiptTemp)) File.Delete(receiptTemp);
        }
    }

    /// <summary>
    /// Checks a module folder for links, an exact file set, the pack, file sizes and hashes, the
    /// manifest identity and registrations, and the blunt tournament lance itself.
    /// </summary>
    private static void ValidateInstalled(string folder, Source source, IReadOnlyList<Stamp> stamps, bool full, VlandianLancesPack? pack = null)
    {
        EnsureNoLinks(folder);
        HashSet<string> expected = source.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        HashSet<string> actual = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(folder, path).Replace('\\', '/')).ToHashSet(StringComparer.Ordinal);
        if (pack is not null)
        {
            // The pack must sit at PackPath, must not be a manifest file and must exist. It is
            // then removed from actual so it is not counted as unexpected.
            if (pack.Path != PackPath || expected.Contains(pack.Path) || !actual.Contains(pack.Path))
                throw Refuse("The packed tournament lance art is missing.");
            string bytes = SafeFile(folder, pack.Path);
            // Size is always compared. The hash is compared only in full mode.
            if (new FileInfo(bytes).Length != pack.Size || (full && FileHash(bytes) != pack.Sha256))
                throw Refuse("The packed tournament lance art has changed.");
            actual.Remove(pack.Path);
        }
        // Extra files are allowed only under RuntimeDataCache/ and only when they end in .rdc or
        // .rdc.rtemp. Manifest files ending in .rdc.rtemp may be absent; every other manifest file
        // must be present.
        if (actual.Except(expected).Any(path => !path.StartsWith("RuntimeDataCache/", StringComparison.Ordinal)
            || (!path.EndsWith(".rdc", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".rdc.rtemp", StringComparison.OrdinalIgnoreCase)))
            || !expected.Where(path => !path.EndsWith(".rdc.rtemp", StringComparison.OrdinalIgnoreCase)).All(actual.Contains))
            throw Refuse("The prepared tournament lance module contains missing or unexpected files.");
        // Duplicate stamp paths make ToDictionary throw ArgumentException, which Status reports as
        // not ready.
        Dictionary<string, Stamp> expectedStamps = stamps.ToDictionary(s => s.Path, StringComparer.Ordinal);
        if (expectedStamps.Count != expected.Count || !expected.SetEquals(expectedStamps.Keys)) throw Refuse("The tournament lance receipt is incomplete.");
        foreach (SourceFile file in source.Files)
        {
            ValidateRelative(file.Path);
            string path = SafeFile(folder, file.Path);
            // Runtime cache files get their paths validated but no size or hash check, because
            // they may change or be missing.
            if (file.Path.StartsWith("RuntimeDataCache/", StringComparison.Ordinal)) continue;
            // Size is always compared. The hash is computed in full mode, for ModuleData files and
            // SubModule.xml, or when the ticks differ from the receipt. For example, an unchanged
            // Assets file with the same size and ticks is not hashed.
            if (new FileInfo(path).Length != file.Size
                || ((full || file.Path.StartsWith("ModuleData/", StringComparison.Ordinal) || file.Path == "SubModule.xml" || File.GetLastWriteTimeUtc(path).Ticks != expectedStamps[file.Path].LastWriteUtcTicks)
                    && FileHash(path) != file.Sha256)) throw Refuse("A prepared tournament lance file has changed: " + file.Path);
        }
        // The manifest must name this module and version, have no SubModules children, and list
        // NavalDLC among its DependedModule ids.
        XElement manifest = ReadXml(File.ReadAllBytes(Path.Combine(folder, "SubModule.xml"))).Root ?? throw Refuse("The tournament lance manifest is empty.");
        if ((string?)manifest.Element("Id")?.Attribute("value") != ModuleId
            || (string?)manifest.Element("Version")?.Attribute("value") != source.Version
            || (manifest.Element("SubModules") is { } manifestEntries && manifestEntries.Elements().Any())
            || manifest.Descendants("DependedModule").All(e => (string?)e.Attribute("Id") != "NavalDLC"))
            throw Refuse("The tournament lance module identity or requirements do not match.");
        // Each of the five registrations must appear exactly once. A duplicate makes
        // SingleOrDefault throw InvalidOperationException. Each must also list CustomGame as a
        // game type.
        foreach ((string id, string path) in new[] { ("CraftingPieces", "new_pieces"), ("CraftingTemplates", "new_templates"), ("Items", "TheWeapons"), ("WeaponDescriptions", "weapon_descriptions"), ("GameText", "module_strings") })
        {
            XElement? node = manifest.Descendants("XmlNode").SingleOrDefault(e => (string?)e.Element("XmlName")?.Attribute("id") == id && (string?)e.Element("XmlName")?.Attribute("path") == path);
            if (node is null || !node.Descendants("GameType").Any(e => (string?)e.Attribute("value") == "CustomGame"))
                throw Refuse("The tournament lance module does not register its complete CustomGame data.");
        }
        // Exactly one CraftedItem with the tournament id is accepted. Duplicates throw just as
        // above.
        XElement? lance = ReadXml(File.ReadAllBytes(Path.Combine(folder, "ModuleData", "TheWeapons.xml"))).Descendants("CraftedItem")
            .SingleOrDefault(e => (string?)e.Attribute("id") == TournamentItemId);
        XElement? blade = ReadXml(File.ReadAllBytes(Path.Combine(folder, "ModuleData", "new_pieces.xml"))).Descendants("CraftingPiece")
            .SingleOrDefault(e => (string?)e.Attribute("id") == "lance_blade_34");
        // The lance must have culture Vlandia, use the Lance template and the lance_blade_34
        // piece, and that piece's thrust damage must be Blunt.
        if (lance is null || (string?)lance.Attribute("culture") != "Culture.vlandia" || (string?)lance.Attribute("crafting_template") != "Lance"
            || !lance.Descendants("Piece").Any(e => (string?)e.Attribute("id") == "lance_blade_34")
            || (string?)blade?.Element("BladeData")?.Element("Thrust")?.Attribute("damage_type") != "Blunt")
            throw Refuse("The prepared module does not contain its original blunt Vlandian tournament lance.");
    }

    private static void RequireWarSails(string root)
    {
        // Requires the NavalDLC manifest to exist and declare Id NavalDLC.
        string manifest = Path.Combine(root, "Modules", "NavalDLC", "SubModule.xml");
        if (!File.Exists(manifest) || (string?)ReadXml(File.ReadAllBytes(manifest)).Root?.Element("Id")?.Attribute("value") != "NavalDLC")
            throw Refuse("Vlandian tournament lances require Bannerlord: War Sails (NavalDLC).");
    }
    private static bool BannerlordClosed()
    {
        // The lookup is by process name only. The Process handles are disposed whatever the
        // result.
        Process[] processes = Process.GetProcessesByName("Bannerlord");
        try
        {
            return processes.Length == 0;
        }
        finally
        {
            foreach (Process process in processes) process.Dispose();
        }
    }
    private static void RequireSingleCopy(string root)
    {
        // Single throws InvalidOperationException unless the setup catalogue has exactly one entry
        // for SetupId.
        JalleDexSetupModStatus mod = JalleDexSetup.Find(root).Mods.Single(mod => mod.Mod.Id == SetupId);
        if (mod.HasDuplicateInstalls) throw Refuse("Keep one Vlandian tournament lance module in its prepared Modules folder; a second installed copy was found.");
        JalleDexSetupInstall? selected = mod.Install;
        // No detected install passes. An install in any other folder than ModuleDirectory is
        // refused, compared case-insensitively.
        if (selected != null && !string.Equals(Path.GetFullPath(selected.Folder), Path.GetFullPath(ModuleDirectory(root)), StringComparison.OrdinalIgnoreCase)) throw Refuse("Keep one Vlandian tournament lance module in its prepared Modules folder; a second installed copy was found.");
    }

    /// <summary>
    /// Reads the embedded manifest once, on first use. With the default Lazy mode, an exception
    /// from the factory is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Source> Known = new(() =>
    {
        using Stream? resource = typeof(VlandianLancesInstall).Assembly.GetManifestResourceStream("JalleDex.VlandianLances.Source.json");
        Source value = JsonSerializer.Deserialize<Source>(resource!) ?? throw Refuse("The tournament lance source manifest is empty.");
        if (value.ModuleId != ModuleId || value.Version != SupportedVersion || value.ArchiveSha256 != ArchiveSha256) throw Refuse("The tournament lance source manifest is unsupported.");
        ValidateSource(value);
        return value;
    });

    private static void ValidateSource(Source source)
    {
        // Refuses a manifest whose paths differ only in case, so the case-insensitive entry
        // dictionary in Install cannot hide one of two such files.
        if (source.ModuleId != ModuleId || source.Version != SupportedVersion || source.ArchiveSha256.Length != 64
            || source.Files.Count == 0 || source.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != source.Files.Count)
            throw Refuse("The tournament lance source manifest is invalid.");
        foreach (SourceFile file in source.Files)
        {
            ValidateRelative(file.Path);
            // Each file needs a safe relative path, a non-negative size and a 64-character hash,
            // and may not be a .dll or .exe.
            if (file.Size < 0 || file.Sha256.Length != 64 || file.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw Refuse("A tournament lance source file is invalid.");
        }
    }

    /// <summary>
    /// Checks the path, then swaps forward slashes for the platform separator before combining.
    /// </summary>
    private static string SafeFile(string root, string relative) { ValidateRelative(relative); return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)); }
    private static void ValidateRelative(string path)
    {
        // For example, "ModuleData/x.xml" passes, while "../x", "a//b", "./a", "C:x" and "a\b" are
        // all refused.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains('\\') || path.Contains(':')
            || path.Split('/').Any(part => part is "" or "." or ".."))
            throw Refuse("An unsafe tournament lance path was refused.");
    }

    private static void EnsureNoLinks(string path, bool recursive = true)
    {
        // A path that does not exist passes. A reparse point is refused before it is entered, so
        // links are never followed.
        if (!Directory.Exists(path) && !File.Exists(path)) return;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Refuse("Tournament lance preparation cannot replace linked files or folders.");
        if (!recursive) return;
        // Checks every child of a directory in turn, each recursively.
        if (Directory.Exists(path)) foreach (string child in Directory.EnumerateFileSystemEntries(path)) EnsureNoLinks(child);
    }
    private static void DeleteOwned(string path, string parent, string prefix)
    {
        if (!Directory.Exists(path)) return;
        // Deletes only a direct child of parent whose name starts with the given prefix. Any other
        // path is refused.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)), StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(path).StartsWith(prefix, StringComparison.Ordinal)) throw Refuse("An unsafe tournament lance staging folder was refused.");
        EnsureNoLinks(path); Directory.Delete(path, true);
    }

    private static void DeleteOwnedModule(string path, string root)
    {
        // Rollback may delete only the module folder itself, compared case-insensitively.
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(ModuleDirectory(root)), StringComparison.OrdinalIgnoreCase))
            throw Refuse("An unsafe tournament lance rollback was refused.");
        EnsureNoLinks(path);
        Directory.Delete(path, true);
    }
    /// <summary>
    /// Picks UTF-8, UTF-16 or UTF-32 and the byte order from the leading bytes, skipping a
    /// byte-order mark when one is present. The decoders throw on invalid bytes.
    /// </summary>
    private static XDocument ReadXml(byte[] bytes)
    {
        bool Starts(byte[] prefix) => bytes.AsSpan().StartsWith(prefix);
        Encoding encoding = new UTF8Encoding(false, true);
        int offset = 0;
        if (Starts([0xFF, 0xFE, 0x00, 0x00])) { encoding = new UTF32Encoding(false, false, true); offset = 4; }
        else if (Starts([0x00, 0x00, 0xFE, 0xFF])) { encoding = new UTF32Encoding(true, false, true); offset = 4; }
        else if (Starts([0xEF, 0xBB, 0xBF])) offset = 3;
        else if (Starts([0xFF, 0xFE])) { encoding = new UnicodeEncoding(false, false, true); offset = 2; }
        else if (Starts([0xFE, 0xFF])) { encoding = new UnicodeEncoding(true, false, true); offset = 2; }
        else if (Starts([0, 0, 0, 0x3C])) encoding = new UTF32Encoding(true, false, true);
        else if (Starts([0x3C, 0, 0, 0])) encoding = new UTF32Encoding(false, false, true);
        else if (Starts([0, 0x3C, 0, 0x3F])) encoding = new UnicodeEncoding(true, false, true);
        else if (Starts([0x3C, 0, 0x3F, 0])) encoding = new UnicodeEncoding(false, false, true);
        using StringReader text = new(encoding.GetString(bytes, offset, bytes.Length - offset));
        using XmlReader reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L * 1024L * 1024L });
        return XDocument.Load(reader);
    }
    /// <summary>
    /// Hashes from the stream's current position and returns lowercase hex, the form used in the
    /// manifest and receipt.
    /// </summary>
    private static string Hash(Stream stream) => Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    private static string FileHash(string path) { using FileStream stream = File.OpenRead(path); return Hash(stream); }
    /// <summary>
    /// Messages are localised through the Setup text domain.
    /// </summary>
    private static string Text(string text, string? language) => JalleDex.Core.Localization.DomainText.For("Setup", language).Literal(text);
    private static VlandianLancesInstallException Refuse(string message) => new(message);
    /// <summary>
    /// Exceptions of these kinds become a not-ready status in Status. InvalidOperationException
    /// also covers the Single and SingleOrDefault failures.
    /// </summary>
    private static bool ReadFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or JsonException or XmlException or VlandianLancesInstallException or ArgumentException or NotSupportedException or InvalidOperationException;

    internal sealed record Source(string ModuleId, string Version, string ArchiveSha256, IReadOnlyList<SourceFile> Files);
    internal sealed record SourceFile(string Path, long Size, string Sha256);
    /// <summary>
    /// Ticks are UTC last-write times recorded after extraction.
    /// </summary>
    internal sealed record Stamp(string Path, long LastWriteUtcTicks);
    /// <summary>
    /// Pack defaults to null, so receipts without one still deserialize, and Status then asks for a
    /// fresh preparation.
    /// </summary>
    private sealed record Receipt(int Schema, string Version, string ArchiveSha256, IReadOnlyList<Stamp> Files, VlandianLancesPack? Pack = null);

    /// <summary>
    /// A forward-slash path relative to the module. Install refuses a pack reported at any other
    /// path.
    /// </summary>
    public const string PackPath = "AssetPackages/kb_vlandian_lances.tpac";

    /// <summary>
    /// Packs the models the lance pieces name from the module's own asset packages. Models the game
    /// already provides are left to the game, and a pack that would replace the game's art is refused.
    /// </summary>
    internal static VlandianLancesPack BuildPack(string module, string root, string scratch, CancellationToken cancellationToken)
    {
        // Runtime caches for the module's packages are looked up in this folder.
        string assets = Path.Combine(module, "Assets");
        string cache = Path.Combine(module, "RuntimeDataCache");
        // Collects distinct, non-empty mesh and holster_mesh attribute values from any element of
        // new_pieces.xml.
        List<string> wanted = ReadXml(File.ReadAllBytes(Path.Combine(module, "ModuleData", "new_pieces.xml")))
            .Descendants().Attributes().Where(a => a.Name.LocalName is "mesh" or "holster_mesh" && !string.IsNullOrEmpty(a.Value))
            .Select(a => a.Value).Distinct(StringComparer.Ordinal).ToList();
        if (wanted.Count == 0) throw Refuse("The tournament lance pieces name no models to pack.");

        Directory.CreateDirectory(scratch);
        List<TpacExtractor.Resource> art = [];
        try
        {
            // Packages are read in ordinal path order so the resource list is built the same way
            // on each run.
            foreach (string package in Directory.EnumerateFiles(assets, "*.tpac").OrderBy(p => p, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] header = new byte[36];
                using (FileStream open = File.OpenRead(package)) open.ReadExactly(header);
                // Takes the 16 bytes at offset 8 of the 36-byte header as a Guid. Its uppercase
                // "D" form names the package's cache file.
                string rdc = Path.Combine(cache, new Guid(header.AsSpan(8, 16).ToArray()).ToString("D").ToUpperInvariant() + ".rdc");
                string source = package;
                // With a cache, an expanded copy in scratch is read in place of the package.
                // Without one, a package is accepted only if none of its resources has segments.
                if (File.Exists(rdc))
                {
                    source = Path.Combine(scratch, Path.GetFileName(package));
                    KingsArmsRuntimeCache.Expand(package, rdc, source, cancellationToken);
                }
                else if (TpacExtractor.ReadTable(package).Any(r => r.Segments.Count > 0))
                    throw Refuse("A tournament lance model has no runtime data to pack: " + Path.GetFileName(package));
                // Resources whose names end in .fbx are left out of the candidate art.
                art.AddRange(TpacExtractor.ReadTable(source).Where(r => !r.Name.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase)));
            }
            // The game's own art: Native, SandBoxCore and NavalDLC.
            List<TpacExtractor.Resource> game = [];
            // Native art is required. SandBoxCore and NavalDLC art is used only when present.
            foreach (string sub in new[] { "Native", "SandBoxCore", "NavalDLC" })
            {
                string native = Path.Combine(root, "Modules", sub, "AssetPackages");
                if (!Directory.Exists(native))
                {
                    if (sub == "Native") throw Refuse("Bannerlord's own art packages are missing.");
                    continue;
                }
                foreach (string package in Directory.EnumerateFiles(native, "*.tpac").OrderBy(p => p, StringComparer.Ordinal))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    game.AddRange(TpacExtractor.ReadTable(package));
                }
            }
            // For example, with wanted [a, b, c], module art a and game art b, own is [a] and
            // missing is [c], so the build is refused.
            List<string> own = wanted.Where(name => art.Any(r => r.Name == name)).ToList();
            List<string> missing = wanted.Where(name => !own.Contains(name) && !game.Any(r => r.Name == name)).ToList();
            if (missing.Count > 0) throw Refuse("The tournament lance names models found nowhere: " + string.Join(", ", missing));
            if (own.Count == 0) throw Refuse("The tournament lance module brings no models of its own to pack.");
            // The Chosen list from Closure, built from the own names over the module and game
            // resources, is what gets written.
            List<TpacExtractor.Resource> closure = TpacExtractor.Closure(own, art, game, []).Chosen;
            List<string> shadowed = TpacExtractor.Shadowing(closure, game);
            // Any names that Shadowing reports for the chosen resources against the game's art
            // refuse the pack.
            if (shadowed.Count > 0) throw Refuse("Packing the tournament lances would replace the game's own art: " + string.Join(", ", shadowed));
            string target = Path.Combine(module, PackPath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // After writing, the package is verified and its table read back to confirm it holds
            // at least one of the module's own models.
            var generated = TpacExtractor.Write(target, closure, TpacExtractor.PackageGuid(closure));
            TpacExtractor.Verify(target, generated);
            if (!TpacExtractor.ReadTable(target).Any(r => own.Contains(r.Name))) throw Refuse("The packed tournament lance art lost its models.");
            using FileStream output = File.OpenRead(target);
            // Size and lowercase hash of the written file go into the receipt and are compared
            // again by ValidateInstalled.
            return new(PackPath, output.Length, Convert.ToHexString(SHA256.HashData(output)).ToLowerInvariant());
        }
        catch (KingsArmsBuildException ex)
        {
            // Packing errors become refusals with the same message, so Install's callers see one
            // exception type.
            throw Refuse("The tournament lance art could not be packed: " + ex.Message);
        }
    }
}
