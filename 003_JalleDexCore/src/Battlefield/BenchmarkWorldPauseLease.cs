/*
 * Pauses a mission once, 45 seconds after arming, holds the pause for five seconds, then writes
 * back the earlier pause value. Arm records the time unless the mission changed or is already
 * paused; Tick takes the pause when it is due and the mission is eligible, and on later ticks
 * releases it through Dispose when the duration passes, eligibility lapses or the lease is
 * finished. Each step checks sameMission and reads the current flag first; if the mission changed
 * or someone else cleared the pause, the lease gives up ownership without writing. Every write is
 * verified by reading it back.
 */
using System;
using System.Runtime.CompilerServices;

namespace JalleDex.Core.Battlefield {
    // Generic, dependency-free guarded measurement lease.
    public sealed class BenchmarkWorldPauseLease : IDisposable {
        /// <summary>
        /// Seconds from Arm until the pause, and the pause length.
        /// </summary>
        public const int DelaySeconds = 45;
        public const int DurationSeconds = 5;
        private readonly Func<bool> _sameMission;
        private readonly Func<bool> _eligible;
        private readonly Func<bool> _read;
        private readonly Action<bool> _write;
        private readonly long _frequency;
        private long _armedAt;
        private long _startedAt;
        private bool _armed;
        /// <summary>
        /// Flag value read just before pausing; because a true value finishes without writing, it
        /// is false whenever the lease owns the pause.
        /// </summary>
        private bool _original;
        public bool Started { get; private set; }
        public bool Finished { get; private set; }
        public bool OwnsPause { get; private set; }
        public string Detail { get; private set; } = "not armed";

        public BenchmarkWorldPauseLease(Func<bool> sameMission, Func<bool> eligible,
            Func<bool> read, Action<bool> write, long frequency) {
            _sameMission = sameMission ?? throw new ArgumentNullException(nameof(sameMission));
            _eligible = eligible ?? throw new ArgumentNullException(nameof(eligible));
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _write = write ?? throw new ArgumentNullException(nameof(write));
            if (frequency <= 0L) throw new ArgumentOutOfRangeException(nameof(frequency));
            _frequency = frequency;
        }

        public void Arm(long now) {
            if (_armed || Finished) return;
            if (!_sameMission()) { FinishWithoutWrite("mission ownership changed before arming"); return; }
            if (_read()) { FinishWithoutWrite("the mission was already paused"); return; }
            _armedAt = now; _armed = true; Detail = "armed";
        }

        public void Tick(long now) {
            if (OwnsPause) {
                if (!_sameMission()) { FinishWithoutWrite("mission ownership changed; no other mission was written"); return; }
                if (!_read()) { FinishWithoutWrite("an external pause change was preserved"); return; }
                // Finished with OwnsPause still set means an earlier Dispose threw after setting
                // Finished, so Tick retries the release here.
                if (Finished || !_eligible() || Due(now, _startedAt, 5)) Dispose();
                return;
            }
            // Not due until 45 whole seconds: frequency 1000 and 44999 elapsed gives 44, so Tick
            // waits.
            if (Finished || !_armed || !Due(now, _armedAt, 45)) return;
            if (!_sameMission() || !_eligible()) { FinishWithoutWrite("the mission was ineligible when the pause was due"); return; }
            _original = _read();
            if (_original) { FinishWithoutWrite("the mission was already paused when the pause was due"); return; }
            // OwnsPause is set before the write, so if the write or the read-back throws, Dispose
            // still tries to restore.
            _startedAt = now; Started = true; OwnsPause = true; Detail = "pause restoration pending"; _write(true);
            if (!_read()) throw new InvalidOperationException("The mission pause did not read back.");
            Detail = "paused";
        }

        public void Dispose() {
            // Setting Finished first means the lease can never be armed again; without an owned
            // pause nothing is written.
            Finished = true;
            if (!OwnsPause) return;
            if (!_sameMission()) { FinishWithoutWrite("mission ownership changed; no other mission was written"); return; }
            if (!_read()) { FinishWithoutWrite("an external pause change was preserved"); return; }
            Detail = "pause restoration pending"; _write(_original);
            // Throwing leaves OwnsPause set, so a later Dispose or Tick retries the restore.
            if (_read() != _original) throw new InvalidOperationException("The previous mission pause did not read back.");
            OwnsPause = false; Detail = "the previous mission pause was restored and verified";
        }
        private bool Due(long now, long start, int seconds) {
            return now >= start && (ulong)(now - start) / (ulong)_frequency >= (ulong)seconds;
        }
        private void FinishWithoutWrite(string detail) {
            OwnsPause = false; Finished = true; Detail = detail;
        }
    }
}
