using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace JalleDex.Core;

/// <summary>
/// One process, as stably as the operating system allows: pid plus process start
/// time. A pid alone is recycled by Windows; the start time makes a <i>new</i>
/// process with a recycled pid a different instance.
/// </summary>
public sealed record ProcessInstanceIdentity(int Pid, long StartedUtcTicks)
{
    /// <summary>
    /// The process this module is loaded into, or null when it cannot be read.
    /// </summary>
    public static ProcessInstanceIdentity? OfCurrent()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Start time is stored as UTC ticks. This lets it be compared with UtcNow-based file
            // timestamps and with the "started" value in quit requests.
            return new ProcessInstanceIdentity(process.Id, process.StartTime.ToUniversalTime().Ticks);
        }
        catch (Exception expected) when (expected is InvalidOperationException || expected is Win32Exception || expected is NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Identity of a running process, or null when it no longer exists or does not
    /// have the expected executable name. The name check is how a recycled pid gets
    /// refused.
    /// </summary>
    public static ProcessInstanceIdentity? Of(int pid, string? expectedProcessName = null)
    {
        if (pid <= 0)
        {
            return null;
        }

        try
        {
            using var process = Process.GetProcessById(pid);
            // An exited process can still be looked up by pid for a short while, and it is not
            // returned as an identity.
            if (process.HasExited)
            {
                return null;
            }

            // ProcessName has no extension, so the expected name is stripped first. For example,
            // "Game.exe" matches a process named "game".
            if (!string.IsNullOrWhiteSpace(expectedProcessName)
                && !string.Equals(
                    process.ProcessName,
                    Path.GetFileNameWithoutExtension(expectedProcessName),
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return new ProcessInstanceIdentity(pid, process.StartTime.ToUniversalTime().Ticks);
        }
        catch (Exception expected) when (expected is ArgumentException || expected is InvalidOperationException || expected is Win32Exception || expected is NotSupportedException)
        {
            return null;
        }
    }
}
