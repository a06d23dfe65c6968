/*
 * Locates a Shogun 2 installation and works out which language archives it has. Find tries an
 * explicit path, then an environment variable, then each Steam library, and returns the first
 * folder that At accepts. At requires shogun2.exe and resolves the language from a language file
 * or the Steam manifest. Shogun2Install.Missing then gives a readable reason why an install cannot
 * supply a pack kind, or null when it can.
 */
using JalleDex.Orchestration.Installs;

namespace JalleDex.Orchestration.Shogun2Speeches;

public sealed record Shogun2Install(string Root, string? Language)
{
    /// <summary>
    /// Null when the language could not be narrowed to exactly one known locale.
    /// </summary>
    internal string? Code { get; init; }
    internal IReadOnlyList<string> LocalPacks { get; init; } = [];
    internal string SoundPack => Path.Combine(Root, "data", "sound.pack");

    /// <summary>
    /// The checks run in order, so an unidentified language is reported before a missing archive.
    /// </summary>
    public string? Missing(Shogun2PackKind kind)
    {
        if (Code is null) return "its installed language could not be identified";
        if (LocalPacks.Count == 0)
            return $@"its installed language archive (data/local_{Code}.pack) is missing";
        if (kind is Shogun2PackKind.General && !File.Exists(SoundPack))
            return "its general speech archive (data/sound.pack) is missing";
        return null;
    }
}

public static partial class Shogun2Installs
{
    public const int AppId = 34330;
    public const string EnvironmentVariable = "CB_SHOGUN2_INSTALL";

    const string InstallFolder = "Total War SHOGUN 2";
    static readonly (string Code, string Steam)[] Locales =
    [
        ("en", "english"), ("cz", "czech"), ("fr", "french"), ("ge", "german"),
        ("it", "italian"), ("pl", "polish"), ("ru", "russian"), ("sp", "spanish"),
        ("jp", "japanese")
    ];

    public static Shogun2Install? Find(string? known = null,
        IEnumerable<string>? steamRoots = null)
    {
        var found = At(known) ?? At(Environment.GetEnvironmentVariable(EnvironmentVariable));
        if (found is not null) return found;
        foreach (var library in SteamLibraries.Folders(
                     steamRoots ?? GameInstalls.SteamRootCandidates()))
        {
            // The folder the library reports for AppId is tried before the default
            // steamapps/common folder name.
            var install = At(SteamLibraries.InstallDirectory(library, AppId)) ??
                At(Path.Combine(library, "steamapps", "common", InstallFolder));
            if (install is not null) return install;
        }
        return null;
    }

    public static Shogun2Install? At(string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return null;
        string full;
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root.Trim())); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
            or PathTooLongException) { return null; }
        if (!File.Exists(Path.Combine(full, "shogun2.exe"))) return null;
        var data = Path.Combine(full, "data");
        var fileLocale = LanguageFile(data);
        var locale = fileLocale ?? SteamLanguage(full);
        // With a known locale, it is matched against either the short code or the Steam name.
        // Without one, every locale whose local pack exists is a candidate, so packs for both en
        // and fr give two candidates and leave Code unset.
        var candidates = Locales.Where(item =>
            locale is not null
                ? string.Equals(locale, item.Code, StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(locale, item.Steam, StringComparison.OrdinalIgnoreCase)
                : File.Exists(Path.Combine(data, $"local_{item.Code}.pack"))).ToArray();
        if (candidates.Length != 1) return new Shogun2Install(full, locale);
        var (code, steam) = candidates[0];
        var pack = Path.Combine(data, $"local_{code}.pack");
        var patch = Path.Combine(data, $"local_{code}_patch.pack");
        // Language becomes the Steam name, such as french. The patch pack is listed only when the
        // base pack exists, so a patch on its own still leaves LocalPacks empty.
        return new Shogun2Install(full, steam)
        {
            Code = code,
            LocalPacks = File.Exists(pack) ? new[] { pack, patch }.Where(File.Exists).ToArray() : []
        };
    }

    static string? SteamLanguage(string root)
    {
        // Only a root directly inside steamapps\common has a manifest to read; any other root
        // yields no language.
        var common = Directory.GetParent(root);
        var steam = common?.Parent;
        if (!string.Equals(common?.Name, "common", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(steam?.Name, "steamapps", StringComparison.OrdinalIgnoreCase))
            return null;
        // If the manifest has several non-blank language values, the last one is used.
        return SteamLibraries.Pairs(
                Path.Combine(steam.FullName, $"appmanifest_{AppId}.acf"))
            .Where(pair => pair.Item1.Equals("language", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(pair.Item2))
            .Select(pair => pair.Item2.Trim())
            .LastOrDefault();
    }
}

public sealed record Shogun2ImportedPack(int Count, string Language, int SharedAudioCount = 0);
