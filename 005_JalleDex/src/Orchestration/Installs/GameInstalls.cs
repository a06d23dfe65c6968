using JalleDex.Core;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// A game folder that was found: where it is, its executable and launcher, and how
/// it was found.
/// </summary>
/// <param name="Game">Which game the folder holds.</param>
/// <param name="Root">The game folder.</param>
/// <param name="Executable">The game executable itself.</param>
/// <param name="Launcher">The launcher next to it, or <c>null</c> when the folder
/// holds none.</param>
/// <param name="FoundBy">How the folder was found, in words for a report.</param>
public sealed record GameInstall(
    InstalledGame Game,
    string Root,
    string Executable,
    string? Launcher,
    string FoundBy);

/// <summary>
/// Where the game is. A folder qualifies by the executable being there; nothing else
/// identifies a folder as this game.
/// </summary>
/// <remarks>
/// <para>
/// The order: an explicit choice, the environment variable, Steam's own bookkeeping,
/// and then -- only when a command asked for the deep look -- every fixed drive. The
/// deep look is read-only and bounded: it never writes, it checks names only, and it
/// stops at a fixed depth and a fixed number of directories so a slow disk cannot
/// hold a command open.
/// </para>
/// </remarks>
public static class GameInstalls
{
    /// <summary>CK3's Steam application id -- the number in its manifest's name.</summary>
    public const int Ck3AppId = 1158310;

    /// <summary>Bannerlord's Steam application id.</summary>
    public const int BannerlordAppId = 261550;

    /// <summary>How far down from a drive's root the deep look goes: shallow enough
    /// that a slow external disk cannot hold a build open.</summary>
    private const int MaxScanDepth = 6;

    /// <summary>The most directories the deep look reads before it gives up.</summary>
    private const int MaxDirectoriesPerDrive = 40_000;

