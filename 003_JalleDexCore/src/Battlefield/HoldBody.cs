namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// A body as the mission sees it. It holds its middle, how it moves, which way it
    /// faces, and how wide and deep it is.
    /// </summary>
    public readonly record struct HoldBody(Spot Middle, Spot Velocity, Spot Facing,
        float Width, float Depth);

    /// <summary>
    /// A rider's approach to a body: the gap still to close, his speed toward the body, and
    /// how soon the body is reached at that speed. The seconds are
    /// <see cref="float.PositiveInfinity"/> when the rider is not moving toward the body at
    /// all.
    /// </summary>
    public readonly record struct RiderApproach(float Gap, float Closing, float Seconds);
}
