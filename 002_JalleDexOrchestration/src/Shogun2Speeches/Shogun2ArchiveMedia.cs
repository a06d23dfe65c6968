/*
 * Parses two kinds of archive entry: localisation tables, from which it copies captions for
 * requested keys, and raw MP3 data, whose playing time it sums frame by frame. Both methods
 * require that parsing consume exactly the whole input, and throw InvalidDataException otherwise.
 */
using System.Buffers.Binary;
using System.Text;

namespace JalleDex.Orchestration.Shogun2Speeches;

static class Shogun2ArchiveMedia
{
    /// <summary>
    /// Little-endian UTF-16 without a byte order mark, which throws on invalid byte sequences
    /// instead of substituting characters.
    /// </summary>
    static readonly Encoding Utf16 = new UnicodeEncoding(false, false, true);
    /// <summary>
    /// MPEG-1 Layer III bitrates in kbps, indexed by the four-bit bitrate field of the frame
    /// header.
    /// </summary>
    static readonly int[] Bitrates =
        [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    static readonly int[] SampleRates = [44100, 48000, 32000];
    const int MaxCaptionCharacters = 4096;

    internal static void AddCaptions(byte[] data, HashSet<string> keys,
        Dictionary<string, string> captions)
    {
        using var reader = new BinaryReader(new MemoryStream(data));
        if (!reader.ReadBytes(6).AsSpan().SequenceEqual<byte>(
                [0xff, 0xfe, 0x4c, 0x4f, 0x43, 0]) || reader.ReadInt32() != 1)
            throw new InvalidDataException("Expected a version 1 Shogun 2 localisation table.");
        var rows = reader.ReadUInt32();
        // The header is 14 fixed bytes, and each row needs at least five bytes (two 2-byte length
        // prefixes plus one trailing byte), which bounds the row count before the loop.
        if (rows > (data.Length - 14) / 5) throw new InvalidDataException(
            "Impossible Shogun 2 localisation row count.");
        for (var i = 0; i < rows; i++)
        {
            var key = ReadString(reader);
            var value = ReadString(reader);
            _ = reader.ReadByte();
            if (keys.Contains(key) && !string.IsNullOrWhiteSpace(value))
            {
                if (value.Length > MaxCaptionCharacters || value.Contains('\0'))
                    throw new InvalidDataException($"Invalid Shogun 2 subtitle for {key}.");
                // A later row with the same key replaces the earlier value, including across calls
                // that share the dictionary.
                captions[key] = value;
            }
        }
        if (reader.BaseStream.Position != data.Length)
            throw new InvalidDataException("Incorrect Shogun 2 localisation length.");
    }

    internal static double Seconds(ReadOnlySpan<byte> audio)
    {
        var end = audio.Length;
        // A trailing 128-byte ID3v1 block starting with TAG is left out of the frame walk.
        if (end >= 128 && audio[^128..][..3].SequenceEqual("TAG"u8)) end -= 128;
        var offset = 0;
        var seconds = 0.0;
        while (offset <= end - 4)
        {
            var header = BinaryPrimitives.ReadUInt32BigEndian(audio[offset..]);
            var bitrate = (int)(header >> 12 & 0xf);
            var sampleIndex = (int)(header >> 10 & 3);
            var padding = (int)(header >> 9 & 1);
            if ((header & 0xfffe_0000) != 0xfffa_0000 || bitrate is 0 or 15 ||
                sampleIndex is 3)
                throw new InvalidDataException("Expected a raw MPEG-1 Layer III audio frame.");
            // Example: bitrate index 9 (128 kbps) at 44100 Hz gives 144000 * 128 / 44100 = 417
            // bytes, plus one if padded; each frame adds 1152 samples of time.
            var frame = 144000 * Bitrates[bitrate] / SampleRates[sampleIndex] + padding;
            offset += frame;
            seconds += 1152d / SampleRates[sampleIndex];
        }
        // Empty input passes the length test but has zero seconds, so it also throws.
        if (offset != end || seconds <= 0)
            throw new InvalidDataException("Incomplete MP3 audio frame.");
        return Math.Round(seconds, 3);
    }

    static string ReadString(BinaryReader reader)
    {
        // The prefix counts UTF-16 code units, so the byte length is twice that value.
        var length = reader.ReadUInt16() * 2;
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new InvalidDataException("Truncated Shogun 2 localisation string.");
        return Utf16.GetString(bytes);
    }
}
