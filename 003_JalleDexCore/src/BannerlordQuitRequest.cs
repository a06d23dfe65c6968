using System;
using System.Globalization;
using System.IO;

namespace JalleDex.Core;

/// <summary>
/// Tells a game instance that its owner has gone away for good.
///
/// The request carries the <b>instance</b> it is for (pid plus process start time), not
/// just a pid: with a pid alone, the next game to draw a recycled pid would
/// inherit the request and close while loading.
///
/// Staleness is only heuristic: a request older than <see cref="FreshFor"/> is ignored.
/// </summary>
public static class BannerlordQuitRequest
{
    public const string FileName = "bannerlord-quit.txt";

    /// <summary>
    /// How long a written request is trusted.
    /// </summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(2);

    public static string PathIn(string exchangeDirectory)
    {
        return Path.Combine(exchangeDirectory, FileName);
    }

    /// <summary>
    /// Asks the given game instance to close by writing a request naming it.
    /// </summary>
    /// <returns>
    /// true when the request was written; false when the file could not be written.
    /// </returns>
    public static bool Ask(string exchangeDirectory, ProcessInstanceIdentity instance, DateTime nowUtc)
    {
        if (instance is null)
        {
            throw new ArgumentNullException(nameof(instance));
        }

        try
        {
            Directory.CreateDirectory(exchangeDirectory);
            // The record carries pid and start ticks together. IsFor matches both, so a later
            // process that is handed the same pid is not asked to quit.
            AtomicFile.WriteAllText(
                PathIn(exchangeDirectory),
                "pid=" + instance.Pid.ToString(CultureInfo.InvariantCulture) + "\n"
                    + "started=" + instance.StartedUtcTicks.ToString(CultureInfo.InvariantCulture) + "\n"
                    + "utc=" + nowUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) + "\n");
            return true;
        }
        catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the given instance is the one being asked to leave.
    ///
    /// Reads as far as it can: an unreadable or garbled file is not evidence of a
    /// quit, so it is treated as absent rather than trusted.
    /// </summary>
    public static bool IsFor(string exchangeDirectory, ProcessInstanceIdentity? self, DateTime nowUtc)
    {
        // A non-positive pid never matches. This matters because a file with no readable pid line
        // parses its pid as 0.
        if (self is null || self.Pid <= 0)
        {
            return false;
        }

        string[] lines;
        try
        {
            var path = PathIn(exchangeDirectory);
            if (!File.Exists(path))
            {
                return false;
            }

            lines = File.ReadAllLines(path);
        }
        catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
        {
            return false;
        }

        // A missing or unparsable key leaves its default here. Pid 0 or started 0 then fails the
        // match, and MinValue gives an age far beyond FreshFor.
        var pid = 0;
        long started = 0;
        var writtenUtc = DateTime.MinValue;
        foreach (var line in lines)
        {
            var separator = line.IndexOf('=');
            // This skips lines with no '=' and lines whose key would be empty.
            if (separator <= 0)
            {
                continue;
            }

            var key = line.Substring(0, separator).Trim();
            var value = line.Substring(separator + 1).Trim();
            switch (key)
            {
                case "pid":
                    // A failed TryParse writes 0, so a garbled pid can never match a real process.
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);
                    break;
                case "started":
                    long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out started);
                    break;
                case "utc":
                    DateTime.TryParse(
                        value,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out writtenUtc);
                    break;
            }
        }

        // Example: a request written at 10:00:00 and read at 10:01:30 is 90s old and honoured.
        // Read at 10:02:01, it is ignored. A request stamped 10:00:04 and read at 10:00:00 is 4s
        // early and still accepted.
        var age = nowUtc.ToUniversalTime() - writtenUtc.ToUniversalTime();
        // A timestamp more than a few seconds in the future means a garbled or skewed record, not a request.
        return pid == self.Pid
            && started == self.StartedUtcTicks
            && age >= TimeSpan.Zero - TimeSpan.FromSeconds(5)
            && age <= FreshFor;
    }

    public static void Clear(string exchangeDirectory)
    {
        try
        {
            var path = PathIn(exchangeDirectory);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception expected) when (expected is IOException || expected is UnauthorizedAccessException)
        {
            // Best effort. A leftover request for this pid is bounded by FreshFor.
        }
    }
}
