/*
 * Carries a line's along and forward directions, a flag, an angle and a ratio.
 */
namespace JalleDex.Core.Battlefield;

public sealed record ArmyLine(
    Spot Along, Spot Forward, bool FromWhereTheMenStand, float DegreesOffTheirFacing, float WiderThanDeep);
