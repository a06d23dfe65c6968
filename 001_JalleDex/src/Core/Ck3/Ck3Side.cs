namespace JalleDex.Core.Ck3;

/// <summary> One side of a battle, in CK3 terms: an army (or several), the men in it, who is in command, and where they came from. </summary>
public sealed record Ck3Side(SideRole Role, int Soldiers, int ArmySize, IReadOnlyList<Ck3Character> Commanders, IReadOnlyList<Ck3Character> Knights, IReadOnlyList<Ck3Realm> Realms, SideRealmName?  RealmName      = null, string? RealmCultureKey = null,
                             string?          ArmsKey = null, int?  WarLeaderHandle = null, bool?   Lowborn           = null)
{
    /// <summary> Every army raised by the side's realms. </summary>
    public IEnumerable<Ck3Army> Armies => Realms.SelectMany(r => r.Armies);

    /// <summary>
    /// Walked afresh on every read. MenAtArms sums it, and Levies is the realms' total minus that:
    /// size 1000 with 300 current men-at-arms leaves 700 levies.
    /// </summary>
    public IEnumerable<Ck3Regiment> Regiments => Armies.SelectMany(a => a.Regiments);

    /// <summary> Army strength summed over the side's realms. </summary>
    public int WalkedArmySize => Realms.Sum(r => r.Size);

    /// <summary> The current men-at-arms in the side's regiments. </summary>
    public int MenAtArms => Regiments.Sum(r => r.Current);

    /// <summary> The men in the side's armies who are not men-at-arms. </summary>
    public int Levies => WalkedArmySize - MenAtArms;
}
