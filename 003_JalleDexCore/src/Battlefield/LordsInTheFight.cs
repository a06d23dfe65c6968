/*
 * Holds Target and Leader numbers and whether it is charging.
 */
namespace JalleDex.Core.Battlefield
{
    public readonly record struct LordsInTheFight(int Target, int Leader, bool Charging);
}
