using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Editor
{
    /// <summary>
    /// One thing a culture can say, the shape of its origin, and the text itself — the same
    /// fields as an <see cref="EditedString"/>, a threshold or an <see cref="EditedTroop"/>,
    /// owned as values rather than borrowed from the element they came from.
    /// </summary>
    public sealed record EditorRow(
        EditorRowKind Kind,
        string Key,
        int Threshold,
        string TroopId,
        bool FromBaseCulture,
        RequestMount? Rides = null);
}
