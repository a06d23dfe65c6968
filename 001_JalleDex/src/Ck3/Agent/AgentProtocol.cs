/*
 * Command, status and refusal codes for preparing archery and melee, each backed by uint for a
 * fixed four-byte width. The archery and melee sets list their shared members in the same order,
 * so equal names carry equal numbers.
 */
namespace JalleDex.Ck3.Agent;

public enum AgentArcheryCommand : uint
{
    Idle,
    Prepare,
    Cancel,
}

public enum AgentArcheryRefusal : uint
{
    None,
    Protocol,
    Busy,
    Plan,
    Owner,
    Bytes,
    Object,
    Allocation,
    Changed,
    OwnerGone,
    /// <summary>
    /// Ineligible, value 10, has no melee counterpart; the melee refusals stop at OwnerGone, value
    /// 9.
    /// </summary>
    Ineligible,
}

public enum AgentArcheryStatus : uint
{
    Idle,
    Prepared,
    Consuming,
    Consumed,
    Cancelled,
    Refused,
}

public enum AgentMeleeCommand : uint
{
    Idle,
    Prepare,
    Cancel,
}

public enum AgentMeleeRefusal : uint
{
    None,
    Protocol,
    Busy,
    Plan,
    Owner,
    Bytes,
    Object,
    Allocation,
    Changed,
    OwnerGone,
}

public enum AgentMeleeStatus : uint
{
    Idle,
    Prepared,
    Consuming,
    Consumed,
    Cancelled,
    Refused,
}
