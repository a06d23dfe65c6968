using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The arithmetic of keeping a team's deployment offsets within a limit.
/// </summary>
/// <remarks>
/// When the rearmost offset would stand beyond the limit, the whole line steps back by the same amount;
/// a stand whose rear rank never overshoots is left untouched.
/// </remarks>
public static class TeamDeployOffsets
{
    /// <summary>
    /// How far every offset must move so that the rearmost one stays within <paramref name="frontLimit"/>:
    /// a negative shift where the largest offset overshoots, and zero where nothing overshoots, for an
    /// empty team, or where any offset is not a number.
    /// </summary>
    public static float ShiftBehind(IReadOnlyList<float>? offsets, float frontLimit)
    {
        if (offsets is null || offsets.Count == 0) return 0f;
        // Starting at negative infinity lets the first real offset become the rearmost.
        var rearmost = float.NegativeInfinity;
        foreach (var given in offsets)
        {
            if (float.IsNaN(given)) return 0f; // an offset that is not a number is not something to move
            if (given > rearmost) rearmost = given;
        }
        // With a limit of 10 and offsets {4, 12}, the shift is -2, which moves the team to {2,
        // 10}.
        var shift = frontLimit - rearmost;
        return shift < 0f ? shift : 0f;
    }
}
