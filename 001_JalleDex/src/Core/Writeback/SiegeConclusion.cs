using System.Globalization;

namespace JalleDex.Core.Writeback;

/// <summary>
/// The numbers a siege's conclusion is scripted from: the siege's maximum, computed
/// from CK3's defender-morale defines and the holding's fort level, and a fixed-point
/// ratio shown in the log.
///
///     maximum = BASE_DEFENDER_MORALE + DEFENDER_MORALE_PER_FORT_LEVEL x fort level
/// </summary>
public static class SiegeConclusion
{
    /// <summary>
    /// 100% carried to five decimal places, so a ratio can be written as a whole number
    /// without ever becoming a float.
    /// </summary>
    public const long FixedPoint = 100_000;

    /// <summary>
    /// The largest define value accepted. A value above it is not one this build could
    /// have loaded, and the siege's maximum is refused rather than computed from it.
    /// </summary>
    public const long PlausibleMaximum = 10_000_000_000;

    /// <summary>
    /// Whether the winning side is the one a siege conclusion applies to: side index 0.
    /// No winner means no.
    /// </summary>
    public static bool Applies(int? winningSideIndex) => winningSideIndex == 0;

    /// <summary>
    /// Refuses a base morale that is not positive, a per-level morale that is negative,
    /// either above <see cref="PlausibleMaximum"/>, and a fort level outside 0-100, with
    /// the reason in <paramref name="refusal"/>. Otherwise returns
    /// BASE_DEFENDER_MORALE + DEFENDER_MORALE_PER_FORT_LEVEL x fort level.
    /// </summary>
    public static long? ProgressFor(long baseMorale, long moralePerFortLevel, int fortLevel, out string? refusal)
    {
        // Base must be positive; with per-level and fort level never negative, every returned
        // maximum is then at least the base and above zero.
        if (baseMorale <= 0 || baseMorale > PlausibleMaximum)
        {
            refusal = $"BASE_DEFENDER_MORALE read as {baseMorale:N0}, which is not a define this "
                    + "build could have loaded, so the siege's maximum cannot be bounded";

            return null;
        }

        // Zero per level is accepted, which makes the maximum the base at every fort level.
        if (moralePerFortLevel < 0 || moralePerFortLevel > PlausibleMaximum)
        {
            refusal = $"DEFENDER_MORALE_PER_FORT_LEVEL read as {moralePerFortLevel:N0}, which is "
                    + "not a define this build could have loaded, so the siege's maximum cannot be bounded";

            return null;
        }

        // This bound and the two above keep the product inside a long: at most 10,000,000,000 +
        // 10,000,000,000 x 100 = 1,010,000,000,000.
        if (fortLevel is < 0 or > 100)
        {
            refusal = $"the holding's fort level read as {fortLevel}, which is not a fort level";

            return null;
        }

        refusal = null;

        // With a base of 100, 10 per level and fort level 3, the maximum is 130.
        return baseMorale + moralePerFortLevel * fortLevel;
    }

    /// <summary>
    /// A fixed-point ratio as a two-decimal number, for the log and nothing else.
    /// "F2" rounds, so 0.99999 reads as 1.00.
    /// </summary>
    public static string Shown(long fixedPoint) => (fixedPoint / (double)FixedPoint).ToString("F2", CultureInfo.InvariantCulture);
}
