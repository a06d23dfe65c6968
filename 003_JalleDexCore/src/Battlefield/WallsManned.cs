/*
 * Decides whether siege defenders man the walls, and gives archer groups wall posts nearest the
 * attackers. It also spreads regiments evenly over siege lanes and counts the men that must change
 * lane. It holds elephant constants, with helpers for harness choice, grouping, arrow damage,
 * speed and charge force. It decides whether an army forms up against a coming wave by comparing
 * strengths. Every member is static, and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// A lower FromTheAttackers value means the post is nearer the attackers, so it is manned first;
/// Side groups posts into walls.
/// </summary>
public sealed record WallPost(int Id, int Side, double FromTheAttackers);

/// <summary>
/// Whether the defenders of a siege hold the walls, and which wall post each archer group takes.
/// </summary>
public static class WallsManned
{
    /// <summary>
    /// A negative attackersInside counts the same as zero.
    /// </summary>
    public static bool Approach(bool outerGateStands, bool anyLaneOpen, int attackersInside) =>
        outerGateStands && !anyLaneOpen && attackersInside <= 0;

    public static bool DeploysOnTheWalls(bool siege, bool holdsTheWalls, bool jalleDexAi, bool v3) =>
        siege && holdsTheWalls && jalleDexAi && v3;

    /// <summary>
    /// gameSaysReady overrides every other flag, and a non-defender is otherwise never ready; when
    /// deploying, the wall deployment and a known ready place decide, and otherwise the approach
    /// holds unless the presentation is held.
    /// </summary>
    public static bool HoldsTheWall(bool gameSaysReady, bool defender, bool deploying, bool approach, bool presentationHeld, bool deploysOnTheWalls, bool readyPlaceKnown)
    {
        if (gameSaysReady)
        {
            return true;
        }
        if (!defender)
        {
            return false;
        }
        return deploying
            ? deploysOnTheWalls && readyPlaceKnown
            : approach && !presentationHeld;
    }

    /// <summary>
    /// Takes the posts nearest the attackers on each wall in turns, keeps every group that already
    /// stands on one of them, then gives the rest the closest free post.
    /// </summary>
    public static IReadOnlyDictionary<int, int> SpreadTheArchers(IReadOnlyList<WallPost> posts, IReadOnlyList<int> groups, IReadOnlyDictionary<int, int> current, Func<int, int, double> distance)
    {
        if (distance == null)
        {
            throw new ArgumentNullException(nameof(distance));
        }
        posts ??= Array.Empty<WallPost>();
        groups ??= Array.Empty<int>();

        // Walls are visited in ascending Side order, each sorted nearest first, with ties broken
        // by post Id.
        var walls = posts
            .GroupBy(p => p.Side)
            .OrderBy(w => w.Key)
            .Select(w => w.OrderBy(p => p.FromTheAttackers).ThenBy(p => p.Id).ToList())
            .ToList();

        var manned = new List<int>();
        // Round-robin: round 0 takes the nearest post of every wall, round 1 the second nearest,
        // and so on. For example, walls with 3 and 1 posts and 3 groups yield A0, B0, then A1. No
        // more posts are taken than there are groups.
        for (int round = 0; manned.Count < groups.Count && walls.Any(w => w.Count > round); round++)
        {
            foreach (var wall in walls)
            {
                if (manned.Count < groups.Count && wall.Count > round)
                {
                    manned.Add(wall[round].Id);
                }
            }
        }

        var plan = new Dictionary<int, int>();
        foreach (int group in groups)
        {
            // A group keeps its current post only if that post was chosen and no earlier group in
            // the list already claimed it; a null current dictionary skips this step.
            if (current != null && current.TryGetValue(group, out int post) && manned.Contains(post) && !plan.ContainsValue(post))
            {
                plan[group] = post;
            }
        }

        // Greedy matching: each pass assigns the single closest waiting group and free post, with
        // ties going to the lower group and then the lower post. The loop ends when posts or
        // groups run out, so groups beyond the number of chosen posts are left out of the returned
        // plan.
        while (true)
        {
            var free = manned.Where(p => !plan.ContainsValue(p)).ToList();
            var waiting = groups.Where(g => !plan.ContainsKey(g)).ToList();
            if (free.Count == 0 || waiting.Count == 0)
            {
                break;
            }
            var pick = waiting
                .SelectMany(g => free.Select(p => (Group: g, Post: p)))
                .OrderBy(c => distance(c.Group, c.Post))
                .ThenBy(c => c.Group)
                .ThenBy(c => c.Post)
                .First();
            plan[pick.Group] = pick.Post;
        }
        return plan;
    }
}

/// <summary>
/// Spreads every regiment evenly over the lanes of a siege.
/// </summary>
public static class WallSplit
{
    public sealed record Cell(string Regiment, int Lane, int Count);

    public static bool Applies(bool siege, bool holdsTheWalls) => siege && holdsTheWalls;

    /// <summary>
    /// Returns one cell for every regiment in every lane, zero counts included, in the order
    /// regiments first appear. Each regiment keeps its total number of men.
    /// </summary>
    public static IReadOnlyList<Cell> Plan(int lanes, IReadOnlyList<Cell> asDeployed)
    {
        if (lanes < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(lanes), lanes, "a siege has at least one lane");
        }
        if (asDeployed == null)
        {
            throw new ArgumentNullException(nameof(asDeployed));
        }

        // Duplicate regiment and lane cells are summed; order records first appearance for the
        // output and for tie-breaks.
        var order = new List<string>();
        var standing = new Dictionary<string, int[]>(StringComparer.Ordinal);
        foreach (var cell in asDeployed)
        {
            if (cell is null || string.IsNullOrEmpty(cell.Regiment))
            {
                throw new ArgumentException("every cell names a regiment", nameof(asDeployed));
            }
            if (cell.Lane < 0 || cell.Lane >= lanes)
            {
                throw new ArgumentOutOfRangeException(nameof(asDeployed), cell.Lane, $"lane {cell.Lane} is outside the {lanes} lane(s) laid out");
            }
            if (cell.Count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(asDeployed), cell.Count, $"{cell.Regiment} cannot have {cell.Count} men in lane {cell.Lane}");
            }
            if (!standing.TryGetValue(cell.Regiment, out var men))
            {
                men = new int[lanes];
                standing[cell.Regiment] = men;
                order.Add(cell.Regiment);
            }
            men[cell.Lane] += cell.Count;
        }

        var planned = new Dictionary<string, int[]>(StringComparer.Ordinal);
        var laneTotals = new int[lanes];
        // Larger regiments are planned first, with ties going to the first seen. Each lane gets
        // total / lanes men. The remainder goes to the lanes with the smallest running totals from
        // regiments planned so far, then to lanes where this regiment already stood more, then to
        // the lowest index. Example: row [0,5,2] over 3 lanes with empty totals gives 2 each, and
        // the 1 left goes to lane 1, making [2,3,2].
        foreach (string regiment in order.OrderByDescending(r => standing[r].Sum()).ThenBy(r => order.IndexOf(r)))
        {
            int[] row = standing[regiment];
            int total = row.Sum();
            int each = total / lanes;
            int left = total % lanes;
            int[] split = new int[lanes];
            for (int lane = 0; lane < lanes; lane++)
            {
                split[lane] = each;
            }
            foreach (int lane in Enumerable.Range(0, lanes)
                .OrderBy(l => laneTotals[l])
                .ThenByDescending(l => row[l])
                .ThenBy(l => l)
                .Take(left))
            {
                split[lane]++;
            }
            for (int lane = 0; lane < lanes; lane++)
            {
                laneTotals[lane] += split[lane];
            }
            planned[regiment] = split;
        }

        var cells = new List<Cell>(order.Count * lanes);
        foreach (string regiment in order)
        {
            int[] split = planned[regiment];
            for (int lane = 0; lane < lanes; lane++)
            {
                cells.Add(new Cell(regiment, lane, split[lane]));
            }
        }
        return cells;
    }

    /// <summary>
    /// Counts men who must leave a lane: for each planned cell, how far the deployed count exceeds
    /// it. Pairs absent from planned add nothing. Since Plan keeps totals, this also equals the men
    /// arriving; for [0,5,2] becoming [2,3,2] it is 2.
    /// </summary>
    public static int Moves(IReadOnlyList<Cell> asDeployed, IReadOnlyList<Cell> planned)
    {
        var before = asDeployed
            .GroupBy(c => (c.Regiment, c.Lane))
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Count));
        int moves = 0;
        foreach (var cell in planned)
        {
            before.TryGetValue((cell.Regiment, cell.Lane), out int had);
            if (had > cell.Count)
            {
                moves += had - cell.Count;
            }
        }
        return moves;
    }
}

public static class WarElephants
{
    public const string Animal = "kb_war_elephant";
    public const string PersianHarness = "kb_war_elephant_harness_persian";
    public const string IndianHarness = "kb_war_elephant_harness_indian";
    public const string RoyalHarness = "kb_war_elephant_harness_royal";
    public const int ChargeDamage = 400;
    public const int Speed = 20;
    public const int Maneuver = 20;
    public const int HitPoints = 500;
    public const float Length = 4.4f;
    public const float LooseRankMetres = 5.1f;
    public const float ArrowsAtTheRider = 1.2f;

    /// <summary>
    /// Heritages that get the Indian harness, matched ignoring case after Mount trims the input.
    /// </summary>
    private static readonly HashSet<string> Indian = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "heritage_indo_aryan",
        "heritage_dravidian",
        "heritage_burman",
        "heritage_mon_khmer",
        "heritage_tai",
        "heritage_viet",
        "heritage_austronesian",
        "heritage_tibetan",
        "heritage_qiangic",
        "heritage_chinese",
    };

    public static readonly IReadOnlyList<string> RowKeys = Array.AsReadOnly(new[] { "elephant_cavalry", "war_elephant" });

    public static readonly IReadOnlyList<string> RiderKeys = Array.AsReadOnly(new[] { "heavy_cavalry" });

    /// <summary>
    /// Matches RowKeys ignoring case, unlike Is, which is exact.
    /// </summary>
    public static bool IsRowKey(string key)
    {
        foreach (string rowKey in RowKeys)
        {
            if (string.Equals(rowKey, key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Non-empty mounts count as men, and those exactly equal to Animal count as elephants.
    /// Example: 3 elephants among 6 men form a group, 2 among 5 do not.
    /// </summary>
    public static bool Ride(IEnumerable<string> mounts)
    {
        if (mounts == null)
        {
            throw new ArgumentNullException(nameof(mounts));
        }
        int men = 0;
        int elephants = 0;
        foreach (string mount in mounts)
        {
            if (!string.IsNullOrEmpty(mount))
            {
                men++;
                if (Is(mount))
                {
                    elephants++;
                }
            }
        }
        return AreAGroup(elephants, men);
    }

    /// <summary>
    /// The named regiment, trimmed and matched ignoring case, gets the royal harness regardless of
    /// heritage. Otherwise a listed heritage gets the Indian harness, and anything else, including
    /// null, gets the Persian one.
    /// </summary>
    public static RequestMount Mount(string regiment, string heritage) =>
        new RequestMount(
            Animal,
            string.Equals(regiment?.Trim(), "accolade_maa_elephantiers", StringComparison.OrdinalIgnoreCase)
                ? RoyalHarness
                : heritage != null && Indian.Contains(heritage.Trim())
                    ? IndianHarness
                    : PersianHarness);

    /// <summary>
    /// Only positive damage is scaled, rounding halves away from zero; 10 becomes 12, while zero or
    /// negative damage passes through unchanged.
    /// </summary>
    public static int ArrowDamage(int damage) =>
        damage > 0
            ? (int)Math.Round(damage * (double)ArrowsAtTheRider, MidpointRounding.AwayFromZero)
            : damage;

    public static bool AreAGroup(int elephants, int men) => elephants > 0 && elephants * 2 >= men;

    public static bool Is(string mountItemId) => string.Equals(mountItemId, Animal, StringComparison.Ordinal);

    /// <summary>
    /// Each riding point adds 0.1% to the speed term. Speed 20 with riding 0 gives 0.22 × 22 = 4.84
    /// m/s.
    /// </summary>
    public static float TopSpeed(int speed, int riding) => 0.22f * (1f + (speed + 1) * (1f + riding * 0.001f));

    /// <summary>
    /// The blow grows with the square of speed: at 4.84 m/s and 400 charge damage it is about 93.7.
    /// </summary>
    public static float ChargeBlow(int chargeDamage, float metresPerSecond) =>
        metresPerSecond * metresPerSecond * chargeDamage * 0.01f;
}

public static class WaveDecision
{
    public const int Judges = 10;
    public const int SeesItSooner = 20;
    public const float Winning = 1.1f;
    public const float BeatenAnyway = 0.5f;
    public const float FinishesHim = 1.5f;

    /// <summary>
    /// his is floored at 1 so the ratio never divides by zero. The turning threshold starts at 0.75
    /// for bold plans, 1.0 for careful plans and 0.85 otherwise, null included. It gains 0.05 at
    /// martial 20 or more and loses 0.05 per boldness point. Example: a careful plan with martial
    /// 20 and boldness 1 gives 1.0, so a ratio of 0.9 forms up.
    /// </summary>
    public static bool FormsUpOnThem(ArmyPlanKind? plan, int martial, int boldness, float ours, float coming, float his, out string why)
    {
        if (martial < Judges)
        {
            why = "its commander does not judge it";
            return false;
        }
        float ratio = ours / Math.Max(1f, his);
        if (ratio >= Winning)
        {
            why = "it is winning";
            return false;
        }
        if ((ours + coming) / Math.Max(1f, his) <= BeatenAnyway)
        {
            why = "they would not save it";
            return false;
        }
        float turnsAt = (Bold(plan) ? 0.75f : Careful(plan) ? 1f : 0.85f)
            + (martial >= SeesItSooner ? 0.05f : 0f)
            - 0.05f * boldness;
        why = ratio < turnsAt ? "it is losing, and they turn it" : "it holds its own";
        return ratio < turnsAt;
    }

    /// <summary>
    /// Checks run in order: enough strength, counting reinforcements, to reach 1.5 times all of his
    /// means no re-forming. Then a bold plan or positive boldness presses on while ours alone
    /// matches hisLeft, unless the plan is careful. Since no plan is both bold and careful, that
    /// last exclusion only matters when boldness is positive.
    /// </summary>
    public static bool FormsUpAgain(ArmyPlanKind? plan, int martial, int boldness, float ours, float coming, float hisLeft, float hisToCome, out string why)
    {
        if (martial < Judges)
        {
            why = "its commander does not judge it";
            return false;
        }
        if (ours + coming >= (hisLeft + hisToCome) * FinishesHim)
        {
            why = "it has him, and finishes him";
            return false;
        }
        if ((Bold(plan) || boldness > 0) && !Careful(plan) && ours >= hisLeft)
        {
            why = "it goes on before more of him comes up";
            return false;
        }
        why = "more of him is left than it goes at as it is";
        return true;
    }

    /// <summary>
    /// A null plan is neither bold nor careful, because lifted comparisons with null are false.
    /// </summary>
    private static bool Bold(ArmyPlanKind? plan) =>
        plan == ArmyPlanKind.LineAssault
        || plan == ArmyPlanKind.HorseFirst
        || plan == ArmyPlanKind.Elephants
        || plan == ArmyPlanKind.StrongWing;

    private static bool Careful(ArmyPlanKind? plan) =>
        plan == ArmyPlanKind.ShootThenIn
        || plan == ArmyPlanKind.ArchersBattle
        || plan == ArmyPlanKind.SteadyCentre
        || plan == ArmyPlanKind.PinAndFlank;
}

public sealed record CaptainCandidate(int Men, bool Rides, bool Shoots);
