/*
 * Stores a four-line runtime marker recording a source fingerprint, a process id and that
 * process's start time in UTC ticks. TryPublish validates the marker and writes the version,
 * fingerprint, id and ticks joined by newlines. TryRead parses the same layout and reapplies the
 * validation, and TryClear deletes the file. For the listed I/O exception types, each method
 * returns false with a problem message instead of throwing.
 */
using System;

namespace JalleDex.Core.Contract;

/// <summary>
/// Pairing the process id with its start time lets a reader tell one run of a process from a later
/// process given the same id.
/// </summary>
public sealed record Ck3HeraldryRuntimeReady(
    string SourceFingerprint,
    int ProcessId,
    long ProcessStartTimeUtcTicks);

/// <summary>Atlas runtime marker serialization and storage.</summary>
public static class Ck3HeraldryRuntimeStatus
{
    /// <summary>
    /// Must be the marker's first line; TryRead rejects any other value using an ordinal
    /// comparison.
    /// </summary>
    private const string FormatVersion = "1";

    public static bool TryPublish(string directory, Ck3HeraldryRuntimeReady ready, out string problem)
    {
        if (!TryValidate(ready, out problem))
            return false;
        try
        {
            string payload = string.Join("\n",
                FormatVersion,
                ready.SourceFingerprint,
                ready.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ready.ProcessStartTimeUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AtomicFile.WriteAllText(Ck3HeraldryPackPath.RuntimeReadyFile(directory), payload);
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            problem = "the CK3 heraldry runtime marker could not be written (" + ex.Message + ")";
            return false;
        }
    }

    /// <summary>
    /// Only the file read sits inside the try, because the TryParse calls and the validation report
    /// failure through return values instead of exceptions.
    /// </summary>
    public static bool TryRead(string directory, out Ck3HeraldryRuntimeReady? ready, out string problem)
    {
        ready = null;
        string[] lines;
        try
        {
            lines = System.IO.File.ReadAllLines(Ck3HeraldryPackPath.RuntimeReadyFile(directory));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            problem = "the CK3 heraldry runtime marker could not be read (" + ex.Message + ")";
            return false;
        }
        // NumberStyles.None accepts only digits, so signed or padded values fail to parse. A zero
        // id or zero ticks parses here but is rejected by TryValidate.
        if (lines.Length != 4 || !string.Equals(lines[0], FormatVersion, StringComparison.Ordinal) ||
            !int.TryParse(lines[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int processId) ||
            !long.TryParse(lines[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long startTicks))
        {
            problem = "the CK3 heraldry runtime marker has an invalid format";
            return false;
        }
        var candidate = new Ck3HeraldryRuntimeReady(lines[1], processId, startTicks);
        if (!TryValidate(candidate, out problem))
            return false;
        ready = candidate;
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns true when no marker exists, so a repeated clear still succeeds.
    /// </summary>
    public static bool TryClear(string directory, out string problem)
    {
        try
        {
            string file = Ck3HeraldryPackPath.RuntimeReadyFile(directory);
            if (System.IO.File.Exists(file))
                System.IO.File.Delete(file);
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            problem = "the stale CK3 heraldry runtime marker could not be removed (" + ex.Message + ")";
            return false;
        }
    }

    private static bool TryValidate(Ck3HeraldryRuntimeReady? ready, out string problem)
    {
        // A line break in the fingerprint is rejected because it would add lines and break the
        // four-line layout TryRead expects. Both numbers must be positive.
        if (ready is null ||
            string.IsNullOrWhiteSpace(ready.SourceFingerprint) ||
            ready.SourceFingerprint.IndexOfAny(new[] { '\r', '\n' }) >= 0 ||
            ready.ProcessId <= 0 || ready.ProcessStartTimeUtcTicks <= 0)
        {
            problem = "the CK3 heraldry runtime marker values are invalid";
            return false;
        }
        problem = string.Empty;
        return true;
    }
}
