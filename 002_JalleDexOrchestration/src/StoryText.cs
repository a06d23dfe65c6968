/*
 * Records narrative text as a key, its English rendering and typed arguments, so it can later be
 * re-rendered in another language. Interpolated turns each interpolation hole into a
 * StoryTextArgument holding a string plus a type tag. Render looks up the key's translated format
 * string in a DomainText, parses each argument back to a typed value with the invariant culture,
 * and formats with the target language's culture. A missing key, an unparseable argument or a
 * format error falls back to English, and the "english" language returns English directly.
 * StoryTextLiteral values placed in an interpolation are captured by key, so they are translated
 * as well.
 */
using System.Globalization;
using JalleDex.Core.Localization;

namespace JalleDex.Orchestration;

/// Durable narrative text captured as a source key, English, and typed formatter inputs.
public sealed record StoryText(string Key, string English, IReadOnlyList<StoryTextArgument>? Arguments = null)
{
    /// <summary>
    /// No arguments are stored, so a translation containing placeholders fails formatting and
    /// renders the English fallback.
    /// </summary>
    public static StoryText Literal(string key, string english) => new(key, english);

    /// <summary>
    /// Arguments keep hole order, so the argument at index i fills placeholder {i} of the
    /// translated format string; the English is rendered with the current culture, while numbers
    /// are stored invariantly.
    /// </summary>
    public static StoryText Interpolated(string key, FormattableString english)
    {
        return new StoryText(
            key,
            english.ToString(CultureInfo.CurrentCulture),
            english.GetArguments().Select(Capture).ToArray());
    }

    /// Capture authored narrative-template prose that is nested in another key. It is
    /// deliberately not a lexicon entry: the target owner remains the single coordinate.
    public static StoryTextLiteral Authored(string key, string english) => new(key, english);

    /// <summary>
    /// Always reads translations from the "Logs" domain.
    /// </summary>
    public string InLanguage(string language, string? fallbackEnglish = null) =>
        Render(DomainText.For("Logs", language), fallbackEnglish);

    public string Render(DomainText text, string? fallbackEnglish = null)
    {
        // A caller-supplied fallback replaces English on every fallback path, including the
        // English-language shortcut.
        var fallback = fallbackEnglish ?? English;
        // The comparison is exact and case-sensitive, and the lexicon is not consulted for
        // English.
        if (text.Language == "english")
            return fallback;
        // Null elements can appear only when Arguments was built outside Interpolated, such as
        // from stored data; any null element abandons translation.
        if (!text.Keys.Contains(Key) || Arguments?.Any(argument => argument is null) == true)
            return fallback;

        var values = Arguments ?? [];
        var formatted = new object?[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            if (!TryValue(values[i], text, out formatted[i]))
                return fallback;
        }

        // FormatException covers translations that reference more placeholders than were captured,
        // or that contain malformed braces.
        try { return string.Format(DomainText.CultureFor(text.Language), text.Get(Key), formatted); }
        catch (FormatException) { return fallback; }
    }

    /// <summary>
    /// The StoryTextLiteral case comes first, so literals keep their key instead of being flattened
    /// to a string. For example, the int 1234 is stored as Value "1234" with ValueType "Int32", and
    /// TryValue parses it back. Other types are tagged "unsupported", which TryValue rejects, so
    /// the whole render falls back to English.
    /// </summary>
    private static StoryTextArgument Capture(object? value) => value switch
    {
        StoryTextLiteral literal => new StoryTextArgument(literal.English, literal.Key),
        null => new StoryTextArgument(string.Empty, ValueType: "null"),
        string text => new StoryTextArgument(text),
        char text => new StoryTextArgument(text.ToString(), ValueType: nameof(Char)),
        bool flag => new StoryTextArgument(flag.ToString(), ValueType: nameof(Boolean)),
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal =>
            new StoryTextArgument(
                Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                ValueType: value.GetType().Name),
        _ => new StoryTextArgument(
            Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty,
            ValueType: "unsupported")
    };

