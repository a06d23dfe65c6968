namespace JalleDex.Core.Battlefield;


/// <summary>
/// The deployment camera's eye, held at its place until the men can be
/// seen from it.
/// </summary>
/// <param name="placed">Where the eye is held.</param>
public sealed class DeploymentCameraHold(CameraVector placed)
{
    /// <summary>Where the eye is held.</summary>
    public CameraVector Placed { get; } = placed;

    /// <summary>
    /// True once the men are seen from the eye. <see cref="Tick"/> does
    /// nothing after that, and the camera is free again.
    /// </summary>
    public bool Released { get; private set; }

    /// <summary>Frames held so far.</summary>
    public int Frames { get; private set; }

    /// <summary>Metres of movement held back, for the log.</summary>
    public double Stopped { get; private set; }

    /// <summary>
    /// What to set the eye to this frame: the held place, until then.
    /// </summary>
    /// <param name="now">Where the eye is now.</param>
    /// <param name="seen">True once the men are seen.</param>
    /// <returns>
    /// The place to <b>set</b>, or <c>null</c> to leave it where it is.
    /// </returns>
    public CameraVector? Tick(CameraVector now, bool seen)
    {
        if (Released)
        {
            return null;
        }

        // Released takes this frame's answer, but the eye is still put back this frame; only the
        // next call lets it go.
        Frames++;
        Released = seen;

        double off = (now - Placed).Length;
        // Under a millimetre off is left alone and not counted. NaN is caught here because a NaN
        // comparison is false, so it would otherwise be added to Stopped and returned as a move.
        if (double.IsNaN(off) || off < 0.001)
        {
            return null;
        }

        Stopped += off;
        return Placed;
    }
}
