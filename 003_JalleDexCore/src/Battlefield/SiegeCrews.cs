using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Identifies siege crews among a side's men-at-arms by their unit base type, not by the
/// regiment display name.
/// </summary>
public static class SiegeCrews
{
    /// <summary>The base type a siege crew carries.</summary>
    public const string UnitBaseType = "siege_weapon";

    /// <summary>True when the unit's base type is a siege weapon, whatever regiment brought it in.</summary>
    public static bool Are(string unitBaseType) =>
        string.Equals(unitBaseType, UnitBaseType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the crews are a strict majority of all units; an equal split is no majority.
    /// </summary>
    public static bool AreAGroup(int crews, int all) => all > 0 && crews * 2 > all;
}
