/*
 * Builds an index of flavorization entries from script text that is not changed after
 * construction, and answers which entries fit a title holder. Load, LoadFrom, LoadFiles and
 * ParseText all end in Parse, which walks brace-balanced top-level blocks and pulls each block's
 * scalar and list values. Parse marks an entry unevaluable when it holds a key from
 * CannotEvaluate, a disqualifying rule set to yes, or a key Unrecognised does not accept. The same
 * loaders fill a government-to-domicile map and a map of male and female localization keys.
 * Queries go through EntriesFor, which drops unevaluable entries, filters through Matches and
 * Allows, and sorts by priority; EntryFor and KeyFor take its first result.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalleDex.Ck3;

/// <summary>
/// CK3's flavorization: the entries in common/flavorization that replace a
/// title holder's words. An entry is matched on type, tier, government, gender,
/// name list, heritage, title, domicile type and flag. An entry that carries a
/// condition this reader cannot evaluate is marked unevaluable and never
/// matches.
/// </summary>
public sealed class Ck3Flavorization
{
    /// <summary>
    /// Kept in read order: files in enumeration order, blocks in text order. EntriesFor's sort is
    /// stable, so this order breaks priority ties.
    /// </summary>
    private readonly IReadOnlyList<FlavorEntry> _entries;
    /// <summary>
    /// Government block name, as written in the file and compared case-sensitively, mapped to its
    /// domicile type; a later block of the same name overwrites an earlier one.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _domiciles;
    /// <summary>
    /// Customizable-localization block name mapped to the localization keys for a male and a female
    /// holder; only blocks that yielded both keys are present.
    /// </summary>
    private readonly IReadOnlyDictionary<string, (string Male, string Female)> _genderWords;

    /// <summary>
    /// Null maps become empty ones, so the lookups below never have to test for null.
    /// </summary>
    private Ck3Flavorization(IReadOnlyList<FlavorEntry> entries, IReadOnlyDictionary<string, string>? domiciles = null,
        IReadOnlyDictionary<string, (string Male, string Female)>? genderWords = null)
    {
        _entries = entries;
        _domiciles = domiciles ?? new Dictionary<string, string>(StringComparer.Ordinal);
        _genderWords = genderWords ?? new Dictionary<string, (string, string)>(StringComparer.Ordinal);
    }

    /// <summary>A customizable-localization block's translation key for one
    /// sex, or null when the block has no gendered pair.</summary>
    public string? GenderWordKey(string name, bool female)
        => _genderWords.TryGetValue(name, out var pair) ? female ? pair.Female : pair.Male : null;

    public int Count => _entries.Count;
    public IReadOnlyList<FlavorEntry> Entries => _entries;

    /// <summary>The domicile type a government names, or null when it names
    /// none.</summary>
    public string? DomicileOf(string? government)
        => government is not null && _domiciles.TryGetValue(government, out var domicile) ? domicile : null;

    /// <summary>
    /// Null when files is null or HasFolder reports no common/flavorization folder; otherwise the
    /// .txt files of the three folders go to LoadFiles.
    /// </summary>
    public static Ck3Flavorization? Load(JalleDex.Core.Ck3.Ck3Files files)
    {
        if (files is null || !files.HasFolder("common/flavorization"))
            return null;
        return LoadFiles(files.Files("common/flavorization", "*.txt"),
            files.Files("common/governments", "*.txt"),
            files.Files("common/customizable_localization", "*.txt"));
    }

    public static Ck3Flavorization? LoadFrom(string directory)
    {
        static IEnumerable<string> Each(string folder) =>
            Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.txt") : [];
        // The flavorization directory's parent is taken as the common folder, so governments and
        // customizable_localization are looked up as its siblings; a sibling that does not exist
        // contributes no files.
        var root = Path.GetDirectoryName(Path.GetFullPath(directory)) ?? directory;
        return LoadFiles(Directory.EnumerateFiles(directory, "*.txt"),
            Each(Path.Combine(root, "governments")),
            Each(Path.Combine(root, "customizable_localization")));
    }

    /// <summary>Reads the flavorization entries, the governments' domicile types
    /// and the customizable localization's gendered pairs. A file that cannot be
    /// read is skipped.</summary>
    public static Ck3Flavorization LoadFiles(IEnumerable<string> flavorization,
        IEnumerable<string> governments, IEnumerable<string> customLocalization)
    {
        var entries = new List<FlavorEntry>();
        foreach (var file in flavorization)
        {
            // A failed read drops only that file; exception types other than these two still
            // propagate out of LoadFiles.
            try { Parse(File.ReadAllText(file), entries); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        var domiciles = new Dictionary<string, string>(StringComparer.Ordinal);
        var genderWords = new Dictionary<string, (string Male, string Female)>(StringComparer.Ordinal);
        // Domiciles and gendered pairs are read after all entries; within each map a later file
        // overwrites an earlier one for the same block name.
        ReadEach(governments, t => ParseDomiciles(t, domiciles));
        ReadEach(customLocalization, t => ParseGenderWords(t, genderWords));
        return new Ck3Flavorization(entries, domiciles, genderWords);
    }

    /// <summary>
    /// Same result as LoadFiles, but from in-memory text; a null governments or customLocalization
    /// text leaves that map empty.
    /// </summary>
    public static Ck3Flavorization ParseText(string text, string? governments = null,
        string? customLocalization = null)
    {
        var entries = new List<FlavorEntry>();
        Parse(text, entries);
        var domiciles = new Dictionary<string, string>(StringComparer.Ordinal);
        if (governments is not null)
            ParseDomiciles(governments, domiciles);
        var genderWords = new Dictionary<string, (string Male, string Female)>(StringComparer.Ordinal);
        if (customLocalization is not null)
            ParseGenderWords(customLocalization, genderWords);
        return new Ck3Flavorization(entries, domiciles, genderWords);
    }

    /// <summary>
    /// Reads each file whole and hands its text to parse, skipping any file whose read raises an
    /// I/O or access error.
    /// </summary>
    private static void ReadEach(IEnumerable<string> files, Action<string> parse)
    {
        foreach (var file in files)
        {
            try { parse(File.ReadAllText(file)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The header must start at column 0, so only unindented blocks count; nested blocks are never
    /// seen because Blocks resumes after each closing brace.
    /// </summary>
    private static readonly Regex CustomBlock = new(@"^([A-Za-z0-9_]+)[ \t]*=[ \t]*\{",
        RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex TextBlock = new(@"^\s*text\s*=\s*\{", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Accepts only a text block whose trigger is a single is_female = yes or is_male = yes,
    /// followed directly by localization_key; group 1 is the sex test, group 2 the key.
    /// </summary>
    private static readonly Regex SexOnlyText = new(
        @"text\s*=\s*\{\s*trigger\s*=\s*\{\s*(is_female|is_male)\s*=\s*yes\s*\}\s*localization_key\s*=\s*([A-Za-z0-9_]+)\s*\}",
        RegexOptions.Compiled);

    /// <summary>A gendered pair is a block with exactly two text blocks, one
    /// restricted to each sex, each naming its localization key.</summary>
    private static void ParseGenderWords(string text,
        Dictionary<string, (string Male, string Female)> words)
    {
        foreach (var (name, blockText) in Blocks(text, CustomBlock))
        {
            // A block with one text entry, or with three or more, is not treated as a gendered
            // pair.
            if (TextBlock.Matches(blockText).Count != 2) continue;
            string? male = null, female = null;
            // If both matches test the same sex, the later one wins and the other sex stays null,
            // so the block is not stored.
            foreach (Match m in SexOnlyText.Matches(blockText))
            {
                if (m.Groups[1].Value == "is_female") female = m.Groups[2].Value;
                else male = m.Groups[2].Value;
            }
            if (male is not null && female is not null)
                words[name] = (male, female);
        }
    }

    /// <summary>
    /// Exactly one tab before domicile_type, which is a line directly inside the government block;
    /// a trailing # comment and a CRLF line end are tolerated.
    /// </summary>
    private static readonly Regex DomicileLine = new(@"^\tdomicile_type[ \t]*=[ \t]*([a-z0-9_]+)[ \t]*(?:#.*)?\r?$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>A government's domicile type, from a domicile_type line one tab
    /// deep in its block.</summary>
    private static void ParseDomiciles(string text, Dictionary<string, string> domiciles)
    {
        // Blocks yields only top-level blocks, and the block name read here is the key that
        // DomicileOf looks up.
        foreach (var (name, blockText) in Blocks(text))
        {
            var domicile = DomicileLine.Match(blockText);
            if (domicile is { Success: true })
                domiciles[name] = domicile.Groups[1].Value;
        }
    }

    /// <summary>The key of the best character entry, or null when no entry
    /// applies.</summary>
    public string? KeyFor(string tier, string? government, bool female, string? nameList, string? heritage,
        string? domicileType = null, IReadOnlyCollection<string>? flags = null)
        => EntryFor("character", tier, government, female, nameList, heritage, domicileType: domicileType, flags: flags)?.Key;

    public FlavorEntry? EntryFor(string type, string tier, string? government, bool female, string? nameList, string? heritage,
        string? titleKey = null, string? domicileType = null, IReadOnlyCollection<string>? flags = null)
        => EntriesFor(type, tier, government, female, nameList, heritage, titleKey, domicileType, flags).FirstOrDefault();

    /// <summary>Every entry that applies, highest priority first.</summary>
    public IEnumerable<FlavorEntry> EntriesFor(string type, string tier, string? government, bool female, string? nameList, string? heritage,
        string? titleKey = null, string? domicileType = null, IReadOnlyCollection<string>? flags = null)
    {
        // Entry gender values are compared against these literal strings, ordinal and
        // case-sensitive.
        var gender = female ? "female" : "male";
        // Deferred query: filtering reruns on each enumeration. OrderByDescending is stable, so
        // entries of equal priority keep read order, and EntryFor's FirstOrDefault takes the
        // earliest of the highest priority.
        return _entries
            .Where(entry => !entry.Unevaluable && string.Equals(entry.Type, type, StringComparison.Ordinal)
                && Matches(entry, type, tier, government, gender, nameList, heritage, titleKey, domicileType, flags))
            .OrderByDescending(entry => entry.Priority);
    }

    private static bool Matches(FlavorEntry entry, string type, string tier, string? government, string gender,
        string? nameList, string? heritage, string? titleKey, string? domicileType, IReadOnlyCollection<string>? flags)
    {
        // An entry that requires a domicile never matches when domicileType is null or differs in
        // case.
        if (entry.DomicileType is { } required && !string.Equals(required, domicileType, StringComparison.Ordinal))
            return false;
        // An entry that names a flag needs it among the given flags.
        if (entry.Flag is { } needed && (flags is null || !flags.Contains(needed)))
            return false;
        // For characters, an entry whose special is anything but holder is excluded; for other
        // types, special and gender are ignored.
        if (string.Equals(type, "character", StringComparison.Ordinal)
            && entry.Special is { } spoken && !string.Equals(spoken, "holder", StringComparison.Ordinal))
            return false;
        if (string.Equals(type, "character", StringComparison.Ordinal)
            && entry.Gender is { } sex && !string.Equals(sex, gender, StringComparison.Ordinal))
            return false;
        // Entry tier none works as a wildcard; any other tier must equal the given tier ignoring
        // case, so kingdom matches Kingdom but not empire.
        if (entry.Tier is { } entryTier && !string.Equals(entryTier, "none", StringComparison.Ordinal)
            && (tier is null || !string.Equals(entryTier, tier, StringComparison.OrdinalIgnoreCase)))
            return false;
        // Each list restricts only when non-empty. KeyFor passes no titleKey, so an entry with a
        // titles list never matches through it.
        return Allows(entry.Governments, government) && Allows(entry.NameLists, nameList)
            && Allows(entry.Heritages, heritage) && Allows(entry.Titles, titleKey);
    }

    /// <summary>
    /// Example: allowed [feudal_government] with value Feudal_Government gives true, and with value
    /// null gives false; an empty allowed list gives true for any value, null included.
    /// </summary>
    private static bool Allows(IReadOnlyList<string> allowed, string? value)
    {
        if (allowed.Count == 0)
            return true;
        return value is not null && allowed.Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Indented headers match too, but Blocks resumes after each block's closing brace, so only the
    /// outermost blocks are yielded.
    /// </summary>
    private static readonly Regex EntryBlock = new(@"^[ \t]*([a-z0-9_]+)[ \t]*=[ \t]*\{",
        RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// An indented key = value line; since the whole body is scanned, lines inside nested blocks
    /// match as well.
    /// </summary>
    private static readonly Regex Scalar = new(@"^\s+([a-z_]+)\s*=\s*([a-z0-9_-]+)\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Captures everything from the opening brace up to the first closing brace after it.
    /// </summary>
    private static readonly Regex ListBlock = new(@"^\s+([a-z_]+)\s*=\s*\{([^}]*)\}",
        RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Any of these keys, as a scalar or a list anywhere in an entry's body, makes the entry
    /// unevaluable; Unrecognised also accepts them at the top level.
    /// </summary>
    private static readonly string[] CannotEvaluate = ["religions", "faiths", "de_jure_liege",
        "council_position", "subject_contract_obligation_flags", "holding", "only_independent", "only_vassals",
        "faction", "faith", "religion", "rites", "special_title", "lessee_faiths", "lessee_governments", "lessee_heritages", "lessee_rites"];
    // Keys this reader evaluates.
    private static readonly HashSet<string> Evaluated = new(StringComparer.Ordinal)
        { "type", "gender", "special", "tier", "priority", "governments", "name_lists", "heritages",
          "titles", "domicile_type", "flag", "flavourization_rules" };
    // Rule names accepted directly inside flavourization_rules.
    private static readonly HashSet<string> KnownRules = new(StringComparer.Ordinal)
        { "top_liege", "target_character", "spouse_takes_title", "only_holder",
          "ignore_top_liege_government", "only_independent", "only_vassals", "faction" };

    /// <summary>
    /// Appends one FlavorEntry per top-level block that has a type scalar; blocks without one are
    /// skipped.
    /// </summary>
    private static void Parse(string text, List<FlavorEntry> entries)
    {
        foreach (var (name, body) in Blocks(text))
        {
            // When a key repeats, its first match wins. Example: a body with priority = 10 and
            // later a nested priority = 5 gives 10.
            var scalars = Scalar.Matches(body).Cast<Match>()
                .GroupBy(m => m.Groups[1].Value, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Groups[2].Value, StringComparer.Ordinal);
            // Example: governments = { feudal_government clan_government } gives
            // [feudal_government, clan_government]; { feudal_government tier=1 } keeps only
            // feudal_government, since tokens containing = are dropped.
            var lists = ListBlock.Matches(body).Cast<Match>()
                .GroupBy(m => m.Groups[1].Value, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.First().Groups[2].Value
                    .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(v => !v.Contains('=')).ToList(), StringComparer.Ordinal);
            if (!scalars.TryGetValue("type", out var type))
                continue;
            var unevaluable = CannotEvaluate.Any(c => scalars.ContainsKey(c) || lists.ContainsKey(c))
                || MentionsDisqualifyingRule(body) || Unrecognised(body);
            string? ScalarOf(string key) => scalars.TryGetValue(key, out var value) ? value : null;
            IReadOnlyList<string> ListOf(string key) => lists.TryGetValue(key, out var values) ? values : [];
            // A missing or non-numeric priority counts as 0; the value pattern allows a minus
            // sign, so priority = -5 parses to -5.
            var priority = scalars.TryGetValue("priority", out var raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            entries.Add(new FlavorEntry(name, type, ScalarOf("gender"), ScalarOf("special"), ScalarOf("tier"), priority,
                ListOf("governments"), ListOf("name_lists"), ListOf("heritages"), ListOf("titles"), unevaluable,
                ScalarOf("domicile_type"), ScalarOf("flag")));
        }
    }

    private static IEnumerable<(string Name, string Text)> Blocks(string text)
    {
        return Blocks(text, EntryBlock);
    }

    /// <summary>
    /// Scans forward from at for the next header, yields its name and the text between its braces,
    /// then resumes after the closing brace. Example: in a = { b = { } } the header ends on the
    /// brace at index 4, ClosingBrace returns 14, and the yield is a with " b = { } ".
    /// </summary>
    private static IEnumerable<(string Name, string Text)> Blocks(string text, Regex headers)
    {
        for (int at = 0; at < text.Length;)
        {
            var header = headers.Match(text, at);
            if (!header.Success)
                yield break;
            // Every header pattern ends on the opening brace, so the match's last character is
            // that brace.
            var open = header.Index + header.Length - 1;
            var close = ClosingBrace(text, open);
            // An unbalanced block ends the scan; nothing after it is yielded, even complete blocks
            // further on.
            if (close is null)
                yield break;
            yield return (header.Groups[1].Value, text.Substring(open + 1, close.Value - open - 1));
            at = close.Value + 1;
        }
    }

    /// <summary>The brace that closes a block, honouring strings and # comments:
    /// a brace inside either must not close anything.</summary>
    private static int? ClosingBrace(string text, int open)
    {
        // Depth starts at 0 and the brace at open brings it to 1; the brace that takes it back to
        // 0 is returned.
        int depth = 0;
        bool inText = false, escaped = false, inComment = false;
        for (int j = open; j < text.Length; j++)
        {
            char c = text[j];
            // A # comment runs to the line end; inside a string a backslash escapes the next
            // character, so an escaped quote does not end the string.
            if (inComment) { if (c is '\n' or '\r') inComment = false; }
            else if (inText)
            {
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inText = false;
            }
            else if (c == '#') inComment = true;
            else if (c == '"') inText = true;
            else if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return j;
        }
        // Null when the text ends before depth returns to zero.
        return null;
    }

    /// <summary>only_independent, only_vassals or faction set to yes anywhere in
    /// the body bars the entry.</summary>
    private static bool MentionsDisqualifyingRule(string body)
    {
        // Matched on the raw body, so the rule counts at any nesting level.
        return Regex.IsMatch(body, @"\bonly_independent\s*=\s*yes\b")
            || Regex.IsMatch(body, @"\bonly_vassals\s*=\s*yes\b")
            || Regex.IsMatch(body, @"\bfaction\s*=\s*yes\b");
    }

    /// <summary>
    /// A # comment or a quoted string is consumed with no group, so keys inside it are ignored;
    /// group 1 is a key followed by =, group 2 is set when a { follows directly, group 3 is a bare
    /// {, and group 4 is a }.
    /// </summary>
    private static readonly Regex Token = new(
        @"#[^\r\n]*|""(?:[^""\\]|\\.)*""|([A-Za-z0-9_.]+)\s*=\s*(\{)?|(\{)|(\})",
        RegexOptions.Compiled);

    /// <summary>True when the body holds a top-level key that is neither
    /// evaluated nor known to be unevaluable, or a rule directly inside
    /// flavourization_rules that is not a known one.</summary>
    private static bool Unrecognised(string body)
    {
        // Names of the blocks opened so far; a bare { pushes an empty name so each } pops its own
        // level, and an empty stack means the body's top level.
        var named = new Stack<string>();
        foreach (Match t in Token.Matches(body))
        {
            if (t.Groups[1].Success)
            {
                var key = t.Groups[1].Value;
                // Checked before the push, so the key is judged at the level where it is written.
                if (named.Count == 0 && !Evaluated.Contains(key) && !CannotEvaluate.Contains(key))
                    return true;
                // Only keys one level down, directly under flavourization_rules, are checked
                // against KnownRules; keys nested deeper are not examined.
                if (named.Count == 1 && named.Peek() is "flavourization_rules" && !KnownRules.Contains(key))
                    return true;
                if (t.Groups[2].Success)
                    named.Push(key);
            }
            else if (t.Groups[3].Success)
                named.Push(string.Empty);
            else if (t.Groups[4].Success && named.Count > 0)
                named.Pop();
        }
        return false;
    }
}
