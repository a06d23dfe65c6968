using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// The war the story screen shows. The realms come from the request-war log.
/// <c>Characters</c> on each realm are its troops. <c>Ledger</c> is each
/// realm's standing contribution to this war. <c>Battle</c> is the scored
/// fight — absent before the result lands.
public sealed record StoryWar(
    string? Name,
    IReadOnlyList<StoryWarRealm> Attackers,
    IReadOnlyList<StoryWarRealm> Defenders,
    bool? YouAttack,
    RequestWarLedger? Ledger = null,
    StoryWarCredit? Battle = null)
{
    public static StoryWar? Of(
        RequestWar? war,
        bool? youAttack,
        Func<string, IReadOnlyList<int>>? charactersOf = null)
    {
        // A war with a blank name yields no screen at all, not an unnamed one.
        if (war is null || string.IsNullOrWhiteSpace(war.Name)) return null;
        // Realms with a null or blank name are dropped. Without charactersOf, Characters stays
        // null, and RealmOf and Attacks then find no one in that realm.
        IReadOnlyList<StoryWarRealm> Side(IReadOnlyList<RequestWarRealm>? realms) =>
            (realms ?? [])
            .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Name))
            .Select(r => new StoryWarRealm(
                r.Name, r.Contribution, r.BattleLosses, r.VassalOf,
                charactersOf?.Invoke(r.Name)))
            .ToList();
        // Only the war name is trimmed; realm names keep their spacing and are passed as-is to
        // charactersOf.
        return new StoryWar(war.Name.Trim(), Side(war.Attackers), Side(war.Defenders),
            youAttack, war.Ledger);
    }

    /// The screen as the story stands before the fight: the war as the request
    /// log names it, with whether the player attacks taken from the savegame's
    /// lines where the player's leader is known.
    public static StoryWar? Staged(
        RequestWar? heading,
        Ck3WarSides? war,
        int? yourLeader,
        IReadOnlyDictionary<int, string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // This stays null unless both the savegame sides and the player's leader are known.
        var youAttack = war is null || yourLeader is not int me
            ? (bool?)null
            : YouAttackBy(war, me);
        // Trimmed character names are matched ordinally against the realm name, so a realm name
        // with surrounding spaces matches no one.
        return Of(heading, youAttack,
            name => [.. names.Where(entry => string.Equals(entry.Value?.Trim(), name, StringComparison.Ordinal))
                             .Select(entry => entry.Key)]);
    }

    /// Whether the screens' player attacks in an open war, from the war's
    /// lines and the realms the player holds, by their request realm name — or
    /// null where the lines don't settle it.
    public static bool? YouAttackByName(RequestWar? war, IEnumerable<string> yourRealms)
    {
        if (war is null) return null;
        var yours = new HashSet<string>(yourRealms.Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.Ordinal);
        var attack = (war.Attackers ?? []).Any(r => yours.Contains(r.Name));
        var defend = (war.Defenders ?? []).Any(r => yours.Contains(r.Name));
        // Holding realms on both sides, or on neither, leaves it unsettled.
        return attack == defend ? null : attack;
    }

    /// Whether the commander on the savegame side attacks in the war — true for
    /// one of the war's attackers, false for one of its defenders — or null
    /// where the savegame's lines don't settle it.
    public static bool? YouAttackBy(Ck3WarSides war, int yourLeader)
    {
        var side = war.ParticipantFor(yourLeader);
        return war.First.Contains(side) ? true
            : war.Second.Contains(side) ? false
            : null;
    }

    /// The realm a character's troops fight for in this war.
    public StoryWarRealm? RealmOf(int character) =>
        Attackers.Concat(Defenders).FirstOrDefault(r => r.Characters is { } c && c.Contains(character));

    /// Whether the character's realm attacks in this war (true) or defends
    /// (false) — null where its realm isn't named on either side.
    public bool? Attacks(int character)
    {
        // Attackers are checked first, so a character listed on both sides counts as attacking.
        if (Attackers.Any(r => r.Characters is { } c && c.Contains(character))) return true;
        if (Defenders.Any(r => r.Characters is { } c && c.Contains(character))) return false;
        return null;
    }
}
