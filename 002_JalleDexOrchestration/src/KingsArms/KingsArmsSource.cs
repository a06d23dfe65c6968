using System.Text.Json;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Orchestration.KingsArms;

// The "3D Art Contest 2_Modified" weapon pack, downloaded from TaleWorlds.
// It lives in the user's folders; the build reads its three modules from
// there.
internal static class KingsArmsSource
{
    public static readonly string[] Modules =
    [
        "3DArt_Contestant0001",
        "FourCornersOfEarth",
        "MRM_RoyalArmoury_Pack",
    ];

    public const string FolderName = "3D Art Contest 2_Modified";
    public const string DownloadName = "Bannerlord_Creative_Competition_2_3D_Art_Contest.rar";

    /// <summary>The source behind <paramref name="folder" />: either the
    /// folder itself or its <see cref="FolderName"/> subfolder, whichever
    /// holds every module with its custom_crafting_pieces.xml. Returns
    /// null when neither does.</summary>
    public static string? Find(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return null;
        }
        // The folder itself is tried before its FolderName subfolder, and the first one holding
        // all three modules wins.
        foreach (var candidate in new[] { folder, Path.Combine(folder, FolderName) })
        {
            if (Modules.All(module => File.Exists(Path.Combine(candidate, module, "ModuleData", "custom_crafting_pieces.xml"))))
            {
                // Only a folder that qualifies reaches this link check, and it runs before that
                // folder's full path is returned.
                KingsArmsFiles.ForbidLinks(candidate, Path.GetPathRoot(Path.GetFullPath(candidate))!);
                return Path.GetFullPath(candidate);
            }
        }
        return null;
    }

    /// <summary>Verifies the archive itself and unpacks only the files the
    /// lock names into <paramref name="folder" />.</summary>
    public static void Unpack(string archive, string folder, string sourceLock, Action<double> progress, CancellationToken cancellation)
    {
        var pinned = ReadLock(sourceLock);
        // Hashing fills the first 70% of the progress bar and extraction the rest.
        var whole = new Share(progress, 0, 0.7);
        if (DownloadedArchive.Sha256(archive, whole, cancellation) != pinned.ArchiveSha256)
        {
            throw new KingsArmsBuildException("Choose the official weapon pack exactly as TaleWorlds serves it: " + DownloadName + ".");
        }
        var wanted = pinned.Files.Select(file => file.Path).ToHashSet(StringComparer.Ordinal);
        // Only entries under "FolderName/" whose remaining path the lock names are mapped. The
        // prefix is cut off, so "3D Art Contest 2_Modified/X/a.xml" becomes "X/a.xml", and every
        // other entry maps to null.
        var extracted = DownloadedArchive.Extract(
            archive,
            folder,
            key => key.StartsWith(FolderName + "/", StringComparison.Ordinal) && wanted.Contains(key[(FolderName.Length + 1)..]) ? key[(FolderName.Length + 1)..] : null,
            new Share(progress, 0.7, 1),
            cancellation);
        // The lock is read with at least one file and no paths that differ only by case, so each
        // wanted path should be extracted exactly once.
        if (extracted.Count != wanted.Count)
        {
            throw new KingsArmsBuildException("The official weapon pack lacks files the build needs.");
        }
    }

    /// <summary>Confirms every file the lock names is present with its
    /// pinned size and hash. Returns the pinned lock.</summary>
    public static KingsArmsSourceLock Verify(string root, string sourceLock, Action<double> progress, CancellationToken cancellation)
    {
        var pinned = ReadLock(sourceLock);
        // Each file counts at least one unit, so zero-byte files still move the bar. For sizes 0
        // and 99 the total is 100, and progress is 0.01 after the first file.
        var whole = pinned.Files.Sum(file => Math.Max(1L, file.Size));
        long done = 0;
        foreach (var sourceFile in pinned.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            var path = KingsArmsFiles.SafeFile(root, sourceFile.Path);
            // The size is compared before hashing, so a file of the wrong length is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != sourceFile.Size || KingsArmsFiles.Hash(path) != sourceFile.Sha256)
            {
                throw new KingsArmsBuildException("The official weapon source differs from the verified pack: " + sourceFile.Path + ". Download the official pack again.");
            }
            done += Math.Max(1L, sourceFile.Size);
            progress((double)done / whole);
        }
        return pinned;
    }

    private static KingsArmsSourceLock ReadLock(string sourceLock)
    {
        var pinned = JsonSerializer.Deserialize<KingsArmsSourceLock>(File.ReadAllText(sourceLock), KingsArmsFiles.Json)
            ?? throw new KingsArmsBuildException("The royal weapon source lock is empty.");
        // A lock needs schema 1, at least one file, a 64-character archive hash and file paths
        // that are distinct even ignoring case.
        if (pinned.SchemaVersion != 1 || pinned.Files == null || pinned.Files.Count == 0 || pinned.ArchiveSha256 is not { Length: 64 } || pinned.Files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != pinned.Files.Count)
        {
            throw new KingsArmsBuildException("The royal weapon source lock is invalid.");
        }
        return pinned;
    }

    private sealed class Share(Action<double> whole, double from, double to) : IProgress<double>
    {
        /// <summary>
        /// Maps a stage's 0..1 into its slice of the whole. For example, Share(0.7, 1) reporting
        /// 0.5 gives 0.85.
        /// </summary>
        public void Report(double value) => whole(from + (to - from) * Math.Clamp(value, 0, 1));
    }
}
