namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Answers whether a side has run enough, and whether the player is watching.
    /// </summary>
    public static class LastMenBreak
    {
        /// <summary>
        /// How many men must have run for each one still standing.
        /// </summary>
        public const int RanPerStanding = 10;

        /// <summary>
        /// Have enough of the side run for those still standing?
        /// A side with none standing has no body left.
        /// </summary>
        public static bool HasRun(int standing, int ran) =>
            standing > 0 && (long)standing * RanPerStanding <= ran;

        /// <summary>
        /// Is the body to be followed, rather than the last of the side?
        /// <paramref name="playersSide"/>: this is the player's side.<br/>
        /// <paramref name="playerOnTheField"/>: the player's own body is in the fight.
        /// </summary>
        public static bool Watches(bool playersSide, bool playerOnTheField) =>
            !playersSide || !playerOnTheField;

        /// <summary>
        /// Is the player's own body on the field, under the player's control and active?
        /// </summary>
        public static bool PlayerOnTheField(bool hasMainAgent, bool isPlayerControlled, bool isActive) =>
            hasMainAgent && isPlayerControlled && isActive;
    }
}
