using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// One block of a formation, set out the way the battle set it: how far across the formation's middle it lies, how
/// far ahead of the bond, and the width and depth of the front it covers.
/// </summary>
/// <param name="Id">The block's number.</param>
/// <param name="Across">How many metres to the right of the formation's middle the block sits.</param>
/// <param name="Ahead">How many metres ahead of the bond the block sits, into that bearing.</param>
/// <param name="Width">How many metres wide the block's front stands.</param>
/// <param name="Depth">How many metres deep the block is.</param>
public readonly record struct ReformBlock(int Id, float Across, float Ahead, float Width, float Depth);

/// <summary>
/// Where a standing formation ended up after <see cref="ReformGround.Find"/> has looked for the nearest ground it
/// can stand in under the bond that set it up.
/// </summary>
/// <param name="Back">How many metres the formation moved back from the bond.</param>
/// <param name="Right">How far the formation moved across the bond's right.</param>
/// <param name="Stand">How many of the formation's blocks stand after the move.</param>
/// <param name="StoodWhereLaid">How many of the blocks stood where the bond left them.</param>
/// <param name="Of">The number of blocks in the formation.</param>
/// <param name="Looks">The number of places looked at while finding the ground, so the look for it can be counted.</param>
public readonly record struct ReformFit(float Back, float Right, int Stand, int StoodWhereLaid, int Of, int Looks)
{
    /// <summary>Whether the formation had to be moved before it could stand in any ground.</summary>
    public bool Moved => Back > 0 || Right != 0;
}

/// <summary>
/// Looks for the nearest ground a standing formation stands the whole of its blocks in, moving it back from the bond
/// and aside when it cannot stand where it was laid.
/// </summary>
public static class ReformGround
{
    /// <summary>How many metres to the back of the bond the search reaches.</summary>
    public const float MostBackMetres = 60f;

    /// <summary>How many metres either side of the bond the search reaches.</summary>
    public const float MostAsideMetres = 30f;

    /// <summary>How far back one ground is tried from the next.</summary>
    public const float StepMetres = 10f;

    /// <summary>How far across the bond one ground is tried from the next.</summary>
    public const float AsideStepMetres = 15f;

    /// <summary>How many places the search looks at before it gives up with the best ground found so far.</summary>
    public const int MostLooks = 400;

