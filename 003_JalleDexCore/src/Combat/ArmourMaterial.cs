/*
 * Armour materials, with None as the zero default and Plate last.
 */
namespace JalleDex.Core.Combat
{
    public enum ArmourMaterial { None, Cloth, Leather, Chainmail, Plate }
}
