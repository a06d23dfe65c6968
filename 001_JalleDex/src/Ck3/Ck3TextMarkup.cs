namespace JalleDex.Ck3;

/// <summary>CK3's inline text markup, and its removal.</summary>
/// <remarks>
/// Some localized strings carry inline formatting codes; in a plain line they degrade to
/// stray characters next to the value.
/// </remarks>
public static class Ck3TextMarkup
{
    /// <summary>CK3 inline-format introducer (Paradox's \x15 text-format code).</summary>
    public const char Mark = '\u0015';

    /// <summary>
    /// <paramref name="text"/> with inline formatting removed: a mark followed by '!' drops
    /// both characters; any other mark drops everything up to and including the next space
    /// (or the rest of the text). Runs of spaces then collapse to one. null and mark-free
    /// text pass through.
    /// </summary>
    public static string? Plain(string? text)
    {
        if (text == null || text.IndexOf(Mark) < 0) return text;
        var result = new System.Text.StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != Mark) { result.Append(text[i]); i++; continue; }
            // A mark followed by '!' takes only those two characters. A mark at the very end falls
            // through and drops just itself.
            if (i + 1 < text.Length && text[i + 1] == '!') { i += 2; continue; }
            // Any other code runs to the next space, and that space is dropped with it.
            int close = text.IndexOf(' ', i + 1);
            i = close < 0 ? text.Length : close + 1;
        }
        var collapsed = result.ToString();
        while (collapsed.IndexOf("  ", StringComparison.Ordinal) >= 0)
            collapsed = collapsed.Replace("  ", " ");
        return collapsed;
    }
}
