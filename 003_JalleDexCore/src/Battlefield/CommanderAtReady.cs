namespace JalleDex.Core.Battlefield;

/// <summary>
/// Whether the army's general goes back to his own group after a changed order took him elsewhere.
/// A general whose group the engine's formation table does not cover in
/// <see cref="FormationIndexLayout"/> keeps his place exactly as the changed order left him.
/// </summary>
public static class CommanderAtReady
{
    /// <summary>
    /// Whether a staged commander goes back: he was deployed in a group this line covers, and was taken to a group that
    /// is not that one.
    /// </summary>
    /// <param name="staged">Whether this line staged him.</param>
    /// <param name="deployedIn">The engine's group index he was deployed in, or null for the army's single group.</param>
    /// <param name="takenTo">The engine's group index the changed order took him to, or null when it took him nowhere.</param>
    /// <param name="groupCount">The army's groups on the field.</param>
    /// <param name="guardStandsInTheEngineBodyguard">
    /// Whether the general ended standing in his own group's rank as the engine's bodyguard; then he stays.
    /// </param>
    public static bool GoesBackToHisGroup(
        bool staged,
        int? deployedIn,
        int? takenTo,
        int groupCount,
        bool guardStandsInTheEngineBodyguard)
        => staged
            && !guardStandsInTheEngineBodyguard
            && deployedIn is { } deployed
            && FormationIndexLayout.IsRegular(deployed, groupCount)
            && takenTo != deployed;
}
