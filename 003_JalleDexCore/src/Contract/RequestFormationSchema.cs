/*
 * Immutable records describe one requested formation: a troop id and count with its source, plus
 * optional levy sources, per-module extra kit pieces, a mount and a bow. Nesting ties them
 * together, and omitted optional members default to null.
 */
namespace JalleDex.Core.Contract;

using System.Collections.Generic;
using JalleDex.Core.Ck3;

/// <summary>
/// Nothing here checks Count's range, and GarrisonExtra is a nullable bool, so null stays distinct
/// from false.
/// </summary>
public sealed record RequestFormation(
    string Id,
    string TroopId,
    int Count,
    RequestTroopSource Ck3,
    string? DisplayName = null,
    IReadOnlyList<RequestLevySource>? RaisedBy = null,
    IReadOnlyList<RequestExtraKits>? ExtraKits = null,
    RequestMount? Mount = null,
    RequestBow? Bow = null,
    bool? GarrisonExtra = null);

public sealed record RequestExtraKits(string Module, IReadOnlyList<RequestKitPiece> Pieces);

public sealed record RequestKitPiece(string Item, string With);

public sealed record RequestMount(string ItemId, string? HarnessId = null);

public sealed record RequestBow(string ItemId, string AmmoId, int Skill, string? BowOf = null);

public sealed record RequestLevySource(SideRealmName RealmName, int Men, RequestRealmBanner? Banner = null);
