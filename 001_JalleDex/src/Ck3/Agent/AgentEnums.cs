/*
 * Enums for an agent's health, its command channels, hunt and panel progress, effects, injection
 * results and run lifecycle. None sets explicit values other than aliases, so each starts at zero
 * with its first member, and a default value reads as that first state, such as Starting or Idle.
 */
namespace JalleDex.Ck3.Agent;

public enum AgentHealth
{
    Starting,
    Beating,
    NeverBeat,
    Stalled,
    /// <summary>
    /// Normal and Responding are aliases of Beating and share its value, so no comparison can tell
    /// them apart. Which of the three names ToString gives is not defined.
    /// </summary>
    Normal = Beating,
    Responding = Beating,
}

public enum CatchCommand
{
    Idle,
    Arm,
    Clear,
}

public enum Ck3Screen
{
    EventWindow,
    EventShown,
    ActivityScreen,
    EventPut,
}

public enum DeathGuard
{
    Unknown,
    Clear,
    AlreadyRecorded,
}

public enum DispatchCommand
{
    Idle,
    Submit,
    Clear,
}

public enum EffectKind
{
    None,
    Death,
    Wound,
    Maim,
}

public enum EffectRefusal
{
    None,
    Disabled,
    NoVictim,
    AlreadyDead,
    Unsupported,
    NoTarget,
}

public enum EffectStatus
{
    Pending,
    Applied,
    Refused,
    Disabled,
}

public enum HuntCommand
{
    Idle,
    Start,
    Stop,
}

public enum HuntState
{
    Idle,
    Sweeping,
    Found,
    Absent,
}

public enum InjectOutcome
{
    Loaded,
    AlreadyLoaded,
    Refused,
    Failed,
}

public enum PanelState
{
    Unknown,
    Open,
    Closed,
}

public enum PanelStep
{
    Wait,
    Read,
    Stalled,
}

/// <summary>
/// Members follow the x86-64 register encoding order, so cast to int Rax is 0, R8 is 8 and R15 is
/// 15.
/// </summary>
public enum Register
{
    Rax,
    Rcx,
    Rdx,
    Rbx,
    Rsp,
    Rbp,
    Rsi,
    Rdi,
    R8,
    R9,
    R10,
    R11,
    R12,
    R13,
    R14,
    R15,
}

public enum RunState
{
    Reserved,
    Prepared,
    Armed,
    Uncertain,
    Finished,
    Released,
    Abandoned,
}

public enum TraceCommand
{
    Idle,
    Arm,
    Clear,
}
