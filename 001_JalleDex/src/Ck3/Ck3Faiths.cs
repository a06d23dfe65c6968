using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>Which religion every rite, and every faith, a save's game files define belongs to, and what each rite reads as - from the files' own localisation.</summary>
public sealed class Ck3Faiths
{
    public const string RiteFolder = "common/religion/rite_types", FaithFolder = "common/religion/faith_types";
    private readonly Dictionary<string, (string Faith, string Name)> _rites;
    private readonly Dictionary<string, (string Religion, string MainRite)> _faiths;
    private readonly Dictionary<string, List<string>> _claimedBy = new(StringComparer.Ordinal);
    private Func<string, string> _namedBy;
    private Dictionary<string, HashSet<string>> _named;

    // Rite and faith names in every language the game ships - null until Load has read them.
    private EveryLanguage _everyLanguage;

    private Ck3Faiths(Dictionary<string, (string Faith, string Name)> rites,
        Dictionary<string, (string Religion, string MainRite)> faiths)
    {
        _rites = rites;
        _faiths = faiths;
        foreach (var (key, rite) in faiths)
            if (rite.MainRite is not null)
            {
                if (!_claimedBy.TryGetValue(rite.MainRite, out var keys)) _claimedBy[rite.MainRite] = keys = new();
                keys.Add(key);
            }
    }

    public int RiteCount => _rites.Count;
    public int FaithCount => _faiths.Count;
    public int LanguagesNamed => _everyLanguage?.Languages ?? 0;
    public TimeSpan NamesReadIn => _everyLanguage?.ReadIn ?? TimeSpan.Zero;

    /// <summary>Which faith a rite belongs to - the first faith that claims it as its main rite, and otherwise its own <c>faith</c> key.</summary>
    public string FaithOfRite(string rite)
    {
        if (rite is null) return null;
        if (_claimedBy.TryGetValue(rite, out var claimed)) return claimed[0];
        return _rites.TryGetValue(rite, out var own) ? own.Faith : null;
    }

    public string ReligionOfRite(string rite)
    {
        if (rite is null) return null;
        var keys = new List<string>();
        if (_claimedBy.TryGetValue(rite, out var claimed)) keys.AddRange(claimed);
        if (_rites.TryGetValue(rite, out var own)) keys.Add(own.Faith);
        var religions = keys.Select(ReligionOfFaith).Distinct(StringComparer.Ordinal).ToList();
        return religions.Count == 1 ? religions[0] : null;
    }

    public string ReligionOfFaith(string faith)
        => faith is not null && _faiths.TryGetValue(faith, out var record) ? record.Religion : null;

    /// <summary>The religion a live rite belongs to: its own key when the game edition still writes one, and otherwise the religion whose files co-own its name - the game's own lists are read as each language's files write them, because the machine on the other end writes the UI in whatever language it is set to.</summary>
    public string ReligionOf(LiveRite rite, Func<string, string> text)
    {
        if (rite is null) return null;
        if (rite.Tag is { } key)
        {
            if (FaithOfRite(key) is not null) return ReligionOfRite(key);
            if (ReligionOfFaith(key) is { } religion) return religion;
        }
        if (rite.Name is not { } name || name.Trim() is not { } named) return null;
        if (text is not null && Named(text).TryGetValue(named, out var religions))
            return religions.Count == 1 ? religions.First() : null;
        if (_everyLanguage is { Named: var every } && every.TryGetValue(named, out var everyReligions))
            return everyReligions.Count == 1 ? everyReligions.First() : null;
        return null;
    }

    // Rite and faith names are read in every language the game ships, once for each copy of the game's files.
    public static Ck3Faiths Load(Ck3Files files)
    {
        if (files is null || !files.HasFolder(RiteFolder) && !files.HasFolder(FaithFolder)) return null;
        var faiths = FromFiles(files.Files(RiteFolder, "*.txt"), files.Files(FaithFolder, "*.txt"));
        faiths._everyLanguage = NamesInEveryLanguage.GetOrAdd(files.Key, () => faiths.ReadEveryLanguage(files));
        return faiths;
    }

