using System.Text;

namespace JalleDex.Orchestration.MedievalSpeeches;

/// <summary>Thrown when a Medieval II file does not have the layout its reader expects.</summary>
public sealed class MedievalIIFormatException : Exception
{
    public MedievalIIFormatException(string message)
        : base(message) { }
}

/// <summary><c>*.strings.bin</c>: a magic word, a table of UTF-16 key and value pairs, and optionally a
/// second table that holds keys alone. Every string is a 16-bit length in characters, then its text.</summary>
public static class MedievalIIStrings
{
    public sealed record Table(
        IReadOnlyList<KeyValuePair<string, string>> Text,
        IReadOnlyList<string> IndexKeys);

    public static Table Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length < 8)
        {
            throw new MedievalIIFormatException("A .strings.bin is at least a magic word and a count.");
        }
        // The first four bytes are the magic word, which is skipped without being compared.
        var at = 4;

        var text = new List<KeyValuePair<string, string>>();
        {
            var count = Count(bytes, ref at, "the text table's count");
            for (var i = 0; i < count; i++)
            {
                var key = Utf16(bytes, ref at, "a key");
                var value = Utf16(bytes, ref at, "a value");
                text.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        var index = new List<string>();
        // The key-only table is read only when bytes remain after the text table.
        if (at < bytes.Length)
        {
            var count = Count(bytes, ref at, "the index table's count");
            for (var i = 0; i < count; i++)
            {
                index.Add(Utf16(bytes, ref at, "an index key"));
            }
        }

        // Leftover bytes mean a table was misread, so they are rejected rather than ignored.
        if (at != bytes.Length)
        {
            throw new MedievalIIFormatException(
                $"A .strings.bin was read to byte {at} of {bytes.Length}: the layout is not what this reader expects.");
        }
        return new Table(text, index);
    }

    private static int Count(byte[] bytes, ref int at, string what)
    {
        if (at + 4 > bytes.Length)
        {
            throw new MedievalIIFormatException("A .strings.bin ends before " + what + ".");
        }
        var count = BitConverter.ToUInt32(bytes, at);
        at += 4;
        // Every entry needs at least its two-byte length, so a count above half the remaining
        // bytes cannot be real. With 2 bytes left after the count, at most 1 entry is allowed.
        if (count > (uint)(bytes.Length - at) / 2)
        {
            throw new MedievalIIFormatException($"A .strings.bin claims {count} entries, which its {bytes.Length} bytes cannot hold.");
        }
        return (int)count;
    }

    private static string Utf16(byte[] bytes, ref int at, string what)
    {
        if (at + 2 > bytes.Length)
        {
            throw new MedievalIIFormatException("A .strings.bin ends before the length of " + what + ".");
        }
        var length = BitConverter.ToUInt16(bytes, at);
        at += 2;
        // The length counts UTF-16 code units of two bytes each, which Encoding.Unicode reads
        // little-endian.
        if (at + length * 2 > bytes.Length)
        {
            throw new MedievalIIFormatException("A .strings.bin ends inside " + what + ".");
        }
        var text = Encoding.Unicode.GetString(bytes, at, length * 2);
        at += length * 2;
        return text;
    }
}

/// <summary>One sound of <c>sounds/SND.PACK</c> and the <c>sounds/*.dat</c> it points into. The index is a
/// 24-byte header, then for every sound a 24-byte record followed by its NUL-terminated ASCII name and three
/// bytes of padding. The .dat is the audio alone, packed back to back.</summary>
public sealed record MedievalIISound(string Path, long Begin, long Size, bool IsMp3)
{
    /// <summary>The file's own name, without its folders or its extension.</summary>
    public string Key
    {
        get
        {
            var name = this.Path.Replace('\\', '/');
            var slash = name.LastIndexOf('/');
            name = slash < 0 ? name : name[(slash + 1)..];
            var dot = name.LastIndexOf('.');
            // dot > 0 keeps a name that merely starts with a dot whole. For example,
            // "sounds\\a.b.mp3" gives "a.b".
            return dot > 0 ? name[..dot] : name;
        }
    }
}

public static class MedievalIISounds
{
    private const int Mp3Control = 13;

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SND.PACK");

