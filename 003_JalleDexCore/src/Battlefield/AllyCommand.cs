using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// One allied band as the battle sees it: its slot, its family, the men it has now and had at its peak, and whether it is
/// engaged or resting.
/// </summary>
public sealed record AllyGroup(
    int Slot,
    FormationSlot Family,
    int Men,
    int PeakMen,
    bool Engaged,
    bool Resting
);

/// <summary>
/// What the chosen champions are told to do in this battle: charge, or keep with their foot until the fight reaches it.
/// </summary>
/// <param name="ChampionsSlot">The champions' slot.</param>
/// <param name="Move">What to tell them.</param>
/// <param name="FootSlot">Where to tell them to wait, when waiting is what is asked: the slot of the foot they keep with.
/// Null otherwise.</param>
/// <param name="Why">Why they were told what they were, as words rather than as a code.</param>
public sealed record ChampionsCall(
    int ChampionsSlot,
    ChampionsMove Move,
    int? FootSlot,
    string Why
);

/// <summary>
/// The pure arithmetic of how an ally is told to fight beside the player: where it starts, how it steps, which flank it
/// takes, whether the war is the player's, and when a band is too hurt to hold. Everything here is tested without the engine.
/// </summary>
public static class AllyCommand
{
    /// <summary>
    /// The share of its peak men at or under which a band counts as badly hurt.
    /// </summary>
    public const double HurtShare = 0.4;

    /// <summary>
    /// The smallest peak a band must have had for a pull-back to be worth ordering; a smaller remainder is not pulled back.
    /// </summary>
    public const int SmallestToPullBack = 10;

    /// <summary>
    /// How far behind the player's men an ally waits before it is told to come up.
    /// </summary>
    public const float BehindGap = 20f;

    /// <summary>How far off its centre a flanking ally waits, so that their line is over the player's wing rather than half on it.</summary>
    public const float FlankGap = 10f;

    /// <summary>
    /// How much room the player must leave behind them for an ally to wait behind them.
    /// </summary>
    public const float RoomForOneBehind = 30f;

    /// <summary>
    /// How much further an ally's charger carries it than one of the player's own.
    /// </summary>
    public const float ReachesFurtherMetres = 10f;

    /// <summary>How much room to leave behind the player for an ally: only an ally that starts behind needs any.</summary>
    public static float RoomForThem(AllyStart? start)
        => start == AllyStart.Behind ? RoomForOneBehind : 0;

    /// <summary>
    /// The step an ally is told to fight by, from the commander's tactics.
    /// </summary>
    /// <remarks>
    /// <paramref name="underOneMind"/> keeps an ally of the player's own mind from charging without him.
    /// </remarks>
    public static AllyStep StepFor(int tactics, bool underOneMind = false) =>
        tactics < CommanderTactics.FirstPlan && !underOneMind ? AllyStep.Charge
        : tactics < CommanderTactics.AllPlans ? AllyStep.FightBeside
        : AllyStep.FightBesideWithReserve;

    /// <summary>
    /// Where an ally starts, from whether the player's war is the war it fights for and from its commander's tactics.
    /// </summary>
    public static AllyStart StartFor(bool? playersWar, int tactics) => playersWar switch
    {
        true when tactics < CommanderTactics.FirstPlan => AllyStart.Behind,
        true => AllyStart.Flank,
        _ => AllyStart.Ahead,
    };

    /// <summary>
    /// Which side of the player an ally waits on. A commander of enough tactics who sees the enemy overhang one end clearly
    /// more than the other takes the side the enemy overhangs less; otherwise the side is the one the last ally did not take.
    /// </summary>
    public static int FlankSide(int tactics, float? pastLeft, float? pastRight, int last)
    {
        // Both overhangs must be known and differ by more than FlankGap: 18 against 5 decides the
        // side, 12 against 5 does not.
        if (tactics >= 30 && pastLeft is { } left && pastRight is { } right && Math.Abs(left - right) > FlankGap)
        {
            // This gives -1 when the enemy reaches further past the left end than past the right,
            // and 1 otherwise.
            return left > right ? -1 : 1;
        }

        // With no clear overhang, the side alternates from the last one. Zero counts with the
        // non-negative values and gives -1, so feeding the result back from a start of 0 gives -1,
        // 1, -1.
        return last >= 0 ? -1 : 1;
    }

