using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>arrivals are assigned to empty queue positions in LadderFeed</summary>
public static class LadderFeed
{
    public const float QueueArc     = 2.3561945f;
    public const float QueueBegin   = 2f;
    public const float QueueRow     = 0.8f;
    public const float QueueSpacing = 0.8f;
    public const int   QueueRows    = 3;

    // how far behind the ladders the front rank stands
    public const float WaitBackMetres = 25f;
    public const float FileMetres = 1.4f;  // how far apart files stand
    public const float RankMetres = 1.8f;  // how far apart ranks stand
    public const float JitterMetres = 0.4f;
    public const int FewestFiles = 12;
    public const int MostFiles = 40;
    public const int ReleasePerLadder = 2;  // held men released per ladder on each look
    public const float BlockGap   = 10f;  // space between neighbouring blocks

    /// <summary>
    /// Row size is the arc length at that row's radius over the spacing, plus one. Rows 0, 1 and 2
    /// give 6, 9 and 11, so PerLadder is 26.
    /// </summary>
    public static int QueueRowSize(int row) => 1 + (int)(QueueArc * (QueueBegin + QueueRow * row) / QueueSpacing);
    public static int PerLadder => Enumerable.Range(0, QueueRows).Sum(QueueRowSize);
    public static bool QueueHasRoom<T>(System.Collections.Generic.IEnumerable<T> queued) where T : class
    {
        // Null entries are not counted, and the scan stops at the 26th entry, so a queue holding
        // PerLadder men has no room.
        int count = 0;
        foreach (var item in queued)
            if (item != null && ++count >= PerLadder)
                return false;
        return true;
    }
    // the size of the front queue row
    public static int RunnersPerLadder => QueueRowSize(0);

    public static bool HoldsBack(bool v3) => !v3;

    // the ground a block of N files covers
    public static float BlockWidth(int files) => Math.Max(1, files) * FileMetres;

    public static System.Collections.Generic.IReadOnlyDictionary<int, float> Spread(
        System.Collections.Generic.IReadOnlyList<(int FeedId, float At, float Width)> blocks)
    {
        if (blocks == null)
            throw new System.ArgumentNullException(nameof(blocks));
        var results = new System.Collections.Generic.Dictionary<int, float>();
        if (blocks.Count == 0)
            return results;
        // Sorting by At and then FeedId fixes the order of blocks at the same spot, so repeated
        // calls push the same block.
        var ordered = blocks.OrderBy(b => b.At).ThenBy(b => b.FeedId).ToList();
        var placed = new float[ordered.Count];
        for (int i = 0; i < ordered.Count; i++)
        {
            // A block only moves forward, until half widths plus BlockGap separate it from the
            // block before. Blocks already far enough apart stay where they are.
            placed[i] = i == 0
                ? ordered[i].At
                : Math.Max(ordered[i].At,
                    placed[i - 1] + ordered[i - 1].Width / 2f + BlockGap + ordered[i].Width / 2f);
        }
        // Subtracting the mean push keeps the group centred where it asked to be. Two 14-metre
        // blocks both at 0: the second lands at 24, the mean is 12, and the offsets are -12 and
        // +12.
        var shift = Enumerable.Range(0, ordered.Count).Average(
            i => placed[i] - ordered[i].At);
        for (int i = 0; i < ordered.Count; i++)
        {
            float offset = placed[i] - ordered[i].At - shift;
            // Tiny offsets snap to zero. A repeated FeedId keeps the later entry in sorted order.
            results[ordered[i].FeedId] = Math.Abs(offset) < 0.001f ? 0f : offset;
        }
        return results;
    }

    // a block guesses its width from its roster
    public static int Files(int men)
        => Math.Max(FewestFiles,
            Math.Min(MostFiles, (int)Math.Ceiling(Math.Sqrt(Math.Max(0, men) * 2.5))));

