namespace JalleDex.Core.Battlefield;

/// <summary>
/// When a spoken order may play (issue 60).
/// </summary>
/// <remarks>
/// It is held while any screen is covering the battle and during the opening
/// intro.
/// </remarks>
public static class OrderShouts {
    /// <summary>
    /// Whether the voice may speak now: nothing covers the battle and its
    /// intro is over.
    /// </summary>
    /// <param name="covered">A field overlay is open over the battle.</param>
    /// <param name="introPlaying">The battle is still making its entrance.</param>
    public static bool Allowed(bool covered, bool introPlaying)
        => !covered && !introPlaying;
}
