namespace JalleDex.Ck3;

using System.Globalization;
using System.Text;
using JalleDex.Core.Ck3;

/// <summary>
/// CK3's own record of a province's culture through history —
/// <c>history/provinces/*.txt</c>.
///
/// <para>A province's culture is not one fact. It is whatever the game
/// believes it to be <i>at a given date</i>: a province block may name a
/// base culture and dated blocks that change it.</para>
/// <code>
/// 3415 = {
///     culture = mohadjir
///     1299.1.1 = { culture = hadhrami }
/// }
/// </code>
/// <para>The culture at a year is the last change dated on or before
/// that year, or the base culture where none is.</para>
/// </summary>
/// <remarks>
/// The first base culture read for a province is kept; dated changes
/// are kept in date order.
/// </remarks>
public sealed class Ck3ProvinceHistory
{
    /// <summary>
    /// The year used where no date is asked for.
    /// </summary>
    public const int EarliestStart = 867;

    /// <summary>
    /// Keyed by province ID. An entry exists only once a culture line has been read for that
    /// province.
    /// </summary>
    private readonly Dictionary<int, Entry> _byProvince;

    private Ck3ProvinceHistory(Dictionary<int, Entry> byProvince)
    {
        _byProvince = byProvince;
    }

    /// <summary>How many provinces' histories were read.</summary>
    public int Count => _byProvince.Count;

    /// <summary>
    /// The province-history culture map a generation actually ships,
    /// or <c>null</c> where the install has none.
    /// </summary>
    public static Ck3ProvinceHistory Load(Ck3Files files)
    {
        if (files is null || !files.HasFolder("history/provinces"))
        {
            return null;
        }
        return LoadFiles(files.Files("history/provinces", "*.txt"));
    }

    /// <summary>Reads the files in a directory, for tests and tooling.</summary>
    public static Ck3ProvinceHistory LoadFrom(string directory)
        => LoadFiles(Directory.EnumerateFiles(directory, "*.txt"));

