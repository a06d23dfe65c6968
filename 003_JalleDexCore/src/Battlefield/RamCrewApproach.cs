namespace JalleDex.Core.Battlefield;

/// <summary>
/// Whether the man running a ram is, with each look, getting nearer it.
/// </summary>
public sealed class RamCrewApproach
{
    /// <summary>
    /// How long a man may spend getting no nearer his ram before someone else deals with it.
    /// </summary>
    public const float StuckSeconds = 15f;

    private int? _agent;
    private float _bestDistance;
    private float _progressAt;

    /// <summary>One look - the clock, which agent and how far from the ram he stands.</summary>
    /// <returns>
    /// Whether the man has got no nearer than a metre within his best distance for <see cref="StuckSeconds"/>; a different man
    /// starts the watch over.
    /// </returns>
    public bool Look(float now, int agent, float metres)
    {
        // Only a different agent or a gain of more than a metre resets the watch. Moving away
        // never does, because the best distance only falls. Example: best 10 m at 0 s, then 9.5 m
        // each look, means stuck at 15 s.
        if (_agent != agent || metres < _bestDistance - 1f)
        {
            _agent = agent;
            _bestDistance = metres;
            _progressAt = now;
        }

        // Clear sets _agent to null, so the next look always starts over.
        return now - _progressAt >= StuckSeconds;
    }

    /// <summary>Forgets the man being watched, so the next look starts over.</summary>
    public void Clear() => _agent = null;

    /// <summary>
    /// Whether a man may be put to the ram: not while the side's native AI is disabled or he is retreating, and only when the work
    /// is delegated, the use is forced or he is already using the ram.
    /// </summary>
    public static bool CanRecruit(bool delegated, bool forcedUse, bool alreadyUsingRam, bool retreating, bool nativeAiDisabled = false) =>
        !nativeAiDisabled && !retreating && (delegated || forcedUse || alreadyUsingRam);
}
