using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Where the two duellists take the ground, read off two authored markers.
/// </summary>
public static class AuthoredDuelGround
{
    /// <summary>
    /// On false, both outs are default. On true, positions are kept and only each facing is
    /// replaced by its unit vector.
    /// </summary>
    public static bool TryStand(
        DuelSpot attackerMarker,
        DuelSpot defenderMarker,
        out DuelSpot attacker,
        out DuelSpot defender)
    {
        attacker = defender = default;
        if (!Finite(attackerMarker) || !Finite(defenderMarker))
        {
            return false;
        }
        // Each marker is judged against the line toward the other.
        var towardX = (double)defenderMarker.X - attackerMarker.X;
        var towardY = (double)defenderMarker.Y - attackerMarker.Y;
        // This is the distance in double. The 2 to 100 check below also means Face never divides
        // by zero.
        var gap = Math.Sqrt(towardX * towardX + towardY * towardY);
        // Neither too close together nor too far apart.
        if (gap < 2.0 || gap > 100.0)
        {
            return false;
        }
        // The defender gets the reversed vector, so each marker must face the other one.
        return Face(attackerMarker, towardX, towardY, out attacker) &&
               Face(defenderMarker, -towardX, -towardY, out defender);
    }

    private static bool Finite(DuelSpot spot)
        => Finite(spot.X) && Finite(spot.Y) && Finite(spot.FacingX) && Finite(spot.FacingY);

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool Face(
        DuelSpot marker, double towardX, double towardY, out DuelSpot spot)
    {
        spot = default;
        var norm = Math.Sqrt(
            (double)marker.FacingX * marker.FacingX + (double)marker.FacingY * marker.FacingY);
        // A facing shorter than 0.1 counts as no direction at all, and the markers are refused.
        if (norm < 0.1)
        {
            return false;
        }
        var unitX = marker.FacingX / norm;
        var unitY = marker.FacingY / norm;
        // The facing must point within sixty degrees of the other marker.
        var forward = (unitX * towardX + unitY * towardY) / Math.Sqrt(towardX * towardX + towardY * towardY);
        // This is the cosine of the angle to the other marker, and cos 60° = 0.5. For example, a
        // facing at 90° to the line gives 0 and fails.
        if (forward < 0.5)
        {
            return false;
        }
        spot = new DuelSpot(marker.X, marker.Y, (float)unitX, (float)unitY);
        return true;
    }
}
