/*
 * Decides whether the KingsArms module under a game folder is current, and swaps a finished build
 * into place. Check reads the module's kingsarms-build.json receipt and compares its versions,
 * input and native-definition fingerprints, item ids and output files against what a build would
 * produce now. Replace checks the folder layout, rejects links, re-verifies the new build's
 * receipt with full hashing, and only then moves the old module aside and the new one in. Overall
 * turns per-stage progress into one fraction for the whole build.
 */
using System.Linq;
using System.Text.Json;
using System.Xml;
using JalleDex.Core;

namespace JalleDex.Orchestration.KingsArms;

public static class KingsArmsInstall
{
    public const string DownloadPage = "https://forums.taleworlds.com/index.php?threads/bannerlord-creative-competition-2-3d-art-contest-pack.456143/";
    public const string ArchiveUrl = "https://download.taleworlds.com/Bannerlord_Creative_Competition_2_3D_Art_Contest.rar";
    public const string StagingName = "JalleDex.KingsArms.building";
    public const string DownloadName = "Bannerlord_Creative_Competition_2_3D_Art_Contest.rar";

    public static string ModuleFolder(string bannerlord) => Path.Combine(bannerlord, "Modules", "KingsArms");
    public static string StagingFolder(string bannerlord) => Path.Combine(bannerlord, StagingName);

    public static string? FindSource(string folder) => KingsArmsSource.Find(folder);

    public static void UnpackDownload(
        string archive,
        string folder,
        KingsArmsBuildInputs inputs,
        Action<double> progress,
        CancellationToken cancellation = default) =>
        KingsArmsSource.Unpack(archive, folder, inputs.Lock, progress, cancellation);

    /// <summary>
    /// Returns No when there is no module folder or no receipt, Outdated on any mismatch, and Yes
    /// otherwise. With validateOutputs false, files are matched only by size and write time, not by
    /// hash. SubModule.xml is skipped inside ValidFiles and is instead compared with the input file
    /// by SameButForGame, so the two may differ in their game version labels.
    /// </summary>
    public static KingsArmsBuilt Check(string bannerlord, KingsArmsBuildInputs inputs, bool validateOutputs = false)
    {
        string module = ModuleFolder(bannerlord);
        if (!Directory.Exists(module) || !File.Exists(Path.Combine(module, "kingsarms-build.json"))) return KingsArmsBuilt.No;
        try
        {
            KingsArmsReceipt receipt = ReadReceipt(module);
            // A receipt naming another module counts as not built, rather than outdated.
            if (receipt.Module != "KingsArms") return KingsArmsBuilt.No;
            if (receipt.SchemaVersion != 1 ||
                receipt.LayoutVersion != 1 ||
                receipt.InputsSha256 != KingsArmsFiles.InputsFingerprint(inputs) ||
                receipt.NativeDefinitionsSha256 !=
                    KingsArmsFiles.Fingerprint(KingsArmsBuilder.NativeDefinitions(bannerlord), false) ||
                !receipt.ItemIds.SequenceEqual(KingsArmsBuilder.ItemIds, StringComparer.Ordinal) ||
                !ValidFiles(module, receipt, validateOutputs, true) ||
                !GameVersionLabels.SameButForGame(File.ReadAllBytes(Path.Combine(module, "SubModule.xml")),
                    File.ReadAllBytes(inputs.SubModule)))
                return KingsArmsBuilt.Outdated;
            return KingsArmsBuilt.Yes;
        }
        catch (Exception ex) when (ReadFailure(ex))
        {
            // This includes a receipt that deserializes to null. Exceptions outside ReadFailure
            // still propagate.
            return KingsArmsBuilt.Outdated;
        }
    }

