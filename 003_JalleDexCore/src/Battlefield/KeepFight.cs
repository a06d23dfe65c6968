/*
 * Decides whether a siege that the attackers won on the walls goes on into the keep, picks who
 * fights there, and folds the keep's result back into the walls result. Follows checks the request
 * with CanFollow and then the walls result, and names the defending leader, the player's body and
 * a stormer in a KeepVerdict. Muster turns that verdict and per-id troop data into ordered
 * KeepPick lists for each side. Merge combines the two BattleResults once the keep is fought. The
 * smaller helpers take plain values and answer questions such as opening area, wave size and
 * command group, and nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

public static class KeepFight
{
    /// <summary>
    /// Places for the defenders in the keep before the guard adds its extra places; Muster's room
    /// of 27 is this value, and Fill caps defending heroes at it.
    /// </summary>
    public const int MostDefenders = 27;

    /// <summary>
    /// Cap on ranged men among the defenders' troop picks; named heroes do not count against it.
    /// </summary>
    public const int MostDefenderArchers = 19;

    /// <summary>
    /// Attackers allowed inside at once before the guard's extra places; Muster reports it as the
    /// "at most ... in at once" figure rather than limiting the attacker list.
    /// </summary>
    public const int MostAttackers = 19;

    /// <summary>
    /// Extra places a side gets when a guard body with any men left joins it.
    /// </summary>
    public const int GuardPlaces = 10;

    public const float AttackersPerDefender = 0.7f;

    public const float AreaLostRatio = 3f;

    /// <summary>
    /// Largest number of attackers NextWave sends in at once.
    /// </summary>
    public const int WaveMen = 5;

    /// <summary>
    /// Command group numbers returned by CommandGroup; the guard group takes precedence over player
    /// and named, and those take precedence over archer and foot.
    /// </summary>
    public const int FootGroup = 0;

    public const int ArcherGroup = 1;

    public const int NamedGroup = 2;

    public const int GuardGroup = 3;

    /// <summary>
    /// Rank given to guard bodies, which Fill sorts first; formations take rank 1 and levies rank
    /// 2.
    /// </summary>
    private const int GuardRank = 0;

    /// <summary>
    /// Returns the first non-null hero whose role commands, or null when the side is null or has no
    /// such hero.
    /// </summary>
    public static RequestHero? LeaderOf(RequestSide? defenders)
    {
        if (defenders == null)
        {
            return null;
        }

        return defenders.Heroes.FirstOrDefault((RequestHero h) => h != null && HeroRoles.Commands(h.Role));
    }

    /// <summary>
    /// Null when the request, its sides, or any side flagged as the player's is missing; if several
    /// sides are flagged, the first one wins.
    /// </summary>
    public static SideRole? PlayerSideOf(BattleRequest? request)
    {
        RequestSide? playerSide = request?.Sides?.FirstOrDefault((RequestSide s) => s != null && s.IsPlayerSide);
        if (playerSide == null)
        {
            return null;
        }

        return playerSide.Role;
    }

    /// <summary>
    /// Checks the preconditions in a fixed order and reports the first that fails in why, so the
    /// message always names the earliest problem. leader is set only once every earlier check has
    /// passed, and the positive why names the leader, the keep scene and whether the player storms
    /// or holds.
    /// </summary>
    public static bool CanFollow(BattleRequest? request, out RequestHero? leader, out string why)
    {
        leader = null;
        if (request == null || request.Engagement != EngagementKind.Siege)
        {
            why = "not a siege";
            return false;
        }

        RequestSide? defenders = (request.Sides ?? Array.Empty<RequestSide>()).FirstOrDefault((RequestSide s) => s.Role == SideRole.Defender);
        if (defenders == null)
        {
            why = "nobody holds the walls";
            return false;
        }

        SideRole? playerSide = PlayerSideOf(request);
        if (!playerSide.HasValue)
        {
            why = "you fight on neither side of the walls";
            return false;
        }

        if (string.IsNullOrWhiteSpace(request.Scene?.KeepSceneId))
        {
            why = "this castle has no keep to fight in";
            return false;
        }

        leader = LeaderOf(defenders);
        if (leader == null)
        {
            why = "nobody commands the walls: the holder is not at home";
            return false;
        }

        why = leader.Name + " commands the walls, the keep is " + request.Scene.KeepSceneId + ", and you " + ((playerSide == SideRole.Attacker) ? "storm them" : "hold them");
        return true;
    }

    /// <summary>
    /// The outer gate must be explicitly open, while an unknown inner gate counts as open: (true,
    /// null) gives true, and (true, false) and (null, true) give false.
    /// </summary>
    public static bool GatesDown(bool? outerOpen, bool? innerOpen)
    {
        if (outerOpen == true)
        {
            return innerOpen != false;
        }

        return false;
    }

    /// <summary>
    /// Only defenders go to the keep, and among them only named characters or ids that
    /// KingsGuardPlan treats as guard.
    /// </summary>
    public static bool MakesForTheKeep(bool holdsTheWalls, bool isNamed, string? characterId)
    {
        if (holdsTheWalls)
        {
            if (!isNamed)
            {
                return KingsGuardPlan.IsGuardId(characterId);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// True only for a defender whose id matches guardOf exactly under ordinal comparison; a null
    /// guardOf never matches.
    /// </summary>
    public static bool GoesWithYou(bool holdsTheWalls, string? characterId, string? guardOf)
    {
        if (holdsTheWalls && guardOf != null)
        {
            return string.Equals(characterId, guardOf, StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// Named characters and guard ids stand at the back, which puts them in the last area in
    /// OpeningArea.
    /// </summary>
    public static bool StandsAtTheBack(bool isNamed, string? characterId)
    {
        if (!isNamed)
        {
            return KingsGuardPlan.IsGuardId(characterId);
        }

        return true;
    }

    /// <summary>
    /// Back-standers always start in the deepest area, areas - 1, and everyone else rotates by
    /// turn. With 3 areas, turn 7 gives area 1, and a back-stander gets area 2.
    /// </summary>
    public static int OpeningArea(bool isNamed, string? characterId, int turn, int areas)
    {
        if (areas <= 0)
        {
            throw new ArgumentOutOfRangeException("areas", areas, "a keep has at least one area");
        }

        if (turn < 0)
        {
            throw new ArgumentOutOfRangeException("turn", turn, "a turn counts from 0");
        }

        if (!StandsAtTheBack(isNamed, characterId))
        {
            return turn % areas;
        }

        return areas - 1;
    }

    /// <summary>
    /// Holds the next wave until at least 5 have fallen or the keep is empty, then tops up toward
    /// atOnce by at most 5. With fallen 5 and atOnce 19, 16 inside sends 3, 12 inside sends 5, and
    /// none left sends 0.
    /// </summary>
    public static int NextWave(int fallen, int inside, int atOnce, bool anyLeft)
    {
        if (!anyLeft || (fallen < 5 && inside > 0))
        {
            return 0;
        }

        // A negative inside count is treated as empty, and an atOnce below inside gives 0 rather
        // than a negative wave.
        return Math.Max(0, Math.Min(5, atOnce - Math.Max(0, inside)));
    }

    /// <summary>
    /// Beaten only when nobody is inside and no reserve remains; zero inside with men still waiting
    /// is not a defeat.
    /// </summary>
    public static bool StormersBeaten(int inside, bool anyLeft)
    {
        if (inside <= 0)
        {
            return !anyLeft;
        }

        return false;
    }

    /// <summary>
    /// The order of tests sets precedence: a guard id is group 3 even when it is the player or
    /// named, and the archer flag matters only for plain troops.
    /// </summary>
    public static int CommandGroup(bool isPlayer, bool isNamed, string? characterId, bool isArcher)
    {
        if (KingsGuardPlan.IsGuardId(characterId))
        {
            return 3;
        }

        if (isPlayer || isNamed)
        {
            return 2;
        }

        return isArcher ? 1 : 0;
    }

    /// <summary>
    /// Any role other than Defender, not just Attacker, gets the attack warning.
    /// </summary>
    public static string WarningFor(SideRole playerSide)
    {
        if (playerSide != SideRole.Defender)
        {
            return "Prepare to attack the keep!";
        }

        return "Prepare to defend the keep!";
    }

    /// <summary>
    /// A null or NaN share means full health; otherwise the share is clamped to 0.01..1, so 0
    /// becomes 0.01 and 1.4 becomes 1.
    /// </summary>
    public static float HealthIntoTheKeep(float? shareOnTheWalls)
    {
        if (shareOnTheWalls.HasValue)
        {
            float share = shareOnTheWalls.GetValueOrDefault();
            if (!float.IsNaN(share))
            {
                return Math.Max(0.01f, Math.Min(1f, share));
            }
        }

        return 1f;
    }

    /// <summary>
    /// Builds the verdict in steps, and each step may end it: CanFollow's preconditions, an
    /// attacker win on the walls, a known and unhurt fate for the defending leader, then a standing
    /// body for the player. The reason text depends on whether that body is the player hero, the
    /// player's walls body or the best champion.
    /// </summary>
    public static KeepVerdict Follows(BattleRequest request, BattleResult walls)
    {
        if (request == null)
        {
            throw new ArgumentNullException("request");
        }

        if (walls == null)
        {
            throw new ArgumentNullException("walls");
        }

        if (!CanFollow(request, out RequestHero? leader, out string why))
        {
            return KeepVerdict.No(why);
        }

        // Draws and unfinished fights are refused as well as defender wins; only the message
        // differs.
        if (walls.Outcome != BattleOutcome.AttackerVictory)
        {
            return KeepVerdict.No((walls.Outcome == BattleOutcome.DefenderVictory) ? "the walls held" : "the walls were not taken: the fight ended before it was decided");
        }

        ResultSide? defendersResult = (walls.Sides ?? Array.Empty<ResultSide>()).FirstOrDefault((ResultSide s) => s.Role == SideRole.Defender);
        ResultHero? leaderResult = defendersResult?.Heroes.FirstOrDefault((ResultHero h) => h.Id == leader!.Id);
        // A leader missing from the walls result is treated like an unknown state.
        if (leaderResult == null || leaderResult.State == HeroState.Unknown)
        {
            return KeepVerdict.No("what became of " + leader!.Name + " on the walls is not known");
        }

        if (leaderResult.State == HeroState.Wounded || leaderResult.State == HeroState.Dead)
        {
            return KeepVerdict.No(leader!.Name + " fell before he reached the keep");
        }

        // PlayerSideOf cannot be null here, because CanFollow returned true only after it found a
        // player side.
        SideRole side = PlayerSideOf(request).Value;
        RequestSide playerSide = request.Sides.First((RequestSide s) => s.Role == side);
        ResultSide? playerResult = walls.Sides?.FirstOrDefault((ResultSide s) => s.Role == side);
        RequestHero? body = BodyFor(playerSide, playerResult);
        if (body == null)
        {
            return KeepVerdict.No((side == SideRole.Attacker) ? "nobody of yours is still standing to storm it" : "nobody of yours is still standing to hold it");
        }

        RequestHero? player = playerSide.Heroes.FirstOrDefault((RequestHero h) => h != null && h.IsPlayer == true);
        RequestHero? wallsBody = PlayerBody.On(playerSide);
        string verb = ((side == SideRole.Attacker) ? "storm" : "hold");
        string how = ((player != null && player.Id == body.Id) ? ("you " + verb + " it") : ((wallsBody != null && wallsBody.Id == body.Id) ? ("you " + verb + " it as " + body.Name + ", as you fought the walls") : ("you " + verb + " it as " + body.Name + ", your best champion still standing")));
        // When the player storms, the player's own body is also the stormer passed to the verdict.
        if (side == SideRole.Attacker)
        {
            return new KeepVerdict(true, leader!.Name + " took to the keep, and " + how, leader, body, SideRole.Attacker, body);
        }

        RequestSide attackers = request.Sides.First((RequestSide s) => s.Role == SideRole.Attacker);
        ResultSide? attackersResult = walls.Sides?.FirstOrDefault((ResultSide s) => s.Role == SideRole.Attacker);
        // When the player holds, the stormer comes from the attackers' own standing heroes and may
        // be null, which changes only the text.
        RequestHero? stormer = StormerFor(attackers, attackersResult);
        return new KeepVerdict(true, ((player != null && player.Id == leader!.Id) ? "you took" : (leader!.Name + " took")) + " to the keep, and " + how + ((stormer != null) ? ("; " + stormer.Name + " leads the besiegers in") : "; the besiegers storm it under nobody"), leader, body, SideRole.Defender, stormer);
    }

    /// <summary>
    /// Without a following verdict it returns empty lists with the default rooms. Defenders are
    /// ordered leader first, then the player's body if the player defends, then by prowess, and are
    /// cut to the keep's places. Attackers are all listed, limited to the storming realm when the
    /// player attacks, since their room counts how many fight at once rather than capping the list.
    /// </summary>
    public static KeepMuster Muster(BattleRequest request, BattleResult walls, KeepVerdict verdict, IReadOnlyDictionary<string, KeepTroop>? troops)
    {
        if (request == null)
        {
            throw new ArgumentNullException("request");
        }

        if (walls == null)
        {
            throw new ArgumentNullException("walls");
        }

        if (verdict == null || !verdict.Follows)
        {
            return new KeepMuster(Array.Empty<KeepPick>(), Array.Empty<KeepPick>(), "no keep fight", 27, 19);
        }

        // A null troop map is treated as empty, which drops every guard body and leaves formations
        // at level 0 and not ranged.
        troops = troops ?? new Dictionary<string, KeepTroop>();
        RequestSide defenders = request.Sides.First((RequestSide s) => s.Role == SideRole.Defender);
        RequestSide attackers = request.Sides.First((RequestSide s) => s.Role == SideRole.Attacker);
        ResultSide? defendersResult = walls.Sides?.FirstOrDefault((ResultSide s) => s.Role == SideRole.Defender);
        ResultSide? attackersResult = walls.Sides?.FirstOrDefault((ResultSide s) => s.Role == SideRole.Attacker);
        RequestHero? defenderBody = ((verdict.PlayerSide == SideRole.Defender) ? verdict.PlayerBody : null);
        List<RequestHero> defenderHeroes = (from h in Standing(defenders, defendersResult)
            orderby h.Id == verdict.Leader.Id descending, defenderBody != null && h.Id == defenderBody.Id descending, h.Prowess ?? 0 descending
            select h).ToList();
        List<Body> defenderBodies = Bodies(defenders, defendersResult, troops).ToList();
        bool defendersGuarded = Guarded(defenderBodies);
        // With a guard body that has men left, defenders get 27 + 10 = 37 places; without one they
        // get 27.
        int defenderRoom = 27 + (defendersGuarded ? 10 : 0);
        IReadOnlyList<KeepPick> defenderPlan = Fill(defenderHeroes, defenderBodies, 27, defenderRoom, 19);
        int? realm = StormingRealm(attackers, verdict);
        RequestHero? stormer = verdict.Stormer;
        // The stormer is kept even when it comes from another realm; a null realm keeps every
        // standing attacker.
        List<RequestHero> attackerHeroes = (from h in Standing(attackers, attackersResult).Where(delegate(RequestHero h)
            {
                if (stormer != null && h.Id == stormer.Id)
                {
                    return true;
                }

                return !realm.HasValue || h.RealmIndex == realm;
            })
            orderby stormer != null && h.Id == stormer.Id descending, h.Prowess ?? 0 descending
            select h).ToList();
        List<Body> attackerBodies = Bodies(attackers, attackersResult, troops, realm).ToList();
        bool attackersGuarded = Guarded(attackerBodies);
        int attackerRoom = 19 + (attackersGuarded ? 10 : 0);
        // Unbounded caps mean every attacker hero and every man left is picked; attackerRoom
        // appears only in the description and the muster.
        IReadOnlyList<KeepPick> attackerPlan = Fill(attackerHeroes, attackerBodies, int.MaxValue, int.MaxValue, null);
        string reason = "the keep: " + Describe(defenderPlan, defenderRoom, defendersGuarded) + " hold it against " + Describe(attackerPlan, attackerRoom, attackersGuarded, true);
        return new KeepMuster(defenderPlan, attackerPlan, reason, defenderRoom, attackerRoom);
    }

    /// <summary>
    /// Keep results are layered over the walls result side by side, matched by role, and a keep
    /// side with no walls counterpart is added unchanged. Capture chances apply only to the side
    /// that lost the keep, and keep casualty events are renumbered to follow the last walls event.
    /// </summary>
    public static BattleResult Merge(BattleResult walls, BattleResult keep, SideRole playerSide = SideRole.Attacker, int captureChance = 100)
    {
        if (walls == null)
        {
            throw new ArgumentNullException("walls");
        }

        if (keep == null)
        {
            throw new ArgumentNullException("keep");
        }

        IReadOnlyList<ResultSide> wallsSides = walls.Sides ?? Array.Empty<ResultSide>();
        IReadOnlyList<ResultSide> keepSides = keep.Sides ?? Array.Empty<ResultSide>();
        // Highest walls event sequence over all sides, or 0 when there are none; MergeCasualties
        // shifts keep events by it.
        int lastSeq = (from e in wallsSides.SelectMany((ResultSide s) => s.Casualties?.Events ?? Array.Empty<HeroCasualtyEvent>())
            select e.Seq).DefaultIfEmpty(0).Max();
        SideRole? losers = LosersOf(keep.Outcome);
        List<ResultSide> sides = wallsSides.Select((ResultSide side) => MergeSide(side, keepSides.FirstOrDefault((ResultSide k) => k.Role == side.Role), lastSeq, (losers == side.Role) ? new int?(captureChance) : null, walls.BattleId))
            .Concat(keepSides.Where((ResultSide k) => wallsSides.All((ResultSide w) => w.Role != k.Role)))
            .ToList();
        // Identity and schema come from the walls, and completion time and outcome from the keep;
        // champion fates count as decided only if both fights decided them.
        return new BattleResult(walls.Schema, walls.BattleId, keep.CompletedUtc, OutcomeOf(keep.Outcome, playerSide), sides, walls.ChampionFatesDecided && keep.ChampionFatesDecided, null, null, null);
    }

    /// <summary>
    /// A decisive keep outcome passes through, and anything else goes to the player's side, so an
    /// undecided keep with playerSide Defender reads as DefenderVictory.
    /// </summary>
    public static BattleOutcome OutcomeOf(BattleOutcome keep, SideRole playerSide = SideRole.Attacker)
    {
        return keep switch
        {
            BattleOutcome.AttackerVictory => BattleOutcome.AttackerVictory, 
            BattleOutcome.DefenderVictory => BattleOutcome.DefenderVictory, 
            _ => (playerSide != SideRole.Defender) ? BattleOutcome.AttackerVictory : BattleOutcome.DefenderVictory, 
        };
    }

    /// <summary>
    /// A non-decisive outcome has no losers, which means Merge makes no capture rolls.
    /// </summary>
    private static SideRole? LosersOf(BattleOutcome keep)
    {
        return keep switch
        {
            BattleOutcome.AttackerVictory => SideRole.Defender, 
            BattleOutcome.DefenderVictory => SideRole.Attacker, 
            _ => null, 
        };
    }

    /// <summary>
    /// Prefers the body the player used on the walls if it is still unharmed. Otherwise it takes
    /// the highest-prowess standing hero of the player's realm, where the realm comes from the
    /// side, then the player hero, then the walls body, and any realm is allowed when all three are
    /// null. Null prowess counts as 0, and ties keep list order.
    /// </summary>
    private static RequestHero? BodyFor(RequestSide? side, ResultSide? result)
    {
        if (side == null)
        {
            return null;
        }

        List<RequestHero> standing = Standing(side, result).ToList();
        RequestHero? wallsBody = PlayerBody.On(side);
        if (wallsBody != null && standing.Any((RequestHero h) => h.Id == wallsBody.Id))
        {
            return wallsBody;
        }

        RequestHero? player = side.Heroes.FirstOrDefault((RequestHero h) => h != null && h.IsPlayer == true);
        int? realm = side.PlayerRealmIndex ?? player?.RealmIndex ?? wallsBody?.RealmIndex;
        return standing.Where((RequestHero h) => !realm.HasValue || h.RealmIndex == realm).OrderByDescending((RequestHero h) => h.Prowess ?? 0).FirstOrDefault();
    }

    /// <summary>
    /// Returns the attackers' commander if still unharmed; otherwise the strongest unharmed hero of
    /// the commander's realm, or of any realm when there is no commander.
    /// </summary>
    private static RequestHero? StormerFor(RequestSide attackers, ResultSide? result)
    {
        List<RequestHero> standing = Standing(attackers, result).ToList();
        RequestHero? commander = LeaderOf(attackers);
        if (commander != null && standing.Any((RequestHero h) => h.Id == commander.Id))
        {
            return commander;
        }

        int? realm = commander?.RealmIndex;
        return standing.Where((RequestHero h) => !realm.HasValue || h.RealmIndex == realm).OrderByDescending((RequestHero h) => h.Prowess ?? 0).FirstOrDefault();
    }

    /// <summary>
    /// Only an attacking player restricts the attackers to one realm; a defending player leaves
    /// every attacking realm in.
    /// </summary>
    private static int? StormingRealm(RequestSide attackers, KeepVerdict verdict)
    {
        if (verdict.PlayerSide != SideRole.Attacker)
        {
            return null;
        }

        return attackers.PlayerRealmIndex ?? verdict.PlayerBody?.RealmIndex;
    }

    /// <summary>
    /// Only heroes reported Unharmed stand; a hero absent from the result, or a null result, counts
    /// as not standing, so with no result nobody stands.
    /// </summary>
    private static IEnumerable<RequestHero> Standing(RequestSide side, ResultSide? result)
    {
        return side.Heroes.Where((RequestHero h) => h != null && (result?.Heroes.FirstOrDefault((ResultHero r) => r.Id == h.Id))?.State == HeroState.Unharmed);
    }

    private static bool Guarded(IEnumerable<Body> bodies)
    {
        return bodies.Any((Body b) => b.IsGuard && b.Survivors + b.Reserve > 0);
    }

    /// <summary>
    /// Lazily yields guard bodies for each realm first, then formations, with Order counting across
    /// both so it records input position for Fill's last tie-break. A guard is skipped when its
    /// realm has no KingsGuard, falls outside the realm filter, or has no entry in troops. With a
    /// realm filter, formations without Ck3 data are left out.
    /// </summary>
    private static IEnumerable<Body> Bodies(RequestSide side, ResultSide? result, IReadOnlyDictionary<string, KeepTroop> troops, int? realm = null)
    {
        int order = 0;
        IReadOnlyList<RequestCk3Realm> realms = side.Ck3?.Realms ?? Array.Empty<RequestCk3Realm>();
        for (int realmIndex = 0; realmIndex < realms.Count; realmIndex++)
        {
            RequestKingsGuard? guard = realms[realmIndex]?.KingsGuard;
            if (guard == null || (realm.HasValue && realmIndex != realm))
            {
                continue;
            }

            string characterId = KingsGuardPlan.CharacterId(side.Role, realmIndex);
            if (!troops.TryGetValue(characterId, out KeepTroop guardTroop))
            {
                continue;
            }

            var (survivors, reserve) = Left(result, characterId, guard.Men);
            yield return new Body(characterId, 0, guardTroop.Level, guardTroop.IsRanged, survivors, reserve, order++);
        }

        foreach (RequestFormation formation in side.Formations)
        {
            if (realm.HasValue && (formation.Ck3 == null || formation.Ck3.RealmIndex != realm))
            {
                continue;
            }

            var (survivors, reserve) = Left(result, formation.Id, formation.Count);
            troops.TryGetValue(formation.Id, out KeepTroop? troop);
            // Levies get rank 2 and every other formation rank 1, so Fill takes levies after other
            // formations regardless of level.
            yield return new Body(formation.Id, (formation.Ck3 == null || formation.Ck3.Kind != TroopSourceKind.Levies) ? 1 : 2, troop?.Level ?? 0, troop?.IsRanged ?? false, survivors, reserve, order++);
        }
    }

    /// <summary>
    /// Returns the men still standing from the walls and the men never sent onto them, both floored
    /// at 0. A formation of 40 with 30 deployed and 12 survivors gives (12, 10); with no walls
    /// record it gives (0, 40).
    /// </summary>
    private static (int Survivors, int Deployed) Left(ResultSide? result, string id, int sent)
    {
        ResultTroop? troop = result?.Troops.FirstOrDefault((ResultTroop t) => t.TroopId == id);
        return (Math.Max(0, troop?.Survivors ?? 0), Math.Max(0, sent - (troop?.Deployed ?? 0)));
    }

    /// <summary>
    /// Heroes go in first, each as one man from the walls, up to the smaller of heroRoom and most.
    /// Bodies then fill the remaining room by rank, then level descending, then input order, taking
    /// survivors before reserve, and ranged bodies are also held to the archer cap. With most 37, 3
    /// heroes leave 34; a guard of 10 takes 10; a ranged body of 30 takes 19 under a cap of 19; the
    /// last 5 places go only to non-ranged bodies, since later ranged ones get 0 and are skipped.
    /// </summary>
    private static IReadOnlyList<KeepPick> Fill(IReadOnlyList<RequestHero> heroes, IEnumerable<Body> bodies, int heroRoom, int most, int? mostArchers)
    {
        List<KeepPick> picks = new List<KeepPick>();
        foreach (RequestHero hero in heroes.Take(Math.Min(heroRoom, most)))
        {
            picks.Add(new KeepPick(hero.Id, true, 1, 1, 0, false));
        }

        int room = most - picks.Count;
        int archerRoom = mostArchers ?? int.MaxValue;
        foreach (Body body in bodies.OrderBy((Body b) => b.Rank).ThenByDescending((Body b) => b.Level).ThenBy((Body b) => b.Order))
        {
            if (room <= 0)
            {
                break;
            }

            int men = Math.Min(room, body.Survivors + body.Reserve);
            if (body.IsRanged)
            {
                men = Math.Min(men, archerRoom);
            }

            if (men > 0)
            {
                int fromWalls = Math.Min(men, body.Survivors);
                picks.Add(new KeepPick(body.Id, false, men, fromWalls, men - fromWalls, body.IsRanged));
                room -= men;
                if (body.IsRanged)
                {
                    archerRoom -= men;
                }
            }
        }

        return picks;
    }

    /// <summary>
    /// Counts named picks, troop men, archers and reserve men over all picks, and ends with either
    /// the at-once limit or the number of places. Example: "3 named and 34 men (19 archers), 5 of
    /// them held back from the walls, of 37 places, the guard's 10 among them".
    /// </summary>
    private static string Describe(IReadOnlyList<KeepPick> picks, int most, bool guarded, bool atOnce = false)
    {
        int named = picks.Count((KeepPick p) => p.IsHero);
        int men = picks.Where((KeepPick p) => !p.IsHero).Sum((KeepPick p) => p.Men);
        int archers = picks.Where((KeepPick p) => !p.IsHero && p.IsRanged).Sum((KeepPick p) => p.Men);
        int heldBack = picks.Sum((KeepPick p) => p.FromReserve);
        return $"{named} named and {men.ToString(CultureInfo.InvariantCulture)} men" + ((archers > 0) ? (" (" + archers.ToString(CultureInfo.InvariantCulture) + " archers)") : string.Empty) + ((heldBack > 0) ? (", " + heldBack.ToString(CultureInfo.InvariantCulture) + " of them held back from the walls") : string.Empty) + (atOnce ? (", at most " + most.ToString(CultureInfo.InvariantCulture) + " in at once") : (", of " + most.ToString(CultureInfo.InvariantCulture) + " places")) + (guarded ? $", the guard's {10} among them" : string.Empty);
    }

    /// <summary>
    /// A side missing from the keep is returned as it fought on the walls. Troops and heroes
    /// matched by id take the keep's figures merged with the walls', keep-only entries are added
    /// only if they deployed, and speeches stay from the walls.
    /// </summary>
    private static ResultSide MergeSide(ResultSide walls, ResultSide? keep, int lastSeq, int? captureChance, string battleId)
    {
        if (keep == null)
        {
            return walls;
        }

        List<ResultTroop> troops = walls.Troops.Select((ResultTroop w) => MergeTroop(w, keep.Troops.FirstOrDefault((ResultTroop k) => k.TroopId == w.TroopId))).Concat(keep.Troops.Where((ResultTroop k) => k.Deployed > 0 && walls.Troops.All((ResultTroop w) => w.TroopId != k.TroopId))).ToList();
        List<ResultHero> heroes = walls.Heroes.Select(delegate(ResultHero w)
            {
                ResultHero? keepHero = keep.Heroes.FirstOrDefault((ResultHero k) => k.Id == w.Id);
                // A hero who did not fight in the keep keeps the walls record, including its
                // state, and is never put through capture.
                if (keepHero == null || keepHero.Deployed == false)
                {
                    return w;
                }

                // The keep record replaces the walls one, so state comes from the keep while kills
                // from both fights are added.
                return Taken(keepHero with
                {
                    Kills = Sum(w.Kills, keepHero.Kills)
                }, captureChance, battleId);
            }).Concat(keep.Heroes.Where((ResultHero k) => k.Deployed != false && walls.Heroes.All((ResultHero w) => w.Id != k.Id)).Select((ResultHero k) => Taken(k, captureChance, battleId))).ToList();
        return new ResultSide(walls.Role, troops, heroes, MergeCasualties(walls.Casualties, keep.Casualties, lastSeq), walls.Speeches);
    }

    /// <summary>
    /// Capture is decided only for wounded heroes on the losing side; KeepCapture.Taken gets the
    /// battle id, the hero id and the chance.
    /// </summary>
    private static ResultHero Taken(ResultHero hero, int? captureChance, string battleId)
    {
        if (captureChance.HasValue && hero.State == HeroState.Wounded)
        {
            return hero with
            {
                Captured = KeepCapture.Taken(battleId, hero.Id, captureChance.Value)
            };
        }

        return hero;
    }

    /// <summary>
    /// Keep men are drawn first from walls survivors who had not routed, then from routed men who
    /// rally, and anything beyond the walls survivors is fresh reserve added to deployed. Example:
    /// walls 30 deployed, 12 survivors, 4 routed, 15 killed, 3 wounded; keep 20 deployed, 6 killed,
    /// 2 wounded, 1 routed. This gives steady 8, rallied 4 and fresh 8, so deployed 38, killed 21,
    /// wounded 5, survivors 12 and routed 1.
    /// </summary>
    private static ResultTroop MergeTroop(ResultTroop walls, ResultTroop? keep)
    {
        if (keep == null || keep.Deployed <= 0)
        {
            return walls;
        }

        int steady = Math.Max(0, walls.Survivors - walls.Routed);
        int rallied = Math.Min(walls.Routed, Math.Max(0, keep.Deployed - steady));
        int fresh = Math.Max(0, keep.Deployed - walls.Survivors);
        int deployed = walls.Deployed + fresh;
        int killed = walls.Killed + keep.Killed;
        int wounded = walls.Wounded + keep.Wounded;
        int survivors = Math.Max(0, deployed - killed - wounded);
        // Routed men who rallied no longer count as routed, and routed can never exceed survivors.
        int routed = Math.Min(survivors, Math.Max(0, walls.Routed - rallied + keep.Routed));
        return new ResultTroop(walls.TroopId, deployed, survivors, killed, wounded, routed);
    }

    /// <summary>
    /// Returns null only when neither fight has casualty data, and each list stays null unless at
    /// least one fight has it.
    /// </summary>
    private static ResultCasualties? MergeCasualties(ResultCasualties? walls, ResultCasualties? keep, int lastSeq)
    {
        if (walls == null && keep == null)
        {
            return null;
        }

        IReadOnlyList<FatalAttribution>? fatal = null;
        if (walls?.Fatal != null || keep?.Fatal != null)
        {
            // Kills of the same victim by the same killer are summed into one entry and sorted by
            // victim, then killer, in ordinal order, with a null killer sorting as empty.
            fatal = (from f in (walls?.Fatal ?? Array.Empty<FatalAttribution>()).Concat(keep?.Fatal ?? Array.Empty<FatalAttribution>())
                    group f by (f.KillerId, f.VictimId) into g
                    select new FatalAttribution(g.Key.KillerId, g.Key.VictimId, g.Sum((FatalAttribution f) => f.Count))).OrderBy((FatalAttribution f) => f.VictimId, StringComparer.Ordinal).ThenBy((FatalAttribution f) => f.KillerId ?? string.Empty, StringComparer.Ordinal).ToList();
        }

        IReadOnlyList<HeroCasualtyEvent>? events = null;
        if (walls?.Events != null || keep?.Events != null)
        {
            // Keep events are shifted past the walls events so sequences do not collide: with a
            // last walls sequence of 14, keep event 1 becomes 15.
            events = (from e in (walls?.Events ?? Array.Empty<HeroCasualtyEvent>()).Concat((keep?.Events ?? Array.Empty<HeroCasualtyEvent>()).Select((HeroCasualtyEvent e) => e with
                    {
                        Seq = e.Seq + lastSeq
                    }))
                    orderby e.Seq
                    select e).ToList();
        }

        return new ResultCasualties(fatal, events);
    }

    /// <summary>
    /// Null only if both are null; a single missing value counts as 0, so null and 3 give 3.
    /// </summary>
    private static int? Sum(int? a, int? b)
    {
        if (a.HasValue || b.HasValue)
        {
            return a.GetValueOrDefault() + b.GetValueOrDefault();
        }

        return null;
    }

    /// <summary>
    /// Rank orders bodies in Fill and Order preserves input position; Survivors and Reserve are the
    /// men left from the walls and the men never sent.
    /// </summary>
    private sealed record Body(string Id, int Rank, int Level, bool IsRanged, int Survivors, int Reserve, int Order)
    {
        public bool IsGuard => Rank == GuardRank;
    }
}
