using System.Buffers.Binary;
namespace JalleDex.Ck3.Agent;

/// <summary>
/// Layout of the archery result area in the shared agent section, and the Host's reads and writes of it.
/// The area starts at 9384 and is 464 bytes long.
/// </summary>
public static class AgentArchery
{
    public const uint ProtocolVersion = 3;
    /// <summary>The first agent phase with archery result support.</summary>
    public const uint PhaseArchery = 9;
    public const int Offset = 9384;
    public const int Size = 464;
    /// <summary>
    /// Equals Offset plus Size, 9384 + 464.
    /// </summary>
    public const int TotalSize = 9848;
    public const int ExpectMax = 16;
    public const int NodeCount = 4;
    public const int NodeStride = 40;
    public const uint VtableSize = 240;
    public const uint SelectSlot = 224;
    /// <summary>
    /// Keeps token &lt;&lt; 2 inside 64 bits, so encoding loses no bits of the token.
    /// </summary>
    public const ulong MaxToken = (1UL << 62) - 1;

    public const int Command = 0;
    public const int Sequence = 4;
    public const int Ack = 8;
    public const int Protocol = 12;
    public const int Status = 16;
    public const int Refusal = 20;
    public const int ArmCommit = 24;
    public const int OwnerPid = 32;
    public const int ActivityHandle = 36;
    public const int OwnerStarted = 40;
    public const int Token = 48;
    public const int Activity = 56;
    public const int PhaseIndex = 64;
    public const int VtableBytes = 68;
    public const int PhaseDefinition = 72;
    public const int OriginalVtable = 80;
    public const int OriginalSelect = 88;
    public const int BuildCandidates = 96;
    public const int ExecuteChild = 104;
    public const int DatabaseGlobal = 112;
    public const int Database = 120;
    public const int Nodes = 128;
    public const int SelectExpect = 288;
    public const int BuildExpect = 304;
    public const int ChildExpect = 320;
    public const int SelectExpectLength = 336;
    public const int BuildExpectLength = 340;
    public const int ChildExpectLength = 344;
    public const int Reserved = 348;
    public const int OwnerLease = 352;
    public const int Podium = 360;
    public const int LastRunTick = 384;
    public const int Matches = 392;
    public const int Delegated = 400;
    public const int ObservedToken = 408;
    public const int ShadowVtables = 416;
    /// <summary>
    /// Three 4-byte handles fill 448 to 460, and Stages fills the last 4 bytes of the area.
    /// </summary>
    public const int ObservedPodium = 448;
    public const int Stages = 460;

    /// <summary>Whether this Host speaks the given result protocol.</summary>
    public static bool Speaks(uint protocol) => protocol is >= 1 and <= ProtocolVersion;

    /// <summary>An armed word, never zero.</summary>
    public static ulong EncodeArm(ulong token)
    {
        if (token == 0 || token > MaxToken) { throw new ArgumentOutOfRangeException(nameof(token)); }
        // Bit 0 tags the word as armed and bit 1 stays clear, so the word is never zero; token 5
        // encodes as 21 (0x15). Armed reverses this with & 3 and >> 2.
        return token << 2 | 1;
    }

    /// <summary>The whole section once it carries the archery area, null otherwise.</summary>
    public static AgentArcheryState? Read(ReadOnlySpan<byte> section)
    {
        // A section shorter than 9848 bytes has no archery area, and the result is null rather
        // than a partial read.
        if (section.Length < TotalSize) { return null; }
        var a = section.Slice(Offset, Size);
        return new AgentArcheryState(
            (AgentArcheryCommand)U32(a, Command), U32(a, Sequence), U32(a, Ack), U32(a, Protocol),
            (AgentArcheryStatus)U32(a, Status), (AgentArcheryRefusal)U32(a, Refusal),
            U64(a, ArmCommit), U64(a, Token), U64(a, OwnerLease), U64(a, LastRunTick),
            U64(a, Matches), U64(a, Delegated), U64(a, ObservedToken),
            new[] { U64(a, ShadowVtables), U64(a, ShadowVtables + 8), U64(a, ShadowVtables + 16), U64(a, ShadowVtables + 24) },
            new[] { U32(a, ObservedPodium), U32(a, ObservedPodium + 4), U32(a, ObservedPodium + 8) }, U32(a, Stages));
    }

