using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// One realm's part in the request, as the game walks it when it raises a
/// multi-realm allied field with CK3 banners: a division, its lord, and the
/// hat it is worn under.
/// </summary>
/// <remarks>
/// Internal construction: only <see cref="RealmSlices.Plan"/> makes one.
/// </remarks>
public sealed class RealmSlice
{
    internal RealmSlice(
        int? realmIndex,
        string name,
        string? titleKey,
        RequestRealmBanner? banner,
        IReadOnlyList<RequestFormation> formations,
        IReadOnlyList<RequestHero> heroes,
        bool leadsTheSide,
        bool isPlayers,
        RealmTier? tier = null,
        bool headsTheSide = false)
    {
        RealmIndex = realmIndex;
        Name = name;
        TitleKey = titleKey;
        Tier = tier;
        Banner = banner;
        Formations = formations;
        Heroes = heroes;
        LeadsTheSide = leadsTheSide;
        IsPlayers = isPlayers;
        HeadsTheSide = headsTheSide;
    }

    /// <summary>Which entry of the side's CK3 realm list this is; null for a fallback slice of a side with no CK3 realm.</summary>
    public int? RealmIndex { get; }

    /// <summary>The realm this division speaks for.</summary>
    public string Name { get; }

    /// <summary>Its title key, or null when it has none.</summary>
    public string? TitleKey { get; }

    /// <summary>Its rank, or null when none is known.</summary>
    public RealmTier? Tier { get; }

    /// <summary>Its banner, or null when it has none.</summary>
    public RequestRealmBanner? Banner { get; }

    /// <summary>Its own formations, in the order they were given.</summary>
    public IReadOnlyList<RequestFormation> Formations { get; }

    /// <summary>Its own heroes, in the order they were given.</summary>
    public IReadOnlyList<RequestHero> Heroes { get; }

    /// <summary>True on exactly one slice: the realm that leads the side.</summary>
    public bool LeadsTheSide { get; }

    /// <summary>True on the slice of the realm the player speaks for, on a side that is his.</summary>
    public bool IsPlayers { get; }

    /// <summary>True on the slice the side is headed under.</summary>
    public bool HeadsTheSide { get; }

    /// <summary>
    /// Its present strength: what its formations say they bring.
    /// </summary>
    public int Men => Formations.Sum(f => f.Count);
}

