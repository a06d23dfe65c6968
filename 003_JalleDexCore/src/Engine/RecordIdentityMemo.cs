using System;
using System.Collections.Generic;

namespace JalleDex.Core.Engine
{
    /// <summary>
    /// Caches a read result under a key and the reference read from it: the same reference yields the same
    /// result, and a different reference rereads.  A result carrying pointers into the game's managed memory
    /// must pass <see langword="ReferenceEquals"/>, never <see langword="Equals"/>: the game moves and
    /// relocates records without changing them, so a structural match on moved memory would report an edition
    /// that no longer holds.  Only an identical reference is sound to reuse.
    /// </summary>
    public sealed class RecordIdentityMemo<TKey, TValue>
    {
        private readonly Dictionary<TKey, Entry> _entries;
        private readonly object _gate = new object();
        private long _reuses;
        private long _reads;

        public RecordIdentityMemo()
        {
            _entries = new Dictionary<TKey, Entry>();
        }

        public RecordIdentityMemo(IEqualityComparer<TKey> comparer)
        {
            _entries = new Dictionary<TKey, Entry>(comparer);
        }

        public long Reuses { get { lock (_gate) return _reuses; } }

        public long Reads { get { lock (_gate) return _reads; } }

        /// <summary>
        /// The cached value is reused only when the key matches and the record is the very same
        /// object. Any other record, including null after a non-null, calls read again and replaces
        /// the entry. The lock spans the read, so read runs under _gate and must not reenter this
        /// memo.
        /// </summary>
        public TValue Get(TKey key, object record, Func<TKey, TValue> read)
        {
            if (read == null)
                throw new ArgumentNullException(nameof(read));

            lock (_gate)
            {
                // The operands are typed object, so == compares references here, as the summary
                // requires.
                if (_entries.TryGetValue(key, out var cached) && cached.Record == record)
                {
                    _reuses++;
                    return cached.Value;
                }
                var fresh = read(key);
                _entries[key] = new Entry(record, fresh);
                _reads++;
                return fresh;
            }
        }

        private readonly struct Entry
        {
            internal Entry(object record, TValue value)
            {
                Record = record;
                Value = value;
            }

            internal object Record { get; }

            internal TValue Value { get; }
        }
    }
}
