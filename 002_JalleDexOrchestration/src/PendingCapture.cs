using JalleDex.Ck3.Agent;
using JalleDex.Core.Writeback;

namespace JalleDex.Orchestration;

/// <summary>
/// One unresolved character-capture plan awaiting settlement.
/// </summary>
/// <param name="Fate">The character fate the plan belongs to.</param>
/// <param name="Plan">The capture plan details.</param>
public sealed record PendingCapture(CharacterFate Fate, Ck3CapturePlan Plan);

/// <summary>
/// A pending capture paired with its taken result.
/// </summary>
/// <param name="Captive">The pending capture that was taken.</param>
/// <param name="Result">The native capture-taken details.</param>
public sealed record CaptiveTaken(
    PendingCapture Captive,
    Ck3CaptureTaken Result);

/// <summary>
/// Ticket for one expected phase of a native archery activity.
/// </summary>
/// <param name="Token">Ticket token.</param>
/// <param name="Activity">The native <c>activity_id</c>.</param>
/// <param name="PhaseIndex">The zero-based expected phase.</param>
/// <param name="CommitUncertain">Whether the uncertain option is committed.</param>
public sealed record ArcheryReturnTicket(
    ulong Token,
    int Activity,
    int PhaseIndex,
    bool CommitUncertain = false);
