/*
 * Chooses the font size and line breaks for a caption inside a fixed box, using a width measure
 * supplied by the caller. Fit first tries each size from the preferred one down to the minimum,
 * wrapping every paragraph without cutting words, and returns the first size at which all lines
 * fit the height. If no size works, it stays at the minimum size and fills the available lines
 * paragraph by paragraph, shortening overlong words through Wrap and the last visible line through
 * Ellipsize. Ellipsize and PrefixWithSuffix binary-search the longest prefix that still fits with
 * its suffix, which assumes the measure grows as text gets longer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    // The fitted text, the font size it was fitted at, and whether anything was cut to fit.
    public sealed record IntroTextFitResult(string Text, int FontSize, bool Shortened);

    // Fits a caption into a card. The largest font size from the preferred one down to the minimum
    // at which every word and every line fits is used; otherwise the text is shortened with "..." at
    // the minimum size. lineHeightAtOnePixel is the height of one wrapped line divided by the font size.
    public static class IntroTextFit
    {
        /// <summary>
        /// Floor of the size search; a preferred size below it becomes the floor itself, so a
        /// request for 10 is tried only at 10.
        /// </summary>
        public const int MinimumFontSize = 16;

        public static IntroTextFitResult Fit(
            string text,
            int fontSize,
            double width,
            double height,
            double lineHeightAtOnePixel,
            Func<string, int, double> measure)
        {
            if (measure == null)
            {
                throw new ArgumentNullException(nameof(measure));
            }

            // A zero or negative request is raised to 1, and lowest never exceeds preferred, so
            // the size loop below always has at least one size to try.
            int preferred = Math.Max(1, fontSize);
            int lowest = Math.Min(MinimumFontSize, preferred);
            if (string.IsNullOrWhiteSpace(text))
            {
                // Blank text needs no space, so it is reported at the preferred size and not
                // shortened.
                return new IntroTextFitResult(string.Empty, preferred, false);
            }

            if (!PositiveFinite(width) || !PositiveFinite(height) || !PositiveFinite(lineHeightAtOnePixel))
            {
                // With a zero, negative, infinite or NaN box or line height nothing can be placed,
                // so the whole text counts as cut.
                return new IntroTextFitResult(string.Empty, lowest, true);
            }

            // CRLF and lone CR both become LF, so each hard break yields one paragraph; empty
            // paragraphs are kept and still take a line each.
            string[] entries = text
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { '\n' });
            for (int size = preferred; size >= lowest; size--)
            {
                // Lines at this size: height 100 with 1.25 per pixel at size 20 gives floor(100 /
                // 25) = 4. Fewer lines than paragraphs can never work, because every paragraph
                // wraps to at least one line.
                int preferredCapacity = LineCapacity(height, lineHeightAtOnePixel * size);
                if (preferredCapacity < entries.Length)
                {
                    continue;
                }

                var lines = new List<string>();
                bool fits = true;
                foreach (string entry in entries)
                {
                    List<string> wrapped = Wrap(entry, size, width, measure, false, out _);
                    // Null means some word is wider than the card; the second test rejects a
                    // paragraph that would overflow the lines left after the earlier paragraphs.
                    if (wrapped == null || wrapped.Count > preferredCapacity - lines.Count)
                    {
                        fits = false;
                        break;
                    }

                    lines.AddRange(wrapped);
                }

                if (fits)
                {
                    return new IntroTextFitResult(
                        string.Join("\n", lines),
                        size,
                        false);
                }
            }

            int capacity = LineCapacity(height, lineHeightAtOnePixel * lowest);
            // No whole line fits even at the minimum size, so nothing is shown.
            if (capacity == 0)
            {
                return new IntroTextFitResult(string.Empty, lowest, true);
            }
            var result = new List<string>();
            bool shortenedGlobally = false;
            for (int entryIndex = 0; entryIndex < entries.Length && capacity > 0; entryIndex++)
            {
                // Keep one line for each later paragraph while there is room.
                int reservedForLaterEntries = Math.Min(
                    entries.Length - entryIndex - 1,
                    capacity - 1);
                // With 3 lines and 5 paragraphs, paragraphs one, two and three each get 1 line;
                // the third fills the last line, and the ellipsis below marks the two paragraphs
                // dropped after it.
                int entryCapacity = capacity - reservedForLaterEntries;
                List<string> wrapped = Wrap(
                    entries[entryIndex],
                    lowest,
                    width,
                    measure,
                    true,
                    out bool shortenedEntry);
                // A word cut inside a paragraph marks the result as shortened even when all of its
                // lines are shown.
                shortenedGlobally |= shortenedEntry;

                // Wrap with shortening never returns null or an empty list, and entryCapacity is
                // at least 1, so count is at least 1 and the last result line used below always
                // exists.
                int count = Math.Min(entryCapacity, wrapped.Count);
                for (int line = 0; line < count; line++)
                {
                    result.Add(wrapped[line]);
                }

                capacity -= count;
                bool hiddenLines = count < wrapped.Count;
                // Filling the last line while paragraphs remain also needs an ellipsis, to show
                // that later paragraphs were dropped.
                bool startsHiddenParagraph = capacity == 0 && entryIndex < entries.Length - 1;
                if (hiddenLines || startsHiddenParagraph)
                {
                    // For hidden lines, the last shown line is joined with all lines after it, so
                    // the ellipsis cuts that combined text; otherwise the line already shown is
                    // cut as it stands.
                    string ellipsisSource = hiddenLines
                        ? string.Join(" ", wrapped.GetRange(
                            count - 1,
                            wrapped.Count - count + 1))
                        : result[result.Count - 1];
                    // The number is kept after the cut only when the whole paragraph is a label
                    // followed by a number, as SimpleNumericFact checks.
                    result[result.Count - 1] = Ellipsize(
                        ellipsisSource,
                        lowest,
                        width,
                        measure,
                        SimpleNumericFact(entries[entryIndex]));
                    shortenedGlobally = true;
                }
            }

            return new IntroTextFitResult(
                string.Join("\n", result),
                lowest,
                shortenedGlobally);
        }

        // Wraps one paragraph at spaces. A word wider than the card makes the wrap fail (null), or is
        // shortened with "..." when shortenWords is set.
        private static List<string> Wrap(
            string entry,
            int size,
            double width,
            Func<string, int, double> measure,
            bool shortenWords,
            out bool shortened)
        {
            shortened = false;
            // Null separators split on any whitespace, and dropping empty entries makes a blank
            // paragraph return one empty line.
            string[] source = entry.Split(
                (char[])null,
                StringSplitOptions.RemoveEmptyEntries);
            var lines = new List<string>();
            string line = string.Empty;
            foreach (string word in source)
            {
                string current = word;
                if (!Fits(current, size, width, measure))
                {
                    if (!shortenWords)
                    {
                        // Only the size search passes false; failing here makes it move on to a
                        // smaller size.
                        return null;
                    }

                    current = Ellipsize(current, size, width, measure);
                    shortened = true;
                }

                // Ellipsize returns empty when even "..." does not fit, and such a word is
                // dropped.
                if (current.Length == 0)
                {
                    continue;
                }

                // Greedy fill: a word joins the current line while the joined text fits; otherwise
                // the line is closed and the word starts the next one. Each word fits alone at
                // this point, so a closed line is never empty.
                string next = line.Length == 0
                    ? current
                    : line + " " + current;
                if (Fits(next, size, width, measure))
                {
                    line = next;
                    continue;
                }

                lines.Add(line);
                line = current;
            }

            // The last line is added even when empty, so the list always has at least one entry.
            lines.Add(line);
            return lines;
        }

        // Cuts the text to the longest prefix, in whole combining character sequences, that fits
        // together with "...".
        private static string Ellipsize(
            string words,
            int size,
            double width,
            Func<string, int, double> measure,
            bool preserveNumericTail = false)
        {
            // Trailing spaces are removed first, so the last space found really comes before a
            // final word.
            words = words.TrimEnd();
            int gap = words.LastIndexOf(' ');
            // Keep a trailing figure visible after the cut.
            if (preserveNumericTail && gap >= 0)
            {
                string tail = words.Substring(gap + 1);
                if (NumericToken(tail) && Fits(tail, size, width, measure))
                {
                    string prefix = words.Substring(0, gap).TrimEnd();
                    // The label may already end in "..." from word shortening in Wrap; that
                    // ellipsis is removed so the result shows only one.
                    int labelEllipsis = prefix.EndsWith(
                        "...",
                        StringComparison.Ordinal)
                        ? 3
                        : 0;
                    if (labelEllipsis > 0)
                    {
                        prefix = prefix.Substring(0, prefix.Length - labelEllipsis).TrimEnd();
                    }

                    string bounded = "... " + tail;
                    // When "... " plus the number is too wide, the number alone is returned and
                    // the label is dropped.
                    if (!Fits(bounded, size, width, measure))
                    {
                        return tail;
                    }

                    // An over-wide "Strength 42" may become "Stre... 42": the label is cut so that
                    // "... 42" still fits after it.
                    return PrefixWithSuffix(prefix, bounded, size, width, measure);
                }
            }

            // Text that already ends in "..." and fits, such as a word Wrap shortened, is returned
            // as is instead of gaining a second ellipsis.
            if (words.EndsWith("...", StringComparison.Ordinal) && Fits(words, size, width, measure))
            {
                return words;
            }
            if (!Fits("...", size, width, measure))
            {
                // Without room for "..." alone, nothing can be shown.
                return string.Empty;
            }

            return PrefixWithSuffix(words, "...", size, width, measure);
        }

        /// <summary>
        /// Binary search over how many text elements to keep. Low always fits, because zero
        /// elements leaves the suffix alone, which callers checked. High is the most that might
        /// fit, and middle rounds up so that low = middle always makes progress. For "abcdef",
        /// where "abcd..." fits but "abcde..." does not, it tries 3 (fits), 5 (fails) and 4 (fits),
        /// then returns "abcd...". Cutting only at element starts keeps a base character together
        /// with its combining marks.
        /// </summary>
        private static string PrefixWithSuffix(
            string words,
            string suffix,
            int size,
            double width,
            Func<string, int, double> measure)
        {
            int[] sequences = StringInfo.ParseCombiningCharacters(words);
            int low = 0;
            int high = sequences.Length;
            while (low < high)
            {
                int middle = low + (high - low + 1) / 2;
                // Keeping every element means the whole string.
                int end = middle == sequences.Length ? words.Length : sequences[middle];
                // Spaces before the cut are trimmed, so the suffix sits right after the last
                // visible character.
                if (Fits(words.Substring(0, end).TrimEnd() + suffix, size, width, measure))
                {
                    low = middle;
                }
                else
                {
                    high = middle - 1;
                }
            }

            int prefixEnd = low == sequences.Length ? words.Length : sequences[low];
            return words.Substring(0, prefixEnd).TrimEnd() + suffix;
        }

        /// <summary>
        /// True for tokens made only of digits and the listed signs, separators and percent sign,
        /// with at least one digit: "42%" and "-3,5" pass, but "-" and "x2" do not.
        /// </summary>
        private static bool NumericToken(string token)
        {
            bool digit = false;
            foreach (char character in token)
            {
                if (char.IsDigit(character))
                {
                    digit = true;
                    continue;
                }
                if ("+-−.,%".IndexOf(character) >= 0)
                {
                    continue;
                }

                return false;
            }

            return digit;
        }

        /// <summary>
        /// True only for exactly two words where the second is numeric and the first has a letter,
        /// such as "Strength 42"; "Level 3 max" and "12 42" fail.
        /// </summary>
        private static bool SimpleNumericFact(string entry)
        {
            string[] words = entry.Split(
                (char[])null,
                StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 2 || !NumericToken(words[1]))
            {
                return false;
            }

            foreach (char character in words[0])
            {
                if (char.IsLetter(character))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Fits(
            string words,
            int size,
            double width,
            Func<string, int, double> measure)
        {
            // A NaN, infinite or negative measure counts as not fitting, so such results lead to a
            // smaller size or shortening rather than overflowing text.
            double length = measure(words, size);
            return !double.IsNaN(length)
                && !double.IsInfinity(length)
                && length >= 0
                && length <= width;
        }

        private static bool PositiveFinite(double value)
        {
            return value > 0 && !double.IsInfinity(value) && !double.IsNaN(value);
        }

        private static int LineCapacity(double height, double lineHeight)
        {
            // A quotient at or above int.MaxValue, including infinity from a tiny line height, is
            // clamped before the cast; an infinite line height gives 0 lines.
            double capacity = Math.Floor(height / lineHeight);
            if (capacity >= int.MaxValue)
            {
                return int.MaxValue;
            }

            return Math.Max(0, (int)capacity);
        }
    }
}
