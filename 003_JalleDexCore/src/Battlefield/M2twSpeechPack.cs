using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>A 64-bit FNV-1a hash of a string, the same on every run.</summary>
internal static class SpeechHash
{
    /// <summary>
    /// Unlike string.GetHashCode, which can change from run to run, this gives the same value for
    /// the same string, so shuffles seeded from it repeat across sessions.
    /// </summary>
    internal static ulong Of(string value)
    {
        const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
        var hash = offset;
        // Each UTF-16 char is folded in whole, not byte by byte, and the multiply wraps modulo
        // 2^64.
        foreach (var c in value) { hash ^= c; hash *= prime; }
        return hash;
    }
}

/// <summary>One spoken line: its key, its words, the name of its audio file if it has one,
/// and how long that audio runs.</summary>
public sealed record M2twSpeechLine(string Key, string Text, string Audio, float Seconds)
{
    public string SourceId => M2twPrebattleSpeeches.SourceId(Key);
}

/// <summary>A spoken pack: an XML manifest of lines and their audio files. With no readable
/// pack on disk the loader reads <c>null</c>.</summary>
public sealed class M2twSpeechPack
{
    public const int Version = 1;

    public const string FolderName = "MedievalIISpeeches";

    public const string ManifestName = "pack.xml";

    public const string AudioFolderName = "audio";

    /// <summary>The gain steps from which the pack's audio counts as raised.</summary>
    public const int AudioGainSteps = 2;

    /// <summary>The highest <c>gain</c> the reader accepts; anything outside zero to this
    /// reads as zero.</summary>
    private const int MostGainSteps = 8;

    private readonly IReadOnlyDictionary<string, M2twSpeechLine> _lines;

    private M2twSpeechPack(string folder, string source, string importedUtc, string language, int gainSteps, IReadOnlyDictionary<string, M2twSpeechLine> lines)
    {
        Folder = folder;
        Source = source;
        ImportedUtc = importedUtc;
        Language = language;
        GainSteps = gainSteps;
        _lines = lines;
    }

    /// <summary>The folder the pack was read from — the audio sits in its audio folder.</summary>
    public string Folder { get; }

    public string Source { get; }

    public string ImportedUtc { get; }

    /// <summary>The language the manifest names, or absent when it names none.</summary>
    public string? Language { get; }

    /// <summary>The gain steps the manifest records — zero when absent or out of range.</summary>
    public int GainSteps { get; }

    /// <summary>Whether the gain reaches <see cref="AudioGainSteps"/>.</summary>
    public bool AudioRaised => GainSteps >= AudioGainSteps;

    /// <summary>
    /// Builds a new array on every read.
    /// </summary>
    public IReadOnlyCollection<M2twSpeechLine> Lines => _lines.Values.ToArray();

    /// <summary>How many lines of the manifest name an audio file.</summary>
    public int Voiced { get; private set; }

