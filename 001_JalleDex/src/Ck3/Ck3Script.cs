using System.Text;

namespace JalleDex.Ck3;

/// <summary>Parsing CK3's own text format, its Clausewitz script.</summary>
public static class Ck3Script
{
    /// <summary>The script with its comments removed, newlines kept so the lines stay the lines they were.</summary>
    /// <remarks>
    /// A comment runs from a '#' to the end of its line. Quoted strings are not treated specially, so a '#'
    /// inside one also starts a comment.
    /// </remarks>
    public static string WithoutComments(string text)
    {
        // With no '#' there is nothing to strip, so the input is returned as is, without a copy.
        if (text.IndexOf('#') < 0) return text;

        var kept = new StringBuilder(text.Length);
        bool inComment = false;
        foreach (char character in text)
        {
            if (character == '\n' || character == '\r')
            {
                // A line break always ends a comment and is always kept, so the output has the
                // same lines as the input. Both halves of a CRLF count.
                inComment = false;
                kept.Append(character);
                continue;
            }
            // The '#' is dropped as well, because the flag is set before the append check.
            if (character == '#') inComment = true;

            if (!inComment) kept.Append(character);
        }
        return kept.ToString();
    }
}
