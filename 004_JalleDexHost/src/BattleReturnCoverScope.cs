using JalleDex.Ck3;

namespace JalleDex.Host;

// The way back a tournament fight puts up once its result is in: the cover goes up once, CK3 is handed
// back behind it, and disposing it takes it down.
internal sealed class BattleReturnCoverScope(Func<IDisposable> begin) : IDisposable
{
    IDisposable? _cover;

    internal void Show() => _cover ??= begin();

    internal ThawOutcome Handover(Func<bool, ThawOutcome> goToCk3)
    {
        Show();
        return goToCk3(true);
    }

    public void Dispose()
    {
        var cover = _cover;
        _cover = null;
        cover?.Dispose();
    }
}
