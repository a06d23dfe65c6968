namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>A position in the mission: metres, z up.</summary>
///
/// <remarks>
/// A plain value rather than the game's <c>Vec3</c>, so the placement can be
/// computed and tested without the game.
/// </remarks>
/// <param name="X">First horizontal component.</param>
/// <param name="Y">Second horizontal component.</param>
/// <param name="Z">Up.</param>
public readonly record struct CameraVector(double X, double Y, double Z)
{
    /// <summary>Componentwise sum.</summary>
    public static CameraVector operator +(CameraVector a, CameraVector b) =>
        new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    /// <summary>Componentwise difference: <c>a − b</c> points from <paramref name="b"/> at <paramref name="a"/>.</summary>
    public static CameraVector operator -(CameraVector a, CameraVector b) =>
        new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    /// <summary>Every component times <paramref name="by"/>.</summary>
    public static CameraVector operator *(double by, CameraVector a) =>
        new(by * a.X, by * a.Y, by * a.Z);

    /// <summary>Dot product.</summary>
    public double Dot(CameraVector other) => (X * other.X) + (Y * other.Y) + (Z * other.Z);

    /// <summary>Cross product; at right angles to both, right-handed.</summary>
    public CameraVector Cross(CameraVector other) =>
        new((Y * other.Z) - (Z * other.Y), (Z * other.X) - (X * other.Z), (X * other.Y) - (Y * other.X));

    /// <summary>Length in metres.</summary>
    public double Length => Math.Sqrt(Dot(this));

    /// <summary>True when no component is NaN or infinite.</summary>
    public bool IsFinite =>
        !double.IsNaN(X) && !double.IsInfinity(X) &&
        !double.IsNaN(Y) && !double.IsInfinity(Y) &&
        !double.IsNaN(Z) && !double.IsInfinity(Z);
}

/// <summary>
/// Where the ground is, where a camera may stand, and where it may look:
/// the only thing <see cref="DeploymentCameraStart"/> knows about a mission.
/// </summary>
///
/// <remarks>
/// Delegates, answered at run time by the game, so the placement itself is
/// all mathematics. Each takes <b>x, y</b>.
/// </remarks>
public sealed record CameraGround(
    Func<double, double, bool> InMission,
    Func<double, double, bool> InDeployment,
    Func<double, double, (double X, double Y)> NearestInDeployment,
    Func<double, double, double?> GroundAt);

/// <summary>
/// A computed position for the deployment camera: where it stands
/// (<see cref="At"/>), the direction it faces (<see cref="Forward"/>), the rest
/// of its frame (<see cref="Right"/>, <see cref="Up"/>), how far it is from the
/// middle of the army (<see cref="Distance"/>), and whether every man was
/// checked to be in view (<see cref="WholeArmy"/>).
/// </summary>
public sealed record CameraFrame(
    CameraVector At,
    CameraVector Forward,
    CameraVector Right,
    CameraVector Up,
    double Distance,
    bool WholeArmy);

/// <summary>
/// Computing where the deployment camera stands, as a game-free calculation.
/// </summary>
public static class DeploymentCameraStart
{
    /// <summary>The farthest the camera may be from the middle of the men.</summary>
    public const double MostMetres = 190;

    /// <summary>The nearest the search that comes inwards goes.</summary>
    public const double NearestMetres = 60;

    /// <summary>No closer to the middle of the men than this.</summary>
    public const double LeastMetres = 32;

    /// <summary>How far below the eye's level it looks, in degrees.</summary>
    public const double LooksDownDegrees = 30;

    /// <summary>The least the camera stands above the ground under it.</summary>
    public const double LeastAboveGroundMetres = 30;

    /// <summary>The most above the ground it stands, unless that is below the least.</summary>
    public const double MostAboveGroundMetres = 79;

    /// <summary>
    /// How near the men are to agreeing on one way, as a share of them
    /// (1 is all of them).
    /// </summary>
    public const double LeastAgreement = 0.5;

