using JalleDex.Ck3.Agent;
using JalleDex.Core.Writeback;
using JalleDex.Ck3;
using System;
using System.Collections.Generic;

namespace JalleDex.Orchestration;

/// <summary>
/// A sibling trait call held against the reload-complete fence: Committed
/// → applied by the orchestrator's bounded post-reload window (against its registered
/// material), else parked with a natural-language reason matched to the cause.
/// </summary>
public sealed record PendingTrait(CharacterFate Fate, Ck3TraitCall Call);

/// <summary>
/// The shell-driven commit's outcome: Applied=true (CK3 reloaded, bridge compiled, all
/// verified-swap FS writes landed) or a described/clamped failure (the FS is tree-
/// reverted).
/// </summary>
public sealed record ApplyCommitOutcome(bool Applied, SaveBackupOutcome Backup, int RegimentsWritten, bool PartWritten, string? Failure,
    IReadOnlyList<string>? Notes = null, IReadOnlyList<AppliedFate>? Fates = null,
    IReadOnlyList<PendingTrait>? PendingTraits = null,
    bool SiegeConcluded = false,
    JalleDex.Ck3.PendingAssaultRecord? AssaultRecord = null,
    IReadOnlyList<JalleDex.Ck3.AssaultCredit>? AssaultCredits = null)
{
    /// <summary>
    /// Redeclaring the positional property turns a null argument into an empty array, so readers
    /// can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<JalleDex.Ck3.AssaultCredit> AssaultCredits { get; init; } = AssaultCredits ?? Array.Empty<JalleDex.Ck3.AssaultCredit>();

    /// <summary>
    /// Same null-to-empty rule as AssaultCredits.
    /// </summary>
    public IReadOnlyList<PendingTrait> PendingTraits { get; init; } = PendingTraits ?? Array.Empty<PendingTrait>();

    /// <summary>
    /// No constructor parameter; set only by initializer or with-expression, otherwise empty.
    /// </summary>
    public IReadOnlyList<PendingCapture> PendingCaptures { get; init; } = Array.Empty<PendingCapture>();

    /// <summary>
    /// Stays null unless an initializer sets it.
    /// </summary>
    public int? GarrisonLeft { get; init; }

    /// <summary>
    /// Null fates read back empty.
    /// </summary>
    public IReadOnlyList<AppliedFate> Fates { get; init; } = Fates ?? Array.Empty<AppliedFate>();
}
