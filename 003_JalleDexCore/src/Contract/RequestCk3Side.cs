/*
 * Holds troop counts, realms and an optional war leader, swapping a null realm list for an empty
 * one.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Contract;

public sealed record RequestCk3Side(
    int Soldiers,
    int MenAtArms,
    int Levies,
    IReadOnlyList<RequestCk3Realm> Realms,
    int? WarLeader = null)
{
    public IReadOnlyList<RequestCk3Realm> Realms { get; init; } = Realms ?? Array.Empty<RequestCk3Realm>();
}
