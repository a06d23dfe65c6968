using System.Text;
using System.Text.RegularExpressions;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// A CK3 localisation reader: maps localisation keys to their display text.
///
/// Keys are read across all loaded files, because a mod's own title lives in the
/// mod's localisation and not in the game's.
/// </summary>
public sealed class Ck3Names
{
    /// <summary>
    /// This matches key, colon, optional digits, then a quoted value and an optional trailing #
    /// comment. The quoted part is greedy and runs to the last quote that is followed only by a
    /// comment. For example, name:0 "Knight" # x gives the key name and the value Knight.
    /// </summary>
    static readonly Regex Entry = new(@"^\s*([A-Za-z0-9_\-\.]+)\s*:\s*\d*\s*""(.*)""\s*(?:#.*)?$",
        RegexOptions.Compiled);

    static readonly Ck3TableCache<Ck3Names> Cached = new(2);

    readonly Dictionary<string, string> _byKey;

    Ck3Names(Dictionary<string, string> byKey) => _byKey = byKey;

    public int Count => _byKey.Count;

    /// <summary>The language the player plays in.</summary>
    public static Ck3Names Load(Ck3Files files)
    {
        if (files is null) return null;
        var language = Ck3Language.Resolve(files.ExePath);
        return Load(files, language);
    }

    /// <summary>
    /// Loads a named language: the files of its names folder, and every
    /// localisation file a mod provides.
    /// </summary>
    public static Ck3Names Load(Ck3Files files, string language)
    {
        ArgumentNullException.ThrowIfNull(files);

        // The cache key joins the file set's key with the language, so each language is cached
        // separately.
        return Cached.GetOrAdd($"{files.Key}|{language}", () =>
        {
            var folder = $"localization/{language}/names";
            if (!files.HasFolder(folder))
                return null;

            // Every mod localisation file is read, but game files are read only if they sit
            // directly in the names folder, not in a subfolder of it.
            return LoadFiles(files.Localisation(language, "*.yml")
                .Where(path => files.FromMod(path) || IsFolderFile(path, folder)));
        });
    }

    /// <summary>Regiment names alone: cheaper than <see cref="Load"/>.</summary>
    public static Ck3Names LoadUnitNames(Ck3Files files)
        => LoadUnitNames(files, null);

    /// <summary>
    /// Regiment names, plus the given unit-type keys, including a mod's own subtype
    /// tokens; a mod type still overrides its vanilla row by reading its own
    /// localisation files.
    /// </summary>
    public static Ck3Names LoadUnitNames(Ck3Files files, IEnumerable<string> menAtArmsTypes)
    {
        if (files is null) return null;

        var language = Ck3Language.Resolve(files.ExePath);
        if (!files.HasFolder($"localization/{language}")) return null;

        // Without type keys, only the regiment files are read.
        var vanilla = LoadFiles(files.Localisation(language, "*regiment_l_" + language + ".yml"));
        if (menAtArmsTypes is null) return vanilla;

        // Null and empty keys are dropped. Matching is ordinal, so it is case-sensitive.
        var keys = new HashSet<string>(
            menAtArmsTypes.Where(key => !string.IsNullOrEmpty(key)), StringComparer.Ordinal);

        // Only a loaded file that provides this exact replacement can override
        // vanilla, so the replacement files are searched first.
        var replacements = files.ReplacingLocalisation(language, "*_l_" + language + ".yml");
        if (replacements.Count > 0)
            vanilla = FindKeys(replacements, keys).With(vanilla);

        // Knows counts a key defined with an empty value, so such a key is not searched again.
        var vanished = new HashSet<string>(keys.Where(key => !vanilla.Knows(key)), StringComparer.Ordinal);
        if (vanished.Count == 0)
            return vanilla;

        // Only the remaining keys are searched, and any vanilla entry still takes precedence.
        return vanilla.With(FindKeys(files.Localisation(language, "*_l_" + language + ".yml"), vanished));
    }

