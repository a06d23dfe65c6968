using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace JalleDex.Core;

/// <summary>
/// Keeps the renderer's 2D loading cover alive while the owning game process swaps
/// into the real battle mission. The renderer consumes a fresh owner heartbeat and
/// retires the cover once the heartbeat goes stale.
/// </summary>
public static class BattleLoadingCoverSignal
{
    public const int Version = 1;
    /// <summary>
    /// A heartbeat counts only while it is younger than this. The owner has to pulse more often
    /// than every 10s to keep the cover up.
    /// </summary>
    public static readonly TimeSpan HeartbeatLifetime = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Five attempts with 5ms between them come to at most about 20ms of sleeping per IsCovered
    /// call.
    /// </summary>
    private const int ReadAttempts = 5;
    private const int ReadRetryMilliseconds = 5;

    /// <summary>Owner-written heartbeat.</summary>
    public static bool Pulse(string directory, string leaseId, DateTime utc) =>
        Write(PathFor(directory, leaseId, ".cover"), utc.Ticks.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// True only while the old owner holds an active request lease. Missing, malformed, or
    /// future/stale heartbeats retire the 2D cover after about ten seconds.
    /// </summary>
    public static bool IsCovered(string directory, string leaseId, DateTime utc)
    {
        // The lease is checked first. Once the request lease is gone, even a fresh heartbeat does
        // not keep the cover.
        if (leaseId is null || !BattleRequestLease.IsActive(directory, leaseId))
        {
            return false;
        }

        // Example: a heartbeat at t still covers at t+9.9s and stops covering at t+10s. A
        // heartbeat stamped after utc is refused rather than treated as fresh.
        return long.TryParse(
                Read(PathFor(directory, leaseId, ".cover"), attempts: ReadAttempts),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var ticks)
            && ticks <= utc.Ticks
            && utc.Ticks - ticks < HeartbeatLifetime.Ticks;
    }

    /// <summary>
    /// Receiver-written once the exact battle request has been staged.
    /// </summary>
    public static bool Ready(string directory, string leaseId, string battleId) =>
        Write(PathFor(directory, leaseId, ".ready"), battleId);

    /// <summary>Owner-side exact-battle gate. Equality is deliberately case-sensitive.</summary>
    public static bool IsReady(string directory, string leaseId, string battleId) =>
        string.Equals(Read(PathFor(directory, leaseId, ".ready"), attempts: 1), battleId, StringComparison.Ordinal);

    /// <summary>Removes both the heartbeat and the readiness marker for a lease.</summary>
    public static void Clear(string directory, string leaseId)
    {
        // Both markers are removed independently, so failing to delete one does not stop the
        // other.
        Delete(PathFor(directory, leaseId, ".cover"));
        Delete(PathFor(directory, leaseId, ".ready"));
    }

    /// <summary>
    /// One small, unique artifact per lease. Path traversal is blocked by accepting
    /// only lease ids in GUID "N" form.
    /// </summary>
    private static string? PathFor(string directory, string leaseId, string suffix) =>
        !Guid.TryParseExact(leaseId, "N", out var parsed)
            ? null
            : Path.Combine(directory, "loading-covers", parsed.ToString("N") + suffix);

    /// <summary>
    /// A lease id that is not in GUID "N" form yields a null path, which reports a failed write.
    /// </summary>
    private static bool Write(string? path, string contents)
    {
        if (path is null)
        {
            return false;
        }

        try
        {
            AtomicFile.WriteAllText(path, contents);
            return true;
        }
        catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Heartbeats are tiny and atomic; retry only briefly.</summary>
    private static string? Read(string? path, int attempts)
    {
        if (path is null)
        {
            return null;
        }

        for (var attempt = 1; ; attempt++)
        {
            if (File.Exists(path))
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
                {
                }
            }

            // The first try counts as an attempt, so attempts: 1 reads once and never sleeps.
            if (attempt >= attempts)
            {
                return null;
            }

            Thread.Sleep(ReadRetryMilliseconds);
        }
    }

    private static void Delete(string? path)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            // Deleting a file that is not there does not throw, so no existence check is needed.
            File.Delete(path);
        }
        catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
        {
            // Best effort: the age and lease guards still bound an ignored stale file.
        }
    }
}
