namespace JalleDex.Ck3;

/// <summary>A battle attributed to the player, the index of the player's side in it, and why; or neither, and why not.</summary>
public sealed record PlayerBattle(LiveBattle? Battle, int? SideIndex, string Why)
{
    public bool Found => Battle is not null && SideIndex is not null;
}

/// <summary>Which side of a battle or siege is the player's: the side one of whose armies the player owns or commands.</summary>
public static class Ck3PlayerSide
{
    /// <summary>The first army the player owns, else the first the player commands; null when none.</summary>
    public static LiveArmy? Claim(IReadOnlyList<LiveArmy> armies, LivePlayer? player) =>
        player is null || armies is null ? null
            : armies.FirstOrDefault(a => a.OwnerHandle == player.Handle)
              ?? armies.FirstOrDefault(a => a.CommanderHandle == player.Handle);

    public static PlayerSide Pick(LiveBattle battle, LivePlayer? player)
    {
        if (player is null) return new PlayerSide(null, "the played character could not be read.");
        var claimed = battle.Sides.Where(side => Claim(side.Armies, player) is not null).ToList();
        return claimed.Count switch
        {
            1 => new PlayerSide(claimed[0].Index, $"{player.Name} leads an army on side {claimed[0].Index}."),
            0 => new PlayerSide(null, $"none of battle {battle.Id}'s armies is {player.Name}'s."),
            _ => new PlayerSide(null, $"{player.Name} has armies on both sides of battle {battle.Id}."),
        };
    }

    /// <summary>The first fightable battle whose side is the player's, from the battles that involve the player.</summary>
    public static PlayerBattle Find(IReadOnlyList<LiveBattle> mine, LivePlayer? player, int? live = null)
    {
        if (player is null) return new PlayerBattle(null, null, "the played character could not be read.");
        foreach (var battle in mine.Where(b => b.IsFightable))
        {
            var pick = Pick(battle, player);
            if (pick.Decided) return new PlayerBattle(battle, pick.SideIndex, pick.Why);
        }
        return new PlayerBattle(null, null, live is > 0
            ? $"none of the {live} battles under way is one {player.Name}'s armies fight in."
            : "no battle is under way.");
    }

    /// <summary>The battle CK3 shows, placed on the player's side; refused when it is not the wanted one.</summary>
    public static PlayerBattle Shown(LiveBattle battle, LivePlayer? player, int? wanted = null)
    {
        if (wanted is { } id && battle.Id != id)
            return new PlayerBattle(null, null, $"CK3 is showing battle {battle.Id}, not battle {id}.");
        var pick = Pick(battle, player);
        return new PlayerBattle(battle, pick.SideIndex, pick.Why);
    }

    /// <summary>Side 0 when the player fronts a besieging army, side 1 when the player holds the besieged fort.</summary>
    public static PlayerSide PickSiege(LiveSiege siege, LiveSiegeDefender defender, LivePlayer? player)
    {
        if (player is null) return new PlayerSide(null, "the played character could not be read.");
        if (Claim(siege.Besiegers, player) is not null) return new PlayerSide(0, $"{player.Name} leads a besieging army.");
        if (defender is not null && defender.Handle == player.Handle) return new PlayerSide(1, $"{player.Name} holds the besieged fort.");
        return new PlayerSide(null, $"{player.Name} neither besieges nor holds this fort.");
    }
}
