/*
 * Interfaces for reading the game process's memory, finding singletons by class name, writing to
 * an address, and suspending or resuming a process by pid, plus the outcome of a thaw.
 */
using System.Collections.Generic;

namespace JalleDex.Ck3;

public interface ICk3Memory
{
    int Pid { get; }

    /// <summary>
    /// Ck3Traits treats a zero ModuleBase as unknown and refuses to turn any RVA into an address
    /// from it.
    /// </summary>
    nint ModuleBase { get; }

    long ModuleSize { get; }

    string ExePath { get; }

    string Instance { get; }

    long Reads { get; }

    byte[] Read(long address, int length);

    /// <summary>
    /// Ck3Traits treats a null result as a read that failed, kept apart from a successful read of
    /// zero.
    /// </summary>
    int? ReadInt32(long address);

    long? ReadInt64(long address);

    string ReadAscii(long address, int maxLength = 64);

    IEnumerable<(long Address, long Size)> PrivateRegions(bool writableOnly = true);
}

public interface ICk3SingletonLocator
{
    IReadOnlyDictionary<string, IReadOnlyList<long>> Locate(
        IReadOnlyList<string> classNames, out string note);
}

public interface ICk3WriteTarget
{
    bool Write(long address, byte[] data);
}

public interface IProcessSuspender
{
    nint Open(int pid);

    void Close(nint handle);

    int Suspend(nint handle);

    int Resume(nint handle);

    bool HasExited(int pid);
}

public enum ThawOutcome
{
    NothingToDo,
    Resumed,
    GameGone,
    Failed,
}
