namespace JalleDex.Core;

/// <summary>
/// The room a culture pack takes now and when full, said in gigabytes to a tenth.
/// </summary>
public static class CulturePackSpace
{
    /// <summary>One GiB.</summary>
    public const long Gigabyte = 1024L * 1024 * 1024;

    /// <summary>
    /// The burned/full amounts in GiB to one decimal, or null under one GiB. The full
    /// amount is null where it reads the same as the burned one.
    /// </summary>
    public static (double BurnedGb, double? ToFullGb)? Shown(long now, long full)
    {
        // The larger amount decides. Now 0.5 GiB against full 2 GiB is still shown, as 0.5 burned
        // and 2.0 to full.
        if (Math.Max(now, full) < Gigabyte)
        {
            return null;
        }

        double burned = Tenths(now);
        double toFull = Tenths(full);
        // Compared after rounding, so 2.04 and 2.01 GiB both read 2.0 and the full amount is
        // dropped.
        return (burned, toFull == burned ? null : toFull);
    }

    /// <summary>
    /// Midpoints go away from zero, so 1.25 GiB shows as 1.3.
    /// </summary>
    static double Tenths(long bytes)
        => Math.Round(bytes / (double)Gigabyte, 1, MidpointRounding.AwayFromZero);
}
