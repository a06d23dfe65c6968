namespace JalleDex.Ck3;

/// <summary>
/// A battle already fought in Bannerlord, kept to tell it from the one on CK3's panel: the same combat
/// (its id and its object) is the same fight.
/// </summary>
public sealed record FoughtBattle(int Id, long Address)
{
    public static FoughtBattle Of(LiveBattle battle) => new(battle.Id, battle.Address);

    public bool IsTheSameFightAs(LiveBattle battle) => battle.Id == Id && battle.Address == Address;
}
