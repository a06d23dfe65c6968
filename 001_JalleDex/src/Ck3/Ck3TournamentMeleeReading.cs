using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>What was read of a tournament melee: the melee, why it was read that way, the pending event
/// if one was shown, and whether it is on screen.</summary>
public sealed record Ck3TournamentMeleeReading(
    Ck3TournamentMelee Melee,
    string Why,
    Ck3PendingEvent? Event = null,
    bool OnScreen = false);
