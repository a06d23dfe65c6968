using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core;

/// <summary>
/// Decides what the client-only editor says at the Worldmap, given which picks are chosen
/// and which pack is loaded.
///
/// Worldmap, so that it is clear which pack each troop tree is part of, as that is not clear from
/// the troop tree itself.
/// </summary>
public sealed record AddOnDecision(
    IReadOnlyList<string> AddOns,
    IReadOnlyList<System.FormattableString> Lines)
{
    /// <summary>
    /// The same lines as one string, which is all the log can hold: a logger cannot be
    /// asked to take the lines as an array.
    /// </summary>
    public string Said => string.Join(" ", Lines.Select(line => line.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// The packs that were picked but are not loaded.
    /// </summary>
    public IReadOnlyList<string> NotLoaded { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// What sits out, by the name it is known under, whatever its case.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> SittingOut { get; init; } =
        new Dictionary<string, IReadOnlyCollection<string>>(System.StringComparer.OrdinalIgnoreCase);
}
