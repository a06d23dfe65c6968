namespace JalleDex.Ck3;

/// <summary>
/// One search for a combat's entry, with how many levy and other entries were looked at.
/// </summary>
public readonly record struct CombatEntrySearch(
    CombatEntryOutcome Outcome,
    long Address,
    bool InLevy,
    int LevyEntriesSearched,
    int OtherEntriesSearched,
    string? Problem = null)
{
    /// <summary>How many entries were searched in all.</summary>
    public int Searched => LevyEntriesSearched + OtherEntriesSearched;
}
