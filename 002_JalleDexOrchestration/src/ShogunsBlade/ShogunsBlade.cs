/*
 * Builds a derived module folder from an installed source folder in two phases. BuildData checks
 * the installed files against a lock and selects troops, items, holsters and maps. It then writes
 * every module file and a JSON provenance record holding SHA-256 digests of each input, and
 * returns a plan for the art package. Build runs that plan through TpacExtractor and copies the
 * credits file. Progress is reported per stage, and any failure after the output folder exists
 * deletes that folder before the exception is rethrown.
 */
using System.Reflection;
using System.Text;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.ShogunsBlade;

// Builds the derived ShogunsBlade distribution - the Shokuho troops, items
// and maps carried into JalleDex's own id space. The build folder holds the
// module files, the maps and the art package.
//
// Each run carries one provenance record naming the source it was derived
// from and the policies applied, so a build says which release of the source
// it was made from, under which policy.

public static class ShogunsBladeBuilder
{
    public const string ModuleId = "ShogunsBlade";
    public const string PackageName = "shogunsblade.tpac";
    /// <summary>
    /// Path relative to the output folder where the provenance JSON is written; it travels with the
    /// other module files.
    /// </summary>
    public const string BuildRecord = "ModuleData/shogunsblade-build.json";
    /// <summary>
    /// Written into the build record as layout_version.
    /// </summary>
    public const int LayoutVersion = 6;

    /// <summary>Read the installed source, check it against the lock, and
    /// build the distribution. ShokuhoChanged carries every difference.</summary>
    public static ShogunsBladeBuildResult Build(
        string shokuho, string bannerlord, string output, ShogunsBladeBuildInputs inputs,
        IProgress<ShogunsBladeBuildProgress>? progress = null)
    {
        // BuildData has already written the module files and map copies, so a failure in the art
        // step below still has to remove them.
        var (result, plan) = BuildData(shokuho, bannerlord, output, inputs, progress);
        try
        {
            progress?.Report(new(ShogunsBladeBuildStage.ArtPackage, 0));
            // The extractor reads the source's AssetPackages folder and writes a single package
            // under the module's AssetPackages folder, with its fraction forwarded into the
            // ArtPackage stage.
            var resources = TpacExtractor.Extract(Path.Combine(PyPaths.Resolve(shokuho), "AssetPackages"), bannerlord, plan,
                Path.Combine(result.Module, "AssetPackages", PackageName),
                fraction => progress?.Report(new(ShogunsBladeBuildStage.ArtPackage, fraction)));
            // File.Copy without overwrite throws if CREDITS.md already exists in the module, and
            // that failure also discards the build.
            File.Copy(inputs.Credits, Path.Combine(result.Module, "CREDITS.md"));
            progress?.Report(new(ShogunsBladeBuildStage.ArtPackage, 1));
            // Returns a copy of BuildData's result with ArtResources set to what the extractor
            // returned.
            return result with { ArtResources = resources };
        }
        catch
        {
            Discard(result.Module);
            throw;
        }
    }

