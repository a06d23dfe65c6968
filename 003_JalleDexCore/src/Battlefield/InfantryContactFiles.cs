/*
 * Checks that captured lane seeds form one rectangular grid of files and ranks and that the
 * present agents match them, and can then place each surviving agent. Lanes and both HasLaneCount
 * overloads go through TryReadLanes. It groups seeds by file, checks the present ids, derives one
 * shared rank pitch, checks file spacing and the fit to the grid, and then either counts or places
 * the survivors. Lanes always asks for a map, so it never takes the exact-match shortcut that a
 * map-free count uses when the counts are equal.
 */
namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

/// <summary>
/// Establishes that the captured lane participants are, exactly,
/// the present participants in one proven rectangular order.
/// </summary>
public static class InfantryContactFiles
{
    /// <summary>
    /// The same slack applies to across alignment, pitch agreement, file separation and grid fit,
    /// in the units of Across and Ahead.
    /// </summary>
    public const float CoordinateTolerance = 0.01F;

    /// <summary>
    /// Lanes returns this when the grid is valid but no one is present, so a success never yields
    /// null.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, ContactFileLane> Empty =
        new ReadOnlyDictionary<int, ContactFileLane>(
            new Dictionary<int, ContactFileLane>());

    private static readonly IComparer<ContactFileSeed> ByRank =
        Comparer<ContactFileSeed>.Create(
            (left, right) => left.Rank.CompareTo(right.Rank));

    /// <summary>
    /// Returns null when validation fails, Empty when there are no survivors, and otherwise a
    /// read-only map from agent id to its compacted lane.
    /// </summary>
    public static IReadOnlyDictionary<int, ContactFileLane>? Lanes(
        IReadOnlyList<ContactFileSeed> captured,
        IReadOnlyCollection<int> present)
    {
        return TryReadLanes(
            captured,
            present,
            makeMap: true,
            workspace: null,
            out var map,
            out _)
            ? map is not null
                ? new ReadOnlyDictionary<int, ContactFileLane>(map)
                : Empty
            : null;
    }

    /// <summary>
    /// True only when validation passes and the resulting count, either every captured agent or the
    /// present survivors, equals expected.
    /// </summary>
    public static bool HasLaneCount(
        IReadOnlyList<ContactFileSeed> captured,
        IReadOnlyCollection<int> present,
        int expected)
    {
        return TryReadLanes(
                captured,
                present,
                makeMap: false,
                workspace: null,
                out _,
                out var count) &&
            count == expected;
    }

    /// <summary>
    /// Allocation-free counterpart for an exclusive ticking owner.
    /// </summary>
    public static bool HasLaneCount(
        IReadOnlyList<ContactFileSeed> captured,
        IReadOnlyCollection<int> present,
        int expected,
        LaneCountWorkspace workspace)
    {
        return TryReadLanes(
                captured,
                present,
                makeMap: false,
                workspace,
                out _,
                out var count) &&
            count == expected;
    }

