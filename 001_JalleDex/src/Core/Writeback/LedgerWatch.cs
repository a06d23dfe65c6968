/*
 * Turns a ledger watch observation into one of three verdicts, each with an explanatory message.
 * Judge rejects an empty row set as inconclusive, then totals the per-row moves and finds rows
 * that arrived after the first sample or vanished before the last one. A counted change wins over
 * everything and yields SomethingMoved. Otherwise any partial row coverage yields Inconclusive,
 * and only full coverage yields NothingMoved. Span and Covered build the coverage phrases, and
 * every number is formatted with the invariant culture.
 */
using System.Globalization;

namespace JalleDex.Core.Writeback;

/// <summary>
/// What the ledger watcher saw between two time marks. <paramref name="Rows"/> is the UNION of rows
/// observed across all samples.
/// </summary>
public sealed record LedgerWatchObservation(
    int WindowSeconds,
    int Samples,
    double ObservedSeconds,
    IReadOnlyList<LedgerWatchRow> Rows);

public sealed record LedgerWatchVerdict(LedgerWatchOutcome Outcome, string Message);

/// <summary>
/// Judges a union across a single time window. This is the correct statistic for "let it run through the
/// thaw", and for nothing else.
/// </summary>
public static class LedgerWatch
{
    public static LedgerWatchVerdict Judge(LedgerWatchObservation observed)
    {
        ArgumentNullException.ThrowIfNull(observed);

        // The stated duration is the configured WindowSeconds, not ObservedSeconds.
        string duration = observed.WindowSeconds.ToString("N0", CultureInfo.InvariantCulture);

        // This check must come first, because the Max and Min calls below throw on an empty
        // sequence.
        if (observed.Rows.Count == 0)
        {
            return new LedgerWatchVerdict(
                LedgerWatchOutcome.Inconclusive,
                $"INCONCLUSIVE: no ledger row was readable at any point in {duration}s, so there was never anything in sight. " +
                "Nothing was seen to move, and that is not evidence about what CK3 wrote. " +
                "Arm this while the combat is still live and after CB2's own write, then let it run through the thaw.");
        }

        string seen = observed.Rows.Count.ToString("N0", CultureInfo.InvariantCulture);
        int moves = observed.Rows.Sum(r => r.Moves);
        // The latest first sighting and the earliest last sighting bound the interval where every
        // row was in sight at once: rows seen 0–30s and 5–20s give 5 to 20.
        double coveredFrom = observed.Rows.Max(r => r.FirstSeenSeconds);
        double coveredTo = observed.Rows.Min(r => r.LastSeenSeconds);

        // A row whose FirstSample is above zero was not readable at the first sample, so it
        // arrived late; sorting by time makes the first and last entries the earliest and latest
        // arrivals.
        var arrived = observed.Rows.Where(r => r.FirstSample > 0).OrderBy(r => r.FirstSeenSeconds).ToList();
        // With Samples = 10, a row last seen at sample 9 stayed in sight to the end; any lower
        // LastSample counts as vanished.
        var vanished = observed.Rows.Where(r => r.LastSample < observed.Samples - 1).OrderBy(r => r.LastSeenSeconds).ToList();

        var partial = new List<string>();
        if (arrived.Count > 0)
            partial.Add(Span("only became readable", arrived.Count, arrived[0].FirstSeenSeconds, arrived[^1].FirstSeenSeconds, seen));
        if (vanished.Count > 0)
            partial.Add(Span("stopped being readable", vanished.Count, vanished[0].LastSeenSeconds, vanished[^1].LastSeenSeconds, seen));

        bool incomplete = partial.Count > 0;
        string totalIssue = string.Join("; and ", partial);

        // Moves are checked before coverage, so a partial window that saw a change still reports
        // SomethingMoved, with the gaps appended.
        if (moves > 0)
        {
            return new LedgerWatchVerdict(
                LedgerWatchOutcome.SomethingMoved,
                $"{moves.ToString("N0", CultureInfo.InvariantCulture)} change(s) across {seen} row(s). " +
                "SOMETHING wrote to these columns — and this cannot tell whether it was CK3 or a CB2 apply inside the window. " +
                "Check the timestamps against when the write ran. Only a change with no apply behind it is a CK3 delta, and only that " +
                "would mean the ledger write has to move to a proved post-resolution point." +
                (incomplete ? $" The window is not whole: {totalIssue}." : string.Empty));
        }

        // This is reached only with zero moves, so the gaps alone decide that the result is
        // inconclusive.
        if (incomplete)
        {
            return new LedgerWatchVerdict(
                LedgerWatchOutcome.Inconclusive,
                $"INCONCLUSIVE: nothing was seen to move, but not every row was in sight for the " +
                $"whole {duration}s window — {totalIssue}. {Covered(coveredFrom, coveredTo)} CK3 frees a combat's result holder " +
                "when the combat concludes, and rows arriving late is ordinary with more than one battle in flight; " +
                "a write outside the covered interval would look exactly like this. The timing gate needs every row in sight from " +
                "after our own write through CK3's finalisation, and where they cannot be, CK3's own after-action report is the " +
                "surface to check instead.");
        }

        return new LedgerWatchVerdict(
            LedgerWatchOutcome.NothingMoved,
            $"NOTHING MOVED in {duration}s across {seen} row(s), every one of them in sight from " +
            "the first sample to the last. Nothing wrote to these columns over this window at all — " +
            "which is what the timing gate asks for, PROVIDED the window ran from after our own write through CK3's finalisation. " +
            "Say what the window covered; it is only evidence for the part it saw.");
    }

    private static string Span(string what, int count, double first, double last, string total)
    {
        string n = count.ToString("N0", CultureInfo.InvariantCulture);
        string f = first.ToString("N1", CultureInfo.InvariantCulture);
        string l = last.ToString("N1", CultureInfo.InvariantCulture);
        // The callers pass sorted lists, so first is never greater than last; equal times,
        // including a single row, collapse to one "at" phrase.
        return first < last
            ? $"{n} of {total} row(s) {what} in waves, the first at +{f}s and the last at +{l}s"
            : $"{n} of {total} row(s) {what} at +{f}s";
    }

    private static string Covered(double from, double to)
    {
        string f = from.ToString("N1", CultureInfo.InvariantCulture);
        string t = to.ToString("N1", CultureInfo.InvariantCulture);
        string span = (to - from).ToString("N1", CultureInfo.InvariantCulture);
        // If the intersection is empty or a single instant (to ≤ from), no interval is claimed.
        // For example, from 5 to 20 reports "15.0s of it".
        return to > from
            ? $"Every row was in sight together only from +{f}s to +{t}s, {span}s of it, and nothing moved in that interval."
            : "There is no interval in which every row was in sight at once, so this window carries no evidence about the set as a whole.";
    }
}
