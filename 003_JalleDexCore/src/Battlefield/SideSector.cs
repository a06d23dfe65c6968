namespace JalleDex.Core.Battlefield;

/// <summary>A stretch of the level measured along <see cref="Across"/>, from
/// <see cref="Least"/> to <see cref="Most"/>.</summary>
public record struct SideSector(Spot Across, float Least, float Most)
{
    /// <summary>The whole level: no bound on either side.</summary>
    public static readonly SideSector Whole = new(new Spot(1, 0), float.NegativeInfinity, float.PositiveInfinity);

    /// <summary>Where a spot lies along <see cref="Across"/>.</summary>
    public float At(Spot spot) => spot.X * Across.X + spot.Y * Across.Y;

    /// <summary>Whether something centred on <paramref name="middle"/> and
    /// <paramref name="halfWidth"/> to each side lies wholly inside the stretch.</summary>
    public bool Holds(Spot middle, float halfWidth)
    {
        // A dot product, so the position is scaled by the length of Across, and Least and Most are
        // in those units.
        var at = At(middle);
        // Both ends count as inside. With Whole's infinite bounds, any finite spot fits.
        return at - halfWidth >= Least && at + halfWidth <= Most;
    }
}
