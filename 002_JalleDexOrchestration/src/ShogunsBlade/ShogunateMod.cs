using System.Globalization;
using JalleDex.Core.Ck3;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>What the host knows about the Shogunate mod on this machine.</summary>
/// <remarks>
/// Three honest answers, not one. A host that only knows "found" or "not found"
/// cannot tell a viewer *why* their build failed — and "subscribe" is the single most
/// expensive wrong answer it could give, because on Steam the subscription and the
/// playset are separate acts.
/// </remarks>
public sealed record ShogunateStanding(
    bool Ck3Found,
    Ck3Mod? Loaded,
    Ck3Mod? Installed)
{
    /// <summary>Subscribed, but the playset has not been switched to it yet.</summary>
    /// <remarks>
    /// This is the state the final test run found: the mod was downloaded and ready, and
    /// the build still refused — with a line that said "subscribe to Shogunate", which the
    /// subscriber had already done. Naming the one thing they have not done is the whole
    /// difference between a stuck tool and a recoverable one.
    /// </remarks>
    public bool WaitsForAPlayset => Ck3Found && Loaded is null && Installed is not null;
}

/// <summary>The mod the Shogun's Blade is a compatibility patch for.</summary>
/// <remarks>
/// The blade patches content Shogunate ships, so the Shogunate must be actually
/// enabled before we write one. A compatibility patch is ordered *above* what it
/// patches precisely because it loads last and wins. So a missing Shogunate is not
/// a recommendation here; it is a precondition.
/// </remarks>
public static class ShogunateMod
{
    /// <summary>The Shogunate's Steam workshop id.</summary>
    public const string WorkshopId = "2253278582";

    /// <summary>Opens the workshop page. The mod comes from Steam, not from this site.</summary>
    public const string WorkshopPage = "steam://url/CommunityFilePage/" + WorkshopId;

    /// <summary>The same page over the web, for a machine without the client handling steam://.</summary>
    public const string WebPage = $"https://steamcommunity.com/sharedfiles/filedetails/?id={WorkshopId}";

    /// <summary>How the machine stands.</summary>
    /// <remarks>
    /// One probe, three answers — because the machine cannot tell a viewer which of them
    /// applies, only a *search* can, and a host that only ran "is it loaded?" would send a
    /// subscriber who already did all their work back to a subscribe page.
    /// </remarks>
    public static ShogunateStanding Find(Ck3Files ck3, IEnumerable<string> libraries)
    {
        // A null ck3 means the game was not found, so every answer stays empty and no library is
        // searched.
        if (ck3 is null) { return new ShogunateStanding(false, null, null); }

        // A loaded mod fills both slots, which keeps WaitsForAPlayset false; the playset's
        // resolved copy wins over any folder found on disk.
        if (LoadedIn(ck3) is { } loaded) { return new ShogunateStanding(true, loaded, loaded); }

        // First home holding the mod wins. "Installed" here means the mod is on this
        // machine, only not in the playset.
        string? scratch = null;
        // Places yields lazily, so the first hit returns before any later library path is even
        // built.
        foreach (var place in Places(ck3.ExePath, libraries))
        {
            // One scratch variable is passed by ref to every ModInFolder call across all places.
            if (Ck3Files.ModInFolder(place, out scratch) is { } installed)
            {
                return new ShogunateStanding(true, null, installed);
            }
        }
        // CK3 is present, but the mod is neither in the playset nor in any searched folder.
        return new ShogunateStanding(true, null, null);
    }

    /// <summary>The one CK3 playset already reading the Shogunate from its workshop home.</summary>
    /// <remarks>
    /// Not a "is X one of the loaded ones" check against a folder we derived ourselves: the same
    /// mod subscribed from different Steam libraries ships two copies and CK3 loads one, so the
    /// folder Shogun's Blade reads its roster from is whatever the playset resolved — and guessing
    /// instead of asking is how a found mod turned up missing.
    /// </remarks>
    public static Ck3Mod? LoadedIn(Ck3Files ck3) =>
        ck3 is null
            ? null
            : ck3.Mods.FirstOrDefault(mod => mod.RemoteId == WorkshopId);

    /// <summary>Every Steam library plausibly holding the Shogunate, best first.</summary>
    /// <remarks>
    /// Yielded lazily: the beside-the-exe home needs no filesystem walk, and the
    /// common case — a default install — should not pay for a library-folders scan
    /// that only matters for somebody's third library drive.
    /// </remarks>
    public static IEnumerable<string> Places(string ck3Exe, IEnumerable<string> libraries)
    {
        // 1158310 is CK3's Steam app id.
        var workshop = Path.Combine(
            "workshop", "content", 1158310.ToString(CultureInfo.InvariantCulture), WorkshopId);

        // <library>/steamapps/workshop/content/<appid>/<file>
        //   <exe folder>  = <library>/steamapps/common/Crusader Kings III/binaries
        //   so             <library>/steamapps, which also holds appmanifest_<id>.acf.
        var binaries = Path.GetDirectoryName(Path.GetFullPath(ck3Exe));
        // Example: D:\SteamLibrary\steamapps\common\Crusader Kings III\binaries\ck3.exe walks up
        // through binaries, Crusader Kings III and common to steamapps. GetDirectoryName returns
        // null at a root, so a shallow path ends the chain early.
        var game = binaries is null ? null : Path.GetDirectoryName(binaries);
        var common = game is null ? null : Path.GetDirectoryName(game);
        var steamapps = common is null ? null : Path.GetDirectoryName(common);

        // Only a folder literally named steamapps (any case) counts, so an exe outside a Steam
        // layout adds no place here.
        if (steamapps is not null &&
            string.Equals(Path.GetFileName(steamapps), "steamapps", StringComparison.OrdinalIgnoreCase))
        {
            // From the example above:
            // D:\SteamLibrary\steamapps\workshop\content\1158310\2253278582. A library below may
            // yield this same path again, which only repeats a probe.
            yield return Path.Combine(steamapps, workshop);
        }
        foreach (var lib in libraries)
        {
            // Each library entry is taken as a library root; steamapps is appended here.
            yield return Path.Combine(lib, "steamapps", workshop);
        }
    }
}
