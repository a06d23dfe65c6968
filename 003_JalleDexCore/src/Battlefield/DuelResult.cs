using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>How a duel is settled, and the record of it.</summary>
public static class DuelResult
{
    /// <summary>Whether a knocked-down duellist is killed anyway — the request's fatality is <c>always</c>.</summary>
    public static bool ToTheDeath(BattleRequest request) =>
        string.Equals(request?.Duel?.Fatality, "always", StringComparison.Ordinal);

    /// <summary>Whether this duel is fought in a tournament.</summary>
    public static bool Tournament(BattleRequest request) =>
        request?.Duel?.Tournament == true;

    /// <summary>Whether the duel is a tournament sparring match.</summary>
    public static bool Sparring(BattleRequest request) =>
        Tournament(request) && request.Duel!.Sparring == true;

    /// <summary>Whether a fighter is stripped for the duel.</summary>
    public static bool Stripped(BattleRequest request, SideRole role) => role switch
    {
        SideRole.Attacker => request?.Duel?.AttackerStripped == true,
        SideRole.Defender => request?.Duel?.DefenderStripped == true,
        _ => false,
    };

    /// <summary>The name a duellist shows in a list of fighters.</summary>
    /// <remarks>
    /// A duellist goes by the realm's name when the side has one, otherwise by his own name, and
    /// failing that by the side's name. Given the other duellist, two duellists of the same realm
    /// go by their own names when they have them, which is the one thing that tells them apart.
    /// </remarks>
    public static string NameOf(Duellist duellist) =>
        duellist is not null
            ? !string.IsNullOrWhiteSpace(duellist.Side.RealmName?.Name) ? duellist.Side.RealmName!.Name
                : string.IsNullOrWhiteSpace(duellist.Hero.Name) ? RequestSideName.Of(duellist.Side) : duellist.Hero.Name
            : throw new ArgumentNullException(nameof(duellist));

    /// <inheritdoc cref="NameOf(Duellist)"/>
    public static string NameOf(Duellist duellist, Duellist? other) =>
        duellist is not null
            ? other is null || !SameRealm(duellist.Side, other.Side) || string.IsNullOrWhiteSpace(duellist.Hero.Name)
                ? NameOf(duellist) : duellist.Hero.Name
            : throw new ArgumentNullException(nameof(duellist));

    /// <summary>
    /// Title keys decide when either realm has one. Names are compared only when both lack a key.
    /// For example, keys "k_a" and "k_a" match whatever the names are.
    /// </summary>
    private static bool SameRealm(RequestSide a, RequestSide b)
    {
        var x = a.RealmName;
        var y = b.RealmName;
        // A side with no realm is never in the same realm, so NameOf falls back to the
        // one-duellist form.
        if (x is null || y is null)
        {
            return false;
        }
        return string.IsNullOrWhiteSpace(x.TitleKey) && string.IsNullOrWhiteSpace(y.TitleKey)
            ? string.Equals(x.Name, y.Name, StringComparison.Ordinal)
            : string.Equals(x.TitleKey, y.TitleKey, StringComparison.Ordinal);
    }

    /// <summary>Which duellist on each side is the fighter, for a duel; otherwise why not.</summary>
    public static (Duellist Attacker, Duellist Defender)? Fighters(BattleRequest request, out string problem)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (request.Engagement != EngagementKind.Duel)
        {
            problem = $"this is a '{request.Engagement}' engagement, not a duel";
            return null;
        }
        // SingleOrDefault throws when two sides match, so a second player side or a second other
        // side raises an exception rather than setting a problem.
        var attacker = request.Sides?.SingleOrDefault(side => side is not null && side.IsPlayerSide);
        var defender = request.Sides?.SingleOrDefault(side => side is not null && !side.IsPlayerSide);
        if (attacker is null || defender is null)
        {
            problem = "a duel needs one side that is the player's and one that is not";
            return null;
        }
        var a = Single(attacker);
        var d = Single(defender);
        if (a is null || d is null)
        {
            problem = "a duel needs exactly one duellist on each side";
            return null;
        }

