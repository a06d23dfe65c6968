using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

public static partial class GroundSurvey
{
    /// <summary>The front of an army drawn up in groups, or null where no group has men.</summary>
    public static ArmyFront? FrontOf(IReadOnlyList<DrawnUpGroup> groups, Spot enemy)
    {
        if (groups == null) throw new ArgumentNullException(nameof(groups));
        // Groups without men are ignored throughout, and an army with none has no front.
        if (MiddleOf(groups) is not { } middle) return null;

        // The facing is the men's own, weighted over them, unless they face too many ways; then it is
        // towards the enemy.
        double weight = 0d;
        double towards = 0d;
        double beside = 0d;
        foreach (var g in groups)
        {
            if (g.Men <= 0) continue;

            weight += g.Men;
            towards += (double)g.Facing.X * g.Men;
            beside += (double)g.Facing.Y * g.Men;
        }

        var base_ = Math.Sqrt(towards * towards + beside * beside);
        // Facings are summed by men. If they cancel to less than half the men, the enemy's
        // direction is used instead: with facings of length one, 60 men facing east and 40 facing
        // west sum to 20, under 50. A zero sum also falls here, so base_ is never a divisor then.
        var facing = base_ >= weight * OneWayShare ? new Spot((float)(towards / base_), (float)(beside / base_)) : HoldTheGround.Towards(middle, enemy);
        var width = RightOf(facing);

        float first = float.MaxValue, last = float.MinValue;
        foreach (var g in groups)
        {
            if (g.Men <= 0) continue;

            var along = (g.At.X - middle.X) * width.X + (g.At.Y - middle.Y) * width.Y;
            first = Math.Min(first, along - g.Width / 2f);
            last = Math.Max(last, along + g.Width / 2f);
        }

        var offset = (first + last) / 2f;
        // The middle moves sideways to the centre of the groups' span: first -30 and last 50 give
        // a width of 80, with the middle 10 m to the right.
        return new ArmyFront(new Spot(middle.X + width.X * offset, middle.Y + width.Y * offset), facing, last - first);
    }

    /// <summary>The middle of the groups, weighted by their men; null where none has men.</summary>
    public static Spot? MiddleOf(IReadOnlyList<DrawnUpGroup> groups)
    {
        if (groups == null) throw new ArgumentNullException(nameof(groups));

        double men = 0d;
        double x = 0d;
        double y = 0d;
        foreach (var g in groups)
        {
            if (g.Men <= 0) continue;

            men += g.Men;
            x += (double)g.At.X * g.Men;
            y += (double)g.At.Y * g.Men;
        }

        return men > 0d ? new Spot((float)(x / men), (float)(y / men)) : null;
    }

    /// <summary>Whether the thread has spent its share. The survey stops asking here and reports what it read.</summary>
    public static bool OutOfTime(double milliseconds) => milliseconds >= BudgetMilliseconds;

    /// <summary>The facts for both armies, each read from its own side.</summary>
    public static (GroundFacts Own, GroundFacts His) FactsForBoth(GroundGrid grid, ArmyFront one, ArmyFront other)
        => (FactsFor(grid, one, other), FactsFor(grid, other, one));

    /// <summary>What the ground between two armies says for the first of them; default where either front is unsound.</summary>
    public static GroundFacts FactsFor(GroundGrid grid, ArmyFront own, ArmyFront his)
    {
        if (grid == null) throw new ArgumentNullException(nameof(grid));
        if (!Sound(own) || !Sound(his)) return default;

        var look = new Look(own, his, grid.Spacing);

        var ownUp = UnderTheLine(grid, look);
        var (wet, deepest, longestWade) = WaterOnTheWay(grid, look);
        var eastward = Flank(grid, look, -1);
        var westward = Flank(grid, look, 1);

        // The other army's line, read the same way, so the height advantage is a difference between the
        // two lines.
        var theirUp = UnderTheLine(grid, new Look(his, own, grid.Spacing));

        return new GroundFacts(
            ownUp == null || theirUp == null ? null : ownUp - theirUp,
            ownUp == null || BetweenTheLines(grid, look) is not { } hisUp ? null : ownUp - hisUp,
            SteepestOnTheWay(grid, look),
            SlopeInFront(grid, look),
            wet,
            deepest,
            longestWade,
            WoodsOnTheWay(grid, look),
            NarrowestOnTheWay(grid, look),
            eastward?.Open,
            westward?.Open,
            TheOpenOne(eastward, westward, look.Step));
    }
}
