namespace JalleDex.Core.Ck3;

/// <summary>
/// CK3's raw men-at-arms type keys (from the mod's maa records) ↔ the pack keys that could hold the matching unit.
/// </summary>
public static class Ck3UnitBaseTypes
{
    /// <summary>The base type for a raw men-at-arms type key; any other key is Unknown.</summary>
    public static Ck3UnitBaseType Parse(string raw) => raw switch
    {
        "archers" => Ck3UnitBaseType.Archers,
        "pikemen" => Ck3UnitBaseType.Pikemen,
        "skirmishers" => Ck3UnitBaseType.Skirmishers,
        "heavy_infantry" => Ck3UnitBaseType.HeavyInfantry,
        "light_cavalry" => Ck3UnitBaseType.LightCavalry,
        "heavy_cavalry" => Ck3UnitBaseType.HeavyCavalry,
        "archer_cavalry" => Ck3UnitBaseType.ArcherCavalry,
        "camel_cavalry" => Ck3UnitBaseType.CamelCavalry,
        "elephant_cavalry" => Ck3UnitBaseType.ElephantCavalry,
        "siege_weapon" => Ck3UnitBaseType.SiegeWeapon,
        "gunpowder" => Ck3UnitBaseType.Gunpowder,
        "peasant_militia" => Ck3UnitBaseType.PeasantMilitia,
        "nomadic_horde" => Ck3UnitBaseType.NomadicHorde,
        _ => Ck3UnitBaseType.Unknown,
    };

    /// <summary>The pack key(s) that could be the game-specific unit for a base type — preferred key first.</summary>
    public static IReadOnlyList<string> PackKeysFor(Ck3UnitBaseType baseType) => baseType switch
    {
        Ck3UnitBaseType.Archers => new[] { "archers", "bowmen" },
        Ck3UnitBaseType.Pikemen => new[] { "pikemen" },
        Ck3UnitBaseType.Skirmishers => new[] { "skirmishers" },
        Ck3UnitBaseType.HeavyInfantry => new[] { "heavy_infantry" },
        Ck3UnitBaseType.CamelCavalry => new[] { "camel_cavalry", "camel_rider" },
        Ck3UnitBaseType.LightCavalry => new[] { "light_cavalry" },
        Ck3UnitBaseType.HeavyCavalry => new[] { "heavy_cavalry" },
        Ck3UnitBaseType.ArcherCavalry => new[] { "archer_cavalry", "horse_archers" },
        Ck3UnitBaseType.ElephantCavalry => new[] { "elephant_cavalry", "war_elephant" },
        Ck3UnitBaseType.SiegeWeapon => new[] { "siege_weapon" },
        Ck3UnitBaseType.Gunpowder => new[] { "gunpowder" },
        Ck3UnitBaseType.PeasantMilitia => new[] { "peasant_militia" },
        Ck3UnitBaseType.NomadicHorde => new[] { "nomadic_horde" },
        _ => Array.Empty<string>(),
    };
}
