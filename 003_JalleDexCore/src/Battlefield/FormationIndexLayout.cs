namespace JalleDex.Core.Battlefield;

using System;

/// <summary>
/// Addresses every formation the complete contract can carry.
///
/// Eight or sixteen command groups: the first eight at indices zero through
/// seven, then the three fixed seats, then the other eight at indices eleven
/// through eighteen.
/// </summary>
public static class FormationIndexLayout
{
    public const int StockCount = 8;
    public const int ExpandedCount = 16;
    /// <summary>
    /// The three fixed seats sit at 8, 9 and 10, between the two blocks of eight. An array of 19
    /// covers indices 0 through 18.
    /// </summary>
    public const int General = StockCount;
    public const int Bodyguard = General + 1;
    public const int Unset = Bodyguard + 1;
    public const int FirstExtra = StockCount + 3;
    public const int LastExtra = ExpandedCount + 2;
    public const int PhysicalArrayLength = ExpandedCount + 3;

    public static int ValidateCount(int count)
    {
        return count is StockCount or ExpandedCount
            ? count
            : throw new ArgumentOutOfRangeException(
                nameof(count),
                "The complete formation contract supports eight or sixteen command groups.");
    }

    public static int Physical(int ordinal, int count = StockCount)
    {
        ValidateCount(count);
        if (ordinal < 0 || ordinal >= count)
            throw new ArgumentOutOfRangeException(nameof(ordinal));
        // Ordinals 8 to 15 skip the fixed seats: ordinal 8 lands at 11, ordinal 15 at 18.
        return ordinal < StockCount ? ordinal : ordinal + 3;
    }

    public static int Ordinal(int physical, int count = StockCount)
    {
        ValidateCount(count);
        if (physical >= 0 && physical < StockCount)
            return physical;
        // Fixed seats, indices past the end, and the extra block when only eight groups are in use
        // all give -1.
        if (count != ExpandedCount || physical < FirstExtra || physical > LastExtra)
            return -1;
        return physical - 3;
    }

    public static bool IsRegular(int physical, int count = StockCount) => Ordinal(physical, count) >= 0;

    public static int OnPage(int card, bool second)
    {
        if (card < 0 || card >= StockCount)
            throw new ArgumentOutOfRangeException(nameof(card));
        // This is always addressed as sixteen groups. Card 2 on the second page is ordinal 10,
        // index 13.
        return Physical(second ? StockCount + card : card, ExpandedCount);
    }
}
