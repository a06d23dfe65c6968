using System.Collections.Generic;

namespace JalleDex.Core.Contract;

/// <summary>
/// Everything after IsPlayer defaults to null. Value equality compares Ck3Maimings, Traits and
/// Pieces by reference, so equal contents in separate lists give unequal heroes.
/// </summary>
public sealed record RequestHero(
    string Id, string Name, HeroRole Role, int? Prowess,
    string TroopId, bool? IsPlayer, bool? Female = null,
    string Nickname = null, bool? Landed = null, int? Ck3Handle = null,
    RequestHeroSource Source = null, int? Martial = null,
    int? Ck3WoundRank = null, IReadOnlyList<string> Ck3Maimings = null,
    int? RealmIndex = null, bool? CommandsTheSide = null,
    int? Age = null,
    // Personality traits.
    IReadOnlyList<RequestTrait> Traits = null,
    RequestCharacterSheet Sheet = null,
    RequestRoyalWeapon RoyalWeapon = null,
    // The request's culture key and the hero's combat culture.
    string CultureKey = null,
    string CombatCulture = null,
    // The chosen equipment pieces.
    IReadOnlyList<RequestPiece> Pieces = null,
    // Shogun 2 clan name.
    string Shogun2Clan = null);
