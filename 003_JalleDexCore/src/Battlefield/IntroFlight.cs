using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The intro's camera point: where the camera stands in the field (Chronicle's units, Z the
/// height).
/// </summary>
public readonly struct IntroPoint : IEquatable<IntroPoint>
{
    /// <param name="x">East of Chronicle's battle centre, in units.</param>
    /// <param name="y">North of it.</param>
    /// <param name="z">Height above the battle origin.</param>
    public IntroPoint(double x, double y, double z)
    {
        // Nothing is checked, so any double is stored as given, including NaN or infinity.
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>East of Chronicle's battle centre, in units.</summary>
    public double X { get; }

    /// <summary>North of it.</summary>
    public double Y { get; }

    /// <summary>Height above the battle origin.</summary>
    public double Z { get; }

    /// <summary>
    /// Works componentwise on all three axes, height included.
    /// </summary>
    public static IntroPoint operator +(IntroPoint a, IntroPoint b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static IntroPoint operator -(IntroPoint a, IntroPoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    /// <summary>
    /// With + and -, a + (b - a) * t walks from a to b. For example, a=(0,0,0), b=(10,0,4) and
    /// t=0.25 give (2.5,0,1).
    /// </summary>
    public static IntroPoint operator *(IntroPoint a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    /// <summary>The same footprint at another height.</summary>
    /// <param name="z">The new height, in Chronicle's units.</param>
    /// <returns>The lifted point.</returns>
    public IntroPoint At(double z) => new(X, Y, z);

    /// <summary>
    /// The straight-line distance to <paramref name="other" />, every axis in its own units.
    /// </summary>
    /// <param name="other">The point to measure to.</param>
    /// <returns>The distance.</returns>
    public double DistanceTo(IntroPoint other) =>
        Math.Sqrt(((X - other.X) * (X - other.X)) + ((Y - other.Y) * (Y - other.Y)) + ((Z - other.Z) * (Z - other.Z)));

    /// <summary>
    /// The comparison is exact, with no tolerance. double.Equals makes a NaN coordinate equal to
    /// NaN, unlike ==.
    /// </summary>
    public bool Equals(IntroPoint other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

    public override bool Equals(object obj) => obj is IntroPoint other && Equals(other);

    /// <summary>
    /// The distinct multipliers make swapped coordinates, such as (1,2,0) and (2,1,0), usually hash
    /// apart.
    /// </summary>
    public override int GetHashCode() => (X.GetHashCode() * 397) ^ (Y.GetHashCode() * 17) ^ Z.GetHashCode();

    /// <summary>
    /// Prints one decimal place in the current culture, so (12.34, -5, 0) reads "(12.3, -5.0, 0.0)"
    /// here and may use a comma separator elsewhere.
    /// </summary>
    public override string ToString() => string.Format("({0:0.0}, {1:0.0}, {2:0.0})", X, Y, Z);
}

/// <summary>
/// One warband as the Chronicle draws it on the terrain (its units).
/// </summary>
/// <param name="X">East, of the battle centre.</param>
/// <param name="Y">North.</param>
/// <param name="Z">Ground height.</param>
/// <param name="FacingX">Unit vector, the band's facing.</param>
/// <param name="FacingY">Unit vector, the band's facing.</param>
/// <param name="Width">Width across the facing.</param>
/// <param name="Depth">Depth along it.</param>
/// <param name="Men">Men standing.</param>
public sealed record IntroGroup(
    double X, double Y, double Z, double FacingX, double FacingY, double Width, double Depth, int Men);

/// <summary>
/// The battle's ground as the Chronicle draws it: each side's bands, whether the enemy is seen,
/// whether it is a siege, and the bounds of the area.
/// </summary>
/// <param name="Yours">The reader's bands.</param>
/// <param name="Allies">The side with the reader.</param>
/// <param name="Enemy">The side facing it.</param>
/// <param name="EnemyShown">Whether the enemy's units are seen.</param>
/// <param name="Siege">Whether the battle is a siege.</param>
/// <param name="MinX">The playable area, west.</param>
/// <param name="MinY">South.</param>
/// <param name="MaxX">The playable area, east.</param>
/// <param name="MaxY">North.</param>
public sealed record IntroField(
    System.Collections.Generic.IReadOnlyList<IntroGroup> Yours,
    System.Collections.Generic.IReadOnlyList<IntroGroup> Allies,
    System.Collections.Generic.IReadOnlyList<IntroGroup> Enemy,
    bool EnemyShown,
    bool Siege,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    /// <summary>Whether a point on the battle ground sits inside the map.</summary>
    public Func<double, double, bool> Inside { get; init; }

    /// <summary>The scene's own id.</summary>
    public string SceneId { get; init; }

    /// <summary>Whether the reader's side holds the ground.</summary>
    public bool Defending { get; init; }
}