    /// <summary>The index of <c>sounds/SND.PACK</c>. Sounds whose record's control word is 13 are
    /// <c>.mp3</c>; every other is not.</summary>
    public static IReadOnlyList<MedievalIISound> ReadIndex(byte[] index)
    {
        ArgumentNullException.ThrowIfNull(index);
        if (index.Length < 24 || !index.Take(Magic.Length).SequenceEqual(Magic))
        {
            throw new MedievalIIFormatException("That is not a SND.PACK sound index.");
        }
        var count = BitConverter.ToUInt32(index, 12);
        // Each record needs 24 bytes plus at least a NUL, so a count above length / 25 cannot fit.
        // This bound also caps the list capacity allocated below.
        if (count > (uint)index.Length / 25)
        {
            throw new MedievalIIFormatException($"A sound index claims {count} files, which its {index.Length} bytes cannot hold.");
        }

        var at = 24;
        var sounds = new List<MedievalIISound>((int)count);
        for (var i = 0u; i < count; i++)
        {
            if (at + 24 > index.Length)
            {
                throw new MedievalIIFormatException($"A sound index ends inside record {i} of {count}.");
            }
            var begin = BitConverter.ToUInt32(index, at);
            var size = BitConverter.ToUInt32(index, at + 4);
            var control = BitConverter.ToUInt32(index, at + 20);
            at += 24;
            var end = Array.IndexOf(index, (byte)0, at);
            if (end < 0)
            {
                throw new MedievalIIFormatException($"A sound index record {i} has no terminated name.");
            }
            var path = Encoding.ASCII.GetString(index, at, end - at);
            // This skips the NUL and the three padding bytes. If that passes the end, the next
            // record's length check throws.
            at = end + 1 + 3;
            sounds.Add(new MedievalIISound(path, begin, size, IsMp3: control == Mp3Control));
        }
        return sounds;
    }

    /// <summary>Checks that every payload lies inside the .dat and that the payloads follow one another
    /// without gaps.</summary>
    public static void CheckAgainst(IReadOnlyList<MedievalIISound> sounds, long dataLength)
    {
        ArgumentNullException.ThrowIfNull(sounds);
        for (var i = 0; i < sounds.Count; i++)
        {
            // Begin and Size come from unsigned 32-bit fields, so their sum cannot overflow a
            // long.
            if (sounds[i].Begin < 0 || sounds[i].Size < 0 || sounds[i].Begin + sounds[i].Size > dataLength)
            {
                throw new MedievalIIFormatException(
                    $"Sound {sounds[i].Path} falls outside its .dat ({sounds[i].Begin}+{sounds[i].Size} of {dataLength}).");
            }
            // Payloads are compared in index order, so both a gap and an overlap between
            // neighbours throw. The first payload need not start at 0, and bytes after the last
            // one are not checked.
            if (i + 1 < sounds.Count && sounds[i].Begin + sounds[i].Size != sounds[i + 1].Begin)
            {
                throw new MedievalIIFormatException(
                    "Sound payloads are not contiguous at " + sounds[i].Path + ": the index is not being read correctly.");
            }
        }
    }

    /// <summary>Whether a payload opens as audio: with an ID3 tag, a RIFF header or an MPEG frame sync.</summary>
    public static bool LooksLikeAudio(byte[] payload)
    {
        if (payload is null || payload.Length < 4)
        {
            return false;
        }
        if (payload[0] == 'I' && payload[1] == 'D' && payload[2] == '3')
        {
            return true;
        }
        if (payload[0] == 'R' && payload[1] == 'I' && payload[2] == 'F' && payload[3] == 'F')
        {
            return true;
        }
        // This tests the eleven set bits of the MPEG frame sync: all of byte 0 and the top three
        // of byte 1.
        return payload[0] == 0xFF && (payload[1] & 0b1110_0000) == 0b1110_0000;
    }
}

/// <summary>Frame tables for MPEG audio.</summary>
public static partial class Mp3Length
{
    /// <summary>Layer III bitrates in kbit/s, by MPEG version (1, then 2 and 2.5) and the header's bitrate
    /// index; 0 marks the free and the reserved index.</summary>
    private static readonly int[,] Bitrates =
    {
        { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 },
        { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 },
    };

