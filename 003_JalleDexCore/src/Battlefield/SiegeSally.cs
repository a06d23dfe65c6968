using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// A besieged holding that came out to fight, as opposed to one that waited for the walls.
/// </summary>
/// <remarks>
/// The engagement of a sally stays <see cref="EngagementKind.Field"/>; the request marks it with
/// <c>source.sallyOut</c>.
/// </remarks>
public static class SiegeSally
{
    /// <summary>
    /// Whether the garrison sallies out: only when the option is switched on and the player holds the walls.
    /// </summary>
    public static bool SalliesOut(bool switchedOn, bool playerHoldsTheWalls) =>
        switchedOn & playerHoldsTheWalls;

    /// <summary>
    /// A sally is a field engagement whose request says the garrison went out. Absent or false means
    /// the walls were held.
    /// </summary>
    public static bool Is(BattleRequest? request) =>
        request?.Engagement == EngagementKind.Field && request.Source?.SallyOut == true;

    /// <summary>
    /// Whether a won battle is written back as a settled siege: a siege itself, or a sally.
    /// </summary>
    public static bool WritesBackAsASiege(BattleRequest? request) =>
        request?.Engagement == EngagementKind.Siege || Is(request);

    /// <summary>
    /// Whether a role's side holds the walls: the Defender's, at a siege or on a field that is a sally.
    /// </summary>
    public static bool HoldsTheWalls(EngagementKind engagement, Ck3.SideRole role, bool sallyOut) =>
        role == Ck3.SideRole.Defender && (engagement == EngagementKind.Siege || (engagement == EngagementKind.Field && sallyOut));
}
