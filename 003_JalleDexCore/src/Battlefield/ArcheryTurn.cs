/*
 * Tracks one entrant's archery turn. Release counts arrows up to the budget, and Hit scores each
 * eligible pot at most once, never giving more points than shots released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Accepts only the loaded arrows that can destroy one eligible pot.
    /// </summary>
    public sealed class ArcheryTurn
    {
        /// <summary>
        /// Pots already scored this turn; its size is Points.
        /// </summary>
        private readonly HashSet<int> targets = new HashSet<int>();
        private readonly HashSet<int> eligible;

        public ArcheryTurn(string heroId, int arrowBudget, IEnumerable<int> eligibleTargets = null)
        {
            if (string.IsNullOrWhiteSpace(heroId)) throw new ArgumentException(
                "An archery turn needs its entrant.", nameof(heroId));
            switch (arrowBudget)
            {
                // Only budgets of 1 or 12 are accepted. With no eligible list, every target from 0
                // to 12 is eligible.
                case 1: case 12:
                    var eligibleArray = (eligibleTargets ?? Enumerable.Range(0, 13)).ToArray();
                    eligible = new HashSet<int>(eligibleArray);
                    // Comparing the set size with the array length rejects duplicates, and an
                    // empty list is refused.
                    if (eligibleArray.Length == 0 || eligible.Count != eligibleArray.Length
                        || eligibleArray.Any(t => t < 0 || t >= 13))
                        throw new ArgumentException(
                            "An archery turn needs distinct eligible physical targets.", nameof(eligibleTargets));
                    HeroId = heroId; ArrowBudget = arrowBudget; break;
                default: throw new ArgumentOutOfRangeException(nameof(arrowBudget));
            }
        }

        public string HeroId { get; }
        public int ArrowBudget { get; }
        public int Shots { get; private set; }
        public int Points => targets.Count;

        public bool Release(string heroId)
        {
            // Calls for another hero, or calls past the budget, leave Shots unchanged.
            if (heroId != HeroId || Shots >= ArrowBudget) return false;
            ++Shots;
            return true;
        }

        public bool Hit(string heroId, int target, bool arrow, bool destroyed)
        {
            // The Points >= Shots test ties scoring to releases. After one Release the first valid
            // Hit returns true, and a second Hit is refused until another Release.
            if (heroId != HeroId || !arrow || !destroyed
                || target < 0 || target >= 13 || !eligible.Contains(target)
                || targets.Contains(target) || Points >= Shots) return false;
            return targets.Add(target);
        }
    }
}
