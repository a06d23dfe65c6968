/*
 * Reads and writes the melee area of the agent block, a 240-byte region at offset 9144, whose
 * fields sit at the fixed offsets below. WritePlan checks a plan against protocol limits and then
 * writes its fields into a caller-supplied span. Read decodes a subset of the area into an
 * AgentMeleeState, whose Acknowledged and Armed properties interpret it. CapabilityRefusal and
 * ProtocolRefusal return an empty string when nothing blocks, otherwise a message. All integers
 * are read and written with BitConverter in the machine's byte order.
 */
namespace JalleDex.Ck3.Agent;

public sealed record AgentMeleeState(
    AgentMeleeCommand Command,
    uint Sequence,
    uint Ack,
    uint Protocol,
    AgentMeleeStatus Status,
    AgentMeleeRefusal Refusal,
    ulong ArmCommit,
    ulong Token,
    ulong OwnerLease,
    ulong ObservedToken,
    ulong ShadowVtable,
    ulong LastRunTick,
    ulong Matches,
    ulong Delegated)
{
    /// <summary>
    /// True when the agent's Ack has caught up with the Sequence, for example both equal to 7.
    /// </summary>
    public bool Acknowledged => Sequence == Ack;

    /// <summary>
    /// Every condition must hold: the low two bits of ArmCommit are a team of 1 or 2 and the upper
    /// bits equal ObservedToken. For example, ObservedToken 5 and Token 5 with ArmCommit 22 (5
    /// &lt;&lt; 2 | 2) is armed for team 2, while ArmCommit 21 with ObservedToken 6 is not.
    /// </summary>
    public bool Armed => Status == AgentMeleeStatus.Prepared
        && ObservedToken != 0
        && Token == ObservedToken
        && OwnerLease != 0
        && (ArmCommit & 3) is 1 or 2
        && ArmCommit >> 2 == ObservedToken;
}

/// <summary>The V3 melee protocol: the layout of the melee area in the agent block and
/// the checks a plan must pass before it is written there.</summary>
public static class AgentMelee
{
    public const uint ProtocolVersion = 3;
    public const uint PhaseMelee = 8;

    /// <summary>
    /// Offset plus Size equals TotalSize (9144 + 240 = 9384), so a section of at least TotalSize
    /// bytes holds the whole area.
    /// </summary>
    public const int Offset = 9144;
    public const int Size = 240;
    public const int TotalSize = 9384;

    public const int ExpectMax = 16;
    public const uint VtableSize = 208;
    public const uint ExecuteSlot = 176;
    /// <summary>
    /// Tokens are kept below 2^62 so that shifting left by two in EncodeArm drops no bits.
    /// </summary>
    public const ulong MaxToken = (1UL << 62) - 1;

    /// <summary>
    /// Offsets are relative to the start of the area. OwnerLease at 232 ends exactly at Size 240,
    /// and ExecuteExpect and BranchExpect each reserve ExpectMax (16) bytes, ending where the next
    /// field begins.
    /// </summary>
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
    public const int Selector = 80;
    public const int OriginalVtable = 88;
    public const int OriginalExecute = 96;
    public const int ExecuteBranch = 104;
    public const int Alpha = 112;
    public const int Beta = 120;
    public const int DatabaseGlobal = 128;
    public const int Database = 136;
    public const int ExecuteExpect = 144;
    public const int BranchExpect = 160;
    public const int ExecuteExpectLength = 176;
    public const int BranchExpectLength = 180;
    public const int PhaseDefinitionOffset = 184;
    public const int Reserved = 188;
    public const int LastRunTick = 192;
    public const int Matches = 200;
    public const int Delegated = 208;
    public const int ShadowVtable = 216;
    public const int ObservedToken = 224;
    public const int OwnerLease = 232;

    /// <summary>
    /// Accepts protocols 1 through ProtocolVersion, so 0 and anything above 3 are rejected.
    /// </summary>
    public static bool Speaks(uint protocol) => protocol >= 1 && protocol <= ProtocolVersion;

