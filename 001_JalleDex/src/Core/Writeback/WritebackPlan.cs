using JalleDex.Core.Ck3;

namespace JalleDex.Core.Writeback;

/// <summary>
/// The complete, **reviewable** outcome of a battle, ready to apply to save
/// state. Nothing in this stage touches player files: the plan is the output,
/// and an explicit writer applies it.
/// </summary>
public sealed class WritebackPlan
{
    public WritebackPlan(
        string battleId,
        SideRole? winner,
        IReadOnlyList<SideWriteback> sides,
        IReadOnlyList<Issue> issues)
    {
        BattleId = battleId;
        Winner = winner;
        Sides = sides;
        Issues = issues;
    }

    public string BattleId { get; }

    /// <summary>
    /// Null means no outcome was decided; such a plan can never pass IsSafeToWrite.
    /// </summary>
    public SideRole? Winner { get; }

    public IReadOnlyList<SideWriteback> Sides { get; }

    public IReadOnlyList<Issue> Issues { get; }

    public bool HasErrors => Issues.Any(i => i.Severity == IssueSeverity.Error);

    /// <summary>
    /// Warnings block writing just as errors do, so any non-info issue fails the gate.
    /// </summary>
    public bool HasWarnings => Issues.Any(i => i.Severity == IssueSeverity.Warning);

    /// <summary>
    /// True when nothing is known to be wrong — the gate a future save-writer
    /// must require before it is allowed to apply this plan.
    /// </summary>
    public bool IsSafeToWrite => Winner is not null && !HasErrors && !HasWarnings;

    /// <summary>
    /// Has no winner and no sides, so the result is never writable, even when called with no
    /// issues.
    /// </summary>
    public static WritebackPlan Refused(string battleId, params Issue[] issues) =>
        new(battleId, null, new List<SideWriteback>(), issues);
}
