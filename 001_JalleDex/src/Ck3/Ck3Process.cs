using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace JalleDex.Ck3;

/// <summary>
/// The running game's process, opened for reading through the Windows process API.
/// </summary>
public sealed class Ck3Process : ICk3Memory, IDisposable
{
    const uint ProcessVmRead = 0x0010, ProcessQueryInformation = 0x0400;
    const uint MemCommit = 0x1000, MemPrivate = 0x20000, PageNoAccess = 0x01, PageGuard = 0x100;
    const uint WritablePages = 0x04 | 0x08 | 0x40 | 0x80;

    nint _handle;
    long _reads;

    Ck3Process(int pid, nint handle, nint moduleBase, long moduleSize, string exePath, string instance)
    {
        Pid = pid;
        _handle = handle;
        ModuleBase = moduleBase;
        ModuleSize = moduleSize;
        ExePath = exePath;
        Instance = instance;
    }

    public int Pid { get; }
    public nint ModuleBase { get; }
    public long ModuleSize { get; }
    public string ExePath { get; }
    public string Instance { get; }
    public long Reads => Interlocked.Read(ref _reads);

    /// <summary>The first process with this name that opens for reading; null when none runs.</summary>
    public static Ck3Process? Attach(string name = "ck3")
    {
        Process[] found;
        try { found = Process.GetProcessesByName(name); }
        catch (InvalidOperationException) { return null; }
        try
        {
            foreach (var process in found)
            {
                var attached = TryOpen(process.Id);
                if (attached != null) return attached;
            }
            return null;
        }
        finally
        {
            foreach (var process in found) process.Dispose();
        }
    }

    static Ck3Process? TryOpen(int pid)
    {
        nint handle;
        try { handle = OpenProcess(ProcessVmRead | ProcessQueryInformation, false, pid); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
        if (handle == 0) return null;
        var modules = new nint[1];
        if (!EnumProcessModulesEx(handle, modules, nint.Size, out _, 0x03)
            || !GetModuleInformation(handle, modules[0], out var info, Marshal.SizeOf<ModuleInfo>()))
        {
            CloseHandle(handle);
            return null;
        }
        var path = new StringBuilder(1024);
        int size = path.Capacity;
        string exePath = QueryFullProcessImageName(handle, 0, path, ref size) ? path.ToString() : string.Empty;
        var instance = Ck3BuildIdentity.InstanceKey(pid);
        if (instance == null)
        {
            CloseHandle(handle);
            return null;
        }
        return new Ck3Process(pid, handle, info.BaseOfDll, info.SizeOfImage, exePath, instance);
    }

    public byte[]? Read(long address, int length)
    {
        if (_handle == 0 || address <= 0 || length < 0) return null;
        Interlocked.Increment(ref _reads);
        var buffer = new byte[length];
        if (length == 0) return buffer;
        return ReadProcessMemory(_handle, (nint)address, buffer, length, out var read) && read == length ? buffer : null;
    }

    public int? ReadInt32(long address) => Read(address, 4) is { } b ? BitConverter.ToInt32(b, 0) : null;

    public long? ReadInt64(long address) => Read(address, 8) is { } b ? BitConverter.ToInt64(b, 0) : null;

    public byte? ReadByte(long address) => Read(address, 1) is { } b ? b[0] : null;

    public string ReadAscii(long address, int maxLength = 64)
    {
        var bytes = Read(address, maxLength);
        if (bytes == null) return string.Empty;
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end);
    }

    public IEnumerable<(long Address, long Size)> PrivateRegions(bool writableOnly = true)
    {
        long address = 0;
        while (_handle != 0 && VirtualQueryEx(_handle, (nint)address, out var region, Marshal.SizeOf<MemoryBasicInformation>()) != 0)
        {
            long size = region.RegionSize.ToInt64();
            if (size <= 0) yield break;
            if (region.State == MemCommit && region.Type == MemPrivate
                && (region.Protect & (PageNoAccess | PageGuard)) == 0
                && (!writableOnly || (region.Protect & WritablePages) != 0))
                yield return (region.BaseAddress.ToInt64(), size);
            address = region.BaseAddress.ToInt64() + size;
        }
    }

    public void Dispose()
    {
        var handle = _handle;
        _handle = 0;
        if (handle != 0) CloseHandle(handle);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ModuleInfo
    {
        public nint BaseOfDll;
        public int SizeOfImage;
        public nint EntryPoint;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryBasicInformation
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public nint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadProcessMemory(nint process, nint baseAddress, byte[] buffer, int size, out nint read);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint VirtualQueryEx(nint process, nint address, out MemoryBasicInformation buffer, int length);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool EnumProcessModulesEx(nint process, [Out] nint[] modules, int size, out int needed, uint filter);

    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool GetModuleInformation(nint process, nint module, out ModuleInfo info, int size);
}
