using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>Where a side is and what it is doing, as told to the judge: where it stands,
/// how it moves, and whether it is fighting.</summary>
public sealed class SideReport
{
    public bool ByHand { get; internal set; }
    public int Men { get; set; }
    public Spot Front { get; set; }
    /// <summary>
    /// Starts at (0, 1), the same default as SideCall.LevelForward.
    /// </summary>
    public Spot Forward { get; set; } = new(0, 1);
    public float Left { get; set; }
    public float Right { get; set; }
    public float Depth { get; set; }
    public float Speed { get; set; }
    public ArmyPhase Phase { get; set; }
    public bool Stands { get; set; }
    public bool BetweenWaves { get; set; }
    public bool Fighting { get; set; }
    public bool Closes { get; set; }

    /// <summary>When it was told where they stood; not a number until then.</summary>
    public float At { get; internal set; } = float.NaN;

    /// <summary>
    /// Get-only and created with the report, so never null; entries are added in place.
    /// </summary>
    public List<SideClaim> Sent { get; } = new();
    public List<int> Needing { get; } = new();
}