    private static bool TryReadLanes(
        IReadOnlyList<ContactFileSeed> captured,
        IReadOnlyCollection<int> present,
        bool makeMap,
        LaneCountWorkspace? workspace,
        out Dictionary<int, ContactFileLane>? map,
        out int count)
    {
        map = null;
        count = 0;
        if (captured is null || present is null)
        {
            return false;
        }

        // Reset must come first, because the workspace still holds the previous call's sets and
        // pooled file lists.
        workspace?.Reset();
        var capturedIds = workspace?.CapturedIds ?? new HashSet<int>();
        var files = workspace?.Files ??
            new Dictionary<int, List<ContactFileSeed>>();
        foreach (var lane in captured)
        {
            // The Add call doubles as a duplicate check: a second seed with the same agent id
            // fails the whole read.
            if (lane.AgentId < 0 ||
                lane.File < 0 ||
                lane.Rank < 0 ||
                !Finite(lane.Across) ||
                !Finite(lane.Ahead) ||
                !capturedIds.Add(lane.AgentId))
            {
                return false;
            }

            if (!files.TryGetValue(lane.File, out var members))
            {
                members = workspace?.NextFile() ?? new List<ContactFileSeed>();
                files.Add(lane.File, members);
            }

            members.Add(lane);
        }

        var capturedCount = capturedIds.Count;
        // Exact mode proves that present equals captured by removing each present id. Any unknown
        // id, or any captured id left over, fails the read.
        var exact =
            !makeMap &&
            present.Count == capturedCount;
        HashSet<int>? survivors = null;
        if (exact)
        {
            foreach (var id in present)
            {
                if (!capturedIds.Remove(id))
                {
                    return false;
                }
            }

            if (capturedIds.Count != 0)
            {
                return false;
            }
        }
        else
        {
            // Otherwise every present id must be captured and must appear only once. These ids are
            // the survivors that get placed later.
            survivors = workspace?.Survivors ?? new HashSet<int>();
            foreach (var id in present)
            {
                if (!capturedIds.Contains(id) || !survivors.Add(id))
                {
                    return false;
                }
            }
        }

        double? pitch = null;
        var acrosses = workspace?.AcrossPositions ?? new List<float>(files.Count);
        foreach (var members in files.Values)
        {
            // After sorting by rank, the first member is the file's anchor, its lowest rank. Every
            // member must share its Across value within the tolerance.
            members.Sort(ByRank);
            var anchor = members[0];
            acrosses.Add(anchor.Across);
            for (var i = 0; i < members.Count; i++)
            {
                var lane = members[i];
                if (Math.Abs((double)lane.Across - anchor.Across) >
                    CoordinateTolerance)
                {
                    return false;
                }

                if (i == 0)
                {
                    continue;
                }

                var previous = members[i - 1];
                if (lane.Rank == previous.Rank)
                {
                    return false;
                }

                // Depth is the Ahead lost per rank between neighbours. For example, ranks 0 and 2
                // at Ahead 10 and 6 give a depth of 2. It must be positive and finite, and it must
                // match the one pitch shared by every file.
                var depth =
                    ((double)previous.Ahead - lane.Ahead) /
                    (lane.Rank - previous.Rank);
                if (depth <= 0 || double.IsNaN(depth) ||
                    double.IsInfinity(depth))
                {
                    return false;
                }

                if (pitch is null)
                {
                    pitch = depth;
                }
                else if (Math.Abs(depth - pitch.Value) >
                    CoordinateTolerance)
                {
                    return false;
                }
            }
        }

        // The sorted anchor Across values must be more than the tolerance apart, so no two files
        // share a column.
        acrosses.Sort();
        for (var i = 1; i < acrosses.Count; i++)
        {
            if ((double)acrosses[i] - acrosses[i - 1] <= CoordinateTolerance)
            {
                return false;
            }
        }

        // Every observed lane must lie on its rectangle.
        if (pitch.HasValue)
        {
            foreach (var members in files.Values)
            {
                var anchor = members[0];
                foreach (var lane in members)
                {
                    // Each lane is measured against the anchor rather than its neighbour, which
                    // catches drift that builds up over many ranks. For example, with pitch 2 and
                    // the anchor at Ahead 10 on rank 0, rank 3 must sit at 4.
                    var expectedAhead =
                        anchor.Ahead - (lane.Rank - anchor.Rank) * pitch.Value;
                    if (Math.Abs(lane.Ahead - expectedAhead) >
                        CoordinateTolerance)
                    {
                        return false;
                    }
                }
            }
        }

        if (exact)
        {
            foreach (var members in files.Values)
            {
                // In exact mode, each file's deepest grid position must still be finite as a
                // float. The count is then every captured agent.
                var tail = members.Count - 1;
                if (tail > 0 && !pitch.HasValue)
                {
                    return false;
                }

                if (!Finite((float)(members[0].Ahead - tail * (pitch ?? 0))))
                {
                    return false;
                }
            }

            count = capturedCount;
            return true;
        }

        // Having no survivors is a valid empty result: the map stays null and the count stays
        // zero.
        if (survivors!.Count == 0)
        {
            return true;
        }

        // Survivors close ranks behind the start-of-slice anchor of
        // their file. Every occupied rank must resolve finitely.
        var result = makeMap
            ? new Dictionary<int, ContactFileLane>(survivors.Count)
            : null;
        foreach (var entry in files)
        {
            var members = entry.Value;
            var anchor = members[0];
            // expectedPredecessor is the survivor's new rank in its file, counted from 0 in the
            // original rank order. predecessor holds the previous survivor's id.
            var expectedPredecessor = 0;
            int? predecessor = null;
            foreach (var member in members)
            {
                if (!survivors.Contains(member.AgentId))
                {
                    continue;
                }

                if (expectedPredecessor > 0 && !pitch.HasValue)
                {
                    return false;
                }

                // Survivors are placed from the original anchor even when the anchor itself is
                // absent. For example, with the anchor at Ahead 10 and pitch 2, survivors from
                // ranks 1 and 2 become ranks 0 and 1 at Ahead 10 and 8, and the second names the
                // first as its predecessor.
                var ahead = (float)(anchor.Ahead -
                    expectedPredecessor * (pitch ?? 0));
                if (!Finite(ahead))
                {
                    return false;
                }

                result?.Add(member.AgentId, new ContactFileLane(
                    entry.Key,
                    expectedPredecessor,
                    anchor.Across,
                    ahead,
                    predecessor));
                predecessor = member.AgentId;
                expectedPredecessor++;
            }
        }

        map = result;
        count = survivors.Count;
        return true;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Holds reusable collections for one caller. Each call clears and refills them, so one
    /// instance must not serve two calls at once.
    /// </summary>
    public sealed class LaneCountWorkspace
    {
        private readonly List<List<ContactFileSeed>> _fileBuffers = new();
        private int _used;

        internal readonly HashSet<int> CapturedIds = new();
        internal readonly HashSet<int> Survivors = new();
        internal readonly Dictionary<int, List<ContactFileSeed>> Files = new();
        internal readonly List<float> AcrossPositions = new();

        internal void Reset()
        {
            CapturedIds.Clear();
            Survivors.Clear();
            Files.Clear();
            AcrossPositions.Clear();
            for (var i = 0; i < _used; i++)
            {
                _fileBuffers[i].Clear();
            }

            _used = 0;
        }

        /// <summary>
        /// Hands out pooled lists in order and grows the pool only when a call needs more files
        /// than any earlier one. Reset clears only the lists that were handed out.
        /// </summary>
        internal List<ContactFileSeed> NextFile()
        {
            if (_used == _fileBuffers.Count)
            {
                _fileBuffers.Add(new List<ContactFileSeed>());
            }

            return _fileBuffers[_used++];
        }
    }
}
