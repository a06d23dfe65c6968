using System;

namespace JalleDex.Core.Scaling;

/// <summary>
/// How CK3's armies are compressed for an OPEN M&amp;B battle.
///
/// Compression is done PER SIDE: the first band of soldiers is fielded at
/// full strength, the soldiers up to the second band at one in
/// <see cref="SecondDivisor"/>, the rest at one in <see cref="ThirdDivisor"/>,
/// the result multiplied by <see cref="Ratio"/> and held at
/// <see cref="MaxPerSide"/>.
/// </summary>
public sealed record CompressionCurve(
    int FirstBand = 800,
    int SecondBand = 5_000,
    double SecondDivisor = 5,
    double ThirdDivisor = 12,
    int MaxPerSide = 3_500,
    double Ratio = 1.0)
{
    /// <summary>The curve the mod ships with.</summary>
    public static readonly CompressionCurve Default = new();

    /// <summary>The interval the ratio is held to.</summary>
    public const double MinRatio = 0.1;
    public const double MaxRatio = 2.0;

    /// <summary>How many of a side's own soldiers are fielded.</summary>
    public int CompressSide(int soldiers)
    {
        if (soldiers <= 0)
        {
            return 0;
        }
        // Example with the defaults: 10,000 soldiers give 800 + 4,200/5 + 5,000/12 ≈ 2,056.7,
        // rounded to 2,057, under the 3,500 ceiling.
        int first = Math.Min(soldiers, FirstBand);
        int second = Math.Max(0, Math.Min(soldiers, SecondBand) - FirstBand);
        // Counting from the larger band means a SecondBand below FirstBand leaves the second band
        // empty instead of counting soldiers twice.
        int third = Math.Max(0, soldiers - Math.Max(FirstBand, SecondBand));
        // Divisors below 1 are read as 1, and the ratio is clamped to its interval. The result is
        // held at the side's own count, so a ratio of 2 never fields more soldiers than CK3 has.
        int curved = (int)Math.Round(
            Math.Min((first +
                      second / Math.Max(1.0, SecondDivisor) +
                      third / Math.Max(1.0, ThirdDivisor)) * Clamp(Ratio, MinRatio, MaxRatio), soldiers),
            MidpointRounding.AwayFromZero);
        // Any nonempty side fields at least one soldier, even when MaxPerSide is zero or below.
        return Math.Max(1, Math.Min(curved, Math.Min(MaxPerSide, soldiers)));
    }

    /// <summary>
    /// What the two sides put on the field together - the number the battle
    /// is sized against.
    /// </summary>
    public int TotalFor(int attackerSoldiers, int defenderSoldiers)
    {
        int total = CompressSide(Math.Max(0, attackerSoldiers)) +
                    CompressSide(Math.Max(0, defenderSoldiers));
        // Never zero, even with two empty sides.
        return Math.Max(1, total);
    }

    /// <summary>The compression said in words, for the verbose log.</summary>
    public string Describe(int attackerSoldiers, int defenderSoldiers)
    {
        int attacker = CompressSide(Math.Max(0, attackerSoldiers));
        int defender = CompressSide(Math.Max(0, defenderSoldiers));
        bool capped = attacker >= MaxPerSide || defender >= MaxPerSide;
        return $"COMPRESSED: {attackerSoldiers:N0} v {defenderSoldiers:N0} in CK3 brings "
               + $"{attacker + defender:N0} men to the field in total " +
               $"(first {FirstBand:N0} each at full strength, then 1:{SecondDivisor:0.#}, " +
               $"then 1:{ThirdDivisor:0.#} past {SecondBand:N0}" +
               (Math.Abs(Ratio - 1.0) > 0.001 ? $", x{Ratio:0.##} by your setting" : string.Empty) +
               (capped ? $", HELD AT the {MaxPerSide:N0}-a-side ceiling" : string.Empty) +
               "). The odds are CK3's, not the curve's.";
    }

    private static double Clamp(double value, double min, double max) =>
        value < min ? min : (value > max ? max : value);
}
