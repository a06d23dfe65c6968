/*
 * Maps where the game session stands to what a pending battle request should do; WithNoGame
 * derives a session state when no game is loaded, which Decide can then map.
 */
namespace JalleDex.Core;

/// <summary>
/// Decides what to do with a pending battle request, given where the game session
/// currently stands.
/// </summary>
public static class BattleRequestLifecycle
{
    /// <summary>
    /// Any state without its own arm, such as Transition, falls to Defer, so an unexpected state
    /// waits instead of bootstrapping a custom game.
    /// </summary>
    public static BattleRequestLifecycleAction Decide(BannerlordSessionState state) =>
        state switch
        {
            BannerlordSessionState.MainMenu => BattleRequestLifecycleAction.BootstrapCustomGame,
            BannerlordSessionState.StartingUp => BattleRequestLifecycleAction.Defer,
            BannerlordSessionState.OwnedCustomGameLoading => BattleRequestLifecycleAction.WaitForOwnedCustomGame,
            BannerlordSessionState.OwnedCustomGameReady => BattleRequestLifecycleAction.ReuseOwnedCustomGame,
            _ => BattleRequestLifecycleAction.Defer,
        };

    /// <summary>
    /// An existing game manager outranks the menu flag: (true, true) gives Transition, which Decide
    /// defers; (false, false) gives StartingUp.
    /// </summary>
    public static BannerlordSessionState WithNoGame(bool gameManagerExists, bool mainMenuIsActive) =>
        gameManagerExists
            ? BannerlordSessionState.Transition
            : mainMenuIsActive
                ? BannerlordSessionState.MainMenu
                : BannerlordSessionState.StartingUp;
}