    private EveryLanguage ReadEveryLanguage(Ck3Files files)
    {
        var timer = Stopwatch.StartNew();
        var wanted = _rites.Values.Select(rite => rite.Name).Concat(_faiths.Keys)
            .Where(key => key.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var named = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var languages = 0;
        foreach (var language in Languages)
        {
            if (!files.HasFolder("localization/" + language)) continue;
            Ck3Names found;
            try
            {
                var paths = files.Localisation(language, "*_l_" + language + ".yml");
                found = Ck3Names.FindKeys(paths, wanted);
                // A value that is a whole reference - `$KEY$` - is looked up once more, because the key it points at holds the name.
                var referred = wanted.Select(key => found.TryGet(key, out var value) ? WholeReference(value) : null)
                    .Where(reference => reference is not null && !found.Knows(reference)).Distinct(StringComparer.Ordinal).ToList();
                if (referred.Count > 0) found = found.With(Ck3Names.FindKeys(paths, referred));
            }
            catch (Exception reason) when (reason is IOException or UnauthorizedAccessException) { continue; }
            AddNames(named, key => found.TryGet(key, out var value) ? value : null);
            languages++;
        }
        return new EveryLanguage(named, languages, timer.Elapsed);
    }

    /// <summary>Reads the rites and faiths of the two folders, each file in name order; a missing folder reads as none.</summary>
    public static Ck3Faiths LoadFrom(string riteDirectory, string faithDirectory)
        => FromFiles(Directory.Exists(riteDirectory) ? Directory.EnumerateFiles(riteDirectory, "*.txt").OrderBy(path => path, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>(),
            Directory.Exists(faithDirectory) ? Directory.EnumerateFiles(faithDirectory, "*.txt").OrderBy(path => path, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>());

    public static Ck3Faiths ParseText(string rites, string faiths)
    {
        var ritesOf = new Dictionary<string, (string Faith, string Name)>(StringComparer.Ordinal);
        var faithsOf = new Dictionary<string, (string Religion, string MainRite)>(StringComparer.Ordinal);
        AddRites(rites, ritesOf);
        AddFaiths(faiths, faithsOf);
        return new Ck3Faiths(ritesOf, faithsOf);
    }

    private static Ck3Faiths FromFiles(IEnumerable<string> riteFiles, IEnumerable<string> faithFiles)
    {
        var rites = new Dictionary<string, (string Faith, string Name)>(StringComparer.Ordinal);
        var faiths = new Dictionary<string, (string Religion, string MainRite)>(StringComparer.Ordinal);
        foreach (var text in Texts(riteFiles)) AddRites(text, rites);
        foreach (var text in Texts(faithFiles)) AddFaiths(text, faiths);
        return new Ck3Faiths(rites, faiths);
    }

    private static IEnumerable<string> Texts(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception reason) when (reason is IOException or UnauthorizedAccessException) { continue; }
            yield return text;
        }
    }

    private static void AddRites(string text, Dictionary<string, (string Faith, string Name)> rites)
    {
        foreach (var node in Parse(text).Where(node => node.Children is not null && node.Key.Length > 0))
            if (node.Value("faith") is { } faith && !rites.ContainsKey(node.Key))
                rites[node.Key] = (faith, node.Value("name") ?? node.Key);
    }

    private static void AddFaiths(string text, Dictionary<string, (string Religion, string MainRite)> faiths)
    {
        foreach (var node in Parse(text).Where(node => node.Children is not null && node.Key.Length > 0))
            if (node.Block("faith_details")?.Value("religion") is { } religion && !faiths.ContainsKey(node.Key))
                faiths[node.Key] = (religion, node.Value("main_rite"));
    }

    /// <summary>Each localised rite and faith name with the religions that give it, read through the given text lookup and kept until a different lookup is asked for.</summary>
    private Dictionary<string, HashSet<string>> Named(Func<string, string> text)
    {
        if (_named is not null && Equals(_namedBy, text)) return _named;
        var named = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        AddNames(named, text);
        _namedBy = text;
        return _named = named;
    }

    private void AddNames(Dictionary<string, HashSet<string>> named, Func<string, string> text)
    {
        void Note(string key, string religion)
        {
            if (religion is null || Localised(key, text) is not { } name) return;
            if (!named.TryGetValue(name, out var co)) named[name] = co = new(StringComparer.Ordinal);
            co.Add(religion);
        }
        foreach (var rite in _rites) Note(rite.Value.Name, ReligionOfRite(rite.Key));
        foreach (var faith in _faiths) Note(faith.Key, faith.Value.Religion);
    }

    private static string Localised(string key, Func<string, string> text)
    {
        var value = text(key)?.Trim();
        // A value that is only a reference is read through the key it names.
        if (WholeReference(value) is { } reference) value = text(reference)?.Trim();
        return string.IsNullOrEmpty(value) || value.IndexOf('$') >= 0 || value.IndexOf('[') >= 0 ? null : value;
    }

    /// <summary>The key a value that is one and nothing else refers to - the game replaces `$KEY$` with the text of the key named between the dollars, every time - or <c>null</c> when the value is not one.</summary>
    private static string WholeReference(string value)
    {
        value = value?.Trim();
        return value is { Length: > 2 } && value[0] == '$' && value[^1] == '$' && value.IndexOf('$', 1) == value.Length - 1
            ? value.Substring(1, value.Length - 2) : null;
    }

    // The languages the game ships its localisation in.
    public static readonly IReadOnlyList<string> Languages = Array.AsReadOnly(new[]
        { "english", "french", "german", "spanish", "russian", "polish", "japanese", "korean", "simp_chinese" });

    private sealed class EveryLanguage
    {
        public EveryLanguage(Dictionary<string, HashSet<string>> named, int languages, TimeSpan readIn)
        {
            Named = named;
            Languages = languages;
            ReadIn = readIn;
        }

        public Dictionary<string, HashSet<string>> Named { get; }
        public int Languages { get; }
        public TimeSpan ReadIn { get; }
    }

    private static readonly Ck3TableCache<EveryLanguage> NamesInEveryLanguage = new(2);

    // The published game's own rite_types and faith_types, read the way ck3.exe reads them - braces, `key = value`, `#` comments - because the attribution wants to know which faith a live rite belongs to and the game already has the answer: every rite_type names the faith it belongs to, and every faith with a main_rite names that faith. Values in quotes may contain a brace and a `#`, so the reader keeps them as single tokens instead of counting braces under them.
    private const string Operators = "=<>!?";

    private readonly struct Token
    {
        public Token(string text, bool quoted)
        {
            Text = text;
            Quoted = quoted;
        }

        public string Text { get; }
        public bool Quoted { get; }
        public bool Is(string text) => !Quoted && Text == text;
        public bool IsOperator => !Quoted && Text.Length > 0 && Text.All(c => Operators.IndexOf(c) >= 0);
    }

    private sealed class Node
    {
        public Node(string key, string value, List<Node> children)
        {
            Key = key;
            Assigned = value;
            Children = children;
        }

        public string Key { get; }
        public string Assigned { get; }
        public List<Node> Children { get; }
        public string Value(string key) => Children?.FirstOrDefault(child => child.Key == key && child.Assigned is not null)?.Assigned;
        public Node Block(string key) => Children?.FirstOrDefault(child => child.Key == key && child.Children is not null);
    }

    private static List<Node> Parse(string text)
    {
        var tokens = Tokens(text);
        var nodes = new List<Node>();
        for (var i = 0; i < tokens.Count;)
        {
            nodes.AddRange(Entries(tokens, ref i));
            if (i < tokens.Count) i++;
        }
        return nodes;
    }

    private static List<Node> Entries(List<Token> tokens, ref int i)
    {
        var nodes = new List<Node>();
        while (i < tokens.Count && !tokens[i].Is("}"))
        {
            var token = tokens[i++];
            if (token.Is("{"))
            {
                var children = Entries(tokens, ref i);
                if (i < tokens.Count) i++;
                nodes.Add(new Node(string.Empty, null, children));
                continue;
            }
            if (i < tokens.Count && tokens[i].IsOperator)
            {
                i++;
                // A block on the right of the operator holds the key's children.
                if (i < tokens.Count && tokens[i].Is("{"))
                {
                    i++;
                    var children = Entries(tokens, ref i);
                    if (i < tokens.Count) i++;
                    nodes.Add(new Node(token.Text, null, children));
                    continue;
                }
                if (i >= tokens.Count || tokens[i].Is("}")) continue;
                nodes.Add(new Node(token.Text, tokens[i++].Text, null));
                continue;
            }
            // A bare word stands as a node with neither a value nor children.
            nodes.Add(new Node(token.Text, null, null));
        }
        return nodes;
    }

    private static List<Token> Tokens(string text)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < text.Length)
        {
            var character = text[i];
            if (char.IsWhiteSpace(character) || character == '\uFEFF') i++;
            else if (character == '#')
                while (i < text.Length && text[i] != '\n') i++;
            else if (character is '{' or '}')
            {
                tokens.Add(new Token(character.ToString(), false));
                i++;
            }
            else if (character == '"')
            {
                var stop = text.IndexOf('"', i + 1);
                if (stop < 0) stop = text.Length;
                tokens.Add(new Token(text.Substring(i + 1, stop - i - 1), true));
                i = stop + 1;
            }
            else if (Operators.IndexOf(character) >= 0)
            {
                var start = i;
                while (i < text.Length && Operators.IndexOf(text[i]) >= 0) i++;
                tokens.Add(new Token(text.Substring(start, i - start), false));
            }
            else
            {
                var start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && "{}\"#".IndexOf(text[i]) < 0 && Operators.IndexOf(text[i]) < 0) i++;
                tokens.Add(new Token(text.Substring(start, i - start), false));
            }
        }
        return tokens;
    }
}