    /// <summary>Writes the plan into the area, clearing the previous arm and the podium.</summary>
    public static void WritePlan(Span<byte> section, AgentArcheryPlan p)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (section.Length < TotalSize)
        {
            throw new ArgumentException("The archery area is absent.", nameof(section));
        }
        if (p.Token == 0 || p.Token > MaxToken || p.OwnerLease == 0 || p.VtableBytes != VtableSize
            || p.Nodes.Count != NodeCount
            || !p.Nodes.Select(n => n.Place).OrderBy(n => n).SequenceEqual([0u, 0u, 1u, 2u])
            || p.Nodes.Select(n => n.Selector).Distinct().Count() != NodeCount
            || !Valid(p.SelectExpect) || !Valid(p.BuildExpect) || !Valid(p.ChildExpect) || !Speaks(p.Protocol))
        {
            throw new ArgumentException($"The archery plan does not match protocol {p.Protocol}.", nameof(p));
        }
        var a = section.Slice(Offset, Size);
        Put32(a, Protocol, p.Protocol);
        // The arm is cleared before the new token is written, so an arm committed for a previous
        // plan never makes Armed true for this one.
        Put64(a, ArmCommit, 0);
        Put32(a, OwnerPid, p.OwnerPid);
        Put32(a, ActivityHandle, p.ActivityHandle);
        Put64(a, OwnerStarted, p.OwnerStarted);
        Put64(a, Token, p.Token);
        Put64(a, Activity, p.Activity);
        Put32(a, PhaseIndex, p.PhaseIndex);
        Put32(a, VtableBytes, p.VtableBytes);
        Put64(a, PhaseDefinition, p.PhaseDefinition);
        Put64(a, OriginalVtable, p.OriginalVtable);
        Put64(a, OriginalSelect, p.OriginalSelect);
        Put64(a, BuildCandidates, p.BuildCandidates);
        Put64(a, ExecuteChild, p.ExecuteChild);
        Put64(a, DatabaseGlobal, p.DatabaseGlobal);
        Put64(a, Database, p.Database);
        for (var n = 0; n < NodeCount; n++)
        {
            var b = p.Nodes[n];
            // Four 40-byte nodes fill 128 to 288, ending where SelectExpect begins.
            var o = Nodes + n * NodeStride;
            Put64(a, o, b.Selector);
            Put64(a, o + 8, b.CandidateBuilder);
            Put64(a, o + 16, b.Children);
            Put64(a, o + 24, b.SaveEffect);
            Put32(a, o + 32, b.Place);
            Put32(a, o + 36, b.SaveKey);
        }
        // Clears all three 16-byte expect buffers (288 to 336), so a shorter pattern leaves zeros,
        // not an older pattern's bytes, after its length.
        a.Slice(SelectExpect, 3 * ExpectMax).Clear();
        p.SelectExpect.CopyTo(a.Slice(SelectExpect));
        p.BuildExpect.CopyTo(a.Slice(BuildExpect));
        p.ChildExpect.CopyTo(a.Slice(ChildExpect));
        Put32(a, SelectExpectLength, (uint)p.SelectExpect.Length);
        Put32(a, BuildExpectLength, (uint)p.BuildExpect.Length);
        Put32(a, ChildExpectLength, (uint)p.ChildExpect.Length);
        Put32(a, Reserved, 0);
        Put64(a, OwnerLease, p.OwnerLease);
        // Clears the whole 24-byte podium slot up to LastRunTick; WritePodium fills the first 12
        // bytes afterwards.
        a.Slice(Podium, 24).Clear();
    }

    /// <summary>Writes the three character handles into the podium.</summary>
    public static void WritePodium(Span<byte> section, IReadOnlyList<uint> handles)
    {
        if (section.Length < TotalSize)
        {
            throw new ArgumentException("The archery area is absent.", nameof(section));
        }
        // Refuses a null list, a count other than three, uint.MaxValue and duplicates.
        if (handles is null || handles.Count != 3 || handles.Contains(uint.MaxValue)
            || handles.Distinct().Count() != 3)
        {
            throw new ArgumentException("Archery needs three distinct full character handles.", nameof(handles));
        }
        for (var i = 0; i < 3; i++)
        {
            // Writes into the section, not a slice of the area, so the area offset is added here.
            Put32(section, Offset + Podium + i * 4, handles[i]);
        }
    }

    /// <summary>Why an area cannot host the result, empty when it can.</summary>
    public static string CapabilityRefusal(uint phase, uint blockSize, uint protocol) =>
        phase < 7 ? AgentBlockLayout.ArmRefusal(phase)
        : phase < PhaseArchery || blockSize < TotalSize ? "Restart CK3 to load the agent with archery result support."
        : Speaks(protocol) ? string.Empty
        : "The archery result protocol does not match this Host.";

    /// <summary>Why the agent's protocol falls short of the needed one, empty when it does not.</summary>
    public static string ProtocolRefusal(uint protocol, uint needed) => Speaks(needed)
        ? protocol >= needed ? string.Empty
        : "Restart CK3 to load the agent with this CK3's archery result support."
        : $"This Host has no archery result protocol {needed}.";

    /// <summary>
    /// The 16-byte cap keeps each copy inside its own buffer; null and empty patterns are refused.
    /// </summary>
    private static bool Valid(byte[] expect) => expect is { Length: > 0 } && expect.Length <= ExpectMax;

    /// <summary>
    /// Fields are always little-endian, whatever the byte order of the machine.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> area, int at) => BinaryPrimitives.ReadUInt32LittleEndian(area[at..]);

    private static ulong U64(ReadOnlySpan<byte> area, int at) => BinaryPrimitives.ReadUInt64LittleEndian(area[at..]);

    private static void Put32(Span<byte> area, int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(area[at..], value);

    private static void Put64(Span<byte> area, int at, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(area[at..], value);
}

/// <summary>The archery area as the agent published it.</summary>
/// <param name="ArmCommit">The encoded arm.</param>
/// <param name="Token">The token of the current plan.</param>
/// <param name="OwnerLease">The Host's claim.</param>
/// <param name="LastRunTick">The tick of the last run.</param>
/// <param name="Matches">Matches counted by the agent.</param>
/// <param name="Delegated">Calls passed on by the agent.</param>
/// <param name="ObservedToken">The token the agent observed.</param>
/// <param name="ShadowVtables">The four shadow vtable words.</param>
/// <param name="ObservedPodium">The three podium handles the agent observed.</param>
/// <param name="Stages">The stages the agent reported.</param>
public sealed record AgentArcheryState(
    AgentArcheryCommand Command, uint Sequence, uint Ack, uint Protocol, AgentArcheryStatus Status,
    AgentArcheryRefusal Refusal, ulong ArmCommit, ulong Token, ulong OwnerLease, ulong LastRunTick,
    ulong Matches, ulong Delegated, ulong ObservedToken,
    IReadOnlyList<ulong> ShadowVtables, IReadOnlyList<uint> ObservedPodium, uint Stages)
{
    /// <summary>The request is the one this Host sent and not a predecessor's.</summary>
    public bool Acknowledged => Sequence == Ack;

    /// <summary>The agent is prepared with an arm for this token and lease.</summary>
    public bool Armed => Status == AgentArcheryStatus.Prepared && Token != 0 && Token == ObservedToken
        && OwnerLease != 0 && (ArmCommit & 3UL) == 1 && (ArmCommit >> 2) == Token;
}
