namespace JalleDex.Core.Battlefield;

/// <summary>
/// Whether the side's attack on a closed gate with a ram is making any progress, judged from looks taken a short while apart:
/// where the ram is, the gate's hit points and the ram's crew. Time, position and the numbers go in, a yes or a no comes out.
/// </summary>
public sealed class RamProgress
{
    /// <summary>
    /// How long a ram's attack on a closed gate may show nothing - the ram not moving, the gate losing nothing, no more crew - before
    /// the side gives up waiting on it.
    /// </summary>
    public const float StallSeconds = 30f;

    /// <summary>How long the ram may stand at the gate with nobody crewing it before the side gives up waiting on it.</summary>
    public const float UncrewedAtGateSeconds = 8f;

    private bool _seen;
    private float _x;
    private float _y;
    private float? _hitPoints;
    private int _crew;
    private float _progressAt;
    private float? _uncrewedAtGateSince;

    /// <summary>
    /// The clock's time since the last look that moved the ram, reduced the gate's hit points or brought more crew to it; zero
    /// before the first look.
    /// </summary>
    public float SecondsWithoutProgress(float now) => _seen ? now - _progressAt : 0f;

    /// <summary>
    /// Takes one look and says whether the ram has stalled: no progress for <see cref="StallSeconds"/>, or standing at the gate
    /// without a crew for <see cref="UncrewedAtGateSeconds"/>. A ram moved by a metre or more, a gate down by more than half a
    /// point, more crew or the first look reads as progress.
    /// </summary>
    public bool Look(float now, float x, float y, float? gateHitPoints, int crew, bool atGate = false)
    {
        // Before the first look _x and _y are zero, but _seen is false, so the first look still
        // counts as progress.
        var moved = x - _x;
        var stirred = y - _y;
        // If either look has no gate hit points, the gate counts as having lost nothing.
        if (_seen
            && moved * moved + stirred * stirred < 1f
            && crew <= _crew
            && !(gateHitPoints is { } now_ && _hitPoints is { } was && now_ < was - 0.5f))
        {
            // no: the ram stood still, the gate lost nothing (within the half a point a knock rounds to) and no one came to
            // it - this look adds nothing
        }
        else
        {
            // yes: the ram moved, the gate's stone came off, or more crew took hold of it
            _progressAt = now;
            // The position is stored only on progress. A ram creeping less than a metre per look
            // still adds up against the last stored point and counts once it has gone a metre.
            _x = x;
            _y = y;
        }
        _seen = true;
        // Hit points and crew are compared look to look. Crew that leave and come back count as
        // progress.
        _hitPoints = gateHitPoints;
        _crew = crew;
        // The first uncrewed-at-gate look starts the clock and later such looks keep it. Any crew,
        // or leaving the gate, clears it.
        _uncrewedAtGateSince = atGate && crew == 0 ? _uncrewedAtGateSince ?? now : null;
        // Either timer alone is enough to give up.
        return SecondsWithoutProgress(now) >= StallSeconds || _uncrewedAtGateSince is { } since && now - since >= UncrewedAtGateSeconds;
    }
}
