namespace JalleDex.Core;

/// <summary>
/// Which siege a battle switch fights - or that it fights none, said with the
/// reason - from the siege CK3's window was read to show.
/// </summary>
public static class DisplayedSiege
{
    /// <summary>
    /// The NOW choice among the player's sieges (<c>attacks</c> and <c>defends</c>),
    /// from what the verdict allowed this night and what the window displayed.
    /// </summary>
    public static SiegeChoice Choose(IReadOnlyList<int> attacks, IReadOnlyList<int> defends, DisplayedBattleVerdict verdict, int? displayed)
    {
        // Only a trusted verdict with a read handle picks a siege. Anything else grays the button.
        if (DisplayedBattle.MayRead(verdict) && displayed is int siege)
        {
            // Attacks are checked first, so a handle in both lists is fought as an attack.
            if (attacks.Contains(siege))
            {
                return new(siege, $"CK3's siege window is showing siege 0x{siege:X8}, which your army is besieging.");
            }

            // A displayed siege outside both lists yields no handle, and the reason still names
            // it.
            return defends.Contains(siege)
                ? new(siege, $"CK3's siege window is showing siege 0x{siege:X8}, which you are DEFENDING. It is fought from the walls.")
                : new(null, $"CK3's siege window is showing siege 0x{siege:X8}, which is not yours to fight.");
        }

        // Attacks then defends, in their given order. Duplicates are kept and named twice.
        List<int> mine = [.. attacks, .. defends];
        // Even a single siege of the player's is not picked blind when the window cannot be
        // believed.
        return mine.Count == 0
            ? new(null, "no siege of yours to fight.")
            : new(null, $"CK3's siege window cannot say which siege it is showing ({UnreadWhy(verdict, displayed)}), so the button stays grey rather than fight {Sieges(mine)} without knowing it is the one on screen.");
    }

    /// <summary>
    /// What to say when the window cannot say what CK3 is showing: no siege is read.
    /// </summary>
    public static SiegeChoice CannotSay(DisplayedBattleVerdict verdict)
        => new(null, $"CK3's siege window cannot say which siege it is showing ({UnreadWhy(verdict, null)}), so no siege is read and the button stays grey.");

    /// <summary>
    /// What is said to the player about a siege on CK3's window.
    /// </summary>
    public static string OnTheWindow(bool defending)
        => defending
            ? "A siege of your holding is on CK3's siege window. Press Fight to defend the walls in Bannerlord, or leave it and CK3 carries on the siege."
            : "Your siege is on CK3's siege window. Press Fight to storm the walls in Bannerlord, or leave it and CK3 carries on the siege.";

    /// <summary>
    /// A trusted verdict arrives here only with no displayed handle, as CannotSay always passes
    /// none.
    /// </summary>
    static string UnreadWhy(DisplayedBattleVerdict verdict, int? displayed) => verdict switch
    {
        DisplayedBattleVerdict.NoWindow => "CK3 has not handed its siege window over yet",
        DisplayedBattleVerdict.CannotTell => "nothing is watching it",
        DisplayedBattleVerdict.PanelShut => "it is shut, and still holds the last siege looked at",
        _ => displayed is null ? "its siege field would not read" : "it cannot be believed",
    };

    /// <summary>
    /// Handles print as eight hex digits, so 255 is 0x000000FF.
    /// </summary>
    static string Sieges(IReadOnlyList<int> sieges)
        => (sieges.Count == 1 ? "your siege " : $"your {sieges.Count} sieges ")
            + string.Join(", ", sieges.Select(h => $"0x{h:X8}"));
}
