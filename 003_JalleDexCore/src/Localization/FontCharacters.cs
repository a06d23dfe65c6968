/*
 * Collects the Unicode code points a TrueType or OpenType font maps to a real glyph by following
 * its table directory to the cmap table. Read picks the Unicode encoding records and passes format
 * 4 and 12 subtables to Format4 and Format12, which add each code whose glyph is not 0. All reads
 * are big-endian through U16 and U32, which throw FormatException instead of reading past the
 * array.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Localization;

public static class FontCharacters
{
    /// Unicode code points mapped by a TrueType or OpenType font. An unusable font has none.
    public static HashSet<int> Read(byte[]? font)
    {
        HashSet<int> characters = new();
        if (font == null || font.Length < 12)
        {
            return characters;
        }

        // A collection starts with the tag ttcf and stores its first font's offset at byte 12;
        // only that font is read.
        int start = Tag(font, 0) == "ttcf" ? (int)U32(font, 12) : 0;
        int tables = U16(font, start + 4);
        int cmap = -1;
        for (int index = 0; index < tables; index++)
        {
            // Table records are 16 bytes after the 12-byte offset table, with the table offset at
            // record + 8; if several say cmap, the last wins.
            int record = start + 12 + 16 * index;
            if (Tag(font, record) == "cmap")
            {
                cmap = (int)U32(font, record + 8);
            }
        }

        if (cmap < 0)
        {
            return characters;
        }

        int count = U16(font, cmap + 2);
        for (int index = 0; index < count; index++)
        {
            // Encoding records are 8 bytes: platform, encoding, then a subtable offset from the
            // cmap start. Platform 0, or platform 3 with encoding 1 or 10, qualifies.
            int encoding = U16(font, cmap + 4 + 8 * index);
            int subtable = U16(font, cmap + 6 + 8 * index);
            if (encoding == 0 || (encoding == 3 && (subtable == 1 || subtable == 10)))
            {
                int table = cmap + (int)U32(font, cmap + 8 + 8 * index);
                switch (U16(font, table))
                {
                    case 4:
                        Format4(font, table, characters);
                        break;
                    case 12:
                        Format12(font, table, characters);
                        break;
                }
            }
        }

        return characters;
    }

    private static void Format4(byte[] font, int at, HashSet<int> characters)
    {
        // The header stores the segment count doubled; a 2-byte pad separates end codes from start
        // codes, then deltas and range offsets follow.
        int groups = U16(font, at + 6) / 2;
        int ends = at + 14;
        int starts = ends + 2 * groups + 2;
        int deltas = starts + 2 * groups;
        int ranges = deltas + 2 * groups;
        for (int group = 0; group < groups; group++)
        {
            int first = U16(font, starts + 2 * group);
            int last = U16(font, ends + 2 * group);
            short delta = (short)U16(font, deltas + 2 * group);
            int range = U16(font, ranges + 2 * group);
            for (int code = first; code <= last && code != 0xffff; code++)
            {
                int glyph;
                if (range == 0)
                {
                    // The glyph is the code plus the signed delta modulo 65536: code 0x41 with
                    // delta -29 gives glyph 36.
                    glyph = (code + delta) & 0xffff;
                }
                else
                {
                    // A range offset is a byte distance from this segment's own range-offset slot
                    // to its glyph array entry, indexed by the code's position.
                    glyph = U16(font, ranges + 2 * group + range + 2 * (code - first));
                    if (glyph != 0)
                    {
                        glyph = (glyph + delta) & 0xffff;
                    }
                }

                // Glyph 0 is the missing-glyph outline, so such codes count as unmapped.
                if (glyph != 0)
                {
                    characters.Add(code);
                }
            }
        }
    }

    private static void Format12(byte[] font, int at, HashSet<int> characters)
    {
        long groups = U32(font, at + 12);
        for (long index = 0; index < groups; index++)
        {
            int group = at + 16 + 12 * (int)index;
            long first = U32(font, group);
            long last = U32(font, group + 4);
            long firstGlyph = U32(font, group + 8);
            for (long code = first; code <= last; code++)
            {
                if (firstGlyph + (code - first) != 0)
                {
                    characters.Add((int)code);
                }
            }
        }
    }

    private static string Tag(byte[] font, int at) => at + 4 > font.Length ? string.Empty : new string(new[] { (char)font[at], (char)font[at + 1], (char)font[at + 2], (char)font[at + 3] });

    private static int U16(byte[] font, int at)
    {
        if (at + 2 > font.Length)
        {
            throw new FormatException("The font ends inside its character map.");
        }

        return (font[at] << 8) | font[at + 1];
    }

    private static long U32(byte[] font, int at)
    {
        if (at + 4 > font.Length)
        {
            throw new FormatException("The font ends inside its character map.");
        }

        return ((long)font[at] << 24) | ((long)font[at + 1] << 16) | ((long)font[at + 2] << 8) | font[at + 3];
    }
}