    /// <summary>
    /// Finds the nearest ground a formation stands the whole of its blocks in, moving it back from the bond and
    /// aside, trying the widest block before any of the others.
    /// </summary>
    /// <param name="blocks">The blocks as the battle set them, one for each block.</param>
    /// <param name="anchor">Where the bond's block sits, the ground the blocks' positions are taken in line with.</param>
    /// <param name="forward">Which way the bond stands forward, with length.</param>
    /// <param name="stands">Whether a place is ground a man can stand in.</param>
    /// <param name="clear">
    /// Whether the ground between the two ends of a block's front is clear; not given, every front is clear.
    /// </param>
    /// <param name="reaches">
    /// Whether the block with the number given, laid down with its middle at a place, reaches where the bond needs
    /// it. Counted inside the look a candidate costs; not given, every block reaches.
    /// </param>
    /// <returns>
    /// How far back and aside the formation moves, how many of its blocks stand there, how many stood where they were
    /// laid, and how many looks were spent. If no place looked at lets more blocks stand than where it was laid, the
    /// formation stays where it was.
    /// </returns>
    public static ReformFit Find(IReadOnlyList<ReformBlock> blocks, Spot anchor, Spot forward, Func<Spot, bool> stands, Func<Spot, Spot, bool>? clear = null, Func<int, Spot, bool>? reaches = null)
    {
        if (blocks is null)
        {
            throw new ArgumentNullException(nameof(blocks));
        }
        if (stands is null)
        {
            throw new ArgumentNullException(nameof(stands));
        }
        int total = blocks.Count;
        // The length of forward; with no bearing, no blocks or a non-finite anchor, the formation
        // is reported standing where laid with no looks spent.
        float sideways = (float)Math.Sqrt((forward.X * forward.X) + (forward.Y * forward.Y));
        if (total == 0 || sideways < 0.0001f || !Finite(anchor))
        {
            return new ReformFit(0, 0, total, total, total, 0);
        }
        var ahead = new Spot(forward.X / sideways, forward.Y / sideways);
        // A quarter turn of ahead, (0, 1) giving (1, 0); positive across and aside lie on this
        // side.
        var right = new Spot(ahead.Y, -ahead.X);
        // The blocks are tried from the widest to the narrowest.
        var order = blocks.OrderByDescending(block => block.Width).ToList();
        // One count over the whole search; a block can cost up to six looks per ground: four
        // spots, its clear front and its reach.
        int looks = 0;
        // Whether a block laid down at a back and aside stands: its middle, both ends of its front and its rear, and
        // the ground across its front clear, each counted as a look.
        bool BlockStands(ReformBlock block, float back, float aside)
        {
            // A negative width or depth counts as zero, and with no width the front is not checked
            // clear.
            float half = Math.Max(0, block.Width) / 2;
            float along = block.Ahead - back;
            var middle = At(block.Across + aside, along);
            // Left and front are the two ends of the block's front, front being the one to the
            // right.
            var left = At(block.Across + aside - half, along);
            var front = At(block.Across + aside + half, along);
            var rear = At(block.Across + aside, along - Math.Max(0, block.Depth));
            foreach (var spot in new[] { middle, left, front, rear })
            {
                // The look is spent first, so once none are left every further spot counts as not
                // standing.
                if (!Look() || !stands(spot))
                {
                    return false;
                }
            }
            // The front is checked clear only once all four spots stand.
            return clear is null || (half <= 0) || (Look() && clear(left, front));
        }
        // Whether a block laid down at a back and aside reaches where the bond needs it, counted as a look.
        bool Reaches(ReformBlock block, float back, float aside) =>
            reaches is null || (Look() && reaches(block.Id, At(block.Across + aside, block.Ahead - back)));
        // How many of the blocks stand at a candidate, giving up once the looks run out or the blocks left could no
        // longer beat the number given.
        int Standing(float back, float aside, int toBeat)
        {
            int stood = 0;
            for (int i = 0; i < order.Count; i++)
            {
                // With toBeat at -1 only the look limit stops the count; otherwise it stops once
                // the blocks left could not lift it past toBeat, so a ground that cannot win may
                // come out short.
                if (looks >= MostLooks || stood + (order.Count - i) <= toBeat)
                {
                    break;
                }
                var block = order[i];
                if (BlockStands(block, back, aside) && Reaches(block, back, aside))
                {
                    stood++;
                }
            }
            return stood;
        }
        // Spends one look, unless none are left.
        bool Look()
        {
            if (looks >= MostLooks)
            {
                return false;
            }
            looks++;
            return true;
        }
        // The place so many metres right of the anchor and so many ahead of it.
        Spot At(float across, float aheadBy) =>
            new Spot(anchor.X + (right.X * across) + (ahead.X * aheadBy), anchor.Y + (right.Y * across) + (ahead.Y * aheadBy));
        // Every block is tried where it was laid.
        int nothingStands = Standing(0, 0, -1);
        if (nothingStands == total)
        {
            return new ReformFit(0, 0, total, total, total, looks);
        }
        int best = nothingStands;
        float bestBack = 0, bestAside = 0;
        foreach (var (back, aside) in Candidates())
        {
            if (looks >= MostLooks)
            {
                break;
            }
            var stood = Standing(back, aside, best);
            // Strictly more: a tie keeps the nearer ground, and the place it was laid beats any
            // ground that only matches it.
            if (stood > best)
            {
                best = stood;
                bestBack = back;
                bestAside = aside;
                // Grounds come nearest first, so the first one where every block stands is the
                // nearest.
                if (best == total)
                {
                    break;
                }
            }
        }
        return new ReformFit(bestBack, bestAside, best, nothingStands, total, looks);
    }

    // Every back and aside bar the place the formation was laid, the nearest first, then the smaller aside, then the
    // left before the right.
    static IEnumerable<(float Back, float Aside)> Candidates()
    {
        var grounds = new List<(float Back, float Aside, float Distance)>();
        // The 0.01 slack lets the float steps reach the far edges: backs 0 to 60 by 10 and asides
        // -30 to 30 by 15, 34 grounds once the laid place is dropped.
        for (float back = 0; back <= MostBackMetres + 0.01f; back += StepMetres)
        {
            for (float aside = -MostAsideMetres; aside <= MostAsideMetres + 0.01f; aside += AsideStepMetres)
            {
                if (back <= 0 && Math.Abs(aside) < 0.01f)
                {
                    continue;
                }
                grounds.Add((back, aside, (float)Math.Sqrt((back * back) + (aside * aside))));
            }
        }
        // For example (10, 0) at distance 10 comes first, then (0, -15) and (0, 15) at 15, then
        // the four at about 18; a negative aside is to the left.
        return grounds.OrderBy(frame => frame.Distance).ThenBy(frame => Math.Abs(frame.Aside)).ThenBy(frame => frame.Aside).Select(frame => (frame.Back, frame.Aside));
    }

    static bool Finite(Spot spot) =>
        !float.IsNaN(spot.X) && !float.IsNaN(spot.Y) && !float.IsInfinity(spot.X) && !float.IsInfinity(spot.Y);
}
