// JalleDex.Core/Battlefield/KingsGuardRealm.cs
#nullable enable
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The three views of a realm the guard reads: who its kingdom belongs to, that kingdom's rank, and
    /// the style of the ruler's own court.
    /// </summary>
    public sealed record KingsGuardRealm(int? OwnerHandle, RealmTier? Tier, CourtGrandeur Grandeur);

    /// <summary>
    /// What one realm's guard is to be, and why.
    /// </summary>
    /// <param name="RealmIndex">The realm's faction index.</param>
    public sealed record KingsGuardDecision(int RealmIndex, RequestKingsGuard Guard, string Why);
}
