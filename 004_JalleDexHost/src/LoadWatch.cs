namespace JalleDex.Host;

// Whether a game that is starting has settled: its private memory has stopped growing for a while.
internal sealed class LoadWatch
{
    static readonly TimeSpan Quiet = TimeSpan.FromSeconds(3);
    const long Growth = 32L * 1024 * 1024;

    long _bytes = -1;
    DateTime _since;

    // Settled once the memory has grown by no more than 32 MB over three seconds.
    internal bool Settled(long bytes, DateTime now)
    {
        if (_bytes < 0 || bytes - _bytes > Growth || bytes < _bytes)
        {
            _bytes = bytes;
            _since = now;
            return false;
        }
        return now - _since >= Quiet;
    }

    internal void Reset() => _bytes = -1;
}
