namespace JalleDex.Core.Battlefield;

/// <summary>
/// A siege deployment anchor: its name and kind, its front point and forward direction on the
/// ground plane, its width, the boundary it draws between the sides and an optional objective.
/// </summary>
public sealed record SiegeAnchor(string Name, SiegeAnchorKind Kind, (float x, float z) Front, (float x, float z) Forward, float Width)
{
    /// <summary>
    /// Stays at its default value unless it is set when the record is built.
    /// </summary>
    public SiegeBoundary Boundary { get; init; }

    /// <summary>
    /// Null when the anchor has no objective.
    /// </summary>
    public (float x, float z)? Objective { get; init; }
}