    /// <summary>
    /// How far inside the edges of the picture each man is kept, in metres.
    /// </summary>
    public const double MarginMetres = 5;

    /// <summary>Tries made further out first.</summary>
    private const int TriesFurtherOut = 32;

    /// <summary>How much further out each of <see cref="TriesFurtherOut"/> goes.</summary>
    private const double FurtherOutBy = 1.1;

    /// <summary>Tries then made nearer.</summary>
    private const int TriesNearer = 16;

    /// <summary>How much nearer each of <see cref="TriesNearer"/> comes.</summary>
    private const double NearerBy = 0.85;

    /// <summary>
    /// The distance the camera is set at: the distance needed to fit the men,
    /// capped at <see cref="MostMetres"/>; nothing when that is not finite.
    /// </summary>
    public static double? Distance(double toFit)
    {
        // Math.Min passes NaN through, hence the explicit check.
        if (double.IsNaN(toFit) || double.IsInfinity(toFit))
        {
            return null;
        }

        return Math.Min(toFit, MostMetres);
    }

    /// <summary>
    /// How high the camera stands at a point where the ground is <paramref name="ground"/>:
    /// its natural height, no higher than <see cref="MostAboveGroundMetres"/> above the ground
    /// and no lower than <see cref="LeastAboveGroundMetres"/> above it.
    /// </summary>
    public static double Height(double ground, double natural)
    {
        // Min then Max, so the floor wins should the ceiling ever fall below it. Ground 10 with
        // natural 200 gives 89; natural 20 gives 40.
        return Math.Max(
            ground + LeastAboveGroundMetres,
            Math.Min(natural, ground + MostAboveGroundMetres));
    }

    /// <summary>
    /// The way the men face, in <c>x</c> and <c>y</c>, normalised from the sum
    /// of their ways — or nothing, when they agree on it too little
    /// (<see cref="LeastAgreement"/>) or there are none.
    /// </summary>
    public static (double X, double Y)? Way(double x, double y, int men)
    {
        if (men <= 0 || double.IsNaN(x) || double.IsInfinity(x) ||
            double.IsNaN(y) || double.IsInfinity(y))
        {
            return null;
        }

        double length = Math.Sqrt((x * x) + (y * y));
        // Agreement is the length of the summed ways per man: 10 men summing to length 6 give 0.6
        // and pass. Opposed ways sum near zero and fail, so a zero length never reaches the
        // division.
        return length / men >= LeastAgreement ? (x / length, y / length) : null;
    }

    /// <summary>
    /// The direction the eye faces to look along <paramref name="way"/>,
    /// <see cref="LooksDownDegrees"/> below level. Returns a unit vector.
    /// </summary>
    public static CameraVector LookAlong((double X, double Y) way)
    {
        // With a unit way the result is (0.866·x, 0.866·y, −0.5).
        double flat = LooksDownDegrees * Math.PI / 180;
        return new(way.X * Math.Cos(flat), way.Y * Math.Cos(flat), -Math.Sin(flat));
    }

