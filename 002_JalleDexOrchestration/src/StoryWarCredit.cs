namespace JalleDex.Orchestration;

/// A scored war. AttackersWon is null while unresolved. Shares gives each
/// realm's share. Waiting marks a war with no numbers yet to go with it.
public sealed record StoryWarCredit(
    double? WarScore,
    bool? AttackersWon,
    IReadOnlyList<StoryWarShare> Shares,
    bool Waiting = false)
{
    /// The standing answer while waiting on the game.
    public static StoryWarCredit WaitingOnCk3 { get; } = new(null, null, [], Waiting: true);
}
