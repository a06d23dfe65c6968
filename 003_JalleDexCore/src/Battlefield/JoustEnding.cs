using System.Collections.Generic;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// What a joust resolved to: who won it on points, and how it got there.
    /// </summary>
    public sealed record JoustEnding(
        string WinnerId,
        IReadOnlyList<JoustScore> Scores,
        JoustDecision Decision,
        int Passes)
    {
        /// <summary>An abandoned joust: no winner, no scores and no passes.</summary>
        public static readonly JoustEnding Abandoned =
            new(null, [], JoustDecision.Abandoned, 0);
    }
}
