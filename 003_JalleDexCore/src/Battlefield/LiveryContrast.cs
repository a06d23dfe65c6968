using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Decides whether two liveries read as the same coat of arms at a distance on a dim and drizzling
/// morning, because that, and not the word "colour", is what the company recognises a friend by.
/// A map colour whose hue angle lies within <see cref="HueTolerance"/>
/// degrees of the player's is shown as is (ADR-0421): the minimum circular distance
/// between two hue angles bounds the shown colour an enemy family lands within
/// <see cref="HueTolerance"/> degrees of the player's, whatever the song made of
/// it, so two families of the same hue cannot both survive a three-way draw (ADR-0526). Colourlessness is dark-or-desaturated,
/// for there is no hue to trust when a colour comes out dark or near-grey.
/// </summary>
public static class LiveryContrast
{
    /// <summary>
    /// The test is inclusive: hues exactly thirty degrees apart still read alike.
    /// </summary>
    public const double HueTolerance = 30.0;
    /// <summary>
    /// A colour under either this or ColourlessValue has no hue worth trusting, and only its value
    /// is compared.
    /// </summary>
    public const double ColourlessSaturation = 0.25;
    public const double ColourlessValue = 0.25;
    /// <summary>
    /// The test is strict: values exactly a quarter apart do not read alike.
    /// </summary>
    public const double LightnessTolerance = 0.25;

    /// <summary>Hue on the degree wheel, saturation and value on the unit range, from an ARGB colour.</summary>
    private static void Hsv(uint argb, out double hue, out double saturation, out double value)
    {
        // The top byte, alpha, is ignored, so two colours differing only in transparency compare
        // as equal.
        double red = ((argb >> 16) & 0xFF) / 255.0;
        double green = ((argb >> 8) & 0xFF) / 255.0;
        double blue = (argb & 0xFF) / 255.0;
        double max = Math.Max(red, Math.Max(green, blue));
        double min = Math.Min(red, Math.Min(green, blue));
        double chroma = max - min;
        value = max;
        // Black has a max of zero, and dividing chroma by it would give NaN.
        saturation = max <= 0.0 ? 0.0 : chroma / max;
        // Grey has no hue. Zero is only a placeholder, because zero chroma means zero saturation,
        // so Alike treats the colour as colourless and never reads its hue.
        if (chroma <= 0.0)
        {
            hue = 0.0;
            return;
        }

        // Exact equality is sound here, because max is always one of the three channel values.
        if (max == red)
            hue = 60.0 * (((green - blue) / chroma) % 6.0);
        else if (max == green)
            hue = 60.0 * (((blue - red) / chroma) + 2.0);
        else
            hue = 60.0 * (((red - green) / chroma) + 4.0);
        // The % keeps the dividend's sign, so magenta gives (0 - 1) % 6 = -1, that is -60, folded
        // here to 300.
        if (hue < 0)
            hue += 360.0;
    }

    public static bool Alike(uint argb, uint other)
    {
        Hsv(argb, out double hue, out double saturation, out double value);
        Hsv(other, out double otherHue, out double otherSaturation, out double otherValue);
        bool colourless = saturation < ColourlessSaturation || value < ColourlessValue;
        bool otherColourless = otherSaturation < ColourlessSaturation || otherValue < ColourlessValue;
        // A colourless livery never matches a coloured one, however near the hues would read.
        if (colourless != otherColourless)
            return false;
        if (colourless)
            return Math.Abs(value - otherValue) < LightnessTolerance;
        // Distance is circular: 350 and 10 differ by 340, folded to 20, so they read alike.
        double distance = Math.Abs(hue - otherHue) % 360.0;
        if (distance > 180.0)
            distance = 360.0 - distance;
        return distance <= HueTolerance;
    }

    /// <summary>
    /// The index of the first livery on the other side that reads alike, or -1. The order is the player's
    /// livery pass, divided primary, secondary, tertiary.
    /// </summary>
    public static int FirstAlike(uint primary, IReadOnlyList<uint> otherSide)
    {
        // A null other side is treated as having nothing alike.
        if (otherSide == null)
            return -1;
        for (int i = 0; i < otherSide.Count; i++)
            if (Alike(primary, otherSide[i]))
                return i;
        return -1;
    }

    /// <summary>
    /// Whether the enemy side's banner is the same banner as any player-side banner, case-insensitively.
    /// Two sides that fight under one banner, an ally held as an enemy or a faction whose subfactions share
    /// a crest, would otherwise be shown in identical livery up to their tertiaries (5.12.161).
    /// </summary>
    public static bool Collides(string enemyBanner, IEnumerable<string> playerSideBanners)
    {
        if (playerSideBanners == null)
            return false;
        foreach (string banner in playerSideBanners)
            if (BannerCode.Equivalent(enemyBanner, banner))
                return true;
        return false;
    }
}
