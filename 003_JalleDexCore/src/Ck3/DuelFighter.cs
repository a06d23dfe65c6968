namespace JalleDex.Core.Ck3;

/// <summary>
/// A fighter in a duel, as the game's own character data describes them.
/// The handle is the cast's index.
/// </summary>
public sealed record DuelFighter(
    int Handle,
    string Name,
    int? Age,
    bool? Variables,
    bool? Engaged,
    long? SuccessScore,
    int? ScoreKey,
    bool? Stripped = null);
