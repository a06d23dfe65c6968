using System.Runtime.InteropServices;

namespace JalleDex.Ck3;

/// <summary>
/// The write channel of a session: each planned regiment count is checked against the count the plan
/// was made from, written, and read back. Nothing is written without the authority's leave.
/// </summary>
public sealed class Ck3Writer : ICk3WriteTarget
{
    const uint ProcessVmOperation = 0x0008, ProcessVmWrite = 0x0020;

    /// <summary>Whether writes reach the regiments' masters too, which needs their database.</summary>
    public const bool MasterWritesEnabled = false;

    readonly Ck3WriteAuthority _authority;
    readonly Ck3Process _process;

    public Ck3Writer(Ck3WriteAuthority authority, Ck3Process process)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _process = process ?? throw new ArgumentNullException(nameof(process));
    }

    public ICk3Memory Memory => _process;

    public Ck3Layout Layout => _authority.Layout;

    /// <summary>Set one regiment's men; false with the reason when refused or not verified.</summary>
    public bool Write(PlannedWrite write, out string problem)
    {
        long at = write.Regiment.Address + Layout.RegimentMen;
        if (_process.ReadInt32(at) is not { } before)
        {
            problem = $"regiment {write.Regiment.Handle}'s men did not read";
            return false;
        }
        if (before != write.Before)
        {
            problem = $"regiment {write.Regiment.Handle} has {before} men now, not the {write.Before} the plan was made from";
            return false;
        }
        if (!Write(at, BitConverter.GetBytes(write.After)))
        {
            problem = _lastRefusal ?? $"regiment {write.Regiment.Handle}'s men could not be written";
            return false;
        }
        if (_process.ReadInt32(at) != write.After)
        {
            problem = $"regiment {write.Regiment.Handle}'s men did not read back as {write.After}";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    string? _lastRefusal;

    public bool Write(long address, byte[] data)
    {
        _lastRefusal = null;
        if (!_authority.MayModify(out var why) || !_authority.Covers(_process))
        {
            _lastRefusal = why ?? "the write authority does not cover this process";
            return false;
        }
        nint handle;
        try { handle = OpenProcess(ProcessVmOperation | ProcessVmWrite, false, _process.Pid); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
        if (handle == 0) return false;
        try
        {
            return WriteProcessMemory(handle, (nint)address, data, data.Length, out var written) && written == data.Length;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteProcessMemory(nint process, nint address, byte[] buffer, int size, out nint written);
}
