namespace JalleDex.Core.Editor
{
    /// <summary>
    /// What the open tick does about a Character Editor request.
    /// </summary>
    public enum EditorOpeningMove
    {
        /// <summary>Nothing to do.</summary>
        Wait,
        /// <summary>Put up the tab over the game that is there.</summary>
        UseTheGame,
        /// <summary>Start a game of our own, in our main menu.</summary>
        StartItsGame,
        /// <summary>The tab is up; stop asking.</summary>
        Ready,
        /// <summary>Let our menu start that game again.</summary>
        AskAgain,
        /// <summary>Answer with nothing, so the editor stops waiting.</summary>
        Refuse,
        /// <summary>Stop repeating ourselves.</summary>
        GiveUp,
    }

    /// <summary>
    /// The decisions the open tick makes when a request arrives and while it waits for the request to be
    /// taken up.
    /// </summary>
    public static class EditorOpening
    {
        /// <summary>The decision taken the moment a request arrives.</summary>
        public static EditorOpeningMove WhenAsked(BannerlordSessionState state, bool nothingLoaded)
        {
            switch (state)
            {
                case BannerlordSessionState.MainMenu:
                    // Something already loaded in the main menu is refused rather than replaced by
                    // a game of our own.
                    return nothingLoaded
                        ? EditorOpeningMove.StartItsGame
                        : EditorOpeningMove.Refuse;
                case BannerlordSessionState.OwnedCustomGameLoading:
                case BannerlordSessionState.OwnedCustomGameReady:
                    return EditorOpeningMove.UseTheGame;
                // Returns Wait, leaving the request to the checks made while loading.
                case BannerlordSessionState.StartingUp:
                case BannerlordSessionState.Transition:
                    return EditorOpeningMove.Wait;
                // Every other state, including another game or a foreign custom game, is refused
                // at once.
                default:
                    return EditorOpeningMove.Refuse;
            }
        }

        /// <summary>The decision taken while waiting for the request to be taken.</summary>
        public static EditorOpeningMove WhileLoading(
            BannerlordSessionState state, bool nothingLoaded, bool inMission, float waited, float limit)
        {
            switch (state)
            {
                case BannerlordSessionState.OwnedCustomGameReady:
                    // The tab counts as ready only outside a mission. Inside one, the timeout
                    // below decides.
                    if (!inMission)
                    {
                        return EditorOpeningMove.Ready;
                    }

                    break;
                case BannerlordSessionState.MainMenu:
                    if (nothingLoaded)
                    {
                        return EditorOpeningMove.AskAgain;
                    }

                    break;
                case BannerlordSessionState.OtherGame:
                case BannerlordSessionState.ForeignCustomGame:
                    // These states refuse at once, however long has been waited.
                    return EditorOpeningMove.Refuse;
            }

            // States with no case, and the cases that break, wait until waited reaches limit.
            // Reaching it exactly gives up. Both must be in the same unit.
            return waited >= limit ? EditorOpeningMove.GiveUp : EditorOpeningMove.Wait;
        }
    }
}