    /// <summary>
    /// Key lookup without building the whole table: a line whose leading key is
    /// not wanted is skipped before the regex runs, and the scan stops once every
    /// key has been found.
    /// </summary>
    public static Ck3Names FindKeys(string directory, string searchPattern,
        IEnumerable<string> keys)
        => FindKeys(Directory.EnumerateFiles(directory, searchPattern,
            SearchOption.AllDirectories), keys);

    public static Ck3Names FindKeys(IEnumerable<string> files, IEnumerable<string> keys)
    {
        var wanted = new HashSet<string>(keys, StringComparer.Ordinal);
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        if (wanted.Count == 0) return new Ck3Names(found);

        foreach (var file in files)
        {
            // ReadLines streams the file, so the early return below stops reading the rest of it.
            foreach (var line in File.ReadLines(file, Encoding.UTF8))
            {
                var colon = line.IndexOf(':');
                // A line with no colon, or one that starts with a colon, has no key.
                if (colon <= 0) continue;

                // Parse the leading key itself rather than testing a prefix, so a
                // key that merely starts another one is not taken for it.
                if (!wanted.Contains(line[..colon].Trim())) continue;

                var match = Entry.Match(line);
                if (!match.Success) continue;

                var key = match.Groups[1].Value;
                // Remove makes the first occurrence win. A later duplicate of a found key is no
                // longer wanted.
                if (!wanted.Remove(key)) continue;

                found[key] = match.Groups[2].Value;
                if (wanted.Count == 0) return new Ck3Names(found);
            }
        }

        return new Ck3Names(found);
    }

    /// <summary>
    /// Every matching file in a directory, optionally with its subdirectories.
    /// </summary>
    public static Ck3Names LoadFrom(string directory, string searchPattern = "*.yml",
        bool recursive = false)
        => LoadFiles(Directory.GetFiles(directory, searchPattern,
            recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));

    public static Ck3Names LoadFiles(IEnumerable<string> files)
    {
        var byKey = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var file in files)
        {
            // The first file to define a key wins, so the caller's file order sets precedence.
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                var match = Entry.Match(line);
                if (!match.Success) continue;

                var key = match.Groups[1].Value;
                if (!byKey.ContainsKey(key))
                    byKey[key] = match.Groups[2].Value;
            }
        }

        return new Ck3Names(byKey);
    }

    /// <summary>
    /// A localisation KEY displayed as its value; a
    /// VALUE that is not itself a key - a real name - is displayed unchanged,
    /// because equality alone cannot tell the two apart.
    /// </summary>
    public string Display(string key)
    {
        if (string.IsNullOrEmpty(key))
            return key;

        // A key whose value is empty is displayed as the key itself.
        return _byKey.TryGetValue(key, out var value) && value.Length > 0 ? value : key;
    }

    /// <summary>Whether a key is defined at all, even with an empty value.</summary>
    public bool Knows(string key) => _byKey.ContainsKey(key);

    public bool TryGet(string key, out string value) => _byKey.TryGetValue(key, out value);

    /// <summary>A new table with <paramref name="other"/>'s entries loaded
    /// WITHOUT displacing this one's: where a key is defined in both, this
    /// table's entry wins.</summary>
    public Ck3Names With(Ck3Names other)
    {
        if (other is null) return this;

        // The entries are copied, so this instance is never changed.
        var byKey = new Dictionary<string, string>(_byKey, StringComparer.Ordinal);
        foreach (var entry in other._byKey)
        {
            if (!byKey.ContainsKey(entry.Key))
                byKey[entry.Key] = entry.Value;
        }

        return new Ck3Names(byKey);
    }

    /// <summary>
    /// Whether a file lives under "…/&lt;folder&gt;/", whichever directory
    /// separator its path uses.
    /// </summary>
    internal static bool IsFolderFile(string path, string folder)
        => (Path.GetDirectoryName(path) ?? string.Empty).Replace('\\', '/')
            .EndsWith("/" + folder, StringComparison.OrdinalIgnoreCase);
}
