using System.Diagnostics;
using System.Runtime.InteropServices;
using JalleDex.Ck3;
using JalleDex.Core;

namespace JalleDex.Host;

// Holds a game's process still (every thread suspended) and lets it go. While it is held, a marker file
// names its pid, so a host that ended without letting go can release it on its next start.
internal sealed class GameFreeze : IDisposable
{
    internal static string Ck3Marker => Path.Combine(JalleDexPaths.DataRoot, "ck3.frozen");
    internal static string BannerlordMarker => Path.Combine(JalleDexPaths.DataRoot, "bannerlord.frozen");

    readonly IProcessSuspender _suspender;
    readonly string _marker;
    nint _handle;

    GameFreeze(IProcessSuspender suspender, int pid, nint handle, string marker)
    {
        _suspender = suspender;
        Pid = pid;
        _handle = handle;
        _marker = marker;
    }

    internal int Pid { get; }

    // The status the last suspend or resume gave back; 0 is success.
    internal int LastStatus { get; private set; }

    internal bool IsFrozen { get; private set; }

    internal bool ThawFailed { get; private set; }

    // The running game of that process name, or null when none runs or it cannot be opened.
    internal static GameFreeze? OpenRunning(string processName, string marker)
    {
        var processes = Process.GetProcessesByName(processName);
        int? pid = processes.Length > 0 ? processes[0].Id : null;
        foreach (var process in processes) process.Dispose();
        return pid is { } found ? Open(found, marker) : null;
    }

    internal static GameFreeze? Open(int pid, string marker) => Open(new NtSuspender(), pid, marker);

    internal static GameFreeze? Open(IProcessSuspender suspender, int pid, string marker)
    {
        nint handle = suspender.Open(pid);
        return handle == IntPtr.Zero ? null : new GameFreeze(suspender, pid, handle, marker);
    }

    internal bool Freeze()
    {
        if (IsFrozen) return true;
        WriteMarker(_marker, Pid);
        LastStatus = _suspender.Suspend(_handle);
        IsFrozen = LastStatus == 0;
        if (!IsFrozen) DeleteMarker(_marker);
        return IsFrozen;
    }

    internal ThawOutcome Thaw()
    {
        if (!IsFrozen) return ThawOutcome.NothingToDo;
        if (_suspender.HasExited(Pid))
        {
            IsFrozen = ThawFailed = false;
            DeleteMarker(_marker);
            return ThawOutcome.GameGone;
        }
        LastStatus = _suspender.Resume(_handle);
        ThawFailed = LastStatus != 0;
        if (ThawFailed) return ThawOutcome.Failed;
        IsFrozen = false;
        DeleteMarker(_marker);
        return ThawOutcome.Resumed;
    }

    // Tries again until the game is let go or the time is up.
    internal ThawOutcome ThawWithin(TimeSpan wait)
    {
        var stop = DateTime.UtcNow + wait;
        var outcome = Thaw();
        while (outcome == ThawOutcome.Failed && DateTime.UtcNow < stop)
        {
            Thread.Sleep(100);
            outcome = Thaw();
        }
        return outcome;
    }

    // Lets the game go; when that fails the handle stays open so that Thaw can be tried again.
    public void Dispose()
    {
        if (IsFrozen && Thaw() == ThawOutcome.Failed) return;
        if (_handle != IntPtr.Zero) _suspender.Close(_handle);
        _handle = IntPtr.Zero;
    }

    // A game left held by an earlier run, named by its marker, let go.
    internal static ThawOutcome ReleaseStranded(string marker) => ReleaseStranded(new NtSuspender(), marker);

    internal static ThawOutcome ReleaseStranded(IProcessSuspender suspender, string marker)
    {
        if (!File.Exists(marker) || !int.TryParse(File.ReadAllText(marker).Trim(), out int pid)) return ThawOutcome.NothingToDo;
        if (suspender.HasExited(pid))
        {
            DeleteMarker(marker);
            return ThawOutcome.GameGone;
        }
        var freeze = Open(suspender, pid, marker);
        if (freeze == null) return ThawOutcome.Failed;
        freeze.IsFrozen = true;
        var outcome = freeze.Thaw();
        freeze.Dispose();
        return outcome;
    }

    static void WriteMarker(string marker, int pid)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        File.WriteAllText(marker, pid.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    static void DeleteMarker(string marker)
    {
        try { File.Delete(marker); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { HostLog.Debug("Freeze marker not removed: " + ex.Message); }
    }

    // Windows' own suspend and resume of a whole process (ntdll), on a handle opened for it.
    sealed class NtSuspender : IProcessSuspender
    {
        const uint ProcessSuspendResume = 0x0800, Synchronize = 0x00100000, QueryLimitedInformation = 0x1000;

        public nint Open(int pid)
        {
            try { return OpenProcess(ProcessSuspendResume | Synchronize | QueryLimitedInformation, false, pid); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return IntPtr.Zero; }
        }

        public void Close(nint handle) => CloseHandle(handle);

        public int Suspend(nint handle) => NtSuspendProcess(handle);

        public int Resume(nint handle) => NtResumeProcess(handle);

        public bool HasExited(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return process.HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int pid);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("ntdll.dll")]
        static extern int NtSuspendProcess(IntPtr handle);

        [DllImport("ntdll.dll")]
        static extern int NtResumeProcess(IntPtr handle);
    }
}
