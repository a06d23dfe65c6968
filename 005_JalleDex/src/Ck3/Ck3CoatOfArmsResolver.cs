/*
 * Models coat-of-arms data: a year.month.day date with its own parser and ordering, date
 * conditions and trigger rules that say whether a title's definition applies, a context record
 * holding an optional start date, active triggers and explicit key, and a definition that expands
 * into drawing layers. Startup rules test a date against all their conditions, dynamic rules test
 * a set of active trigger names, and a definition's Flatten turns its pattern and emblems into an
 * ordered layer list.
 */
using System.Globalization;

namespace JalleDex.Ck3;

public readonly record struct Ck3CoatOfArmsDate(int Year, int Month, int Day) : IComparable<Ck3CoatOfArmsDate>
{
    /// <summary>
    /// Orders by year, then month, then day, so 1066.12.31 sorts before 1067.1.1.
    /// </summary>
    public int CompareTo(Ck3CoatOfArmsDate other)
    {
        var y = Year.CompareTo(other.Year);
        if (y != 0) return y;
        var m = Month.CompareTo(other.Month);
        return m != 0 ? m : Day.CompareTo(other.Day);
    }

    public override string ToString() => $"{Year}.{Month}.{Day}";

    /// <summary>
    /// Accepts one to three dot-separated parts of digits only; NumberStyles.None rejects signs and
    /// spaces, and overflowing parts fail. A missing month or day defaults to 1, so "1066.9" parses
    /// as 1066.9.1. On failure the date is left at default.
    /// </summary>
    public static bool TryParse(string? text, out Ck3CoatOfArmsDate date)
    {
        date = default;
        var parts = text?.Split('.');
        if (parts is null || parts.Length is < 1 or > 3 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var year) ||
            parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out _) ||
            parts.Length > 2 && !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out _)) return false;

        var month = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
        var day = parts.Length > 2 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 1;
        // Day is checked only against 1 to 31, not the month's length, so 1066.2.31 is accepted.
        if (year < 1 || month is < 1 or > 12 || day is < 1 or > 31) return false;
        date = new Ck3CoatOfArmsDate(year, month, day);
        return true;
    }
}

public sealed record Ck3CoatOfArmsDateCondition(string Operator, Ck3CoatOfArmsDate Date)
{
    public bool Matches(Ck3CoatOfArmsDate actual)
    {
        var comparison = actual.CompareTo(Date);
        // An unrecognised operator yields false, so a condition using it never matches any date.
        return Operator switch
        {
            "=" => comparison == 0,
            "<" => comparison < 0,
            "<=" => comparison <= 0,
            ">" => comparison > 0,
            ">=" => comparison >= 0,
            _ => false
        };
    }

    public override string ToString() => $"game_start_date {Operator} {Date}";
}

public sealed record Ck3StartupCoatOfArmsRule(string TitleKey, string DefinitionKey,
    IReadOnlyList<Ck3CoatOfArmsDateCondition> Conditions)
{
    /// <summary>
    /// A rule with no conditions matches every date.
    /// </summary>
    public bool Matches(Ck3CoatOfArmsDate date) => Conditions.All(condition => condition.Matches(date));
}

public sealed record Ck3DynamicCoatOfArmsRule(string TitleKey, string DefinitionKey,
    IReadOnlyList<string> RequiredTriggers, IReadOnlyList<string> ForbiddenTriggers)
{
    /// <summary>
    /// Matches when every required trigger is active and no forbidden one is; empty lists impose
    /// nothing.
    /// </summary>
    public bool Matches(ISet<string> active) =>
        RequiredTriggers.All(active.Contains) &&
        ForbiddenTriggers.All(trigger => !active.Contains(trigger));
}

public sealed record Ck3CoatOfArmsResolveContext(Ck3CoatOfArmsDate? GameStartDate = null,
    IReadOnlyCollection<string>? ActiveTriggers = null,
    string? ExplicitDefinitionKey = null);

public sealed record Ck3CoatOfArmsDefinition(
    string Key,
    string Pattern,
    Ck3CoatOfArmsColors Colors,
    IReadOnlyList<Ck3CoatOfArmsEmblem> Emblems)
{
    public IReadOnlyList<Ck3CoatOfArmsLayer> Flatten()
    {
        // The background pattern layer always comes first, beneath every emblem layer.
        var layers = new List<Ck3CoatOfArmsLayer>
        {
            new(Ck3CoatOfArmsLayerKind.Background, Pattern, Colors, new Ck3CoatOfArmsInstance(0.5, 0.5, 1, 1, 0))
        };
        // Adds one layer per instance, in emblem order and then instance order; an emblem with no
        // instances adds no layer.
        foreach (var emblem in Emblems)
        foreach (var instance in emblem.Instances)
            layers.Add(new Ck3CoatOfArmsLayer(Ck3CoatOfArmsLayerKind.ColoredEmblem, emblem.Texture, emblem.Colors,
                instance));
        return layers;
    }
}
