namespace JalleDex.Ck3;

/// <summary>Which armies' commanders go onto the field.</summary>
public static class ArmyCommanders
{
    /// <summary>
    /// A named commander is fielded when his army is an unnamed one; the commander of a named army
    /// is left at home unless he is you or CK3 has him commanding the side.
    /// </summary>
    public static bool Fields(bool named, bool unnamed, bool isYou, bool leadsTheSide) =>
        named && (unnamed || isYou || leadsTheSide);
}