        // The out value must be set on every path, so success reports an empty problem.
        problem = string.Empty;
        return (new Duellist(a, attacker), new Duellist(d, defender));
    }

    /// <summary>The finished result of a duel, from how it ended.</summary>
    public static BattleResult For(BattleRequest request, DuelEnding ending, DateTimeOffset completedUtc)
    {
        if (ending is null)
        {
            throw new ArgumentNullException(nameof(ending));
        }
        var fighters = Fighters(request, out var problem)
            ?? throw new ArgumentException(problem, nameof(request));
        var fighting = new[] { fighters.Attacker, fighters.Defender };
        // A LoserId that names neither fighter leaves no loser or winner. The result is then
        // Ongoing, with both fighters unharmed and no casualties. If both heroes share an id, the
        // attacker is taken as the loser.
        var loser = fighting.FirstOrDefault(d => string.Equals(d.Hero.Id, ending.LoserId, StringComparison.Ordinal));
        // There are always exactly two fighters, so First always finds the other one.
        var winner = loser is null ? null : fighting.First(d => !ReferenceEquals(d, loser));
        // The ending's downed-by ref counts only when it names the winner.
        var downedBy = winner is not null
            && string.Equals(ending.DownedById, winner.Hero.Id, StringComparison.Ordinal)
            ? winner.Hero.Id : null;
        var outcome = winner is null
            ? BattleOutcome.Ongoing
            : winner.Side.Role == SideRole.Attacker ? BattleOutcome.AttackerVictory : BattleOutcome.DefenderVictory;
        // Worked out even when nobody lost, but used only for the loser.
        var fell = ToTheDeath(request) ? HeroState.Slain : HeroState.Down;

        // The sides are put in order by the SideRole value. OrderBy is stable, so the
        // attacker-then-defender order is kept if the two roles compare equal.
        var sides = fighting
            .Select(duellist =>
            {
                var isLoser = ReferenceEquals(duellist, loser);
                var events = isLoser
                    ? [new HeroCasualtyEvent(1, duellist.Hero.Id, downedBy, fell, ending.MissionTime)]
                    : new List<HeroCasualtyEvent>();
                // A killing is recorded only when the fatality is always. Its killer is null when
                // the ending did not name the winner.
                var fatal = isLoser && fell == HeroState.Slain
                    ? [new FatalAttribution(downedBy, duellist.Hero.Id, 1)]
                    : new List<FatalAttribution>();
                // The winner is credited with one only when the ending confirmed that he downed
                // the loser.
                return new ResultSide(
                    duellist.Side.Role,
                    [],
                    [new ResultHero(
                        duellist.Hero.Id,
                        duellist.Hero.Name,
                        isLoser ? fell : HeroState.Unharmed,
                        ReferenceEquals(duellist, winner) && downedBy is not null ? 1 : 0)],
                    new ResultCasualties(fatal, events));
            })
            .OrderBy(side => side.Role)
            .ToList();

        return new BattleResult("battle-result/v1", request.BattleId, completedUtc, outcome, sides,
            false, null, null, null);
    }

    /// <summary>The side a duel has been won by, when it has been; otherwise none.</summary>
    public static SideRole? WinnerOf(BattleResult? result) =>
        result?.Outcome switch
        {
            BattleOutcome.AttackerVictory => SideRole.Attacker,
            BattleOutcome.DefenderVictory => SideRole.Defender,
            _ => (SideRole?)null,
        };

    /// <summary>
    /// The one hero on the side, if it is a duelling hero; otherwise null.
    /// </summary>
    private static RequestHero? Single(RequestSide side)
    {
        var fighting = side.Heroes.Where(hero => hero is not null && HeroRoles.Duels(hero.Role)).ToList();
        // Both counts must be one, so a side holding its duellist plus any other hero, including a
        // null or non-duelling entry, gives no fighter.
        return fighting.Count == 1 && side.Heroes.Count == 1 ? fighting[0] : null;
    }
}
/// <summary>One duel's fighting ground, as the ledger remembers it.</summary>
/// <param name="Key">Which duel the ground belonged to: the two fighters and the duel's place in the encounter.</param>
/// <param name="Whose">Whose capital the duel was taken on.</param>
public sealed record DuelTerrainEntry(string Key, SideRole Whose);

/// <summary>
/// The fighting ground duels have been given, and whose capital comes next.
/// </summary>
/// <remarks>
/// The two capitals take turns; a duel that has been given ground before keeps it.
/// </remarks>
/// <param name="Next">Whose capital the next new duel comes from.</param>
/// <param name="Given">The ground already given, oldest first.</param>
public sealed record DuelTerrainLedger(SideRole Next, IReadOnlyList<DuelTerrainEntry> Given)
{
    /// <summary>The ground no duel has been given yet — the given side's turn comes first.</summary>
    public static DuelTerrainLedger Starting(SideRole first) => new(first, Array.Empty<DuelTerrainEntry>());
}

