namespace JalleDex.Core;

/// <summary>
/// Turns taken fairly: every member of a round once, in shuffled order, before anyone goes again; a new round does
/// not open with the one who went last.
/// </summary>
public static class FairRotation
{
    public static FairRotationTurn<T> Next<T>(IEnumerable<T> pool, IReadOnlyList<T>? toCome, Func<T, bool> isLast,
        IEqualityComparer<T>? comparer = null, Random? rng = null)
    {
        comparer ??= EqualityComparer<T>.Default;
        var members = pool.Distinct(comparer).ToList();
        // Only those still in the pool keep their turn.
        var round = (toCome ?? Array.Empty<T>()).Where(m => members.Contains(m, comparer)).ToList();
        if (round.Count == 0)
        {
            round = Shuffled(members, rng ?? new Random());
            if (round.Count > 1 && isLast(round[0]))
                (round[0], round[round.Count - 1]) = (round[round.Count - 1], round[0]);
        }
        return round.Count == 0
            ? new FairRotationTurn<T>(false, default!, Array.Empty<T>())
            : new FairRotationTurn<T>(true, round[0], round.Skip(1).ToList());
    }

    /// <summary>A Fisher–Yates shuffle of the pool.</summary>
    public static List<T> Shuffled<T>(IEnumerable<T> pool, Random random)
    {
        var list = pool.ToList();
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        return list;
    }
}
