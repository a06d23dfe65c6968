/*
 * Enumerations naming states and choices for the core: why an add-on is not ready, whether agents
 * are seen, how a Bannerlord session stands, what to do with a battle request, how the fight
 * button shows and how severe an issue is. Members without explicit values number from zero in
 * order, so the first one is what an unset field holds.
 */
namespace JalleDex.Core
{
    public enum AddOnNotReady { NeedsRebuilding, NeedsPreparing, NotBuilt, NotPrepared, KitsNeedAModule, MissingNeeds, LateNeedsOlderTroops, NotInThisVersion }

    public enum AgentPresenceVerdict { Watching, Blind, BlindButPinned, OlderAgent }

    public enum BannerlordHoldVerdict { NothingToDo, Hold, Release }

    public enum BannerlordKept { LacksNothing, NotSaid, InAGame, AskedAlready }

    public enum BannerlordSessionState
    {
      MainMenu,
      StartingUp,
      Transition,
      OtherGame,
      ForeignCustomGame,
      OwnedCustomGameLoading,
      OwnedCustomGameReady
    }

    /// <summary>
    /// CombatWindow and Timeline share the values of Displayed and World, so comparisons treat them
    /// as equal, and printing such a value by name may show either spelling.
    /// </summary>
    public enum BattleRead { Nothing, Displayed, World, CombatWindow = Displayed, Timeline = World }

    public enum BattleRequestLifecycleAction
    {
      BootstrapCustomGame,
      Defer,
      WaitForOwnedCustomGame,
      ReuseOwnedCustomGame,
    }

    public enum FightButtonFace { Hidden, Greyed, Lit }

    public enum FightOperationBlock { None, Fighting, PreparingEquipment, RealmBanners }

    /// <summary>
    /// Information and Notice equal Info, Attention equals Warning and Critical equals Error, so
    /// values run only from Info (0) to Error (2).
    /// </summary>
    public enum IssueSeverity { Info, Warning, Error, Information = Info, Notice = Info, Attention = Warning, Critical = Error }

    // What is displayed must say whether its source can be trusted.
    public enum DisplayedBattleVerdict { Trust, NoWindow, CannotTell, PanelShut }

    public enum OverlayAnchor { BattleBar, SiegePanel, DuelWindow, BoutScreen }

    public enum PlayerRoute { UseCatch, AtMenu, WaitForCatch, Hunt }

    public enum SiegeWait { None, TheLoad, TheFall }

    public enum BannerlordForTheFightAction
    {
      Use,
      Start,
      Restart
    }

    public enum BannerlordFreezeStep
    {
      Freeze,
      MinimiseFirst
    }

    public enum BannerlordReadyState
    {
      Unknown,
      MainMenu,
      CustomBattleLoading,
      CustomBattle,
      Battle,
      Other
    }
}