    /// <summary>Sample rates in Hz, by MPEG version (1, 2, 2.5) and the header's sample rate index.</summary>
    private static readonly int[,] SampleRates =
    {
        { 44100, 48000, 32000, 0 },
        { 22050, 24000, 16000, 0 },
        { 11025, 12000, 8000, 0 },
    };
}

public sealed record Mp3GainResult(byte[] Bytes, int Frames, int Steps, string? Refused);

/// <summary>Adds to every granule's <c>global_gain</c> in an MPEG-1 Layer III <c>.mp3</c>; one step is
/// about 1.5&nbsp;dB. A file that cannot be changed whole is refused and left as it was.</summary>
public static class Mp3Gain
{
    /// <summary>Each granule's side information is 59 bits long; <c>global_gain</c> starts 21 bits into it.</summary>
    private const int BlockBits = 59;
    /// <summary>
    /// The 21 bits are part2_3_length (12) and big_values (9). global_gain is 8 bits wide, so 255
    /// is its ceiling.
    /// </summary>
    private const int GainBit = 21;

    /// <summary>Side information is 17 bytes in a mono frame and 32 bytes in a stereo one, after the
    /// header and its optional 16-bit CRC.</summary>
    private const int SideBytesMono = 17;
    private const int SideBytesStereo = 32;

    private static readonly int[] Bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
    private static readonly int[] Rates = { 44100, 48000, 32000, 0 };

    /// <summary>One step of <c>global_gain</c>, in decibels.</summary>
    public static double StepDecibels => 5 * Math.Log10(2);

    /// <summary>The amplitude <paramref name="steps"/> whole steps are, as the number that multiplies a
    /// sample.</summary>
    public static double Amplitude(int steps) => Math.Pow(2, steps / 4.0);

    /// <summary>The same frames with every granule's gain raised by <paramref name="steps"/>, or the
    /// original bytes and the reason they were refused.</summary>
    public static Mp3GainResult Louder(byte[] mp3, int steps)
    {
        ArgumentNullException.ThrowIfNull(mp3);
        if (steps < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(steps), "This only makes an mp3 louder.");
        }
        // Edits go to a copy, so a file refused after some frames were already changed comes back
        // exactly as it was passed in.
        var bytes = (byte[])mp3.Clone();
        var from = Start(bytes);
        // A tag that ends exactly at the end of the file leaves no frames and is refused below as
        // holding none.
        if (from > bytes.Length)
        {
            return Refused(mp3, 0, "its ID3 tag runs past the end of the file");
        }

