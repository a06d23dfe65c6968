using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The commander once the warband is gone in at a wall: whether the way in is open before he follows, the line its parties are arrayed abreast in, and the ladder crew taken for the middle - with where he stands behind it.
///
/// The way in has to be open before the commander follows - a breach, the gates down, the wall taken, or enough men of the warband standing in the enclosure behind it.
/// </summary>
public static class CommanderInTheAssault
{
    /// <summary>Men of the warband standing inside the enclosure before the way in counts as open.</summary>
    public const int InsideToGoIn = 15;

    /// <summary>How far past the half depth of the column the commander stands.</summary>
    public const float Behind = 15f;

    /// <summary>Men to a file.</summary>
    public const int Ranks = 2;

    /// <summary>The column never marches in fewer than four files, however small the party.</summary>
    public const int FewestFiles = 4;

    /// <summary>Metres clear between neighbouring files.</summary>
    public const float Gap = 4f;

    /// <summary>How the way in stands now: breached, the gates down (outer down and the inner not known to stand), the wall taken, enough men inside, or shut.</summary>
    public static AssaultWayIn Opened(bool outerDown, bool? innerDown, bool breached, bool wallTaken, int inside)
    {
        // A breach is checked first, so it wins even when the gates are also down.
        if (breached)
        {
            return AssaultWayIn.Breached;
        }

        // An inner gate of unknown state (null) counts as down; only an inner gate known to stand
        // keeps the gates shut.
        if (outerDown && innerDown != false)
        {
            return AssaultWayIn.GatesDown;
        }

        // A taken wall outranks men inside, and men inside count only from 15 up.
        return wallTaken ? AssaultWayIn.WallTaken : inside >= InsideToGoIn ? AssaultWayIn.MenInside : AssaultWayIn.Shut;
    }

    /// <summary>How many files the column marches in - two men to a file, never fewer than four files.</summary>
    public static int Files(int men)
    {
        // Negative counts are treated as zero. For example, 9 men make ceil(4.5) = 5 files, while
        // 3 men make 2, which is raised to 4.
        return Math.Max(FewestFiles, (int)Math.Ceiling(Math.Max(0, men) / (double)Ranks));
    }

    /// <summary>How far across the way a file stands from the middle, in metres - 4 apart at their own widths into line.</summary>
    public static float Across(IReadOnlyList<float> widths, int index)
    {
        if (widths == null)
        {
            throw new ArgumentNullException(nameof(widths));
        }
        if (index < 0 || index >= widths.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // Negative widths count as zero. For widths [2,3,2] the total is 7 + 2×4 = 15; for index
        // 1, leading is 2 + 4 = 6, giving -7.5 + 6 + 1.5 = 0.
        var total = widths.Sum(w => Math.Max(0f, w)) + Gap * (widths.Count - 1);
        var leading = widths.Take(index).Sum(w => Math.Max(0f, w)) + Gap * index;
        return -total / 2f + leading + Math.Max(0f, widths[index]) / 2f;
    }

    /// <summary>Whether the way in is open by the gates or a breach alone, without counting a taken wall or men inside.</summary>
    public static bool WayInOpen(bool outerDown, bool? innerDown, bool breached)
    {
        // A false wall and zero men leave only the breach and gate checks in play.
        return Opened(outerDown, innerDown, breached, false, 0) != AssaultWayIn.Shut;
    }

    /// <summary>The slot the column closes up on: the first ladder crew with men that is not kept back, else the biggest party with men that is neither kept back nor ranged (the lowest slot on a tie), or null when there is none.</summary>
    public static int? Centre(IReadOnlyList<AssaultGroup> groups)
    {
        if (groups == null)
        {
            throw new ArgumentNullException(nameof(groups));
        }

        // A ladder crew wins over any size, and the first in list order is taken, not the lowest
        // slot. A ranged crew can still be chosen here.
        var chosen = groups.FirstOrDefault(g => g.Crew && g.Men > 0 && !g.KeptBack);
        if (chosen != null)
        {
            return chosen.Slot;
        }

        // Ranged parties are ruled out only in this fallback.
        return groups.Where(g => g.Men > 0 && !g.KeptBack && !g.Ranged)
            .OrderByDescending(g => g.Men).ThenBy(g => g.Slot).FirstOrDefault()?.Slot;
    }

    /// <summary>Where the commander stands: out from the middle, away from the given point, half the depth plus Behind past it and shifted across; null when the two points are within half a metre of each other.</summary>
    public static (float X, float Y)? Place(float middleX, float middleY, float depth, float fromX, float fromY, float across = 0f)
    {
        var dx = middleX - fromX;
        var dy = middleY - fromY;
        var outward = (float)Math.Sqrt((double)(dx * dx + dy * dy));
        // Below half a metre the bearing is unreliable. NaN or infinite inputs also give no
        // position.
        if (outward < 0.5f || float.IsNaN(outward) || float.IsInfinity(outward))
        {
            return null;
        }

        dx /= outward;
        dy /= outward;
        // A negative depth counts as zero, so depth 20 gives a reach of 10 + 15 = 25.
        var reach = Math.Max(0f, depth) / 2f + Behind;
        // Across moves along the perpendicular (dy, -dx). Middle (0,0), from (-10,0), depth 20 and
        // across 3 give (25, -3).
        return (middleX + dx * reach + dy * across, middleY + dy * reach - dx * across);
    }
}
