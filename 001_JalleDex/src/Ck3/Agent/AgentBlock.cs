using System.Text;

namespace JalleDex.Ck3.Agent;

/// <summary>
/// The fixed layout both sides of the bridge read and write.
/// </summary>
public static class AgentBlockLayout
{
    public const uint MagicValue = (uint)'C' | 'B' << 8 | 'A' << 16 | 'G' << 24;
    public const uint AbiValue = 1;
    public const uint PhaseN0 = 0;

    /// <summary>
    /// A breakpoint is armed only against a block at least this phase, because
    /// from this phase the agent checks the bytes every breakpoint overwrites.
    /// </summary>
    public const uint PhaseVerify = 7;

    /// <summary>Melee catching.</summary>
    public const uint PhaseMelee = 8;

    /// <summary>Archery catching.</summary>
    public const uint PhaseArchery = 9;

    public const int MinimumSize = 160;

    public const int Magic = 0;
    public const int AbiVersion = 4;
    public const int BlockSize = 8;
    public const int Phase = 12;
    public const int ProcessId = 16;
    public const int Reserved0 = 20;
    public const int ModuleBase = 24;
    public const int ModuleSize = 32;
    public const int Heartbeat = 40;
    public const int HeartbeatTick = 48;
    public const int LoadedTick = 56;
    public const int AgentVersion = 64;
    public const int AgentVersionLength = 32;
    public const int ModuleName = 96;
    public const int ModuleNameLength = 64;

    /// <summary>
    /// Why a breakpoint cannot be armed against a block at this phase, or empty when it can.
    /// </summary>
    public static string? ArmRefusal(uint phase) => phase < PhaseVerify
        ? $"the agent in CK3 is phase N{phase}, older than the expected-bytes check, and " +
          "would write breakpoints without looking at what they overwrite. Restart CK3 so the current agent loads: an agent is pinned and cannot be replaced in a running game."
        : string.Empty;

    /// <summary>
    /// Whether a problem is exactly the refusal <c>ArmRefusal</c> gives for the agent's age.
    /// </summary>
    public static bool RefusedForItsAge(uint phase, string? problem) => ArmRefusal(phase) is { Length: > 0 } refusal && problem == refusal;

    /// <summary>
    /// Whether an agent this Host did not put in was refused for its age while a helper sits beside this Host.
    /// </summary>
    public static bool OlderAgentToRestart(uint phase, string? problem, bool putInByThisHost, bool helperBesideThisHost)
        => !putInByThisHost && helperBesideThisHost && RefusedForItsAge(phase, problem);

    /// <summary>The name a process gives its shared section.</summary>
    public static string SectionName(int pid) => $@"Local\JalleDex.Agent.{pid}";
}

/// <summary>
/// The combat catching block in the shared section: a command word, a
/// sequence, an acknowledgement, a site count and up to <c>MaxSites</c> sites.
/// </summary>
public static class AgentCatch
{
    public const int Offset = 0x1A18;
    public const int MaxSites = 8;
    public const int SiteSize = 0xA8;

    public const int Command = 0;
    public const int Sequence = 4;
    public const int Ack = 8;
    public const int Count = 12;
    public const int Sites = 16;

    public const int SiteRva = 0;
    public const uint FlagArmed = 1;
    public const uint FlagFired = 2;
    public const uint FlagFailed = 4;
    public const uint FlagMismatch = 8;
    public const int SiteFlags = 4;
    public const int SiteHits = 8;
    public const int SiteRip = 16;
    public const int SiteRegisters = 24;
    public const int SiteTick = 152;
    public const int SiteOriginal = 160;
    public const int SiteExpectLength = 161;
    public const int SiteExpect = 162;

    public const int Size = Sites + MaxSites * SiteSize;

    /// <summary>The phase a block must be at before it answers to this block at all.</summary>
    public const uint PhaseCatch = 5;

    /// <summary>
    /// The section length a catch block needs before it is read at all.
    /// </summary>
    public const int TotalSize = Offset + Size;

    /// <summary>
    /// The sites in the catch block, or none when the section is too short to hold it.
    /// </summary>
    public static CatchSite[] Read(ReadOnlySpan<byte> section)
    {
        if (section.Length < TotalSize)
        {
            return [];
        }

        var catchBlock = section.Slice(Offset, Size);
        var count = (int)Math.Min(BitConverter.ToUInt32(catchBlock.Slice(Count, sizeof(uint))), MaxSites);
        var sites = new CatchSite[count];

        for (var index = 0; index < count; index++)
        {
            var at = Sites + (index * SiteSize);
            var flags = BitConverter.ToUInt32(catchBlock.Slice(at + SiteFlags, sizeof(uint)));
            var registers = new ulong[16];
            for (var reg = 0; reg < 16; reg++)
            {
                registers[reg] = BitConverter.ToUInt64(catchBlock.Slice(at + SiteRegisters + (reg * 8), 8));
            }

            sites[index] = new CatchSite(
                Rva: BitConverter.ToUInt32(catchBlock.Slice(at + SiteRva, sizeof(uint))),
                Armed: (flags & FlagArmed) is not 0,
                Fired: (flags & FlagFired) is not 0,
                Failed: (flags & FlagFailed) is not 0,
                Hits: BitConverter.ToUInt64(catchBlock.Slice(at + SiteHits, 8)),
                Rip: BitConverter.ToUInt64(catchBlock.Slice(at + SiteRip, 8)),
                Registers: registers,
                Original: catchBlock[at + SiteOriginal],
                Mismatch: (flags & FlagMismatch) is not 0);
        }

        return sites;
    }
}

