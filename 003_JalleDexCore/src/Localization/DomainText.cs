/*
 * Loads per-domain text catalogues from embedded XML resources, checks a translation against the
 * English catalogue, and looks up, reverse-maps and formats the resulting strings. For resolves
 * the language, reads both resources through Embedded and builds an instance with FromXml, caching
 * it per domain and language under a lock. FromXml parses both files with Parse and keeps only
 * translated entries whose key exists in English and whose placeholders match through SameTokens.
 * It records what it rejects as messages in Problems. Lookups fall back from translation to
 * English to the key itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Core.Localization;

/// Loaded catalogues of host-to-game text for one domain. English is always the fallback.
public sealed class DomainText
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DomainText> Cache = new();
    /// <summary>
    /// Matches one composite-format placeholder such as {count}, {0,-5} or {total:N0}, capturing
    /// only the name; the lookarounds leave doubled braces like {{name}} unmatched as escapes.
    /// </summary>
    private static readonly Regex Token = new(@"(?<!\{)\{(?<name>[A-Za-z0-9_]+)(?:,\s*-?\d+)?(?::[^{}]*)?\}(?!\})", RegexOptions.CultureInvariant);
    private static readonly Regex Domain = new("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
    private readonly IReadOnlyDictionary<string, string> source;
    private readonly IReadOnlyDictionary<string, string> translated;
    private readonly IReadOnlyDictionary<string, string> sourceKeys;

    private DomainText(string language, Dictionary<string, string> english, Dictionary<string, string> values, List<string> problems)
    {
        Language = language;
        source = new ReadOnlyDictionary<string, string>(english);
        translated = new ReadOnlyDictionary<string, string>(values);
        // Reverse index from English text, with line endings unified, to its key; when two keys
        // share a text, the first one enumerated wins.
        sourceKeys = new ReadOnlyDictionary<string, string>(
            english.GroupBy(entry => CanonicalLines(entry.Value), StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First().Key, StringComparer.Ordinal));
        Keys = Array.AsReadOnly(english.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray());
        Problems = Array.AsReadOnly(problems.ToArray());
    }

    public string Language { get; }
    public IReadOnlyList<string> Keys { get; }
    public IReadOnlyList<string> Problems { get; }

    public static DomainText For(string domain, string language)
    {
        if (!Domain.IsMatch(domain ?? string.Empty))
        {
            throw new ArgumentException("Invalid text domain.", nameof(domain));
        }

        // Unknown, blank or automatic languages resolve to english, and then both catalogues come
        // from the English resource.
        string resolved = JalleDexLanguages.Resolve(language, null);
        string cacheKey = domain + ":" + resolved;
        // The lock makes each domain and language pair build once per process; entries are never
        // removed.
        lock (Gate)
        {
            if (!Cache.TryGetValue(cacheKey, out DomainText? cached))
            {
                cached = FromXml(resolved, Embedded(domain, "english"), Embedded(domain, resolved));
                Cache.Add(cacheKey, cached);
            }

            return cached;
        }
    }

    /// Builds a catalogue from catalogue files, so consumers and tests use the exact validator.
    public static DomainText FromXml(string language, string englishXml, string translatedXml)
    {
        string resolved = JalleDexLanguages.Resolve(language, null);
        List<string> problems = new();
        // A rejected English catalogue leaves an empty reference, so every translated key is then
        // reported as unknown.
        Dictionary<string, string> english = Parse(englishXml, "english", problems) ?? new(StringComparer.Ordinal);
        Dictionary<string, string>? translations = Parse(translatedXml, resolved, problems);
        translations ??= new(StringComparer.Ordinal);

        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // A translated entry is kept only if English has the key and both texts carry the same
        // placeholders; anything else falls back to English in Get.
        foreach (KeyValuePair<string, string> item in translations)
        {
            if (!english.TryGetValue(item.Key, out string? reference))
            {
                problems.Add("Unknown key: " + item.Key);
            }
            else if (!SameTokens(reference, item.Value))
            {
                problems.Add("Invalid placeholders: " + item.Key);
            }
            else
            {
                values.Add(item.Key, item.Value);
            }
        }

        // Keys dropped above are reported here again as missing, in addition to their first
        // problem.
        foreach (string missing in english.Keys.Where(key => !values.ContainsKey(key)))
        {
            problems.Add("Missing key: " + missing);
        }

        return new DomainText(resolved, english, values, problems);
    }

    public string Get(string key) => translated.TryGetValue(key, out string? value) ? value : source.TryGetValue(key, out string? fallback) ? fallback : key;

    /// The localised form of a host-authored English literal, found by its exact text.
    /// Any wording change on the host side makes the literal a miss.
    public string Literal(string english)
    {
        string? key;
        // Unified line endings let a CRLF literal find an LF catalogue text; null comes back empty
        // and a miss comes back unchanged.
        if (Language == "english" || english is null || !sourceKeys.TryGetValue(CanonicalLines(english), out key))
        {
            return english ?? string.Empty;
        }

        return Get(key);
    }

    /// A key's text with its named placeholders replaced by the given values.
    public string Format(string key, params (string Name, string Value)[] arguments)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // A later argument with the same name overrides an earlier one. Placeholders without an
        // argument stay as written, and any alignment or format part is replaced along with the
        // name.
        foreach ((string name, string value) in arguments ?? Array.Empty<(string Name, string Value)>())
        {
            values[name] = value ?? string.Empty;
        }

        return Token.Replace(Get(key), match => values.TryGetValue(match.Groups["name"].Value, out string? value) ? value : match.Value);
    }

    /// Formats a host English sentence through its translated form, with its arguments in the same language.
    public string Interpolated(FormattableString english)
    {
        if (english == null)
        {
            return string.Empty;
        }

        if (Language == "english")
        {
            return english.ToString(CultureInfo.CurrentCulture);
        }

        // The composite format string, such as "Saved {0} of {1}", is itself the lookup text, so
        // the catalogue's English must hold the same numbered placeholders.
        string format = Literal(english.Format);
        CultureInfo culture = Language == "english" ? CultureInfo.CurrentCulture : CultureFor(Language);
        // TextArgument values go through InLanguage so host words follow the same language; other
        // arguments are formatted with the target culture.
        object[] arguments = english.GetArguments().Select(value => value is TextArgument argument ? argument.InLanguage(Language) : value).ToArray();
        try
        {
            return string.Format(culture, format, arguments);
        }
        catch (FormatException)
        {
            // A translated format that string.Format rejects falls back to the English sentence,
            // still using the target culture.
            return english.ToString(culture);
        }
    }

    public static CultureInfo CultureFor(string language) => CultureInfo.GetCultureInfo(language switch
    {
        "french" => "fr-FR",
        "german" => "de-DE",
        "spanish" => "es-ES",
        "russian" => "ru-RU",
        "polish" => "pl-PL",
        "japanese" => "ja-JP",
        "korean" => "ko-KR",
        "simp_chinese" => "zh-CN",
        _ => "en-GB"
    });

    private static bool SameTokens(string english, string value)
    {
        // Once every valid placeholder and escaped brace is removed, any brace left means a stray
        // or malformed placeholder.
        if (Token.Replace(value, string.Empty).Replace("{{", string.Empty).Replace("}}", string.Empty).IndexOfAny(new[] { '{', '}' }) >= 0)
        {
            return false;
        }

        // Compares sorted full placeholder texts, so order may change but the set with repeats
        // must match, format parts included: "{count} of {total}" accepts "{total} sur {count}"
        // but rejects "{count:N0} sur {total}".
        string[] expected = Token.Matches(english).Cast<Match>().Select(match => match.Value).OrderBy(name => name).ToArray();
        string[] actual = Token.Matches(value).Cast<Match>().Select(match => match.Value).OrderBy(name => name).ToArray();
        return expected.SequenceEqual(actual);
    }

    /// <summary>
    /// CRLF is replaced before lone CR, so one Windows line break becomes one newline, not two.
    /// </summary>
    private static string CanonicalLines(string text) => text.Replace("\r\n", "\n").Replace("\r", "\n");

    private static Dictionary<string, string>? Parse(string? xml, string language, List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            problems.Add("Missing catalogue: " + language);
            return null;
        }

        try
        {
            using StringReader text = new(xml!);
            using XmlReader reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4 * 1024 * 1024 });
            XElement? root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;
            // The root must be a language element whose id equals the expected language exactly,
            // case included.
            if (root?.Name != "language" || (string?)root.Attribute("id") != language)
            {
                problems.Add("Catalogue language does not match: " + language);
                return null;
            }

            Dictionary<string, string> result = new(StringComparer.Ordinal);
            foreach (XElement node in root.Elements())
            {
                string? key = (string?)node.Attribute("key");
                // The first child that is not a text element with a unique non-blank key and plain
                // non-blank content rejects the whole catalogue; values keep their surrounding
                // whitespace.
                if (node.Name != "text" || string.IsNullOrWhiteSpace(key) || node.HasElements || string.IsNullOrWhiteSpace(node.Value) || result.ContainsKey(key!))
                {
                    problems.Add("Invalid or duplicate key: " + key);
                    return null;
                }

                result.Add(key!, node.Value);
            }

            return result;
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            problems.Add("Malformed catalogue: " + language);
            return null;
        }
    }

    /// <summary>
    /// Reads JalleDex.Localization.&lt;domain&gt;.&lt;language&gt;.xml. If the resource is
    /// absent, null is returned, which FromXml reports as a missing catalogue.
    /// </summary>
    private static string? Embedded(string domain, string language)
    {
        using Stream? stream = typeof(DomainText).Assembly.GetManifestResourceStream("JalleDex.Localization." + domain + "." + language + ".xml");
        if (stream is null)
        {
            return null;
        }

        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
