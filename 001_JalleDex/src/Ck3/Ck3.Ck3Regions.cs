using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// The installation's geographical regions - the map_data/geographical_regions
/// files. A region is named by a title or by another region, and defines what lies
/// in it: title lists, the provinces outright, or other regions.
///
/// Contains is the test: a band's province directly, or one of the titles it names,
/// or either of those through a region the region names.
/// </summary>
public sealed class Ck3Regions
{
    private static readonly Ck3TableCache<Ck3Regions> Cached = new(keep: 2);

    // The lists that carry title keys - `provinces` carries province ids instead.
    private static readonly HashSet<string> TitleLists = new(StringComparer.Ordinal)
    { "baronies", "counties", "duchies", "kingdoms", "empires" };

    private readonly Dictionary<string, Region> _regions;

    private Ck3Regions(Dictionary<string, Region> regions) => _regions = regions;

    public int Count => _regions.Count;

    /// <summary>Whether a region by this name is defined.</summary>
    public bool Knows(string region) => _regions.ContainsKey(region);

    /// <summary>
    /// Whether a band's province sits in the region - directly, or through a title
    /// the region names. A missing region contains nothing.
    /// </summary>
    public bool Contains(string region, int province, IReadOnlyList<string> deJure)
    {
        // A null de jure list counts as empty, so only the province itself can match.
        var titles = new HashSet<string>(deJure ?? Array.Empty<string>(), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        stack.Push(region);
        while (stack.Count > 0)
        {
            string here = stack.Pop();
            // The seen set stops regions that name each other from looping forever. A name with no
            // definition is skipped, so a missing region contains nothing.
            if (!seen.Add(here) || !_regions.TryGetValue(here, out Region def))
            {
                continue;
            }

            if (def.Provinces.Contains(province) || def.Titles.Overlaps(titles))
            {
                return true;
            }

            foreach (string inner in def.Regions)
            {
                stack.Push(inner);
            }
        }

        return false;
    }

    /// <summary>Loads a Files, or null when there are no files or no region folder.</summary>
    public static Ck3Regions Load(Ck3Files? files) => files is null
        ? null!
        : Cached.GetOrAdd(files.Key, () => files.HasFolder("map_data/geographical_regions")
            ? LoadFiles(files.Files("map_data/geographical_regions", "*.txt", includeMods: false))
            : null!);

    /// <summary>Loads every region file in one directory - tests and tooling with no
    /// Files at hand.</summary>
    public static Ck3Regions LoadFrom(string directory) =>
        LoadFiles(Directory.GetFiles(directory, "*.txt"));

    private static Ck3Regions LoadFiles(IEnumerable<string> files)
    {
        var regions = new Dictionary<string, Region>(StringComparer.Ordinal);
        // Files are read in name order with case ignored. A later definition of the same name
        // replaces an earlier one whole, so the last file by name wins.
        foreach (string file in files.OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
        {
            Parse(File.ReadAllText(file), regions);
        }

        return new Ck3Regions(regions);
    }

    public static Ck3Regions Parse(string text)
    {
        var regions = new Dictionary<string, Region>(StringComparer.Ordinal);
        Parse(text, regions);
        return new Ck3Regions(regions);
    }

    private static void Parse(string text, Dictionary<string, Region> regions)
    {
        List<string> tokens = Tokens(Ck3Script.WithoutComments(text));
        var at = 0;
        while (at < tokens.Count)
        {
            // Anything not shaped like "name = {" is skipped one token at a time, and a brace is
            // never taken as a name.
            if (at + 2 < tokens.Count && tokens[at + 1] == "=" && tokens[at + 2] == "{"
                && !IsBrace(tokens[at]))
            {
                string name = tokens[at];
                int close = Matching(tokens, at + 2);
                // Assigning by name means a repeated region replaces the earlier one rather than
                // merging with it.
                regions[name] = ReadRegion(tokens, at + 3, close);
                at = close + 1;
            }
            else
            {
                at++;
            }
        }
    }

    /// <summary>
    /// A region's own braces, top level only - its title lists, its provinces and
    /// the regions it names.
    /// </summary>
    private static Region ReadRegion(List<string> tokens, int start, int end)
    {
        var region = new Region();
        var at = start;
        while (at < end)
        {
            if (at + 2 < end && tokens[at + 1] == "=" && tokens[at + 2] == "{")
            {
                string key = tokens[at];
                int close = Matching(tokens, at + 2);
                // Nested braces inside a list are flattened: their words are kept and only braces
                // and equals signs are dropped. For example, "counties = { c_a c_b }" yields c_a
                // and c_b.
                IEnumerable<string> items = tokens
                    .Skip(at + 3).Take(close - at - 3)
                    .Where(t => !IsBrace(t) && t != "=");
                if (TitleLists.Contains(key))
                {
                    // Title lists of every rank pool into one set, and the rank key is not kept.
                    region.Titles.UnionWith(items);
                }
                else if (key == "provinces")
                {
                    foreach (string id in items)
                    {
                        // Province ids that are not invariant-culture integers are dropped without
                        // error.
                        if (int.TryParse(id, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out int province))
                        {
                            region.Provinces.Add(province);
                        }
                    }
                }
                else if (key == "regions")
                {
                    region.Regions.AddRange(items);
                }

                at = close + 1;
            }
            else
            {
                at++;
            }
        }

        return region;
    }

    private static int Matching(List<string> tokens, int open)
    {
        var depth = 0;
        for (int at = open; at < tokens.Count; at++)
        {
            if (tokens[at] == "{")
            {
                depth++;
            }
            else if (tokens[at] == "}" && --depth == 0)
            {
                return at;
            }
        }

        // With unbalanced braces the block runs to the last token, so the final region takes in
        // the rest of the text.
        return tokens.Count - 1;
    }

    private static bool IsBrace(string token) => token is "{" or "}";

    /// <summary>Whitespace and the three symbols are the whole alphabet here.</summary>
    private static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        var word = new System.Text.StringBuilder();
        void Flush()
        {
            if (word.Length > 0)
            {
                tokens.Add(word.ToString());
                word.Clear();
            }
        }

        foreach (char c in text)
        {
            // Symbols end the current word even without whitespace, so "a={b}" splits into five
            // tokens.
            if (c is '{' or '}' or '=')
            {
                Flush();
                tokens.Add(c.ToString());
            }
            else if (char.IsWhiteSpace(c))
            {
                Flush();
            }
            else
            {
                word.Append(c);
            }
        }

        Flush();
        return tokens;
    }

    private sealed class Region
    {
        public HashSet<string> Titles { get; } = new(StringComparer.Ordinal);

        public HashSet<int> Provinces { get; } = new();

        public List<string> Regions { get; } = new();
    }
}
