namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;

/// <summary>
/// The ground between the two armies, held as a grid of points running down the slope.
///
/// <para>Every point starts unanswered: NaN for heights and water, and the default mark for the rest.</para>
/// </summary>
public sealed class GroundGrid
{
    /// <summary>
    /// Serves both as the shortest direction accepted and as the smallest blend share kept.
    /// </summary>
    private const float NoShare = 0.001f;

    /// <summary>Builds a grid down the slope between two spots.</summary>
    public GroundGrid(Spot origin, Spot ahead, float spacing, int columns, int rows)
    {
        float length = (float)Math.Sqrt((ahead.X * ahead.X) + (ahead.Y * ahead.Y));
        if (!Finite(origin.X) || !Finite(origin.Y))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        // Refusing directions shorter than NoShare keeps the division that makes Ahead unit length
        // from dividing by zero or blowing up.
        if (!Finite(length) || length < NoShare)
        {
            throw new ArgumentOutOfRangeException(nameof(ahead));
        }

        if (!Finite(spacing) || spacing <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(spacing));
        }

        if (columns < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(columns));
        }

        if (rows < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(rows));
        }

        this.Origin = origin;
        this.Ahead = new Spot(ahead.X / length, ahead.Y / length);
        // Ahead turned through a right angle, still of unit length. Ahead (0, 1) gives Right (1,
        // 0).
        this.Right = new Spot(this.Ahead.Y, -this.Ahead.X);
        this.Spacing = spacing;
        this.Columns = columns;
        this.Rows = rows;

        // checked makes an oversized grid throw OverflowException rather than wrap to a wrong,
        // smaller array.
        int count = checked(columns * rows);
        this.Height = new float[count];
        this.Water = new float[count];
        for (int i = 0; i < count; i++)
        {
            this.Height[i] = float.NaN;
            this.Water[i] = float.NaN;
        }

        this.Walkable = new GroundMark[count];
        this.Trunks = new GroundMark[count];
        this.Wooded = new GroundMark[count];
    }

    /// <summary>The point the grid starts at.</summary>
    public Spot Origin { get; }

    /// <summary>The direction the grid runs in.</summary>
    public Spot Ahead { get; }

    /// <summary>The direction the grid runs across, at a right angle to <see cref="Ahead"/>.</summary>
    public Spot Right { get; }

    /// <summary>The distance between next-door points.</summary>
    public float Spacing { get; }

    /// <summary>How many points run across the battlefield.</summary>
    public int Columns { get; }

    /// <summary>How many points run down it.</summary>
    public int Rows { get; }

    /// <summary>
    /// The height of the ground at each point, NaN where it has not been answered.
    /// </summary>
    public float[] Height { get; }

    /// <summary>Whether there is ground at each point, whatever stands there.</summary>
    public GroundMark[] Walkable { get; }

    /// <summary>Water at each point, NaN where it has not been answered.</summary>
    public float[] Water { get; }

    /// <summary>Whether a point is within a plot of scenery the army cannot pass between.</summary>
    public GroundMark[] Trunks { get; }

    /// <summary>Whether there is a roof over each point.</summary>
    public GroundMark[] Wooded { get; }

    /// <summary>The point of a column and row.</summary>
    public int IndexOf(int column, int row) => (row * this.Columns) + column;

    /// <summary>Where a point stands, as a spot on the battlefield.</summary>
    public Spot PointAt(int index)
    {
        // Points are stored row by row. With 4 columns, index 9 is column 1, row 2.
        float across = (index % this.Columns) * this.Spacing;
        float down = (index / this.Columns) * this.Spacing;
        return new Spot(
            this.Origin.X + (this.Right.X * across) + (this.Ahead.X * down),
            this.Origin.Y + (this.Right.Y * across) + (this.Ahead.Y * down));
    }

    /// <summary>The nearest point to a spot, or -1 past what the grid was read over.</summary>
    public int IndexAt(Spot at)
    {
        (float column, float row) = this.Locate(at);
        // NaN fails every comparison below, so it would slip past the bounds test if not turned
        // away here.
        if (!Finite(column) || !Finite(row))
        {
            return -1;
        }

        // Rounds half up. Column 2.5 goes to 3 and -0.4 to 0, so a spot up to half a spacing
        // before the first point still finds it.
        double c = Math.Floor(column + 0.5f);
        double r = Math.Floor(row + 0.5f);
        if (c < 0 || c >= this.Columns || r < 0 || r >= this.Rows)
        {
            return -1;
        }

        return this.IndexOf((int)c, (int)r);
    }

    /// <summary>
    /// The height of the ground at a spot, blended with the points around it rather than taken from
    /// the nearest of them. NaN where nothing was answered.
    /// </summary>
    public float HeightAt(Spot at)
    {
        int nearest = this.IndexAt(at);
        if (nearest < 0)
        {
            return float.NaN;
        }

        // Corners past the grid are dropped. Near the far edges the shares then fall short of the
        // threshold, and the nearest point's height is used, which may itself be NaN.
        float across = 0;
        float times = 0;
        foreach ((int index, float share) in this.CornersOf(at))
        {
            if (!float.IsNaN(this.Height[index]))
            {
                across += this.Height[index] * share;
                times += share;
            }
        }

        // The blend is used only when nearly all of the surrounding points were answered.
        return times >= 0.996f
            ? across / times
            : this.Height[nearest];
    }

    /// <summary>Whether there is ground at a spot. <see cref="GroundMark.Unread"/> when the grid was not read there.</summary>
    public GroundMark WalkableAt(Spot at)
    {
        int index = this.IndexAt(at);
        return index < 0 ? GroundMark.Unread : this.Walkable[index];
    }

    /// <summary>Water at a spot. NaN past the grid or where it has not been answered.</summary>
    public float WaterAt(Spot at)
    {
        int index = this.IndexAt(at);
        return index < 0 ? float.NaN : this.Water[index];
    }

    /// <summary>Whether there is a roof over a spot. <see cref="GroundMark.Unread"/> when the grid was not read there.</summary>
    public GroundMark WoodedAt(Spot at)
    {
        int index = this.IndexAt(at);
        return index < 0 ? GroundMark.Unread : this.Wooded[index];
    }

    /// <summary>
    /// The points around a spot, and the share of the blend each one makes by its distance to the
    /// spot. Points with no more than a thousandth of a share, and points past the grid, are left out.
    /// </summary>
    internal IEnumerable<(int Index, float Share)> CornersOf(Spot at)
    {
        (float column, float row) = this.Locate(at);
        if (!Finite(column) || !Finite(row))
        {
            yield break;
        }

        // The small nudge puts a spot lying a hair below a point onto that point. Column 2.9995
        // floors to 3 with left 0, so that one corner takes the full share.
        double column2 = Math.Floor(column + NoShare);
        double row2 = Math.Floor(row + NoShare);
        float left = Math.Max(0, column - (float)column2);
        float up = Math.Max(0, row - (float)row2);
        for (int across = 0; across <= 1; across++)
        {
            for (int down = 0; down <= 1; down++)
            {
                float share = (across == 0 ? 1 - left : left) * (down == 0 ? 1 - up : up);
                // Skipped shares leave the total just under 1. Column 3.0005 sums to 0.9995, which
                // the 0.996 threshold in HeightAt still accepts.
                if (share <= NoShare)
                {
                    continue;
                }

                // Bounds are tested on the doubles before the int cast, so a far-off spot is
                // skipped rather than cast out of range.
                if (column2 + across < 0 || column2 + across >= this.Columns || row2 + down < 0 || row2 + down >= this.Rows)
                {
                    continue;
                }

                yield return (this.IndexOf((int)column2 + across, (int)row2 + down), share);
            }
        }
    }

    private (float Column, float Row) Locate(Spot at)
    {
        float x = at.X - this.Origin.X;
        float y = at.Y - this.Origin.Y;
        // Right and Ahead are unit length and at right angles, so the dot products give the
        // distance across and down. Dividing by Spacing turns these into a fractional column and
        // row. With origin (0, 0), Ahead (0, 1) and Spacing 2, spot (3, 5) is column 1.5, row 2.5.
        return (((x * this.Right.X) + (y * this.Right.Y)) / this.Spacing, ((x * this.Ahead.X) + (y * this.Ahead.Y)) / this.Spacing);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