    /// <summary>
    /// moveDirectory exists so tests can replace the move; by default it is Directory.Move.
    /// </summary>
    public static void Replace(string built, string aside, string bannerlord,
        Action<string, string>? moveDirectory = null)
    {
        moveDirectory ??= Directory.Move;
        bannerlord = Path.GetFullPath(bannerlord);
        built = Path.GetFullPath(built);
        aside = Path.GetFullPath(aside);
        string module = Path.GetFullPath(ModuleFolder(bannerlord));
        // The new build must exist, and the backup folder must be new, sit directly in the game
        // folder and start with StagingName. The build must not overlap the module or the backup,
        // and must share a path root with the module so that the move does not cross volumes.
        if (!Directory.Exists(built) || Directory.Exists(aside) || File.Exists(aside) ||
            !string.Equals(Path.GetDirectoryName(aside), bannerlord, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(aside).StartsWith(StagingName, StringComparison.Ordinal) ||
            KingsArmsFiles.Overlaps(built, module) || KingsArmsFiles.Overlaps(built, aside) ||
            !string.Equals(Path.GetPathRoot(built), Path.GetPathRoot(module), StringComparison.OrdinalIgnoreCase))
            throw new KingsArmsBuildException("Installation needs a complete build and a fresh backup folder beside Modules on the same drive.");
        string? builtRoot = Path.GetPathRoot(built);
        KingsArmsFiles.ForbidLinks(built, builtRoot);
        KingsArmsFiles.ForbidLinks(module, Path.GetPathRoot(module));
        KingsArmsFiles.ForbidLinks(aside, Path.GetPathRoot(aside));
        // The new build is always hashed in full, and SubModule.xml is checked like every other
        // file, because labelled is false.
        KingsArmsReceipt receipt = ReadReceipt(built);
        if (receipt.Module != "KingsArms" || receipt.SchemaVersion != 1 ||
            receipt.LayoutVersion != 1 || !receipt.ItemIds.SequenceEqual(KingsArmsBuilder.ItemIds, StringComparer.Ordinal) ||
            !ValidFiles(built, receipt, true, false))
            throw new KingsArmsBuildException("The royal weapon build failed integrity verification; the installed module was left in place.");
        Directory.CreateDirectory(Path.GetDirectoryName(module)!);
        bool moved = Directory.Exists(module);
        if (moved) moveDirectory(module, aside);
        // If the new build cannot be moved in, the old module is moved back with Directory.Move,
        // not the injected mover, and the error is rethrown.
        try { moveDirectory(built, module); }
        catch { if (moved) Directory.Move(aside, module); throw; }
        // A failed delete of the old module is ignored, which leaves it in the backup folder.
        if (moved) try { Directory.Delete(aside, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The stages take weights of 20%, 5%, 65% and 10%. For example, ArtPackage at 0.5 gives 0.25 +
    /// 0.5 × 0.65 = 0.575. An unknown stage gives 0.
    /// </summary>
    public static double Overall(KingsArmsBuildProgress progress) => progress.Stage switch
    {
        KingsArmsBuildStage.CheckingSource => Math.Clamp(progress.Fraction, 0, 1) * 0.20,
        KingsArmsBuildStage.Data => 0.20 + Math.Clamp(progress.Fraction, 0, 1) * 0.05,
        KingsArmsBuildStage.ArtPackage => 0.25 + Math.Clamp(progress.Fraction, 0, 1) * 0.65,
        KingsArmsBuildStage.Writing => 0.90 + Math.Clamp(progress.Fraction, 0, 1) * 0.10,
        _ => 0,
    };

    /// <summary>
    /// These are relative paths with forward slashes, compared ordinally. A build holds exactly
    /// these files plus the receipt.
    /// </summary>
    private static readonly HashSet<string> RequiredFiles = new(StringComparer.Ordinal)
    {
        "SubModule.xml",
        "CREDITS.md",
        "AssetPackages/kingsarms.tpac",
        "ModuleData/kb_royal_items.xml",
        "ModuleData/kb_royal_crafting_pieces.xml",
        "ModuleData/kb_royal_crafting_templates.xml",
        "ModuleData/kb_royal_weapon_descriptions.xml",
        "ModuleData/kb_royal_catalog.xml",
    };

    private static KingsArmsReceipt ReadReceipt(string module) =>
        JsonSerializer.Deserialize<KingsArmsReceipt>(File.ReadAllText(Path.Combine(module, "kingsarms-build.json")), KingsArmsFiles.Json) ??
        throw new KingsArmsBuildException("The royal weapon build receipt is empty.");

    /// <summary>
    /// The receipt must list these eight paths exactly and report positive ArtResources. A
    /// duplicate entry fails, because the count stays eight while the distinct set is smaller. The
    /// files on disk must match the set exactly, so one extra file fails the build. Each file must
    /// match its recorded size and last-write ticks, and with full set, its SHA-256 as well.
    /// </summary>
    private static bool ValidFiles(string module, KingsArmsReceipt receipt, bool full, bool labelled = false)
    {
        if (receipt.Files is null || receipt.Files.Count != RequiredFiles.Count || receipt.ArtResources <= 0 ||
                !RequiredFiles.SetEquals(receipt.Files.Select(file => file.Path)))
            return false;
        var disk = Directory.EnumerateFiles(module, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(module, path).Replace('\\', '/'))
            .Where(path => path != "kingsarms-build.json").ToHashSet(StringComparer.Ordinal);
        if (!RequiredFiles.SetEquals(disk)) return false;
        foreach (KingsArmsOutputFile file in receipt.Files)
        {
            if (labelled && file.Path == "SubModule.xml") continue;
            string path = KingsArmsFiles.SafeFile(module, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || File.GetLastWriteTimeUtc(path).Ticks != file.LastWriteUtcTicks ||
                full && KingsArmsFiles.Hash(path) != file.Sha256) return false;
        }
        return true;
    }

    private static bool ReadFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or
        JsonException or KingsArmsBuildException or ArgumentException or XmlException or NotSupportedException or
        NullReferenceException;
}
