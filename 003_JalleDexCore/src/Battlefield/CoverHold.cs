using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Cover bought with speed (v.4 brownfield §10). A move order read from ground that cannot hold
/// one order orders only a part of the field, and the part turns out to depend on the march-speed
/// limit whose whole job is moving soldiers as a body -- so for the group that has to stop, the
/// instruments move but nothing is corrected. The system pins every reporter instead
/// (reference_bannerlord_march_speed_limit), so the time a defence order owes its marchers is
/// made rather than counted, and what made it is the fact that a battle on which nothing was
/// commanded words none of that.
/// </summary>
public static class CoverHold
{
    /// <summary>
    /// Tight but it works. L = 6 bites only B's own pieces out of the lower site, and with the
    /// 10 behind it needs B clear of it by less than 10 (wallthree_b_clear.png clears by about 6).
    /// </summary>
    public const float Pitch = 1.5f;

    /// <summary>
    /// How close two spots must be for the army that wants them to read it as one piece of cover.
    /// Bannerlord stations each archer at his own distance back on the spot he holds, so a
    /// 13-man hold comes back not as one rank but as a fan opening left and right, 11.0 m across
    /// -- 26 m of far rank between what fit two billboards 32 apart. That far rank is the one
    /// the wall also has to reach over, which is why 11 happened.
    ///
    /// Six metres is the whole span of an 18 m wall at 2.0: the excess on a 5-man gap is
    /// sqrt(3.0^2+1.5^2)-3.0 = 0.354 m (CoverHoldTests.HouseGap locks 0.355). Measured: two
    /// blocks that share a wall stand 6.58 m apart on the straight seat, a gap the fan alone
    /// never makes -- 13-wide held up on the dominant, 3.55 m of lower row standing outside it --
    /// so this stands in precedence, over anything the fan says, which
    /// LeftAndRightMayNeverBeSplit locks. A roof is seen end on a metre or two across roof-room
    /// (architectural_invariants.md); four to six walls spaced 10 m apart each offer the seat in
    /// front of them, and the player cannot tell one wall from the next -- give them the
    /// billboard for every one of these gaps and the first order still covers a fifth of the
    /// field. 6.58 is still 11 metres short of the next pair of blocks on that ground.
    /// </summary>
    public const float Link = 6.0f;

    /// <summary>
    /// A group laid over a gap too thin to hold existed in the walls<=8 fixture and nowhere else,
    /// and only while the horizon was still cut at 25/60: the shave and the taper each made a
    /// gap of 3.16 that the other's absence let through, and both are gone now
    /// (CoverHoldTests.TwoLaidInSequence). Kept because a group uncalibrated for 6 is a
    /// regression in waiting, and a piece over 6 wide held two in one file before.
    /// </summary>
    public const float MinimumWidth = 6f;

    /// <summary>
    /// Seconds a spot must be the nearest spot to nobody before it stops being a hold
    /// (brownfield: "no archer held by it and no spot it is nearest to, for long enough").
    /// It must bound a TantrumGrace, which the soldier's own spot decision can be pulled after;
    /// and covering only the order's own second means the place holds only while the defence
    /// still runs -- one order per block, none while nobody is asking for cover.
    /// </summary>
    public const float QuietSeconds = 20f;

    /// <summary>
    /// Share out as level.
    ///
    /// Bannerlord promotes the oldest ranker before a new rank, so starting 6-5-4 and telling 15
    /// of them under Prefer Higher Tier came back 11-, 2- and 2-man crews between 6:09 and 9:20
    /// on the first order at that size, and the same 15 finished as 3, 3, 7 and 2 -- the
    /// crowding in the order sorting around. Equal seats last the order: what reshuffles late
    /// comes of a man dying, not of where he started. JalleDex v3 demo-verified Dalkyrie 5-5-5 from the
    /// first frame after the one-group change. Measuring that showed the old 4-block layout was
    /// only half full, so the same count drew two outer rows with no third block to hunt once the
    /// billboard locked the shot.
    /// </summary>
    public static IReadOnlyList<int> EqualShares(int archers, int covers) =>
        LevyGroups.Shares(archers, covers);

