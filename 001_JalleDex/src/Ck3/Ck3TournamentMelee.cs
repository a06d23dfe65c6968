using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>One <i>melee</i> activity in a CK3 tournament, walked phase by phase.</summary>
public sealed record Ck3TournamentMelee(
    Ck3PendingEvent Event,
    int Activity,
    int PhaseIndex,
    Ck3EventCharacter You,
    Ck3MeleeTeam Alpha,
    Ck3MeleeTeam Beta,
    int? Venue);
