using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;

namespace JalleDex.Ck3.Agent;

/// <summary>How putting the agent into CK3 went.</summary>
public sealed record InjectAttempt(InjectOutcome Outcome, string Problem)
{
    public bool Ok => Outcome is InjectOutcome.Loaded or InjectOutcome.AlreadyLoaded;
}

/// <summary>
/// JalleDex's helper inside CK3 (JalleDex.Native.dll): whether it ships beside the program, putting it
/// into the game, and reading the shared section it keeps there.
/// </summary>
public static class Ck3Agent
{
    const uint ProcessAll = 0x0002 | 0x0008 | 0x0010 | 0x0020 | 0x0400;
    const uint MemCommitReserve = 0x3000, MemRelease = 0x8000, PageReadWrite = 0x04;

    public static string DefaultPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalleDex.Native.dll");

    public static bool IsAvailable => File.Exists(DefaultPath);

    /// <summary>The agent's whole shared section in the game with this pid; null with the reason when there is none.</summary>
    public static byte[]? Section(int pid, out string why)
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting(AgentBlockLayout.SectionName(pid), MemoryMappedFileRights.Read);
            using var view = map.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
            var bytes = new byte[view.Length];
            int read = 0;
            while (read < bytes.Length && view.Read(bytes, read, bytes.Length - read) is > 0 and var n) read += n;
            why = string.Empty;
            return bytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or NotSupportedException or ArgumentException)
        {
            why = $"no agent is in CK3 (pid {pid}): {ex.Message}";
            return null;
        }
    }

    /// <summary>Write bytes into the agent's shared section at an offset.</summary>
    public static bool WriteSection(int pid, int offset, byte[] data, out string why)
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting(AgentBlockLayout.SectionName(pid), MemoryMappedFileRights.ReadWrite);
            using var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            view.WriteArray(offset, data, 0, data.Length);
            why = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or NotSupportedException or ArgumentException)
        {
            why = $"the agent's section in CK3 (pid {pid}) could not be written: {ex.Message}";
            return false;
        }
    }

    public static AgentBlock? Read(int pid, out string why)
    {
        if (Section(pid, out why) is not { } section) return null;
        return AgentBlock.TryRead(section, out var block, out why) ? block : null;
    }

    public static AgentArcheryState? ReadArchery(int pid, out string why)
    {
        if (Section(pid, out why) is not { } section) return null;
        var state = AgentArchery.Read(section);
        if (state is null) why = "the agent in CK3 keeps no archery block";
        return state;
    }

    public static AgentMeleeState? ReadMelee(int pid, out string why)
    {
        if (Section(pid, out why) is not { } section) return null;
        var state = AgentMelee.Read(section);
        if (state is null) why = "the agent in CK3 keeps no melee block";
        return state;
    }

    /// <summary>
    /// Put the agent into the game the authority covers, unless it is there already. While CK3 is held
    /// (suspended) the loader thread cannot run yet, so it is not waited for.
    /// </summary>
    public static InjectAttempt EnsureLoaded(Ck3WriteAuthority authority, bool held)
    {
        if (Read(authority.Pid, out _) is not null) return new(InjectOutcome.AlreadyLoaded, string.Empty);
        if (!IsAvailable) return new(InjectOutcome.Failed, $"{DefaultPath} is missing");
        if (!authority.MayModify(out var why)) return new(InjectOutcome.Refused, why);
        nint process;
        try { process = OpenProcess(ProcessAll, false, authority.Pid); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        { return new(InjectOutcome.Failed, "the Windows process API is not here"); }
        if (process == 0) return new(InjectOutcome.Failed, $"CK3 (pid {authority.Pid}) could not be opened");
        try
        {
            var path = Encoding.Unicode.GetBytes(DefaultPath + "\0");
            var remote = VirtualAllocEx(process, 0, path.Length, MemCommitReserve, PageReadWrite);
            if (remote == 0) return new(InjectOutcome.Failed, "no memory for the agent's path in CK3");
            if (!WriteProcessMemory(process, remote, path, path.Length, out _))
                return new(InjectOutcome.Failed, "the agent's path could not be written into CK3");
            var loadLibrary = GetProcAddress(GetModuleHandle("kernel32.dll"), "LoadLibraryW");
            var thread = CreateRemoteThread(process, 0, 0, loadLibrary, remote, 0, out _);
            if (thread == 0) return new(InjectOutcome.Failed, "CK3 would not start the agent's loader thread");
            if (!held)
            {
                WaitForSingleObject(thread, 10_000);
                VirtualFreeEx(process, remote, 0, MemRelease);
            }
            CloseHandle(thread);
            return new(InjectOutcome.Loaded, string.Empty);
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint VirtualAllocEx(nint process, nint address, int size, uint type, uint protect);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool VirtualFreeEx(nint process, nint address, int size, uint type);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteProcessMemory(nint process, nint address, byte[] buffer, int size, out nint written);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern nint GetProcAddress(nint module, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint CreateRemoteThread(nint process, nint attributes, int stack, nint start, nint parameter, uint flags, out int id);

    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(nint handle, int milliseconds);
}
