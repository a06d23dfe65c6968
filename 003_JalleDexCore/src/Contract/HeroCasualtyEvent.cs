namespace JalleDex.Core.Contract;

/// <summary>A hero casualty during play, OR a culling that occurred at engagement
/// aftermath. One record so they are co-orderable in the journal.</summary>
/// <param name="MissionTime">Mission clock when it occurred if known; null for a
/// casualty discovered at resolution (e.g. the losing hero in a duel) with no
/// in-play timestamp.</param>
public sealed record HeroCasualtyEvent(
    int Seq,
    string VictimId,
    string KillerId,
    HeroState State,
    double? MissionTime = null);
