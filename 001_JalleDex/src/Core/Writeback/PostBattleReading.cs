using System.Globalization;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Writeback;

/// <summary>
/// One regiment as CK3 left it after a resolved battle.
/// </summary>
public sealed record PostRegiment(int Index, string RawBaseType, Ck3UnitBaseType BaseType, int Current, int Max);

/// <summary>
/// CK3's own account of the battle it just resolved on army men.
/// </summary>
public sealed class PostBattleReading
{
    private PostBattleReading(string character, IReadOnlyList<PostRegiment> regiments, IReadOnlyList<Issue> issues)
    {
        Character = character;
        Regiments = regiments;
        Issues = issues;
    }

    public string Character { get; }

    /// <summary>CK3's regiments in post-resolution order.</summary>
    public IReadOnlyList<PostRegiment> Regiments { get; }

    public IReadOnlyList<Issue> Issues { get; }
    public bool HasErrors => Issues.Any(i => i.Severity == IssueSeverity.Error);

    /// <summary>The reading of the most recent battle in the log.</summary>
    public static PostBattleReading ParseLatest(IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var issues = new List<Issue>();

        var readings = new List<List<string>>();
        List<string>? current = null;
        // A "begin" starts a fresh buffer and drops any unfinished one. An "end" with no open
        // buffer is ignored, and lines outside a begin/end pair are discarded. A reading with no
        // closing "end" is never kept.
        foreach (string line in lines)
        {
            string? payload = Extract(line);
            if (payload is null)
                continue;
            switch (payload)
            {
                case "begin":
                    current = new List<string>();
                    break;
                case "end":
                    if (current is not null)
                    {
                        readings.Add(current);
                        current = null;
                    }
                    break;
                default:
                    current?.Add(payload);
                    break;
            }
        }

        // No complete reading yields an empty character and no regiments, with the error in
        // Issues.
        if (readings.Count == 0)
        {
            issues.Add(new Issue(IssueSeverity.Error, 0,
                "no post-battle reading in the log. In CK3's console: effect cb_emit_post_effect = yes"));
            return new PostBattleReading(string.Empty, new List<PostRegiment>(), issues);
        }

        // Only the last complete reading counts; earlier battles in the same log are ignored.
        var latest = readings[^1];
        string character = string.Empty;
        var regiments = new List<PostRegiment>();
        // The index advances only for parsed regiments, so a malformed record leaves no gap in the
        // numbering.
        int index = 0;
        foreach (string record in latest)
        {
            string[] fields = record.Split('|');
            switch (fields[0])
            {
                case "character" when fields.Length >= 2:
                    character = fields[1];
                    break;
                // Current strength comes from field 3 and maximum from field 5; fields 2 and 4 are
                // not read.
                case "maa" when fields.Length >= 6
                    && int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int curr)
                    && int.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int max):
                    regiments.Add(new PostRegiment(index++, fields[1], BaseTypeOf(fields[1]), curr, max));
                    break;
                // Reached only when the guarded case above fails, i.e. a "maa" record that is
                // short or has a non-integer count. Records of any other kind are skipped without
                // an issue.
                case "maa":
                    issues.Add(new Issue(IssueSeverity.Error, 0, $"unreadable regiment record: {record}"));
                    break;
            }
        }

        // A warning rather than an error: an empty regiment list is a valid reading.
        if (regiments.Count == 0)
            issues.Add(new Issue(IssueSeverity.Warning, 0, "the reading holds no regiments — this character owns no men-at-arms"));

        return new PostBattleReading(character, regiments, issues);
    }

    /// <summary>
    /// The payload of one <c>GameLog</c> line, or <c>null</c> for any other line. CK3 prefixes every
    /// script line with its timestamp and level — <c>[15:32:08][game_console.cpp:40]: CB|post|…</c> —
    /// so the prefix is found and everything after it is returned, with trailing spaces and quotes trimmed.
    /// </summary>
    private static string? Extract(string line)
    {
        if (line is null)
            return null;
        const string Tag = "CB|post|";
        // Ordinal match on the first occurrence of the tag; anything before it, including the
        // timestamp prefix, is discarded.
        int at = line.IndexOf(Tag, StringComparison.Ordinal);
        if (at < 0)
            return null;
        string rest = line[(at + Tag.Length)..];
        // Whitespace is trimmed before quotes, so a payload logged as end" still matches the "end"
        // case.
        return rest.TrimEnd().TrimEnd('"');
    }

    /// <summary>
    /// Maps CK3's base-type word to its enum value; any other word is <see cref="Ck3UnitBaseType.Unknown"/>.
    /// </summary>
    private static Ck3UnitBaseType BaseTypeOf(string raw) => raw switch
    {
        "archers" => Ck3UnitBaseType.Archers,
        "pikemen" => Ck3UnitBaseType.Pikemen,
        "skirmishers" => Ck3UnitBaseType.Skirmishers,
        "heavy_infantry" => Ck3UnitBaseType.HeavyInfantry,
        "light_cavalry" => Ck3UnitBaseType.LightCavalry,
        "heavy_cavalry" => Ck3UnitBaseType.HeavyCavalry,
        "archer_cavalry" => Ck3UnitBaseType.ArcherCavalry,
        "camel_cavalry" => Ck3UnitBaseType.CamelCavalry,
        "elephant_cavalry" => Ck3UnitBaseType.ElephantCavalry,
        "siege_weapon" => Ck3UnitBaseType.SiegeWeapon,
        "gunpowder" => Ck3UnitBaseType.Gunpowder,
        "peasant_militia" => Ck3UnitBaseType.PeasantMilitia,
        "nomadic_horde" => Ck3UnitBaseType.NomadicHorde,
        _ => Ck3UnitBaseType.Unknown,
    };
}
