namespace JalleDex.Core.Battlefield;

using System;

/// <summary>
/// Keeping a duelist's equipment, up to how it is drawn on them.
/// </summary>
public static class DuelEquipment
{
    /// <summary>
    /// Whether an item is a cloak accessory, by its StringId.
    /// </summary>
    public static bool IsCloakAccessory(string itemId)
    {
        // Null gives false through ?. and == true; the prefix match is ordinal, so case must
        // match.
        return itemId?.StartsWith("sho_horo_", StringComparison.Ordinal) == true;
    }
}
