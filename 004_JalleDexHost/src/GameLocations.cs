using JalleDex.Core;
using JalleDex.Ck3;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;

using Microsoft.Win32;

namespace JalleDex.Host;

// Remembers where the two games (CK3 and Bannerlord) are installed, finds a
// missing one through GameInstalls, and keeps the settings file in step with
// what was found.
internal sealed class GameLocations
{
    private readonly HostSettings _settings;
    private GameInstall? _ck3;
    private GameInstall? _bannerlord;
    private readonly object _gate = new();

    internal GameLocations(HostSettings settings)
    {
        _settings = settings;
    }

    // Where this game was last found, without searching. Null when nothing
    // has been found yet.
    internal GameInstall? Known(InstalledGame game) =>
        game == InstalledGame.Ck3 ? _ck3 : _bannerlord;

    // Where this game is, searching again from the remembered path and the
    // Steam roots. What was found is remembered.
    internal GameInstall? Locate(InstalledGame game, bool deep = false)
    {
        lock (_gate)
        {
            string remembered = game == InstalledGame.Ck3
                ? _settings.Ck3InstallPath : _settings.BannerlordInstallPath;
            GameInstall? found;
            try
            {
                found = GameInstalls.Find(game, remembered, deep, SteamRoots());
            }
            catch (Exception error)
            {
                // Any failure, including one from SteamRoots, counts as not found and clears what
                // was known.
                HostLog.Write(error, "while looking for " + GameInstalls.NameOf(game));
                found = null;
            }
            Remember(game, found);
            // Remember has already saved the path by now, so the log compares against the value
            // read before it. A game found again at its saved folder is not logged.
            if (found != null && !string.Equals(found.Root, remembered, StringComparison.OrdinalIgnoreCase))
            {
                HostLog.Message($"Found {GameInstalls.NameOf(game)} at {found.Root}.");
                HostLog.Debug(GameInstalls.NameOf(game) + " found by " + found.FoundBy + ".");
            }
            return found;
        }
    }

    // Looks for both games, first without a drive search; a game that is
    // still missing is searched for on every drive when deep is set.
    internal void LocateBoth(bool deep)
    {
        foreach (InstalledGame game in new[] { InstalledGame.Ck3, InstalledGame.Bannerlord })
        {
            // The cheap search always runs first. The drive search runs only when that finds
            // nothing and deep is set.
            if (Locate(game, false) == null && deep)
            {
                HostLog.Message($"{GameInstalls.NameOf(game)} is not in any Steam library. Searching every drive; this takes a moment and the answer is remembered.");
                Locate(game, true);
            }
        }
    }

    // A folder the player named as where this game lives. It replaces what
    // was found before, if the game's executable is there.
    internal bool Choose(InstalledGame game, string root)
    {
        GameInstall? chosen = GameInstalls.At(game, root, "the folder you chose");
        if (chosen == null)
        {
            HostLog.Message($"{GameInstalls.NameOf(game)} is not in {root}: its executable is not there. Nothing was changed.");
            return false;
        }
        // The folder check runs outside the lock. Only the remembering and saving are serialised
        // with Locate.
        lock (_gate)
        {
            Remember(game, chosen);
        }
        HostLog.Message($"{GameInstalls.NameOf(game)} is now at {chosen.Root}, the folder you chose.");
        return true;
    }

    private void Remember(InstalledGame game, GameInstall? found)
    {
        if (game == InstalledGame.Ck3)
        {
            _ck3 = found;
        }
        else
        {
            _bannerlord = found;
        }
        // A failed search clears the in-memory install but leaves the saved path alone, so the
        // next search still starts from it.
        if (found == null)
        {
            return;
        }

        if (game == InstalledGame.Bannerlord)
        {
            PointTheModuleAtOurData(found.Root);
        }

        // Settings are saved only when the root differs, ignoring case, so repeat finds do not
        // rewrite the file. The module pointer above is still rewritten on every Bannerlord find.
        if (string.Equals(
            game == InstalledGame.Ck3 ? _settings.Ck3InstallPath : _settings.BannerlordInstallPath,
            found.Root,
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (game == InstalledGame.Ck3)
        {
            _settings.Ck3InstallPath = found.Root;
        }
        else
        {
            _settings.BannerlordInstallPath = found.Root;
        }
        _settings.Save();
    }

    // Writes the pointer that tells the Bannerlord module where the data
    // lives. Best effort: a failure is logged and nothing else.
    private static void PointTheModuleAtOurData(string bannerlordRoot)
    {
        string moduleRoot = JalleDexModuleLocation.Folder(bannerlordRoot);
        string error = JalleDexPaths.WritePointer(moduleRoot, JalleDexPaths.DataRoot);
        // An empty string means the pointer was written.
        if (error.Length > 0)
        {
            HostLog.Message($"JalleDex's Bannerlord module could not be told where JalleDex keeps its data, so realm banners may show as culture banners in battle.");
            HostLog.Debug("Module pointer not written; it will look in " + JalleDexPaths.LegacyRoot + ": " + error);
        }
    }

    internal static IReadOnlyList<string> SteamRoots()
    {
        List<string> roots = new();
        void FromRegistry(RegistryKey hive, string path, string name)
        {
            try
            {
                using RegistryKey? key = hive.OpenSubKey(path);
                if (key?.GetValue(name) is string value && !string.IsNullOrWhiteSpace(value))
                {
                    // Forward slashes become backslashes so every root uses the Windows separator.
                    roots.Add(value.Replace('/', '\\'));
                }
            }
            catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }
        FromRegistry(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
        FromRegistry(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        FromRegistry(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");
        // Duplicates are not removed. Registry roots come first, current user before machine.
        roots.AddRange(GameInstalls.SteamRootCandidates());
        return roots;
    }
}