    private static bool TryValue(StoryTextArgument argument, DomainText text, out object? value)
    {
        value = null;
        if (argument.Value is null)
            return false;
        // A literal argument must carry no type tag. It renders the translated literal when the
        // lexicon has its key, otherwise its stored English.
        if (argument.LiteralKey is { } literalKey)
        {
            if (argument.ValueType is not null)
                return false;
            value = text.Keys.Contains(literalKey) ? text.Get(literalKey) : argument.Value;
            return true;
        }

        // Integer allows surrounding whitespace and a leading sign, but no thousands separators.
        // Float also accepts a decimal point and an exponent, parsed with invariant rules,
        // matching how Capture wrote the values.
        const NumberStyles integer = NumberStyles.Integer;
        const NumberStyles floating = NumberStyles.Float;
        var culture = CultureInfo.InvariantCulture;
        switch (argument.ValueType)
        {
            // Untagged plain strings and "literal" pass through unchanged.
            case null:
            case "literal":
                value = argument.Value;
                return true;
            // A captured null yields a null value, which string.Format renders as empty.
            case "null":
                return true;
            case nameof(Char):
                // The string must hold exactly one character to round-trip a char.
                if (argument.Value.Length != 1)
                    return false;
                value = argument.Value[0];
                return true;
            case nameof(Boolean):
                if (!bool.TryParse(argument.Value, out var flag))
                    return false;
                value = flag;
                return true;
            case nameof(Byte):
                if (!byte.TryParse(argument.Value, integer, culture, out var byteValue))
                    return false;
                value = byteValue;
                return true;
            case nameof(SByte):
                if (!sbyte.TryParse(argument.Value, integer, culture, out var sbyteValue))
                    return false;
                value = sbyteValue;
                return true;
            case nameof(Int16):
                if (!short.TryParse(argument.Value, integer, culture, out var shortValue))
                    return false;
                value = shortValue;
                return true;
            case nameof(UInt16):
                if (!ushort.TryParse(argument.Value, integer, culture, out var ushortValue))
                    return false;
                value = ushortValue;
                return true;
            case nameof(Int32):
                if (!int.TryParse(argument.Value, integer, culture, out var intValue))
                    return false;
                value = intValue;
                return true;
            case nameof(UInt32):
                if (!uint.TryParse(argument.Value, integer, culture, out var uintValue))
                    return false;
                value = uintValue;
                return true;
            case nameof(Int64):
                if (!long.TryParse(argument.Value, integer, culture, out var longValue))
                    return false;
                value = longValue;
                return true;
            case nameof(UInt64):
                if (!ulong.TryParse(argument.Value, integer, culture, out var ulongValue))
                    return false;
                value = ulongValue;
                return true;
            case nameof(Single):
                if (!float.TryParse(argument.Value, floating, culture, out var floatValue))
                    return false;
                value = floatValue;
                return true;
            case nameof(Double):
                if (!double.TryParse(argument.Value, floating, culture, out var doubleValue))
                    return false;
                value = doubleValue;
                return true;
            case nameof(Decimal):
                if (!decimal.TryParse(argument.Value, floating, culture, out var decimalValue))
                    return false;
                value = decimalValue;
                return true;
            // Unknown tags, including "unsupported", fail, and that makes Render return the
            // fallback.
            default:
                return false;
        }
    }
}

/// <summary>
/// Value holds the argument as text, and LiteralKey is set only for captured StoryTextLiteral
/// values. ValueType is null for strings, or holds a tag such as "null" or a runtime type name that
/// TryValue uses to pick a parser.
/// </summary>
public sealed record StoryTextArgument(
    string Value,
    string? LiteralKey = null,
    string? ValueType = null);

/// Concrete prose with its source key as metadata. It formats as English and may be
/// interpolated -- including in positions that require a string -- without becoming a
/// repeated lexicon Value.
public sealed record StoryTextLiteral(string Key, string English)
{
    /// <summary>
    /// Returning English means that converting a literal to a string yields English; only the
    /// FormattableString argument path in Capture keeps its key.
    /// </summary>
    public override string ToString() => English;
}

/// A captured prose line: its source line index and its durable text.
public sealed record StoryTextAtLine(int LineIndex, StoryText Text);

/// One realm inside a captured war read model. `Contribution`,
/// `BattleLosses`, `VassalOf` and `Characters` are recorded only when the
/// scenario overrides them; `Characters` are the scripted combatant character ids.
public sealed record StoryWarRealm(
    string Name,
    int? Contribution = null,
    int? BattleLosses = null,
    string? VassalOf = null,
    IReadOnlyList<int>? Characters = null);

/// One participant's share inside a captured war-summary narrative. `Dead` is the
/// battle-loss count; `Contribution` is the participant's share of the common tally.
public sealed record StoryWarShare(string Name, bool Attacking, int Dead, int Contribution);
