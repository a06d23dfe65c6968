/*
 * Makes a patched copy of one fixed-size asset package. The source is copied byte for byte to a
 * new file, and the copy's SHA-256 must match a known value. A fixed table of clip records then
 * drives in-place byte swaps at fixed offsets, and the result must match a second known SHA-256.
 * Each swap first checks that the bytes already at its offset equal an expected value, so only
 * that exact input gets patched.
 */
namespace JalleDex.Orchestration.CultureFlavour;

using System.Buffers.Binary;
using System.Security.Cryptography;

internal static class WarElephantAnimation
{
    /// <summary>
    /// The source must be exactly this many bytes. This is checked before the destination is
    /// created, so a wrong file is rejected without producing any output.
    /// </summary>
    internal const long PackageLength = 203_668_900;
    internal const string OriginalSha256 = "EC95DC952E5D1FF14F004CE19AEEAD5A001BC42C93270D9885F6A482F2D3FA29";
    internal const string RepairedSha256 = "2A1457A7371B082A7F1F51F08A0B9272D7288D5E0296EE31C99E65E2F6CC2730";
    /// <summary>
    /// Sixteen-byte GUID forms used as the expected and replacement values at the Master and
    /// Dependency offsets.
    /// </summary>
    private static readonly byte[] MissingMaster = new Guid("118971c3-b2d6-487f-91f4-a5f5a3b6fc22").ToByteArray();
    private static readonly byte[] FallbackMaster = new Guid("01765e0f-035a-4d52-845e-35affeb0815e").ToByteArray();

    /// <summary>
    /// Each clip holds byte offsets into the package for the fields it patches. A Dependency of -1
    /// means there is no second GUID to swap. OldMode is the 32-bit value expected at Mode, which
    /// is then set to 2.
    /// </summary>
    private readonly record struct Clip(int Master, int Mode, int Checksum, int Dependency, ulong OldChecksum, ulong NewChecksum, uint OldMode);
    private static readonly Clip[] Clips =
    [
        new(148, 238, 285, -1, 5515295656406533907, 4852399610565462758, 0), new(886, 976, 1044, -1,
16799757301485996370, 17586505674115663300, 0), new(12117, 12207, 12274, 12359, 6057760953470638327,
9931103981595662160, 2), new(14003, 14093, 14169, 14254, 4381480524397719372, 15295020268862549003, 0),
new(23221, 23311, 23379, -1, 16799757301485996370, 17586505674115663300, 0), new(25792, 25882, 25948, 26033,
8983080863543226560, 4161100991589694801, 0), new(26178, 26268, 26335, 26420, 14146862204965200853,
13523415899503476072, 2), new(32433, 32573, 32608, -1, 17424670795625220383, 9180923642862554612, 0),
new(34630, 34720, 34786, 34871, 4240435117836250408, 11525962656182263672, 0), new(37540, 37630, 37698, -1,
7882476356564217871, 4313967701985852982, 0), new(37879, 38019, 38054, -1, 16140278855322861526,
1715317219849924647, 0), new(39018, 39108, 39176, -1, 661647821427051928, 10591789385689586343, 0),
new(39355, 39445, 39582, -1, 13681946275059556311, 16839747651870880580, 0), new(43661, 43751, 43818, 43903,
16520798770912324082, 5996213212954572259, 2), new(45476, 45616, 45651, -1, 4482628451456459210,
10813413161812157541, 0), new(49180, 49270, 49338, -1, 7882476356564217871, 4313967701985852982, 0),
new(49937, 50027, 50103, 50188, 18147216060777187667, 7274503372758751505, 0), new(50941, 51031, 51098,
51183, 5371673354929111955, 2371042046729231470, 2), new(54235, 54325, 54360, 54445, 3396065319367809051,
8848824536180186449, 0), new(55930, 56020, 56096, 56181, 8664770525986893840, 2095347130760493426, 0),
new(56719, 56809, 56861, 56946, 15459151861537866089, 4160565977564053413, 0), new(59162, 59252, 59308,
59393, 14531754300256013533, 7526991368086008471, 0), new(61357, 61447, 61476, 61561, 10225701293742446604,
4134258172494420222, 0)
    ];

    internal static void WriteRepairedCopy(string source, string destination, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (input.Length != PackageLength)
            {
                throw new InvalidDataException("The installed elephant asset package does not match the audited version.");
            }

            // CreateNew throws if the destination already exists. ReadWrite is needed because the
            // copy is read back for hashing and for each check before a write.
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // Blocks on the async copy, which leaves output positioned at its end; RequireHash
                // rewinds it.
                input.CopyToAsync(output, token).GetAwaiter().GetResult();
                RequireHash(output, OriginalSha256, "The installed elephant asset package does not match the audited version.");

                // These scratch buffers are reused for every clip. The 32-bit writes fill only the
                // first four bytes, hence the [..4] slices for the mode swap. For example, the
                // clip at 148 expects 00 00 00 00 at offset 238 and writes 02 00 00 00. Clips
                // whose OldMode is already 2 only confirm the value.
                Span<byte> oldBytes = stackalloc byte[8];
                Span<byte> newBytes = stackalloc byte[8];
                foreach (var clip in Clips)
                {
                    token.ThrowIfCancellationRequested();
                    Replace(output, clip.Master, MissingMaster, FallbackMaster);
                    BinaryPrimitives.WriteUInt32LittleEndian(oldBytes, clip.OldMode);
                    BinaryPrimitives.WriteUInt32LittleEndian(newBytes, 2);
                    Replace(output, clip.Mode, oldBytes[..4], newBytes[..4]);
                    BinaryPrimitives.WriteUInt64LittleEndian(oldBytes, clip.OldChecksum);
                    BinaryPrimitives.WriteUInt64LittleEndian(newBytes, clip.NewChecksum);
                    Replace(output, clip.Checksum, oldBytes, newBytes);
                    if (clip.Dependency >= 0)
                    {
                        Replace(output, clip.Dependency, MissingMaster, FallbackMaster);
                    }
                }

                // The final hash covers the whole file, so a wrong offset or value in the table
                // fails here even if every individual check passed.
                RequireHash(output, RepairedSha256, "The repaired elephant asset package failed verification.");
                // Flush(true) pushes the buffered writes through to disk before the stream closes.
                output.Flush(true);
            }
        }
    }

    private static void RequireHash(FileStream stream, string expected, string failure)
    {
        // Always hashes from the start, whatever the caller's position. ToHexString returns
        // uppercase, which matches the constants under this case-sensitive comparison.
        stream.Position = 0;
        if (Convert.ToHexString(SHA256.HashData(stream)) != expected)
        {
            throw new InvalidDataException(failure);
        }
    }

    private static void Replace(FileStream stream, int offset, ReadOnlySpan<byte> expected, ReadOnlySpan<byte> replacement)
    {
        // Sixteen bytes fits the largest expected value, a GUID. ReadExactly throws if the offset
        // lies too close to the end of the file.
        Span<byte> current = stackalloc byte[16];
        stream.Position = offset;
        stream.ReadExactly(current[..expected.Length]);
        if (!current[..expected.Length].SequenceEqual(expected))
        {
            throw new InvalidDataException("The audited elephant animation metadata differs from the installed asset.");
        }

        // Rewinding after the read makes the replacement overwrite the same bytes. At every call
        // here the replacement is the same length as the expected bytes, so the file size never
        // changes.
        stream.Position = offset;
        stream.Write(replacement);
    }
}