    private static Ck3ProvinceHistory LoadFiles(IEnumerable<string> files)
    {
        var byProvince = new Dictionary<int, Entry>();
        // Files are read in file-name order, so "the first base culture read is kept" gives the
        // same result however the directory lists them.
        foreach (string path in files.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            string text;
            // An unreadable file is skipped, and the remaining files still load.
            try
            {
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            Parse(text, byProvince);
        }
        return new Ck3ProvinceHistory(byProvince);
    }

    /// <summary>Reads one file's text, for tests and single-file tooling.</summary>
    public static Ck3ProvinceHistory ParseText(string text)
    {
        var byProvince = new Dictionary<int, Entry>();
        Parse(text ?? string.Empty, byProvince);
        return new Ck3ProvinceHistory(byProvince);
    }

    /// <summary>
    /// The culture CK3 had written for this province at a date, or
    /// <c>null</c> where no culture was ever read for it.
    /// </summary>
    public Ck3HistoryCulture CultureOf(int province, int? year)
    {
        if (!_byProvince.TryGetValue(province, out Entry entry))
        {
            return null;
        }
        // A null year means the game's earliest start, 867.
        int at = year ?? EarliestStart;
        string culture = entry.Base;
        string date = null;
        // Changes are kept sorted, so the loop stops at the first change after the year. Only the
        // year is compared, so a change dated 1299.12.31 already applies at 1299. For example,
        // with base mohadjir and a change on 1299.1.1 to hadhrami, year 1298 gives mohadjir with
        // no date, and year 1299 gives hadhrami dated "1299.1.1".
        foreach (Change c in entry.Changes)
        {
            if (c.Year > at)
            {
                break;
            }
            culture = c.Culture;
            date = c.Date;
        }
        // Base is null for a province that has only dated changes, so a year before the first
        // change returns null.
        return culture is null ? null : new(culture, province, date);
    }

    /// <summary>
    /// The county's culture at a date: its capital province's own
    /// history, or — where the capital has none — the first of the
    /// other provinces that does.
    /// </summary>
    public Ck3HistoryCulture CountyCultureOf(
        int province, IReadOnlyList<int> countyProvinces, int? year)
    {
        if (countyProvinces is null)
        {
            throw new ArgumentNullException(nameof(countyProvinces));
        }
        // The capital wins whenever it has any culture at that year. Otherwise the other provinces
        // are tried in list order, and the capital is skipped if it appears in the list.
        return CultureOf(province, year) is { } capital ? capital
            : countyProvinces.Where(p => p != province)
                .Select(p => CultureOf(p, year))
                .FirstOrDefault(c => c is not null);
    }

    private static void Parse(
        string text, Dictionary<int, Entry> into)
    {
        List<string> tokens = Tokens(Ck3Script.WithoutComments(text));

        // Holds the key of each open block. A bare "{" pushes an empty key, so depth still matches
        // the braces.
        var stack = new List<string>();

        for (int i = 0; i < tokens.Count; i++)
        {
            string tok = tokens[i];

            // A stray "}" at depth zero is ignored rather than ending parsing.
            if (tok == "}")
            {
                if (stack.Count > 0)
                {
                    stack.RemoveAt(stack.Count - 1);
                }
                continue;
            }
            if (tok == "{")
            {
                stack.Add(string.Empty);
                continue;
            }
            // Only a "key = value" triple is handled. Any other token is stepped over by itself.
            if (i + 2 >= tokens.Count || tokens[i + 1] != "=")
            {
                continue;
            }

            string value = tokens[i + 2];
            // The "=" and the value are both consumed here.
            i += 2;
            if (value == "{")
            {
                stack.Add(tok);
                continue;
            }
            // Only culture lines with a word value count. Every other assignment is passed over.
            if (tok != "culture" || value == "}" || value == "=")
            {
                continue;
            }

            // A culture line directly inside a numeric top-level block is the base culture. A
            // later base for the same province is ignored.
            if (stack.Count == 1 && ProvinceId(stack[0]) is int id)
            {
                Entry entry = EntryFor(into, id);
                if (entry.Base is null)
                {
                    entry.Base = value;
                }
            }
            else if (stack.Count == 2
                && ProvinceId(stack[0]) is int pid
                && Date(stack[1]) is { } date)
            {
                EntryFor(into, pid).Add(new(date.Year, date.Month, date.Day, value));
            }
        }
    }

    // CK3 tokenises `{` `}` `=` wherever they stand, even without
    // spaces around them.
    private static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        var word = new StringBuilder();
        void Flush()
        {
            if (word.Length > 0)
            {
                tokens.Add(word.ToString());
                word.Clear();
            }
        }

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A quoted string becomes one token without its quotes, so "hadhrami" and hadhrami
            // read the same. An unclosed quote runs to the end of the text.
            if (c == '"')
            {
                Flush();
                int close = text.IndexOf('"', i + 1);
                if (close < 0)
                {
                    close = text.Length;
                }
                tokens.Add(text[(i + 1)..close]);
                i = close;
            }
            else if (c is '{' or '}' or '=')
            {
                Flush();
                tokens.Add(c.ToString());
            }
            else if (char.IsWhiteSpace(c) || c == '\uFEFF')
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

    /// <summary>
    /// The digit check rejects signs and spaces. A number too large for int fails TryParse and
    /// yields null.
    /// </summary>
    private static int? ProvinceId(string key) =>
        key.Length > 0 && key.All(char.IsDigit)
            && int.TryParse(key, NumberStyles.None,
                CultureInfo.InvariantCulture, out int id) ? id : null;

    private static (int Year, int Month, int Day)? Date(string key)
    {
        // Needs exactly three dot-separated parts of plain digits. Month and day are not
        // range-checked.
        string[] parts = key.Split('.');
        return parts.Length == 3
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int y)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int m)
            && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int d)
            ? (y, m, d) : null;
    }

    private static Entry EntryFor(Dictionary<int, Entry> into, int province)
    {
        if (!into.TryGetValue(province, out Entry entry))
        {
            into[province] = entry = new();
        }
        return entry;
    }

    /// <summary>One dated change.</summary>
    private sealed record Change(int Year, int Month, int Day, string Culture)
    {
        /// <summary>The change's own rendering, for report lines.</summary>
        public string Date => string.Format(
            CultureInfo.InvariantCulture, "{0}.{1}.{2}", Year, Month, Day);
    }

    /// <summary>One province's base culture and dated changes.</summary>
    private sealed class Entry
    {
        private readonly List<Change> _changes = new();

        public string Base { get; set; }

        public IReadOnlyList<Change> Changes => _changes;

        public void Add(Change change)
        {
            _changes.Add(change);
            // Re-sorting after every add keeps Changes in date order whatever order the files
            // listed them.
            _changes.Sort((a, b) =>
                (a.Year, a.Month, a.Day).CompareTo((b.Year, b.Month, b.Day)));
        }
    }
}
