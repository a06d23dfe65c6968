/*
 * Decodes one BC7-compressed block of 4x4 texels into 8-bit RGBA, for the modes with one or two
 * subsets. TryDecode looks up the block's mode in Modes and then reads fields through a single
 * Bits cursor: mode marker, partition, rotation, selection, endpoints, p-bits and index sets.
 * Because every field comes from the same cursor, the order of the reads is the bit layout and
 * must not change. Expand widens endpoints to 8 bits, Weight turns indices into weights from 0 to
 * 64, and Interpolate blends each texel's two endpoints.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace JalleDex.Ck3;

public static class Ck3Bc7
{
    /// <summary>The BC7 mode of a block: the position of the lowest set bit of its first byte, or -1 when none is set.</summary>
    public static int ModeOf(ReadOnlySpan<byte> block)
    {
        // Only the first byte is examined. A mode-n block starts with n zero bits and then a one,
        // so a nonzero byte yields 0 to 7, which is always a valid index into the eight Modes.
        byte first = block[0];
        return first != 0 ? BitOperations.TrailingZeroCount(first) : -1;
    }

    /// <summary>
    /// Decodes one 16-byte block into 64 bytes, four (red, green, blue, alpha) per texel, texels row
    /// by row. False for the three-subset modes 0 and 2 and for a block with no mode.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> block, Span<byte> rgba)
    {
        // The block must hold at least 16 bytes, because Bits reads two 8-byte halves. rgba must
        // hold at least 64 bytes.
        int modeNumber = ModeOf(block);
        if (modeNumber < 0 || Modes[modeNumber].Subsets > 2) return false;
        var mode = Modes[modeNumber];
        var bits = new Bits(block);
        // Skips the mode marker: mode n uses n zeros plus the closing one, which is n + 1 bits.
        bits.Take(modeNumber + 1);
        int partition = bits.Take(mode.PartitionBits);
        int rotation = bits.Take(mode.RotationBits);
        int selection = bits.Take(mode.SelectionBits);

        // Endpoints: each channel in turn, two per subset; then the p-bits.
        int ends = mode.Subsets * 2;
        // The reads are channel-major: every endpoint's red, then every green, then every blue.
        // Alpha is read in its own pass, or set to 255 when the mode has no alpha bits.
        var endpoints = new int[ends, 4];
        for (int channel = 0; channel < 3; channel++)
            for (int e = 0; e < ends; e++)
                endpoints[e, channel] = bits.Take(mode.ColourBits);
        for (int e = 0; e < ends; e++)
            endpoints[e, 3] = mode.AlphaBits > 0 ? bits.Take(mode.AlphaBits) : 255;
        var pBits = new int[ends];
        if (mode.EndpointPBits)
            for (int e = 0; e < ends; e++) pBits[e] = bits.Take(1);
        else if (mode.SharedPBits)
            for (int subset = 0; subset < mode.Subsets; subset++) pBits[subset * 2] = pBits[subset * 2 + 1] = bits.Take(1);
        // With p-bits, the p-bit is appended as a new lowest bit before widening. In mode 6, seven
        // colour bits plus the p-bit give exactly 8 bits, so Expand returns them unchanged.
        bool hasP = mode.EndpointPBits || mode.SharedPBits;
        for (int e = 0; e < ends; e++)
        {
            for (int channel = 0; channel < 3; channel++)
                endpoints[e, channel] = hasP
                    ? Expand((endpoints[e, channel] << 1) | pBits[e], mode.ColourBits + 1)
                    : Expand(endpoints[e, channel], mode.ColourBits);
            if (mode.AlphaBits > 0)
                endpoints[e, 3] = hasP
                    ? Expand((endpoints[e, 3] << 1) | pBits[e], mode.AlphaBits + 1)
                    : Expand(endpoints[e, 3], mode.AlphaBits);
        }

        // The anchor texel of each subset carries one index bit fewer.
        int secondAnchor = mode.Subsets == 2 ? SecondAnchor[partition] : -1;
        // Texel 0 is always the first subset's anchor. For two subsets, SecondAnchor names the
        // other anchor; for one subset, -1 matches no texel.
        var primary = new int[16];
        for (int texel = 0; texel < 16; texel++)
            primary[texel] = bits.Take(mode.IndexBits - (texel == 0 || texel == secondAnchor ? 1 : 0));
        // The second index set is read only when SecondIndexBits is nonzero, and only its texel 0
        // is one bit shorter.
        var secondary = new int[16];
        if (mode.SecondIndexBits > 0)
            for (int texel = 0; texel < 16; texel++)
                secondary[texel] = bits.Take(mode.SecondIndexBits - (texel == 0 ? 1 : 0));

        Span<int> texelColour = stackalloc int[4];
        for (int texel = 0; texel < 16; texel++)
        {
            // Bit number texel of the partition's 16-bit mask puts this texel in subset 0 or 1.
            int subset = mode.Subsets == 2 ? (TwoSubsets[partition] >> texel) & 1 : 0;
            int e0 = subset * 2, e1 = e0 + 1;
            int colourWeight, alphaWeight;
            // Selection decides which index set drives colour and which drives alpha. With a
            // single index set, both use it.
            if (mode.SecondIndexBits == 0)
                colourWeight = alphaWeight = Weight(mode.IndexBits, primary[texel]);
            else if (selection == 0)
            {
                colourWeight = Weight(mode.IndexBits, primary[texel]);
                alphaWeight = Weight(mode.SecondIndexBits, secondary[texel]);
            }
            else
            {
                colourWeight = Weight(mode.SecondIndexBits, secondary[texel]);
                alphaWeight = Weight(mode.IndexBits, primary[texel]);
            }
            for (int channel = 0; channel < 3; channel++)
                texelColour[channel] = Interpolate(endpoints[e0, channel], endpoints[e1, channel], colourWeight);
            texelColour[3] = mode.AlphaBits > 0 ? Interpolate(endpoints[e0, 3], endpoints[e1, 3], alphaWeight) : 255;
            // Rotation swaps alpha with red, green or blue.
            if (rotation > 0)
                (texelColour[rotation - 1], texelColour[3]) = (texelColour[3], texelColour[rotation - 1]);
            // Expand and Interpolate both stay within 0 to 255, so the byte cast never truncates.
            for (int channel = 0; channel < 4; channel++)
                rgba[texel * 4 + channel] = (byte)texelColour[channel];
        }
        return true;
    }

    /// <summary>
    /// Any bit count other than 2 or 3 uses the 4-bit table.
    /// </summary>
    static int Weight(int bits, int index) => bits switch
    {
        2 => Weights2[index],
        3 => Weights3[index],
        _ => Weights4[index]
    };

    /// <summary>
    /// Blends with a weight out of 64 and rounds. For example, endpoints 0 and 255 at weight 21
    /// give (21*255 + 32) &gt;&gt; 6 = 84.
    /// </summary>
    static int Interpolate(int e0, int e1, int weight) => ((64 - weight) * e0 + weight * e1 + 32) >> 6;

    /// <summary>
    /// Shifts the value to the top of 8 bits and repeats its top bits below. A 5-bit 16 becomes 128
    /// | 4 = 132, and a 5-bit 31 becomes 255.
    /// </summary>
    static int Expand(int value, int bits)
    {
        value <<= 8 - bits;
        return value | (value >> bits);
    }

    /// <summary>
    /// Indexed by the 6-bit partition number; bit t of an entry gives texel t's subset.
    /// </summary>
    static readonly ushort[] TwoSubsets =
    {
        52428, 34952, 61166, 60616, 51328, 65260, 65224, 60544, 51200, 65516, 65152, 59392, 65512, 65280, 65520, 61440,
        63248, 142, 28928, 2254, 140, 29456, 12544, 36046, 2188, 12560, 26214, 13932, 6120, 4080, 29070, 14748,
        43690, 61680, 23130, 13260, 15420, 21930, 38550, 42330, 29646, 5064, 12876, 15324, 27030, 49980, 39270, 1632,
        626, 1252, 20032, 10016, 51510, 37740, 14790, 25500, 37686, 40134, 33150, 59160, 52464, 4044, 30532, 60962
    };

    static readonly byte[] SecondAnchor =
    {
        15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15,
        15, 2, 8, 2, 2, 8, 8, 15, 2, 8, 2, 2, 8, 8, 2, 2,
        15, 15, 6, 8, 2, 8, 15, 15, 2, 8, 2, 2, 2, 15, 15, 6,
        6, 2, 6, 8, 15, 15, 2, 2, 15, 15, 15, 15, 15, 2, 2, 15
    };

    static readonly byte[] Weights2 = { 0, 21, 43, 64 };
    static readonly byte[] Weights3 = { 0, 9, 18, 27, 37, 46, 55, 64 };
    static readonly byte[] Weights4 = { 0, 4, 9, 13, 17, 21, 26, 30, 34, 38, 43, 47, 51, 55, 60, 64 };

    /// <summary>
    /// Indexed by mode number. The entries for modes 0 and 2 are refused before they are used.
    /// </summary>
    static readonly Mode[] Modes =
    {
        new(3, 4, 0, 0, 4, 0, true, false, 3, 0),
        new(2, 6, 0, 0, 6, 0, false, true, 3, 0),
        new(3, 6, 0, 0, 5, 0, false, false, 2, 0),
        new(2, 6, 0, 0, 7, 0, true, false, 2, 0),
        new(1, 0, 2, 1, 5, 6, false, false, 2, 3),
        new(1, 0, 2, 0, 7, 8, false, false, 2, 2),
        new(1, 0, 0, 0, 7, 7, true, false, 4, 0),
        new(2, 6, 0, 0, 5, 5, true, false, 2, 0)
    };

    readonly record struct Mode(
        int Subsets,
        int PartitionBits,
        int RotationBits,
        int SelectionBits,
        int ColourBits,
        int AlphaBits,
        bool EndpointPBits,
        bool SharedPBits,
        int IndexBits,
        int SecondIndexBits);

    /// <summary>Reads the 128 bits of a block from the lowest bit upwards.</summary>
    ref struct Bits
    {
        readonly ulong _low;
        readonly ulong _high;
        int _at;

        public Bits(ReadOnlySpan<byte> block)
        {
            _low = BinaryPrimitives.ReadUInt64LittleEndian(block.Slice(0, 8));
            _high = BinaryPrimitives.ReadUInt64LittleEndian(block.Slice(8, 8));
            _at = 0;
        }

        /// <summary>
        /// Returns the next count bits in the low bits of the result and advances. A read at or
        /// past bit 64 uses the high half, and a read inside the low half uses the low half alone.
        /// A read across the boundary joins both: at bit 60, a count of 8 takes four bits from each
        /// half.
        /// </summary>
        public int Take(int count)
        {
            if (count == 0) return 0;
            ulong value = _at >= 64
                ? _high >> (_at - 64)
                : _at + count <= 64
                    ? _low >> _at
                    : (_low >> _at) | (_high << (64 - _at));
            _at += count;
            return (int)(value & ((1UL << count) - 1));
        }
    }
}
