using System.Collections.Generic;

namespace JalleDex.Core.Contract;

/// <summary>
/// One equipment pick. Slot: one of <see cref="Slots"/> (Head|Body|Gloves|Leg|Cape).
/// ItemId: the game item id. Only: an optional rule for the pick.
/// </summary>
public sealed record RequestPiece(string Slot, string ItemId, RequestPieceRule? Only = null)
{
    /// <summary>
    /// Static, so it takes no part in equality or printing; the record does not check Slot against
    /// it.
    /// </summary>
    public static readonly IReadOnlyList<string> Slots = new[] { "Head", "Body", "Gloves", "Leg", "Cape" };
}