    /// <summary>
    /// How far past each end of the player's own front the enemy's reaches. Both are negative while the enemy's line is the
    /// narrower of the two.
    /// </summary>
    public static (float Left, float Right) PastThePlayersEnds(ArmyFront players, ArmyFront enemy)
    {
        // The facing need not be of unit length, so it is measured and divided out. Under 0.0001
        // it counts as no facing.
        float depth = (float)Math.Sqrt(players.Facing.X * players.Facing.X + players.Facing.Y * players.Facing.Y);
        // Turning the facing a quarter turn, (x, y) to (y, -x), gives the player's right. With no
        // facing, +X is taken as right.
        Spot toRight = depth > 0.0001f ? new Spot(players.Facing.Y / depth, -players.Facing.X / depth) : new Spot(1f, 0f);
        // This is how far the enemy's middle lies to the player's right of the player's middle.
        // Any offset along the facing is dropped.
        float across = (enemy.Middle.X - players.Middle.X) * toRight.X + (enemy.Middle.Y - players.Middle.Y) * toRight.Y;

        // Each overhang is the enemy's end minus the player's end, counted outward. With the
        // player 100 wide and the enemy 80 wide and 20 to the right, left is -(20 - 40) - 50 = -30
        // and right is (20 + 40) - 50 = 10.
        return (-(across - enemy.Width / 2f) - players.Width / 2f, (across + enemy.Width / 2f) - (players.Width / 2f));
    }

    /// <summary>
    /// Whether the player and this ally would fight together as easily as the player would with his own men.
    /// </summary>
    public static bool HasTheSameMind(bool underOneMind, int tactics) => underOneMind;

    /// <summary>
    /// Whether an ally would not be finished if it fought this battle alone: it has men, and they do not merely defend
    /// against that many enemies.
    /// </summary>
    public static bool CouldFightAlone(int men, int enemyMen)
        => men > 0 && !StandOrFight.Defends(men, enemyMen);

    /// <summary>
    /// Whether the war this side fights is this team's own: its war leader is one of the team's heroes, or owns one of the
    /// team's realms.
    /// </summary>
    public static bool IsTheirWar(RequestSide side, IEnumerable<RealmSlice> team)
    {
        IReadOnlyList<RequestCk3Realm> realms = side?.Ck3?.Realms;
        if (side?.Ck3?.WarLeader is { } leader && team is not null)
        {
            // && binds tighter than ||, so the index bounds guard only the realm-owner test. A
            // hero match alone settles it.
            return team.Any(slice =>
                slice.Heroes.Any(hero => hero.Ck3Handle == leader)
                || slice.RealmIndex is { } index && index >= 0 && index < realms.Count
                && realms[index].OwnerHandle == leader);
        }

        // With no named war leader or no team, the war is never theirs.
        return false;
    }

    /// <summary>
    /// The tactics of the team's commander: the best among its commanders, falling back to the general chosen from all its
    /// heroes, and then to the stand-in.
    /// </summary>
    public static int TacticsOf(IEnumerable<RealmSlice> team, int? multiplier, int? standIn)
    {
        // A null team is taken as empty, and only heroes whose role commands are counted.
        List<RequestHero> commanders = (team ?? []).SelectMany(slice => slice.Heroes).Where(hero => HeroRoles.Commands(hero.Role)).ToList();
        if (commanders.Count != 0)
        {
            // A commander whose tactics cannot be worked out counts as 0 rather than dropping out.
            return commanders.Max(hero => CommanderTactics.For(hero.Martial, multiplier) ?? 0);
        }

        return CommanderTactics.For(GeneralChoice.Lead((team ?? []).SelectMany(slice => slice.Heroes))?.Martial, multiplier) ?? standIn ?? 0;
    }

    /// <summary>
    /// Whether this side's war is the player's, from its war leader against the player. Unknown when either is not named.
    /// </summary>
    public static bool? IsPlayersWar(int? sideWarLeader, int? player)
        => sideWarLeader is { } a && player is { } b ? a == b : null;

