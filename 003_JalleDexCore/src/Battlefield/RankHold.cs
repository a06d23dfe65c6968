using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Keeps the men of a shield wall in their files: deals each man a file across the front, finds the man before him in his file,
/// and holds each man short of the line until the wall is up.
/// </summary>
public static class RankHold
{
    /// <summary>The smallest body the wall is kept for.</summary>
    public const int SmallestBlock = 20;

    /// <summary>The fewest men of a body still standing at its post.</summary>
    public const int FewestAtTheLine = 4;

    /// <summary>How far short of the line a man not yet kept must be for the keeping to take him.</summary>
    public const float TakeMetres = 3f;

    /// <summary>How far short of the line a man already kept must be for the keeping to go on holding him.</summary>
    public const float LetGoMetres = 2f;

    /// <summary>The spacing between adjacent files.</summary>
    public const float FileMetres = 0.8f;

    /// <summary>Adjacent nearest companions of one file: <see cref="FileMetres"/> plus a limited extra room.</summary>
    public const float SpreadMetres = 2.4f;

    /// <summary>A man further than this behind the man before him in his file is placed <see cref="RankMetres"/> behind him.</summary>
    public const float StepsUpFrom = 2.2f;

    /// <summary>The depth between a man and the man before him once he steps up.</summary>
    public const float RankMetres = 1.3f;

    /// <summary>The furthest a same-file companion is read as standing in the same place.</summary>
    public const float SamePlaceMetres = 0.7f;

    /// <summary>
    /// Deals each of <paramref name="count"/> men a file across the front. A pinned man keeps his own file and place; the others,
    /// the furthest forward first, go to the shallowest file within three files of their own.
    /// </summary>
    public static void DealTheFiles(float[] across, float[] along, bool[] pinned, int[] order, Dictionary<int, int> depth, int count, int[] fileIndex, float[] file)
    {
        // With no men, depth is left exactly as it came in.
        if (count <= 0)
        {
            return;
        }

        var left = float.MaxValue;
        var right = float.MinValue;
        for (var i = 0; i < count; i++)
        {
            left = Math.Min(left, across[i]);
            right = Math.Max(right, across[i]);
        }

        // One file for every 0.8 m of span, counting both ends. A 4 m span gives 4 / 0.8 + 1 = 6
        // files. Everyone standing on one spot gives 1.
        var files = Math.Max(1, (int)Math.Round((right - left) / FileMetres) + 1);
        // The caller's dictionary is reused, so counts from a previous call must go.
        depth.Clear();
        var free = 0;
        // Pinned men are counted first, so the free men choosing files see them. A pinned man
        // keeps his exact across position, not the file grid.
        for (var i = 0; i < count; i++)
        {
            if (!pinned[i])
            {
                order[free++] = i;
                continue;
            }

            var f = OwnFile(across[i], left, files);
            depth.TryGetValue(f, out var held);
            depth[f] = held + 1;
            fileIndex[i] = f;
            file[i] = across[i];
        }

        // The furthest forward choose first. Equal positions go by index, so the result does not
        // depend on the unstable sort.
        Array.Sort(order, 0, free, ByTheLine(along));
        var reach = 3;
        for (var k = 0; k < free; k++)
        {
            var i = order[k];
            var own = OwnFile(across[i], left, files);
            var place = own;
            // Strict less-than means his own file wins ties, and a nearer file beats a farther
            // one. Left and right the same distance off: right must be strictly shallower to win.
            for (var side = 1; side <= reach; side++)
            {
                var near = own - side;
                if (near >= 0 && DepthOf(depth, near) < DepthOf(depth, place))
                {
                    place = near;
                }

                var far = own + side;
                if (far < files && DepthOf(depth, far) < DepthOf(depth, place))
                {
                    place = far;
                }
            }

            depth.TryGetValue(place, out var held);
            depth[place] = held + 1;
            fileIndex[i] = place;
            // Free men are set on the file grid, not where they stood.
            file[i] = left + place * FileMetres;
        }
    }

    private static int DepthOf(Dictionary<int, int> depth, int fileNumber) => depth.TryGetValue(fileNumber, out var held) ? held : 0;

    /// <summary>
    /// A man past either edge is held to the first or last file.
    /// </summary>
    private static int OwnFile(float across, float left, int files) => files > 1 ? Math.Max(0, Math.Min(files - 1, (int)Math.Round((across - left) / FileMetres))) : 0;

    private static ByTheLineOrder ByTheLine(float[] along) => new(along);

    /// <summary>
    /// For each of <paramref name="count"/> men, how far along stands the man just before him <b>in his own file</b>, into
    /// <paramref name="before"/>; NaN where nobody of his file is before him.
    /// </summary>
    public static void WhoIsBefore(int[] fileIndex, float[] along, int count, double[] keys, int[] order, float[] before)
    {
        // A file adds 10000 to the key. This separates files only while along stays within a few
        // thousand metres.
        for (var i = 0; i < count; i++)
        {
            // Files in order, and within a file the furthest forward first.
            keys[i] = fileIndex[i] * 10000.0 - along[i];
            order[i] = i;
        }

        // The keys are sorted, and order is sorted with them.
        Array.Sort(keys, order, 0, count);
        for (var i = 0; i < count; i++)
        {
            var mate = order[i];
            var ahead = i > 0 ? order[i - 1] : -1;
            // The neighbour is in the same file only if the gap is under 5000. Within a file a
            // smaller key means further forward, so the man before stands ahead.
            before[mate] = ahead >= 0 && keys[i] - keys[i - 1] < 5000.0 ? along[ahead] : float.NaN;
        }
    }

    /// <summary>
    /// Whether a man is at or short of the line and not fighting, so his wall may take him. A man in a fight is left to it.
    /// </summary>
    public static bool IsAtItsFlank(float along, float line, bool fightsAnotherOfOurs) => !fightsAnotherOfOurs && along <= line;

    /// <summary>
    /// Where a man of the shield wall stands: <see cref="RankMetres"/> behind the man before him in his file where that man is more
    /// than <see cref="StepsUpFrom"/> ahead, where he is otherwise, and at the line where there is nobody before him - never back
    /// from where he stands and never past a halting distance short of the line.
    /// </summary>
    public static float Place(float along, float before, float line)
    {
        // Hold a man one halting distance short of the line.
        const float halt = 2.0f;
        var order = line - halt;
        var wanted = float.IsNaN(before) ? order : before - along > StepsUpFrom ? before - RankMetres : along;
        // Max(along, …) means a man already past the hold point stays where he is rather than
        // stepping back.
        return Math.Max(along, Math.Min(wanted, order));
    }

    /// <summary>Whether a man is short enough of the line that the keeping holds him: a man already kept stays kept until
    /// <see cref="LetGoMetres"/> short of it, one not yet kept is taken from <see cref="TakeMetres"/> short of it.</summary>
    public static bool Keeps(float along, float line, bool kept) => along < line - (kept ? LetGoMetres : TakeMetres);

    private sealed class ByTheLineOrder : IComparer<int>
    {
        private readonly float[] _along;
        internal ByTheLineOrder(float[] along) => _along = along;

        public int Compare(int one, int other)
        {
            // The arguments are reversed, so the larger along comes first. The index breaks ties,
            // so the unstable Array.Sort gives the same result every time.
            var forward = _along[other].CompareTo(_along[one]);
            return forward == 0 ? one.CompareTo(other) : forward;
        }
    }
}
