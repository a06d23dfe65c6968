namespace JalleDex.Core.Battlefield;

/// <summary>
/// Guards one AI standing order: contact control's generic <c>Ready for melee</c> is not permission to
/// replace a selected planned contact arrangement.
/// </summary>
public static class CombatArrangementPolicy
{
    /// <summary>
    /// True only when every condition holds. A planned DeployedAs or ShieldWall is then kept
    /// against a generic AI request for a different DeployedAs, ShieldWall or Loose; withdrawing or
    /// a player-controlled group always lets the change through.
    /// </summary>
    public static bool KeepsPlannedGeometry(
        ContactArrangement current,
        ContactArrangement requested,
        bool genericAiRequest,
        bool aiControlled,
        bool withdrawing,
        bool ownsGeometry)
        => ownsGeometry
            && genericAiRequest
            && aiControlled
            && !withdrawing
            && current != requested
            && current is ContactArrangement.DeployedAs or ContactArrangement.ShieldWall
            && requested is ContactArrangement.DeployedAs or ContactArrangement.ShieldWall or ContactArrangement.Loose;
}
