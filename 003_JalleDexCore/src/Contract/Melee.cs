using System.Collections.Generic;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Contract;

/// <summary>
/// One team in a melee as the request payload describes it: its id and name, its role, its captain
/// and its entrants.
/// </summary>
public sealed record RequestMeleeTeam(
    string Id,
    string Name,
    SideRole Role,
    string CaptainId,
    IReadOnlyList<RequestHero> Entrants);

/// <summary>
/// Everything a melee needs as it arrived in the request payload: the teams, whether it is only
/// sparring, and the host's banner and realm.
/// </summary>
public sealed record RequestMelee(
    IReadOnlyList<RequestMeleeTeam> Teams,
    bool Sparring = false,
    RequestRealmBanner? HostBanner = null,
    string? HostRealm = null);
