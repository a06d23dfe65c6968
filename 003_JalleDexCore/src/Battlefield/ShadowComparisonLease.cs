namespace JalleDex.Core.Battlefield;


/// <summary>
/// A leased shadow policy whose only writer is the benchmark.
///
/// <para>
/// The caller captures the active profile's setting, selects Off then Maximum,
/// and leaves the previous value in <see cref="Dispose"/>. A profile switch or
/// another writer changes the observed value, so a stale lease can neither
/// overwrite the new policy nor restore shadows whose setting is already Off.
/// </para>
/// </summary>
public sealed class ShadowComparisonLease : IDisposable
{
    private readonly Func<bool> _profileOwnsSetting;
    private readonly Func<float> _read;
    private readonly Action<float> _writeAndApply;
    private float? _pendingPrevious;
    private bool _abandoned;
    private bool _disposed;
    /// <summary>
    /// This starts at 1, the only value the constructor accepts.
    /// </summary>
    private float _expected = 1f;

    public ShadowComparisonLease(
        Func<bool> profileOwnsSetting,
        Func<float> read,
        Action<float> writeAndApply)
    {
        _profileOwnsSetting = profileOwnsSetting ?? throw new ArgumentNullException(nameof(profileOwnsSetting));
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _writeAndApply = writeAndApply ?? throw new ArgumentNullException(nameof(writeAndApply));
        // The lease cannot be made unless the profile owns the setting and it currently reads 1.
        if (!_profileOwnsSetting() || !BattleGraphicsPolicy.Matches(_read(), 1f))
        {
            throw new InvalidOperationException(
                "The benchmark does not own an active static-shadow graphics lease.");
        }
    }

    /// <summary>The benchmark's fixed static, Off, then Maximum comparison.</summary>
    public static int WindowAt(double wallSeconds)
    {
        // NaN or under 20 s gives -1. After that each window is 15 s: 20–35 gives 0, 35–50 gives
        // 1, 50–65 gives 2, and 65 or more gives 3. For example, 49.9 s gives 1.
        if (double.IsNaN(wallSeconds) || wallSeconds < 20d)
        {
            return -1;
        }
        if (wallSeconds < 35d)
        {
            return 0;
        }
        if (wallSeconds < 50d)
        {
            return 1;
        }
        if (wallSeconds < 65d)
        {
            return 2;
        }

        return 3;
    }

    /// <summary>True only while this lease still owns and observes its value.</summary>
    public bool StillOwned()
    {
        if (_disposed || _abandoned)
        {
            return false;
        }

        if (!_profileOwnsSetting() || !BattleGraphicsPolicy.Matches(_read(), _expected))
        {
            // Abandonment is permanent. Once set, StillOwned never returns true again, and Dispose
            // writes nothing.
            _abandoned = true;
        }

        return !_abandoned;
    }

    public bool Select(int type)
    {
        // Only 1 and 2 are accepted here; 1 is the value the lease began with.
        if (type != 1 && type != 2)
        {
            throw new ArgumentOutOfRangeException(nameof(type));
        }
        if (!StillOwned())
        {
            return false;
        }
        // Selecting the value already in place writes nothing.
        if (_expected == type)
        {
            return true;
        }

        // A write that does not read back leaves the previous value pending,
        // so Dispose still recognises the observed setting as this lease's.
        _pendingPrevious = _expected;
        _expected = type;
        _writeAndApply(type);
        if (!BattleGraphicsPolicy.Matches(_read(), type))
        {
            throw new InvalidOperationException("The benchmark shadow setting did not read back.");
        }
        _pendingPrevious = null;
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // After an abandoned lease or a lost profile, the setting is left to whoever now holds it.
        if (!_abandoned && _profileOwnsSetting())
        {
            float current = _read();
            bool owned = BattleGraphicsPolicy.Matches(current, _expected);
            bool failedTransition =
                _pendingPrevious.HasValue
                && BattleGraphicsPolicy.Matches(current, _pendingPrevious.Value);
            // The lease writes back only if it can see its own current value, or the value it was
            // moving away from.
            if (owned || failedTransition)
            {
                // A lease abandoned between its two comparisons must return
                // the observed shadow setting to the profile it began with.
                if (!BattleGraphicsPolicy.Matches(current, 1f))
                {
                    // The write is skipped when the setting already reads 1.
                    _writeAndApply(1f);
                }
                if (!BattleGraphicsPolicy.Matches(
                    _read(),
                    1f))
                {
                    // This throws before _disposed is set, so a later Dispose tries the restore
                    // again.
                    throw new InvalidOperationException(
                        "The benchmark could not restore the active static-shadow profile.");
                }
            }
        }

        _disposed = true;
    }
}
