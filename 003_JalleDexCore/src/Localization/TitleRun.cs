using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDex.Core.Localization;

/// A maximal run of a title's text that is uniformly lettered (or not).
public sealed record TitleRun(string Text, bool Lettered);

/// Splits a title into the runs a host draws: the lettered glyphs in a lettered family, the
/// rest in its ordinary one. The ordinary family does not cover lettered code points.
public static class ChapterLettering
{
    /// `text`'s runs, in reading order. A title whose letters the ordinary family mostly
    /// covers is one run tagged unlettered.
    public static IReadOnlyList<TitleRun> Runs(string text, ICollection<int> lettered)
    {
        List<TitleRun> runs = new();
        if (string.IsNullOrEmpty(text))
        {
            return runs;
        }

        int letters = 0;
        int covered = 0;
        for (int at = 0; at < text.Length;)
        {
            if (char.IsLetter(text, at))
            {
                letters++;
                if (!lettered.Contains(char.ConvertToUtf32(text, at)))
                {
                    covered++;
                }
            }

            // Steps over a surrogate pair as a whole, so letters above U+FFFF are tested by their
            // full code point.
            at += char.IsSurrogatePair(text, at) ? 2 : 1;
        }

        // More than half the letters lying outside `lettered` means the ordinary family can draw
        // the title. For example, 5 letters with 3 covered gives 6 > 5, so one unlettered run. A
        // title with no letters is split instead, since 0 > 0 fails.
        if (covered * 2 > letters)
        {
            runs.Add(new TitleRun(text, false));
            return runs;
        }

        StringBuilder buffer = new();
        // Starting true puts leading whitespace into a lettered run of its own.
        bool runLettered = true;
        for (int at = 0; at < text.Length;)
        {
            string character = char.ConvertFromUtf32(char.ConvertToUtf32(text, at));

            // Whitespace stays with the run it falls in.
            bool letter = char.IsWhiteSpace(text, at)
                ? runLettered
                : lettered.Contains(char.ConvertToUtf32(text, at));
            if (buffer.Length > 0 && letter != runLettered)
            {
                runs.Add(new TitleRun(buffer.ToString(), runLettered));
                buffer.Clear();
            }

            runLettered = letter;
            buffer.Append(character);
            at += char.IsSurrogatePair(text, at) ? 2 : 1;
        }

        runs.Add(new TitleRun(buffer.ToString(), runLettered));
        return runs;
    }
}
