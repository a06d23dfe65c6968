using System;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Deterministic gameplay clock for one archery turn.  An AI archer's shoot-off
    /// turn is limited to eight seconds; every other turn gets sixty.
    /// </summary>
    public sealed class ArcheryTurnClock
    {
        public const float AiShootOffSeconds = 8f;
        public const float RetargetSeconds = 4f;

        private readonly bool shortAiTurn;
        private bool retargeted;

        public ArcheryTurnClock(bool aiControlled, bool shootOff)
        {
            shortAiTurn = aiControlled && shootOff;
            LimitSeconds = shortAiTurn ? AiShootOffSeconds : 60f;
        }

        public float LimitSeconds { get; }
        public float Elapsed { get; private set; }
        /// <summary>
        /// The limit itself counts as expired, e.g. exactly 60 seconds on a 60-second turn.
        /// </summary>
        public bool Expired => Elapsed >= LimitSeconds;

        public void Advance(float seconds)
        {
            // NaN, infinite and negative steps throw, so Elapsed only grows.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f)
                throw new ArgumentOutOfRangeException(nameof(seconds));
            Elapsed += seconds;
        }

        /// <summary>
        /// A one-time four-second shoot-off retarget for an AI archer that has not
        /// released yet and whose turn has not expired.
        /// </summary>
        public bool TryRetarget(int actualReleases)
        {
            // The retarget opens at 4 seconds and closes once the 8-second limit is reached, only
            // before any release and only once per clock.
            if (!shortAiTurn || retargeted || actualReleases != 0 || Elapsed < RetargetSeconds || Expired)
                return false;
            retargeted = true;
            return true;
        }
    }
}
