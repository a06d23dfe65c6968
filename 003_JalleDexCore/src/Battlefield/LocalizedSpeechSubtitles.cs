/*
 * Resolves the subtitle text for a commander speech cue and turns it into timed subtitle cards.
 * TextFor keeps the cue's own text unless the language is not English, the English catalogue entry
 * matches the cue exactly, and the translated catalogue has a real entry. Build hands the cue
 * unchanged to CommanderSpeechSubtitles.Build when the text stayed the same. Japanese and
 * Simplified Chinese get width-weighted cards from CjkCards, and every other language goes back
 * through the shared builder with the translated text.
 */
using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Selection of the one pinned subtitle catalogue, followed by deterministic cue presentation.
/// ADR-0460 makes translated subtitle text authored Lua data; the fixed English cue set remains the
/// observable reference and cannot silently receive another rendering (ADR-0721).
/// </summary>
public static class LocalizedSpeechSubtitles
{
    public static string TextFor(CommanderSpeechCue cue, string language)
    {
        if (cue == null) throw new ArgumentNullException(nameof(cue));
        if (JalleDexLanguages.Resolve(language) == "english") return cue.Text;
        // A cue whose text differs from the English catalogue entry keeps its own text, so a
        // translation is only used for a cue that exactly matches its source.
        if (!string.Equals(DomainText.For("Subtitle", "english").Get(cue.SourceId), cue.Text, StringComparison.Ordinal)) return cue.Text;
        string translated = DomainText.For("Subtitle", language).Get(cue.SourceId);
        // Missing future keys, an explicitly empty key and its placeholder fallback all mean English.
        return string.Equals(translated, cue.SourceId, StringComparison.Ordinal) ? cue.Text : translated;
    }

    public static IReadOnlyList<CommanderSpeechSubtitle> Build(CommanderSpeechCue cue, string language)
    {
        string text = TextFor(cue, language);
        // This covers English and every fallback, and the original cue, closing line included, is
        // built as it stands.
        if (string.Equals(text, cue.Text, StringComparison.Ordinal))
            return CommanderSpeechSubtitles.Build(cue);
        string resolved = JalleDexLanguages.Resolve(language);
        if (resolved == "japanese" || resolved == "simp_chinese")
            return CjkCards(cue, text);
        // The closing line is cleared, so only the translated text reaches the shared builder.
        return CommanderSpeechSubtitles.Build(cue with { Text = text, ClosingLine = null });
    }

    /// <summary>
    /// Width-weighted CJK cards. Text elements are units: closing punctuation is never stranded, and a
    /// sentence or clause boundary is a candidate break (ADR-0725).
    /// </summary>
    private static IReadOnlyList<CommanderSpeechSubtitle> CjkCards(CommanderSpeechCue cue, string text)
    {
        var cards = new List<CommanderSpeechSubtitle>();
        // A non-blank text has at least one element of width at least 1, so past this check
        // totalWidth is positive and the timing division below cannot divide by zero.
        if (string.IsNullOrWhiteSpace(text) || float.IsNaN(cue.DurationSeconds)
            || float.IsInfinity(cue.DurationSeconds) || cue.DurationSeconds <= 0f)
            return cards;

        var elements = new List<string>();
        // Text elements keep surrogate pairs and combining sequences whole, so no card splits a
        // character.
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) elements.Add(enumerator.GetTextElement());
        var units = new List<string>();
        var visibleWidths = new List<int>();
        int unitStart = 0;
        int totalWidth = 0;
        while (unitStart < elements.Count)
        {
            int cursor = unitStart, width = 0, boundary = unitStart, boundaryWidth = 0;
            // This fills greedily up to 96 width units. The cursor == unitStart clause makes each
            // unit take at least one element, so the outer loop always advances.
            while (cursor < elements.Count && (width + Width(elements[cursor]) <= 96 || cursor == unitStart))
            {
                string element = elements[cursor++];
                width += Width(element);
                if (char.IsWhiteSpace(element[0]) || "。！？.!?；;、，,".IndexOf(element[0]) >= 0)
                {
                    boundary = cursor;
                    boundaryWidth = width;
                }
            }
            // It breaks at the last punctuation or space only if more text follows and the break
            // leaves at least 32 units. For example, 60 CJK characters fill 48 at width 96, and a
            // comma at character 20 (width 40) becomes the break.
            if (cursor < elements.Count && boundary > unitStart && boundaryWidth >= 32)
            {
                cursor = boundary;
                width = boundaryWidth;
            }
            // Trailing closing punctuation is pulled onto this card even past 96, so no card
            // starts with it.
            while (cursor < elements.Count
                && "。！？、，,）」』】！？.!?;；".IndexOf(elements[cursor][0]) >= 0)
                width += Width(elements[cursor++]);
            units.Add(string.Concat(elements.GetRange(unitStart, cursor - unitStart)));
            visibleWidths.Add(width);
            totalWidth += width;
            unitStart = cursor;
        }
        int consumed = 0;
        for (int index = 0; index < units.Count; index++)
        {
            // Each card's time is proportional to its width. With widths 96 and 32 over 4 seconds,
            // the cards run 0–3 s and 3–4 s. The last card ends exactly at EndSeconds.
            float start = cue.StartSeconds + cue.DurationSeconds * consumed / totalWidth;
            consumed += visibleWidths[index];
            float end = index == units.Count - 1
                ? cue.EndSeconds : cue.StartSeconds + cue.DurationSeconds * consumed / totalWidth;
            cards.Add(new CommanderSpeechSubtitle(units[index], start, end));
        }
        return cards;
    }

    /// <summary>
    /// A first UTF-16 unit at or below 0x2FF counts 1, and anything above counts 2.
    /// </summary>
    private static int Width(string element) => element[0] <= 0x2FF ? 1 : 2;
}