    // the call for one feed: which free men take which open slots,
    // and which held men are released
    public static FeedCall Look(
        System.Collections.Generic.IReadOnlyList<FeedLadder> ladders,
        System.Collections.Generic.IReadOnlyList<FeedMan> men,
        System.Collections.Generic.IReadOnlyDictionary<int, int> taken,
        int files, System.Func<int, bool> usable, float shift = 0f, int? capacityLimit = null)
    {
        if (ladders == null) throw new System.ArgumentNullException(nameof(ladders));
        if (men == null) throw new System.ArgumentNullException(nameof(men));
        if (taken == null) throw new System.ArgumentNullException(nameof(taken));
        if (usable == null) throw new System.ArgumentNullException(nameof(usable));
        var results = new System.Collections.Generic.Dictionary<int, int>();
        var release = new System.Collections.Generic.List<int>();
        int capacity = PerLadder * ladders.Count;
        // A negative capacityLimit gives 0, and a larger one is cut to the ladders' capacity.
        int stagingLimit = Math.Max(0, Math.Min(capacity, capacityLimit ?? capacity));
        // With no ladders no slot can be placed, so every held man is released and nothing is
        // staged.
        if (ladders.Count == 0)
            return new FeedCall(results,
                men.Where(m => m.Held).Select(m => m.Id).ToList(), 0);

        float NearestLadder(FeedMan m) => ladders.Min(l => Distance(m.X, m.Y, l.X, l.Y));
        // Men with no taken slot come last in release order.
        int QueueRank(FeedMan m) => taken.TryGetValue(m.Id, out int q) ? q / Math.Max(1, files) : int.MaxValue;

        var needy = men.Where(m => m.Free && !m.Held).ToList();
        var held = men.Where(m => m.Held).ToList();
        if (needy.Count > stagingLimit)
        {
            // more free men than the feed stages: the farthest get the nearest open slots
            var chosen = new HashSet<int>(taken.Values);
            var pool = new List<(int Slot, float X, float Y)>();
            int need = needy.Count - stagingLimit;
            // This bounds the slot scan, so a usable that rejects most slots cannot keep it going.
            // The pool may then end up shorter than need.
            int tries = (need + chosen.Count) * 4 + files * 4;
            for (int slot = 0; pool.Count < need && slot < tries; slot++)
                if (!chosen.Contains(slot) && usable(slot))
                {
                    var at = Place(ladders, files, slot, null, shift);
                    pool.Add((slot, at.X, at.Y));
                }
            // Only holdable men are held, farthest first, so fewer than need may get slots. Each
            // takes the nearest slot left, and ties go to the lower slot.
            foreach (var man in needy.Where(m => m.Holdable)
                .OrderByDescending(NearestLadder).ThenBy(m => m.Id).Take(need))
            {
                if (pool.Count == 0) break;
                var near = pool.OrderBy(p => Distance(man.X, man.Y, p.X, p.Y))
                    .ThenBy(p => p.Slot).First();
                pool.Remove(near);
                results[man.Id] = near.Slot;
            }
        }
        else if (needy.Count < stagingLimit && held.Count > 0)
        {
            // release only a few held men per ladder at a time
            int maximumRelease = Math.Min(stagingLimit - needy.Count, ReleasePerLadder * ladders.Count);
            // Front ranks go first, then the men nearest a ladder. At most two per ladder are
            // released, never past the staging limit. When needy equals the limit, nothing is held
            // or released.
            release.AddRange(held.OrderBy(QueueRank).ThenBy(NearestLadder).ThenBy(m => m.Id)
                .Take(maximumRelease).Select(m => m.Id));
        }
        return new FeedCall(results, release, stagingLimit);
    }

    private static float Distance(float ax, float ay, float bx, float by)
    {
        float dx = ax - bx, dy = ay - by;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }


    // where a block's slot stands: ranks of files behind the ladders,
    // front to back, files alternating either side of the centre line so
    // the first slot is front and centre. shift runs along the line;
    // man adds a little scatter so ranks do not square off
    public static (float X, float Y) Place(System.Collections.Generic.IReadOnlyList<FeedLadder> ladders,
        int files, int slot, int? man, float shift = 0f)
    {
        if (ladders == null || ladders.Count == 0)
            throw new System.ArgumentException("a block stands behind ladders", nameof(ladders));
        var (bx, by) = Back(ladders);
        // This axis is perpendicular to the back direction. Across and Front use the same axis, so
        // shift means the same thing in all three.
        float ax = -by, ay = bx;  // along the line, either way
        float cx = ladders.Average(l => l.X), cy = ladders.Average(l => l.Y);
        files = Math.Max(1, files);
        int rank = slot / files, file = slot % files;
        // Lanes run 0, +1, -1, +2, -2 and so on. With 12 files, slot 15 is rank 1, file 3, lane 2:
        // 26.8 metres back and 2.8 metres along, plus shift.
        int lane = file == 0 ? 0 : ((file % 2 == 1 ? 1 : -1) * ((file + 1) / 2));
        float d = WaitBackMetres + rank * RankMetres;
        float f = lane * FileMetres + shift;
        float x = cx + bx * d + ax * f, y = cy + by * d + ay * f;
        if (man != null)
        {
            // Jitter lies in [-1, 1], so the scatter is at most 0.4 metres per axis, and a man
            // gets the same scatter on every call.
            x += Jitter(man.Value, 1) * JitterMetres;
            y += Jitter(man.Value, 2) * JitterMetres;
        }
        return (x, y);
    }

    // the way a block faces: against its back direction
    public static (float X, float Y) Facing(System.Collections.Generic.IReadOnlyList<FeedLadder> ladders)
    {
        var (bx, by) = Back(ladders);
        return (-bx, -by);  // the wall it is about to take, from the near side
    }

    // across the line of the wall: one direction
    public static (float X, float Y) Across(System.Collections.Generic.IReadOnlyList<FeedLadder> ladders)
    {
        var (bx, by) = Back(ladders);
        return (-by, bx);
    }

    // the centre of a block's front rank, moved along the line by shift
    public static (float X, float Y) Front(System.Collections.Generic.IReadOnlyList<FeedLadder> ladders,
        float shift = 0f)
    {
        if (ladders == null || ladders.Count == 0)
            throw new System.ArgumentException("a block stands behind ladders", nameof(ladders));
        var (bx, by) = Back(ladders);
        float cx = ladders.Average(l => l.X), cy = ladders.Average(l => l.Y);
        // This matches Place for slot 0 without scatter.
        return (cx + bx * WaitBackMetres - by * shift, cy + by * WaitBackMetres + bx * shift);
    }

    // the unit direction behind the ladders from their summed back
    // vectors; where those cancel, the first ladder's, else (0, -1)
    public static (float X, float Y) Back(System.Collections.Generic.IReadOnlyList<FeedLadder> ladders)
    {
        float sx = ladders.Sum(l => l.BackX), sy = ladders.Sum(l => l.BackY);
        float n = (float)Math.Sqrt(sx * sx + sy * sy);
        // Needs at least one ladder: an empty list sums to zero and reads ladders[0] here.
        if (n < 0.001f || float.IsNaN(n))
        {
            var l = ladders[0];
            float m = (float)Math.Sqrt(l.BackX * l.BackX + l.BackY * l.BackY);
            return m < 0.001f ? (0f, -1f) : (l.BackX / m, l.BackY / m);
        }
        return (sx / n, sy / n);
    }

    // even scatter from a hash of the man, fixed across calls
    private static float Jitter(int man, int axis)
    {
        // Integer overflow wraps, giving a fixed hash for each man and axis.
        int bits = man * unchecked((int)2654435761) ^ axis * 40503;
        bits = (bits ^ (bits >>> 15)) * unchecked((int)0x85EBCA77);
        // The remainder, 0 to 2000, maps to -1 to 1 in steps of 0.001.
        return ((uint)(bits ^ (bits >>> 13)) % 2001u) / 1000f - 1f;
    }
}