        var frames = 0;
        while (from + 4 <= bytes.Length)
        {
            if (bytes[from] != 0xFF || (bytes[from + 1] & 0b1110_0000) != 0b1110_0000)
            {
                if (Trailer(bytes, from))
                {
                    break;
                }
                return Refused(mp3, frames, $"byte {from} of {bytes.Length} is not the start of a frame");
            }
            // Version bits 11 mean MPEG-1 and layer bits 01 mean Layer III. Only that pairing has
            // the side information laid out as read below.
            var version = (bytes[from + 1] >> 3) & 0b11;
            var layer = (bytes[from + 1] >> 1) & 0b11;
            var rate = bytes[from + 2] >> 4;
            var sampling = (bytes[from + 2] >> 2) & 0b11;
            if (version != 0b11 || layer != 0b01)
            {
                return Refused(mp3, frames, "it is not MPEG-1 Layer III");
            }
            bool own;
            if (rate == 0 || rate == 15)
            {
                own = true;
            }
            else
            {
                own = false;
            }

            if (own || sampling == 0b11)
            {
                return Refused(mp3, frames, "a frame does not say its bitrate and sample rate");
            }
            // Bitrate indexes 0 and 15 and sample rate index 3 were refused above, so no zero from
            // the tables reaches this division. At 128 kbit/s and 44100 Hz this is 417 bytes, or
            // 418 with the padding bit set.
            var length = ((144 * Bitrates[rate] * 1000) / Rates[sampling]) + ((bytes[from + 2] >> 1) & 1);
            if (from + length > bytes.Length)
            {
                return Refused(mp3, frames, "its last frame is cut short");
            }
            var channels = ((bytes[from + 3] >> 6) & 0b11) == 3 ? 1 : 2;
            // A clear protection bit means a 16-bit CRC follows the four header bytes, so the side
            // information starts at byte 6 instead of 4.
            var back = 4 + ((bytes[from + 1] & 1) == 0 ? 2 : 0);
            var side = from + back;
            if (side + (channels == 1 ? SideBytesMono : SideBytesStereo) > from + length)
            {
                return Refused(mp3, frames, "a frame is too short for its own side information");
            }

            /* MPEG-1 side info: 9 bits of main_data_begin, 5 private bits in mono or 3 in stereo, then 4 scfsi bits per channel. */
            var block = 9 + (channels == 1 ? 5 : 3) + (4 * channels);
            // A frame has two granules, each with one block per channel, in the order the side
            // information stores them.
            var gains = 2 * channels;
            for (var i = 0; i < gains; i++)
            {
                /* No granule of the frame is changed unless every one of them has room for the steps. */
                if (Read(bytes, side, block + (i * BlockBits) + GainBit) + steps > 255)
                {
                    return Refused(mp3, frames, "a granule is already as loud as an mp3 can record");
                }
            }
            for (var i = 0; i < gains; i++)
            {
                var at = block + (i * BlockBits) + GainBit;
                Write(bytes, side, at, Read(bytes, side, at) + steps);
            }
            frames++;
            from += length;
        }
        return frames == 0
            ? Refused(mp3, 0, "it holds no frame")
            : new Mp3GainResult(bytes, frames, steps, null);
    }

    /// <summary>
    /// A refusal hands back the caller's own array with Steps 0, and Frames counts the frames read
    /// before the refusal.
    /// </summary>
    private static Mp3GainResult Refused(byte[] mp3, int frames, string why)
    {
        return new Mp3GainResult(mp3, frames, 0, why);
    }

    /// <summary>Where the frames start: past an ID3v2 tag if there is one. What follows them is an ID3v1
    /// tag or nothing at all, which <see cref="Trailer"/> recognises as the end.</summary>
    private static int Start(byte[] mp3)
    {
        if (mp3.Length <= 10 || mp3[0] != 'I' || mp3[1] != 'D' || mp3[2] != '3')
        {
            return 0;
        }
        // The ID3v2 size is four bytes of seven bits each and excludes the 10-byte header. Size
        // bytes 00 00 02 01 put the first frame at 10 + 257 = 267.
        return 10 + ((mp3[6] & 0x7F) << 21 | (mp3[7] & 0x7F) << 14 | (mp3[8] & 0x7F) << 7 | (mp3[9] & 0x7F));
    }

    /// <summary>An ID3v1 tag, or padding: between frames nothing else is legal, and anything else is a
    /// frame this was wrong about, which <see cref="Mp3Gain.Louder"/> then refuses the file over.</summary>
    private static bool Trailer(byte[] mp3, int at)
    {
        // An ID3v1 tag ends the frames, and whatever follows "TAG" is not examined.
        if (at + 3 <= mp3.Length && mp3[at] == 'T' && mp3[at + 1] == 'A' && mp3[at + 2] == 'G')
        {
            return true;
        }
        for (var i = at; i < mp3.Length; i++)
        {
            if (mp3[i] != 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A bit field is not byte-aligned, so the eight bits at <paramref name="bit"/> are read from
    /// two whole bytes and shifted into place.</summary>
    private static int Read(byte[] mp3, int from, int bit)
    {
        // The two bytes form a big-endian 16-bit word, and shifting right by 8 - bit % 8 drops the
        // bits after the field. For bit 21 that means bytes 2 and 3, shifted right by 3.
        return ((mp3[from + (bit / 8)] << 8 | mp3[from + (bit / 8) + 1]) >> (8 - (bit % 8))) & 0xFF;
    }

    private static void Write(byte[] mp3, int from, int bit, int value)
    {
        var at = from + (bit / 8);
        var shift = 8 - (bit % 8);
        // Only the field's eight bits are cleared and replaced, so the value must lie in 0..255 or
        // it spills into the neighbouring fields. Louder's check before writing keeps it in that
        // range.
        var joined = (mp3[at] << 8 | mp3[at + 1]) & ~(0xFF << shift) | (value << shift);
        mp3[at] = (byte)(joined >> 8);
        mp3[at + 1] = (byte)joined;
    }
}