    /// <summary>Where a line's wave is, on disk — or <c>null</c>: the line names no audio, or
    /// the file is not there.</summary>
    public string? AudioPath(M2twSpeechLine? line)
    {
        if (string.IsNullOrEmpty(line?.Audio))
        {
            return null;
        }

        // Read admits only bare file names, so for its lines this path stays inside the audio
        // folder.
        var path = Path.Combine(Folder, AudioFolderName, line.Audio!);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The line under <paramref name="key"/>, or <c>null</c> when the pack does not
    /// hold it.</summary>
    public M2twSpeechLine? Line(string? key)
    {
        return key == null || !_lines.TryGetValue(key, out var line) ? null : line;
    }

    /// <summary>The ordered takes a variant's pool resolves to in this pack, skipping any the
    /// pack does not hold.</summary>
    public IReadOnlyList<M2twSpeechLine> Takes(string accent, string element, int variant)
    {
        // The order follows LineKeys. The result can be empty, and Deal rejects an empty pool.
        return M2twPrebattleSpeeches.LineKeys(accent, element, variant)
            .Select(Line)
            .Where(line => line != null)
            .Select(line => line!)
            .ToArray();
    }

    /// <summary>Reads the pack under <paramref name="dataRoot"/>, or <c>null</c> for none present
    /// or one this build cannot read.</summary>
    /// <remarks>It is read as data — <see cref="XmlReader"/> with <see cref="XmlResolver"/>
    /// <c>null</c> and <see cref="DtdProcessing.Prohibit"/>.</remarks>
    public static M2twSpeechPack? Read(string? dataRoot)
    {
        if (string.IsNullOrWhiteSpace(dataRoot))
        {
            return null;
        }

        var folder = Path.Combine(dataRoot!, FolderName);
        var manifest = Path.Combine(folder, ManifestName);
        if (!File.Exists(manifest))
        {
            return null;
        }

        XElement root;
        try
        {
            // A DOCTYPE makes the reader throw XmlException, which reads as no pack.
            using var xml = XmlReader.Create(manifest, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            root = XElement.Load(xml);
        }
        catch (Exception ex) when (ex is IOException or XmlException or UnauthorizedAccessException)
        {
            // Only these three exceptions read as no pack; any other propagates.
            return null;
        }

        // A missing version reads as null and so as no pack.
        if (root.Name.LocalName != nameof(M2twSpeechPack) || (int?)root.Attribute("version") != Version)
        {
            return null;
        }

        // A repeated key keeps the last element's line, while Voiced counts every voiced element.
        var lines = new Dictionary<string, M2twSpeechLine>(StringComparer.Ordinal);
        var voiced = 0;
        foreach (var element in root.Elements("Line"))
        {
            var key = (string?)element.Attribute("key");
            var text = (string?)element.Attribute("text");
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // The audio attribute shares its name with the audio folder. A value with any
            // directory part reads as no audio, and the line stays, unvoiced.
            var audio = Name((string?)element.Attribute(AudioFolderName));
            if (audio != null)
            {
                voiced++;
            }

            var seconds = (float?)element.Attribute("seconds") ?? 0f;
            // XmlConvert accepts INF and NaN, so those, zero and negatives are all stored as 0.
            lines[key!] = new M2twSpeechLine(key!, text!, audio, float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f ? 0f : seconds);
        }

        // A gain that is not an invariant integer within range reads as zero.
        var language = (string?)root.Attribute("language");
        // For example, " 3 " reads 3, while "9" and "2.5" both read 0.
        var gainSteps = int.TryParse((string?)root.Attribute("gain"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var read) && read >= 0 && read <= MostGainSteps ? read : 0;

        return new M2twSpeechPack(
            folder,
            (string?)root.Attribute("source") ?? string.Empty,
            (string?)root.Attribute("imported") ?? string.Empty,
            string.IsNullOrWhiteSpace(language) ? null : language,
            gainSteps,
            lines) { Voiced = voiced };
    }

    /// <summary>Writes a pack's manifest: the words of each line and the names of their audio
    /// files, so a line without a wave is still a line the game can say.</summary>
    public static void WriteManifest(string folder, string? source, DateTime importedUtc, IEnumerable<M2twSpeechLine> lines, string? language = null, int gainSteps = 0)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            // A blank folder also throws ArgumentNullException.
            throw new ArgumentNullException(nameof(folder));
        }

        if (lines == null)
        {
            throw new ArgumentNullException(nameof(lines));
        }

        // This is the range the reader accepts, so a written gain reads back unchanged.
        if (gainSteps is < 0 or > MostGainSteps)
        {
            throw new ArgumentOutOfRangeException(nameof(gainSteps), "That is not a gain an import applies.");
        }

        // The Z is literal and importedUtc is not converted, so it must already be UTC.
        var root = new XElement(nameof(M2twSpeechPack), new XAttribute("version", Version), new XAttribute("source", source ?? string.Empty), new XAttribute("imported", importedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
        if (!string.IsNullOrWhiteSpace(language))
        {
            root.Add(new XAttribute("language", language!));
        }

        // A gain of zero is left out.
        if (gainSteps > 0)
        {
            root.Add(new XAttribute("gain", gainSteps.ToString(CultureInfo.InvariantCulture)));
        }

        // Ordinal order makes the same lines write the same file.
        foreach (var line in lines.OrderBy(l => l.Key, StringComparer.Ordinal))
        {
            // This is the same rule Read applies, so these lines would be dropped on reading
            // anyway.
            if (string.IsNullOrWhiteSpace(line.Key) || string.IsNullOrWhiteSpace(line.Text))
            {
                continue;
            }

            var element = new XElement("Line", new XAttribute("key", line.Key), new XAttribute("text", line.Text));
            if (!string.IsNullOrWhiteSpace(line.Audio))
            {
                var file = Path.GetFileName(line.Audio!);
                if (!string.Equals(file, line.Audio, StringComparison.Ordinal))
                {
                    // This throws before the directory is created or anything is saved, so an
                    // existing manifest stays as it was.
                    throw new ArgumentException("A pack line's audio must be a plain file name: " + line.Audio);
                }

                // Seconds are written only with audio, rounded to three places: 1.23456 writes
                // 1.235.
                element.Add(new XAttribute(AudioFolderName, file), new XAttribute("seconds", line.Seconds.ToString("0.###", CultureInfo.InvariantCulture)));
            }

            root.Add(element);
        }

        Directory.CreateDirectory(folder);
        // This replaces any manifest already there.
        root.Save(Path.Combine(folder, ManifestName));
    }

    private static string? Name(string? name)
    {
        // Returns null for blank names and for any name Path.GetFileName shortens, such as one
        // with a folder in it.
        return !string.IsNullOrWhiteSpace(name) && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal) ? name : null;
    }
}

/// <summary>One variant's turn at the deck. <see cref="Variant"/> is the key
/// <see cref="M2twTakeDeck.Deal"/> was given; <see cref="ToCome"/> is the rest of the
/// variant's shuffle after <see cref="Take"/>. <see cref="Of"/> is the pool's size.</summary>
public sealed record M2twDealtTake(string Variant, M2twSpeechLine Take, IReadOnlyList<string> ToCome, int Of);

/// <summary>Which take of every variant is heard or read next — one place shuffled, and so
/// one place saved (<see cref="FileName"/>).</summary>
public sealed class M2twTakeDeck
{
    public const string FileName = "takes.txt";

    private readonly Dictionary<string, Kept> _kept;

    private M2twTakeDeck(Dictionary<string, Kept> kept)
    {
        _kept = kept;
    }

    /// <summary>
    /// For example, ("a", "b", 3) gives "a/b/3". The key must hold no space, because Parse splits
    /// each line at its first space.
    /// </summary>
    public static string VariantKey(string accent, string element, int variant)
    {
        return accent + "/" + element + "/" + variant.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The next take of <paramref name="variant"/>'s pool out of
    /// <paramref name="takes"/> — what earlier deals left over, or a fresh shuffle of the
    /// whole pool, whose first turn may not be the take dealt last.</summary>
    public M2twDealtTake Deal(string variant, IReadOnlyList<M2twSpeechLine> takes, string battleSeed)
    {
        if (takes == null || takes.Count == 0)
        {
            throw new ArgumentException("A variant with no takes has nothing to deal.", nameof(takes));
        }

        _kept.TryGetValue(variant, out var kept);
        // Deal only reads _kept; the deck moves on only through After. The seed keeps the low 32
        // bits of the hash, so the same variant and battleSeed always seed the same Random.
        var turn = FairRotation.Next(takes.Select(take => take.Key).ToArray(), kept?.ToCome, key => string.Equals(key, kept?.Last, StringComparison.Ordinal), StringComparer.Ordinal, new Random((int)SpeechHash.Of(variant + "|" + battleSeed)));
        return new M2twDealtTake(variant, takes.First(take => take.Key == turn.Next), turn.ToCome, takes.Count);
    }

    /// <summary>The same deck with each dealt variant's state moved on — a variant of a
    /// single take is left as it was.</summary>
    public M2twTakeDeck After(IEnumerable<M2twDealtTake> dealt)
    {
        // The dictionary is copied, so this deck is left unchanged.
        var kept = new Dictionary<string, Kept>(_kept, StringComparer.Ordinal);
        // A later deal of the same variant overwrites an earlier one.
        foreach (var take in dealt.Where(take => take.Of > 1))
        {
            kept[take.Variant] = new Kept(take.ToCome, take.Take.Key);
        }

        return new M2twTakeDeck(kept);
    }

    /// <summary>Sorted by variant key, so the same deck writes the same file.</summary>
    public string Format() => string.Join("\n", _kept.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + " remaining=" + string.Join(",", pair.Value.ToCome) + ";last=" + pair.Value.Last));

    /// <summary>
    /// Reads what Format writes, e.g. "key remaining=a,b;last=c". A take key must hold no ',', ';'
    /// or line break to read back as written.
    /// </summary>
    public static M2twTakeDeck Parse(string? text)
    {
        var kept = new Dictionary<string, Kept>(StringComparer.Ordinal);
        // Splitting on both \r and \n and dropping empty entries lets CRLF files and blank lines
        // through.
        foreach (var line in (text ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var split = line.IndexOf(' ');
            // A line with no space, or one that starts with a space, is skipped.
            if (split <= 0)
            {
                continue;
            }

            IReadOnlyList<string>? toCome = null;
            string? last = null;
            foreach (var field in line.Substring(split + 1).Split(';'))
            {
                // Only the first '=' splits, so a value may itself contain '='.
                var pair = field.Split(new[] { '=' }, 2);
                if (pair.Length != 2)
                {
                    continue;
                }

                if (pair[0] == "remaining")
                {
                    // An empty "remaining=" gives an empty list, and the line still counts.
                    toCome = pair[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else if (pair[0] == "last" && pair[1].Length > 0)
                {
                    last = pair[1];
                }
            }

            // Both fields are required, so a line missing either is dropped. A later line for the
            // same key replaces an earlier one.
            if (toCome != null && last != null)
            {
                kept[line.Substring(0, split)] = new Kept(toCome, last);
            }
        }

        // Returns the shared Empty when nothing was kept.
        return kept.Count == 0 ? Empty : new M2twTakeDeck(kept);
    }

    public static M2twTakeDeck Empty { get; } = new(new Dictionary<string, Kept>(StringComparer.Ordinal));

    private sealed record Kept(IReadOnlyList<string> ToCome, string Last);
}
