using JalleDex.Core;

namespace JalleDex.Host;

// The way back to CK3, armed before the battle ends: when the mod asks for the cover (BattleReturnCoverSignal)
// it goes up and the mod is told the screen is covered.
internal sealed class BattleReturnCover : IDisposable
{
    readonly string _directory;
    readonly string _leaseId;
    readonly string _battleId;
    readonly Func<IDisposable> _show;
    readonly System.Threading.Timer _watch;
    readonly object _gate = new();
    IDisposable? _cover;
    bool _disposed;

    internal BattleReturnCover(string directory, string leaseId, string battleId, Func<IDisposable> show)
    {
        _directory = directory;
        _leaseId = leaseId;
        _battleId = battleId;
        _show = show;
        BattleReturnCoverSignal.Arm(directory, leaseId, battleId);
        _watch = new System.Threading.Timer(_ => CoverIfRequested(), null, 50, 50);
    }

    // The cover's window, to own a dialog shown over it.
    internal object? Window => (_cover as LoadingWindow.Shown)?.Window;

    internal void Show()
    {
        lock (_gate)
        {
            if (_disposed || _cover != null) return;
            _cover = _show();
        }
    }

    internal void CoverIfRequested()
    {
        if (_disposed || !BattleReturnCoverSignal.IsRequested(_directory, _leaseId, _battleId)) return;
        Show();
        BattleReturnCoverSignal.Covered(_directory, _leaseId, _battleId);
    }

    public void Dispose()
    {
        IDisposable? cover;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            cover = _cover;
            _cover = null;
        }
        _watch.Dispose();
        BattleReturnCoverSignal.Clear(_directory, _leaseId, _battleId);
        cover?.Dispose();
    }
}