    /// <summary>Whether this side's war is the player's, from its war leader against the player on it.</summary>
    public static bool? IsPlayersWar(RequestSide side)
        => IsPlayersWar(side?.Ck3?.WarLeader, PlayerOf(side));

    /// <summary>
    /// The player's handle on this side: the hero marked as the player, or else the owner of the realm the side names as the
    /// player's.
    /// </summary>
    public static int? PlayerOf(RequestSide side)
    {
        // A hero flagged as the player wins over the realm path, and null heroes are passed over.
        if (side?.Heroes.FirstOrDefault(hero => hero?.IsPlayer == true)?.Ck3Handle is { } member)
        {
            return member;
        }

        // The named realm index is used only when it lands inside the realm list and the entry
        // there is not null.
        if (side?.PlayerRealmIndex is { } index
            && side.Ck3?.Realms is { } realms
            && index >= 0 && index < realms.Count
            && realms[index] is { } realm)
        {
            return realm.OwnerHandle;
        }

        return null;
    }

    /// <summary>Whether this combined band is too hurt to hold its ground but worth the pull-back.</summary>
    public static bool IsBadlyHurt(AllyGroup group)
        => group is not null && IsBadlyHurt(group.Men, group.PeakMen);

    /// <summary>The same test on plain figures: the peak was big enough, and what is left is at or under the hurt share of it.</summary>
    public static bool IsBadlyHurt(int men, int peakMen)
        => peakMen >= SmallestToPullBack && men <= peakMen * HurtShare;

    /// <summary>
    /// Whether these champions go in with their foot: only when the ally's step is a charge.
    /// </summary>
    public static bool ChampionsGoInWithTheirFoot(AllyStep step)
        => step == AllyStep.Charge;

    /// <summary>
    /// Whether a band's opening role counts as foot the champions may keep with.
    /// </summary>
    public static bool IsTheirFoot(OpeningRole role)
        => role is OpeningRole.Pikes or OpeningRole.Levies;

    /// <summary>
    /// What to tell the champions as a charge stands.
    /// </summary>
    /// <remarks>
    /// They charge when an enemy has reached them, when they have no foot left, or when their foot is already in the fight.
    /// Otherwise they keep with their foot: with the band <paramref name="keptWith"/> names when it is among them, else with
    /// the largest.
    /// </remarks>
    public static ChampionsCall ChampionsOfACharge(IReadOnlyDictionary<int, OpeningRole>? roles, IReadOnlyList<AllyGroup>? groups, int? keptWith = null)
    {
        // Without roles or bands there is no call to make, and null is returned rather than an
        // order.
        if (roles is null || groups is null)
        {
            return null;
        }

        // Only the first band holding Knights with men left is taken as the champions. A band of
        // zero men counts as gone.
        AllyGroup own = groups.FirstOrDefault(group => group.Men > 0 && roles.TryGetValue(group.Slot, out OpeningRole role) && role == OpeningRole.Knights);
        if (own is null)
        {
            return null;
        }

        // Being reached outranks every later test, so engaged champions charge even with their
        // foot still waiting.
        if (own.Engaged)
        {
            return new(own.Slot, ChampionsMove.Charge, null, "an enemy has reached them");
        }

        // Foot with no men left is dropped here, so a wiped-out band never becomes the one to wait
        // on.
        List<AllyGroup> foot = groups.Where(group => group.Men > 0 && roles.TryGetValue(group.Slot, out OpeningRole role) && IsTheirFoot(role)).ToList();
        if (foot.Count == 0)
        {
            return new(own.Slot, ChampionsMove.Charge, null, "they have no foot left to keep with");
        }

        if (foot.Any(group => group.Engaged))
        {
            return new(own.Slot, ChampionsMove.Charge, null, "their foot is in the fight");
        }

        // The band kept with before is held while it is still living foot, so the champions do not
        // switch. Otherwise the largest is taken, with ties going to the lowest slot: 40 men in
        // slots 3 and 1 and 25 in slot 5 gives slot 1.
        AllyGroup wait = foot.FirstOrDefault(group => group.Slot == keptWith) ?? foot.OrderByDescending(group => group.Men).ThenBy(group => group.Slot).First();
        return new(own.Slot, ChampionsMove.KeepWithTheirFoot, wait.Slot, "their foot has not reached the enemy yet");
    }
}
