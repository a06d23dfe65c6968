using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The defensive plans a commander may draw between, and the choice among them.
/// </summary>
public static class StandPlans
{
    public const int BlocksForMore = 4;

    public const int KnowsTwoLines = 20;
    public const int KnowsAnchored = 25;

    public static IReadOnlyList<DefensivePlan> All => Kinds;

    /// <summary>
    /// Whether a commander of this martial skill knows a plan: closing up from 10, two lines from
    /// <see cref="KnowsTwoLines"/>, anchoring from <see cref="KnowsAnchored"/>, anything else always.
    /// </summary>
    public static bool Knows(int martial, DefensivePlan plan) => plan switch
    {
        DefensivePlan.ClosedUp => martial >= 10,
        DefensivePlan.TwoLines => martial >= KnowsTwoLines,
        DefensivePlan.Anchored => martial >= KnowsAnchored,
        _ => true,
    };

    /// <summary>
    /// Pick the plan to draw. Each known plan is scored and given a small seeded roll; of every plan
    /// whose score is within a tenth of the best, the one drawn longest ago in the deck stands, the
    /// higher score breaking a tie.
    /// </summary>
    public static DefensivePlan Choose(
        int martial, ArmyLeaning leaning, ArmyMix ours, ArmyMix his,
        int blocks, int seed, IReadOnlyList<string>? deck)
    {
        // Below 4 blocks the answer is always LineAndReserve, and neither skill nor deck is
        // consulted.
        if (blocks < BlocksForMore) return DefensivePlan.LineAndReserve;
        var best = 0f;
        var scores = new float[Kinds.Length];
        for (var i = 0; i < Kinds.Length; i++)
        {
            // A plan the commander does not know scores 0. A known plan's score is scaled by 0.9
            // to 1.1 from the seeded roll.
            scores[i] = Knows(martial, Kinds[i])
                ? Score(Kinds[i], leaning, ours, his) * (1f + 0.1f * Roll(seed, i))
                : 0f;
            best = Math.Max(best, scores[i]);
        }

        var pick = DefensivePlan.LineAndReserve;
        // Starting at int.MaxValue means the first plan that passes always replaces the fallback.
        // A plan never drawn reads as -1 and so beats any plan that has been drawn.
        var drawnLast = int.MaxValue;
        var pickScore = 0f;
        for (var i = 0; i < Kinds.Length; i++)
        {
            // Only plans within a tenth of the best stay in the running: with a best of 1.2, the
            // cut is 1.08.
            if (scores[i] < best * 0.9f) continue;
            var at = LastDrawn(Kinds[i], deck);
            // A smaller deck position means the plan was drawn longer ago, because After moves
            // each drawn card to the back.
            if (at < drawnLast || (at == drawnLast && scores[i] > pickScore))
            {
                pickScore = scores[i];
                drawnLast = at;
                pick = Kinds[i];
            }
        }

        return pick;
    }

    /// <summary>
    /// The deck after a plan has been drawn: the drawn card to the back of it, so no plan is drawn
    /// twice while another waits.
    /// </summary>
    public static IReadOnlyList<string> After(IReadOnlyList<string> deck, DefensivePlan drawn)
    {
        var next = new List<string>();
        foreach (var card in deck ?? Array.Empty<string>())
            if (card != drawn.ToString() && !next.Contains(card)) next.Add(card);
        next.Add(drawn.ToString());
        return next;
    }

    private static float Score(DefensivePlan plan, ArmyLeaning leaning, ArmyMix ours, ArmyMix his)
    {
        var score = plan switch
        {
            DefensivePlan.TwoLines => 1f + 0.4f * his.RiderShare,
            DefensivePlan.Anchored => 1.04f + 0.3f * his.RiderShare,
            DefensivePlan.ClosedUp => 0.95f + 0.6f * his.RiderShare - 0.3f * ours.ArcherShare,
            _ => 1f,
        };

        // A worked case is TwoLines against half riders: 1 + 0.4 × 0.5 = 1.2, then 1.5 for a
        // leaning that suits it.
        return score * Leaning(leaning, plan);
    }

    /// <summary>
    /// How an army's leaning weighs a plan: plans that suit it count for more, the rest for less.
    /// </summary>
    private static float Leaning(ArmyLeaning leaning, DefensivePlan plan)
    {
        if (leaning == ArmyLeaning.None) return 1f;
        var kin = leaning switch
        {
            ArmyLeaning.ShieldWall => plan is DefensivePlan.ClosedUp or DefensivePlan.LineAndReserve,
            ArmyLeaning.Hill => plan is DefensivePlan.ClosedUp or DefensivePlan.Anchored,
            ArmyLeaning.Bush => plan is DefensivePlan.ClosedUp,
            ArmyLeaning.Slavic => plan is DefensivePlan.ClosedUp or DefensivePlan.TwoLines,
            ArmyLeaning.Forest => plan is DefensivePlan.Anchored or DefensivePlan.LineAndReserve,
            ArmyLeaning.Imperial or ArmyLeaning.Japanese =>
                plan is DefensivePlan.TwoLines or DefensivePlan.Anchored,
            ArmyLeaning.Knightly => plan is DefensivePlan.TwoLines,
            ArmyLeaning.PersianArab => plan is DefensivePlan.TwoLines or DefensivePlan.LineAndReserve,
            ArmyLeaning.FormationEast => plan is DefensivePlan.TwoLines or DefensivePlan.ClosedUp,
            _ => plan is DefensivePlan.LineAndReserve,
        };
        // A plan that suits the leaning gains a quarter, and any other plan loses a tenth.
        return kin ? 1.25f : 0.9f;
    }

    private static int LastDrawn(DefensivePlan plan, IReadOnlyList<string>? deck)
    {
        // The search runs from the back, so it finds the latest draw. Matching is ordinal against
        // the enum name.
        for (var i = (deck?.Count ?? 0) - 1; i >= 0; i--)
            if (string.Equals(deck![i], plan.ToString(), StringComparison.Ordinal)) return i;
        return -1;
    }

    // A hashed roll in [-1, 1) for a seed and an index.
    private static float Roll(int seed, int index)
    {
        // Using index + 1 keeps the index term non-zero for the first plan. The multiplications
        // wrap instead of overflowing.
        var x = unchecked(seed * (int)0x9E3779B1 ^ (index + 1) * unchecked((int)0x85EBCA77));
        x = unchecked((int)((uint)(x ^ (x >>> 15)) * 0xC2B2AE3D));
        // After the shift, 24 bits remain, giving 0 to 16777215. Dividing by 2^23 gives [0, 2),
        // and subtracting 1 gives [-1, 1).
        return ((x ^ (x >>> 13)) >>> 8) / (float)0x800000 - 1f;
    }

    /// <summary>
    /// This order breaks full ties: with equal deck position and equal score, the earlier entry is
    /// kept.
    /// </summary>
    private static readonly DefensivePlan[] Kinds =
    {
        DefensivePlan.LineAndReserve, DefensivePlan.TwoLines, DefensivePlan.Anchored, DefensivePlan.ClosedUp,
    };
}
