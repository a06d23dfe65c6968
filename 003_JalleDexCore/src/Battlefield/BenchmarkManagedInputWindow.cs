/*
 * Times a five-second measurement window in which callbacks are counted either as skipped or as
 * falling back to the original. Begin starts Measuring on the owner thread; TryFilter returns true
 * only for owner-thread calls that carry the current epoch and are marked no-op; Tick closes the
 * window after five seconds. A call on another thread closes the window as failed. The epoch rises
 * at start and at close, so epochs captured earlier stop matching.
 */
using System;
using System.Threading;

namespace JalleDex.Core.Battlefield {
    public sealed class BenchmarkManagedInputWindow {
        public enum Stage { Waiting, Measuring, Finished }

        public bool Failed { get; private set; }
        public string Detail { get; private set; } = "waiting";
        /// <summary>
        /// Read with Volatile.Read without taking the lock; writes happen under the lock.
        /// </summary>
        public int Epoch { get { return Volatile.Read(ref _epoch); } }
        public Stage CurrentStage { get { lock (_gate) return _stage; } }
        public long Skipped { get { lock (_gate) return _skipped; } }
        public long Fallback { get { lock (_gate) return _fallback; } }

        private readonly long _frequency;
        private readonly int _ownerThread;
        private readonly object _gate = new object();
        private Stage _stage;
        private int _epoch;
        private long _started;
        private long _skipped;
        private long _fallback;

        public BenchmarkManagedInputWindow(long frequency, int ownerThread) {
            if (frequency <= 0L) throw new ArgumentOutOfRangeException(nameof(frequency));
            if (ownerThread <= 0) throw new ArgumentOutOfRangeException(nameof(ownerThread));
            _frequency = frequency;
            _ownerThread = ownerThread;
        }

        public bool Begin(long now, int thread) {
            lock (_gate) {
                if (_stage != Stage.Waiting) return false;
                // The wrong thread before start finishes the window as failed, so Begin cannot be
                // retried.
                if (thread != _ownerThread) { CloseCore("owner thread changed before measurement", true); return false; }
                _started = now; ++_epoch; _stage = Stage.Measuring;
                Detail = "five wall seconds; native callbacks remain enabled";
                return true;
            }
        }

        /// <summary>
        /// True tells the caller to skip the callback; false means the original runs. Outside
        /// Measuring it returns false without counting.
        /// </summary>
        public bool TryFilter(int observedEpoch, int thread, bool currentlyNoOp) {
            lock (_gate) {
                if (_stage != Stage.Measuring) return false;
                if (thread != _ownerThread) {
                    ++_fallback; CloseCore("callback arrived on another thread; original continues", true);
                    return false;
                }
                // A stale epoch or a callback that is not a no-op counts as a fallback but does
                // not fail the window.
                if (observedEpoch != _epoch || !currentlyNoOp) { ++_fallback; return false; }
                ++_skipped; return true;
            }
        }

        public void Tick(long now, int thread) {
            lock (_gate) {
                if (_stage != Stage.Measuring) return;
                if (thread != _ownerThread) {
                    CloseCore("screen thread changed; original callbacks continue", true); return;
                }
                // Whole seconds by integer division; while now is before _started, the window
                // never completes.
                if (now >= _started && (ulong)(now - _started) / (ulong)_frequency >= 5UL) {
                    CloseCore("five wall seconds complete", false);
                }
            }
        }

        public void Close(string reason, bool invalid = true) { lock (_gate) CloseCore(reason, invalid); }

        /// <summary>
        /// Only the first close takes effect, so its reason and failure flag stick; a normal
        /// five-second close passes invalid as false.
        /// </summary>
        private void CloseCore(string reason, bool invalid) {
            if (_stage == Stage.Finished) return;
            Failed |= invalid; Detail = reason; _stage = Stage.Finished; ++_epoch;
        }
    }
}
