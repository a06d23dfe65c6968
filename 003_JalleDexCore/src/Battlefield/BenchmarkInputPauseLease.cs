/*
 * Suppresses a boolean callback flag on a set of agents for a timed run and makes sure each
 * suppressed flag is put back. Begin moves Waiting to Arming; while arming, TrySuppress journals
 * an agent with its identity value, writes false and reads it back; Tick moves to Measuring after
 * half a second and to Restoring after five seconds, then restores every journaled agent. Each
 * state-changing method runs under one lock, and most methods that take a thread argument treat a
 * mismatch as failure, close the lease and restore. The epoch rises on each stage change, so a
 * caller holding an older epoch cannot suppress.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDex.Core.Battlefield {
    public sealed class BenchmarkInputPauseLease<T> where T : class {
        /// <summary>
        /// Holds the identity value captured at suppression, so Restore can refuse to touch an
        /// agent whose identity has since changed.
        /// </summary>
        private sealed class Entry {
            internal readonly ulong Pointer;
            internal Entry(ulong pointer) { Pointer = pointer; }
        }

        /// <summary>
        /// Keys the journal and retired set on object instance, even when T overrides Equals or
        /// GetHashCode.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<T> {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(T left, T right) { return ReferenceEquals(left, right); }
            public int GetHashCode(T value) { return RuntimeHelpers.GetHashCode(value); }
        }

        /// <summary>
        /// The usual path is Waiting, Arming, Measuring, Restoring, Finished; Close can jump to
        /// Restoring from any stage except Finished.
        /// </summary>
        public enum Stage { Waiting, Arming, Measuring, Restoring, Finished }

        public bool Failed { get; private set; }
        public string Detail { get; private set; } = "waiting";
        public int TotalSuppressed { get; private set; }
        /// <summary>
        /// Counts agents retired while still journaled, once per agent.
        /// </summary>
        public int TotalRetired { get; private set; }

        private readonly Func<T, bool> _read;
        private readonly Action<T, bool> _write;
        private readonly Func<T, ulong> _identity;
        private readonly long _frequency;
        private readonly int _thread;
        private readonly object _gate = new object();
        /// <summary>
        /// Agents whose flag was written false and not yet restored and verified; a non-empty
        /// journal means a restoration is still owed.
        /// </summary>
        private readonly Dictionary<T, Entry> _journal = new Dictionary<T, Entry>(ReferenceComparer.Instance);
        /// <summary>
        /// Agents that may never be suppressed again; cleared only by EndLiveScope or Abandon.
        /// </summary>
        private readonly HashSet<T> _retired = new HashSet<T>(ReferenceComparer.Instance);
        private Stage _stage;
        private long _epoch;
        private long _armedAt;
        private long _measuringAt;
        /// <summary>
        /// Once false, every method except Abandon returns early, so no agent is read or written
        /// again.
        /// </summary>
        private bool _live = true;

        public BenchmarkInputPauseLease(Func<T, bool> read, Action<T, bool> write,
            Func<T, ulong> identity, long frequency, int ownerThread) {
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _write = write ?? throw new ArgumentNullException(nameof(write));
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            // Frequency is the number of time units per second and is used as a divisor, so it
            // must be positive.
            if (frequency <= 0L) throw new ArgumentOutOfRangeException(nameof(frequency));
            if (ownerThread <= 0) throw new ArgumentOutOfRangeException(nameof(ownerThread));
            _frequency = frequency;
            _thread = ownerThread;
        }

        public Stage CurrentStage { get { lock(_gate){ return _stage; } } }
        public long Epoch { get { lock(_gate){ return _epoch; } } }
        public int Remaining { get { lock(_gate){ return _journal.Count; } } }

        public void Begin(long now, int thread) {
            lock (_gate) {
                // Begin works only once from Waiting; repeated calls are ignored.
                if (!_live || _stage != Stage.Waiting) return;
                // On a mismatch Owner closes to Restoring; the journal is still empty in Waiting,
                // so nothing needs restoring.
                if (!Owner(thread)) return;
                _armedAt = now;
                _stage = Stage.Arming;
                ++_epoch;
                Detail = "arming for half a wall second";
            }
        }

        /// <summary>
        /// Returns true only when the agent's flag was true and now reads back false; an agent
        /// whose flag is already false is not journaled, so it is never set to true later.
        /// </summary>
        public bool TrySuppress(T agent, long observedEpoch, int thread) {
            if (agent == null) throw new ArgumentNullException(nameof(agent));
            lock (_gate) {
                if (!_live) return false;
                // A call from the wrong thread restores everything already journaled; RestoreAll
                // may throw out of here.
                if (!Owner(thread)) { RestoreAll(); return false; }
                if (_stage != Stage.Arming || observedEpoch != _epoch ||
                    _retired.Contains(agent) || _journal.ContainsKey(agent)) return false;
                try {
                    ulong pointer = _identity(agent);
                    if (pointer == 0UL) throw new InvalidOperationException(
                        "The live callback identity was zero.");
                    if (!_read(agent)) return false;
                    // Journaling before the write means that if the write or the read-back throws,
                    // the entry remains and a later RestoreAll can set the flag back to true.
                    _journal.Add(agent, new Entry(pointer));
                    _write(agent, false);
                    if (_read(agent)) throw new InvalidOperationException(
                        "The callback flag did not read back false.");
                    ++TotalSuppressed;
                    return true;
                } catch {
                    Failed = true;
                    Close("arming failed; restoration pending");
                    throw;
                }
            }
        }

        public void Tick(long now, int thread) {
            lock (_gate) {
                if (!_live) return;
                if (!Owner(thread)) { RestoreAll(); return; }
                // The half-second threshold is rounded up: frequency 1001 gives 500 + 1 = 501
                // units. Due is false while now is before _armedAt.
                if (_stage == Stage.Arming && Due(now, _armedAt, (_frequency / 2L) + (_frequency % 2L))) {
                    // Bumping the epoch here freezes the cohort: epochs observed during Arming no
                    // longer match, and the stage is no longer Arming.
                    _stage = Stage.Measuring; _measuringAt = now; ++_epoch;
                    Detail = "five wall seconds; cohort frozen";
                }
                // Whole seconds by integer division: frequency 1000 and 4999 elapsed gives 4, not
                // done; 5000 gives 5.
                if (_stage == Stage.Measuring && now >= _measuringAt &&
                    (ulong)(now - _measuringAt) / (ulong)_frequency >= 5UL) {
                    Close("measurement complete; restoration pending");
                }
                // Restoring is retried on every Tick until the journal is empty; if any entry
                // fails, RestoreAll throws out of Tick.
                if (_stage == Stage.Restoring) RestoreAll();
            }
        }

        public void Abort(string reason, int thread) {
            lock (_gate) {
                if (!_live || _stage == Stage.Finished) return;
                // Aborting before measurement completes counts as failure; aborting while Waiting
                // or Restoring does not, unless the thread differs.
                if (_stage == Stage.Arming || _stage == Stage.Measuring) Failed = true;
                Close(reason);
                if (thread != _thread) Failed = true;
                RestoreAll();
            }
        }

        /// <summary>
        /// Marks the agent so it can never be suppressed again and, on the owner thread, restores
        /// it at once if it is journaled.
        /// </summary>
        public void RetireAtLiveBarrier(T agent, int thread) {
            if (agent == null) return;
            lock (_gate) {
                if (!_live) return;
                bool inserted = _retired.Add(agent);
                bool had = _journal.ContainsKey(agent);
                if (had && inserted) ++TotalRetired;
                try {
                    // On a thread mismatch the retired agent is restored through RestoreAll along
                    // with every other entry.
                    if (thread != _thread) {
                        Failed = true;
                        Close("retirement thread mismatch; synchronous restoration only");
                        RestoreAll();
                        return;
                    }
                    if (had) Restore(agent);
                } catch {
                    Failed = true; Close("live agent retirement failed"); throw;
                }
            }
        }

        /// <summary>
        /// Acts only while live entries remain; failStop is expected not to return in that case, so
        /// returning with entries still present throws.
        /// </summary>
        public void FailStopIfUnrestored(string reason, Action<string> failStop) {
            if (failStop == null) throw new ArgumentNullException(nameof(failStop));
            lock (_gate) {
                if (!_live || _journal.Count == 0) return;
                Failed = true;
                Close(reason);
                failStop(reason);
                if (_live && _journal.Count != 0) throw new InvalidOperationException(
                    "Private fail-stop returned while callback flags remained unverified.");
            }
        }

        /// <summary>
        /// If RestoreAll throws, the lease stays live in Restoring, so a later call can retry
        /// before the scope is marked finished.
        /// </summary>
        public void EndLiveScope(int thread) {
            lock (_gate) {
                if (!_live) return;
                Close("live mission scope ending");
                RestoreAll();
                _live = false; _retired.Clear(); _stage = Stage.Finished; ++_epoch;
            }
        }

        /// <summary>
        /// Drops the journal without calling identity, read or write; entries still present are
        /// recorded only as a failure.
        /// </summary>
        public void Abandon() {
            lock (_gate) {
                if (_journal.Count != 0) {
                    // No stale native object may be touched during late abandonment.
                    Failed = true; Detail = "late cleanup found unrestored entries; no stale native access attempted";
                }
                _live = false; _journal.Clear(); _retired.Clear(); _stage = Stage.Finished; ++_epoch;
            }
        }

        /// <summary>
        /// Besides returning false, a mismatch marks the lease failed and closes it.
        /// </summary>
        private bool Owner(int thread) {
            if (thread == _thread) return true;
            Failed = true;
            Close("thread mismatch; no new suppression, synchronous restoration only");
            return false;
        }

        private void Close(string reason) {
            // Close never reopens a finished lease; otherwise it moves to Restoring and bumps the
            // epoch so outstanding epochs go stale.
            if (_stage == Stage.Finished) return;
            _stage = Stage.Restoring; ++_epoch; Detail = reason;
        }

        private void RestoreAll() {
            // Copies the keys because Restore removes entries from the journal during the loop.
            List<T> entries = new List<T>(_journal.Keys);
            Exception first = null;
            foreach (T agent in entries) {
                // Keeps going past a failed agent so the others are still restored; the first
                // exception becomes the inner exception.
                try { Restore(agent); }
                catch (Exception exception) { Failed = true; if (first == null) first = exception; }
            }
            // Finished only once every entry is gone; otherwise the stage stays as it was,
            // normally Restoring, for a retry.
            if (_journal.Count == 0) _stage = Stage.Finished;
            if (first != null) {
                // Never report success while an entry remains.
                throw new InvalidOperationException(
                    "Live callback restoration will retry.", first);
            }
        }

        private void Restore(T agent) {
            Entry entry;
            if (!_journal.TryGetValue(agent, out entry)) return;
            // The identity is checked before any read or write; on a mismatch the entry stays
            // journaled and the lease closes.
            if (_identity(agent) != entry.Pointer) {
                Failed = true;
                Close("native identity changed; no stale native query attempted");
                throw new InvalidOperationException(
                    "The journaled native identity changed before retirement.");
            }
            // Writes true only if the flag still reads false; if something else already set it to
            // true, the entry is simply dropped.
            if (!_read(agent)) {
                _write(agent, true);
                if (!_read(agent)) throw new InvalidOperationException(
                    "The callback flag did not restore.");
            }
            _journal.Remove(agent);
        }

        private static bool Due(long now, long start, long ticks) {
            // The explicit now >= start check keeps a clock that went backwards from wrapping in
            // the unsigned comparison.
            return now >= start && (ulong)(now - start) >= (ulong)ticks;
        }
    }
}
