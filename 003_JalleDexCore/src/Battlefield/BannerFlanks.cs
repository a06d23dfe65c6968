using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalleDex.Core.Battlefield;

/// <summary>The spacing a file of bearers keeps flanking flags in, and where a flank flag is set.</summary>
public static class BannerFlanks
{
    /// <summary>How many flags one banner flanks to the left and right.</summary>
    public const int PerBanner = 2;

    /// <summary>
    /// How far a flank flag's anchor stands to the side of its bearer, in side units.
    /// </summary>
    public const float FlankGap = 1.5f;

    /// <summary>
    /// The leading number of a banner code for a plain solid field.
    /// </summary>
    public const int SolidBackground = 11;

    /// <summary>A plain banner in the realm banner's background colour.</summary>
    /// <remarks>
    /// Null when the realm's code has no readable background field.
    /// </remarks>
    public static string PlainFieldCode(string realmBannerCode)
    {
        // A null, empty or blank code gives no plain field.
        if (string.IsNullOrWhiteSpace(realmBannerCode))
        {
            return null;
        }
        var fields = realmBannerCode.Split('.');
        if (fields.Length < 2 ||
            !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var background))
        {
            return null;
        }
        var field = background.ToString(CultureInfo.InvariantCulture);
        return $"{SolidBackground}.{field}.{field}.1536.1536.764.764.1.0.0";
    }

    /// <summary>
    /// Where a rank's two flanks stand while <paramref name="mayFlank"/> asks after a file number:
    /// beyond its nearest occupied file on each side, skipping files the formation leaves empty.
    /// </summary>
    /// <remarks>
    /// A side with nothing beyond — one end of a single-file banner — reads as no flank rather than
    /// as an error, and the rank keeps the flanks it does have.
    /// </remarks>
    public static (int? Left, int? Right) Places(int file, int rank, int fileCount, System.Func<int, int, bool> mayFlank)
    {
        // This walks outward one file at a time, skipping files mayFlank refuses, and gives null
        // on reaching either edge without a match.
        int? Nearest(int step)
        {
            for (var candidate = file + step; candidate >= 0 && candidate < fileCount; candidate += step)
            {
                if (mayFlank(candidate, rank))
                {
                    return candidate;
                }
            }
            return null;
        }
        // The null check runs before Nearest, so mayFlank is never invoked when null.
        return mayFlank is null ? throw new System.ArgumentNullException(nameof(mayFlank)) : (Nearest(-1), Nearest(+1));
    }

    /// <summary>Which of a flag's two sides a <see cref="Carrier"/> answer is about.</summary>
    public enum Side
    {
        Left = -1,
        Right = 1,
    }

    /// <summary>
    /// Which file carries this banner's <c>side</c>-held flank, or <c>Buslice</c> when the
    /// place asked after is out of range.
    /// </summary>
    public static (int? NeedsIndex, bool Buslice) Carrier(int file, int rank, int fileCount, Side side,
        System.Func<int, int, bool> mayFlank)
    {
        if (mayFlank is null)
        {
            throw new System.ArgumentNullException(nameof(mayFlank));
        }
        // A negative file or rank, or no files at all, reports Buslice with no index, without
        // consulting mayFlank.
        if (file < 0 || rank < 0 || fileCount <= 0)
        {
            return (null, Buslice: true);
        }
        var places = Places(file, rank, fileCount, mayFlank);
        return side == Side.Left ? (places.Left, Buslice: false) : (places.Right, Buslice: false);
    }

    /// <summary>
    /// Whether the held image may keep its <c>side</c>-held flank at all: only while the banner
    /// in hand is still the one it was handed.
    /// </summary>
    /// <remarks>
    /// <c>0</c> stands for a man carrying none.
    /// </remarks>
    public static bool StillCarries(nuint inHand, nuint handed)
        => handed != 0 && inHand == handed;

    /// <summary>Across one side — the magnitude is <see cref="FlankGap"/>.</summary>
    public static float Across(Side side) => side == Side.Left ? FlankGap : -FlankGap;

    /// <summary>
    /// The queue's formation spacing while anchors carry the flanks.
    /// </summary>
    public static float SpacingWithFlanks => Math.Max(2f, 4.5f);

    /// <summary>
    /// Pairs each flag with the nearest bearer whose side for it is still free — nearest pair
    /// first, ties to the lower flag, then the lower bearer.
    /// </summary>
    /// <remarks>
    /// Each bearer says whether its left and its right flank are already full; each flag says
    /// where it stands and which side it is. The pairs come back in flag order.
    /// </remarks>
    public static IReadOnlyList<(int Flag, int Servant)> Rejoin(
        IReadOnlyList<(Spot Position, bool LeftFull, bool RightFull)> bearers,
        IReadOnlyList<(Spot Position, Side Side)> flags)
    {
        if (bearers is null)
        {
            throw new System.ArgumentNullException(nameof(bearers));
        }
        if (flags is null)
        {
            throw new System.ArgumentNullException(nameof(flags));
        }
        // These are copies, so the callers' lists are never changed. full tracks each bearer's
        // left side and gated tracks its right side.
        var full = new bool[bearers.Count];
        var gated = new bool[bearers.Count];
        for (var index = 0; index < bearers.Count; index++)
        {
            full[index] = bearers[index].LeftFull;
            gated[index] = bearers[index].RightFull;
        }
        // Every flag to every man whose side for it is still free.
        var candidates = new List<(double Distance, int Flag, int Servant)>();
        for (var flag = 0; flag < flags.Count; flag++)
        {
            var (position, side) = flags[flag];
            for (var man = 0; man < bearers.Count; man++)
            {
                // A side already full on entry never becomes a candidate for a flag of that side.
                if (side == Side.Left ? full[man] : gated[man])
                {
                    continue;
                }
                var dx = (double)bearers[man].Position.X - position.X;
                var dy = (double)bearers[man].Position.Y - position.Y;
                // The squared distance keeps the same order as the true distance, without a square
                // root.
                candidates.Add((dx * dx + dy * dy, flag, man));
            }
        }
        // Nearest first; ties to the lower flag, then the lower man.
        candidates.Sort((x, y) => x.Distance != y.Distance ? x.Distance.CompareTo(y.Distance)
            : x.Flag != y.Flag ? x.Flag.CompareTo(y.Flag)
            : x.Servant.CompareTo(y.Servant));
        var assigned = new bool[flags.Count];
        var pairs = new List<(int Flag, int Servant)>();
        // This is greedy: each flag is taken at most once, and each bearer side at most once, so
        // one bearer can take one left and one right flag. A flag left without a free bearer is
        // absent from the result.
        foreach (var (_, flag, man) in candidates)
        {
            // This is rechecked because an earlier pair may have filled this side after the
            // candidates were built. For example, bearers at (0,0) and (3,0) with left flags at
            // (1,0) and (2,0) pair flag 0 with bearer 0 and flag 1 with bearer 1.
            var gaps = flags[flag].Side == Side.Left ? full : gated;
            if (assigned[flag] || gaps[man])
            {
                continue;
            }
            assigned[flag] = true;
            gaps[man] = true;
            pairs.Add((flag, man));
        }
        // Each flag appears at most once, so flag order fully determines the output order.
        pairs.Sort((x, y) => x.Flag.CompareTo(y.Flag));
        return pairs;
    }
}
