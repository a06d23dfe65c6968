using System.Runtime.InteropServices;

using JalleDex.Core.Battlefield;

namespace JalleDex.Host;

/// <summary>
/// Times how long Bannerlord stops answering while it sits in a battle, and says so in the
/// logs when it does.
///
/// <c>SendMessageTimeout</c> aimed at Bannerlord's window hands the question to the message
/// pump that owns it. If nothing answers inside the limit, the pump is stuck somewhere else,
/// which is the same as saying the game is stuck. A stall raises nothing, so it can only be
/// seen from outside like this.
///
/// The measuring is <see cref="HangWatch"/>'s job; this is only the window, the poll and the
/// tick rate it needs.
/// </summary>
static class HangCatcher
{
    /// <summary>How long a single ask is allowed to wait before it counts as nothing answering.</summary>
    const uint PingWait = 250;

    static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(PingWait);

    static class Interop
    {
        /// <summary>An empty message: a query, with nothing behind it whichever window answers.</summary>
        internal const uint WM_NULL = 0x0000;

        /// <summary>Hold the caller until whatever answered has handled the message.</summary>
        internal const uint SMTO_BLOCK = 0x0001;

        /// <summary>
        /// What the call reports as its last error when nothing answered in time; any other
        /// failure is something else entirely.
        /// </summary>
        internal const int ERROR_TIMEOUT = 1460;

        /// <summary>Sends a message to the window and waits up to the timeout for its thread to answer.</summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern nint SendMessageTimeout(
            nint window, uint message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    }

    /// <summary>
    /// Starts watching Bannerlord, and stops the poll as soon as the result is disposed.
    /// </summary>
    /// <param name="battleId">Stamped on every line, so a player's logs point at the right battle.</param>
    /// <param name="bannerlord">The process being watched, looked up afresh each round.</param>
    /// <param name="held">
    /// Evaluated each round: while it is true the round only keeps the clock and asks nothing.
    /// </param>
    internal static IDisposable Watch(string battleId, Func<GamePresence> bannerlord, Func<bool> held)
    {
        var watcher = new Watcher(battleId, bannerlord, held);
        watcher.Start();
        return watcher;
    }

    sealed class Watcher : IDisposable
    {
        readonly string _battleId;
        readonly Func<GamePresence> _bannerlord;
        readonly Func<bool> _held;
        readonly Thread _thread;

        /// <summary>
        /// Tallies the answers and the stalls. Owned by the poll thread; Dispose reads it
        /// after joining that thread.
        /// </summary>
        readonly HangWatch _watch = new();

        /// <summary>Dispose wakes the poll straight away instead of after the next pause.</summary>
        readonly ManualResetEventSlim _stop = new(false);

        internal Watcher(string battleId, Func<GamePresence> bannerlord, Func<bool> held)
        {
            _battleId = battleId;
            _bannerlord = bannerlord;
            _held = held;

            // A background thread, so an exit without Dispose can never keep the host open.
            _thread = new Thread(Run) { IsBackground = true, Name = "JalleDex hang watch" };
            HostLog.Debug($"HANG WATCH ({battleId}): watching Bannerlord's window for stalls" +
                $" of {HangWatch.StallAfter.TotalSeconds:0} s or more.");
        }

        internal void Start() => _thread.Start();

        public void Dispose()
        {
            _stop.Set();
            _thread.Join(TimeSpan.FromSeconds(2));
            HostLog.Debug(_watch.Summary(_battleId));
            _stop.Dispose();
        }

        void Run()
        {
            try
            {
                while (!_stop.IsSet)
                {
                    var bannerlord = _bannerlord();
                    if (!bannerlord.HasWindow || _held())
                    {
                        _watch.NotWatching(DateTime.Now);
                        _stop.Wait(Pause);
                        continue;
                    }

                    var began = DateTime.Now;
                    var ok = Interop.SendMessageTimeout(
                        bannerlord.Handle, Interop.WM_NULL,
                        IntPtr.Zero, IntPtr.Zero, Interop.SMTO_BLOCK, PingWait, out _) != 0;
                    var error = ok ? 0 : Marshal.GetLastWin32Error();
                    var ended = DateTime.Now;

                    if (ok)
                    {
                        if (_watch.Answered(began, ended) == HangStep.StallEnded
                            && _watch.LastStall is { } stall)
                        {
                            // The friendly log's one line, then the diagnostic line beside it,
                            // so the two logs agree on when and for how long the game stopped.
                            HostLog.Write(HangWatch.StallLine(stall));
                            HostLog.Debug($"HANG WATCH ({_battleId}): {stall.Length.TotalSeconds:0.0} s without an answer " +
                                $"from {stall.Began:HH:mm:ss.fff} to {stall.Ended:HH:mm:ss.fff} (pid {bannerlord.Pid}).");
                        }
                        _stop.Wait(Pause);
                    }
                    else if (error == Interop.ERROR_TIMEOUT)
                    {
                        _watch.Waiting(began, ended);
                    }
                    else
                    {
                        _watch.NotWatching(ended);
                        _stop.Wait(Pause);
                    }
                }
            }
            catch (Exception ex)
            {
                // Losing the watch costs the log lines, not the battle itself.
                HostLog.Debug($"HANG WATCH ({_battleId}) stopped: {ex}");
            }
        }
    }
}
