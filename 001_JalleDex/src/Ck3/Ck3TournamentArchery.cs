namespace JalleDex.Ck3;

/// <summary>
/// A tournament's archery contest: the pending event, its activity and phase index, the player among the entrants, the
/// entrants themselves, and the venue when known.
/// </summary>
public sealed record Ck3TournamentArchery(
    Ck3PendingEvent Event,
    int Activity,
    int PhaseIndex,
    Ck3EventCharacter You,
    IReadOnlyList<Ck3EventCharacter> Entrants,
    int? Venue);
