using System.Globalization;
using System.IO;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// Reads Steam's durable update state for an installed application.
/// </summary>
/// <remarks>
/// The state flags that the client writes to the game's application manifest are the authority
/// on whether an install is being changed by Steam.
/// </remarks>
public static class SteamAppUpdate
{
    // Steam's AppState flag values.
    private const long UpdateRunning = 0x100;
    private const long Uninstalling = 0x800;
    private const long MovingFolder = 0x8000;
    /// <summary>
    /// Any one of the three bits counts: flags 0x104 masked with 0x8900 give 0x100, which is
    /// non-zero, so the install is being changed.
    /// </summary>
    private const long Changing = UpdateRunning | Uninstalling | MovingFolder;

    /// <summary>True while Steam is updating, uninstalling or moving the install of <paramref name="appId"/>
    /// at <paramref name="installRoot"/> and the game itself is not running.</summary>
    public static bool Updating(string installRoot, int appId, bool gameRunning) =>
        Updating(StateFlags(installRoot, appId), gameRunning);

    /// <summary>True when <paramref name="stateFlags"/> is known, the game is not running and the flags
    /// mark the install as being changed.</summary>
    public static bool Updating(long? stateFlags, bool gameRunning) =>
        stateFlags is { } flags && !gameRunning && (flags & Changing) != 0;

    /// <summary>The <c>StateFlags</c> value from the application manifest of the Steam library holding
    /// <paramref name="installRoot"/>, or null when the install is not where Steam records it.</summary>
    public static long? StateFlags(string installRoot, int appId)
    {
        if (string.IsNullOrWhiteSpace(installRoot))
        {
            return null;
        }

        string full;
        try
        {
            // Trailing separator is trimmed so the parent walk starts at the game folder; with
            // "...\common\Game\", GetDirectoryName would return "...\common\Game" itself.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        }
        catch (Exception pathDanger) when (pathDanger is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // Expects <library>\steamapps\common\<game>, checked by walking up three levels and
        // matching the two middle names case-insensitively.
        var common = Path.GetDirectoryName(full);
        var steamapps = common is null ? null : Path.GetDirectoryName(common);
        var library = steamapps is null ? null : Path.GetDirectoryName(steamapps);
        if (library is null
            || !string.Equals(Path.GetFileName(common), "common", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(steamapps), "steamapps", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var recorded = SteamLibraries.InstallDirectory(library, appId);
        // The manifest is trusted only when its installdir resolves to this same folder, so a copy
        // elsewhere under another library is not read.
        if (recorded is null
            || !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(recorded)), full, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        foreach (var (key, value) in SteamLibraries.Pairs(Path.Combine(
            steamapps, $"appmanifest_{appId.ToString(CultureInfo.InvariantCulture)}.acf")))
        {
            if (key.Equals("StateFlags", StringComparison.OrdinalIgnoreCase))
            {
                // NumberStyles.None rejects signs, padding and separators, giving null. Only the
                // first StateFlags key is read.
                return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var flags)
                    ? flags : null;
            }
        }
        // A manifest with no StateFlags key gives null, so Updating reports false.
        return null;
    }
}
