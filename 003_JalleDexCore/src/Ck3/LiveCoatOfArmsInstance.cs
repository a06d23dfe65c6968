namespace JalleDex.Core.Ck3;

/// <summary>
/// Where one drawn copy of an emblem sits.
/// <para>
/// Coordinates are normalised to the shield, <c>0..1</c> each way with
/// <c>(0.5, 0.5)</c> the centre, so a mirrored copy of an emblem is down to
/// negative scale.
/// </para>
/// </summary>
public sealed record LiveCoatOfArmsInstance(
    double X,
    double Y,
    double ScaleX,
    double ScaleY,
    double Rotation)
{
    /// <summary>The single centred copy an emblem draws with no modifier edit.</summary>
    public static LiveCoatOfArmsInstance Default { get; } = new(0.5, 0.5, 1, 1, 0);

    /// <summary>False when the components are not finite or sit far outside a
    /// plausible range, which reads as a stale or torn buffer rather than an
    /// authored placement. Mirrored and peripheral emblems legitimately leave
    /// the shield, hence the margin rather than <c>0..1</c>.</summary>
    public bool IsPlausible =>
        Finite(X) && Finite(Y) && Finite(ScaleX) && Finite(ScaleY) && Finite(Rotation)
        && X is >= -8 and <= 8 && Y is >= -8 and <= 8
        && ScaleX is >= -8 and <= 8 && ScaleY is >= -8 and <= 8
        && Rotation is >= -1080 and <= 1080;

    /// <summary>
    /// True for any real number. NaN and both infinities are the only doubles rejected, so a
    /// mirrored copy with a scale of -1 still passes here and in the range checks.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
