using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>A numeric ranged ability interpolated from its two native anchors.</summary>
    public sealed record ArcheryAccuracyProfile(
        int BowSkill,
        float WeaponInaccuracy,
        float AiShooterError)
    {
        /// <summary>The accuracy of a shooter with the given bow skill, clamped to 0-400: the lower the skill, the wider the spread.</summary>
        public static ArcheryAccuracyProfile FromBowSkill(int bowSkill)
        {
            // The stored skill is the clamped value, not the one passed in.
            var skill = Math.Max(0, Math.Min(bowSkill, 400));
            // Runs from 1 at skill 0 down to 0 at skill 400.
            var proficiency = Math.Max(0f, Math.Min(1f, 1f - skill / 400f));
            // Skill 200 gives 0.5, so weapon 0.008 and ai 0.005. Skill 0 gives 0.043 and 0.014;
            // skill 400 gives the floors 0.003 and 0.002.
            var weapon = 0.003f + 0.04f * proficiency * proficiency * proficiency;
            var ai = 0.002f + 0.012f * proficiency * proficiency;
            return new ArcheryAccuracyProfile(skill, weapon, ai);
        }
    }

    /// <summary>
    /// Measures how long an AI archer has gone without releasing, and says when it
    /// should be given its target again.
    /// </summary>
    public sealed class ArcheryAiRecoveryClock
    {
        public const float RetrySeconds = 4f;

        private readonly bool enabled;
        private int releases;
        private double idle;

        public ArcheryAiRecoveryClock(bool aiControlled, bool shootOff)
        {
            // When disabled, Advance only checks its seconds and always returns false.
            enabled = aiControlled && !shootOff;
        }

        /// <summary>A target was sent; the idle time starts over.</summary>
        public void Targeted() => idle = 0d;

        /// <summary>Record native's current release count before the next tick.</summary>
        public void Released(int actualReleases)
        {
            // The counter may only grow. A lower count throws; an equal one leaves the idle time
            // running.
            if (actualReleases < releases)
            {
                throw new ArgumentOutOfRangeException(nameof(actualReleases));
            }

            if (actualReleases == releases)
            {
                return;
            }

            releases = actualReleases;
            idle = 0d;
        }

        /// <summary>Measure one simulation interval before changing any weapon order.</summary>
        /// <remarks>
        /// <paramref name="actualReleases"/> is native's release counter. Returns true once
        /// the archer has gone <see cref="RetrySeconds"/> without a release.
        /// </remarks>
        public bool Advance(
            float seconds,
            int actualReleases,
            bool active,
            bool settling)
        {
            // Seconds are checked even when the clock is disabled or paused.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds));
            }

            // Inactive or settling intervals add no idle time and do not read the counter, so a
            // release made meanwhile resets the clock on the next counted interval.
            if (!enabled || !active || settling)
            {
                return false;
            }

            if (actualReleases < releases)
            {
                throw new ArgumentOutOfRangeException(nameof(actualReleases));
            }

            // The interval in which a release shows up is not added to the idle time.
            if (actualReleases > releases)
            {
                Released(actualReleases);
                return false;
            }

            // With 1.5-second intervals and no release, idle reaches 4.5 on the third interval and
            // returns true.
            idle += seconds;
            if (idle < RetrySeconds)
            {
                return false;
            }

            // Reset so the next retry waits another full RetrySeconds.
            idle = 0d;
            return true;
        }
    }

    /// <summary>A target of the archers AI, with its distance and the native weapon range against it.</summary>
    public readonly struct ArcheryAiTarget
    {
        public ArcheryAiTarget(int id, float distance, float nativeRange, bool intact = true)
        {
            Id = id;
            Distance = distance;
            NativeRange = nativeRange;
            Intact = intact;
        }

        public int Id { get; }
        public float Distance { get; }
        public float NativeRange { get; }
        public bool Intact { get; }
    }
    public static class ArcheryAiTargets
    {
        public const int MaximumChoices = 5;

        /// <summary>The targets of the plan, nearest inside range first.</summary>
        /// <remarks>
        /// Intact targets at a known, non-negative distance are ordered nearest first. Those
        /// within their known native range are chosen, at most <see cref="MaximumChoices"/>;
        /// on a retry the previous target is left out while another remains. With none in
        /// range and range not ready, the nearest target is chosen alone.
        /// </remarks>
        public static IReadOnlyList<int> Choices(
            IReadOnlyList<ArcheryAiTarget> targets, bool rangeReady,
            int? previous = null, bool retry = false)
        {
            if (targets is null)
            {
                throw new ArgumentNullException(nameof(targets));
            }

            // Checked over all targets, so a repeated identity throws even when one of the copies
            // would be filtered out.
            if (targets.Select(target => target.Id).Distinct().Count() != targets.Count)
            {
                throw new ArgumentException(
                    "archery AI targets repeat an identity", nameof(targets));
            }

            // Ties in distance go to the lower identity, so the order is the same on every call.
            var ordered = targets
                .Where(target => target.Intact && Finite(target.Distance)
                    && target.Distance >= 0f)
                .OrderBy(target => target.Distance).ThenBy(target => target.Id).ToArray();
            // A range that is NaN, infinite, zero or negative is unknown and never puts a target
            // in play.
            var play = ordered
                .Where(target => KnownRange(target.NativeRange)
                    && target.Distance <= target.NativeRange).ToArray();
            if (play.Length != 0)
            {
                // The previous target is dropped only when another in-range target remains; if it
                // is the only one, it stays.
                if (retry && previous is { } third &&
                    play.Any(target => target.Id != third))
                {
                    play = play.Where(target => target.Id != third).ToArray();
                }

                // The cap applies after the previous target is dropped, so a retry can still yield
                // five.
                return play.Take(MaximumChoices).Select(target => target.Id).ToArray();
            }

            // If range is ready and nothing is in range, the result is empty rather than the
            // nearest target.
            return ordered.Length != 0 && !rangeReady
                ? new[] { ordered[0].Id }
                : Array.Empty<int>();
        }

        private static bool KnownRange(float range) =>
            Finite(range) && range > 0f;

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