    /// <summary>
    /// Where the camera stands, looking along <paramref name="looking"/> at the
    /// middle of <paramref name="army"/>.
    ///
    /// It first works out the least distance at which every man fits the field
    /// (<paramref name="tangentX"/>, <paramref name="tangentY"/>), with
    /// <see cref="MarginMetres"/> to spare, capped at <see cref="MostMetres"/>.
    /// From there it steps further out, keeping only stands in the mission and
    /// the deployment from which every man is in view. When none is found it
    /// steps nearer, down to <see cref="NearestMetres"/>, moving each stand into
    /// the deployment where needed and taking the first one it can stand at.
    /// Nothing when neither search finds a stand or the input is unusable.
    /// </summary>
    public static CameraFrame? Frame(
        IReadOnlyList<CameraVector> army, CameraVector looking,
        double tangentX, double tangentY, CameraGround scene)
    {
        // !(t > 0) rejects NaN as well as zero and negatives.
        if (army is null || scene is null || army.Count == 0 || !looking.IsFinite ||
            !(tangentX > 0) || !(tangentY > 0) ||
            double.IsInfinity(tangentX) || double.IsInfinity(tangentY))
        {
            return null;
        }

        // A full point, not only a height: the centre of the box around the men.
        var targetZ = MiddleOf(army);
        if (!targetZ.IsFinite)
        {
            return null;
        }

        var horizontal = new CameraVector(looking.X, looking.Y, 0);
        double way = horizontal.Length;
        // A look with almost no horizontal part, or one not pointing down, is refused. The
        // horizontal length is also divided by below.
        if (way < 0.1 || looking.Z >= -0.01)
        {
            return null;
        }

        var sight = (1 / way) * new CameraVector(looking.X, looking.Y, 0);
        // looking × up is horizontal with length way, at least 0.1, so Unit never divides by zero.
        // up is at right angles to both.
        var across = Unit(looking.Cross(new CameraVector(0, 0, 1)));
        var up = across.Cross(looking);

        // The least distance at which every man fits the field, with the margin.
        double least = LeastMetres;
        foreach (var man in army)
        {
            var offset = man - targetZ;
            double fromCamera = offset.Dot(looking);
            // A man at depth distance + fromCamera fits when |offset·across| + margin ≤
            // tangent·depth. For example, 40 m across, margin 5, tangentX 0.5 and fromCamera 0
            // need 90 m.
            least = Math.Max(least, (Math.Abs(offset.Dot(across)) 
                + MarginMetres) / tangentX - fromCamera);
            least = Math.Max(least, (Math.Abs(offset.Dot(up)) 
                + MarginMetres) / tangentY - fromCamera);
        }

        // Capped at MostMetres, so an army too wide to fit still gets a distance; the outward
        // search then tests it with Fits.
        var settled = Distance(least);
        if (settled is not double distance)
        {
            return null;
        }

        // Slant distance to horizontal offset, for a unit look: at 30° down, 100 m gives 86.6 m
        // back.
        double hypotenuse = distance * way;

        // First, outwards from that distance: a stand from which every man is seen.
        for (int attempt = 0; attempt < TriesFurtherOut && hypotenuse < MostMetres; attempt++, hypotenuse *= FurtherOutBy)
        {
            // Each try goes 1.1 times further back and stops once the horizontal offset reaches
            // MostMetres.
            var position = targetZ - (hypotenuse * sight);
            if (!scene.InMission(position.X, position.Y) ||
                !scene.InDeployment(position.X, position.Y))
            {
                continue;
            }

            // For a unit look this is the middle's height minus distance·looking.Z: at 30° down
            // and 100 m, 50 m above the middle.
            var natural = targetZ.Z - (hypotenuse * looking.Z / way);
            var frame = Stand(position, targetZ, natural, scene, whole: true);

            // Checked on the built frame, because Stand changes the height and re-aims at the
            // middle, so the loop's distance may no longer fit every man.
            if (frame is not null && Fits(army, frame, tangentX, tangentY))
            {
                return frame;
            }
        }

        // Then inwards from that distance, moved into the deployment where
        // needed: the first stand the camera can take.
        double nearer = distance * way;
        // Starts at the same offset as the outward search and shrinks by 0.85 per try, giving up
        // below NearestMetres horizontally.
        for (int attempt = 0;
                 attempt < TriesNearer && nearer >= NearestMetres;
                 attempt++, nearer *= NearerBy)
        {
            var position = targetZ - (nearer * sight);
            if (!scene.InDeployment(position.X, position.Y))
            {
                // A stand outside the deployment moves to the nearest point in it; its z does not
                // matter, since Stand recomputes the height.
                var hex = scene.NearestInDeployment(position.X, position.Y);
                position = new CameraVector(hex.X, hex.Y, position.Z);
            }
            if (!scene.InMission(position.X, position.Y))
            {
                continue;
            }
            // The natural height follows the unmoved distance, not the moved stand.
            var natural = targetZ.Z - (nearer * looking.Z / way);
            // whole: false, because the men are not checked against the field here.
            var frame = Stand(position, targetZ, natural, scene, whole: false);
            if (frame is not null)
            {
                return frame;
            }
        }

        return null;
    }

