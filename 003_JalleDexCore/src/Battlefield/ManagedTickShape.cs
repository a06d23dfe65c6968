using System;

namespace JalleDex.Core.Battlefield;

/// <summary>Exact IL byte shapes a game method must have before a patch is applied to it.</summary>
public static class ManagedTickShape
{
    /// <summary>Whether <paramref name="il"/> is exactly a tick that reads a field's count and,
    /// when it is above zero, calls the cosmetic check and returns.</summary>
    /// <param name="il">The tick's IL stream.</param>
    /// <param name="cheeringField">Field token the tick loads.</param>
    /// <param name="countGetter">Method token of the <c>get_Count</c> it calls on that field.</param>
    /// <param name="cosmeticCheck">Method token of the check it calls.</param>
    public static bool IsCosmeticVictoryTick(byte[] il, int cheeringField, int countGetter, int cosmeticCheck)
    {
        // The ble.s at 12 jumps 6 past 14, to the ret at 20, so a count of zero or less skips the
        // call.
        return il is { Length: 21 } && il[0] == 0x02 && il[1] == 0x7B
            && Token(il, 2) == cheeringField
            && il[6] == 0x6F && Token(il, 7) == countGetter
            && il[11] == 0x16 && il[12] == 0x31 && il[13] == 0x06
            && il[14] == 0x02 && il[15] == 0x28 && Token(il, 16) == cosmeticCheck
            && il[20] == 0x2A;
    }

    /// <summary>Whether <paramref name="il"/> is exactly a loop that sleeps until a completed
    /// field is set, then returns.</summary>
    public static bool IsAgentCompletionWait(byte[] il, int sleep, int completedField)
    {
        // The br.s jumps 6 past 2 to the field test at 8. The brfalse.s offset 0xF2 (-14) from 16
        // returns to 2, so the field is tested before the first sleep.
        return il is { Length: 17 } && il[0] == 0x2B && il[1] == 0x06 && il[2] == 0x17 && il[3] == 0x28
            && Token(il, 4) == sleep
            && il[8] == 0x02 && il[9] == 0x7B && Token(il, 10) == completedField
            && il[14] == 0x2C && il[15] == 0xF2 && il[16] == 0x2A;
    }

    /// <summary>
    /// This reads host byte order, which matches IL's little-endian tokens on little-endian
    /// machines.
    /// </summary>
    private static int Token(byte[] il, int offset) => BitConverter.ToInt32(il, offset);
}
