/*
 * Loads embedded XML text catalogues, checks each translation against the English source
 * catalogue, and serves strings with named placeholder substitution. It also stores a per-user
 * language choice, picks font alias fallbacks from the characters in displayed text, and builds
 * localised troop names. The English catalogue is read once when the type initialises, and every
 * other language view is checked against its keys and placeholder sets. Per-language views are
 * built lazily on the first For call and cached. Troop names come from a separate embedded XML
 * resource and are rendered through the Troops domain of DomainText, with late-era IDs mapped onto
 * their 1168-era entries.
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

/// <summary>The text owned by JalleDex's extracted modules and tools.</summary>
public sealed class JalleDexText
{
    /// <summary>
    /// A placeholder is a brace pair around a name that starts with an ASCII letter and continues
    /// with letters, digits or underscores. Text such as "{0}" or "{ x}" is therefore not a
    /// placeholder, and SamePlaceholders counts it as literal braces.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(?<name>[A-Za-z][A-Za-z0-9_]*)\}", RegexOptions.CultureInvariant);

    /// <summary>Returns the cached view of a supported language's embedded catalogue.</summary>
    public static JalleDexText For(string? language)
    {
        // Resolve turns the argument into a supported identifier before the lookup. Reading
        // Catalogues.Value builds every language's view on the first call.
        return Catalogues.Value[JalleDexLanguages.Resolve(language)];
    }

    /// <summary>
    /// Static initialisers run in textual order, so this runs after Placeholder, which ReadSource
    /// relies on through SamePlaceholders. If ReadSource throws, the type cannot be used at all.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Source = ReadSource();

    /// <summary>
    /// Ordinal sorting gives Keys and the "Missing key" problems a stable order that does not
    /// depend on culture.
    /// </summary>
    private static readonly IReadOnlyList<string> SourceKeys = Array.AsReadOnly(Source.Keys
        .OrderBy(key => key, StringComparer.Ordinal)
        .ToArray());
    /// <summary>
    /// Holds only the entries that passed validation; Get falls back to Source for everything else.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _translated;

    private JalleDexText(
        string language,
        IReadOnlyDictionary<string, string> translated,
        IReadOnlyList<string> problems)
    {
        Language = language;
        _translated = translated;
        Problems = problems;
    }

    /// <summary>
    /// The Lazy builds the views once, including the English one, and each view keeps its own
    /// Problems list. ToDictionary throws if two languages share an Id.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, JalleDexText>> Catalogues = new(
        () => new ReadOnlyDictionary<string, JalleDexText>(JalleDexLanguages.All.ToDictionary(
            static language => language.Id,
            static language => FromXml(language.Id, EmbeddedXml(language.Id)),
            StringComparer.Ordinal)));

    /// <summary>The selected supported language.</summary>
    public string Language { get; }

    /// <summary>The source catalogue's exact contractual keys.</summary>
    public IReadOnlyList<string> Keys => SourceKeys;

    /// <summary>Invalid or missing entries rejected while building this view.</summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>Creates a view from catalogue XML without touching CK3's native files.</summary>
    public static JalleDexText FromXml(string? language, string? xml)
    {
        // The resolved identifier is both the root id the XML must carry and the Language of the
        // resulting view.
        string resolved = JalleDexLanguages.Resolve(language);
        List<string> problems = new();
        // This is null on any structural problem, so the whole catalogue is discarded and every
        // source key is then reported missing.
        Dictionary<string, string>? entries = ReadEntries(xml, resolved, problems);
        Dictionary<string, string> translated = new(StringComparer.Ordinal);
        if (entries is not null)
        {
            foreach (KeyValuePair<string, string> entry in entries)
            {
                // Keys that do not exist in the English source are reported and dropped, never
                // served.
                if (!Source.TryGetValue(entry.Key, out string? sourceValue))
                {
                    problems.Add("Unknown key: " + entry.Key);
                }
                else if (!SamePlaceholders(sourceValue, entry.Value))
                {
                    // For example, source "Hello {name}" with translation "Hola {nombre}" is
                    // rejected, so Get returns the English text for that key.
                    problems.Add("Invalid placeholders: " + entry.Key);
                }
                else
                {
                    translated.Add(entry.Key, entry.Value);
                }
            }
        }

        // Covers both absent keys and keys rejected above. An entry with bad placeholders
        // therefore yields two problems: "Invalid placeholders: k" and "Missing key: k".
        foreach (string key in SourceKeys.Where(key => !translated.ContainsKey(key)))
        {
            problems.Add("Missing key: " + key);
        }

        return new JalleDexText(resolved, new ReadOnlyDictionary<string, string>(translated),
            Array.AsReadOnly(problems.ToArray()));
    }

    /// <summary>Returns a catalogue entry or its exact key for an unknown key.</summary>
    public string Get(string key)
    {
        // Null or empty keys give an empty string rather than echoing the key back.
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        // Lookup goes translation, then English source, then the key itself. A key such as
        // "menu.x" that is absent from both catalogues returns "menu.x".
        return _translated.TryGetValue(key, out string? value) ? value
            : Source.TryGetValue(key, out string? fallback) ? fallback : key;
    }

    /// <summary>Substitutes named placeholders without a host-specific formatter.</summary>
    public string Format(string key, params (string Name, string Value)[] arguments)
    {
        // A later argument with the same name overwrites an earlier one. Blank names are ignored
        // and null values become empty strings.
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        foreach ((string name, string value) in arguments ?? Array.Empty<(string Name, string Value)>())
        {
            if (!string.IsNullOrEmpty(name))
            {
                values[name] = value ?? string.Empty;
            }
        }

        // Replacement is a single pass, so a value containing "{x}" is not expanded again.
        // Placeholders without an argument stay as written: "Take {n} of {m}" with ("n","3") gives
        // "Take 3 of {m}".
        return Placeholder.Replace(Get(key), match =>
            values.TryGetValue(match.Groups["name"].Value, out string? value) ? value : match.Value);
    }

    private static bool SamePlaceholders(string source, string translated)
    {
        // Removing every well-formed placeholder leaves only stray braces, and any stray brace
        // fails the check.
        string literalBraces = Placeholder.Replace(translated, string.Empty);
        if (literalBraces.IndexOfAny(new[] { '{', '}' }) >= 0)
        {
            return false;
        }
        // Both sides are compared as sets, so order and repetition do not matter: "{a} and {a}"
        // matches "{a}".
        HashSet<string> expected = new(Placeholder.Matches(source).Cast<Match>()
            .Select(match => match.Groups["name"].Value), StringComparer.Ordinal);
        IEnumerable<string> actual = Placeholder.Matches(translated).Cast<Match>()
            .Select(match => match.Groups["name"].Value);
        return expected.SetEquals(actual);
    }

    private static IReadOnlyDictionary<string, string> ReadSource()
    {
        List<string> problems = new();
        // Problems found here are discarded; a missing, malformed or empty English catalogue
        // throws instead.
        Dictionary<string, string>? source = ReadEntries(EmbeddedXml("english"), "english", problems);
        if (source is null || source.Count == 0)
        {
            throw new InvalidOperationException("JalleDex's embedded English text catalogue is invalid.");
        }

        // Comparing a value with itself always gives equal name sets, so this only rejects stray
        // braces in the English text.
        if (source.Any(entry => !SamePlaceholders(entry.Value, entry.Value)))
        {
            throw new InvalidOperationException("JalleDex's English text has an invalid placeholder.");
        }
        return new ReadOnlyDictionary<string, string>(source);
    }

    private static Dictionary<string, string>? ReadEntries(string? xml, string language, List<string> problems)
    {
        // Whitespace-only XML counts as a missing catalogue.
        if (string.IsNullOrWhiteSpace(xml))
        {
            problems.Add("Missing catalogue: " + language);
            return null;
        }

        try
        {
            using StringReader reader = new(xml);
            using XmlReader xmlReader = XmlReader.Create(reader,
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576L });
            // Prohibiting DTDs, having no resolver and capping the document at 1,048,576
            // characters limit what the parser will process. PreserveWhitespace keeps leading and
            // trailing spaces inside text values.
            XElement? root = XDocument.Load(xmlReader, LoadOptions.PreserveWhitespace).Root;
            // The root must be a "language" element whose id attribute exactly equals the expected
            // identifier.
            if (root?.Name != "language" || (string?)root.Attribute("id") != language)
            {
                problems.Add("Catalogue language does not match: " + language);
                return null;
            }

            Dictionary<string, string> entries = new(StringComparer.Ordinal);
            foreach (XElement node in root.Elements())
            {
                string? key = (string?)node.Attribute("key");
                // Only child elements are inspected, so comments and whitespace between entries
                // are ignored. Any non-text element, blank key, nested element, blank value or
                // repeated key rejects the whole catalogue, not only that entry.
                if (node.Name != "text" || string.IsNullOrWhiteSpace(key) || node.HasElements
                    || string.IsNullOrWhiteSpace(node.Value) || entries.ContainsKey(key))
                {
                    problems.Add("Invalid or duplicate text key: " + key);
                    return null;
                }
                entries.Add(key, node.Value);
            }
            return entries;
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            // Only XML and invalid-operation failures are turned into a problem; any other
            // exception propagates to the caller.
            problems.Add("Malformed catalogue: " + language);
            return null;
        }
    }

    private static string? EmbeddedXml(string language)
    {
        // The resource name is the language identifier placed between the fixed prefix and the
        // ".xml" extension.
        string resource = "JalleDex.Localization." + language + ".xml";
        using Stream? stream = typeof(JalleDexText).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            // A missing resource returns null, which ReadEntries reports as "Missing catalogue".
            return null;
        }
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}

/// <summary>Persists the player's selected language outside native CK3 files.</summary>
public static class LanguagePreferenceFile
{
    /// <summary>The per-user preference file name.</summary>
    public const string FileName = "jalledex-language.txt";

    /// <summary>Reads the language, treating English as the truthful fallback.</summary>
    public static string Read(string directory)
    {
        // Any failure to read a supported value falls back to English.
        return TryRead(directory, out string language) ? language : "english";
    }

    /// <summary>Attempts to read an exact supported language identifier.</summary>
    public static bool TryRead(string directory, out string language)
    {
        // The out value is set first, so every false return leaves it as English.
        language = "english";
        try
        {
            // Trim tolerates trailing newlines. A missing file or directory raises an IOException
            // subtype, which ends as false.
            string value = File.ReadAllText(Path.Combine(directory, FileName)).Trim();
            // An unsupported value returns false; a supported one is stored in the form Resolve
            // gives it.
            if (!JalleDexLanguages.IsSupported(value))
            {
                return false;
            }
            language = JalleDexLanguages.Resolve(value);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are caught; other exceptions propagate.
            return false;
        }
    }

    /// <summary>Persists a supported language identifier atomically.</summary>
    public static bool Write(string directory, string? language)
    {
        try
        {
            string resolved = JalleDexLanguages.Resolve(language);
            // When the file already holds the resolved value, nothing is written.
            if (TryRead(directory, out string existing) && existing == resolved)
            {
                return true;
            }

            AtomicFile.WriteAllText(Path.Combine(directory, FileName), resolved);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Write reports IO and access failures as false rather than throwing.
            return false;
        }
    }
}

/// <summary>Chooses native font candidates after selected glyph coverage.</summary>
public static class NativeFontPolicy
{
    /// <summary>Returns font aliases to try for the selected language.</summary>
    public static IReadOnlyList<string> Candidates(string? language)
    {
        // Each listed language gets a fixed preference order. Any other language gets an empty
        // list, so the text-based overload decides everything.
        return JalleDexLanguages.Resolve(language) switch
        {
            "japanese" => Array.AsReadOnly(new[] { "SourceHanSansJP", "simkai", "NanumGothicKR" }),
            "korean" => Array.AsReadOnly(new[] { "NanumGothicKR", "simkai", "SourceHanSansJP" }),
            "simp_chinese" => Array.AsReadOnly(new[] { "simkai", "SourceHanSansJP", "NanumGothicKR" }),
            "russian" or "polish" => Array.AsReadOnly(new[] { "FiraSansExtraCondensed-Regular", "simkai" }),
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Resolves fonts from the selected language and complete displayed text.
    /// The bundled Source Han and NanumGothic glyphs complete missing
    /// Chinese, Japanese or Hangul coverage in any native language.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string? language, string? text)
    {
        // Copying into a list lets AddFont append without touching the read-only base array.
        List<string> names = new(Candidates(language));
        bool japanese = false;
        bool korean = false;
        bool cjk = false;
        bool cyrillic = false;
        bool latinExtended = false;
        // Each flag is ORed across every character, so one matching character anywhere in the text
        // is enough to set it.
        foreach (char value in text ?? string.Empty)
        {
            japanese |= value is >= '\u3040' and <= '\u30ff'
                or >= '\u31f0' and <= '\u31ff' or >= '\uff65' and <= '\uff9f';
            korean |= value is >= '\u1100' and <= '\u11ff' or >= '\u3130' and <= '\u318f'
                or >= '\ua960' and <= '\ua97f' or >= '\uac00' and <= '\ud7ff';
            // The last range is high surrogate code units, so a supplementary character is
            // detected from its leading unit alone.
            cjk |= value is >= '\u2e80' and <= '\u2fff' or >= '\u3400' and <= '\u9fff'
                or >= '\uf900' and <= '\ufaff'
                or >= '\ud840' and <= '\ud884';
            cyrillic |= value is >= '\u0400' and <= '\u052f' or >= '\u2de0' and <= '\u2dff'
                or >= '\ua640' and <= '\ua69f';
            latinExtended |= value is >= '\u0080' and <= '\u02ff' or >= '\u2000' and <= '\u206f';
        }

        if (japanese)
        {
            AddFont("SourceHanSansJP");
        }

        if (korean)
        {
            AddFont("NanumGothicKR");
        }

        // AddFont skips aliases already present, so the language's own order wins. With language
        // "english" and kana text, the result is SourceHanSansJP, simkai, NanumGothicKR; with
        // "korean" the base list already holds all three, so nothing changes.
        if (cjk || japanese || korean)
        {
            AddFont("simkai");
            AddFont("SourceHanSansJP");
            AddFont("NanumGothicKR");
        }

        if (cyrillic || latinExtended)
        {
            AddFont("FiraSansExtraCondensed-Regular");
        }

        return names;

        // Linear Contains keeps insertion order, which is the preference order; the lists stay at
        // a handful of entries.
        void AddFont(string name)
        {
            if (!names.Contains(name))
            {
                names.Add(name);
            }
        }
    }

    /// <summary>Reports whether nonspace text is fully addressable in a font.</summary>
    public static bool CanRender(string? text, Func<int, bool> hasCharacter)
    {
        // Only the delegate is required; null text has zero length and returns true.
        if (hasCharacter == null)
        {
            throw new ArgumentNullException(nameof(hasCharacter));
        }

        for (int index = 0; index < (text?.Length ?? 0); index++)
        {
            char value = text![index];
            // Whitespace needs no glyph, so text made only of spaces passes.
            if (char.IsWhiteSpace(value))
            {
                continue;
            }

            if (char.IsHighSurrogate(value))
            {
                // A high surrogate that is not followed by a low surrogate cannot be rendered.
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1]))
                {
                    return false;
                }
                // The pre-increment consumes the low surrogate. For example, the pair D83D DE00 is
                // passed to the callback as 0x1F600.
                int code = char.ConvertToUtf32(value, text[++index]);
                if (!hasCharacter(code))
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(value) || !hasCharacter(value))
            {
                // A lone low surrogate fails outright; any other character is checked as its own
                // code value.
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// A displayed message part known in English and addressable in its own
/// localisation domain.
/// </summary>
public sealed class TextArgument
{
    /// <summary>
    /// Null when the argument was built from a plain string.
    /// </summary>
    private readonly FormattableString? template;

    /// <summary>Creates a known full-English argument from an existing message string.</summary>
    public TextArgument(string domain, string english)
    {
        Domain = domain;
        English = english;
    }

    /// <summary>Creates an argument that is translated via its own domain's DomainText view.</summary>
    public TextArgument(string domain, FormattableString english)
    {
        Domain = domain;
        template = english ?? throw new ArgumentNullException(nameof(english));
        // The English text is rendered with the current culture, so numbers inside it follow the
        // thread's culture.
        English = english.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>The owning catalogue domain.</summary>
    public string Domain { get; }

    /// <summary>The source English value used by editor checks.</summary>
    public string English { get; }

    /// <summary>Resolves this part through its domain in the selected language,
    /// formatting an interpolated template rather than its already-joined
    /// English text.</summary>
    public string InLanguage(string? language)
    {
        // Templates are formatted again in the target language; plain strings are looked up by
        // their English text.
        return template is not null
            ? DomainText.For(Domain, language).Interpolated(template)
            : DomainText.For(Domain, language).Literal(English);
    }

    /// <summary>Returns the resilient English fallback.</summary>
    public override string ToString()
    {
        return English;
    }
}

/// <summary>Shared presentation names for every scenario's troops.</summary>
public static class TroopNames
{
    /// <summary>
    /// A nonblank host display name always wins over the translated name.
    /// </summary>
    public static string FormationName(string? troopId, string? templateName, string? ck3DisplayName, string language)
        => string.IsNullOrWhiteSpace(ck3DisplayName)
            ? Translate(troopId, templateName, language) : ck3DisplayName!;

    /// <summary>
    /// ReadNames throws on bad entries, which fails this type's initialisation, while a missing
    /// resource gives an empty map. This must stay above LateNames, which reads it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Name> Names = ReadNames();
    /// <summary>
    /// Keeps the 1168-era entries whose id does not start with "sb_", keyed by the id with the
    /// "_lhm_ck3maty743" suffix removed. ToDictionary throws if two stripped ids collide.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Name> LateNames = new ReadOnlyDictionary<string, Name>(
        Names.Values.Where(name => name.Era == "1168" && !name.Id.StartsWith("sb_", StringComparison.Ordinal))
            .ToDictionary(name => name.Id.EndsWith("_lhm_ck3maty743", StringComparison.Ordinal)
                ? name.Id.Substring(0, name.Id.Length - "_lhm_ck3maty743".Length) : name.Id, name => name, StringComparer.Ordinal));
    /// <summary>
    /// The anchors require the whole id to match. For example, "kb_late_1259_northern_spear" gives
    /// era "1259" and name "northern_spear".
    /// </summary>
    private static readonly Regex Late = new(
        @"\Akb_late_(?<era>1259|1380)_(?<name>[a-z0-9_]+)\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The empty style comes first, so the bare name is tried before any prefix is stripped; the
    /// first style that finds an entry wins.
    /// </summary>
    private static readonly string[] LateStyles =
    {
        string.Empty, "existing_", "northern_", "insular_", "continental_", "central_", "italian_", "iberian_"
    };

    /// <summary>Troop IDs covered by a localised display name.</summary>
    public static IReadOnlyList<string> Ids { get; } = Array.AsReadOnly(Names.Keys.OrderBy(
        id => id, StringComparer.Ordinal).ToArray());

    /// <summary>Localises an owned ID, recognised late compound, or safe fallback.</summary>
    public static string Translate(string? troopId, string? fallbackName, string? language)
    {
        // The era is the entry's own era for an exact match, or the era taken from the id for a
        // late compound.
        Name? name = Find(troopId, out string era);
        if (name is null)
        {
            // An unrecognised id returns the fallback name, else the id, else an empty string.
            return fallbackName ?? troopId ?? string.Empty;
        }

        // The English name is computed first because it is also the fallback for a broken
        // localised result.
        string english = English(name, era);
        string resolved = JalleDexLanguages.Resolve(language);
        if (resolved == "english")
        {
            return english;
        }

        DomainText text = DomainText.For("Troops", resolved);
        string role = text.Format("role." + name.Role, ("number", name.Number));
        bool clan = name.Kind == "clan";
        // Only the four kinds accepted by ReadNames reach this point; "unit" is the default
        // format.
        string format = clan ? "format.clan" :
            name.Kind == "guard" ? "format.guard" :
            name.Kind == "special" ? "format.special" : "format.unit";
        // Clans take their family name through the clan slot instead of a culture.
        string culture = !clan && name.Family.Length > 0 ? text.Get("culture." + name.Family)
            : string.Empty;
        string value = text.Format(format,
            ("era", era.Length > 0 ? text.Get("era." + era) : string.Empty), ("role", role),
            ("culture", culture),
            ("clan", clan ? text.Get("clan." + name.Family) : string.Empty),
            ("number", name.Number));
        // A clan with an era is wrapped again: the clan text becomes the role in the special
        // format, with the era added.
        if (clan && era.Length > 0)
        {
            value = text.Format("format.special",
                ("era", text.Get("era." + era)), ("role", value));
        }

        // A remaining brace or a leading "format." means a placeholder or format key was not
        // found, so the English name is used.
        return value.IndexOf('{') < 0 && !value.StartsWith("format.", StringComparison.Ordinal)
            ? value : english;
    }

    /// <summary>Returns the extracted UI's exact named troop display, if scenario-specific.</summary>
    public static bool TryTemplateName(
        string? troopId, bool registeredTemplate, string? language, out string name, bool hasSelection = true)
    {
        name = string.Empty;
        // The assignment runs only when every earlier check passes, and an empty translation still
        // returns false.
        return registeredTemplate && hasSelection &&
            JalleDexLanguages.IsSupported(language) && Find(troopId, out _) is not null &&
            (name = Translate(troopId, null, language)).Length > 0;
    }

    private static Name? Find(string? id, out string era)
    {
        // Every failed lookup leaves the era empty.
        era = string.Empty;
        if (id is null)
        {
            return null;
        }
        // Exact entries win over late-compound inference.
        if (Names.TryGetValue(id, out Name? exact))
        {
            era = exact.Era;
            return exact;
        }
        Match match = Late.Match(id);
        if (!match.Success)
        {
            return null;
        }
        string value = match.Groups["name"].Value;
        foreach (string style in LateStyles)
        {
            // For "kb_late_1380_italian_x", "italian_x" is looked up first, then "x" once the
            // "italian_" style is stripped; the era becomes "1380".
            if (value.StartsWith(style, StringComparison.Ordinal) &&
                LateNames.TryGetValue(value.Substring(style.Length), out Name? inherited))
            {
                era = match.Groups["era"].Value;
                return inherited;
            }
        }
        return null;
    }

    private static string English(Name name, string era)
    {
        // Exact matches keep their stored English unchanged.
        if (era == name.Era)
        {
            return name.English;
        }
        DomainText text = DomainText.For("Troops", "english");
        // Every occurrence of the 1168 era text is replaced with the target era text; a name
        // without it stays unchanged.
        return name.English.Replace(text.Get("era.1168"), text.Get("era." + era));
    }

    private static IReadOnlyDictionary<string, Name> ReadNames()
    {
        Dictionary<string, Name> names = new(StringComparer.Ordinal);
        using Stream? stream = typeof(TroopNames).Assembly.GetManifestResourceStream(
            "JalleDex.Localization.Troops.Names.xml");
        // A missing resource gives an empty map, so every lookup falls back quietly, while
        // malformed entries throw below.
        if (stream is null)
        {
            return new ReadOnlyDictionary<string, Name>(names);
        }
        using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 1048576L,
        });
        XElement? root = XDocument.Load(reader).Root;
        // The root must be "troopNames" with version "1"; anything else yields an empty map.
        if (root?.Name != "troopNames" || (string?)root.Attribute("version") != "1")
        {
            return new ReadOnlyDictionary<string, Name>(names);
        }
        foreach (XElement node in root.Elements("troop"))
        {
            string? id = (string?)node.Attribute("id");
            string? english = (string?)node.Attribute("english");
            string? role = (string?)node.Attribute("role");
            string? kind = (string?)node.Attribute("kind");
            // && binds tighter than ||, so an era is required unless the kind is "clan", and a
            // family is required only for clans. A repeated id is also invalid.
            bool invalid =
                string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(english) ||
                string.IsNullOrWhiteSpace((string?)node.Attribute("era")) && kind != "clan" ||
                string.IsNullOrWhiteSpace(role) ||
                kind is not ("unit" or "special" or "guard" or "clan") ||
                names.ContainsKey(id!) ||
                kind == "clan" && string.IsNullOrWhiteSpace((string?)node.Attribute("family"));
            if (invalid)
            {
                throw new InvalidDataException("Invalid embedded troop-name metadata.");
            }
            // Absent optional attributes are stored as empty strings, which Translate treats as
            // "no era" or "no family".
            names.Add(id!, new Name(id!, english!, (string?)node.Attribute("era") ?? string.Empty,
                (string?)node.Attribute("family") ?? string.Empty, role!,
                (string?)node.Attribute("number") ?? string.Empty, kind!));
        }
        return new ReadOnlyDictionary<string, Name>(names);
    }

    /// <summary>Realm troops whose English name follows a ruler's realm.</summary>
    public static string RealmCommander(string realm, string language)
    {
        string value = DomainText.For("Troops", language)
            .Format("format.realm_commander", ("realm", realm));
        // If the format text is missing or unresolved, the English form "realm Commander" is
        // returned.
        return value.IndexOf('{') < 0 && !value.StartsWith("format.", StringComparison.Ordinal)
            ? value : realm + " Commander";
    }

    /// <summary>Localises a recognised guard name, otherwise returns it unchanged.</summary>
    public static string GuardName(string? name, string language)
    {
        // Matching is exact and case-sensitive on the English guard names.
        string? tag = name switch
        {
            "Royal Guard" => "role.royal_guard",
            "Imperial Guard" => "role.imperial_guard",
            "City Guard Commander" => "role.city_guard_commander",
            _ => null,
        };
        // An unrecognised name is returned unchanged, and null becomes an empty string.
        return tag is null ? name ?? string.Empty : DomainText.For("Troops", language).Get(tag);
    }

    private sealed record Name(string Id, string English, string Era, string Family,
        string Role, string Number, string Kind);
}
