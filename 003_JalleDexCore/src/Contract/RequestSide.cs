/*
 * Bundles a side's request: role, culture, player flag, Ck3 side data, formations, heroes, and
 * optional realm name, banner and player or guard details; a null hero list becomes empty.
 */
using System;
using System.Collections.Generic;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Contract;

public sealed record RequestSide(
    JalleDex.Core.Ck3.SideRole Role,
    string Culture,
    bool IsPlayerSide,
    RequestCk3Side Ck3,
    IReadOnlyList<RequestFormation> Formations,
    IReadOnlyList<RequestHero> Heroes,
    SideRealmName? RealmName = null,
    RequestRealmBanner? RealmBanner = null,
    int? PlayerRealmIndex = null,
    string? StandInTroopId = null,
    int? PlayerCharacter = null,
    string? CityGuardCommander = null)
{
    public IReadOnlyList<RequestHero> Heroes { get; init; } = Heroes ?? Array.Empty<RequestHero>();
}
