using System.Buffers.Binary;

namespace JalleDex.Orchestration;

public static partial class DdsCodec
{
    /// <summary>A DXT5 block: eight bytes of interpolated alpha (two endpoints, then 3-bit indices), then a BC1 colour block that is always four-colour.</summary>
    private static void DecodeBc3Block(ReadOnlySpan<byte> block, int blockX, int blockY,
        int width, int height, Span<byte> rgbaPixels)
    {
        Span<byte> alphaPalette = stackalloc byte[8];
        BuildAlphaPalette(block[0], block[1], alphaPalette);
        ulong alphaIndices = 0;
        for (int at = 0; at < 6; at++)
            alphaIndices |= (ulong)block[2 + at] << (8 * at);
        Span<Rgba> palette = stackalloc Rgba[4];
        ushort color0 = BinaryPrimitives.ReadUInt16LittleEndian(block[8..]);
        ushort color1 = BinaryPrimitives.ReadUInt16LittleEndian(block[10..]);
        BuildColorPalette(color0, color1, allowTransparentEntry: false, palette);
        uint colorIndices = BinaryPrimitives.ReadUInt32LittleEndian(block[12..]);
        WriteBlock(blockX, blockY, width, height, rgbaPixels, palette, colorIndices, alphaPalette, alphaIndices);
    }
}
