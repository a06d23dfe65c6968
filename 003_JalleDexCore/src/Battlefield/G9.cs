/*
 * Holds the record of a chosen ground position, the rule for when a side should stand on the
 * defensive, and a record that checks whether a stand anchor was built from a given centre, facing
 * and frontage.
 */
namespace JalleDex.Core.Battlefield;

public readonly record struct GroundChoice(
    Spot  Place,
    Spot  Facing,
    float Command,
    float Moved,
    GroundCall Call);

public static class StandOrFight
{
    public const float HeavilyOutnumbered = 2f;

    /// <summary>
    /// True only when the own side has men and the enemy has at least twice as many, so 10 against
    /// 20 defends, 10 against 19 does not, and zero own men never defends.
    /// </summary>
    public static bool Defends(int ownMen, int enemyMen)
        => ownMen > 0 && enemyMen >= ownMen * HeavilyOutnumbered;
}

public readonly record struct StandAnchorProof(
    Spot  Centre,
    Spot  Facing,
    float Frontage,
    int   Side,
    float Shift)
{
    /// <summary>
    /// Needs exact float equality, finite values, a non-negative frontage and a facing with squared
    /// length of at least 1e-6, so a NaN or near-zero facing never matches even when it equals the
    /// stored one.
    /// </summary>
    public bool Matches(Spot centre, Spot facing, float frontage)
        => Centre == centre
           && Facing == facing
           && Frontage == frontage
           && Finite(frontage) && frontage >= 0f && Finite(Shift)
           && Finite(Centre.X) && Finite(Centre.Y)
           && Finite(Facing.X) && Finite(Facing.Y)
           && Finite(Facing.X * Facing.X + Facing.Y * Facing.Y) && Facing.X * Facing.X + Facing.Y * Facing.Y >= 1e-6f;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
