/*
 * Reads which combat CK3's battle panel is currently showing and, when available, its result. Read
 * checks the panel address and reads the combat handle at the layout offset. It resolves that
 * handle to an object address through a slot table, and then does the same for the optional result
 * handle. Every failure returns a DisplayedBattleReading carrying a readable Problem instead of
 * throwing.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

public sealed record DisplayedBattleReading(
    int CombatHandle,
    long CombatAddress,
    int CombatId,
    long ResultAddress,
    int? PlayerSideIndex,
    int? Winner,
    long ProvinceAddress,
    string Problem)
{
    /// <summary>
    /// True only when a live combat address was resolved; the None readings and failed lookups
    /// leave it zero.
    /// </summary>
    public bool Found => CombatAddress != 0;

    /// <summary>
    /// Zero and null fields throughout, so Found is false and only Problem carries information.
    /// </summary>
    public static DisplayedBattleReading None(string problem)
    {
        return new DisplayedBattleReading(0, 0, 0, 0, null, null, 0, problem);
    }
}

/// <summary>
/// Reads the combat shown in CK3's open battle panel: the panel's combat
/// and result handles at the layout's offsets, resolved through the
/// combat and combat result slot tables to live objects.
/// </summary>
public static class Ck3DisplayedBattle
{
    public static DisplayedBattleReading Read(ICk3Memory memory, Ck3Layout layout, long window, SlotTable combats,
        SlotTable results)
    {
        // Checked first because every later read goes through both arguments.
        if (memory is null || layout is null)
        {
            return DisplayedBattleReading.None("nothing to read CK3 with.");
        }

        if (window == 0)
        {
            return DisplayedBattleReading.None(
                "CK3's battle panel has not been caught, so nothing says which battle is shown.");
        }

        // An unreadable handle is reported separately from an absent one, including the panel
        // address and offset that were tried.
        if (memory.ReadInt32(window + layout.CombatWindowCombat) is not { } combatHandle)
        {
            return DisplayedBattleReading.None(
                $"could not read the panel's combat handle at 0x{window:X}+0x{layout.CombatWindowCombat:X}.");
        }

        if (PackedHandle.IsAbsent(combatHandle))
        {
            return DisplayedBattleReading.None("CK3's battle panel is not holding a combat.");
        }

        var combat = Resolve(memory, combats, combatHandle);
        if (combat == 0)
        {
            return DisplayedBattleReading.None(
                $"the panel's combat handle 0x{combatHandle:X} does not resolve to a live combat.");
        }

        // An unreadable combat id becomes 0 rather than failing the whole reading.
        var id = memory.ReadInt32(combat + layout.CombatId) ?? 0;
        var result = 0L;
        int? playerSide = null;
        int? winner = null;
        long province = 0;
        // The result is optional: a missing, absent or unresolvable result handle still returns
        // the combat, with the side, winner and province left null or zero.
        if (memory.ReadInt32(window + layout.CombatWindowResult) is { } resultHandle &&
            !PackedHandle.IsAbsent(resultHandle))
        {
            result = Resolve(memory, results, resultHandle);
            if (result != 0)
            {
                playerSide = memory.ReadInt32(result + layout.CombatResultPlayerSide);
                winner = memory.ReadInt32(result + layout.CombatResultWinner);
                // The province address defaults to 0 when unreadable, while side and winner stay
                // null.
                province = memory.ReadInt64(result + layout.CombatResultProvince) ?? 0;
            }
        }

        return new DisplayedBattleReading(combatHandle, combat, id, result, playerSide, winner, province, string.Empty);
    }

    /// <summary>
    /// Returns 0 when the table is null or not loaded, or when no candidate for the handle passes
    /// the table's check.
    /// </summary>
    private static long Resolve(ICk3Memory memory, SlotTable table, int handle)
    {
        if (table is null || !table.Loaded)
        {
            return 0;
        }

        // Takes the first candidate address whose leading 64-bit value the table accepts, so a
        // stale slot whose value is rejected gives 0.
        foreach (var address in table.At(handle))
        {
            if (memory.ReadInt64(address) is { } vt && table.Accepts(vt))
            {
                return address;
            }
        }

        return 0;
    }
}
