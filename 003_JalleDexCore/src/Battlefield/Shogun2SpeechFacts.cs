/*
 * Derives the battle facts that Shogun 2 speech pools read: each side's clan, whether the
 * commander leads or is heir to their realm, and whether the enemy is an Ashikaga national
 * shogunate or a minor realm. ForParticipants fills only those fields and leaves night, weather,
 * ground and allied clans unset. Separate helpers turn a staged scene, a map family or an hour
 * into ground and night values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

public sealed record Shogun2SpeechFacts(
    string? Clan = null,
    string? EnemyClan = null,
    string? FamilyRole = null,
    bool? AtNight = null,
    string? Weather = null,
    string? SelectedGround = null,
    bool EnemyMusketeersPresent = false,
    bool EnemyAshikagaShogun = false,
    bool EnemyMinorRealm = false,
    IReadOnlyCollection<string>? FriendlyAlliedClans = null,
    IReadOnlyCollection<string>? EnemyAlliedClans = null)
{
    public static Shogun2SpeechFacts ForParticipants(RequestHero commander, RequestSide friendly,
        RequestHero? opposingCommander, RequestSide opposing, bool clanEra)
    {
        var ownRealm = RealmOf(commander, friendly);
        var enemyRealm = RealmOf(opposingCommander, opposing);
        // Clans are filled only in the clan era, so Ashikaga detection below also depends on it.
        string? clan = clanEra ? ClanOf(commander, friendly, ownRealm) : null;
        string? enemyClan = clanEra ? ClanOf(opposingCommander, opposing, enemyRealm) : null;
        string? role = null;
        int? commanderHandle = commander.Ck3Handle;
        // The role is "leader" when the commander's handle is the realm owner's, "heir" when it is
        // the primary heir's, and null otherwise. Both the commander and owner handles must be
        // present.
        if (ownRealm is not null && PackedHandle.IsPresent(commanderHandle) && PackedHandle.IsPresent(ownRealm.OwnerHandle))
            role = commanderHandle == ownRealm.OwnerHandle ? "leader"
                : commanderHandle == ownRealm.PrimaryHeirHandle ? "heir"
                : null;
        // Both conditions must hold: the opposing commander must own their realm, and that realm's
        // exact primary title must be the national shogunate title.
        bool enemyAshikaga = enemyClan == "ashikaga" && PackedHandle.IsPresent(opposingCommander?.Ck3Handle)
            && opposingCommander?.Ck3Handle == enemyRealm?.OwnerHandle && IsNationalShogunate(enemyRealm);
        // A minor enemy counts only when the opposing side has exactly one realm.
        bool enemyMinor = opposing?.Ck3?.Realms.Count == 1 && IsMinor(enemyRealm);
        return new(clan, enemyClan, role, null, null, null, false, enemyAshikaga, enemyMinor);
    }
    public static string? AlliedClanOf(RequestCk3Realm realm, bool clanEra)
    {
        // The checks run in order: an ownerless realm gives null, and a minor realm gives "minor"
        // even outside the clan era.
        if (!PackedHandle.IsPresent(realm.OwnerHandle)) return null;
        if (IsMinor(realm)) return "minor";
        if (!clanEra || (realm.Shogun2Clan == "ashikaga" && !IsNationalShogunate(realm))) return null;
        return realm.Shogun2Clan;
    }
    /// <summary>
    /// A minor realm is an owned realm with no Shogun 2 clan whose exact primary title is of duchy
    /// or county tier.
    /// </summary>
    static bool IsMinor(RequestCk3Realm? realm) => PackedHandle.IsPresent(realm?.OwnerHandle)
        && realm?.Shogun2Clan is null
        && realm?.RealmName is { Source: RealmNameSource.ExactPrimaryTitle, Tier: RealmTier.Duchy or RealmTier.County };
    static bool IsNationalShogunate(RequestCk3Realm? realm)
        => realm?.RealmName is { Source: RealmNameSource.ExactPrimaryTitle, TitleKey: "e_nmih_japan" };
    /// <summary>
    /// Ground is set only when the loaded scene matches the staged scene id, ignoring case. The
    /// staged ground is preferred; otherwise the native ground maps forest to woods and hills to
    /// hills, and anything else gives null.
    /// </summary>
    public static string? GroundForScene(RequestScene? staged, string? loadedScene, string? nativeGround) =>
        !string.IsNullOrWhiteSpace(loadedScene)
        && string.Equals(loadedScene, staged?.SceneId, StringComparison.OrdinalIgnoreCase)
        ? staged?.Shogun2Ground ?? nativeGround switch
        {
            "forest" => "woods",
            "hills" => "hills",
            _ => null,
        }
        : null;
    public static string? GroundFromMap(string id, string family) => family switch
    {
        "farm" when id is "sb_battle_farm_a" or "sb_battle_farm_c" or "sb_battle_farm_d" => "paddy",
        "coast" when id is "sb_battle_coast_a" => "beach",
        "forest" => "woods",
        "foothills" => "hills",
        "bridge" => "bridge",
        _ => null,
    };
    /// <summary>Shogun 2's five lunar/day gates, or null when time cannot be known.</summary>
    public static bool? NightAt(float? hour) => hour switch
    {
        22f => true,
        6f or 12f or 15f or 18f => false,
        _ => null,
    };
    static RequestCk3Realm? RealmOf(RequestHero? hero, RequestSide? side) =>
        hero?.RealmIndex is { } index && side?.Ck3?.Realms is { } realms
        && index >= 0 && index < realms.Count && side.Heroes.Any(candidate => candidate.Id == hero.Id)
        ? realms[index] : null;
    static string? ClanOf(RequestHero? hero, RequestSide? side, RequestCk3Realm? realm)
    {
        if (hero?.Shogun2Clan is not { } clan || realm?.Shogun2Clan != clan
            || side?.Ck3?.Realms is not { } realms) return null;
        // Every realm on the side must share the clan. For example, two realms with differing
        // clans give null.
        return realms.All(participant => participant.Shogun2Clan == clan) ? clan : null;
    }
}
