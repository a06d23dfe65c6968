using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>
/// Pure narrowing math, kept free of any process, thread handle or admin rights so the part
/// that decides what a flip test means is testable on its own.
/// </summary>
public static class Ck3FlagHunt
{
    /// <summary>
    /// Word offsets whose change between the two snapshots matches <paramref name="expectChange"/>.
    /// Offsets stop at the first partial word; a ragged tail is never compared.
    /// </summary>
    /// <param name="candidates">
    /// The offsets to test, or null to sweep every whole word of the shorter snapshot.
    /// </param>
    public static List<int> Narrow(IReadOnlyList<int>? candidates, byte[] baseline, byte[] after, bool expectChange)
    {
        var moved = new List<int>();
        // Lengths 10 and 12 give limit 10, so only offsets 0 and 4 hold whole words.
        var limit = Math.Min(baseline.Length, after.Length);
        if (candidates is null)
        {
            // Steps of four from zero, so the sweep only tests aligned words.
            for (var at = 0; at + 4 <= limit; at += 4)
                if ((Differs(baseline, after, at) != expectChange)) continue;
                else moved.Add(at);
            return moved;
        }

        foreach (var at in candidates)
        {
            // A word running past the limit is skipped, not reported.
            if (at + 4 > limit) continue;
            var changed = Differs(baseline, after, at);
            // False expectChange keeps unchanged words; duplicate candidates appear twice, in
            // input order.
            if (changed == expectChange) moved.Add(at);
        }

        return moved;
    }

    /// <summary>One word changed between two snapshots.</summary>
    public static bool Differs(byte[] a, byte[] b, int at)
        => a[at] != b[at] || a[at + 1] != b[at + 1] || a[at + 2] != b[at + 2] || a[at + 3] != b[at + 3];
}
