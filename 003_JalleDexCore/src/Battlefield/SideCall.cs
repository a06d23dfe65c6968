using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>One side's call to the judge: what it has committed, what it needs, and how
/// its level is laid out.</summary>
public sealed class SideCall
{
    /// <summary>
    /// Get-only and created with the call, so never null. Leader is an index into this list, so
    /// removing or reordering entries changes which one is the leader's.
    /// </summary>
    public List<SideClaim> Claims { get; } = new();
    /// <summary>
    /// Also created with the call and filled in place; an empty list means the call states no
    /// needs.
    /// </summary>
    public List<int> Needing { get; } = new();

    /// <summary>The entry in <see cref="Claims"/> that is the leader's; -1 when none is.</summary>
    public int Leader { get; internal set; } = -1;

    /// <summary>Whether <see cref="Leader"/> walks alone, apart from the other ranks.</summary>
    public bool Alone { get; internal set; } = true;

    /// <summary>Whether this side's warbands are moving both ways.</summary>
    public bool MarchesApart { get; internal set; }

    /// <summary>Whether the other side's bands are fighting now.</summary>
    public bool OthersFight { get; internal set; }

    /// <summary>Which way the level runs; (0, 1) unless set.</summary>
    public Spot LevelForward { get; internal set; } = new(0, 1);

    /// <summary>The part of the level this side may put a band on; the whole level unless
    /// set.</summary>
    public SideSector Sector { get; internal set; } = SideSector.Whole;

    /// <summary>Where this side's front line is.</summary>
    public Spot LevelFront { get; internal set; }

    /// <summary>Where the last of this side's men are along the level.</summary>
    public float LevelBack { get; internal set; }

    /// <summary>Which end of the level the call is about.</summary>
    public SideGate Gate { get; internal set; }
}
