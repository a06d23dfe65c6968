using System;
using System.Collections.Generic;
using System.Threading;

namespace JalleDex.Core.Ck3;

/// <summary>
/// Two decoded gamestate tables, held at a time.
///
/// A unified battle is opened in a session and then served: the replay is
/// walked once to open it, and again when the battle is rendered.  Both visits
/// land on the same run.  Reading the save's gamestate is most of that cost,
/// and the table is immutable once decoded, so the second visit - and every
/// visit after it - is free.
///
/// Kept to two, least recently used first out.  Keys are compared without
/// regard to case.
/// </summary>
public sealed class Ck3TableCache<T>
{
    /// <summary>The number of tables held at once.</summary>
    public const int Kept = 2;

    private readonly int _keep;
    private readonly object _gate = new();

    // Most recently used first.
    private readonly List<(string Key, Lazy<T> Table)> _recent = new();

    public Ck3TableCache(int keep = Kept)
    {
        // A keep of zero would evict each table as soon as it was added.
        if (keep < 1)
            throw new ArgumentOutOfRangeException(nameof(keep), keep,
                "a cache keeps one table or more");
        _keep = keep;
    }

    public int Count { get { lock (_gate) return _recent.Count; } }

    public T GetOrAdd(string key, Func<T> read)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));
        if (read == null)
            throw new ArgumentNullException(nameof(read));

        Lazy<T> table;
        lock (_gate)
        {
            // A linear scan is enough because the list never holds more than the kept count.
            int at = _recent.FindIndex(entry => string.Equals(entry.Key, key,
                StringComparison.OrdinalIgnoreCase));
            if (at >= 0)
            {
                var hit = _recent[at];
                table = hit.Table;
                // An entry already at the front stays where it is.
                if (at > 0)
                {
                    _recent.RemoveAt(at);
                    _recent.Insert(0, hit);
                }
            }
            else
            {
                // Lazy's ordinary mode is the one for a table that more than
                // one thread may race to build.  Eviction drops the entry but
                // never a build already under way.
                table = new Lazy<T>(read, LazyThreadSafetyMode.ExecutionAndPublication);
                // The new entry goes in before trimming, so the trim never removes it.
                _recent.Insert(0, (key, table));
                if (_recent.Count > _keep)
                    _recent.RemoveRange(_keep, _recent.Count - _keep);
            }
        }

        try
        {
            // The read runs outside the lock, so a slow decode never blocks other keys. Callers
            // racing on one key wait on the same Lazy. A caller whose entry was evicted meanwhile
            // still gets its table.
            return table.Value;
        }
        catch
        {
            // A build that fails yields the same exception to every caller
            // when the entry lives on.  A truncated save is worth another
            // look once the reader is done writing it, so the entry goes
            // with the failure.
            lock (_gate)
                _recent.RemoveAll(entry => ReferenceEquals(entry.Table, table));
            // Rethrows with the original stack trace.
            throw;
        }
    }
}
