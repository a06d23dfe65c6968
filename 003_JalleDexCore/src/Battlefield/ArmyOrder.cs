namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// One regiment's standing order.
    /// </summary>
    public readonly record struct ArmyOrder(
        int Id, ArmyOrderKind Kind, Spot Place, Spot Facing, bool Stands, int Target,
        bool BreaksOff = false, bool Runs = false, bool KeepsArrangement = false,
        float Width = 0,
        bool InItsRanks = false);
}
