/*
 * Counts nickname definition blocks in script text and records the keys whose body sets is_prefix
 * = yes. Load and LoadFrom pass file lists to LoadFiles. LoadFiles strips comments from each file
 * and feeds it to Parse, adding to one shared case-insensitive set and one running count.
 * ParseText does the same for a single string. Files that raise IO or access errors are skipped
 * without a trace.
 */
using System.Text.RegularExpressions;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// CK3's nickname types as a flat set, so a nickname index can be tested one at a time.
/// </summary>
public sealed class Ck3Nicknames
{
    /// <summary>
    /// The key must start a line and use lowercase letters, digits and underscores; the body is
    /// everything up to the first closing brace.
    /// </summary>
    static readonly Regex Block = new(@"^(nick_[a-z0-9_]+)\s*=\s*\{([^}]*)\}", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// The word boundaries reject text such as is_prefix = yesno.
    /// </summary>
    static readonly Regex Prefix = new(@"\bis_prefix\s*=\s*yes\b", RegexOptions.Compiled);
    readonly HashSet<string> _prefixKeys;

    Ck3Nicknames(HashSet<string> prefixKeys, int count)
    {
        _prefixKeys = prefixKeys;
        Count = count;
    }

    /// <summary>
    /// Counts every matched block, so a key defined in two files counts twice, while the prefix set
    /// holds each key once.
    /// </summary>
    public int Count { get; }
    public int PrefixCount => _prefixKeys.Count;

    /// <summary>
    /// A null or blank key returns false without a lookup.
    /// </summary>
    public bool IsPrefix(string nicknameKey)
        => !string.IsNullOrWhiteSpace(nicknameKey) && _prefixKeys.Contains(nicknameKey);

    public static Ck3Nicknames Load(Ck3Files files)
    {
        if (files is null || !files.HasFolder("common/nicknames")) return null;
        return LoadFiles(files.Files("common/nicknames", "*.txt", false));
    }

    public static Ck3Nicknames LoadFrom(string directory)
        => LoadFiles(Directory.EnumerateFiles(directory, "*.txt"));

    static Ck3Nicknames LoadFiles(IEnumerable<string> files)
    {
        var prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int count = 0;
        foreach (var file in files)
        {
            string text;
            try { text = File.ReadAllText(file); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { continue; }
            count += Parse(Ck3Script.WithoutComments(text), prefixes);
        }
        return new Ck3Nicknames(prefixes, count);
    }

    public static Ck3Nicknames ParseText(string text)
    {
        var prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return new Ck3Nicknames(prefixes, Parse(Ck3Script.WithoutComments(text), prefixes));
    }

    static int Parse(string text, HashSet<string> prefixKeys)
    {
        int count = 0;
        foreach (Match match in Block.Matches(text))
        {
            count++;
            if (Prefix.IsMatch(match.Groups[2].Value)) prefixKeys.Add(match.Groups[1].Value);
        }
        return count;
    }
}
