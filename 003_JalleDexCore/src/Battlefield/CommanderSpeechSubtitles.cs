/*
 * Splits a commander speech cue into timed subtitle cards and finds the card showing at a given
 * moment. Build cuts the body into sentences, then into chunks of at most twelve words. It rejoins
 * neighbouring chunks while they stay within twelve words and adds the closing line as its own
 * final card. The cue's duration is shared across cards by word count. TextAt scans those cards in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalleDex.Core.Battlefield;

public sealed record CommanderSpeechSubtitle(string Text, float StartSeconds, float EndSeconds);

public static class CommanderSpeechSubtitles
{
    private static readonly Regex Words = new(@"\S+", RegexOptions.Compiled);
    private static readonly Regex Sentences = new(@"[^.!?]+[.!?]*", RegexOptions.Compiled);

    public static IReadOnlyList<CommanderSpeechSubtitle> Build(CommanderSpeechCue cue)
    {
        var result = new List<CommanderSpeechSubtitle>();
        // Empty text or a zero, negative or non-finite duration yields no cards. Past this point
        // there is always at least one word, so the division by totalWords below is never by zero.
        if (string.IsNullOrWhiteSpace(cue.Text) || float.IsNaN(cue.DurationSeconds) || float.IsInfinity(cue.DurationSeconds) || cue.DurationSeconds <= 0f)
        {
            return result;
        }

        // The closing line is split off only when the text ends with it exactly (ordinal). The
        // remaining body is then trimmed at its end.
        var closing = !string.IsNullOrWhiteSpace(cue.ClosingLine) && cue.Text.EndsWith(cue.ClosingLine, StringComparison.Ordinal)
            ? cue.ClosingLine
            : null;
        var body = closing == null ? cue.Text : cue.Text.Substring(0, cue.Text.Length - closing.Length).TrimEnd();

        // Subtitles are page/card sized, never a caption-style whole script stream.
        var rawLines = new List<string>();
        foreach (Match sentence in Sentences.Matches(body))
        {
            var words = Words.Matches(sentence.Value);
            // A 30-word sentence becomes chunks of 12, 12 and 6 words.
            for (var index = 0; index < words.Count; index += 12)
            {
                var first = words[index].Index;
                var last = words[Math.Min(index + 11, words.Count - 1)];
                var text = sentence.Value.Substring(first, last.Index + last.Length - first).Trim();
                if (text.Length > 0)
                {
                    rawLines.Add(text);
                }
            }
        }
        if (rawLines.Count == 0 && closing == null)
        {
            return result;
        }

        var lines = new List<string>();
        var pending = string.Empty;
        foreach (var line in rawLines)
        {
            var combined = pending.Length == 0 ? line : pending + " " + line;
            // A lone chunk is always taken, even alone. "Hold." then "Advance now." merge into one
            // 3-word card; two 12-word chunks stay apart.
            if (Words.Matches(combined).Count > 12 && pending.Length != 0)
            {
                lines.Add(pending);
                pending = line;
            }
            else
            {
                pending = combined;
            }
        }
        if (pending.Length != 0)
        {
            lines.Add(pending);
        }
        if (closing != null)
        {
            lines.Add(closing);
        }

        var totalWords = 0;
        foreach (var line in lines)
        {
            totalWords += Words.Matches(line).Count;
        }

        var consumedWords = 0;
        foreach (var line in lines)
        {
            var lineStart = cue.StartSeconds + cue.DurationSeconds * consumedWords / totalWords;
            consumedWords += Words.Matches(line).Count;
            // The last card ends exactly at the cue's EndSeconds. With 10 s and cards of 3 and 2
            // words, they run 0–6 s and 6–10 s after the start.
            var lineEnd = consumedWords == totalWords ? cue.EndSeconds : cue.StartSeconds + cue.DurationSeconds * consumedWords / totalWords;
            result.Add(new CommanderSpeechSubtitle(line, lineStart, lineEnd));
        }

        return result;
    }

    public static string TextAt(IReadOnlyList<CommanderSpeechSubtitle> subtitles, double time)
    {
        foreach (var subtitle in subtitles)
        {
            // Intervals are half-open, so a boundary instant shows the later card. When no card
            // covers the time, the result is an empty string.
            if (time >= subtitle.StartSeconds && time < subtitle.EndSeconds)
            {
                return subtitle.Text;
            }
        }
        return string.Empty;
    }
}
