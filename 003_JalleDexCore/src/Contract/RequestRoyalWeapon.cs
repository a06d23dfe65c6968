using JalleDex.Core.Battlefield;

namespace JalleDex.Core.Contract;

/// <summary>
/// The shared royal weapon: Band picks the weapon, Culture + EquipmentYear are the era.
/// </summary>
public sealed record RequestRoyalWeapon(RoyalWeaponBand Band, string Culture, int EquipmentYear);
