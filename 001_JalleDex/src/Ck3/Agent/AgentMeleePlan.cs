// Lockstep with KB_MELEE_* in src/agent.h, kb_melee_handoff and their
// KB_STATUS_MELEE_* offsets in src/melee.h.
namespace JalleDex.Ck3.Agent;

/// <summary>
/// Byte-array members compare by reference under record equality, so equal expect bytes held in
/// separate arrays make unequal plans.
/// </summary>
public sealed record AgentMeleePlan(
    uint OwnerPid,
    uint ActivityHandle,
    ulong OwnerStarted,
    ulong Token,
    ulong Activity,
    uint PhaseIndex,
    uint VtableBytes,
    ulong PhaseDefinition,
    ulong Selector,
    ulong OriginalVtable,
    ulong OriginalExecute,
    ulong ExecuteBranch,
    ulong Alpha,
    ulong Beta,
    ulong DatabaseGlobal,
    ulong Database,
    byte[] ExecuteExpect,
    byte[] BranchExpect,
    uint PhaseDefinitionOffset,
    ulong OwnerLease,
    uint Protocol);
