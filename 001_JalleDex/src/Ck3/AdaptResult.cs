using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// A live battle turned into the battle a request carries: the battle (null where it could not be),
/// the gaps that kept it from being whole, the regiment index the write-back finds regiments by, and remarks.
/// </summary>
public sealed record AdaptResult(Ck3Battle? Battle, IReadOnlyList<string> Gaps, BattleIndex? Index = null,
    IReadOnlyList<string>? Remarks = null)
{
    public IReadOnlyList<string> Remarks { get; init; } = Remarks ?? [];
}

/// <summary>
/// The live regiments of an adapted battle: men-at-arms by (side, realm, army, regiment), each realm's levy
/// stacks by (side, realm), and champions by character handle.
/// </summary>
public sealed record BattleIndex(
    IReadOnlyDictionary<(SideRole Side, int Realm, int Army, int Regiment), LiveRegiment> MenAtArms,
    IReadOnlyDictionary<(SideRole Side, int Realm), IReadOnlyList<LiveRegiment>> Levies,
    IReadOnlyDictionary<int, LiveRegiment> Champions);
