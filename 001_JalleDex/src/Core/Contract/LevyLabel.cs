namespace JalleDex.Core.Contract;

/// <summary>
/// Display-label rule for the two levy cohorts. A custom levy name is combined with the cohort's
/// own name; without one, the fixed <see cref="DefaultBowmen"/>/<see cref="DefaultPeasantry"/>
/// labels are used.
/// </summary>
public static class LevyLabel
{
    /// <summary>
    /// The flat base label (no custom levy name to borrow from).
    /// </summary>
    public const string Default = "Levies";

    /// <summary>
    /// Fallback label for the bowmen cohort.
    /// </summary>
    public const string DefaultBowmen = "Levy Bowmen";

    /// <summary>
    /// Fallback label for the peasantry cohort.
    /// </summary>
    public const string DefaultPeasantry = "Levy Peasantry";

    /// <summary>
    /// <paramref name="levies"/> is the already-resolved base levy label (or <see cref="Default"/>
    /// when it has none); <paramref name="bowmen"/> is the resolved bowmen label (may be
    /// null/blank). Returns the two-part label when <paramref name="bowmen"/> is non-blank and
    /// <paramref name="levies"/> is not the base label; otherwise <see cref="DefaultBowmen"/>.
    /// </summary>
    public static string BowmenOf(string? levies, string? bowmen) =>
        !string.IsNullOrWhiteSpace(bowmen) && !string.Equals(levies, Default, StringComparison.Ordinal)
            ? $"{levies} ({bowmen})"
            : DefaultBowmen;

    /// <summary>
    /// Returns the two-part label when <paramref name="peasants"/> is non-blank and
    /// <paramref name="levies"/> is not the base label; otherwise <see cref="DefaultPeasantry"/>.
    /// </summary>
    public static string PeasantryOf(string? levies, string? peasants) =>
        !string.IsNullOrWhiteSpace(peasants) && !string.Equals(levies, Default, StringComparison.Ordinal)
            ? $"{levies} ({peasants})"
            : DefaultPeasantry;
}
