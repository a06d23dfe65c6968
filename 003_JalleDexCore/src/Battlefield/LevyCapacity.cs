using System;
using System.Collections.Generic;
using System.Linq;

using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// How many groups a side's levy needs, given its men and how many fit in one group,
    /// against the groups it is left with.
    /// </summary>
    public sealed record LevyCapacity(int Men, int PerGroup, int Groups)
    {
        /// <summary>
        /// The number of command groups; eight unless set otherwise.
        /// </summary>
        public int CommandGroups { get; init; } = 8;

        /// <summary>
        /// The groups it needs, a share filling to the top.
        /// </summary>
        public int Wanted => PerGroup > 0 ? (int)Math.Max(1, ((long)Math.Max(0, Men) + PerGroup - 1) / PerGroup) : 1;

        /// <summary>
        /// Whether it has fewer groups than it needs.
        /// </summary>
        public bool IsLimited => PerGroup > 0 && Men > 0 && Math.Max(1, Groups) < Wanted;

        /// <summary>
        /// A short line naming the figures behind it, in English.
        /// </summary>
        public string Notice =>
            $"Your levy has {Men:N0} men and needs {Wanted} groups at {PerGroup:N0} per group. "
          + $"Keeping your regiments separate leaves it {Math.Max(1, Groups)} group(s) within the "
          + (CommandGroups == 16 ? "sixteen" : "eight") + " command groups.";

        /// <summary>
        /// <see cref="Notice"/> in the listener's own language.
        /// </summary>
        public string NoticeInLanguage(string language) =>
            (CommandGroups == 16
                ? BattleText.For(language).Interpolated(
                    $"Your levy has {Men:N0} men and needs {Wanted} groups at {PerGroup:N0} per group. Keeping your regiments separate leaves it {Math.Max(1, Groups)} group(s) within the sixteen command groups.")
                : BattleText.For(language).Interpolated(
                    $"Your levy has {Men:N0} men and needs {Wanted} groups at {PerGroup:N0} per group. Keeping your regiments separate leaves it {Math.Max(1, Groups)} group(s) within the eight command groups."));

        /// <summary>
        /// The regular slot with the fewest standing men (the lowest slot on a tie).
        /// When nothing is standing, or no regular slot has men, the planned slot stands.
        /// </summary>
        public static int Reinforcement(int planned, IReadOnlyDictionary<int, int>? standing, int slotCount = 8)
        {
            // The slot count is checked before the null early return, so it is validated on every
            // call.
            FormationIndexLayout.ValidateCount(slotCount);
            // No counts means no basis to move reinforcements, so the plan stands.
            if (standing == null) return planned;
            // Only regular slots holding men count. Ties on men go to the lower key, e.g. {2:15,
            // 0:15, 5:40} picks 0.
            var up = standing
                .Where(p => FormationIndexLayout.IsRegular(p.Key, slotCount) && p.Value > 0)
                .OrderBy(p => p.Value).ThenBy(p => p.Key).ToList();
            // The planned slot comes back unchecked. It need not be regular or appear in the
            // counts.
            return up.Count > 0 ? up[0].Key : planned;
        }
    }
}
