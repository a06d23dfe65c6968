/*
 * Converts DDS texture files to and from a flat, row-major RGBA byte array held by DdsImage.
 * Decode validates the fixed 128-byte preamble (magic plus 124-byte header), picks DXT1, DXT5 or
 * uncompressed mask-based decoding from the pixel-format flags, and fills a freshly allocated RGBA
 * buffer. Block formats are decoded 4x4 tile by tile into that shared buffer, while uncompressed
 * data is unpacked pixel by pixel through per-channel bit masks. Encoding always produces a
 * single-mip 32-bit BGRA file whose header fields are written at fixed offsets.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;

namespace JalleDex.Orchestration;

/// <summary>A decoded, non-premultiplied RGBA image. Pixels are stored left-to-right then top-to-bottom.</summary>
public sealed class DdsImage
{
    /// <summary>
    /// Validates dimensions through the same byte-count rule the codec uses, so an image of 64x32
    /// must receive exactly 64*32*4 = 8192 bytes or construction fails.
    /// </summary>
    public DdsImage(int width, int height, byte[] rgbaPixels)
    {
        ArgumentNullException.ThrowIfNull(rgbaPixels);

        int expectedByteCount = DdsCodec.GetRgbaByteCount(width, height, nameof(width), nameof(height));
        if (rgbaPixels.Length != expectedByteCount)
            throw new ArgumentException(
                $"An {width}x{height} RGBA image requires {expectedByteCount} bytes, not {rgbaPixels.Length}.",
                nameof(rgbaPixels));

        Width = width;
        Height = height;
        // The caller's array reference is stored as given, so later writes to that array show
        // through RgbaPixels.
        RgbaPixels = rgbaPixels;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] RgbaPixels { get; }
}

/// <summary>Deterministic codec for the DDS layouts needed by CK3 and Bannerlord heraldry textures.</summary>
public static partial class DdsCodec
{
    private const uint DdsMagic = 0x20534444; // "DDS "
    private const uint HeaderSize = 124;
    private const uint PixelFormatSize = 32;
    private const uint DdsdCaps = 0x00000001;
    private const uint DdsdHeight = 0x00000002;
    private const uint DdsdWidth = 0x00000004;
    private const uint DdsdPitch = 0x00000008;
    private const uint DdsdPixelFormat = 0x00001000;
    private const uint DdsdMipmapCount = 0x00020000;
    private const uint DdpfAlphaPixels = 0x00000001;
    private const uint DdpfFourCc = 0x00000004;
    private const uint DdpfRgb = 0x00000040;
    private const uint DdsCapsTexture = 0x00001000;
    private const uint FourCcDxt1 = 0x31545844; // "DXT1"
    private const uint FourCcDxt5 = 0x35545844; // "DXT5"
    private const uint FourCcDx10 = 0x30315844; // "DX10"
    /// <summary>
    /// Pixel data starts at byte 128: the 4-byte magic followed by the 124-byte header; every
    /// header offset used below counts from the start of the file, magic included.
    /// </summary>
    private const int DataOffset = (int)(sizeof(uint) + HeaderSize);

    public static DdsImage ReadFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Decode(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Throws InvalidDataException for malformed or truncated input and NotSupportedException for
    /// well-formed layouts the codec cannot decode; the header checks run before any pixel bytes
    /// are touched.
    /// </summary>
    public static DdsImage Decode(ReadOnlySpan<byte> ddsBytes)
    {
        // Checks all 128 header bytes up front so every fixed-offset ReadUInt32 below stays inside
        // the span.
        EnsureAvailable(ddsBytes, 0, DataOffset, "DDS header");
        if (ReadUInt32(ddsBytes, 0) != DdsMagic)
            throw new InvalidDataException("The input does not begin with the DDS magic value.");
        if (ReadUInt32(ddsBytes, 4) != HeaderSize)
            throw new InvalidDataException("The DDS header is not the required 124 bytes.");

        // Offset 76 is the first field of the embedded pixel-format block, which must declare its
        // own 32-byte size.
        uint pixelFormatSize = ReadUInt32(ddsBytes, 76);
        if (pixelFormatSize != PixelFormatSize)
            throw new InvalidDataException("The DDS pixel-format header is not the required 32 bytes.");

        int height = ReadDimension(ddsBytes, 12, "height");
        int width = ReadDimension(ddsBytes, 16, "width");
        uint pixelFormatFlags = ReadUInt32(ddsBytes, 80);

        DdsEncoding encoding;
        // The FourCC flag is tested first, so a header that sets both FourCC and RGB flags is
        // treated as block-compressed.
        if ((pixelFormatFlags & DdpfFourCc) != 0)
        {
            uint fourCc = ReadUInt32(ddsBytes, 84);
            encoding = fourCc switch
            {
                FourCcDxt1 => DdsEncoding.Bc1,
                FourCcDxt5 => DdsEncoding.Bc3,
                FourCcDx10 => throw new NotSupportedException("DX10-extended DDS files are not supported by the CK3 heraldry codec."),
                _ => throw new NotSupportedException($"DDS FourCC '{FormatFourCc(fourCc)}' is not supported.")
            };
        }
        else if ((pixelFormatFlags & DdpfRgb) != 0)
        {
            encoding = DdsEncoding.Uncompressed;
        }
        else
        {
            throw new NotSupportedException(
                $"DDS pixel-format flags 0x{pixelFormatFlags:x8} do not describe RGB(A), DXT1, or DXT5 data.");
        }

        // Skips zero-filling; the bytes hold no defined value until the decoder chosen below
        // writes the pixels.
        byte[] rgbaPixels = GC.AllocateUninitializedArray<byte>(GetDecodedByteCount(width, height));
        switch (encoding)
        {
            case DdsEncoding.Bc1:
                DecodeBlocks(ddsBytes, width, height, rgbaPixels, blockBytes: 8, isBc3: false);
                break;
            case DdsEncoding.Bc3:
                DecodeBlocks(ddsBytes, width, height, rgbaPixels, blockBytes: 16, isBc3: true);
                break;
            case DdsEncoding.Uncompressed:
                DecodeUncompressed(ddsBytes, width, height, rgbaPixels);
                break;
            default:
                throw new InvalidOperationException($"Unexpected DDS encoding {encoding}.");
        }
        return new DdsImage(width, height, rgbaPixels);
    }

    /// <summary>Creates a conventional 32-bit uncompressed B8G8R8A8 DDS image.</summary>
    public static byte[] EncodeRgba32(DdsImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return EncodeRgba32(image.Width, image.Height, image.RgbaPixels);
    }

    /// <summary>Creates a conventional 32-bit uncompressed B8G8R8A8 DDS image.</summary>
    public static byte[] EncodeRgba32(int width, int height, ReadOnlySpan<byte> rgbaPixels)
    {
        // The source must be exactly width*height*4 bytes in R, G, B, A order; the shared size
        // rule also rejects non-positive dimensions.
        int sourceByteCount = GetRgbaByteCount(width, height, nameof(width), nameof(height));
        if (rgbaPixels.Length != sourceByteCount)
            throw new ArgumentException(
                $"An {width}x{height} RGBA image requires {sourceByteCount} bytes, not {rgbaPixels.Length}.",
                nameof(rgbaPixels));

        // Guards the header-plus-pixels total, since sourceByteCount alone may fit in an int while
        // adding 128 bytes would not.
        if (sourceByteCount > int.MaxValue - DataOffset)
            throw new ArgumentOutOfRangeException(nameof(rgbaPixels), "The encoded DDS would be too large for a managed byte array.");

        byte[] dds = new byte[DataOffset + sourceByteCount];
        // Declares the pitch and mipmap-count fields as valid so readers honour the pitch at
        // offset 20 and the count of 1 at offset 28.
        const uint flags = DdsdCaps | DdsdHeight | DdsdWidth | DdsdPitch | DdsdPixelFormat | DdsdMipmapCount;
        WriteUInt32(dds, 0, DdsMagic);
        WriteUInt32(dds, 4, HeaderSize);
        WriteUInt32(dds, 8, flags);
        WriteUInt32(dds, 12, checked((uint)height));
        WriteUInt32(dds, 16, checked((uint)width));
        // Rows are tightly packed at 4 bytes per pixel; this cannot overflow because
        // width*height*4 was already bounded.
        WriteUInt32(dds, 20, checked((uint)(width * 4)));
        WriteUInt32(dds, 28, 1);

        WriteUInt32(dds, 76, PixelFormatSize);
        // Offsets 88 to 104 hold the bit count and the red, green, blue and alpha masks, which
        // together describe bytes stored as B, G, R, A.
        WriteUInt32(dds, 80, DdpfAlphaPixels | DdpfRgb);
        WriteUInt32(dds, 88, PixelFormatSize);
        WriteUInt32(dds, 92, 0x00ff0000); // Red mask for little-endian B8G8R8A8.
        WriteUInt32(dds, 96, 0x0000ff00);
        WriteUInt32(dds, 100, 0x000000ff);
        WriteUInt32(dds, 104, 0xff000000);
        WriteUInt32(dds, 108, DdsCapsTexture);

        Span<byte> imageData = dds.AsSpan(DataOffset);
        // Swaps red and blue in each 4-byte pixel; green and alpha keep their positions.
        for (int sourceOffset = 0; sourceOffset < rgbaPixels.Length; sourceOffset += 4)
        {
            imageData[sourceOffset] = rgbaPixels[sourceOffset + 2];        // blue
            imageData[sourceOffset + 1] = rgbaPixels[sourceOffset + 1];    // green
            imageData[sourceOffset + 2] = rgbaPixels[sourceOffset];        // red
            imageData[sourceOffset + 3] = rgbaPixels[sourceOffset + 3];    // alpha
        }

        return dds;
    }

    public static void WriteRgba32File(string path, DdsImage image)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        File.WriteAllBytes(path, EncodeRgba32(image));
    }

    public static void WriteRgba32File(string path, int width, int height, ReadOnlySpan<byte> rgbaPixels)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        File.WriteAllBytes(path, EncodeRgba32(width, height, rgbaPixels));
    }

    /// <summary>
    /// Shared by DdsImage and the encoder so both apply one size limit; parameter names are passed
    /// in so exceptions point at the caller's own arguments.
    /// </summary>
    internal static int GetRgbaByteCount(int width, int height, string widthParameterName, string heightParameterName)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(widthParameterName, "Image width must be positive.");
        if (height <= 0) throw new ArgumentOutOfRangeException(heightParameterName, "Image height must be positive.");

        long pixels = (long)width * height;
        // The pixel count is computed as long and capped at int.MaxValue/4 (536,870,911 pixels) so
        // that multiplying by 4 still fits an int.
        if (pixels > int.MaxValue / 4)
            throw new ArgumentOutOfRangeException(widthParameterName, "The image is too large for a managed RGBA buffer.");
        return (int)(pixels * 4);
    }

    /// <summary>
    /// Same limit as GetRgbaByteCount but reports InvalidDataException, because here the dimensions
    /// come from file data rather than from arguments.
    /// </summary>
    private static int GetDecodedByteCount(int width, int height)
    {
        long pixels = (long)width * height;
        if (pixels > int.MaxValue / 4)
            throw new InvalidDataException("The DDS dimensions require an RGBA buffer larger than .NET supports.");
        return (int)(pixels * 4);
    }

    private static int ReadDimension(ReadOnlySpan<byte> bytes, int offset, string name)
    {
        uint value = ReadUInt32(bytes, offset);
        // Values above int.MaxValue are rejected so the checked cast below never throws.
        if (value == 0 || value > int.MaxValue)
            throw new InvalidDataException($"The DDS {name} must be between 1 and {int.MaxValue}.");
        return checked((int)value);
    }

    private static void DecodeBlocks(ReadOnlySpan<byte> ddsBytes, int width, int height,
        Span<byte> rgbaPixels, int blockBytes, bool isBc3)
    {
        // Dimensions round up to whole 4x4 blocks: a 5x3 image needs 2 blocks per row and 1 block
        // row, so DXT1 data must hold 2*1*8 = 16 bytes.
        int blocksPerRow = (width + 3) / 4;
        int blockRows = (height + 3) / 4;
        // Computed as long and checked against the input before the loops, so no slice inside the
        // loops can run past the data.
        long compressedByteCount = (long)blocksPerRow * blockRows * blockBytes;
        EnsureAvailable(ddsBytes, DataOffset, compressedByteCount, isBc3 ? "DXT5 pixels" : "DXT1 pixels");

        for (int blockY = 0; blockY < blockRows; blockY++)
        {
            for (int blockX = 0; blockX < blocksPerRow; blockX++)
            {
                // Blocks are stored row by row, left to right, directly after the header.
                int blockOffset = (blockY * blocksPerRow + blockX) * blockBytes;
                ReadOnlySpan<byte> block = ddsBytes.Slice(DataOffset + blockOffset, blockBytes);
                if (isBc3) DecodeBc3Block(block, blockX, blockY, width, height, rgbaPixels);
                else DecodeBc1Block(block, blockX, blockY, width, height, rgbaPixels);
            }
        }
    }

    private static void DecodeBc1Block(ReadOnlySpan<byte> block, int blockX, int blockY,
        int width, int height, Span<byte> rgbaPixels)
    {
        // Bytes 0-3 hold two RGB565 endpoint colours and bytes 4-7 hold sixteen 2-bit palette
        // indices.
        Span<Rgba> palette = stackalloc Rgba[4];
        ushort color0 = BinaryPrimitives.ReadUInt16LittleEndian(block);
        ushort color1 = BinaryPrimitives.ReadUInt16LittleEndian(block[2..]);
        BuildColorPalette(color0, color1, allowTransparentEntry: true, palette);
        uint colorIndices = BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
        // An empty alpha palette tells WriteBlock to take alpha from the colour palette entry
        // itself.
        WriteBlock(blockX, blockY, width, height, rgbaPixels, palette, colorIndices,
            ReadOnlySpan<byte>.Empty, alphaIndices: 0);
    }

    private static void WriteBlock(int blockX, int blockY, int width, int height, Span<byte> rgbaPixels,
        ReadOnlySpan<Rgba> colorPalette, uint colorIndices, ReadOnlySpan<byte> alphaPalette, ulong alphaIndices)
    {
        for (int index = 0; index < 16; index++)
        {
            // Index n addresses column n&3 and row n>>2 of the tile; for example, index 6 in block
            // (1,0) lands on pixel (6,1).
            int x = blockX * 4 + (index & 3);
            int y = blockY * 4 + (index >> 2);
            // Edge blocks of images whose size is not a multiple of 4 carry padding texels, which
            // are dropped here rather than written out of bounds.
            if (x >= width || y >= height) continue;

            // Each texel uses two bits of colorIndices, lowest bits first; texel 6 reads bits
            // 12-13.
            int colorIndex = (int)((colorIndices >> (index * 2)) & 3);
            Rgba color = colorPalette[colorIndex];
            byte alpha = alphaPalette.IsEmpty
                ? color.Alpha
                : alphaPalette[(int)((alphaIndices >> (index * 3)) & 7)];
            int destination = (y * width + x) * 4;
            rgbaPixels[destination] = color.Red;
            rgbaPixels[destination + 1] = color.Green;
            rgbaPixels[destination + 2] = color.Blue;
            rgbaPixels[destination + 3] = alpha;
        }
    }

    /// <summary>
    /// When color0 is not greater than color1 and the transparent entry is allowed, the block is in
    /// three-colour mode: entry 2 is the midpoint and entry 3 is transparent black; otherwise
    /// entries 2 and 3 sit at one third and two thirds between the endpoints.
    /// </summary>
    private static void BuildColorPalette(ushort color0, ushort color1, bool allowTransparentEntry, Span<Rgba> palette)
    {
        palette[0] = ExpandRgb565(color0);
        palette[1] = ExpandRgb565(color1);
        if (allowTransparentEntry && color0 <= color1)
        {
            palette[2] = Interpolate(palette[0], palette[1], 1, 1, 2);
            // default(Rgba) zeroes all four channels, so this entry is black with zero alpha.
            palette[3] = default; // Explicit zero alpha.
        }
        else
        {
            palette[2] = Interpolate(palette[0], palette[1], 2, 1, 3);
            palette[3] = Interpolate(palette[0], palette[1], 1, 2, 3);
        }
    }

    /// <summary>
    /// Fills an 8-entry alpha palette whose first two entries are the endpoints.
    /// </summary>
    private static void BuildAlphaPalette(byte alpha0, byte alpha1, Span<byte> palette)
    {
        palette[0] = alpha0;
        palette[1] = alpha1;
        // With alpha0 > alpha1 the six extra entries are evenly spaced sevenths: 255 and 0 give
        // 218 for entry 2, as 6*255/7 truncates.
        if (alpha0 > alpha1)
        {
            for (int step = 1; step <= 6; step++)
                palette[step + 1] = (byte)(((7 - step) * alpha0 + step * alpha1) / 7);
        }
        else
        {
            // Otherwise only four entries are interpolated in fifths and the last two are fixed at
            // fully transparent and fully opaque; 0 and 200 give 40 for entry 2.
            for (int step = 1; step <= 4; step++)
                palette[step + 1] = (byte)(((5 - step) * alpha0 + step * alpha1) / 5);
            palette[6] = 0;
            palette[7] = 255;
        }
    }

    /// <summary>
    /// Scales 5-bit and 6-bit fields to 0-255 with rounding: red bits 16 give (16*255+15)/31 = 132,
    /// and a full field of 31 or 63 gives 255.
    /// </summary>
    private static Rgba ExpandRgb565(ushort value)
    {
        int redBits = (value >> 11) & 0x1f;
        int greenBits = (value >> 5) & 0x3f;
        int blueBits = value & 0x1f;
        return new Rgba(
            (byte)((redBits * 255 + 15) / 31),
            (byte)((greenBits * 255 + 31) / 63),
            (byte)((blueBits * 255 + 15) / 31),
            255);
    }

    /// <summary>
    /// Weighted average per channel with integer truncation; alpha is always set opaque, so
    /// transparency only comes from the explicit palette entry.
    /// </summary>
    private static Rgba Interpolate(Rgba first, Rgba second, int firstWeight, int secondWeight, int divisor) =>
        new((byte)((first.Red * firstWeight + second.Red * secondWeight) / divisor),
            (byte)((first.Green * firstWeight + second.Green * secondWeight) / divisor),
            (byte)((first.Blue * firstWeight + second.Blue * secondWeight) / divisor),
            255);

    /// <summary>
    /// Supports 16, 24 and 32 bits per pixel with arbitrary contiguous channel masks read from the
    /// header.
    /// </summary>
    private static void DecodeUncompressed(ReadOnlySpan<byte> ddsBytes, int width, int height,
        Span<byte> rgbaPixels)
    {
        uint bitsPerPixel = ReadUInt32(ddsBytes, 88);
        if (bitsPerPixel is not (16 or 24 or 32))
            throw new NotSupportedException($"Uncompressed DDS data with {bitsPerPixel} bits per pixel is not supported.");

        // A 24-bit file gives 3 bytes per pixel, so a width of 10 needs rows of at least 30 bytes.
        int pixelByteCount = checked((int)(bitsPerPixel / 8));
        int minimumRowPitch = checked(width * pixelByteCount);
        uint declaredPitch = ReadUInt32(ddsBytes, 20);
        uint flags = ReadUInt32(ddsBytes, 8);
        // Without the pitch flag rows are assumed tightly packed; with it, a larger declared pitch
        // such as 32 for that 30-byte row is accepted and the extra bytes per row are skipped.
        int rowPitch = minimumRowPitch;
        if ((flags & DdsdPitch) != 0)
        {
            if (declaredPitch == 0) throw new InvalidDataException("The DDS declares row-pitched pixels but has a zero row pitch.");
            if (declaredPitch > int.MaxValue) throw new InvalidDataException("The DDS row pitch is too large.");
            if (declaredPitch < minimumRowPitch)
                throw new InvalidDataException($"The DDS row pitch {declaredPitch} is smaller than the required {minimumRowPitch} bytes.");
            rowPitch = (int)declaredPitch;
        }
        // Checking rowPitch*height up front also keeps y*rowPitch in the loop below from exceeding
        // the input length.
        EnsureAvailable(ddsBytes, DataOffset, (long)rowPitch * height, "uncompressed pixels");

        uint redMask = ReadUInt32(ddsBytes, 92);
        uint greenMask = ReadUInt32(ddsBytes, 96);
        uint blueMask = ReadUInt32(ddsBytes, 100);
        uint alphaMask = ReadUInt32(ddsBytes, 104);
        ValidateChannelMasks(bitsPerPixel, redMask, greenMask, blueMask, alphaMask);

        for (int y = 0; y < height; y++)
        {
            int rowOffset = DataOffset + y * rowPitch;
            for (int x = 0; x < width; x++)
            {
                int pixelOffset = rowOffset + x * pixelByteCount;
                uint packedPixel = 0;
                // Bytes are combined little-endian, so the first byte of the pixel becomes bits
                // 0-7 of packedPixel.
                for (int byteIndex = 0; byteIndex < pixelByteCount; byteIndex++)
                    packedPixel |= (uint)ddsBytes[pixelOffset + byteIndex] << (byteIndex * 8);

                int destination = (y * width + x) * 4;
                rgbaPixels[destination] = ExtractChannel(packedPixel, redMask);
                rgbaPixels[destination + 1] = ExtractChannel(packedPixel, greenMask);
                rgbaPixels[destination + 2] = ExtractChannel(packedPixel, blueMask);
                // A zero alpha mask means the file carries no alpha, so every pixel is made
                // opaque.
                rgbaPixels[destination + 3] = alphaMask == 0 ? (byte)255 : ExtractChannel(packedPixel, alphaMask);
            }
        }
    }

    /// <summary>
    /// Ensures ExtractChannel gets usable masks: colour masks are non-zero, fit within the pixel
    /// width, do not share bits and each forms one run of set bits.
    /// </summary>
    private static void ValidateChannelMasks(uint bitsPerPixel, uint redMask, uint greenMask, uint blueMask, uint alphaMask)
    {
        if (redMask == 0 || greenMask == 0 || blueMask == 0)
            throw new InvalidDataException("An uncompressed RGB DDS must define red, green, and blue channel masks.");

        // The 32-bit case is special-cased because C# masks an int shift count to 5 bits, so 1 <<
        // 32 would give 1 and produce a zero mask.
        uint availableBits = bitsPerPixel == 32 ? uint.MaxValue : (uint)((1 << (int)bitsPerPixel) - 1);
        if (((redMask | greenMask | blueMask | alphaMask) & ~availableBits) != 0)
            throw new InvalidDataException("A DDS channel mask refers to bits outside the declared pixel size.");
        if ((redMask & greenMask) != 0 || (redMask & blueMask) != 0 || (greenMask & blueMask) != 0 ||
            (alphaMask != 0 && (alphaMask & (redMask | greenMask | blueMask)) != 0))
            throw new InvalidDataException("DDS color-channel masks must not overlap.");
        ValidateContiguousMask(redMask);
        ValidateContiguousMask(greenMask);
        ValidateContiguousMask(blueMask);
        if (alphaMask != 0) ValidateContiguousMask(alphaMask);
    }

    /// <summary>
    /// Shifts the mask down to bit 0 and requires a run of ones: 0x0FF0 becomes 0xFF and passes,
    /// while 0x0F0F gives 0xF0F, and 0xF0F &amp; 0xF10 is non-zero, so it throws.
    /// </summary>
    private static void ValidateContiguousMask(uint mask)
    {
        int shift = CountTrailingZeroes(mask);
        uint normalized = mask >> shift;
        if ((normalized & (normalized + 1)) != 0)
            throw new InvalidDataException($"DDS channel mask 0x{mask:x8} is not contiguous.");
    }

    /// <summary>
    /// Rescales a field of any width to 0-255 rounding to nearest: with mask 0xF800 the shift is 11
    /// and maximum 31, so a field value of 16 yields (16*255+15)/31 = 132.
    /// </summary>
    private static byte ExtractChannel(uint packedPixel, uint mask)
    {
        int shift = CountTrailingZeroes(mask);
        uint maximum = mask >> shift;
        // Round to the nearest available descriptor-level value instead of truncating.
        return (byte)(((((packedPixel & mask) >> shift) * 255UL) + (maximum / 2)) / maximum);
    }

    /// <summary>
    /// Requires a non-zero value; the masks passed here have already been checked to be non-zero.
    /// </summary>
    private static int CountTrailingZeroes(uint value)
    {
        int result = 0;
        while ((value & 1) == 0)
        {
            value >>= 1;
            result++;
        }
        return result;
    }

    /// <summary>
    /// Builds a printable form of a FourCC for error messages, taking the lowest byte as the first
    /// character.
    /// </summary>
    private static string FormatFourCc(uint value)
    {
        Span<char> chars = stackalloc char[4];
        for (int index = 0; index < chars.Length; index++)
        {
            char character = (char)((value >> (index * 8)) & 0xff);
            // Control characters are shown as '?' so the message stays readable.
            chars[index] = char.IsControl(character) ? '?' : character;
        }
        return chars.ToString();
    }

    private static void EnsureAvailable(ReadOnlySpan<byte> bytes, int offset, long requiredByteCount, string description)
    {
        // Compares against the remaining length instead of adding offset and count, so large
        // counts cannot overflow the check.
        if (requiredByteCount < 0 || offset < 0 || offset > bytes.Length || requiredByteCount > bytes.Length - offset)
            throw new InvalidDataException($"The DDS is truncated before its {description} are complete.");
    }

    /// <summary>
    /// DDS fields are little-endian; the slice itself throws if fewer than 4 bytes remain.
    /// </summary>
    private static uint ReadUInt32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, sizeof(uint)));

    private static void WriteUInt32(Span<byte> bytes, int offset, uint value) =>
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(offset, sizeof(uint)), value);

    private readonly record struct Rgba(byte Red, byte Green, byte Blue, byte Alpha);
    /// <summary>
    /// Internal decoding paths chosen from the header: two block-compressed forms and the
    /// mask-based uncompressed form.
    /// </summary>
    private enum DdsEncoding
    {
        Bc1,
        Bc3,
        Uncompressed
    }
}
