using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration;

/// <summary>
/// Checks whether any mounted mod brings heraldry of its own. Such a mod competes with the
/// banner files written into the game.
/// </summary>
public static class RealmBannerFiles
{
    /// <summary>The one fixed CK3 path on which startup rules are published for the whole game.</summary>
    public const string StartupRules = "common/on_action/game_start.txt";

    // The folders a mod's own heraldry lives in.
    public static readonly IReadOnlyList<string> HeraldryFolders =
        ["common/coat_of_arms", "common/named_colors", "gfx/coat_of_arms"];

    /// <summary>
    /// The mods in <paramref name="files"/> which bring heraldry of their own. A mod qualifies if
    /// it has one of the heraldry folders or a startup rules file. It also qualifies if it
    /// replaces either path. The list is empty when <paramref name="files"/> is null.
    /// </summary>
    public static IReadOnlyList<Ck3Mod> WithHeraldry(Ck3Files? files)
        => files is null
            ? []
            : [.. files.Mods.Where(BringsHeraldry)];

    /// <summary>
    /// <paramref name="mounted"/> when one of its mods brings heraldry of its own, otherwise
    /// <see langword="null"/>.
    /// </summary>
    public static Ck3Files? Of(Ck3Files? mounted)
        => WithHeraldry(mounted).Count > 0 ? mounted : null;

    /// <summary>
    /// Whether a write should be named modded. This is so only while the game is running and a
    /// mounted mod brings heraldry of its own.
    /// </summary>
    public static bool MakesModded(bool ck3Running, Ck3Files? mounted)
        => ck3Running && Of(mounted) is not null;

    /// <summary>Their names, comma separated, in the order given.</summary>
    public static string Names(IReadOnlyList<Ck3Mod> mods)
        => string.Join(", ", mods.Select(mod => mod.Name));

    private static bool BringsHeraldry(Ck3Mod mod)
    {
        // An empty heraldry folder counts, because only its presence is checked.
        if (HeraldryFolders.Any(folder => Directory.Exists(Path.Combine(mod.Root, OnDisk(folder)))))
            return true;
        if (File.Exists(Path.Combine(mod.Root, OnDisk(StartupRules))))
            return true;

        // A mod which replaces one of these folders, or the folder holding the startup rules,
        // changes the heraldry even without a file of its own there.
        var startupFolder = StartupRules[..StartupRules.LastIndexOf('/')];
        // The startup rules folder is "common/on_action". Replace paths are normalized first, so
        // "common\coat_of_arms\" matches too.
        return mod.ReplacePaths.Any(replaced =>
            HeraldryFolders.Append(startupFolder).Any(folder => Overlaps(Normal(replaced), folder)));
    }

    /// <summary>
    /// Two paths overlap when they are equal or one lies inside the other, in either direction. The
    /// added "/" keeps "common/coat" from matching "common/coat_of_arms". An empty path never
    /// overlaps, so a replace path of "/" is ignored.
    /// </summary>
    private static bool Overlaps(string a, string b)
        => a.Length > 0 && (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                            || a.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase)
                            || b.StartsWith(a + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null path is treated as empty.
    /// </summary>
    private static string Normal(string path)
        => (path ?? string.Empty).Replace('\\', '/').Trim().Trim('/');

    private static string OnDisk(string relative)
        => relative.Replace('/', Path.DirectorySeparatorChar);
}
