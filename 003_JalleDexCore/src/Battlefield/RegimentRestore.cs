namespace JalleDex.Core.Battlefield;

/// <summary>
/// What happens to a command's order when its men are put back on either side after a
/// battle ordered at one regiment a man.
///
/// The group is one regiment's men there, and a group can hold only one kind of formation, so it cannot be kept
/// the commander chose for that battle — put back there, and with it the regiments his men were taken
/// from: ordering at regiments is for battles fought as a whole army, and their blocks
/// stand one above the other as far as the game alone reckons them (the slope is what
/// sorts two blocks into rows), but never have they stood on even ground in one
/// formation — which the order decides, the first regiments to the top one, an even
/// spare one to each place below and the remainder in front — that the game's
/// arrangement is at any other rank. Putting him back means seeing him through the order
/// that stands now, which RetinueHost does by asking each man <b>his</b> group's formation —
/// and a group that put that man its own column would no longer have him: the shape goes,
/// the men stay (so three thirds written by a two-block-deep retinue stand one per man,
/// each block's groups lining up side by side across the line by their columns), and as
/// far as the game is concerned he is restored to the regiment he was written on. Asked
/// at a men, the same rows say it more closely still, every man in his own file, a rank
/// per line; putting back, where the one group stands on the even ground, it cannot.
/// </summary>
public static class RegimentRestore
{
    /// <summary>Whether the shape makes the command's formation stand as it was, or
    /// his men stand one file each whatever it is.</summary>
    public static RegimentRestoreAction For(bool siege, bool holdsTheWalls, bool playersTeam,
        bool playerIsGeneral, bool orderOfBattleKeepsRegiments)

    {
        // The siege swaps sides and sets regiments loose on the wall, one wall each,
        // with the walls themselves laid out between their blocks: holding one side
        // set the command's men up again the men, and an attack picked a side
        // at random. The men who are set free are not put into any group at all
        // (SiegeStage: a leader is set apart once the shape allows one command per
        // wall), so there is nothing of theirs to restore.
        if (WallSplit.Applies(siege, holdsTheWalls))
            return RegimentRestoreAction.SplitPerWall;

        // This is reached only after the wall split, so a split siege returns SplitPerWall
        // whatever the player flags are. Otherwise the formation is kept only when it is the
        // player's team, the player is general and the order of battle keeps regiments. If any one
        // of these is false, the men are put back.
        return playersTeam && playerIsGeneral && orderOfBattleKeepsRegiments
            ? RegimentRestoreAction.KeepAsDeployed
            : RegimentRestoreAction.PutBack;
    }

}
