namespace JalleDex.Core.Battlefield;

/// <summary>
/// Where the formation screen starts a commander that was staged off the
/// field (issue 57).
/// </summary>
/// <remarks>
/// Only a place the screen has not assigned itself counts: a place it has
/// assigned is one the player put there.
/// </remarks>
public static class OrderOfBattleHeroes {
    /// <summary>
    /// Where the commander starts on the screen: the place planned for it, or
    /// nothing when it was not staged or the player has put it there from
    /// this screen.
    /// </summary>
    /// <param name="staged">Whether this man was staged out of the field.</param>
    /// <param name="planned">The place planned for him.</param>
    /// <param name="placedByTheScreen">
    /// Whether the player put him there from this screen.
    /// </param>
    public static int? StartsIn(bool staged, int? planned, bool placedByTheScreen)
        => staged && !placedByTheScreen ? planned : null;
}
