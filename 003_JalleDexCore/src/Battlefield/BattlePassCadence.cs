using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Cadence of a periodic ticked pass: it runs at most once per interval, and again at once when the
/// clock moves backwards. The seconds are injected so this is testable with controlled clocks.
/// </summary>
public sealed class BattlePassCadence
{
    private readonly double _interval;
    private double _last;
    private bool _started;

    /// <exception cref="ArgumentOutOfRangeException">The interval is not a positive, finite number.</exception>
    public BattlePassCadence(double intervalSeconds)
    {
        // Validating here means ShouldRun never has to handle a zero, negative or NaN interval.
        if (double.IsNaN(intervalSeconds) || double.IsInfinity(intervalSeconds) || intervalSeconds <= 0d)
            throw new ArgumentOutOfRangeException(nameof(intervalSeconds));
        _interval = intervalSeconds;
    }

    /// <summary>True when the pass is due. A non-finite clock runs every time — no information is not a
    /// reason to use a stale result.</summary>
    public bool ShouldRun(double now)
    {
        // A non-finite clock leaves _last as it was, so the cadence resumes from the last finite
        // time.
        if (double.IsNaN(now) || double.IsInfinity(now)) return true;
        // The 1e-7 slack keeps rounding in frame times from skipping a due run. With an interval
        // of 0.5 and a last run at 1.0, a clock reading of 1.49999995 runs.
        if (!_started || now < _last || now - _last + 1e-7 >= _interval)
        {
            _started = true;
            _last = now;
            return true;
        }
        return false;
    }
}
