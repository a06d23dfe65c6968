/*
 * Decodes the diagnostic trace area of the agent block, 6176 bytes starting at offset 160, into
 * values the caller can inspect. ReadSites turns each site record into a TraceSite, while
 * Acknowledged and Counters read the header separately. Every method returns an empty or false
 * result instead of throwing when the section is shorter than 6336 bytes.
 */
namespace JalleDex.Ck3.Agent;

/// <summary>One diagnostic trace site as read back from the agent block.</summary>
public sealed record TraceSite(
    long Rva,
    bool Armed,
    bool Fired,
    bool Failed,
    byte Original,
    bool Mismatch = false);

/// <summary>Reads the trace area of the agent block. Acknowledged and armed are read
/// separately.</summary>
public static class AgentTrace
{
    /// <summary>
    /// The 32-byte header plus 256 sites of 24 bytes gives Size 6176, and Offset plus Size gives
    /// TotalSize 6336.
    /// </summary>
    public const int Offset = 160;
    public const int MaxSites = 256;
    public const int SiteSize = 24;
    public const int Command = 0;
    public const int Sequence = 4;
    public const int Ack = 8;
    public const int SiteCount = 12;
    public const int Armed = 16;
    public const int Fired = 20;
    public const int Failed = 24;
    public const int Reserved = 28;
    public const int Sites = 32;
    public const int Size = 6176;
    public const int TotalSize = 6336;
    /// <summary>
    /// Each site record holds a 4-byte RVA, 4 flag bits, an 8-byte hit count, one original byte, an
    /// expect length and up to six expect bytes; ReadSites ignores the hits and expect bytes.
    /// </summary>
    public const int SiteRva = 0;
    public const int SiteFlags = 4;
    public const int SiteHits = 8;
    public const int SiteOriginal = 16;
    public const int SiteExpectLength = 17;
    public const int SiteExpect = 18;
    public const uint FlagArmed = 1;
    public const uint FlagFired = 2;
    public const uint FlagFailed = 4;
    public const uint FlagMismatch = 8;

    public static TraceSite[] ReadSites(ReadOnlySpan<byte> section)
    {
        if (section.Length < TotalSize)
        {
            return [];
        }
        var area = section.Slice(Offset, Size);
        // The count is capped at MaxSites, so a header reporting 1000 sites still reads at most
        // 256 records inside the area.
        int count = (int)Math.Min(BitConverter.ToUInt32(area.Slice(SiteCount, 4)), MaxSites);
        var sites = new TraceSite[count];
        for (int i = 0; i < count; i++)
        {
            int at = Sites + (i * SiteSize);
            uint flags = BitConverter.ToUInt32(area.Slice(at + SiteFlags, 4));
            sites[i] = new TraceSite(
                BitConverter.ToUInt32(area.Slice(at + SiteRva, 4)),
                (flags & FlagArmed) != 0,
                (flags & FlagFired) != 0,
                (flags & FlagFailed) != 0,
                area[at + SiteOriginal],
                (flags & FlagMismatch) != 0);
        }
        return sites;
    }

    public static bool Acknowledged(ReadOnlySpan<byte> section)
    {
        if (section.Length < TotalSize)
        {
            return false;
        }
        var area = section.Slice(Offset, Size);
        // The block counts as acknowledged when Ack equals Sequence.
        return BitConverter.ToUInt32(area.Slice(Ack, 4)) == BitConverter.ToUInt32(area.Slice(Sequence, 4));
    }

    public static (uint Armed, uint Fired, uint Failed) Counters(ReadOnlySpan<byte> section)
    {
        if (section.Length < TotalSize)
        {
            // A section too short to hold the area reports zero for all three counters.
            return (0, 0, 0);
        }
        var area = section.Slice(Offset, Size);
        return (BitConverter.ToUInt32(area.Slice(Armed, 4)),
            BitConverter.ToUInt32(area.Slice(Fired, 4)),
            BitConverter.ToUInt32(area.Slice(Failed, 4)));
    }
}
