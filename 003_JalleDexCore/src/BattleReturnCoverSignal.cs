/*
 * Runs a three-stage handshake in a "return-covers" folder, with one file per stage named after
 * the lease GUID and holding the battle id. The stages go armed, then requested, then covered.
 * Each check requires the earlier stages to match the same battle id and the lease to be active,
 * both before and after any write, so a lease released mid-step makes that step report false.
 * WaitUntilCovered places the request and polls for the covered file for at most MaximumWait.
 * Clear removes only the stage files that belong to the given battle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace JalleDex.Core
{
    /// <summary>
    /// A tiny, bounded request/observed-cover protocol between the exclusive
    /// operation lease holder and CK3's one-shot return observer. It deliberately
    /// leaves no notice: if the mod never observes it, Host exits and the lease
    /// expires.
    /// </summary>
    public static class BattleReturnCoverSignal
    {
        /// <summary>
        /// Hard ceiling for WaitUntilCovered; any longer requested wait is clamped to it.
        /// </summary>
        public static readonly TimeSpan MaximumWait = TimeSpan.FromSeconds(5);

        /// <summary>Lets one lease owner distinguish a real operation from a stale-marker meta operation.</summary>
        public static bool Arm(string directory, string leaseId, string battleId) =>
            Active(directory, leaseId, battleId) && Write(PathFor(directory, leaseId, ".armed"), battleId)
                && Active(directory, leaseId, battleId);

        public static bool IsArmed(string directory, string leaseId, string battleId) =>
            Active(directory, leaseId, battleId) && Matches(PathFor(directory, leaseId, ".armed"), battleId) &&
                Active(directory, leaseId, battleId);

        public static bool Request(string directory, string leaseId, string battleId)
        {
            if (!IsArmed(directory, leaseId, battleId)) return false;
            // An existing matching request file is left as it is, so repeating Request for the
            // same battle does not rewrite it.
            return (Matches(PathFor(directory, leaseId, ".request"), battleId)
                    || Write(PathFor(directory, leaseId, ".request"), battleId))
                && IsArmed(directory, leaseId, battleId);
        }

        public static bool IsRequested(string directory, string leaseId, string battleId) =>
            IsArmed(directory, leaseId, battleId) && Matches(PathFor(directory, leaseId, ".request"), battleId) &&
                Active(directory, leaseId, battleId);

        public static bool Covered(string directory, string leaseId, string battleId) =>
            IsRequested(directory, leaseId, battleId) && Write(PathFor(directory, leaseId, ".covered"), battleId) &&
                IsRequested(directory, leaseId, battleId);

        public static bool IsCovered(string directory, string leaseId, string battleId) =>
            IsRequested(directory, leaseId, battleId) && Matches(PathFor(directory, leaseId, ".covered"), battleId) &&
                Active(directory, leaseId, battleId);

        public static bool WaitUntilCovered(
            string directory, string leaseId, string battleId, TimeSpan? within = null)
        {
            if (!Request(directory, leaseId, battleId)) return false;
            var allowed = within ?? MaximumWait;
            // For example, a within of 10 seconds is cut to 5. A zero or negative allowance ends
            // after one IsCovered check.
            if (allowed > MaximumWait) allowed = MaximumWait;
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                if (IsCovered(directory, leaseId, battleId)) return true;
                // IsRequested also re-checks the armed file and the lease, so a released lease or
                // a cleared request ends the wait early with false.
                if (!IsRequested(directory, leaseId, battleId) || stopwatch.Elapsed >= allowed) return false;
                var remaining = allowed - stopwatch.Elapsed;
                if (remaining <= TimeSpan.Zero) return false;
                // Sleeps at most 25 ms and not past the deadline: with 12 ms remaining it sleeps
                // 12 ms.
                Thread.Sleep((int)Math.Min(25, Math.Ceiling(remaining.TotalMilliseconds)));
            }
        }

        public static void Clear(string directory, string leaseId, string battleId)
        {
            if (string.IsNullOrWhiteSpace(battleId)) return;
            foreach (var suffix in new[] { ".armed", ".request", ".covered" })
            {
                var path = PathFor(directory, leaseId, suffix);
                // Files holding a different battle id are left in place. The lease is not
                // consulted, so Clear still works after the lease is gone.
                if (!Matches(path, battleId)) continue;
                try { File.Delete(path); }
                catch (Exception ex) when (FileFailure(ex)) { }
            }
        }

        private static bool Active(string directory, string leaseId, string battleId) =>
            !string.IsNullOrWhiteSpace(battleId) && leaseId != null &&
                Guid.TryParseExact(leaseId, "N", out _) && BattleRequestLease.IsActive(directory, leaseId);

        private static string PathFor(string directory, string leaseId, string suffix)
        {
            // Formatting the parsed GUID again gives the name in lowercase digits. An unparsable
            // lease id yields null, which Matches and Write treat as failure.
            if (!Guid.TryParseExact(leaseId, "N", out var guid)) return null;
            try { return Path.Combine(directory, "return-covers", guid.ToString("N") + suffix); }
            catch (Exception ex) when (FileFailure(ex)) { return null; }
        }

        private static bool Matches(string path, string battleId)
        {
            if (path == null || !File.Exists(path)) return false;
            try { return string.Equals(File.ReadAllText(path), battleId, StringComparison.Ordinal); }
            catch (Exception ex) when (FileFailure(ex)) { return false; }
        }

        private static bool Write(string path, string battleId)
        {
            if (path == null) return false;
            try { AtomicFile.WriteAllText(path, battleId); return true; }
            catch (Exception ex) when (FileFailure(ex)) { return false; }
        }

        private static bool FileFailure(Exception ex) =>
            ex is IOException || ex is UnauthorizedAccessException ||
            ex is ArgumentException || ex is NotSupportedException;
    }
}
