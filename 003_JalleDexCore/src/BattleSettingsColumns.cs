namespace JalleDex.Core;

/// <summary>
/// How many columns the battle settings panel lays its fields into, and how wide
/// each one is - one piece of arithmetic shared by the panel's window (live) and
/// its render (static), so the two cannot settle on different answers.
/// </summary>
/// <remarks>
/// A record for its ToString, its equality and its Deconstruct.
/// </remarks>
public readonly record struct BattleSettingsColumns(int Count, int FieldWidth)
{
    /// <summary>
    /// The layout for a panel <paramref name="availableWidth"/> pixels wide. Where two
    /// columns of text-scaled fields plus a gutter will not fit, one column at full width
    /// is the only alternative.
    /// </summary>
    public static BattleSettingsColumns Fit(int availableWidth, int gutter, float textScale)
    {
        // Clamped so a zero or negative width still yields one column at least one pixel wide, and
        // a negative gutter never widens the fields.
        availableWidth = Math.Max(1, availableWidth);
        gutter = Math.Max(0, gutter);
        if (textScale <= 0 || float.IsNaN(textScale) || float.IsInfinity(textScale))
        {
            textScale = 1f;
        }

        // The narrowest a field may be, scaled by text size. At scale 1.5 it is 285, so two
        // columns need 570 plus the gutter.
        double narrowest = Math.Ceiling(190f * textScale);
        if (availableWidth < 2 * narrowest + gutter)
        {
            return new BattleSettingsColumns(1, availableWidth);
        }

        // Integer halving drops an odd pixel. Width 600 with gutter 20 gives two fields of 290.
        return new BattleSettingsColumns(2, (availableWidth - gutter) / 2);
    }
}