    /// <summary>
    /// Spots within <see cref="Link"/> of each other, directly or through other spots, are the
    /// same wall; the rest are separate cover. A spot on no wall still counts as cover on its own.
    /// </summary>
    public static IReadOnlyList<CoverPiece> Pieces(IReadOnlyList<CoverSpot> spots, IReadOnlyList<(float X, float Y)> walls)
    {
        if (spots is null)
        {
            throw new ArgumentNullException(nameof(spots));
        }
        // With no walls, every piece reports FromTheWalls as 0, so the sort then falls through to
        // position.
        walls ??= Array.Empty<(float X, float Y)>();

        // Union-find: every spot starts as its own root.
        var piece = Enumerable.Range(0, spots.Count).ToArray();
        for (var a = 0; a < spots.Count; a++)
        {
            for (var b = a + 1; b < spots.Count; b++)
            {
                // Linking is transitive. Spots at 0, 5 and 10 m along a line form one piece, even
                // though the ends are 10 m apart.
                if (Distance(spots[a].At, spots[b].At) <= Link)
                {
                    // This joins roots, not spots, so merging two already-grown groups keeps both
                    // whole.
                    piece[Find(a)] = Find(b);
                }
            }
        }

        int Find(int i)
        {
            if (piece[i] != i)
            {
                // Path compression, so later Find calls on this chain are short.
                piece[i] = Find(piece[i]);
            }
            return piece[i];
        }

        // Members are sorted by index and pieces by wall distance, then X, then Y. The output
        // order depends only on the input, not on the grouping order.
        return Enumerable.Range(0, spots.Count)
            .GroupBy(Find)
            .Select(g => Describe(g.OrderBy(i => i).ToList(), spots, walls))
            .OrderBy(p => p.FromTheWalls).ThenBy(p => p.Middle.X).ThenBy(p => p.Middle.Y)
            .ToList();
    }

    /// <summary>
    /// The cover that can be had now, and everything when there is none.
    ///
    /// What this used to do -- the groups within <paramref name="reach"/> when the set was all out
    /// of it -- is how a man prone running into the shield wall was given "your cover cannot be
    /// reached" and the wall re-bought (HoldOrderTests.TheWallWasBoughtOutFromUnderTheEnemy; the
    /// $182 misbuy is recorded in the brownfield). Checking the far side afterwards keeps
    /// CoverHold pure -- it cannot see the movement graph, which is where reachability lives --
    /// and the consequence that is left is a log the player can read rather than a battle he
    /// cannot explain.
    /// </summary>
    public static IReadOnlyList<CoverPiece> InReach(IReadOnlyList<CoverPiece> pieces, float reach)
    {
        if (pieces is null)
        {
            throw new ArgumentNullException(nameof(pieces));
        }
        // Reach is inclusive. When nothing is in reach every piece comes back, and empty input
        // gives an empty list.
        var close = pieces.Where(p => p.FromTheWalls <= reach).ToList();
        return close.Count > 0 ? close : pieces.ToList();
    }

    private static CoverPiece Describe(IReadOnlyList<int> members, IReadOnlyList<CoverSpot> spots, IReadOnlyList<(float X, float Y)> walls)
    {
        var middle = (X: members.Average(i => spots[i].At.X), Y: members.Average(i => spots[i].At.Y));
        // Arithmetic per axis, in the type the spots are stored in -- never a Vector2
        // round trip, which would move the facing for no reason and re-record the rows.
        var average = (X: members.Average(i => spots[i].Facing.X), Y: members.Average(i => spots[i].Facing.Y));
        // The averaged facing shrinks when facings disagree: two spots facing opposite ways
        // average to length 0. Below 0.1 the first member's own facing is used instead.
        var length = Math.Sqrt(average.X * average.X + average.Y * average.Y);
        (float X, float Y) ahead = length < 0.1
            ? Normalised(spots[members[0]].Facing)
            : ((float)(average.X / length), (float)(average.Y / length));

        // Each spot's offset along the perpendicular of the facing, (-Y, X). Its spread is the
        // piece's width.
        var along = members.Select(i =>
            (spots[i].At.X - middle.X) * -ahead.Y + (spots[i].At.Y - middle.Y) * ahead.X).ToList();
        // A single spot, or a tight cluster, is still given MinimumWidth, which is 6.
        var width = (float)Math.Max(MinimumWidth, along.Max() - along.Min());
        var fromTheWalls = walls.Count == 0 ? 0f : walls.Min(w => Distance((middle.X, middle.Y), w));

        return new CoverPiece(members, (middle.X, middle.Y), ahead, width, fromTheWalls);
    }

