using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Deterministic handoff for the turn queue: the next entrant is taken only when
    /// it is named exactly once among the entrants.
    /// </summary>
    public static class ArcheryTurnOrder
    {
        public static bool TryNext(
            Queue<string> pending, IEnumerable<string> entrantIds, out string heroId)
        {
            heroId = string.Empty;
            if (pending == null || entrantIds == null || pending.Count == 0) return false;
            string next = pending.Peek();
            // Comparison is ordinal and case-sensitive. A blank head, or one missing or repeated
            // among the entrants, stays queued, and every later call fails until the entrants
            // change.
            if (string.IsNullOrWhiteSpace(next) || entrantIds.Count(id =>
                    string.Equals(id, next, StringComparison.Ordinal)) != 1)
                return false;
            heroId = pending.Dequeue();
            return true;
        }
    }
}
