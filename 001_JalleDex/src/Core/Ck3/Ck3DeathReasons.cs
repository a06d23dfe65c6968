/*
 * String constants for death reasons, plus enums for name order, unit base type and how two walk
 * orders compare.
 */
namespace JalleDex.Core.Ck3;

public static class Ck3DeathReasons
{
    public const string Battle = "death_battle";
    public const string Fight = "death_fight";
    public const string HeadRippedOff = "death_head_ripped_off";
}

public enum Ck3NameOrder
{
    Default,
    DynastyAlwaysFirst,
    Japanese,
}

public enum Ck3UnitBaseType
{
    /// <summary>
    /// Unknown is zero, so a value of this type that was never set reads as Unknown.
    /// </summary>
    Unknown,
    Archers,
    Pikemen,
    Skirmishers,
    HeavyInfantry,
    LightCavalry,
    HeavyCavalry,
    ArcherCavalry,
    CamelCavalry,
    ElephantCavalry,
    SiegeWeapon,
    Gunpowder,
    PeasantMilitia,
    NomadicHorde,
}

public enum WalkOrderVerdict
{
    Identical,
    CountsMoved,
    Appended,
    OrderDiffers,
}
