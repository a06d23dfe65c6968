/*
 * Builds a staged game module from the contest source: it checks the source against a lock and
 * copies and renames the donor crafting pieces and recipes into new XML. It then gathers the
 * models those pieces reference into one renamed asset package and writes a JSON receipt of every
 * output file. Build runs in fixed stages (source check, data, art package, writing), and each
 * progress report is also a cancellation point. All XML is prepared in memory before the output
 * folder exists, so a data error leaves nothing on disk. Any failure after the folder is created
 * deletes it entirely.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Orchestration.KingsArms;

public static class KingsArmsBuilder {
    /// <summary>
    /// BuildRecord is the receipt written last into the output root, and PackageName is the single
    /// art package written under AssetPackages.
    /// </summary>
    public const string ModuleId = "KingsArms", BuildRecord = "kingsarms-build.json", PackageName = "kingsarms.tpac";
    public const int LayoutVersion = 1;

    /// <summary>
    /// The order matters: Definitions reads index 0 as the crafting templates and index 1 as the
    /// weapon descriptions, and the same two files are fingerprinted for the receipt.
    /// </summary>
    internal static string[] NativeDefinitions(string bannerlord) => [
        Path.Combine(bannerlord, "Modules", "Native", "ModuleData", "crafting_templates.xml"),
        Path.Combine(bannerlord, "Modules", "Native", "ModuleData", "weapon_descriptions.xml"),
    ];

    /// <summary>
    /// Each recipe yields one output item, twelve in all; a recipe with an empty Pieces list copies
    /// a donor CraftedItem, and one with pieces assembles a new CraftedItem from them.
    /// </summary>
    private static readonly Recipe[] Recipes =
        [
            new("3DArt_Artisan0001", "stiletto", "kb_royal_artisan_stiletto",
                "Royal Stiletto", "Dagger", "empire", []),
            new("3DArt_Artisan0001", "dec_halberd", "kb_royal_artisan_halberd",
                "Royal Decorated Halberd", "TwoHandedPolearm", "empire", []),
            new("3DArt_Artisan0001", "claymore", "kb_royal_artisan_claymore",
                "Royal Claymore", "TwoHandedSword", "battania", []),
            new("3DArt_Artisan0001", "sword_breaker", "kb_royal_artisan_sword_breaker",
                "Royal Sword Breaker", "OneHandedSword", "vlandia", []),
            Corner(1, "east", "Wolf of the East", "khuzait"),
            Corner(2, "south", "Order of the South", "aserai"),
            Corner(3, "north", "Might of the North", "sturgia"),
            Corner(4, "west", "Legend of the West", "vlandia"),
            Mace("warhammer", "Royal Warhammer", "Mace"),
            Mace("halberd", "Royal Halberd", "TwoHandedPolearm"),
            Mace("spear", "Royal Spear", "TwoHandedPolearm"),
            Mace("dagger", "Royal Dagger", "Dagger")
        ];

    /// <summary>
    /// Recipe order is kept; this list drives catalogue validation, the receipt's item list and the
    /// item count in the result.
    /// </summary>
    public static IReadOnlyList<string> ItemIds { get; } =
        Array.AsReadOnly(Recipes.Select(recipe => recipe.Id).ToArray());

    public static KingsArmsBuildResult Build(string sourceFolder, string bannerlord, string output,
        KingsArmsBuildInputs inputs, IProgress<KingsArmsBuildProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        // Checking cancellation before each report makes every progress point a checkpoint, and
        // the fraction is clamped to 0..1 so callers never see out-of-range values.
        void Report(KingsArmsBuildStage stage, double fraction) {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new KingsArmsBuildProgress(stage, Math.Clamp(fraction, 0, 1)));
        }

        string sourceRoot = KingsArmsSource.Find(sourceFolder)
            ?? throw new KingsArmsBuildException(
                "Choose the extracted official contest folder containing all three winning sets.");
        // Both paths are made absolute before the overlap checks so relative inputs cannot slip
        // past them.
        output = Path.GetFullPath(output);
        bannerlord = Path.GetFullPath(bannerlord);
        if (KingsArmsFiles.Overlaps(output, sourceRoot)
            || KingsArmsFiles.Overlaps(output, Path.Combine(bannerlord, "Modules")))
            throw new KingsArmsBuildException(
                "Build outside the source and outside Bannerlord's Modules folder, then install the verified result.");
        // The output must not exist yet; the catch block deletes the output, so reusing an
        // existing folder could destroy its contents.
        if (Directory.Exists(output) || File.Exists(output))
            throw new KingsArmsBuildException("Build output already exists; use an empty staging location.");
        KingsArmsFiles.ForbidLinks(output, Path.GetPathRoot(output));
        // outputMade stays false until this call creates the folder, so a failure before then
        // never deletes a path the builder did not make.
        bool outputMade = false;
        string? stagingWork = null;

        try {
            Report(KingsArmsBuildStage.CheckingSource, 0);
            var lockedSource = KingsArmsSource.Verify(sourceRoot, inputs.Lock,
                fraction => Report(KingsArmsBuildStage.CheckingSource, fraction), cancellationToken);
            // Both fingerprints are taken before any work and are stored in the receipt.
            string inputFingerprint = KingsArmsFiles.InputsFingerprint(inputs);
            string nativeFingerprint = KingsArmsFiles.Fingerprint(NativeDefinitions(bannerlord), false);

            Report(KingsArmsBuildStage.Data, 0);
            // Donor pieces are keyed by module and id, so the same id may appear in different
            // modules; a repeat within one module stops the build.
            var donorPieces = new Dictionary<(string Module, string Id), XElement>();
            foreach (string moduleName in KingsArmsSource.Modules) {
                var packDoc = KingsArmsFiles.ReadXml(Path.Combine(
                    sourceRoot, moduleName, "ModuleData", "custom_crafting_pieces.xml"));
                foreach (var piece in packDoc.Root!.Elements("CraftingPiece")) {
                    string id = Required(piece, "id");
                    if (!donorPieces.TryAdd((moduleName, id), new XElement(piece)))
                        throw new KingsArmsBuildException("Duplicate donor crafting piece: " + id);
                }
            }

            var items = new XElement("Items");
            var selectedPieces = new Dictionary<(string Module, string Id), XElement>();
            var templatePieceIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var recipe in Recipes) {
                // A recipe without pieces takes the single CraftedItem whose id matches DonorId
                // from its module's weapons.xml, and more than one match makes SingleOrDefault
                // throw. A recipe with pieces gets a new CraftedItem whose Piece entries take
                // their Type from the donor piece's piece_type, with scale_factor 100.
                var item = recipe.Pieces.Length == 0
                    ? new XElement(KingsArmsFiles.ReadXml(Path.Combine(sourceRoot, recipe.Module,
                            "ModuleData", "weapons.xml")).Root!.Elements("CraftedItem")
                        .SingleOrDefault(element => (string?)element.Attribute("id") == recipe.DonorId)
                        ?? throw new KingsArmsBuildException(
                            "A required donor recipe is absent: " + recipe.DonorId))
                    : new XElement("CraftedItem",
                        new XElement("Pieces", recipe.Pieces.Select(id => new XElement("Piece",
                            new XAttribute("id", id),
                            new XAttribute("Type", Required(
                                donorPieces[(recipe.Module, id)], "piece_type")),
                            new XAttribute("scale_factor", "100")))));
                // These attributes overwrite any the donor item carried; the name gets a
                // localisation key equal to the new item id.
                item.SetAttributeValue("id", recipe.Id);
                item.SetAttributeValue("name", "{=" + recipe.Id + "}" + recipe.Name);
                item.SetAttributeValue("crafting_template", TemplateId(recipe.Template));
                item.SetAttributeValue("culture", "Culture." + recipe.Culture);
                item.SetAttributeValue("is_merchandise", "false");
                // New piece ids are grouped by template role; Definitions uses each group to build
                // that role's template and description.
                if (!templatePieceIds.TryGetValue(recipe.Template, out var roleIds))
                    templatePieceIds[recipe.Template] = roleIds
                        = new HashSet<string>(StringComparer.Ordinal);
                // Piece references in the item are rewritten in place to the new ids, so items and
                // pieces stay consistent.
                foreach (var piece in item.Element("Pieces")!.Elements("Piece")) {
                    string oldId = Required(piece, "id");
                    if (!donorPieces.TryGetValue((recipe.Module, oldId), out XElement? source))
                        throw new KingsArmsBuildException("Recipe references missing piece: " + oldId);
                    string newId = PieceId(recipe.Module, oldId);
                    piece.SetAttributeValue("id", newId);
                    roleIds.Add(newId);
                    // A piece shared by several recipes is cloned only once, keyed by its original
                    // module and id.
                    if (!selectedPieces.ContainsKey((recipe.Module, oldId))) {
                        var chosen = new XElement(source);
                        chosen.SetAttributeValue("id", newId);
                        chosen.SetAttributeValue("is_default", "false");
                        string oldName = Required(chosen, "name");
                        // An existing "{=key}" prefix is stripped before the new key is added; for
                        // example "{=abc}Blade" becomes "{=kb_royal_piece_artisan_x}Blade" for a
                        // piece renamed kb_royal_piece_artisan_x.
                        if (oldName.StartsWith("{=", StringComparison.Ordinal) && oldName.Contains('}'))
                            oldName = oldName[(oldName.IndexOf('}') + 1)..];
                        chosen.SetAttributeValue("name", "{=" + newId + "}" + oldName);
                        LimitDamage(chosen);
                        selectedPieces.Add((recipe.Module, oldId), chosen);
                    }
                }
                items.Add(item);
            }
            // The recipes must reach exactly 47 distinct pieces; any other count stops the build
            // before anything is written.
            if (selectedPieces.Count != 47)
                throw new KingsArmsBuildException("The selected set must contain all 47 crafting pieces.");
            ValidateCatalog(inputs.Catalog, ItemIds);
            var (templates, descriptions) = Definitions(bannerlord, templatePieceIds);
            Report(KingsArmsBuildStage.Data, 1);

            // The output is created only after all data and catalogue checks pass; from here on
            // the catch block removes it on failure.
            Directory.CreateDirectory(output);
            outputMade = true;
            // Staging lives inside the output, so deleting the output on failure also removes any
            // expanded packages.
            stagingWork = Path.Combine(output, ".building");
            Directory.CreateDirectory(stagingWork);

            Report(KingsArmsBuildStage.ArtPackage, 0);
            var selectedResources = new List<ShogunsBlade.TpacExtractor.Resource>();
            foreach (var package in lockedSource.Files
                                        .Where(file => file.Path.EndsWith(".tpac",
                                            StringComparison.OrdinalIgnoreCase))) {
                cancellationToken.ThrowIfCancellationRequested();
                string packagePath = KingsArmsFiles.SafeFile(sourceRoot, package.Path);
                // Packages saved by the current editor keep their assets in a locked companion
                // runtime cache named after the package GUID; expand it before reading the table.
                if (package.Path.StartsWith("FourCornersOfEarth/Assets/", StringComparison.Ordinal)) {
                    // The cache name comes from header bytes 8 to 23 read as a GUID and formatted
                    // uppercase with hyphens; the lookup against the locked files ignores case.
                    byte[] header = new byte[36];
                    using (var read = File.OpenRead(packagePath))
                        read.ReadExactly(header);
                    string expectedCache = "FourCornersOfEarth/RuntimeDataCache/" +
                        new Guid(header.AsSpan(8, 16).ToArray()).ToString("D").ToUpperInvariant() + ".rdc";
                    var cache = lockedSource.Files.SingleOrDefault(candidate =>
                        candidate.Path.Equals(expectedCache, StringComparison.OrdinalIgnoreCase));
                    if (cache is not null) {
                        string expanded = Path.Combine(stagingWork, Path.GetFileName(packagePath));
                        KingsArmsRuntimeCache.Expand(packagePath,
                            KingsArmsFiles.SafeFile(sourceRoot, cache.Path), expanded, cancellationToken);
                        packagePath = expanded;
                    } else if (ShogunsBlade.TpacExtractor.ReadTable(packagePath).Any(resource =>
                                   resource.Segments.Count > 0))
                        throw new KingsArmsBuildException(
                            "An editor package lacks its locked runtime cache: " + package.Path);
                }
                // Resources whose first 16 record bytes equal this fixed GUID, and .fbx resources,
                // are left out of the art selection.
                selectedResources.AddRange(ShogunsBlade.TpacExtractor.ReadTable(packagePath)
                    .Where(resource =>
                        new Guid(resource.Record.AsSpan(0, 16).ToArray()) != new Guid("3eba3679-debd-4c7a-8f9f-666ef7f9d60e")
                        && !resource.Name.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase)));
            }
            // Names are matched ignoring case, and when several packages hold the same name, the
            // first in locked-file order wins.
            var resourceByName = selectedResources.GroupBy(resource => resource.Name,
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var modelNames = new HashSet<string>(StringComparer.Ordinal);
            var bodyNames = new HashSet<string>(StringComparer.Ordinal);
            // Mesh attributes are rewritten to the renamed art name, and their models are
            // collected for the closure. Collision body names are kept unchanged because they must
            // resolve against the game's own packages.
            foreach (var itemElement in selectedPieces.Values) {
                foreach (var attribute in itemElement.DescendantsAndSelf().Attributes()
                             .Where(attribute => attribute.Name.LocalName is "mesh"
                                                 or "holster_mesh")) {
                    if (string.IsNullOrEmpty(attribute.Value))
                        continue;
                    if (!resourceByName.TryGetValue(attribute.Value, out var model))
                        throw new KingsArmsBuildException(
                            "Weapon model absent from the verified art: " + attribute.Value);
                    modelNames.Add(model.Name);
                    attribute.Value = ArtName(model.Name);
                }
                foreach (var body in itemElement.Descendants().Attributes("body_name"))
                    if (!string.IsNullOrEmpty(body.Value))
                        bodyNames.Add(body.Value);
            }

            var gameResources = new List<ShogunsBlade.TpacExtractor.Resource>();
            // Native packages are required and SandBoxCore is optional; files are read in ordinal
            // path order so the collected list is the same on every run.
            foreach (string moduleName in new[] { "Native", "SandBoxCore" }) {
                string packages = Path.Combine(bannerlord, "Modules", moduleName, "AssetPackages");
                if (!Directory.Exists(packages))
                    if (moduleName == "Native")
                        throw new KingsArmsBuildException(
                            "Bannerlord's native asset packages are missing.");
                    else
                        continue;
                foreach (string path in Directory.EnumerateFiles(packages, "*.tpac")
                             .OrderBy(path => path, StringComparer.Ordinal)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    gameResources.AddRange(ShogunsBlade.TpacExtractor.ReadTable(path));
                }
            }
            var gameNames = gameResources.Select(resource => resource.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var missingBodies = bodyNames.Where(body => !gameNames.Contains(body)).ToList();
            if (missingBodies.Count > 0)
                throw new KingsArmsBuildException(
                    "Native collision bodies are absent: " + string.Join(", ", missingBodies));

            // The renaming happens only after the closure is computed, so dependencies are
            // resolved under the donors' original names.
            var closureResources = ShogunsBlade.TpacExtractor.Closure(modelNames.ToList(),
                selectedResources, gameResources, []).Item1;
            var selected = closureResources.Select(Rename).ToList();
            // Any renamed resource returned by Shadowing stops the build before the package file
            // is written.
            var hijacks = ShogunsBlade.TpacExtractor.Shadowing(selected, gameResources);
            if (hijacks.Count > 0)
                throw new KingsArmsBuildException(
                    "Royal art would replace native resources: " + string.Join(", ", hijacks));
            string outputPackage = Path.Combine(output, "AssetPackages", PackageName);
            Directory.CreateDirectory(Path.GetDirectoryName(outputPackage)!);
            // The package GUID is derived from the selected resources, and the written entries are
            // then read back by Verify. Both steps report through the same ArtPackage stage using
            // the extractor's fraction mappings.
            var entries = ShogunsBlade.TpacExtractor.Write(outputPackage, selected,
                ShogunsBlade.TpacExtractor.PackageGuid(selected),
                (done, total) => Report(KingsArmsBuildStage.ArtPackage,
                    ShogunsBlade.TpacExtractor.Writing(done, total)));
            ShogunsBlade.TpacExtractor.Verify(outputPackage, entries,
                (done, total) => Report(KingsArmsBuildStage.ArtPackage,
                    ShogunsBlade.TpacExtractor.Checking(done, total)));
            Report(KingsArmsBuildStage.ArtPackage, 1);

            Report(KingsArmsBuildStage.Writing, 0);
            string moduleData = Path.Combine(output, "ModuleData");
            KingsArmsFiles.WriteXml(Path.Combine(moduleData, "kb_royal_items.xml"), items);
            KingsArmsFiles.WriteXml(Path.Combine(moduleData, "kb_royal_crafting_pieces.xml"),
                new XElement("CraftingPieces", selectedPieces.Values));
            KingsArmsFiles.WriteXml(Path.Combine(moduleData,
                "kb_royal_crafting_templates.xml"), templates);
            KingsArmsFiles.WriteXml(Path.Combine(moduleData,
                "kb_royal_weapon_descriptions.xml"), descriptions);
            // These three caller-supplied files are copied unchanged; the catalogue was already
            // validated against ItemIds.
            File.Copy(inputs.SubModule, Path.Combine(output, "SubModule.xml"));
            File.Copy(inputs.Credits, Path.Combine(output, "CREDITS.md"));
            File.Copy(inputs.Catalog, Path.Combine(moduleData, "kb_royal_catalog.xml"));
            // Staging is removed before the file listing so expanded packages never appear in the
            // receipt.
            Directory.Delete(stagingWork, true);
            stagingWork = null;

            cancellationToken.ThrowIfCancellationRequested();
            // Paths are listed in ordinal order for a stable receipt; the receipt itself is
            // written afterwards and so is not part of its own list.
            var files = Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.Ordinal).Select(path => KingsArmsFiles.Describe(path, output))
                .ToList();
            var receipt = new KingsArmsReceipt(1, LayoutVersion, ModuleId, inputs.JalleDexVersion,
                inputFingerprint, lockedSource.ArchiveSha256, nativeFingerprint, files,
                ItemIds.ToList(), entries.Count);
            // The JSON is written as UTF-8 without a byte-order mark and with a trailing newline.
            File.WriteAllText(Path.Combine(output, BuildRecord),
                JsonSerializer.Serialize(receipt, KingsArmsFiles.Json) + "\n",
                new UTF8Encoding(false));
            Report(KingsArmsBuildStage.Writing, 1);
            return new KingsArmsBuildResult(output, ItemIds.Count, entries.Count);
        } catch {
            if (outputMade && Directory.Exists(output))
                Directory.Delete(output, true);
            throw;
        }
    }

    /// <summary>
    /// For each role, copies the native template and description with that exact id (Single throws
    /// on none or several) and renames them. It limits their piece lists to the new ids in ordinal
    /// order and ties each template to its one new description. For example, role TwoHandedSword
    /// becomes kb_royal_template_twohandedsword with kb_royal_description_twohandedsword.
    /// </summary>
    private static (XElement Templates, XElement Descriptions) Definitions(
        string bannerlord, Dictionary<string, HashSet<string>> rolePieces) {
        string[] paths = NativeDefinitions(bannerlord);
        var templateDocument = KingsArmsFiles.ReadXml(paths[0]);
        var descriptionDocument = KingsArmsFiles.ReadXml(paths[1]);
        var templates = new XElement("CraftingTemplates");
        var descriptions = new XElement("WeaponDescriptions");
        foreach ((string role, var pieceIds) in rolePieces) {
            var template = new XElement(templateDocument.Root!.Elements("CraftingTemplate")
                .Single(element => (string?)element.Attribute("id") == role));
            var description = new XElement(descriptionDocument.Root!.Elements("WeaponDescription")
                .Single(element => (string?)element.Attribute("id") == role));
            template.SetAttributeValue("id", TemplateId(role));
            // If the native element lacks UsablePieces or WeaponDescriptions, the null-conditional
            // call adds nothing, and the copy keeps no replacement list.
            template.Element("UsablePieces")?.ReplaceWith(new XElement("UsablePieces",
                pieceIds.OrderBy(id => id, StringComparer.Ordinal).Select(id => new XElement("UsablePiece",
                    new XAttribute("piece_id", id)))));
            template.Element("WeaponDescriptions")?.ReplaceWith(new XElement("WeaponDescriptions",
                new XElement("WeaponDescription", new XAttribute("id", DescriptionId(role)))));
            // ToList takes a snapshot so StatsData entries can be removed while looping. Only the
            // entry for this role survives, retargeted to the new description id.
            foreach (var stat in template.Elements("StatsData")
                         .Where(element => element.Attribute("weapon_description") is not null).ToList()) {
                if ((string?)stat.Attribute("weapon_description") == role)
                    stat.SetAttributeValue("weapon_description", DescriptionId(role));
                else
                    stat.Remove();
            }
            description.SetAttributeValue("id", DescriptionId(role));
            description.Element("AvailablePieces")?.ReplaceWith(new XElement("AvailablePieces",
                pieceIds.OrderBy(id => id, StringComparer.Ordinal).Select(id => new XElement("AvailablePiece",
                    new XAttribute("id", id)))));
            templates.Add(template);
            descriptions.Add(description);
        }
        return (templates, descriptions);
    }

    /// <summary>
    /// Every attribute named item, itemId or item_id anywhere in the catalogue must name a produced
    /// item, compared case-sensitively; a catalogue with no such attributes passes.
    /// </summary>
    private static void ValidateCatalog(string path, IReadOnlyList<string> itemIds) {
        foreach (var attribute in KingsArmsFiles.ReadXml(path).Descendants().Attributes().Where(attribute =>
                     attribute.Name.LocalName is "item" or "itemId" or "item_id")) {
            if (!itemIds.Contains(attribute.Value, StringComparer.Ordinal))
                throw new KingsArmsBuildException("The royal catalogue names an item not produced by this builder: " + attribute.Value);
        }
    }

    /// <summary>
    /// Only a missing attribute fails here; an empty value is returned as it is.
    /// </summary>
    private static string Required(XElement element, string attribute) =>
        (string?)element.Attribute(attribute)
        ?? throw new KingsArmsBuildException("A required weapon attribute is absent: " + attribute);

    private static string TemplateId(string role) => "kb_royal_template_" + role.ToLowerInvariant();
    private static string DescriptionId(string role) => "kb_royal_description_" + role.ToLowerInvariant();
    private static string ArtName(string name) => "kb_royal_art_" + name.ToLowerInvariant();

    /// <summary>
    /// The module picks the prefix, and any module other than the two named gets mrm_; for example
    /// module MRM_RoyalArmoury_Pack with id Blade_A gives kb_royal_piece_mrm_blade_a.
    /// </summary>
    private static string PieceId(string module, string id) =>
        "kb_royal_piece_" + (module == "3DArt_Artisan0001" ? "artisan_"
            : module == "FourCornersOfEarth" ? "corners_" : "mrm_") + id.ToLowerInvariant();

    /// <summary>
    /// Each Swing or Thrust factor is lowered to the cap for its damage type and never raised. For
    /// example, Pierce 5.25 becomes "3.4", and an untyped 2.123456 stays below 2.8 and is written
    /// as "2.123". A missing, unparsable, non-finite or non-positive factor stops the build.
    /// </summary>
    private static void LimitDamage(XElement piece) {
        foreach (var motion in piece.Descendants().Where(element =>
                     element.Name.LocalName is "Swing" or "Thrust")) {
            double cap = (string?)motion.Attribute("damage_type") switch {
                "Cut" => 4.1,
                "Pierce" => 3.4,
                _ => 2.8
            };
            if (!double.TryParse((string?)motion.Attribute("damage_factor"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double factor)
                || !double.IsFinite(factor) || factor <= 0)
                throw new KingsArmsBuildException("A donor damage factor is invalid.");
            motion.SetAttributeValue("damage_factor",
                Math.Min(factor, cap).ToString("0.###", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Rebuilds the record with the new name: bytes before offset 36 are kept, then the 4-byte name
    /// length and the new name are written, then everything after the old name. Offsets that point
    /// past the name shift by the length change. For example, "sword" (5 bytes) becomes
    /// "kb_royal_art_sword" (18 bytes), so MetaSpan and each segment start move by 13.
    /// </summary>
    private static ShogunsBlade.TpacExtractor.Resource Rename(
        ShogunsBlade.TpacExtractor.Resource resource) {
        int oldLength = Encoding.UTF8.GetByteCount(resource.Name);
        string renamed = ArtName(resource.Name);
        byte[] renamedBytes = Encoding.UTF8.GetBytes(renamed);
        int difference = renamedBytes.Length - oldLength;
        using var stream = new MemoryStream();
        stream.Write(resource.Record.AsSpan(0, 36));
        stream.Write(BitConverter.GetBytes(renamedBytes.Length));
        stream.Write(renamedBytes);
        stream.Write(resource.Record.AsSpan(40 + oldLength));
        return new ShogunsBlade.TpacExtractor.Resource {
            Path = resource.Path, Index = resource.Index, Guid = resource.Guid,
            Name = renamed, Record = stream.ToArray(),
            MetaSpan = (resource.MetaSpan.Item1 + difference, resource.MetaSpan.Item2 + difference),
            Segments = resource.Segments.Select(segment => (segment.Item1 + difference, segment.Item2, segment.Item3)).ToList(),
            Deps = resource.Deps
        };
    }

    /// <summary>
    /// Corner recipes assemble their item from four numbered pieces; Corner(1, "east", ...) uses
    /// swordsman_blade_1 through swordsman_pommel_1 for item kb_royal_four_corners_east.
    /// </summary>
    private static Recipe Corner(int number, string region, string name, string culture) => new(
        "FourCornersOfEarth", "",
        "kb_royal_four_corners_" + region, name, "TwoHandedSword", culture,
        ["swordsman_blade_" + number, "swordsman_guard_" + number,
            "swordsman_grip_" + number, "swordsman_pommel_" + number]);

    /// <summary>
    /// Mace recipes copy a donor item by id, so Mace("warhammer", ...) needs the CraftedItem
    /// ArmourySmithwarhammer_low in that module's weapons.xml.
    /// </summary>
    private static Recipe Mace(string weapon, string name, string role) => new(
        "MRM_RoyalArmoury_Pack", "ArmourySmith" + weapon + "_low",
        "kb_royal_mrm_" + weapon, name, role, "battania", []);

    /// <summary>
    /// Template is a native crafting template id, used both to pick the native definitions and,
    /// lowercased, in the new template and description ids.
    /// </summary>
    private sealed record Recipe(string Module, string DonorId, string Id, string Name,
        string Template, string Culture, string[] Pieces);
}