    /// <summary>
    /// A frame standing at <paramref name="at"/>, at <see cref="Height"/> over the
    /// ground under it, and aimed at <paramref name="focus"/>. Nothing where the
    /// ground there is unknown, where the stand is nearer than
    /// <see cref="LeastMetres"/> or farther than <see cref="MostMetres"/> from the
    /// focus, or where it would look straight up or down.
    /// </summary>
    private static CameraFrame? Stand(
        CameraVector at, CameraVector focus, double natural, CameraGround scene,
        bool whole)
    {
        var ground = scene.GroundAt(at.X, at.Y);
        // Unknown or non-finite ground rules the stand out.
        if (!ground.HasValue || double.IsNaN(ground.Value) || double.IsInfinity(ground.Value))
        {
            return null;
        }

        var position = new CameraVector(at.X, at.Y, Height(ground.Value, natural));
        var toward = focus - position;
        // Measured after the height clamp, so the bounds below apply to the real 3D distance.
        double distance = toward.Length;

        // No nearer than the least and no farther than the most.
        if (distance > MostMetres || distance < LeastMetres)
        {
            return null;
        }

        toward = (1 / distance) * toward;
        var across = toward.Cross(new CameraVector(0, 0, 1));
        // toward is unit, so across's length is the sine of its angle from vertical; under 0.1 is
        // within about 6° of straight up or down.
        if (across.Length < 0.1)
        {
            return null;
        }

        across = Unit(across);
        // across and toward are unit and at right angles, so the up vector is unit too.
        return new(position, toward, across, across.Cross(toward), distance, whole);
    }

    /// <summary>
    /// Whether every man of <paramref name="army"/> is in front of the frame and
    /// inside its field at <paramref name="tangentX"/> and <paramref name="tangentY"/>,
    /// with <see cref="MarginMetres"/> to spare.
    /// </summary>
    private static bool Fits(IReadOnlyList<CameraVector> army, CameraFrame frame,
        double tangentX, double tangentY)
    {
        foreach (var man in army)
        {
            var offset = man - frame.At;
            double forward = offset.Dot(frame.Forward);
            // forward ≤ 0 is behind or level with the eye. The side tests match the least distance
            // in Frame, now against the real frame.
            if (forward <= 0 ||
                Math.Abs(offset.Dot(frame.Right)) + MarginMetres > forward * tangentX ||
                Math.Abs(offset.Dot(frame.Up)) + MarginMetres > forward * tangentY)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The middle of a set of placements: the centre of the box around them.
    /// </summary>
    private static CameraVector MiddleOf(IReadOnlyList<CameraVector> army)
    {
        // Needs at least one man; Frame checks this. As the centre of a box, one straggler moves
        // it as much as a whole line.
        var low = army[0];
        var high = army[0];
        foreach (var man in army)
        {
            low = new(Math.Min(low.X, man.X), Math.Min(low.Y, man.Y), Math.Min(low.Z, man.Z));
            high = new(Math.Max(high.X, man.X), Math.Max(high.Y, man.Y), Math.Max(high.Z, man.Z));
        }

        return 0.5 * (low + high);
    }

    /// <summary>
    /// A zero vector would give infinities; callers pass only vectors whose length they keep away
    /// from zero.
    /// </summary>
    private static CameraVector Unit(CameraVector value) => (1 / value.Length) * value;
}
