using System;

namespace JalleDex.Core.Battlefield;

/// <summary>The most ranks one group is kept to in a siege, as set in the settings. The value is one of <see cref="Choices"/>.</summary>
public static class RankDepth
{
    /// <summary>The limit is off: Bannerlord's own depth.</summary>
    public const int Off = -1;

    /// <summary>No limit on the depth.</summary>
    public const int NoLimit = 0;

    /// <summary>
    /// This is also where any unset or unlisted value falls.
    /// </summary>
    public const int Default = 8;

    /// <summary>The choices, in order. -1 and 0 are the two modes; the rest are the most ranks a group keeps.</summary>
    public static readonly int[] Choices = [Off, NoLimit, 3, 4, 6, 8, 10, 12];

    public static string Label(int depth) => depth == Off ? "off" : depth == NoLimit ? "no limit" : $"{depth} ranks";

    /// <summary>
    /// An unset or unknown value falls to the default.
    /// </summary>
    public static int Clamp(int? value)
    {
        // A null value or one not in Choices gives Default.
        if (value is not int wanted || Array.IndexOf(Choices, wanted) < 0)
        {
            return Default;
        }

        return wanted;
    }

    /// <summary>Where the depth sits among <see cref="Choices"/>.</summary>
    public static int IndexOf(int? value)
    {
        var wanted = Clamp(value);
        var inRange = Array.IndexOf(Choices, wanted);
        // Never -1, because Clamp only returns listed values.
        return inRange;
    }

    /// <summary>Whether the rank-depth limit is in force at all.</summary>
    public static bool KeepsRanks(int? value) => Clamp(value) != Off;

    /// <summary>How many ranks one group may hold; zero when there is no limit.</summary>
    public static int MostRanks(int? value) => Math.Max(0, Clamp(value));

    /// <summary>
    /// The width a body of <paramref name="men"/> spreads to when it is no deeper than <paramref name="mostRanks"/> ranks.
    /// A body already shallow enough keeps its width; a deeper one is made <b>wider</b>, at its own spacing, never narrower.
    /// </summary>
    public static float WidthFor(int men, float width, float depth, int mostRanks)
    {
        // Off (-1) and NoLimit (0) both leave the width as it is, as does any empty or unbounded
        // body.
        if (mostRanks <= 0 || men <= 0 || width <= 0f || depth <= 0f || float.IsInfinity(width) || float.IsInfinity(depth))
        {
            return width;
        }

        // The spacing the body stands at now, kept within Bannerlord's shortest and longest spacing.
        var spacing = Math.Max(LeastSpacingMetres, Math.Min(MostSpacingMetres, (float)Math.Sqrt(width * depth / men)));
        // Half a rank of slack. Example: 100 men at 10 by 10 m gives a spacing of 1 m and 10
        // ranks, which is over 8.5 for a limit of 8.
        if (depth / spacing <= mostRanks + 0.5f)
        {
            return width;
        }

        // Continuing that example: ceil(100 / 8) = 13 files, so 13 m wide at 1 m spacing.
        var files = (float)Math.Ceiling(men / (double)mostRanks);
        // The Max keeps the width from ever going below what it was.
        return Math.Max(width, files * spacing);
    }

    /// <summary>Bannerlord's shortest spacing between two men of one formation.</summary>
    public const float LeastSpacingMetres = 0.8f;

    /// <summary>Bannerlord's longest spacing.</summary>
    public const float MostSpacingMetres = 3f;
}
