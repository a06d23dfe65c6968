namespace JalleDex.Orchestration;

using JalleDex.Core;
using JalleDex.Core.Contract;
using JalleDex.Core.Writeback;
using JalleDex.Ck3;

/// <summary>The whole out-of-game plan for one event: memory writeback, written plan and battle state.</summary>
public sealed record ApplyOutcome(
    LiveWritebackPlan? Memory,
    WritebackPlan? Plan,
    LiveBattle? Battle,
    IReadOnlyList<CharacterFate> Fates,
    IReadOnlyList<Issue> Issues,
    string? Refusal,
    BattleIndex? Index = null,
    BattleResult? Result = null,
    bool Siege = false,
    SiegeConclusionPlan? Conclusion = null,
    BattleRequest? Request = null,
    GarrisonWritePlan? Garrison = null)
{
    /// <summary>True when nothing was refused, the memory patch is safe and a battle is present.</summary>
    public bool CanApply => Refusal is null && Memory is { IsSafeToWrite: true } && Battle is not null;

    /// <summary>
    /// A refused outcome carries no memory patch, plan, battle or fates. Because Refusal is set,
    /// CanApply is always false. Missing issues become an empty list so callers never see null.
    /// </summary>
    public static ApplyOutcome Refused(string why, IReadOnlyList<Issue>? issues = null) =>
        new(null, null, null, [], issues ?? [], why);
}

/// <summary>Planned closed-siege completion from CK3 progress.</summary>
public sealed record SiegeConclusionPlan(
    LiveSiege Siege,
    bool Applies,
    long? Progress,
    string? Refusal)
{
    /// <summary>True when the siege would finish.</summary>
    public bool WillConclude => Applies && Progress is long;
}

/// <summary>Garrison loss patch for a live siege.</summary>
public sealed record GarrisonWritePlan(
    LiveSiege Siege,
    GarrisonLosses.Plan? Losses,
    string? Refusal)
{
    /// <summary>True when nothing was refused and the losses plan writes.</summary>
    public bool WillWrite => Refusal is null && Losses is { Writes: true };
}