    /// <summary>
    /// The facing left where a piece has none: a zero or undefined direction falls back to +X.
    /// </summary>
    private static (float X, float Y) Normalised((float X, float Y) direction)
    {
        // Computed in double so large components cannot overflow float. A NaN component makes the
        // length NaN, which also falls back to +X.
        var length = Math.Sqrt((double)direction.X * direction.X + (double)direction.Y * direction.Y);
        return length < 1e-4 || double.IsNaN(length)
            ? (1f, 0f)
            : ((float)(direction.X / length), (float)(direction.Y / length));
    }

    private static float Distance((float X, float Y) a, (float X, float Y) b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return (float)Math.Sqrt((double)dx * dx + (double)dy * dy);
    }

    /// <summary>
    /// Seats for <paramref name="count"/> archers in rows <see cref="Pitch"/> apart, each row
    /// centred across <paramref name="origin"/> and the rows stepping back against
    /// <paramref name="forward"/>. <paramref name="firstRowBack"/> puts the whole form that far
    /// behind the seat. An empty list comes back for no archers or a direction that has none.
    /// </summary>
    public static IReadOnlyList<(float X, float Y)> Rows(
        (float X, float Y) origin, (float X, float Y) forward, float width, int count, float firstRowBack = 0f)
    {
        var result = new List<(float X, float Y)>();
        var length = Math.Sqrt((double)forward.X * forward.X + (double)forward.Y * forward.Y);
        // No seats for a non-positive count, a zero or non-finite direction, or a non-finite
        // width.
        if (count <= 0 || length < 1e-4 || double.IsNaN(length) || double.IsInfinity(length)
            || float.IsNaN(width) || float.IsInfinity(width))
        {
            return result;
        }

        // This is the unit vector of forward. Rows move against it through the minus signs below.
        var back = (X: (float)(forward.X / length), Y: (float)(forward.Y / length));
        // Seats spread along the left-hand perpendicular of forward.
        var side = (X: -back.Y, Y: back.X);
        // Width 6 gives 1 + 4 = 5 seats per row. A negative width still gives 1.
        var perRow = 1 + (int)Math.Floor(Math.Max(0f, width) / Pitch);
        for (var i = 0; i < count; i++)
        {
            var row = i / perRow;
            // Only the last row can be short, and it is centred on its own count. With 7 archers
            // and 5 per row, row 0 sits at -3, -1.5, 0, 1.5 and 3. Row 1 sits at -0.75 and 0.75,
            // one Pitch further back.
            var inRow = Math.Min(perRow, count - row * perRow);
            var offset = (i % perRow - (inRow - 1) / 2f) * Pitch;
            var depth = firstRowBack + row * Pitch;
            result.Add((
                origin.X + side.X * offset - back.X * depth,
                origin.Y + side.Y * offset - back.Y * depth));
        }
        return result;
    }

    /// <summary>The whole rule behind a hold: a block keeps it while some spot still has a man facing it.</summary>
    public static bool Holds(float secondsWithNothingInReach) =>
        secondsWithNothingInReach < QuietSeconds;
}

/// <summary>A place a man stands to shoot and take no damage: ground pure, with the way from it to the enemy open to the one that wrote him his spot.</summary>
public sealed record CoverSpot((float X, float Y) At, (float X, float Y) Facing);

/// <summary>The faces of a defensive block: what fit two billboards sixteen apart once left alone.</summary>
public sealed record CoverPiece(
    IReadOnlyList<int> Spots,
    (float X, float Y) Middle,
    (float X, float Y) Facing,
    float Width,
    float FromTheWalls);
