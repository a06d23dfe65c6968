using System.Collections.Generic;

namespace JalleDex.Core.Contract;

/// <summary>
/// The answer to a joust: who held the saddle, what the judges gave each rider across all the passes,
/// and how the joust was decided.
/// </summary>
public sealed record JoustResult(
    string WinnerId,
    IReadOnlyList<JoustScore> Scores,
    JoustDecision Decision,
    int Passes);