/// <summary>The realm-slice arithmetic the game's raise sizing folds in over.</summary>
public static class RealmSlices
{
    /// <summary>
    /// Splits a side into the realm slices the game raises, one per realm in its
    /// CK3 list that fields anything, in the order the list gave them.
    /// </summary>
    /// <remarks>
    /// A side with fewer than two CK3 realms, and a side that fields nothing at
    /// all, is raised as a single slice that leads and heads the side.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="side"/> is null.</exception>
    public static IReadOnlyList<RealmSlice> Plan(RequestSide side)
    {
        if (side is null)
            throw new ArgumentNullException(nameof(side));

        // A missing list stands in as an empty one.
        var formations = side.Formations ?? [];
        var heroes = side.Heroes ?? [];
        // A side with no Ck3 part at all has no realms and takes the single-slice path below.
        var realms = side.Ck3?.Realms ?? [];

        // RealmIndex is 0 for exactly one realm and null for none, so a caller can tell a lone CK3
        // realm from a side with none.
        if (realms.Count < 2)
        {
            // A lone CK3 realm speaks for the side when it carries heraldry of its own:
            // an arms key, a house name or a lowborn banner. Otherwise the side's own
            // name, title key and banner are used.
            var sole = realms.FirstOrDefault();
            // This is true only when sole is not null, which the ! operators below rely on. A
            // realm with arms or a lowborn banner but no house name is named after its ruler.
            var realmCarriesHeraldry = sole is not null
                && (sole.ArmsKey is not null
                    || sole.HouseName is not null
                    || sole.Banner?.Source == RealmBannerSource.Ck3Lowborn);
            // The tier always comes from the side here, even when the lone realm supplies the
            // name, key and banner.
            return
            [
                new RealmSlice(
                    realms.Count == 1 ? 0 : null,
                    realmCarriesHeraldry ? sole!.HouseName ?? sole.Ruler : RequestSideName.Of(side),
                    realmCarriesHeraldry ? sole!.ArmsKey : side.RealmName?.TitleKey,
                    realmCarriesHeraldry ? sole!.Banner : side.RealmBanner,
                    formations,
                    heroes,
                    leadsTheSide: true,
                    side.IsPlayerSide,
                    tier: side.RealmName?.Tier,
                    headsTheSide: true),
            ];
        }

        // This is found before the leading realm because LeadingRealm falls back to it.
        var titled = TitledRealm(side, realms);
        // With two or more realms this is always a valid index into realms, which is why Within
        // can use it as the bucket for unplaced entries.
        var leading = LeadingRealm(realms, formations, heroes, titled);

        // Grouped by the realm each entry states, an unstated (or malformed) one
        // riding with the leading one.
        var formationsByRealm = formations
            .GroupBy(f => Within(f.Ck3?.RealmIndex, realms.Count, leading))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<RequestFormation>)g.ToList());
        // Heroes are bucketed the same way as formations, so one with no index or an out-of-range
        // index joins the leading realm.
        var heroesByRealm = heroes
            .GroupBy(h => Within(h.RealmIndex, realms.Count, leading))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<RequestHero>)g.ToList());

        // Who speaks for the player on a side that is his.
        var speaker = WhoseRealm(side, realms.Count, heroes, formationsByRealm, heroesByRealm, leading);

        // The realm the side is headed under.
        var heading = Heading(realms.Count, titled, leading, formationsByRealm, heroesByRealm);

        var slices = new List<RealmSlice>();

        // Realms that field nothing are skipped, so RealmIndex can have gaps. For example, three
        // realms with realm 1 empty yield slices 0 and 2.
        for (var index = 0; index < realms.Count; index++)
        {
            var formationsOfRealm = formationsByRealm.TryGetValue(index, out var of) ? of : [];
            var heroesOfRealm = heroesByRealm.TryGetValue(index, out var oh) ? oh : [];

            if (formationsOfRealm.Count == 0 && heroesOfRealm.Count == 0)
                continue;

            // The realm the side's own title names takes the side's name, and the
            // side's title key, tier and banner where it states none of its own.
            var leads = index == leading;
            var titles = index == titled;
            // The realm's own title key wins, then its arms key. The side's key fills in only for
            // the titled realm.
            var arms = realms[index].RealmName?.TitleKey
                ?? realms[index].ArmsKey
                ?? (titles ? side.RealmName?.TitleKey : null);
            // A realm's stated tier is used only when its RealmName also has a title key.
            // Otherwise only the titled realm inherits the side's tier.
            var hatTier = realms[index].RealmName?.TitleKey is not null
                ? realms[index].RealmName!.Tier
                : titles ? side.RealmName?.Tier : null;

            slices.Add(new RealmSlice(
                index,
                NameOf(side, realms[index], titles),
                arms,
                realms[index].Banner ?? (titles ? side.RealmBanner : null),
                formationsOfRealm,
                heroesOfRealm,
                leads,
                index == speaker,
                tier: hatTier,
                headsTheSide: index == heading));
        }

        // A side that fields nothing at all still gets its one slice.
        if (slices.Count == 0)
        {
            // Every entry is bucketed under a valid index, so this is reached only when the side
            // has no formations and no heroes. Unlike the lone-realm case, RealmIndex is the
            // leading index rather than null.
            return
            [
                new RealmSlice(leading, RequestSideName.Of(side), side.RealmName?.TitleKey, side.RealmBanner,
                    formations, heroes, leadsTheSide: true, side.IsPlayerSide,
                    tier: side.RealmName?.Tier, headsTheSide: true),
            ];
        }

        return slices;
    }

    /// <summary>
    /// The realm that heads the side: the titled realm if it fields anything,
    /// else the leading realm if it does, else the first realm that does.
    /// </summary>
    private static int? Heading(
        int realmCount,
        int? titled,
        int leading,
        IReadOnlyDictionary<int, IReadOnlyList<RequestFormation>> formationsByRealm,
        IReadOnlyDictionary<int, IReadOnlyList<RequestHero>> heroesByRealm)
    {
        // Heroes alone are enough to field, even with no men.
        bool Fields(int index)
            => (formationsByRealm.TryGetValue(index, out var f) && f.Count > 0)
                || (heroesByRealm.TryGetValue(index, out var h) && h.Count > 0);

        if (titled is { } t && Fields(t))
            return t;

        if (Fields(leading))
            return leading;

        // This is reached only when neither the titled nor the leading realm fields anything.
        for (var index = 0; index < realmCount; index++)
        {
            if (Fields(index))
                return index;
        }

        // No realm fields anything.
        return null;
    }

    /// <summary>
    /// The realm whose title key is the one the side's own title states.
    /// </summary>
    private static int? TitledRealm(RequestSide side, IReadOnlyList<RequestCk3Realm> realms)
    {
        var stated = side.RealmName?.TitleKey;

        // A blank or whitespace title key names no realm, so it cannot match a realm with a blank
        // key.
        if (string.IsNullOrWhiteSpace(stated))
            return null;

        for (var index = 0; index < realms.Count; index++)
        {
            // The comparison is ordinal and case-sensitive. On duplicate keys the first match
            // wins.
            if (string.Equals(realms[index].RealmName?.TitleKey, stated, StringComparison.Ordinal))
                return index;
        }

        return null;
    }

    /// <summary>
    /// The realm that leads the side: that of the first hero who commands the
    /// side, else the titled realm, else the realm whose formations bring the
    /// most men, the first on a tie.
    /// </summary>
    private static int LeadingRealm(
        IReadOnlyList<RequestCk3Realm> realms,
        IReadOnlyList<RequestFormation> formations,
        IReadOnlyList<RequestHero> heroes,
        int? titled)
    {
        foreach (var hero in heroes)
        {
            // Heroes with a missing or out-of-range index are passed over rather than clamped, and
            // the next commanding hero is tried.
            if (hero.CommandsTheSide is true && hero.RealmIndex is { } realm && realm >= 0 && realm < realms.Count)
                return realm;
        }

        // With no commanding hero, a side naming its own title is led by that realm.
        if (titled is { } owner)
            return owner;

        // The leading realm is not yet known, so formations with an unstated or bad index count
        // toward realm 0. For example, 400 unplaced men against 300 stated for realm 1 makes realm
        // 0 lead.
        var statedMen = new int[realms.Count];

        foreach (var formation in formations)
            statedMen[Within(formation.Ck3?.RealmIndex, realms.Count, leading: 0)] += formation.Count;

        var strongest = 0;
        for (var index = 1; index < realms.Count; index++)
        {
            // A strict comparison keeps the earlier realm on a tie: men of [200, 500, 500] give
            // realm 1. With no men at all, realm 0 leads.
            if (statedMen[index] > statedMen[strongest])
                strongest = index;
        }

        return strongest;
    }

    /// <summary>
    /// The realm the player speaks for in a side that is his: that of his own
    /// hero entry, else the request's stated player realm when it fields
    /// anything, else the leading realm. Nothing for a side that is not his.
    /// </summary>
    private static int? WhoseRealm(
        RequestSide side,
        int realmCount,
        IReadOnlyList<RequestHero> heroes,
        IReadOnlyDictionary<int, IReadOnlyList<RequestFormation>> formationsByRealm,
        IReadOnlyDictionary<int, IReadOnlyList<RequestHero>> heroesByRealm,
        int leading)
    {
        if (!side.IsPlayerSide)
            return null;

        // The player's hero always falls in its own realm's bucket, so this realm always fields
        // something.
        if (PlayerRealm(heroes, realmCount) is { } claimed)
            return claimed;

        // The request's own answer is trusted only where it is checkable: a realm
        // index into the side's own list, owning a division of its own.
        bool Fields(int index)
            => (formationsByRealm.TryGetValue(index, out var f) && f.Count > 0)
                || (heroesByRealm.TryGetValue(index, out var h) && h.Count > 0);

        // The stated index must be in range and field something; otherwise it is ignored.
        if (side.PlayerRealmIndex is { } stated && stated >= 0 && stated < realmCount && Fields(stated))
            return stated;

        return leading;
    }

    /// <summary>
    /// The realm list index the player sits under, by his own hero entry.
    /// </summary>
    private static int? PlayerRealm(IReadOnlyList<RequestHero> heroes, int realmCount)
    {
        foreach (var hero in heroes)
        {
            // A null IsPlayer counts as not the player.
            if (hero.IsPlayer is true && hero.RealmIndex is { } realm && realm >= 0 && realm < realmCount)
                return realm;
        }

        return null;
    }

    /// <summary>
    /// The request's own realm index, or the given fallback when it states none —
    /// or a malformed one, which must never bucket a formation under no realm at
    /// all; grouping by it would hide the formation from every slice.
    /// </summary>
    private static int Within(int? stated, int realmCount, int leading)
        => stated is { } realm && realm >= 0 && realm < realmCount ? realm : leading;

    private static string NameOf(RequestSide side, RequestCk3Realm realm, bool speaksForTheSide)
    {
        // The titled realm always takes the side's name, ahead of any name of its own.
        if (speaksForTheSide)
            return RequestSideName.Of(side);

        if (!string.IsNullOrWhiteSpace(realm.RealmName?.Name))
            return realm.RealmName!.Name!;

        if (!string.IsNullOrWhiteSpace(realm.HouseName))
            return realm.HouseName!;

        // A blank ruler falls back to the side's name, so a slice name is never taken from a blank
        // realm field.
        return string.IsNullOrWhiteSpace(realm.Ruler) ? RequestSideName.Of(side) : realm.Ruler;
    }
}
