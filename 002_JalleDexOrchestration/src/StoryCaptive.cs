using JalleDex.Core.Ck3;
using JalleDex.Ck3.Agent;

namespace JalleDex.Orchestration;

/// <summary>
/// A taken captive: the <see cref="PrisonType"/> reported for the capture and the name of the captor.
/// </summary>
public sealed record StoryCaptive(PrisonType? Prison, string Captor)
{
    /// <summary>
    /// Every taken captive keyed by combatant <see cref="Ck3Character.Handle"/>, each carrying the
    /// <see cref="Prison"/> type reported for its capture. Captures that were not taken, or whose combatant
    /// has no handle, are left out.
    /// </summary>
    /// <remarks>
    /// <paramref name="you"/> is the account owner's character; when they are the captor, the captor's name
    /// is left out.
    /// </remarks>
    public static IReadOnlyDictionary<int, StoryCaptive> Of(IEnumerable<CaptiveTaken> captures, int? you)
    {
        var byHandle = new Dictionary<int, StoryCaptive>();
        // A null sequence is treated as empty, giving an empty dictionary.
        foreach (var (capture, outcome) in captures ?? [])
        {
            if (!outcome.Taken) continue;
            if (capture.Fate.Handle is not {} handle) continue;
            // Captures made by your own character carry a null captor name.
            var opposing = capture.Plan.Captor.Handle == you ? null : capture.Plan.CaptorName;
            // Indexer assignment, not Add: a later capture of the same handle replaces the earlier
            // one instead of throwing.
            byHandle[handle] = new StoryCaptive(outcome.Prison, opposing);
        }
        return byHandle;
    }
}