    /// <summary>System and tool folders that never hold a game install -- searching
    /// them is reading thousands of names for nothing.</summary>
    private static readonly HashSet<string> SkipDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "windows", "windows.old", "programdata", "perflogs", "recovery",
        "system volume information", "appdata", "node_modules", "$recycle.bin",
    };

    /// <summary>What makes a folder this game: the executable the wrappers run.</summary>
    private static string Signature(InstalledGame game)
        => game == InstalledGame.Ck3
            ? Path.Combine("binaries", "ck3.exe")
            : Path.Combine("bin", "Win64_Shipping_Client", "Bannerlord.exe");

    /// <summary>The launcher that sits in CK3's folder; for Bannerlord none is
    /// looked for.</summary>
    private static string? LauncherSignature(InstalledGame game)
        => game == InstalledGame.Ck3 ? Path.Combine("launcher", "dowser.exe") : null;

    /// <summary>The Steam application id of a game.</summary>
    public static int AppIdOf(InstalledGame game)
        => game == InstalledGame.Ck3 ? Ck3AppId : BannerlordAppId;

    /// <summary>The game's name for reports.</summary>
    public static string NameOf(InstalledGame game)
        => game == InstalledGame.Ck3 ? "Crusader Kings III" : "Mount & Blade II: Bannerlord";

    /// <summary>The environment variable a craftsman sets to point at the game.</summary>
    private static string EnvironmentVariableOf(InstalledGame game)
        => game == InstalledGame.Ck3 ? "CB_CK3_INSTALL" : "CB_BANNERLORD_INSTALL";

    /// <summary>The folder as a game install, or <c>null</c> when it holds none of
    /// this game (a wrong folder names no game).</summary>
    public static GameInstall? At(InstalledGame game, string? root, string foundBy)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }
        string full;
        try
        {
            // Trailing separators are dropped first, so "X\Game\" and "X\Game" give the same Root.
            // A relative path resolves against the current directory.
            full = Path.GetFullPath(root.Trim().TrimEnd('\\', '/'));
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        var executable = Path.Combine(full, Signature(game));
        // Only the executable decides; a missing launcher still yields an install with Launcher
        // null.
        if (!File.Exists(executable))
        {
            return null;
        }
        var launcherSignature = LauncherSignature(game);
        var launcher = launcherSignature is null ? null : Path.Combine(full, launcherSignature);
        // Launcher is set only when its file exists; for Bannerlord it is always null.
        return new GameInstall(game, full, executable, launcher is not null && File.Exists(launcher) ? launcher : null, foundBy);
    }

    /// <summary>Where the game is, or <c>null</c> when no folder looked at holds
    /// it.</summary>
    /// <param name="game">Which game: <see cref="InstalledGame.Ck3"/> or
    /// <see cref="InstalledGame.Bannerlord"/>.</param>
    /// <param name="known">A folder the caller chose, or <c>null</c> when there is
    /// none.</param>
    /// <param name="deep">Whether to look in every folder on every fixed drive when
    /// nothing else names the game's folder; always read-only.</param>
    /// <param name="steamRoots">Overrides <see cref="SteamRootCandidates"/>; the
    /// library folders those roots name are still read and honoured.</param>
    public static GameInstall? Find(InstalledGame game, string? known = null, bool deep = false, IEnumerable<string>? steamRoots = null)
    {
        // The first source that yields a valid folder wins. A chosen folder without the game falls
        // through to the next source silently.
        var asKnown = At(game, known, "the folder you chose");
        if (asKnown is not null)
        {
            return asKnown;
        }

        // An unset variable gives null, which At turns into null.
        var asConfigured = At(game, Environment.GetEnvironmentVariable(EnvironmentVariableOf(game)), $"the {EnvironmentVariableOf(game)} environment variable");
        if (asConfigured is not null)
        {
            return asConfigured;
        }

        // Steam's own bookkeeping: the manifest naming the folder, in every library
        // folder the candidate Steam folders name.
        foreach (var library in SteamLibraries.Folders(steamRoots ?? SteamRootCandidates()))
        {
            // When the manifest names no usable folder, At gives null and the default folder in
            // that library is tried next.
            var byManifest = At(game, SteamLibraries.InstallDirectory(library, AppIdOf(game)), "Steam's own app manifest");
            if (byManifest is not null)
            {
                return byManifest;
            }
            // Failing a manifest, the folder Steam installs the game to by default.
            var byDefault = At(game, Path.Combine(library, "steamapps", "common", DefaultInstallDirectory(game)), "a Steam library folder");
            if (byDefault is not null)
            {
                return byDefault;
            }
        }

        // The drive walk runs only on request; without it, a miss is null.
        return deep ? Search(game) : null;
    }

    private static string DefaultInstallDirectory(InstalledGame game)
        => game == InstalledGame.Ck3 ? "Crusader Kings III" : "Mount & Blade II Bannerlord";

    /// <summary>The Steam folders worth asking: the one under each Program Files
    /// folder, plus the usual places for a Steam folder or library on every ready
    /// drive.</summary>
    public static IReadOnlyList<string> SteamRootCandidates()
    {
        var candidates = new List<string>();
        // Candidates are not checked for existence or repeats here; one Program Files folder can
        // appear under two variables.
        foreach (var environment in new[] { "ProgramFiles(x86)", "ProgramFiles", "ProgramW6432" })
        {
            var programFiles = Environment.GetEnvironmentVariable(environment);
            if (!string.IsNullOrWhiteSpace(programFiles))
            {
                candidates.Add(Path.Combine(programFiles, "Steam"));
            }
        }
        // All ready drives are used here, not only fixed ones, because only six fixed paths are
        // probed per drive.
        foreach (var drive in ReadyDrives())
        {
            candidates.Add(Path.Combine(drive, "Steam"));
            candidates.Add(Path.Combine(drive, "SteamLibrary"));
            candidates.Add(Path.Combine(drive, "Games", "Steam"));
            candidates.Add(Path.Combine(drive, "Games", "SteamLibrary"));
            candidates.Add(Path.Combine(drive, "Program Files (x86)", "Steam"));
            candidates.Add(Path.Combine(drive, "Program Files", "Steam"));
        }
        return candidates;
    }

    /// <summary>Every folder on every fixed drive, shallowest first, until one holds
    /// the game or the per-drive bound runs out.</summary>
    public static GameInstall? Search(InstalledGame game)
    {
        foreach (var drive in FixedDrives())
        {
            var found = SearchUnder(game, drive);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>One drive's deep look, exposed for the test: bounded in depth and in
    /// the number of directories read.</summary>
    public static GameInstall? SearchUnder(InstalledGame game, string drive)
    {
        // The search is breadth-first, so every folder at one depth is checked before any deeper
        // one, and the shallowest match wins.
        var queue = new Queue<(string Directory, int Depth)>();
        queue.Enqueue((drive, 0));
        var read = 0;
        // The count includes the drive root and applies per call. Search over three fixed drives
        // may read up to 120,000 directories.
        while (queue.Count > 0 && read < MaxDirectoriesPerDrive)
        {
            var (directory, depth) = queue.Dequeue();
            read++;
            var found = At(game, directory, "a search of every drive");
            if (found is not null)
            {
                return found;
            }
            // A folder at the maximum depth is still checked itself but not entered. With the root
            // at depth 0, an install as deep as D:\a\b\c\d\e\f is found.
            if (depth >= MaxScanDepth)
            {
                continue;
            }
            foreach (var child in Children(directory))
            {
                var name = Path.GetFileName(child);
                // Hidden folders, and system and tool folders, are never where an
                // install is kept.
                if (name.Length == 0 || name[0] == '.' || name[0] == '$' || SkipDirectories.Contains(name))
                {
                    continue;
                }
                queue.Enqueue((child, depth + 1));
            }
        }
        return null;
    }

    /// <summary>A folder's subfolders, where reading them is allowed: a folder the
    /// account cannot read is skipped rather than reported.</summary>
    private static IEnumerable<string> Children(string directory)
    {
        try
        {
            return Directory.EnumerateDirectories(directory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A folder that cannot be listed yields no children, so the search goes on with its
            // siblings.
            return [];
        }
    }

    /// <summary>The root of every drive that is currently ready.</summary>
    private static IEnumerable<string> ReadyDrives()
        => Drives(fixedOnly: false);

    /// <summary>The fixed disks: where a game is installed; removable media and
    /// network shares are neither, and walking one is how a find takes minutes.</summary>
    private static IEnumerable<string> FixedDrives()
        => Drives(fixedOnly: true);

    private static IEnumerable<string> Drives(bool fixedOnly)
    {
        System.IO.DriveInfo[] drives;
        try
        {
            drives = System.IO.DriveInfo.GetDrives();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        var roots = new List<string>();
        foreach (var drive in drives)
        {
            try
            {
                // IsReady is asked first so a drive without media is never asked for its type or
                // root. Fixed-only keeps removable and network drives out of the deep search.
                if (!drive.IsReady || (fixedOnly && drive.DriveType != System.IO.DriveType.Fixed))
                {
                    continue;
                }
                roots.Add(drive.RootDirectory.FullName);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A drive that closed between the two questions.
            }
        }
        return roots;
    }
}
