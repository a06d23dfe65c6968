/*
 * Carries one float and a set of integer counters that only code in the same assembly can set,
 * while any caller can read them after the land has been read.
 */
namespace JalleDex.Core.Battlefield;

public sealed class LandRead
{
    public float FallsHere { get; internal set; }

    public int Places { get; internal set; }
    public int TheEnemyFirst { get; internal set; }
    public int NoGround { get; internal set; }
    public int TooSteep { get; internal set; }
    public int TooFlat { get; internal set; }
    public int AtTheEdge { get; internal set; }
    public int NoRoad { get; internal set; }
    public int NoPlannedStand { get; internal set; }
}
