namespace JalleDex.Ck3;

/// <summary>
/// Where one character's men are written down in a combat CK3 has already resolved.
///
/// Each combat side holds a result holder, which holds an array of result rows and their count.
/// A row is keyed by the character's handle; a handle of -1 names the levy row, not a person.
/// </summary>
public sealed class Ck3CharacterResult
{
    private readonly ICk3Memory _process;
    private readonly Ck3Layout _layout;

    public Ck3CharacterResult(ICk3Memory process, Ck3Layout layout)
    {
        _process = process;
        _layout = layout;
    }

    /// <param name="Address">Null when the row could not be located.</param>
    /// <param name="Strength">The row's strength, or zero when it could not be read.</param>
    /// <param name="Refusal">Says why, when there is no address.</param>
    public sealed record Located(long? Address, long Strength, string? Refusal);

    /// <summary>One row, found from the combat that holds it.</summary>
    public Located Locate(long combatAddress, int sideIndex, int characterHandle)
    {
        // Only two sides exist. Messages count sides from one, so index 1 is reported as side 2.
        if (sideIndex is not (0 or 1))
        {
            return new Located(null, 0L, $"there is no side {sideIndex + 1}");
        }

        // Refused before any read, because a search for -1 would match the levy row.
        if (characterHandle == unchecked((int)0xFFFFFFFF))
        {
            return new Located(null, 0L, "a character handle of -1 — that value names the levy row, not a person");
        }

        var side = combatAddress + (sideIndex == 0 ? _layout.CombatSide1 : _layout.CombatSide2);
        var holderPointer = _process.ReadInt64(side + _layout.SideResultHolder);
        // A zero pointer means the side holds no results. That differs from a pointer that could
        // not be read, though both are refused the same way.
        if (holderPointer is not { } holder || holder == 0)
        {
            return new Located(null, 0L, $"side {sideIndex + 1} has no result holder, so no character's fate can be written");
        }

        var array = _process.ReadInt64(holder + _layout.ResultArray);
        // The array and its count are both read before either is checked, and each must be
        // readable.
        var count = _process.ReadInt32(holder + _layout.ResultCount);
        if (array is not { } rows || rows == 0)
        {
            return new Located(null, 0L, $"side {sideIndex + 1}'s result array could not be read");
        }

        if (count is not { } declared || declared <= 0)
        {
            return new Located(null, 0L, $"side {sideIndex + 1}'s result array has no rows");
        }

        long? found = null;
        // The scan runs to the end rather than stopping at the first match, so a second row for
        // the same handle is caught.
        for (var index = 0; index < declared; index++)
        {
            var row = rows + (long)index * _layout.ResultRowStride;
            var key = _process.ReadInt32(row + _layout.ResultRowKey);
            // One unreadable key ends the search, because skipping it could miss the real row or a
            // duplicate.
            if (key is not { } present)
            {
                return new Located(null, 0L,
                    $"row {index} of side {sideIndex + 1}'s result array could not be read, so " +
                    $"whether character {characterHandle} owns a row cannot be known");
            }

            if (present != characterHandle)
            {
                continue;
            }

            if (found is not null)
            {
                return new Located(null, 0L,
                    $"character {characterHandle} has more than one result row on side {sideIndex + 1}, " +
                    "so which one is theirs cannot be known");
            }

            found = row;
        }

        if (found is not { } address)
        {
            return new Located(null, 0L, $"character {characterHandle} has no result row on side {sideIndex + 1}");
        }

        // An unreadable strength still returns the address, with strength 0. Impossible then
        // applies no upper bound.
        return new Located(address, _process.ReadInt64(address + _layout.ResultRowStrength) ?? 0L, null);
    }

    /// <summary>
    /// Whether a figure could be written to the row, so an impossible one is refused before
    /// it is written. Null when there is nothing to object to.
    /// </summary>
    public static string? Impossible(long strength, int kills, int dead)
    {
        if (kills < 0 || dead < 0)
        {
            return "a negative number of men";
        }

        // Strength is counted at 100,000 per man. A strength of 250,000 is a row of 2.50: 3 dead
        // gives 300,000 and is refused, while 2 dead passes. A strength of zero or less sets no
        // upper bound, and kills are never bounded.
        return strength > 0 && dead * 100_000L > strength
            ? $"{dead} cannot die out of a row of {strength / 100_000.0:N2}"
            : null;
    }

}
