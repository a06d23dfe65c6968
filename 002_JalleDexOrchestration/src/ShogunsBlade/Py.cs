using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// JSON as the build's Python tools read and wrote it: objects become <see cref="PyDict"/> in their order,
/// arrays <c>List&lt;object?&gt;</c>, whole numbers <c>long</c>, others <c>double</c>; written back with
/// Python's separators and non-ASCII escaped.
/// </summary>
public static class PyJson
{
    public static object? Loads(byte[] utf8)
    {
        using var document = JsonDocument.Parse(utf8);
        return From(document.RootElement);
    }

    public static object? Loads(string text) => Loads(Encoding.UTF8.GetBytes(text));

    private static object? From(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => Dict(element),
        JsonValueKind.Array => element.EnumerateArray().Select(From).ToList(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out long whole) ? whole : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    private static PyDict Dict(JsonElement element)
    {
        var dict = new PyDict();
        foreach (var property in element.EnumerateObject()) dict.Set(property.Name, From(property.Value));
        return dict;
    }

    /// <summary>Python's <c>json.dumps</c>: one line, or with <paramref name="indent"/> two spaces a level.</summary>
    public static string Dumps(object? value, bool indent = false)
    {
        var text = new StringBuilder();
        Write(text, value, indent, 0);
        return text.ToString();
    }

    private static void Write(StringBuilder text, object? value, bool indent, int depth)
    {
        switch (value)
        {
            case null: text.Append("null"); break;
            case bool flag: text.Append(flag ? "true" : "false"); break;
            case string s: Quote(text, s); break;
            case double d: text.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
            case float f: text.Append(((double)f).ToString("R", CultureInfo.InvariantCulture)); break;
            case IEnumerable<KeyValuePair<string, object?>> pairs:
                Items(text, '{', '}', pairs.Select(pair => (pair.Key, (object?)pair.Value)), indent, depth); break;
            case System.Collections.IDictionary map:
                Items(text, '{', '}', map.Keys.Cast<object>().Select(key => (Convert.ToString(key, CultureInfo.InvariantCulture), map[key])), indent, depth); break;
            case System.Collections.IEnumerable list:
                Items(text, '[', ']', list.Cast<object?>().Select(item => ((string?)null, item)), indent, depth); break;
            case IConvertible number: text.Append(Convert.ToString(number, CultureInfo.InvariantCulture)); break;
            default: Quote(text, value.ToString() ?? string.Empty); break;
        }
    }

    private static void Items(StringBuilder text, char open, char close, IEnumerable<(string? Key, object? Value)> items,
        bool indent, int depth)
    {
        text.Append(open);
        bool first = true;
        foreach (var (key, value) in items)
        {
            if (!first) text.Append(indent ? "," : ", ");
            first = false;
            if (indent) text.Append('\n').Append(' ', 2 * (depth + 1));
            if (key is not null)
            {
                Quote(text, key);
                text.Append(": ");
            }
            Write(text, value, indent, depth + 1);
        }
        if (indent && !first) text.Append('\n').Append(' ', 2 * depth);
        text.Append(close);
    }

    private static void Quote(StringBuilder text, string s)
    {
        text.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': text.Append("\\\""); break;
                case '\\': text.Append("\\\\"); break;
                case '\n': text.Append("\\n"); break;
                case '\r': text.Append("\\r"); break;
                case '\t': text.Append("\\t"); break;
                case '\b': text.Append("\\b"); break;
                case '\f': text.Append("\\f"); break;
                default:
                    if (c < 0x20 || c > 0x7e) text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else text.Append(c);
                    break;
            }
        }
        text.Append('"');
    }
}

/// <summary>Python's <c>==</c> over what <see cref="PyJson"/> reads: numbers by value, lists in order, dicts by keys.</summary>
public static class PyValue
{
    public static bool Equal(object? a, object? b)
    {
        if (a is null || b is null) return a is null && b is null;
        if (a is string || b is string) return a is string x && b is string y && string.Equals(x, y, StringComparison.Ordinal);
        if (a is bool || b is bool) return a is bool p && b is bool q && p == q;
        if (a is IEnumerable<KeyValuePair<string, object?>> left && b is IEnumerable<KeyValuePair<string, object?>> right)
        {
            var l = left.GroupBy(pair => pair.Key).ToDictionary(group => group.Key, group => group.Last().Value);
            var r = right.GroupBy(pair => pair.Key).ToDictionary(group => group.Key, group => group.Last().Value);
            return l.Count == r.Count && l.All(pair => r.TryGetValue(pair.Key, out var other) && Equal(pair.Value, other));
        }
        if (a is System.Collections.IEnumerable first && b is System.Collections.IEnumerable second)
        {
            var x = first.Cast<object?>().ToList();
            var y = second.Cast<object?>().ToList();
            return x.Count == y.Count && x.Zip(y, Equal).All(same => same);
        }
        if (a is IConvertible && b is IConvertible)
            return Convert.ToDecimal(a, CultureInfo.InvariantCulture) == Convert.ToDecimal(b, CultureInfo.InvariantCulture);
        return a.Equals(b);
    }
}

/// <summary>pathlib's walks and comparisons, as the build's Python tools used them (case as Windows has it).</summary>
public static class PyPaths
{
    public static string Resolve(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    public static bool IsRelativeTo(string path, string root)
    {
        string full = Resolve(path), top = Resolve(root);
        return string.Equals(full, top, StringComparison.OrdinalIgnoreCase)
               || full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public static string RelativePosix(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');

    public static IReadOnlyList<string> RelativeParts(string root, string path) =>
        RelativePosix(root, path).Split(['/'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Paths in pathlib's order: by their case-folded text.</summary>
    public static List<string> Sorted(IEnumerable<string> paths) =>
        paths.OrderBy(path => path.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .ThenBy(path => path, StringComparer.Ordinal).ToList();

    /// <summary>What matches a '/'-separated pattern under <paramref name="folder"/>; '**' spans folders.</summary>
    public static IEnumerable<string> Glob(string folder, string pattern)
    {
        IEnumerable<string> at = Directory.Exists(folder) ? [folder] : [];
        string[] parts = pattern.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            bool last = i == parts.Length - 1;
            at = part == "**"
                ? at.SelectMany(dir => new[] { dir }.Concat(Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories))).ToList()
                : at.SelectMany(dir => Entries(dir, part, last)).ToList();
        }
        return at;
    }

    /// <summary>Glob of the pattern at any depth under <paramref name="folder"/>.</summary>
    public static IEnumerable<string> RGlob(string folder, string pattern) => Glob(folder, "**/" + pattern);

    private static IEnumerable<string> Entries(string dir, string part, bool last)
    {
        var match = new Regex("^" + Regex.Escape(part).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var entries = last ? Directory.EnumerateFileSystemEntries(dir) : Directory.EnumerateDirectories(dir);
        return entries.Where(entry => match.IsMatch(Path.GetFileName(entry)));
    }
}
