namespace JalleDex.Core.Battlefield;

/// <summary>
/// The order to hold ground finds a clear place of its own. Where the wanted place cannot be
/// reached, the wish steps round a ring of compass points until one is reachable, so the side that
/// took the order has a place it can actually stop at.
/// </summary>
public static class ArmyOrderGround
{
    /// <summary>How far round the wish is tried, in metres — close enough that the men still hold the place asked.</summary>
    public const float FurthestMetres = 8f;

    /// <summary>The space between the rings tried, in metres.</summary>
    public const float StepMetres = 2f;

    /// <summary>
    /// The nearest point round the wish the army can still be told to hold, ring by ring and eight
    /// compass points to a ring; none where the wish is not a real place or nothing round it is reachable.
    /// </summary>
    public static Spot? Nearby(Spot wanted, System.Func<Spot, bool> reachable)
    {
        if (reachable is null)
        {
            throw new System.ArgumentNullException(nameof(reachable));
        }

        // A NaN or infinite wish could only give NaN or infinite places, so it returns none before
        // reachable is ever asked.
        if (float.IsNaN(wanted.X) || float.IsInfinity(wanted.X) || float.IsNaN(wanted.Y) || float.IsInfinity(wanted.Y))
        {
            return null;
        }

        // Rings at 2, 4, 6 and 8 metres, and the wish itself is never tried. Steps of 2 add up to
        // exactly 8, so the last ring is included.
        for (float distance = StepMetres; distance <= FurthestMetres; distance += StepMetres)
        {
            // Points 45 degrees apart, starting along +X and turning toward +Y. At 2 m the second
            // point sits about 1.41 m out on each axis.
            for (int point = 0; point < 8; point++)
            {
                double angle = point * System.Math.PI / 4;
                Spot place = new(
                    wanted.X + (float)System.Math.Cos(angle) * distance,
                    wanted.Y + (float)System.Math.Sin(angle) * distance);
                // The first reachable point wins, so nearer rings always beat farther ones.
                // Reachable is asked at most 32 times.
                if (reachable(place))
                {
                    return place;
                }
            }
        }

        return null;
    }
}
