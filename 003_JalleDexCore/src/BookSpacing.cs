namespace JalleDex.Core;

/// <summary>
/// How far a stretched book opens along a wide panel's slack. At the close width
/// the padding stays fixed; as the slack grows the spacing opens outward up to the
/// open width's value.
/// </summary>
public static class BookSpacing
{
    /// <summary>
    /// The share of the open-width spacing a <paramref name="room"/>-wide book earns,
    /// 0 at <paramref name="close"/> or any narrower, 1 at <paramref name="open"/> or
    /// anywhere beyond, and a straight line between the two.
    /// </summary>
    public static double Share(int room, int close, int open)
    {
        // An open width at or below the close width is read as no slack at all, which also keeps
        // the division below from dividing by zero.
        if (open <= close || room <= close)
            return 0;

        // Close 400, open 800, room 600 gives 0.5.
        return room < open
            ? (double)(room - close) / (open - close)
            : 1;
    }

    /// <summary>Lerp held to the same 0..1 a share is reckoned in.</summary>
    public static int Between(int close, int open, double share)
        => close + (int)Math.Floor((open - close) * Math.Max(0, Math.Min(1, share)));
}