    public static ulong EncodeArm(ulong token, uint team)
    {
        if (token == 0 || token > MaxToken)
        {
            throw new ArgumentOutOfRangeException(nameof(token));
        }
        if (team is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(team));
        }
        // The token fills the upper 62 bits and the team the lower two: token 5 with team 1 gives
        // 21.
        return (token << 2) | team;
    }

    /// <summary>
    /// Returns null rather than throwing when the section is too short. Only the fields the state
    /// record needs are decoded.
    /// </summary>
    public static AgentMeleeState? Read(ReadOnlySpan<byte> section)
    {
        if (section.Length < TotalSize)
        {
            return null;
        }
        var area = section.Slice(Offset, Size);
        return new AgentMeleeState(
            (AgentMeleeCommand)U32(area, Command),
            U32(area, Sequence),
            U32(area, Ack),
            U32(area, Protocol),
            (AgentMeleeStatus)U32(area, Status),
            (AgentMeleeRefusal)U32(area, Refusal),
            U64(area, ArmCommit),
            U64(area, Token),
            U64(area, OwnerLease),
            U64(area, ObservedToken),
            U64(area, ShadowVtable),
            U64(area, LastRunTick),
            U64(area, Matches),
            U64(area, Delegated));
    }

    public static void WritePlan(Span<byte> section, AgentMeleePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (section.Length < TotalSize)
        {
            throw new ArgumentException("The melee area is absent.", nameof(section));
        }
        // Any failed check throws before a byte is written, so a rejected plan leaves the section
        // unchanged. The pattern matches also bind the execute and branch arrays used below, with
        // lengths from 1 to 16.
        if (plan.Token == 0 || plan.Token > MaxToken || plan.OwnerLease == 0
            || plan.ExecuteExpect is not { Length: > 0 and <= ExpectMax } execute
            || plan.BranchExpect is not { Length: > 0 and <= ExpectMax } branch
            || plan.VtableBytes != VtableSize
            || plan.PhaseDefinitionOffset != 0
            || !Speaks(plan.Protocol))
        {
            throw new ArgumentException($"The melee plan does not match protocol {plan.Protocol}.", nameof(plan));
        }
        var area = section.Slice(Offset, Size);
        Put32(area, Protocol, plan.Protocol);
        // ArmCommit is zeroed on every write, so a previous commit cannot satisfy Armed against
        // the new plan's token.
        Put64(area, ArmCommit, 0);
        Put32(area, OwnerPid, plan.OwnerPid);
        Put32(area, ActivityHandle, plan.ActivityHandle);
        Put64(area, OwnerStarted, plan.OwnerStarted);
        Put64(area, Token, plan.Token);
        Put64(area, Activity, plan.Activity);
        Put32(area, PhaseIndex, plan.PhaseIndex);
        Put32(area, VtableBytes, plan.VtableBytes);
        Put64(area, PhaseDefinition, plan.PhaseDefinition);
        Put64(area, Selector, plan.Selector);
        Put64(area, OriginalVtable, plan.OriginalVtable);
        Put64(area, OriginalExecute, plan.OriginalExecute);
        Put64(area, ExecuteBranch, plan.ExecuteBranch);
        Put64(area, Alpha, plan.Alpha);
        Put64(area, Beta, plan.Beta);
        Put64(area, DatabaseGlobal, plan.DatabaseGlobal);
        Put64(area, Database, plan.Database);
        // Both slots are zeroed before copying, so a shorter pattern leaves no bytes from an
        // earlier, longer one; the length check guarantees each copy fits its 16 bytes.
        area.Slice(ExecuteExpect, ExpectMax).Clear();
        area.Slice(BranchExpect, ExpectMax).Clear();
        execute.CopyTo(area.Slice(ExecuteExpect));
        branch.CopyTo(area.Slice(BranchExpect));
        Put32(area, ExecuteExpectLength, (uint)execute.Length);
        Put32(area, BranchExpectLength, (uint)branch.Length);
        // The validation above allows only 0 here, so this always writes zero.
        Put32(area, PhaseDefinitionOffset, plan.PhaseDefinitionOffset);
        Put32(area, Reserved, 0);
        // OwnerLease is written last; Command, Sequence, Ack, Status, Refusal and the agent's
        // counters are not written by this method.
        Put64(area, OwnerLease, plan.OwnerLease);
    }

    /// <summary>What the agent's phase, its block size, and its protocol must all allow
    /// before a melee plan may be written; empty when nothing refuses.</summary>
    public static string CapabilityRefusal(uint phase, uint blockSize, uint protocol)
    {
        // Phases below 7 take their message from AgentBlockLayout.ArmRefusal.
        if (phase < 7)
        {
            return AgentBlockLayout.ArmRefusal(phase);
        }
        // Phase 7, or a block shorter than 9384 bytes, means the loaded agent lacks the melee
        // area.
        if (phase < PhaseMelee || blockSize < TotalSize)
        {
            return "Restart CK3 to load the agent with melee result support.";
        }
        // Phase 8 with a 9384-byte block and protocol 3 returns empty, while protocol 4 returns
        // the mismatch message.
        return Speaks(protocol) ? string.Empty : "The melee result protocol does not match this Host.";
    }

    /// <summary>
    /// The Host's support for needed is checked first: needed 4 gives the no-protocol message. With
    /// needed 3, agent protocol 2 asks for a restart and protocol 3 returns empty.
    /// </summary>
    public static string ProtocolRefusal(uint protocol, uint needed) => Speaks(needed)
        ? (protocol >= needed ? string.Empty : "Restart CK3 to load the agent with this CK3's melee result support.")
        : $"This Host has no melee result protocol {needed}.";

    private static uint U32(ReadOnlySpan<byte> area, int at) => BitConverter.ToUInt32(area.Slice(at, 4));

    private static ulong U64(ReadOnlySpan<byte> area, int at) => BitConverter.ToUInt64(area.Slice(at, 8));

    /// <summary>
    /// The slices are exactly 4 or 8 bytes, so TryWriteBytes has room and its ignored result is
    /// always true.
    /// </summary>
    private static void Put32(Span<byte> area, int at, uint value) => BitConverter.TryWriteBytes(area.Slice(at, 4), value);

    private static void Put64(Span<byte> area, int at, ulong value) => BitConverter.TryWriteBytes(area.Slice(at, 8), value);
}
