using JalleDex.Core;

namespace JalleDex.Host;

// While Bannerlord loads a battle the loading window stays over it, and a heartbeat in the exchange tells the
// mod that the host covers the load. Disposing it stops the heartbeat and takes the loading window down.
internal sealed class BattleLoadingCover : IDisposable
{
    readonly string _directory;
    readonly string _leaseId;
    readonly IDisposable _loader;
    readonly System.Threading.Timer _heartbeat;
    int _disposed;

    internal BattleLoadingCover(string directory, string leaseId, IDisposable loader)
    {
        _directory = directory;
        _leaseId = leaseId;
        _loader = loader;
        _heartbeat = new System.Threading.Timer(_ => BattleLoadingCoverSignal.Pulse(_directory, _leaseId, DateTime.UtcNow),
            null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _heartbeat.Dispose();
        BattleLoadingCoverSignal.Clear(_directory, _leaseId);
        _loader.Dispose();
    }
}
