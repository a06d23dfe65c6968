using System.Text.RegularExpressions;

using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Each culture's heritage, name list, language and name order convention, from the game's own
/// culture files.
/// </summary>
public sealed class Ck3CultureHeritage
{
    /// <summary>
    /// Only a line that begins in column 0 opens a culture. Nested blocks are indented, so they do
    /// not match here. A culture's body runs to the next column-0 opener, which means any lines
    /// between two blocks count as part of the earlier one.
    /// </summary>
    private static readonly Regex CultureBlock = new(
        @"^([a-z0-9_]+)\s*=\s*\{", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Properties must be indented. The first match anywhere in the body is taken, at any depth,
    /// including inside nested blocks.
    /// </summary>
    private static readonly Regex Heritage = new(
        @"^\s+heritage\s*=\s*([a-z0-9_]+)", RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex NameList = new(
        @"^\s+name_list\s*=\s*([a-z0-9_]+)", RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex NameOrder = new(
        @"^\s+name_order_convention\s*=\s*([a-z0-9_]+)", RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex Language = new(
        @"^\s+language\s*=\s*([a-z0-9_]+)", RegexOptions.Multiline | RegexOptions.Compiled);

    private readonly Dictionary<string, string> _byCulture;
    private readonly Dictionary<string, string> _nameLists;
    private readonly Dictionary<string, Ck3NameOrder> _nameOrders;
    private readonly Dictionary<string, string> _languages;
    private Ck3CultureHeritage(Dictionary<string, string> byCulture,
        Dictionary<string, string> nameLists, Dictionary<string, Ck3NameOrder> nameOrders,
        Dictionary<string, string> languages)
    {
        _byCulture = byCulture;
        _nameLists = nameLists;
        _nameOrders = nameOrders;
        _languages = languages;
    }

    /// <summary>
    /// Counts only cultures with a heritage; name lists, languages and orders may hold fewer
    /// entries.
    /// </summary>
    public int Count => _byCulture.Count;

    /// <summary>Every culture the game files define with a heritage.</summary>
    public IReadOnlyCollection<string> Cultures => _byCulture.Keys;

    /// <summary>The heritage a culture belongs to, by the culture's id; <see langword="null"/> if the game files do not.</summary>
    public string HeritageOf(string cultureId)
    {
        // A null id would make TryGetValue throw, so null and blank ids answer null instead.
        if (string.IsNullOrWhiteSpace(cultureId) || !_byCulture.TryGetValue(cultureId, out var heritage))
            return null;
        return heritage;
    }

    /// <summary>
    /// The culture's <c>name_list</c>, by the culture's id; <see langword="null"/> if the game files
    /// do not.
    /// </summary>
    public string NameListOf(string cultureId)
    {
        if (string.IsNullOrWhiteSpace(cultureId) || !_nameLists.TryGetValue(cultureId, out var nameList))
            return null;
        return nameList;
    }

    /// <summary>
    /// The culture's <c>language</c> key; <see langword="null"/> if the game files do not.
    /// </summary>
    public string LanguageOf(string cultureId)
    {
        if (string.IsNullOrWhiteSpace(cultureId) || !_languages.TryGetValue(cultureId, out var language))
            return null;
        return language;
    }

    /// <summary>
    /// The culture's name order convention; <see cref="Ck3NameOrder.Default"/> where the
    /// culture block names none the pipeline acts on.
    /// </summary>
    public Ck3NameOrder NameOrderOf(string cultureId)
    {
        if (string.IsNullOrWhiteSpace(cultureId) || !_nameOrders.TryGetValue(cultureId, out var order))
            return Ck3NameOrder.Default;
        return order;
    }

    /// <param name="files">The game's culture definitions, from a <see cref="Ck3Files"/>.</param>
    public static Ck3CultureHeritage Load(Ck3Files files)
    {
        // Null means the culture folder is missing. A folder that exists but holds no cultures
        // gives an empty instance instead.
        if (files == null || !files.HasFolder("common/culture/cultures"))
            return null;
        return LoadFiles(files.Files("common/culture/cultures", "*.txt"));
    }

    public static Ck3CultureHeritage LoadFrom(string directory)
        => LoadFiles(Directory.EnumerateFiles(directory, "*.txt"));

    public static Ck3CultureHeritage LoadFiles(IEnumerable<string> files)
    {
        // Ids are looked up without regard to case, so "Norse" and "norse" are the same culture.
        var byCulture = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nameLists = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nameOrders = new Dictionary<string, Ck3NameOrder>(StringComparer.OrdinalIgnoreCase);
        var languages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file is skipped, and the remaining files still load.
                continue;
            }
            Parse(Ck3Script.WithoutComments(text), byCulture, nameLists, nameOrders, languages);
        }
        return new Ck3CultureHeritage(byCulture, nameLists, nameOrders, languages);
    }

    /// <summary>The culture definitions in a piece of text, without comments.</summary>
    public static Ck3CultureHeritage ParseText(string text)
    {
        var byCulture = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nameLists = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nameOrders = new Dictionary<string, Ck3NameOrder>(StringComparer.OrdinalIgnoreCase);
        var languages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Parse(Ck3Script.WithoutComments(text), byCulture, nameLists, nameOrders, languages);
        return new Ck3CultureHeritage(byCulture, nameLists, nameOrders, languages);
    }

    private static void Parse(string text, Dictionary<string, string> byCulture,
        Dictionary<string, string> nameLists, Dictionary<string, Ck3NameOrder> nameOrders,
        Dictionary<string, string> languages)
    {
        var blocks = CultureBlock.Matches(text);
        for (int i = 0; i < blocks.Count; i++)
        {
            int start = blocks[i].Index + blocks[i].Length;
            int end = i + 1 < blocks.Count ? blocks[i + 1].Index : text.Length;
            var body = text.Substring(start, end - start);
            var heritage = Heritage.Match(body);
            if (!heritage.Success)
                continue;
            var nameListMatch = NameList.Match(body);
            var nameOrderMatch = NameOrder.Match(body);
            var id = blocks[i].Groups[1].Value;
            // For each id, the first block that has a heritage wins. Later blocks with the same
            // id, in this file or a later one, are skipped whole. A block without a heritage
            // records nothing and does not reserve its id.
            if (byCulture.ContainsKey(id))
                continue;
            byCulture[id] = heritage.Groups[1].Value;
            // A culture block can lack name_list; store only what the block declares.
            if (nameListMatch.Success)
                nameLists[id] = nameListMatch.Groups[1].Value;
            var languageMatch = Language.Match(body);
            if (languageMatch.Success)
                languages[id] = languageMatch.Groups[1].Value;
            // Exactly the two values the pipeline acts on; any other keeps the default.
            var order = nameOrderMatch.Success ? nameOrderMatch.Groups[1].Value : null;
            // The regex captures only lowercase letters, digits and underscores, so an exact
            // comparison loses nothing.
            if (order == "dynasty_always_first")
                nameOrders[id] = Ck3NameOrder.DynastyAlwaysFirst;
            else if (order == "japanese")
                nameOrders[id] = Ck3NameOrder.Japanese;
        }
    }
}
