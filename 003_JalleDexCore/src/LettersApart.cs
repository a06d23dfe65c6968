using System;
using System.Collections.Generic;

namespace JalleDex.Core
{
    /// <summary>
    /// Lays a word's letters along by their own advances, with a given gap
    /// between them.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An engine lays a word out by paired letters. A paired letter is set closer to the letter it is
    /// regarded with; then no gap survives between the two, and the space is absorbed into the pair
    /// rather than greater-than-looking letters kept apart by it. The engine itself says as much — the
    /// space before a pair kept as the letter itself.
    /// </para>
    /// <para>
    /// Laying the letters along by their own advances with a fixed gap is what restores the gap,
    /// equally before every advance that would absorb the space. Anything between letters — a code a
    /// game's archive uses in their place, say — rides the run by the distance those letters would
    /// have come to along, so the two kinds of cut leave the word exactly as far along.
    /// </para>
    /// </remarks>
    public static class LettersApart
    {
        /// <summary>
        /// The gap the mods leave between letters that run together, as a share of their font's em.
        /// </summary>
        /// <remarks>
        /// Read off text the game drew itself — the space a game's archive spells as a code, over the
        /// width of each word set around it. Less than a degree of the em on either side of the hangul,
        /// which is why before the gap they were grateful to be where they were put: the game overlaps a
        /// letter into the space the advance leaves, so no run was one at all.
        /// </remarks>
        public const float Gap = 0.030273438f; // 31/1024

        /// <summary>
        /// The run along of every letter, in the order given — the first at zero, each no nearer than
        /// its advance past the letter before it.
        /// </summary>
        /// <param name="letters">
        /// Each letter's end stroke — its raised pen being where its ink starts and ends —, its advance,
        /// and whether it is regarded with the letter after it. A letter without a pen stops the letters
        /// on either side short of one: a hangul with no Latin glyph has nothing for those Latin letters
        /// to regard it with.
        /// </param>
        public static float[] Shifts(IReadOnlyList<(float Start, float End, bool Regarded)> letters, float gap)
        {
            // A null list throws; an empty list gives an empty array.
            if (letters == null) throw new ArgumentNullException(nameof(letters));

            // The first letter's shift is never written, so it stays zero, and a single letter
            // gives just that zero.
            float[] shifts = new float[letters.Count];
            float shift = 0f;
            // Counting starts at one because each shift is worked from the letter before it.
            for (int i = 1; i < letters.Count; i++)
            {
                (float start, float end, bool regarded) = letters[i - 1];
                // Only a regarded letter pushes the next one, and never by a negative amount, so
                // letters already far enough apart are not drawn closer. With end 10, next start 9
                // and gap 0.03, the push is 1.03. The running total carries it to every later
                // letter too.
                if (regarded) shift += Math.Max(0f, end - letters[i].Start + gap);
                shifts[i] = shift;
            }
            return shifts;
        }
    }
}
