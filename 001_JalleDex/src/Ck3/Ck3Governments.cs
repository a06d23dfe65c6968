/*
 * Builds a case-insensitive map from government type to its set of flags and answers membership
 * and flag questions. The loaders read each .txt file, pass it through Ck3Script.WithoutComments
 * and hand it to Parse. Parse cuts the text at each column-0 header ending in _government and
 * takes the first indented flags list in each span. Names are stored without the suffix, and Knows
 * and HasFlag strip it from their input, so clan and clan_government refer to one entry.
 */
using System.Text.RegularExpressions;

namespace JalleDex.Ck3;

/// <summary>CK3 government types and their flags, read from
/// common/governments/*.txt. A government is a `&lt;type&gt;_government = { }`
/// block whose flags = { ... } list names its flags.</summary>
public sealed class Ck3Governments
{
    public const string Suffix = "_government";
    public const string TribalFlag = "government_is_tribal";

    /// <summary>
    /// Type name without the suffix mapped to its flags; keys ignore case, while flag values are
    /// compared case-sensitively.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _flags;

    private Ck3Governments(Dictionary<string, HashSet<string>> flags) => _flags = flags;

    public int Count => _flags.Count;

    /// <summary>Every government type read, without the suffix.</summary>
    public IReadOnlyCollection<string> Governments => _flags.Keys;

    public bool Knows(string government)
        => !string.IsNullOrWhiteSpace(government) && _flags.ContainsKey(Bare(government));

    /// <summary>
    /// A blank or unknown government gives false.
    /// </summary>
    public bool HasFlag(string government, string flag)
        => !string.IsNullOrWhiteSpace(government)
           && _flags.TryGetValue(Bare(government), out var flags) && flags.Contains(flag);

    public bool IsTribal(string government) => HasFlag(government, TribalFlag);

    public static Ck3Governments? Load(JalleDex.Core.Ck3.Ck3Files files)
    {
        if (files is null || !files.HasFolder("common/governments"))
            return null;
        return LoadFiles(files.Files("common/governments", "*.txt"));
    }

    public static Ck3Governments? LoadFrom(string directory)
        => LoadFiles(Directory.EnumerateFiles(directory, "*.txt"));

    private static Ck3Governments LoadFiles(IEnumerable<string> files)
    {
        // Shared across all files, so the first definition of a name in enumeration order is the
        // one kept.
        var flags = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            string text;
            // An unreadable file is skipped; other exceptions propagate.
            try { text = File.ReadAllText(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            Parse(Ck3Script.WithoutComments(text), flags);
        }
        return new Ck3Governments(flags);
    }

    public static Ck3Governments ParseText(string text)
    {
        var flags = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        Parse(Ck3Script.WithoutComments(text), flags);
        return new Ck3Governments(flags);
    }

    /// <summary>
    /// The header must begin its line; the greedy name backtracks to leave _government for the
    /// suffix, so clan_government yields clan.
    /// </summary>
    private static readonly Regex Header = new(@"^([a-z0-9_]+)_government\s*=\s*\{",
        RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex Flags = new(@"^[ \t]+flags\s*=\s*\{([^}]*)\}",
        RegexOptions.Multiline | RegexOptions.Compiled);

    private static void Parse(string text, Dictionary<string, HashSet<string>> flags)
    {
        var headers = Header.Matches(text);
        for (int i = 0; i < headers.Count; i++)
        {
            // The body runs to the next header or to the end of the text, not to the matching
            // brace, so the flags line is sought in that whole span.
            var start = headers[i].Index + headers[i].Length;
            var end = i + 1 < headers.Count ? headers[i + 1].Index : text.Length;
            var body = text.Substring(start, end - start);
            var name = headers[i].Groups[1].Value;
            // A name already read, in this file or an earlier one, keeps its first flags.
            if (flags.ContainsKey(name)) continue;
            // A government without a flags block has no flags. Taking a later
            // government's block instead would read as a fact about this one.
            var set = new HashSet<string>(StringComparer.Ordinal);
            var match = Flags.Match(body);
            if (match.Success)
                foreach (var flag in match.Groups[1].Value.Split(new[] { ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries))
                    set.Add(flag);
            flags[name] = set;
        }
    }

    /// <summary>
    /// The suffix is stripped only when written in lower case: feudal_government becomes feudal,
    /// while FEUDAL_GOVERNMENT stays as it is.
    /// </summary>
    private static string Bare(string government)
        => government.EndsWith(Suffix, StringComparison.Ordinal)
            ? government[..^Suffix.Length] : government;
}