public sealed record AgentBlock(
    uint AbiVersion,
    uint BlockSize,
    uint Phase,
    int ProcessId,
    long ModuleBase,
    long ModuleSize,
    ulong Heartbeat,
    ulong HeartbeatTick,
    ulong LoadedTick,
    string AgentVersion,
    string ModuleName)
{
    /// <summary>How long after loading a block that has never beaten is still called starting.</summary>
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(3);

    /// <summary>How long since the last beat before the agent is called stalled.</summary>
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(5);

    public bool HasBeaten => Heartbeat != 0;

    /// <summary>
    /// How long since the agent last wrote the block, on
    /// <c>Environment.TickCount64</c>; never negative.
    /// </summary>
    public TimeSpan SinceLastBeat =>
        TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64 - (long)HeartbeatTick));

    public TimeSpan SinceLoaded =>
        TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64 - (long)LoadedTick));

    /// <summary>
    /// What the block says about the agent right now.
    /// </summary>
    public AgentHealth Health =>
        !HasBeaten
            ? SinceLoaded < StartupGrace ? AgentHealth.Starting : AgentHealth.NeverBeat
            : SinceLastBeat > StallAfter ? AgentHealth.Stalled : AgentHealth.Beating;

    /// <summary>
    /// Decodes a block, or says why it is not one. The whole shared section is
    /// handed in because its size is not known until the block has been read.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> bytes, out AgentBlock? block, out string problem)
    {
        block = null;

        if (bytes.Length < AgentBlockLayout.MinimumSize)
        {
            problem = $"the shared section is {bytes.Length} bytes, too small to be an agent block";
            return false;
        }

        var magic = BitConverter.ToUInt32(bytes.Slice(AgentBlockLayout.Magic, 4));
        if (magic is not AgentBlockLayout.MagicValue)
        {
            problem = magic is 0
                ? "the agent has not finished publishing yet"
                : $"the shared section is not ours (magic 0x{magic:X8})";
            return false;
        }

        var abi = BitConverter.ToUInt32(bytes.Slice(AgentBlockLayout.AbiVersion, 4));
        if (abi is not AgentBlockLayout.AbiValue)
        {
            problem = $"the agent speaks ABI {abi} and this Host speaks {AgentBlockLayout.AbiValue}";
            return false;
        }

        var blockSize = BitConverter.ToUInt32(bytes.Slice(AgentBlockLayout.BlockSize, 4));
        if (blockSize < AgentBlockLayout.MinimumSize)
        {
            problem = $"the agent published a {blockSize}-byte block; this Host needs at least {AgentBlockLayout.MinimumSize}";
            return false;
        }

        if (bytes.Length < blockSize && bytes.Length < AgentBlockLayout.MinimumSize)
        {
            problem = $"the agent published a {blockSize}-byte block but only {bytes.Length} could be read";
            return false;
        }

        block = new AgentBlock(
            AbiVersion: abi,
            BlockSize: blockSize,
            Phase: BitConverter.ToUInt32(bytes.Slice(AgentBlockLayout.Phase, 4)),
            ProcessId: BitConverter.ToInt32(bytes.Slice(AgentBlockLayout.ProcessId, 4)),
            ModuleBase: BitConverter.ToInt64(bytes.Slice(AgentBlockLayout.ModuleBase, 8)),
            ModuleSize: BitConverter.ToInt64(bytes.Slice(AgentBlockLayout.ModuleSize, 8)),
            Heartbeat: BitConverter.ToUInt64(bytes.Slice(AgentBlockLayout.Heartbeat, 8)),
            HeartbeatTick: BitConverter.ToUInt64(bytes.Slice(AgentBlockLayout.HeartbeatTick, 8)),
            LoadedTick: BitConverter.ToUInt64(bytes.Slice(AgentBlockLayout.LoadedTick, 8)),
            AgentVersion: ReadFixedAscii(bytes, AgentBlockLayout.AgentVersion, AgentBlockLayout.AgentVersionLength),
            ModuleName: ReadFixedAscii(bytes, AgentBlockLayout.ModuleName, AgentBlockLayout.ModuleNameLength));

        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// A NUL-terminated field exactly as the agent wrote it. Nothing is uppercased or trimmed.
    /// </summary>
    private static string ReadFixedAscii(ReadOnlySpan<byte> bytes, int offset, int length)
    {
        var field = bytes.Slice(offset, length);
        var end = field.IndexOf((byte)0);
        if (end >= 0)
        {
            field = field[..end];
        }
        return Encoding.UTF8.GetString(field);
    }
}
