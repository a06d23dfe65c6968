/*
 * Manages Host operation leases as files under a "leases" folder, each named from a lowercase
 * 32-digit GUID and holding that same id as its content. TryCreate reserves a new lease with
 * create-new semantics. IsActive treats a lease as live only while its file holds its id and no
 * ".cancelled" marker exists beside it. Release and receipt commits coordinate through one named
 * mutex per lease path. TryRelease writes the cancellation marker first, so readers see the lease
 * as inactive at once, and then waits on that mutex through TryAcquireCommit, so a commit already
 * holding it finishes before the lease and marker are deleted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JalleDex.Core
{
    /// <summary>
    /// A live request's operation lease. CK3's executable is an identifying
    /// snapshot, but it is not proof that the writing Host instance is still
    /// alive; this independent owner lets a later Host reclaim abandoned work.
    /// </summary>
    public static class BattleRequestLease
    {
        /// <summary>
        /// Tries at most eight fresh GUIDs. FileMode.CreateNew fails when the file already exists,
        /// which reserves the id atomically against a concurrent creator.
        /// </summary>
        public static bool TryCreate(string exchangeDirectory, out string leaseId, out string problem)
        {
            leaseId = null;
            problem = string.Empty;
            try
            {
                Directory.CreateDirectory(Path.Combine(exchangeDirectory, "leases"));
                for (var collision = 0; collision < 8; collision++)
                {
                    var id = Guid.NewGuid().ToString("N");
                    var path = PathFor(exchangeDirectory, id);
                    // Only an IOException raised while the target now exists counts as a collision
                    // and is retried. Any other failure falls to the outer handler and ends the
                    // attempt with a problem text.
                    try
                    {
                        using (var stream = new FileStream(
                            path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                        using (var writer = new StreamWriter(stream))
                        {
                            // IsActive later compares the file content with this id, so a lease
                            // file with other contents never counts as active.
                            writer.Write(id);
                            leaseId = id;
                            return true;
                        }
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                        // Another live request won this unlikely identifier.
                    }
                }
                problem = "could not allocate a unique Host operation lease";
                return false;
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is NotSupportedException)
            {
                problem = "could not create the Host operation lease: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// An invalid id, a missing lease file, an existing cancellation marker or any file error
        /// all yield false, so a true answer only comes from a readable, uncancelled lease.
        /// </summary>
        public static bool IsActive(string exchangeDirectory, string leaseId)
        {
            if (!IsValidId(leaseId)) return false;
            try
            {
                var path = PathFor(exchangeDirectory, leaseId);
                var cancelled = CancelledPathFor(exchangeDirectory, leaseId);
                if (File.Exists(cancelled) || !File.Exists(path)) return false;
                // Read before checking the marker again so release cannot race past us.
                return string.Equals(File.ReadAllText(path), leaseId, StringComparison.Ordinal) &&
                    !File.Exists(cancelled);
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Holds the same lock used by release until the caller disposes the
        /// returned owner. A receipt commit can then decide atomically that it
        /// owns terminal lease cleanup.
        /// </summary>
        public static bool TryAcquireCommit(
            string exchangeDirectory,
            string leaseId,
            out IDisposable ownership,
            out string problem,
            TimeSpan? timeout = null)
        {
            ownership = null;
            problem = string.Empty;
            if (!IsValidId(leaseId))
            {
                problem = "'" + leaseId + "' is not a valid Host operation lease id";
                return false;
            }
            Mutex mutex = null;
            var locked = false;
            try
            {
                // The mutex name is derived from the lease path, so every process in the same
                // session that uses the same exchange directory and id contends for one lock. The
                // default wait is 5 seconds.
                mutex = new Mutex(false, CommitMutexName(exchangeDirectory, leaseId));
                // An abandoned mutex means the previous holder exited without releasing it. The
                // wait still grants ownership, so it counts as acquired.
                try { locked = mutex.WaitOne(timeout ?? TimeSpan.FromSeconds(5)); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked)
                {
                    problem = "timed out waiting to commit Host operation lease '" + leaseId + "'";
                    return false;
                }
                // The returned owner must be disposed on the thread that acquired it, because a
                // .NET Mutex belongs to the thread that waited on it and ReleaseMutex from another
                // thread throws.
                ownership = new CommitOwnership(mutex);
                mutex = null; // ownership owns the lock until disposed
                return true;
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is NotSupportedException)
            {
                problem = "could not lock Host operation lease '" + leaseId + "': " + ex.Message;
                return false;
            }
            finally
            {
                // After a successful handover mutex is null here, so this releases and disposes
                // the lock only when the handover did not happen.
                if (locked && mutex != null) mutex.ReleaseMutex();
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Marking first makes IsActive false immediately, and then waiting on the commit lock lets
        /// a receipt commit that already holds it complete before the lease file is removed. If the
        /// lock times out, the marker stays in place and the method returns false.
        /// </summary>
        public static bool TryRelease(
            string exchangeDirectory,
            string leaseId,
            out string problem,
            TimeSpan? timeout = null)
        {
            problem = string.Empty;
            if (!IsValidId(leaseId))
            {
                problem = "'" + leaseId + "' is not a valid Host operation lease id";
                return false;
            }
            if (!TryMarkCancelled(exchangeDirectory, leaseId, out problem)) return false;

            if (!TryAcquireCommit(exchangeDirectory, leaseId, out var ownership, out problem, timeout))
            {
                return false;
            }
            using (ownership)
            {
                try
                {
                    var path = PathFor(exchangeDirectory, leaseId);
                    if (!File.Exists(path))
                    {
                        // A commit whose cleanup failed can leave an inert marker.
                        // In all marker-bearing states the lease is not committed,
                        // so only this owner may discard the marker itself.
                        TryDelete(CancelledPathFor(exchangeDirectory, leaseId));
                        return true;
                    }
                    // Delete failures are swallowed here and judged instead by whether the file
                    // still exists afterwards.
                    try { File.Delete(path); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    if (!File.Exists(path))
                    {
                        TryDelete(CancelledPathFor(exchangeDirectory, leaseId));
                        return true;
                    }
                    // A locked lease can survive. Keep the marker consistent with
                    // that state; an interrupted delete will simply leave an
                    // already-cancelled lease for the next owner to clean up.
                    var cancelledPath = CancelledPathFor(exchangeDirectory, leaseId);
                    // The marker is re-read before the retry. If it no longer holds this id,
                    // release stops with a problem rather than treating foreign content as its own
                    // cancellation.
                    if (!string.Equals(File.ReadAllText(cancelledPath), leaseId, StringComparison.Ordinal))
                    {
                        problem = $"cancellation marker '{cancelledPath}' is corrupt";
                        return false;
                    }
                    TryDelete(path);
                    // The marker is removed only once the lease file is gone. If the lease
                    // survives, the marker stays so IsActive keeps reporting it inactive, and the
                    // method still returns true.
                    if (!File.Exists(path)) TryDelete(cancelledPath);
                    return true;
                }
                catch (Exception ex) when (
                    ex is IOException || ex is UnauthorizedAccessException ||
                    ex is ArgumentException || ex is NotSupportedException)
                {
                    problem = "could not release Host operation lease '" + leaseId + "': " + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Dispose swaps the mutex out with Interlocked.Exchange, so a second Dispose finds null
        /// and does nothing instead of releasing twice.
        /// </summary>
        private sealed class CommitOwnership : IDisposable
        {
            private Mutex mutex;
            public CommitOwnership(Mutex mutex) { this.mutex = mutex; }
            public void Dispose()
            {
                var owned = Interlocked.Exchange(ref mutex, null);
                if (owned == null) return;
                owned.ReleaseMutex();
                owned.Dispose();
            }
        }

        /// <summary>
        /// Create-new semantics keep one marker per lease even under concurrent releases. The
        /// content check afterwards rejects a marker that does not hold exactly this lease id.
        /// </summary>
        private static bool TryMarkCancelled(string exchangeDirectory, string leaseId, out string problem)
        {
            var path = CancelledPathFor(exchangeDirectory, leaseId);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!File.Exists(path))
                {
                    try
                    {
                        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.Write(leaseId);
                        }
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                        // A concurrent release already recorded the same intent.
                    }
                }
                if (!string.Equals(File.ReadAllText(path), leaseId, StringComparison.Ordinal))
                {
                    problem = $"cancellation marker '{path}' is corrupt";
                    return false;
                }
                problem = string.Empty;
                return true;
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is NotSupportedException)
            {
                problem = "could not cancel Host operation lease '" + leaseId + "': " + ex.Message;
                return false;
            }
        }

        private static string PathFor(string exchangeDirectory, string leaseId) =>
            Path.Combine(exchangeDirectory, "leases", "battle-request-" + leaseId + ".lease");

        private static string CancelledPathFor(string exchangeDirectory, string leaseId) =>
            Path.Combine(exchangeDirectory, "leases", "battle-request-" + leaseId + ".cancelled");

        /// <summary>
        /// The full lease path is upper-cased before hashing, so spellings that differ only in case
        /// share one lock. The 64-character hex digest keeps path separators out of the name under
        /// the session-local "Local\" namespace.
        /// </summary>
        private static string CommitMutexName(string exchangeDirectory, string leaseId)
        {
            using (var sha = SHA256.Create())
            {
                var fullPath = Path.GetFullPath(PathFor(exchangeDirectory, leaseId)).ToUpperInvariant();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(fullPath));
                return "Local\\JalleDex.BattleRequestCommit." + BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Failures are ignored here; callers check File.Exists afterwards where the outcome
        /// matters.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Parsing in "N" format accepts exactly 32 hex digits in either case, so the extra
        /// comparison rejects upper-case ids. A null id fails the parse before ToLowerInvariant is
        /// reached.
        /// </summary>
        private static bool IsValidId(string leaseId) =>
            Guid.TryParseExact(leaseId, "N", out var guid) &&
            string.Equals(leaseId, leaseId.ToLowerInvariant(), StringComparison.Ordinal);
    }
}
