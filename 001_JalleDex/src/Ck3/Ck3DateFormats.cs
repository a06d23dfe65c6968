/*
 * Formats CK3 campaign dates and bare years using per-language templates read from XML, normally
 * the copy embedded in the assembly that backs Shipped. Parse validates each language entry and
 * files it either as the standard format or, when it carries a "before" version, in a list sorted
 * by that version. Long and YearOnly normalize the language name and ask For to choose a format
 * for the given build. They then substitute the tokens in the template, falling back to the
 * English style when no format applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Ck3;

/// <summary>
/// The campaign clock in the date style CK3 shows for the installation's language.
///
/// A language entry holds a date template with one of $DAY$ or $DAY|O$, plus
/// $MONTH$, $YEAR$ and $ERA$; an ordinal with $NUM$ standing for the day; a
/// year template with $YEAR$ and $ERA$; the era's name; and twelve month names.
/// Tokens are matched whole. An entry with a "before" version applies to
/// builds older than that version.
/// </summary>
public sealed class Ck3DateFormats
{
    /// <summary>
    /// Language ids that Parse accepts, compared ordinally and so case-sensitively; Normalize
    /// lowercases callers' names so they can match these entries.
    /// </summary>
    private static readonly HashSet<string> Languages = new(StringComparer.Ordinal)
    {
        "english",
        "french",
        "german",
        "spanish",
        "russian",
        "polish",
        "japanese",
        "korean",
        "simp_chinese",
    };
    /// <summary>
    /// The pipe is escaped so "$DAY|O$" matches as one whole token; the same pattern strips the
    /// tokens before checking the leftover text.
    /// </summary>
    private static readonly Regex DateToken = new(@"\$(?:DAY(?:\|O)?|MONTH|YEAR|ERA)\$", RegexOptions.CultureInvariant);
    private static readonly Regex YearToken = new(@"\$(?:YEAR|ERA)\$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Built once when the type initializes; if the resource is missing, Parse of an empty string
    /// yields an instance with no formats, so every language falls back.
    /// </summary>
    public static Ck3DateFormats Shipped { get; } = LoadShipped();

    private readonly IReadOnlyDictionary<string, DateFormat> formats;
    /// <summary>
    /// Each language's array is sorted ascending by Before, which For relies on to pick the nearest
    /// applicable entry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, (Version Before, DateFormat Format)[]> older;

    private Ck3DateFormats(
        IReadOnlyDictionary<string, DateFormat> formats,
        IReadOnlyDictionary<string, (Version Before, DateFormat Format)[]> older)
    {
        this.formats = formats;
        this.older = older;
    }

    /// <summary>
    /// Reads the campaign date XML. Entries with unknown or repeated
    /// languages, missing tokens or control characters are skipped; a
    /// malformed document produces no formats instead of a thrown error.
    /// </summary>
    public static Ck3DateFormats Parse(string xml)
    {
        var standard = new Dictionary<string, DateFormat>(StringComparer.Ordinal);
        var older = new Dictionary<string, List<(Version Before, DateFormat Format)>>(StringComparer.Ordinal);

        try
        {
            using var input = new StringReader(xml ?? string.Empty);
            using var reader = XmlReader.Create(input, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            var document = XDocument.Load(reader);
            if (document.Root?.Name == "campaignDates")
            {
                // Grouping on the (id, before) pair keeps an entry without "before" apart from
                // versioned ones, while two elements sharing the same pair form one group and are
                // both dropped by the count check below.
                foreach (var group in document.Root.Elements("language").GroupBy(element => ((string)element.Attribute("id"),
                             (string)element.Attribute("before"))))
                {
                    var (id, before) = group.Key;
                    if (id is null || !Languages.Contains(id) || group.Count() != 1)
                    {
                        continue;
                    }

                    Version limit = null;
                    // A "before" value that does not parse as a Version drops the entry instead of
                    // treating it as the standard format.
                    if (before is not null && !Version.TryParse(before, out limit))
                    {
                        continue;
                    }

                    var element = group.Single();
                    // Each of these four children must appear exactly once; months are counted
                    // separately because twelve are required.
                    if (element.Elements("template").Count() != 1 || element.Elements("yearTemplate").Count() != 1 ||
                        element.Elements("era").Count() != 1 || element.Elements("ordinal").Count() != 1)
                    {
                        continue;
                    }

                    var template = element.Element("template").Value;
                    var yearTemplate = element.Element("yearTemplate").Value;
                    var era = element.Element("era").Value;
                    var ordinal = element.Element("ordinal").Value;
                    var months = element.Elements("month").Select(month => month.Value).ToArray();
                    // Rejecting here leaves the language unregistered, so Long and YearOnly fall
                    // back to the English style for it.
                    if (!ValidDateTemplate(template) || !ValidYearTemplate(yearTemplate) ||
                        string.IsNullOrWhiteSpace(era) || !Plain(era) || !ValidOrdinal(ordinal) || months.Length != 12)
                    {
                        continue;
                    }

                    // Every month name must be non-blank and plain, because Long inserts it into
                    // the output unchecked.
                    if (months.Any(month => string.IsNullOrWhiteSpace(month) || !Plain(month)))
                    {
                        continue;
                    }

                    var format = new DateFormat(template, yearTemplate, era, ordinal, months);
                    // With no limit the entry is the standard one; Add cannot collide because
                    // grouping already guaranteed one element per (id, null) pair.
                    if (limit is null)
                    {
                        standard.Add(id, format);
                    }
                    else
                    {
                        if (!older.TryGetValue(id, out var versions))
                        {
                            older.Add(id, versions = []);
                        }

                        versions.Add((limit, format));
                    }
                }
            }
        }
        catch (Exception exception) when (exception is XmlException or ArgumentException or IOException)
        {
            // Clearing also drops entries accepted before the failure, so a document that fails
            // partway gives no formats at all; a null or empty input lands here because it has no
            // root element.
            standard.Clear();
            older.Clear();
        }

        // Sorting by Before turns each list into the ascending array For scans; for example,
        // limits 1.12 and 1.9 become [1.9, 1.12].
        return new Ck3DateFormats(standard,
            older.ToDictionary(language => language.Key, language => language.Value.OrderBy(game => game.Before).ToArray(),
                StringComparer.Ordinal));
    }

    /// <summary>
    /// The campaign clock in CK3's long style for the installed language.
    /// An hour count outside the calendar returns null; English, or a
    /// language without usable data, falls back to the campaign date's
    /// own long form.
    /// </summary>
    public string Long(uint hours, string language, string ck3Build = null)
    {
        // The calendar check comes before the language check, so an out-of-range hour count
        // returns null even for English.
        if (Ck3CampaignDate.DayOf(hours) is not { } day)
        {
            return null;
        }

        var id = Normalize(language);
        if (id == "english" || For(id, ck3Build) is not { } format)
        {
            return Ck3CampaignDate.Long(hours);
        }

        // The day is treated as zero-based, so Day 0 is shown as "1".
        var number = (day.Day + 1).ToString(CultureInfo.InvariantCulture);
        // Because era, months and the ordinal's text are plain (no '$'), a value inserted by one
        // Replace can never be matched by a later one; with ordinal "$NUM$." the day token becomes
        // "1.".
        return format.Template.Replace("$DAY|O$", format.Ordinal.Replace("$NUM$", number))
            .Replace("$DAY$", number)
            .Replace("$MONTH$", format.Months[day.Month])
            .Replace("$YEAR$", day.Year.ToString(CultureInfo.InvariantCulture))
            .Replace("$ERA$", format.Era);
    }

    /// <summary>
    /// A year in the installed language's style, "1400 AD" for English or
    /// a language without usable data. A year outside 1 to 3000 returns null.
    /// </summary>
    public string YearOnly(int year, string language, string ck3Build = null)
    {
        if (year is < 1 or > 3000)
        {
            return null;
        }

        var number = year.ToString(CultureInfo.InvariantCulture);
        var id = Normalize(language);
        if (id != "english" && For(id, ck3Build) is { } format)
        {
            // Trim removes the padding that a template such as " $YEAR$ $ERA$" would otherwise
            // leave at the edges.
            return format.YearTemplate.Replace("$YEAR$", number).Replace("$ERA$", format.Era).Trim();
        }

        return $"{number} AD";
    }

    private DateFormat For(string id, string ck3Build)
    {
        // A build string that is null or does not parse as a Version skips the older entries and
        // goes straight to the standard format.
        if (ck3Build is not null && Version.TryParse(ck3Build.Trim(), out var build) &&
            older.TryGetValue(id, out var versions))
        {
            // The first limit above the build is the nearest. With limits [1.9, 1.12], build 1.8
            // gets the 1.9 entry, 1.10 gets the 1.12 entry, and 1.12 falls through to the standard
            // format.
            foreach (var (before, format) in versions)
            {
                if (build < before)
                {
                    return format;
                }
            }
        }

        // A null result means the language has no usable format for this build, and callers fall
        // back to the English style.
        return formats.TryGetValue(id, out var standard) ? standard : null;
    }

    private static Ck3DateFormats LoadShipped()
    {
        using var stream = typeof(Ck3DateFormats).Assembly.GetManifestResourceStream("JalleDex.CampaignDates.xml");
        if (stream is null)
        {
            return Parse(string.Empty);
        }

        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    private static string Normalize(string language)
    {
        // Null becomes "english"; an empty string stays empty, matches no format and so also falls
        // back.
        return language?.Trim().ToLowerInvariant() ?? "english";
    }

    private static bool ValidDateTemplate(string template)
    {
        var tokens = DateToken.Matches(template).Cast<Match>().Select(match => match.Value).ToArray();
        // Exactly four tokens, with exactly one of each kind, so a template that repeats "$MONTH$"
        // or has both day forms is rejected.
        if (tokens.Length != 4 || tokens.Count(token => token is "$DAY$" or "$DAY|O$") != 1 ||
            tokens.Count(token => token == "$MONTH$") != 1 || tokens.Count(token => token == "$YEAR$") != 1 ||
            tokens.Count(token => token == "$ERA$") != 1)
        {
            return false;
        }

        // Any '$' left after removing the known tokens, such as in "$DAYS$", makes the remainder
        // fail Plain.
        var remainder = DateToken.Replace(template, string.Empty);
        return Plain(remainder);
    }

    private static bool ValidYearTemplate(string template)
    {
        var tokens = YearToken.Matches(template).Cast<Match>().Select(match => match.Value).ToArray();
        // Two matches that include both names means exactly one "$YEAR$" and one "$ERA$".
        return tokens.Length == 2 && tokens.Contains("$YEAR$") && tokens.Contains("$ERA$") &&
               Plain(YearToken.Replace(template, string.Empty));
    }

    private static bool ValidOrdinal(string ordinal)
    {
        // Splitting into exactly two pieces means "$NUM$" occurs once; "$NUM$." splits into "" and
        // ".".
        return ordinal.Split(["$NUM$"], StringSplitOptions.None).Length == 2 && Plain(ordinal.Replace("$NUM$", string.Empty));
    }

    private static bool Plain(string value)
    {
        // Excluding '$' keeps validated text from looking like a token; control characters and
        // '#', '[' and ']' are rejected outright.
        return !value.Any(character => char.IsControl(character) || character is '#' or '$' or '[' or ']');
    }

    private sealed record DateFormat(string Template, string YearTemplate, string Era, string Ordinal, string[] Months);
}
