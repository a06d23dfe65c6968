using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JalleDex.Core
{
    /// <summary>
    /// Every path that may hold another source's request, and the Host's one
    /// commit to the concurrent watcher. The terminal folders share one
    /// filename shape on purpose.
    /// </summary>
    public static class BattleRequestFiles
    {
        /// <summary>
        /// The id under which a request without a usable stated id is filed.
        /// </summary>
        public const string UnreadableId = "unreadable";

        // Keeps "battle-request-" + id + a uniqueness suffix + ".json" well
        // under the common 255-character filename limit.
        /// <summary>
        /// The longest stated id a refused request is filed under.
        /// </summary>
        public const int LongestFiledId = 128;

        /// <summary>
        /// Commits a busy exchange slot through the filesystem before parsing
        /// it. Each observer has its own unique claimed name, so the matching
        /// rename-away-then-delete has no remove-another-watcher's-file race.
        /// </summary>
        public static bool TryClaim(string activePath, out string claimedPath, out string problem)
        {
            claimedPath = null;
            problem = string.Empty;
            Mutex claimMutex = null;
            var locked = false;
            try
            {
                claimMutex = new Mutex(false, ClaimMutexName(activePath));
                // WaitOne(0) never blocks. Losing this race returns false with an empty problem,
                // which is not an error.
                try { locked = claimMutex.WaitOne(0); }
                catch (AbandonedMutexException) { locked = true; } // previous owner exited
                if (!locked) return false; // another watcher is already claiming this callback

                var directory = Path.GetDirectoryName(Path.GetFullPath(activePath));
                // A slot that is already empty is not an error either.
                if (string.IsNullOrEmpty(directory) || !File.Exists(activePath)) return false;
                var claimedDirectory = Path.Combine(directory, "claimed");
                Directory.CreateDirectory(claimedDirectory);
                for (var i = 0; i < 8; i++)
                {
                    var candidate = Path.Combine(
                        claimedDirectory, $"battle-request-claim-{Guid.NewGuid():N}.json");
                    if (File.Exists(candidate)) continue;
                    // The move into a fresh per-claim name takes the file out of the active slot.
                    // If the file vanished first, the handlers below return false with no problem,
                    // since another watcher took it.
                    File.Move(activePath, candidate);
                    claimedPath = candidate;
                    return true;
                }
                problem = "could not allocate a unique claim name for '" + activePath + "'";
                return false;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (IOException) when (!File.Exists(activePath)) { return false; }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is NotSupportedException)
            {
                problem = "could not claim '" + activePath + "': " + ex.Message;
                return false;
            }
            finally
            {
                // The mutex is released only if it was acquired, and disposed either way.
                if (locked) claimMutex?.ReleaseMutex();
                claimMutex?.Dispose();
            }
        }

        private static string ClaimMutexName(string activePath)
        {
            using (var sha = SHA256.Create())
            {
                // Hashing the upper-cased full path gives every watcher of one slot the same
                // session-wide mutex name.
                var fullPath = Path.GetFullPath(activePath).ToUpperInvariant();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(fullPath));
                return "Local\\JalleDex.BattleRequestClaim." + BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// One path per disposition. The untrusted id is sanitised into a
        /// filename before it is used.
        /// </summary>
        public static string CanonicalArchivePath(
            string exchangeDirectory, string folder, string battleId) =>
            Path.Combine(exchangeDirectory, folder, "battle-request-" + Sanitise(battleId) + ".json");

        /// <summary>
        /// Which id to file a refused request under: its stated id verbatim
        /// when present and no longer than LongestFiledId, otherwise
        /// UnreadableId.
        /// </summary>
        public static string RefusedUnder(string statedBattleId) =>
            !string.IsNullOrWhiteSpace(statedBattleId) && statedBattleId.Length <= LongestFiledId
                ? statedBattleId : UnreadableId;

        /// <summary>
        /// True when this request was already filed under any terminal
        /// disposition, whatever it decided.
        /// </summary>
        public static bool HasTerminalArchive(string exchangeDirectory, string battleId)
        {
            foreach (var folder in TerminalFolders)
                if (File.Exists(CanonicalArchivePath(exchangeDirectory, folder, battleId))) return true;
            return false;
        }

        /// <summary>
        /// Move a disposed request to its one disposition path, refusing when
        /// that archive already exists.
        /// </summary>
        public static bool TryArchiveCanonical(
            string sourcePath, string exchangeDirectory, string folder, string battleId,
            out string archivedPath, out string problem)
        {
            archivedPath = null;
            var canonical = CanonicalArchivePath(
                exchangeDirectory, folder, battleId);
            problem = string.Empty;
            // Refusing here keeps one archive per disposition and id; File.Move also refuses an
            // existing target.
            if (File.Exists(canonical)) { problem = $"archive '{canonical}' already exists"; return false; }
            return TryMove(sourcePath, canonical, out archivedPath, out problem);
        }

        /// <summary>
        /// Falls back to a suffixed name only when the clash was with the canonical archive. If the
        /// source is gone, the failure stands.
        /// </summary>
        public static bool TryArchiveUnique(
            string sourcePath, string exchangeDirectory, string folder, string battleId,
            out string archivedPath, out string problem)
        {
            archivedPath = null;
            var canonical = CanonicalArchivePath(exchangeDirectory, folder, battleId);
            problem = string.Empty;
            if (!File.Exists(canonical))
            {
                if (TryMove(sourcePath, canonical, out archivedPath, out problem)) return true;
                if (!File.Exists(sourcePath) || !File.Exists(canonical)) return false;
                // Cleared so that, if every candidate already exists, the allocation message is
                // reported instead of the canonical clash.
                problem = string.Empty;
            }
            for (var i = 0; i < 8; i++)
            {
                var extension = Path.GetExtension(canonical);
                // "battle-request-abc.json" becomes, for example,
                // "battle-request-abc-1a2b3c4d.json", using the first 8 hex digits of a new guid.
                var candidate = canonical.Substring(0, canonical.Length - extension.Length) +
                    "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + extension;
                if (File.Exists(candidate)) continue;
                if (TryMove(sourcePath, candidate, out archivedPath, out problem)) return true;
            }
            if (string.IsNullOrEmpty(problem))
                problem = $"could not allocate a unique archive name for '{sourcePath}'";
            return false;
        }

        public static IReadOnlyList<string> ClaimedFiles(string exchangeDirectory)
        {
            var claimed = Path.Combine(exchangeDirectory, "claimed");
            // The pattern also matches the "battle-request-claim-" names that TryClaim writes. A
            // missing folder yields an empty list.
            return Directory.Exists(claimed)
                ? Directory.GetFiles(claimed, "battle-request*.json")
                : Array.Empty<string>();
        }

        private static bool TryMove(string sourcePath, string target, out string movedTo, out string problem)
        {
            movedTo = null;
            problem = string.Empty;
            try
            {
                var directory = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.Move(sourcePath, target);
                movedTo = target;
                return true;
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is NotSupportedException)
            {
                problem = $"could not move '{sourcePath}' to '{target}': {ex.Message}";
                return false;
            }
        }

        private static string Sanitise(string name)
        {
            var value = string.IsNullOrWhiteSpace(name) ? UnreadableId : name;
            // Each invalid filename character becomes '-', so "a/b" is filed as
            // "battle-request-a-b.json". A blank id maps to UnreadableId.
            foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '-');
            return value;
        }

        /// <summary>
        /// HasTerminalArchive only looks in these folders; an archive written anywhere else does
        /// not count as terminal.
        /// </summary>
        private static readonly string[] TerminalFolders = { "staged", "refused", "stale" };
    }
}
