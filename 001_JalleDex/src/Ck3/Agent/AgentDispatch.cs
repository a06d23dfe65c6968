namespace JalleDex.Ck3.Agent;

/// <summary>Reads the action-dispatch section (spec/ACTION.md §8). <see cref="Read"/> takes the whole section and slices the dispatch block out of it.</summary>
public static class AgentDispatch
{
    /// <summary>Start of struct ck3_agent_dispatch_state within the section.</summary>
    public const int Offset = 8_040;

    public const int MaxItems = 16;
    public const int ItemSize = 64;

    public const int Command = 0, Sequence = 4, Ack = 8, Count = 12, Enabled = 16, Applied = 20, Refused = 24,
        EntryRva = 28, TransactionRva = 32, Reserved0 = 36, CharacterManager = 40, LastRunTick = 48, Runs = 56,
        EntryOriginal = 64, EntryFlags = 65, EntryExpectLength = 66, EntryExpect = 67, Items = 72, StubAddress = 1_096;
    public const int ItemToken = 0, ItemKind = 8, ItemStatus = 12, ItemVictim = 16, ItemKiller = 24, ItemReason = 32, ItemCampaignTime = 40, ItemTick = 48, ItemRefusal = 56;

    public const uint FlagArmed = 1, FlagFired = 2, FlagFailed = 4, FlagMismatch = 8;
    /// <summary>
    /// Size is StubAddress (1 096) plus its 8 bytes.
    /// </summary>
    public const int Size = 1_104;

    /// <summary>The section length needed to hold the dispatch block (<see cref="Offset"/> + <see cref="Size"/>).</summary>
    public const int TotalSize = 9_144;

    /// <summary>Internal-probe phase for the dispatch stage.</summary>
    public const uint PhaseDispatch = 6;

    /// <summary>
    /// Returns null for a short section instead of throwing. Every offset below is relative to the
    /// sliced block.
    /// </summary>
    public static DispatchState? Read(ReadOnlySpan<byte> section)
    {
        // Length check is against the documented total (9 144).
        if (section.Length < TotalSize)
            return null;

        var d = section[Offset..(Offset + Size)];
        // The count is capped at MaxItems, so a damaged count never reads past the 16 slots: 72 +
        // 16 × 64 = 1 096, which is where StubAddress begins.
        int count = (int)Math.Min(BitConverter.ToUInt32(d[Count..]), (uint)MaxItems);
        // All four flags live in this single byte at offset 65, so each flag must stay below 256.
        byte flags = d[EntryFlags];

        var items = new DispatchItem[count];
        for (int i = 0; i < count; i++)
        {
            // Item i starts at 72 + i × 64, so item 2 starts at offset 200 of the block.
            int o = Items + i * ItemSize;
            items[i] = new(
                BitConverter.ToUInt64(d[(o + ItemToken)..]),
                (EffectKind)BitConverter.ToUInt32(d[(o + ItemKind)..]),
                (EffectStatus)BitConverter.ToUInt32(d[(o + ItemStatus)..]),
                BitConverter.ToUInt64(d[(o + ItemVictim)..]),
                BitConverter.ToUInt64(d[(o + ItemKiller)..]),
                BitConverter.ToUInt64(d[(o + ItemReason)..]),
                BitConverter.ToUInt64(d[(o + ItemTick)..]),
                (EffectRefusal)BitConverter.ToUInt32(d[(o + ItemRefusal)..]));
        }

        return new(
            (DispatchCommand)BitConverter.ToUInt32(d[Command..]),
            BitConverter.ToUInt32(d[Sequence..]),
            BitConverter.ToUInt32(d[Ack..]),
            BitConverter.ToUInt32(d[Enabled..]) != 0,
            BitConverter.ToUInt32(d[Applied..]),
            BitConverter.ToUInt32(d[Refused..]),
            BitConverter.ToUInt32(d[EntryRva..]),
            (flags & FlagArmed) != 0,
            (flags & FlagFired) != 0,
            (flags & FlagFailed) != 0,
            d[EntryOriginal],
            BitConverter.ToUInt64(d[Runs..]),
            BitConverter.ToUInt64(d[LastRunTick..]),
            BitConverter.ToUInt64(d[StubAddress..]),
            items,
            (flags & FlagMismatch) != 0);
    }
}

/// <summary>One entry of the action FIFO, read back from the probe (mirrors ck3_agent_dispatch_item, 64 bytes).</summary>
public sealed record DispatchItem(
    ulong Token, EffectKind Kind, EffectStatus Status, ulong Victim, ulong Killer, ulong Reason,
    ulong Tick, EffectRefusal Refusal);
