using JalleDex.Ck3.Agent;

namespace JalleDex.Orchestration;

/// <summary>
/// The result of reading a native archery panel against a ticket.
/// </summary>
/// <param name="Token">Ticket token.</param>
/// <param name="State">Reading lifecycle state.</param>
/// <param name="Why">Diagnostic reason.</param>
/// <param name="Native">Native panel snapshot.</param>
/// <param name="Activity">Observed native <c>activity_id</c>.</param>
/// <param name="ExpectedPhaseIndex">The ticket phase being compared.</param>
/// <param name="CurrentPhaseIndex">Observed native
/// <c>current_phase_index</c>.</param>
public sealed record ArcheryReturnReading(
    ulong Token,
    ArcheryReturnState State,
    string Why,
    AgentArcheryState? Native = null,
    int? Activity = null,
    int? ExpectedPhaseIndex = null,
    int? CurrentPhaseIndex = null);
