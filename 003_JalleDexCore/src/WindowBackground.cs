using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalleDex.Core;

/// <summary>
/// One turn of the window background's deal: the picture the window
/// shows now and the pictures still to come.
/// </summary>
public sealed record WindowBackgroundTurn(string? Picture, IReadOnlyList<string> ToCome);

/// <summary>
/// The rotation that picks what the modded window shows as its background:
/// through every picture the folder holds before any of them comes again,
/// and never the same one twice running.
/// </summary>
public static class WindowBackground
{
    /// <summary>Whether the file is a picture the game can show, by its ending.</summary>
    public static bool IsPicture(string fileName)
    {
        string extension = Path.GetExtension(fileName);
        // The ending is compared with its dot and in any case, so "a.PNG" and "b.Jpeg" count as
        // pictures.
        return string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The picture to show next and the pictures still to come, taken from
    /// a fair rotation over the folder's pictures that avoids the last one
    /// shown; no picture when the rotation has none.
    /// </summary>
    public static WindowBackgroundTurn Next(
        IReadOnlyList<string> pictures,
        IReadOnlyList<string> toCome,
        string? last,
        Random random)
    {
        // Blanks and repeated names are dropped first. The same case-insensitive rule that skips
        // the last picture also matches the pictures still to come, so "A.jpg" and "a.JPG" are one
        // picture.
        FairRotationTurn<string> turn = FairRotation.Next(
            Present(pictures), toCome,
            picture => string.Equals(picture, last, StringComparison.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase,
            random);
        // Even with nothing to show, the rotation's remaining list is handed back so the caller
        // can keep it.
        return turn.Any ? new WindowBackgroundTurn(turn.Next, turn.ToCome) : new WindowBackgroundTurn(null, turn.ToCome);
    }

    /// <summary>
    /// One picture for each chapter: the folder's pictures other than the
    /// cover when there are enough of them, else all of them, repeated only
    /// when fewer than the chapters, and empty entries with nothing in the
    /// folder. Up to 64 shuffles try for a deal that shows no picture at
    /// the chapter the last deal showed it.
    /// </summary>
    public static IReadOnlyList<string> Pages(
        IReadOnlyList<string> pictures,
        string cover,
        int chapters,
        IReadOnlyList<string>? last,
        Random random)
    {
        // Enumerable.Range throws on a negative count, so zero or fewer chapters give an empty
        // deal.
        if (chapters <= 0)
        {
            return Array.Empty<string>();
        }

        List<string> present = Present(pictures);
        if (present.Count == 0)
        {
            // One null entry per chapter keeps the result's length equal to the chapter count.
            return new string[chapters];
        }

        List<string> rest = present.Where(picture =>
            !string.Equals(picture, cover, StringComparison.OrdinalIgnoreCase)).ToList();
        // The cover stays out only when the other pictures fill every chapter. With 5 pictures,
        // one of them the cover: 4 chapters use the other 4, while 5 chapters use all 5.
        List<string> pool = rest.Count >= chapters
            ? rest
            : present;
        string[] deal = Array.Empty<string>();
        // After 64 failed tries, the last shuffle is returned even if it repeats. With a single
        // picture it always repeats.
        for (int attempt = 0; attempt < 64; attempt++)
        {
            List<string> shuffled = FairRotation.Shuffled(pool, random);
            // The modulo wraps a short pool. With 3 pictures and 7 chapters, the deal takes
            // shuffle positions 0,1,2,0,1,2,0.
            deal = Enumerable.Range(0, chapters)
                .Select(i => shuffled[i % shuffled.Count])
                .ToArray();
            if (!RepeatsAny(deal, last))
            {
                break;
            }
        }
        return deal;
    }

    /// <summary>
    /// Whether the deal shows any picture at the chapter the saved one
    /// showed it.
    /// </summary>
    private static bool RepeatsAny(IReadOnlyList<string> deal, IReadOnlyList<string>? last) =>
        last is not null && deal.Where((picture, chapter) =>
            chapter < last.Count &&
            string.Equals(picture, last[chapter], StringComparison.OrdinalIgnoreCase)).Any();

    /// <summary>
    /// The folder's non-blank pictures no two of which share a name, in the
    /// order given.
    /// </summary>
    private static List<string> Present(IReadOnlyList<string> pictures) =>
        pictures.Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
