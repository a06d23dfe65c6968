/*
 * Runs a five-second measurement window and publishes per-tick proofs through three writer
 * callbacks: active, fault and tick. Begin writes active 0 and fault 0; each tick, EnterTick hands
 * out a positive tag, TryPublish writes that tag and then active 1, and ExitTick writes active 0
 * again. Calls must come in that order on the owner thread, with the same tag; any break closes
 * the window as failed, which writes active 0 and fault 1. A writer that throws routes through
 * HeaderFailure, which ends the window for good before the exception escapes.
 */
using System;

namespace JalleDex.Core.Battlefield {
    public sealed class BenchmarkNativeInputWindow {
        public enum Stage { Waiting, Measuring, Finished }

        public bool Failed { get; private set; }
        public string Detail { get; private set; } = "waiting";
        /// <summary>
        /// Incremented only after both publication writes succeed.
        /// </summary>
        public long PublishedTicks { get; private set; }
        public Stage CurrentStage { get { lock (_gate) return _stage; } }
        /// <summary>
        /// Exposes the tag counter: 0 before the first EnterTick, then one higher per tick; closing
        /// does not change it.
        /// </summary>
        public int Epoch { get { lock (_gate) return _tag; } }

        private readonly long _frequency;
        private readonly int _ownerThread;
        private readonly Action<int> _active;
        private readonly Action<int> _fault;
        private readonly Action<int> _tick;
        private readonly object _gate = new object();
        private Stage _stage;
        private long _started;
        private int _tag;
        /// <summary>
        /// True between EnterTick and ExitTick; a second EnterTick while set is treated as nesting
        /// and closes the window.
        /// </summary>
        private bool _insideTick;

        public BenchmarkNativeInputWindow(long frequency, int ownerThread,
            Action<int> writeActive, Action<int> writeFault, Action<int> writeTick) {
            if (frequency <= 0L) throw new ArgumentOutOfRangeException(nameof(frequency));
            if (ownerThread <= 0) throw new ArgumentOutOfRangeException(nameof(ownerThread));
            _frequency = frequency;
            _ownerThread = ownerThread;
            _active = writeActive ?? throw new ArgumentNullException(nameof(writeActive));
            _fault = writeFault ?? throw new ArgumentNullException(nameof(writeFault));
            _tick = writeTick ?? throw new ArgumentNullException(nameof(writeTick));
        }

        public bool Begin(long now, int thread) {
            lock (_gate) {
                if (_stage != Stage.Waiting) return false;
                if (thread != _ownerThread) {
                    CloseCore("owner thread changed before measurement", true);
                    return false;
                }
                try {
                    // Clears both headers before measurement starts, so Measuring never begins on
                    // stale values.
                    _active(0);
                    _fault(0);
                } catch {
                    HeaderFailure();
                    throw;
                }
                _started = now;
                _stage = Stage.Measuring;
                Detail = "five wall seconds; fresh successful whole pre-tick proofs only";
                return true;
            }
        }

        public int EnterTick(long now, int thread) {
            lock (_gate) {
                // 0 is never a valid tag; TryPublish and ExitTick reject any tag at or below 0.
                if (_stage != Stage.Measuring) return 0;
                // Expiry is checked before the thread, so an expired window closes as a success
                // even when the call comes from another thread.
                if (Expired(now)) {
                    CloseCore("five wall seconds complete", false); return 0;
                }
                // At int.MaxValue the next increment would overflow, so the window closes instead
                // of wrapping.
                if (thread != _ownerThread || _insideTick || _tag == int.MaxValue) {
                    CloseCore("unexpected thread, nested tick or exhausted tick token", true);
                    return 0;
                }
                try { _active(0); } catch { HeaderFailure(); throw; }
                _insideTick = true;
                // Tags run 1, 2, 3 and so on, one per tick.
                int tag = ++_tag;
                return tag;
            }
        }

        public bool TryPublish(int tag, long now, int thread) {
            lock (_gate) {
                if (_stage != Stage.Measuring) return false;
                if (Expired(now)) { CloseCore("five wall seconds complete", false); return false; }
                if (thread != _ownerThread || !_insideTick || tag <= 0 || tag != _tag) {
                    CloseCore("pre-tick publication lost its owner or token", true);
                    return false;
                }
                // Writes the tag before setting active to 1, so the tag is already in place when
                // active reads 1.
                try { _tick(tag); _active(1); } catch { HeaderFailure(); throw; }
                ++PublishedTicks; return true;
            }
        }

        public void ExitTick(int tag, int thread) {
            lock (_gate) {
                if (_stage != Stage.Measuring) return;
                // ExitTick must come from the owner with the tag EnterTick returned; a mismatch
                // closes the window as failed.
                if (!_insideTick || tag <= 0 || tag != _tag || thread != _ownerThread) {
                    CloseCore("tick finalizer lost its owner or token", true); return;
                }
                // Active returns to 0 at the end of the tick, so a publication covers only the
                // tick that made it.
                try { _active(0); } catch { HeaderFailure(); throw; }
                _insideTick = false;
            }
        }

        public void Tick(long now, int thread) {
            lock (_gate) {
                if (_stage != Stage.Measuring) return;
                if (thread != _ownerThread) { CloseCore("screen thread changed", true); return; }
                if (Expired(now)) CloseCore("five wall seconds complete", false);
            }
        }

        public void Close(string reason, bool invalid = true) { lock (_gate) CloseCore(reason, invalid); }
        private bool Expired(long now) {
            // Same whole-second rule as elsewhere: frequency 1000 and 5000 elapsed gives 5,
            // expired.
            return now >= _started && (ulong)(now - _started) / (ulong)_frequency >= 5UL;
        }
        private void CloseCore(string reason, bool invalid) {
            // Sets Finished before writing, so a throwing writer cannot leave the window
            // Measuring; repeat closes are ignored.
            if (_stage == Stage.Finished) return;
            _stage = Stage.Finished; _insideTick = false;
            Failed |= invalid; Detail = reason;
            try { _active(0); } catch { HeaderFailure(); throw; }
            try { _fault(1); } catch { HeaderFailure(); throw; }
        }

        // Publication is canceled before the caught write exception can escape.
        private void HeaderFailure() {
            // Swallows its own writer exceptions so that the exception the caller caught is the
            // one rethrown.
            _stage = Stage.Finished; _insideTick = false; Failed = true;
            Detail = "owned sidecar header write failed; publication permanently canceled";
            try { _active(0); } catch { }
            try { _fault(1); } catch { }
        }
    }
}
