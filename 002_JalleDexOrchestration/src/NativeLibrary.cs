using System.Runtime.InteropServices;

namespace JalleDex.Orchestration;

/// <summary>Shim for .NET's NativeLibrary, which net48 lacks: the same calls through kernel32.</summary>
internal static class NativeLibrary
{
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string path);

    [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    public static IntPtr Load(string path)
    {
        IntPtr module = LoadLibrary(path);
        return module != IntPtr.Zero ? module : throw new DllNotFoundException("Could not load " + path);
    }

    public static IntPtr GetExport(IntPtr module, string name)
    {
        IntPtr export = GetProcAddress(module, name);
        return export != IntPtr.Zero ? export : throw new EntryPointNotFoundException(name + " is not exported");
    }
}
