using System.ComponentModel;
using System.Runtime.InteropServices;

namespace JalleDex.Host;

// A DLL just mapped into a process stopped under the debugger launcher: its base, and the reads, writes
// and allocations the early edits make in that process.
internal sealed class NativeImageLoad(IntPtr process, ulong imageBase)
{
    const uint MemCommit = 0x1000, MemReserve = 0x2000;
    const uint PageReadWrite = 0x04, PageExecuteRead = 0x20, PageExecuteReadWrite = 0x40;

    internal ulong ImageBase { get; } = imageBase;

    internal byte[] Read(ulong address, int length)
    {
        var bytes = new byte[length];
        if (!ReadProcessMemory(process, (IntPtr)(long)address, bytes, (IntPtr)length, out var read) || (long)read != length)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Reading {length} bytes at 0x{address:X} failed.");
        return bytes;
    }

    // Writes over whatever protection the page has, and puts it back.
    internal void Write(ulong address, byte[] bytes)
    {
        var at = (IntPtr)(long)address;
        if (!VirtualProtectEx(process, at, (IntPtr)bytes.Length, PageExecuteReadWrite, out uint was))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"The page at 0x{address:X} could not be opened for writing.");
        try
        {
            if (!WriteProcessMemory(process, at, bytes, (IntPtr)bytes.Length, out var written) || (long)written != bytes.Length)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Writing {bytes.Length} bytes at 0x{address:X} failed.");
        }
        finally
        {
            VirtualProtectEx(process, at, (IntPtr)bytes.Length, was, out _);
            FlushInstructionCache(process, at, (IntPtr)bytes.Length);
        }
    }

    // Read-write memory at the address asked, or in the first free 64 KiB step below the one given.
    internal ulong Allocate(ulong? at, int size, ulong below = 0)
    {
        if (at is { } exact)
        {
            var got = VirtualAllocEx(process, (IntPtr)(long)exact, (IntPtr)size, MemCommit | MemReserve, PageReadWrite);
            return got != IntPtr.Zero ? (ulong)(long)got
                : throw new Win32Exception(Marshal.GetLastWin32Error(), $"No memory could be had at 0x{exact:X}.");
        }
        for (ulong candidate = (below & ~0xFFFFUL) - 0x10000; candidate > 0x10000 && below - candidate < 0x7FFF0000; candidate -= 0x10000)
        {
            var got = VirtualAllocEx(process, (IntPtr)(long)candidate, (IntPtr)size, MemCommit | MemReserve, PageReadWrite);
            if (got != IntPtr.Zero) return (ulong)(long)got;
        }
        throw new InvalidOperationException($"No free memory within reach below 0x{below:X}.");
    }

    internal void Protect(ulong address, int size, bool executable)
    {
        if (!VirtualProtectEx(process, (IntPtr)(long)address, (IntPtr)size, executable ? PageExecuteRead : PageReadWrite, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"The page at 0x{address:X} could not be protected.");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool ReadProcessMemory(IntPtr process, IntPtr address, [Out] byte[] buffer, IntPtr size, out IntPtr read);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr written);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool VirtualProtectEx(IntPtr process, IntPtr address, IntPtr size, uint protect, out uint oldProtect);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, IntPtr size, uint allocationType, uint protect);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool FlushInstructionCache(IntPtr process, IntPtr address, IntPtr size);
}
