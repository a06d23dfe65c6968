using System.Text.RegularExpressions;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// The base type of each man-at-arms subtype, from
/// common/men_at_arms_types.
///
/// These are read rather than carried: the vanilla table is static and a mod's is not.
/// </summary>
public sealed class Ck3MenAtArmsTypes
{
    // A type key starts at the beginning of a line; its fields are indented,
    // so no brace counting is needed.
    static readonly Regex BlockStart = new(@"^(\w+)\s*=\s*\{", RegexOptions.Compiled);
    /// <summary>
    /// The leading whitespace means only indented field lines match, so a top-level "type =" never
    /// counts.
    /// </summary>
    static readonly Regex TypeLine = new(@"^\s+type\s*=\s*(\w+)", RegexOptions.Compiled);

    // Unit bases are kept as text, so a mod's own base is preserved as written.
    readonly Dictionary<string, string> _baseTypeByKey = new(StringComparer.OrdinalIgnoreCase);
    static readonly Regex IconLine = new(@"^\s+icon\s*=\s*(\w+)", RegexOptions.Compiled);
    readonly Dictionary<string, string> _iconByKey = new(StringComparer.OrdinalIgnoreCase);

    Ck3MenAtArmsTypes() { }

    public int Count => _baseTypeByKey.Count;
    public IEnumerable<string> Keys => _baseTypeByKey.Keys;

    public static Ck3MenAtArmsTypes Load(Ck3Files files)
    {
        // A missing folder gives null, not an empty table.
        if (files is null || !files.HasFolder("common/men_at_arms_types"))
            return null;

        return LoadFiles(files.Files("common/men_at_arms_types", "*.txt", false));
    }

    /// <summary>Read every .txt under a directory, in order.</summary>
    public static Ck3MenAtArmsTypes LoadFrom(string directory)
        => LoadFiles(Directory.GetFiles(directory, "*.txt"));

    static Ck3MenAtArmsTypes LoadFiles(IEnumerable<string> files)
    {
        var types = new Ck3MenAtArmsTypes();

        foreach (var file in files)
        {
            // This resets for each file, so the fields at the top of a file are never credited to
            // the last block of the previous file.
            string current = null;
            foreach (var raw in File.ReadLines(file))
            {
                var line = Ck3Script.WithoutComments(raw);

                // Only an unindented "key = {" starts a new key. Indented nested blocks keep the
                // current key.
                var block = BlockStart.Match(line);
                if (block.Success)
                {
                    current = block.Groups[1].Value;
                    continue;
                }

                var match = TypeLine.Match(line);
                // The first definition of a key wins, so the order of the files decides
                // precedence. Icons follow the same rule.
                if (match.Success && current is not null && !types._baseTypeByKey.ContainsKey(current))
                    types._baseTypeByKey[current] = match.Groups[1].Value;

                var icon = IconLine.Match(line);
                if (icon.Success && current is not null && !types._iconByKey.ContainsKey(current))
                    types._iconByKey[current] = icon.Groups[1].Value;
            }
        }

        return types;
    }

    /// <summary>
    /// A null or unlisted key gives Unknown.
    /// </summary>
    public Ck3UnitBaseType BaseTypeOf(string typeKey)
        => typeKey is not null && _baseTypeByKey.TryGetValue(typeKey, out var raw)
            ? Ck3UnitBaseTypes.Parse(raw)
            : Ck3UnitBaseType.Unknown;

    /// <summary>The base type's source token, preserved for a mod's own type.</summary>
    public string RawBaseTypeOf(string typeKey)
        => typeKey is not null && _baseTypeByKey.TryGetValue(typeKey, out var raw) ? raw : null;

    /// <summary>Each unit type's <c>icon = x</c>.</summary>
    public IReadOnlyDictionary<string, string> IconByType => _iconByKey;
}
