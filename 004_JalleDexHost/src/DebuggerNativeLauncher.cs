using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace JalleDex.Host;

// Starts a game under the debugger, stops it as the named DLL is mapped (before any of its code runs),
// hands the DLL to the caller to edit, and then lets the game go on its own.
internal static class DebuggerNativeLauncher
{
    const uint DebugOnlyThisProcess = 0x00000002, CreateUnicodeEnvironment = 0x00000400;
    const uint ExceptionEvent = 1, CreateProcessEvent = 3, ExitProcessEvent = 5, LoadDllEvent = 6;
    const uint DbgContinue = 0x00010002, DbgExceptionNotHandled = 0x80010001, Breakpoint = 0x80000003;
    const int DebugEventSize = 176;
    static readonly TimeSpan LoadWithin = TimeSpan.FromSeconds(60);

    internal static Process Start(ProcessStartInfo start, string nativeDll, Action<NativeImageLoad> loaded)
    {
        string commandLine = "\"" + start.FileName + "\"" + (string.IsNullOrEmpty(start.Arguments) ? "" : " " + start.Arguments);
        var environment = new StringBuilder();
        foreach (var variable in start.Environment.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            environment.Append(variable.Key).Append('=').Append(variable.Value).Append('\0');
        environment.Append('\0');

        var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>() };
        if (!CreateProcessW(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                DebugOnlyThisProcess | CreateUnicodeEnvironment, environment.ToString(),
                string.IsNullOrEmpty(start.WorkingDirectory) ? null : start.WorkingDirectory, ref startup, out var started))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "The game could not be started under the debugger.");
        DebugSetProcessKillOnExit(false);

        IntPtr debugEvent = Marshal.AllocHGlobal(DebugEventSize);
        try
        {
            var stop = DateTime.UtcNow + LoadWithin;
            while (true)
            {
                if (DateTime.UtcNow > stop) throw new TimeoutException(Path.GetFileName(nativeDll) + " was not loaded in time.");
                if (!WaitForDebugEvent(debugEvent, 1000)) continue;
                uint code = (uint)Marshal.ReadInt32(debugEvent, 0);
                int pid = Marshal.ReadInt32(debugEvent, 4), tid = Marshal.ReadInt32(debugEvent, 8);
                uint answer = DbgContinue;
                bool ours = false;
                switch (code)
                {
                    case CreateProcessEvent:
                        CloseHandle(Marshal.ReadIntPtr(debugEvent, 16));
                        break;
                    case LoadDllEvent:
                        IntPtr file = Marshal.ReadIntPtr(debugEvent, 16);
                        ours = SameFile(file, nativeDll);
                        CloseHandle(file);
                        if (ours) loaded(new NativeImageLoad(started.Process, (ulong)(long)Marshal.ReadIntPtr(debugEvent, 24)));
                        break;
                    case ExceptionEvent:
                        if ((uint)Marshal.ReadInt32(debugEvent, 16) != Breakpoint) answer = DbgExceptionNotHandled;
                        break;
                    case ExitProcessEvent:
                        throw new InvalidOperationException("The game closed before " + Path.GetFileName(nativeDll) + " was loaded.");
                }
                ContinueDebugEvent(pid, tid, answer);
                if (ours) break;
            }
            DebugActiveProcessStop(started.ProcessId);
            return Process.GetProcessById(started.ProcessId);
        }
        catch
        {
            TerminateProcess(started.Process, 1);
            throw;
        }
        finally
        {
            Marshal.FreeHGlobal(debugEvent);
            CloseHandle(started.Thread);
            CloseHandle(started.Process);
        }
    }

    static bool SameFile(IntPtr file, string path)
    {
        var name = new StringBuilder(1024);
        if (GetFinalPathNameByHandleW(file, name, name.Capacity, 0) == 0) return false;
        string mapped = name.ToString();
        if (mapped.StartsWith(@"\\?\", StringComparison.Ordinal)) mapped = mapped.Substring(4);
        return string.Equals(Path.GetFullPath(mapped), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool CreateProcessW(string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, uint flags, string environment, string? directory,
        ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool WaitForDebugEvent(IntPtr debugEvent, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool ContinueDebugEvent(int processId, int threadId, uint status);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool DebugActiveProcessStop(int processId);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool DebugSetProcessKillOnExit([MarshalAs(UnmanagedType.Bool)] bool kill);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int GetFinalPathNameByHandleW(IntPtr file, StringBuilder path, int size, int flags);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool CloseHandle(IntPtr handle);
}
