namespace JalleDex.Core;

/// <summary>
/// Whether CK3's battle panel can be believed to show the battle this mod is about
/// to read the field through.
/// </summary>
public static class DisplayedBattle
{
    /// <summary>
    /// The verdict from three answers about CK3's battle panel: whether any window has
    /// been caught, whether something is watching the panel, and whether the last answer
    /// it gave was a window that draws on screen.
    /// </summary>
    public static DisplayedBattleVerdict Decide(bool haveWindow, bool panelWatched, bool panelDrew)
        => !haveWindow
            ? DisplayedBattleVerdict.NoWindow
            : !panelWatched
                ? DisplayedBattleVerdict.CannotTell
                : panelDrew
                    ? DisplayedBattleVerdict.Trust
                    : DisplayedBattleVerdict.PanelShut;

    /// <summary>Whether the field may be read under <paramref name="verdict"/>.</summary>
    public static bool MayRead(DisplayedBattleVerdict verdict)
        => verdict == DisplayedBattleVerdict.Trust;

    /// <summary>What may not be read, said as one sentence naming what was turned away - or null for a trusted window.</summary>
    public static string? Why(DisplayedBattleVerdict verdict)
        => verdict switch
        {
            DisplayedBattleVerdict.NoWindow => "CK3's battle panel has not been caught yet, so which battle is on screen is not known.",
            DisplayedBattleVerdict.CannotTell => "nothing is watching CK3's battle panel, so whether it is up cannot be told.",
            DisplayedBattleVerdict.PanelShut => "CK3's battle panel is shut. It still holds the last battle looked at, which is not an answer.",
            _ => null,
        };
}
