namespace JalleDex.Core.Battlefield;


/// <summary>
/// Whether a regiment is a dispatch eight wide already marching ahead of the mustering
/// (see <see cref="ReinforcementDispatch"/>). Regular means two full blocks, so what ran
/// the other way used already to march in the mustering's ranks with no file of its own;
/// as many as there are mercenary troops, so the battle's arrangement
/// (see <see cref="MercenaryDistribution"/>) names a troop for every one.
/// </summary>

public static class RegimentShape
{
    /// <summary>
    /// Whether a JalleDex command's regiments keep the width of the lines they arrived with
    /// when the edition changes the battle's composition (see
    /// <see cref="BattleRebalance.Apply"/>) and is about to bring the ordering back into
    /// line with it.
    ///
    /// Only a battle the edition rebalances, only a fighting regiment the commander's own
    /// men stand on (not a man won in the skirmish stage and not one who walked over),
    /// ordered into a line rank by rank: a man choosing his own formation arrives falling
    /// back in ragged order, and a wall fight never forms one at all.
    /// </summary>
    public static bool KeepsItsWidth(
        bool jalleDexAi,
        bool fieldBattle,
        bool regular,
        bool aiControlled,
        bool meleeInfantry,
        RegimentArrangement arrangement,
        bool hasWidth,
        RegimentFormRequest requested)
        => jalleDexAi
            && fieldBattle
            && regular
            && aiControlled
            && meleeInfantry
            && arrangement == RegimentArrangement.Line
            && hasWidth
            && requested != RegimentFormRequest.Custom;
}