    /// <summary>
    /// Does everything except the art package and returns the plan Build needs for it; copyFile
    /// replaces the map-copy step and defaults to File.Copy.
    /// </summary>
    public static (ShogunsBladeBuildResult Result, TpacPlan Plan) BuildData(
        string shokuho, string bannerlord, string output, ShogunsBladeBuildInputs inputs,
        IProgress<ShogunsBladeBuildProgress>? progress = null, Action<string, string>? copyFile = null)
    {
        void Report(ShogunsBladeBuildStage stage, double fraction)
            => progress?.Report(new(stage, Math.Clamp(fraction, 0, 1)));
        copyFile ??= File.Copy;
        var shokuhoRoot = PyPaths.Resolve(shokuho);
        output = Path.GetFullPath(output);
        // Overlap is checked both ways: an output inside the source, or a source inside the
        // output, is rejected.
        if (PyPaths.IsRelativeTo(output, shokuhoRoot) || PyPaths.IsRelativeTo(shokuhoRoot, output))
            throw new ShogunsBladeBuildException("Output must be separate from the installed source, with no overlap.");
        // Any existing file or folder at the output path is refused, so a build never merges into
        // an earlier one.
        if (Directory.Exists(output) || File.Exists(output))
            throw new ShogunsBladeBuildException("Output already exists; choose a new directory to preserve the prior audit.");
        // Set only once the output folder is made, so failures before writing begins leave nothing
        // to delete.
        var created = false;
        try
        {
            // Inputs are read once as raw bytes so that the bytes parsed are the same bytes hashed
            // into the record.
            var sourceLock = File.ReadAllBytes(inputs.Lock);
            var policy = File.ReadAllBytes(inputs.Policy);
            var rosterBytes = File.ReadAllBytes(inputs.Roster);
            var scenes = File.ReadAllBytes(inputs.Scenes);
            // Without a royal weapons file the empty catalogue is used, and its bytes are what
            // royal_weapons_sha256 records.
            byte[] royalWeaponBytes = inputs.RoyalWeapons is { } royalWeaponsPath
                ? File.ReadAllBytes(royalWeaponsPath)
                : ShogunsBladeRoyalWeapons.EmptyCatalogue;
            var royalWeapons = ShogunsBladeRoyalWeapons.Read(royalWeaponBytes);

            Report(ShogunsBladeBuildStage.CheckingShokuho, 0);
            var installedSource = ShokuhoLock.Read(shokuhoRoot, (done, total) =>
                Report(ShogunsBladeBuildStage.CheckingShokuho, total == 0 ? 1 : (double)done / total));
            var differences = ShokuhoLock.Verify(Json(sourceLock), installedSource.Description);
            // The build stops before any selection if the installed source differs from the lock
            // in any way, and it carries the full list of differences.
            if (differences.Count > 0) throw new ShokuhoChangedException(differences);

            Report(ShogunsBladeBuildStage.Troops, 0);
            var xml = new ShokuhoXml(installedSource.Xml);
            var roster = ShogunsBladeRoster.Read(Json(rosterBytes));
            // The ids to select are the roster's ids plus each royal weapon's source,
            // de-duplicated ordinally, so an id named in both is selected once.
            var chosen = ShokuhoSelection.Select(xml, Json(policy), roster.ShokuhoIds
                .Concat(royalWeapons.Select(choice => choice.Source)).Distinct(StringComparer.Ordinal));
            ShogunsBladeRoyalWeapons.AddAliases(chosen, xml, Json(policy), royalWeapons);
            // Holster entries come from the source's holster mod file checked against the game's
            // native holster file.
            var (holsters, holsterProvenance) = ShokuhoSelection.Holsters(
                chosen, xml.Bytes("ModuleData/item_holsters_mods.xml"),
                File.ReadAllBytes(Path.Combine(bannerlord, "Modules/Native/ModuleData/item_holsters.xml")));
            // Troop building also needs the game's own items and the JalleDex troops from the
            // given module data.
            var troops = ShogunsBladeRoster.Build(roster, chosen,
                ShogunsBladeRoster.GameItemsOf(bannerlord),
                ShogunsBladeRoster.JalleDexTroops(inputs.JalleDexModuleData));
            var files = ShogunsBladeRoster.ModuleFiles(
                File.ReadAllBytes(inputs.SubModule), troops, chosen, holsters);
            Report(ShogunsBladeBuildStage.Troops, 1);

            Report(ShogunsBladeBuildStage.Maps, 0);
            var maps = ShogunsBladeMaps.Build(shokuhoRoot, PyPaths.Resolve(bannerlord), Json(scenes),
                fraction => Report(ShogunsBladeBuildStage.Maps, fraction));
            // Any path produced by both the troop files and the maps aborts the build; the list is
            // sorted so the message is the same on every run.
            var occupied = files.Select(f => f.Key).Intersect(maps.Files.Select(f => f.Key), StringComparer.Ordinal)
                .OrderBy(k => k, StringComparer.Ordinal).ToList();
            if (occupied.Count > 0)
                throw new ShogunsBladeBuildException("the maps would overwrite " + string.Join(", ", occupied));
            files.AddRange(maps.Files);
            Report(ShogunsBladeBuildStage.Maps, 1);

            // shokuho_items counts chosen items less royal weapons, and tier_copies counts the
            // extra items troop building added. For example, 120 chosen with 5 royal weapons and
            // 150 troop items gives 115 and 30.
            var record = new PyDict
            {
                ["schema_version"] = 2L,
                ["layout_version"] = (long)LayoutVersion,
                ["equipment_catalogue_version"] = (long)EquipmentEras.Version,
                ["equipment_catalogue_sha256"] = Sha256(
                    Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(EquipmentEras.SourceBytes).Replace("\r\n", "\n"))),
                ["equipment_profiles"] = roster.Profiles.Cast<object>().ToList(),
                ["base_templates_sha256"] = ShogunsBladeTemplates.Digest(inputs.JalleDexModuleData,
                    roster.Troops.Select(t => (string)t["like"]!)),
                ["module"] = ModuleId,
                ["jalledex_version"] = inputs.JalleDexVersion,
                ["source_version"] = installedSource.Version, ["workshop_id"] = installedSource.WorkshopId,
                ["source_lock_sha256"] = Sha256(sourceLock), ["policy_sha256"] = Sha256(policy),
                ["armour_policy_sha256"] = Sha256(ArmourTierPolicy.SourceBytes),
                ["roster_sha256"] = Sha256(rosterBytes), ["royal_weapons_sha256"] = Sha256(royalWeaponBytes),
                ["royal_weapon_items"] = royalWeapons.Select(choice => (object)choice.Item).ToList(),
                ["tool_sha256"] = ToolSha256(), ["holsters"] = holsterProvenance,
                ["troops"] = (long)troops.Troops.Count, ["items"] = (long)troops.Items.Count,
                ["shokuho_items"] = (long)(chosen.Items.Count - royalWeapons.Count),
                ["tier_copies"] = (long)(troops.Items.Count - chosen.Items.Count),
                ["scenes_sha256"] = Sha256(scenes), ["scenes"] = (long)maps.Maps,
            };
            // The record is added to the file list so it is written in the same loop as the module
            // files, ending in a newline.
            files.Add(new(BuildRecord, Encoding.UTF8.GetBytes(PyJson.Dumps(record, indent: true) + "\n")));

            Report(ShogunsBladeBuildStage.Writing, 0);
            Directory.CreateDirectory(output);
            created = true;
            foreach (var (id, data) in files)
            {
                var path = Path.Combine(output, id);
                // Each file's parent folder is created first because ids may contain nested
                // folders.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, data);
            }
            var copied = 0;
            // Map files are copied rather than held in memory, and each copy is re-hashed against
            // the digest the maps step supplied.
            foreach (var (source, id, digest) in maps.Copies)
            {
                var path = Path.Combine(output, id);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                copyFile(source, path);
                // The lock verify caught a torn read; this catches a short
                // write, which the lock cannot see because it isn't reading.
                if (ShokuhoLock.HashFile(path) != digest)
                    throw new ShogunsBladeBuildException(id + " does not match its lock after copying");
                // Progress is the share of copies done; for example, 3 of 12 reports 0.25.
                Report(ShogunsBladeBuildStage.Writing, ++copied / (double)Math.Max(1, maps.Copies.Count));
            }
            // The art plan is taken from the chosen items and from what the maps say they need,
            // and is returned for Build to run.
            var plan = new TpacPlan(ShokuhoSelection.Meshes(chosen), ShokuhoSelection.Materials(chosen),
                ShokuhoSelection.NamedVariants(chosen), ShokuhoSelection.Bodies(chosen), maps.Needs);
            return (new(output, troops.Troops.Count, maps.Maps, 0), plan);
        }
        catch
        {
            if (created) Discard(output);
            throw;
        }
    }

    /// <summary>
    /// Cleanup swallows IO and permission errors so the caller's rethrown exception is the one that
    /// reached the catch, not a deletion failure.
    /// </summary>
    private static void Discard(string output)
    {
        try { Directory.Delete(output, true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Skips a leading UTF-8 byte order mark before parsing, and rejects any JSON whose top level
    /// is not an object.
    /// </summary>
    private static PyDict Json(byte[] data)
    {
        var start = data.Length is >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        return PyJson.Loads(data.AsSpan(start).ToArray()) as PyDict ?? throw new ShogunsBladeBuildException("A JSON input is not an object.");
    }
    /// <summary>
    /// Lowercase hex so digests in the record have one fixed spelling.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
    // The assembly file's own bytes where they exist; otherwise the manifest
    // module's version id stands in for them.
    private static string ToolSha256()
    {
        var assembly = typeof(ShogunsBladeBuilder).Assembly;
        // An assembly loaded without a file on disk has an empty Location, which is the case that
        // falls back to the module version id.
        return !string.IsNullOrEmpty(assembly.Location) && File.Exists(assembly.Location)
            ? Sha256(File.ReadAllBytes(assembly.Location))
            : Sha256(Encoding.UTF8.GetBytes(assembly.ManifestModule.ModuleVersionId.ToString("D")));
    }
}

public sealed record ShokuhoInstall(string Folder, string Version, bool FromWorkshop);
