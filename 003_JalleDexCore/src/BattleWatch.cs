namespace JalleDex.Core;

/// <summary>
/// Which battle the watcher reads on this night, and what is said when it is not
/// the one on display.
/// </summary>
public static class BattleWatch
{
    /// <summary>
    /// Which battle this night reads, from what it made of CK3's window and whether
    /// the window's buttons wear the pin.
    /// </summary>
    public static BattleRead Choose(DisplayedBattleVerdict verdict, bool panelOpen, bool buttonPinned)
    {
        // A trusted window always wins, even when the button is pinned.
        if (DisplayedBattle.MayRead(verdict))
        {
            return BattleRead.Displayed;
        }

        // The pin reads the world whatever the panel's state, including shut or unwatched.
        if (buttonPinned)
        {
            return BattleRead.World;
        }

        // An open panel falls back to the world only while no window has been caught. Any other
        // untrusted verdict reads nothing.
        return panelOpen && verdict == DisplayedBattleVerdict.NoWindow
            ? BattleRead.World
            : BattleRead.Nothing;
    }

    /// <summary>
    /// What is said about a read that does not go to the world. Null for a read of the world.
    /// </summary>
    public static string? Why(BattleRead read, DisplayedBattleVerdict verdict)
        => read switch
        {
            BattleRead.Displayed => "CK3's battle panel is showing a battle that would not read, so no other battle is looked for and the button stays grey.",
            BattleRead.World => null,
            _ => verdict != DisplayedBattleVerdict.CannotTell
                ? "CK3's battle panel is shut, so nothing on the map is read until it opens."
                : "nothing is watching CK3's battle panel, so no button can show, and nothing on the map is read.",
        };
}
