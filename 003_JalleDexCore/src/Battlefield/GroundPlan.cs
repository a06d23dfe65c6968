namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;

/// <summary>
/// One point the ground is asked about. <paramref name="Index"/> is where the answer lands in the
/// grid's arrays.
/// </summary>
public readonly record struct GroundSample(int Index, Spot At, GroundAsk Ask);

/// <summary>
/// What is known about the ground between the two armies, and what still needs to be asked.
/// </summary>
public sealed class GroundPlan
{
    /// <summary>
    /// Both arguments are required. A null for either throws ArgumentNullException before anything
    /// is stored, and reads is kept as the given list, not copied.
    /// </summary>
    public GroundPlan(GroundGrid grid, IReadOnlyList<GroundSample> reads)
    {
        this.Grid = grid ?? throw new ArgumentNullException(nameof(grid));
        this.Reads = reads ?? throw new ArgumentNullException(nameof(reads));
    }

    public GroundGrid Grid { get; }

    public IReadOnlyList<GroundSample> Reads { get; }
}
