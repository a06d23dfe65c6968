using System.Diagnostics;

namespace JalleDex.Host;

/// <summary>What the host could make of a game process it found running.</summary>
/// <param name="Running">True when the process is alive right now.</param>
/// <param name="Pid">Its process id, or 0 when it is not running.</param>
/// <param name="Handle">Its main window, or the null window when there is none.</param>
/// <param name="ExePath">Its executable, or null when Windows would not say.</param>
public sealed record GamePresence(bool Running, int Pid, nint Handle, string? ExePath)
{
    public static readonly GamePresence Absent = new(false, 0, IntPtr.Zero, null);

    public bool HasWindow => Running && Handle != IntPtr.Zero;
}

/// <summary>
/// Each game's presence at one moment, in the games' own terms.
/// </summary>
public sealed record GamesState(
    GamePresence Ck3,
    GamePresence Bannerlord,
    GamePresence Launcher)
{
    public static readonly GamesState Nothing =
        new(GamePresence.Absent, GamePresence.Absent, GamePresence.Absent);

    /// <summary>
    /// The process the host steers: Bannerlord itself while it runs, the
    /// launcher that spawned it while the host is still waiting for it.
    /// </summary>
    public GamePresence BannerlordUp => Bannerlord.Running ? Bannerlord : Launcher;

    /// <summary>Both games running side by side.</summary>
    public bool BothRunning => Ck3.Running && BannerlordUp.Running;
}

/// <summary>
/// Finds whether CK3 and Bannerlord and its launcher are running, by process
/// name. It keeps the processes it has already found between polls, so polling
/// stays cheap; Windows is only asked again when a cached handle goes stale.
/// </summary>
public sealed class GameWatcher : IDisposable
{
    private const string Ck3Process = "ck3";
    private const string BannerlordProcess = "Bannerlord";
    private const string LauncherProcess = "TaleWorlds.MountAndBlade.Launcher";

    private Process? _ck3;
    private Process? _bannerlord;
    private Process? _launcher;

    /// <summary>Each game's presence as of the last poll.</summary>
    public GamesState State { get; private set; } = GamesState.Nothing;

    /// <summary>Checks the games, refreshes <see cref="State"/>, and returns it.</summary>
    public GamesState Poll()
    {
        State = new GamesState(
            Look(ref _ck3, Ck3Process),
            Look(ref _bannerlord, BannerlordProcess),
            Look(ref _launcher, LauncherProcess));
        return State;
    }

    /// <summary>
    /// Forget what was found and look for every process afresh.
    /// </summary>
    public void Reset()
    {
        _ck3?.Dispose();
        _ck3 = null;
        _bannerlord?.Dispose();
        _bannerlord = null;
        _launcher?.Dispose();
        _launcher = null;
        Poll();
    }

    private static GamePresence Look(ref Process? cached, string name)
    {
        if (cached is not null)
        {
            try
            {
                if (!cached.HasExited) return Describe(cached);
            }
            catch (InvalidOperationException)
            {
                // The handle fell away between the check and the question.
            }
            cached.Dispose();
            cached = null;
        }

        var found = Process.GetProcessesByName(name);
        try
        {
            if (found.Length == 0) return GamePresence.Absent;
            cached = found[0];
            return Describe(cached);
        }
        finally
        {
            for (var i = 1; i < found.Length; i++) found[i].Dispose();
        }
    }

    private static GamePresence Describe(Process process)
    {
        IntPtr window;
        try
        {
            process.Refresh();
            window = process.MainWindowHandle;
        }
        catch (InvalidOperationException)
        {
            window = IntPtr.Zero;
        }

        string? exePath = null;
        try
        {
            exePath = process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Rare and harmless: the executable's path just stays unknown.
        }

        return new GamePresence(true, process.Id, window, exePath);
    }

    public void Dispose()
    {
        _ck3?.Dispose();
        _bannerlord?.Dispose();
        _launcher?.Dispose();
    }
}
