using System;
using System.Collections.Generic;

namespace JalleDex.Ck3.Agent;

public sealed record HuntReading(
    HuntState State,
    bool Acknowledged,
    IReadOnlyList<HuntHit> Hits,
    uint Sweeps,
    ulong SweptBytes,
    TimeSpan LastSweep)
{
    /// Queued (waiting for the boot rendezvous) or sweeping now.
    public bool Working => State is HuntState.Sweeping or HuntState.Absent;
}

// The feeder's side of the AOB hunt footer.  Layout is the contract in
// src/agent.h (KB_STATUS_HUNT_* / KB_HUNT_*) — change both together.  All
// offsets are into the raw status-section bytes the v3 consumer reads, so they
// need no sidecar.
public static class AgentHunt
{
    public const int Offset = 6336; // KB_STATUS_HUNT_OFF
    public const int MaxNeedles = 8; // KB_HUNT_MAX_NEEDLES
    public const int MaxHits = 16; // KB_HUNT_MAX_HITS
    public const int HitSize = 16; // sizeof(kb_hunt_hit)
    public const int Command = 0, Sequence = 4, Ack = 8, State = 12,
                     NeedleCount = 16, Reserved0 = 20, Needles = 24,
                     HitCount = 56, Sweeps = 60, SweptBytes = 64,
                     LastSweepMs = 72, FoundTick = 80, Hits = 88,
                     HitNeedle = 0, HitReserved = 4, HitAddress = 8;
    /// kb_hunt_t sizeof — the entry must contain the whole footer or the
    /// consumer clamps the offset away and the hunt silently never runs.
    public const int Size = 344;
    /// <summary>
    /// Offset plus Size: 6336 + 344 = 6680 bytes must be present before the footer can be sliced.
    /// </summary>
    public const int TotalSize = 6336 + 344;
    public const uint PhaseHunt = 4; // KB_STATUS_PHASE_HUNT

    /// Snapshot the hunt region out of the shared status mapping; empty while
    /// the runtime predates KB_HUNT_VERSION (its consumer ignores the footer)
    /// or before the entry is published.
    public static HuntReading Read(ReadOnlySpan<byte> section)
    {
        // A shorter section yields an idle, empty reading instead of letting Slice throw.
        if (section.Length < TotalSize)
            return new HuntReading(HuntState.Idle, false, Array.Empty<HuntHit>(), 0, 0, TimeSpan.Zero);
        var h = section.Slice(Offset, Size);
        var state = BitConverter.ToUInt32(h.Slice(State, 4));
        // Clamped to MaxHits so a bad count cannot index past the hit table; Hits 88 + 16 × 16 =
        // 344 fills Size exactly.
        var count = (int)Math.Min(BitConverter.ToUInt32(h.Slice(HitCount, 4)), MaxHits);
        var hits = new HuntHit[count];
        for (var i = 0; i < count; i++)
        {
            // Entry i starts at 88 + 16i, e.g. i = 2 at 120; the needle index is read at o because
            // HitNeedle is 0.
            var o = Hits + i * HitSize;
            hits[i] = new HuntHit(
                (int)BitConverter.ToUInt32(h.Slice(o, 4)),
                BitConverter.ToInt64(h.Slice(o + HitAddress, 8)));
        }

        // States above 3 read as Idle; a request is acknowledged once Ack equals Sequence.
        return new HuntReading(
            state <= 3 ? (HuntState)state : HuntState.Idle,
            BitConverter.ToUInt32(h.Slice(Ack, 4)) == BitConverter.ToUInt32(h.Slice(Sequence, 4)),
            hits,
            BitConverter.ToUInt32(h.Slice(Sweeps, 4)),
            BitConverter.ToUInt64(h.Slice(SweptBytes, 8)),
            TimeSpan.FromMilliseconds(BitConverter.ToUInt64(h.Slice(LastSweepMs, 8))));
    }
}