/// <summary>The fighting ground one duel was given, and what is to be remembered of it afterwards.</summary>
/// <param name="Province">Where to duel; nothing when it could not be read and CK3 must choose for itself.</param>
/// <param name="Whose">Whose capital the ground is, when it is a capital.</param>
/// <param name="Why">Which rule produced it, in words for the chronicle.</param>
/// <param name="Ledger">What to remember for the next duel.</param>
public sealed record DuelGroundPick(
    int? Province,
    SideRole? Whose,
    string Why,
    DuelTerrainLedger Ledger);

/// <summary>The law of fighting grounds (see <see cref="DuelTerrainLedger"/>).</summary>
public static class DuelTerrain
{
    /// <summary>How many duels the ledger remembers.</summary>
    public const int Remembered = 64;

    /// <summary>The key a duel's fighters, and its place among the encounter's, are written as.</summary>
    public static string KeyOf(int attacker, int defender, int instance) => $"{attacker}:{defender}:{instance}";

    /// <summary>
    /// Where <paramref name="duelKey"/> is to be duelled, given where its two capitals stand and
    /// what the ground has been in the meantime.
    /// </summary>
    /// <remarks>
    /// When only one capital can be read, the duel is on that one. When neither can be read, the
    /// duel is at <paramref name="place"/> when given, and on the default field otherwise.
    /// </remarks>
    public static DuelGroundPick Choose(
        string duelKey,
        int? attackerCapital,
        int? defenderCapital,
        DuelTerrainLedger ledger,
        int? place = null)
    {
        if (duelKey is null)
        {
            throw new ArgumentNullException(nameof(duelKey));
        }
        if (ledger is null)
        {
            throw new ArgumentNullException(nameof(ledger));
        }
        // Unreadable capitals are settled before the ledger is read. Every early return hands back
        // the ledger untouched, so the turn does not pass and the duel is not remembered.
        if (attackerCapital is null)
        {
            return defenderCapital is null
                ? place is not { } position
                    ? new DuelGroundPick(
                        null,
                        null,
                        "neither fighter's capital can be read and CK3 sets the duel nowhere on the map, so the duel is on the default field",
                        ledger)
                    : new DuelGroundPick(
                        position,
                        null,
                        $"neither fighter's capital can be read, so the duel is where CK3 sets it: province {position}, " +
                        $"where the defender stands",
                        ledger)
                : new DuelGroundPick(defenderCapital.Value, SideRole.Defender, $"only the defender's capital can be read: province {defenderCapital.Value}", ledger);
        }
        if (defenderCapital is null)
        {
            return new DuelGroundPick(attackerCapital.Value, SideRole.Attacker, $"only the attacker's capital can be read: province {attackerCapital.Value}", ledger);
        }
        var attacker = attackerCapital.Value;
        var defender = defenderCapital.Value;
        // A shared capital uses no turn and names no side, since either side's turn would give the
        // same province.
        if (attacker == defender)
        {
            return new DuelGroundPick(attacker, null, $"both capitals stand on province {attacker}", ledger);
        }

        // Resolves a role against the capitals read for this call, not against any province stored
        // earlier.
        int Where(SideRole role) => role == SideRole.Attacker ? attacker : defender;

        // A duel given ground before keeps the latest ground it was given.
        var earlier = ledger.Given.LastOrDefault(e => string.Equals(e.Key, duelKey, StringComparison.Ordinal));
        // A remembered duel keeps the side, not the province: the ground is that side's current
        // capital, so it follows the capital if it has moved. The ledger comes back unchanged, so
        // a repeat does not move its entry forward, and it can still drop out as the oldest.
        if (earlier is { Whose: var whose })
        {
            return new DuelGroundPick(
                Where(whose),
                whose,
                $"the {Name(whose)}'s capital, province {Where(whose)}, as this duel was given before",
                ledger);
        }

        // A new duel takes the capital whose turn it is, and passes the turn to the other side.
        var next = ledger.Next;
        // A fresh list is built, so the caller's ledger is never changed.
        var given = ledger.Given.Concat(new[] { new DuelTerrainEntry(duelKey, next) }).ToList();
        if (given.Count > Remembered)
        {
            // Drops the oldest entries to keep the limit. For example, 64 remembered plus this
            // duel is 65, so the first entry goes.
            given.RemoveRange(0, given.Count - Remembered);
        }
        return new DuelGroundPick(
            Where(next),
            next,
            $"the {Name(next)}'s capital, province {Where(next)}: the two capitals take turns, " +
            $"and the next duel is fought on the {Name(Other(next))}'s",
            new DuelTerrainLedger(Other(next), given));
    }

    private static SideRole Other(SideRole role) => role == SideRole.Attacker ? SideRole.Defender : SideRole.Attacker;
    private static string Name(SideRole role) => role == SideRole.Attacker ? "attacker" : "defender";
}
