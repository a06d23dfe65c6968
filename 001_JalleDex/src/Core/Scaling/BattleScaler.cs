using System;
using System.Collections.Generic;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Scaling;

/// <summary>
/// Turns the CK3 armies reaching a battle into the scale the battle is
/// fought at.
/// </summary>
public static class BattleScaler
{
    /// <summary>
    /// How many troops a battle is built around. Configurable, because this
    /// is a fairness setting and people's idea of fair is not one number.
    /// </summary>
    public const int DefaultMaxTotalTroops = 1000;

    /// <summary>
    /// The smallest formation a scaled stack is clamped to rather than to 1.
    /// </summary>
    public const int DefaultMinFormationTroops = 4;

    /// <summary>
    /// The leaders a side can field beyond its soldiers.
    /// </summary>
    public const int CharacterHeadroom = 10;

    /// <summary>
    /// 1.0 puts every kind on the same mixed scale.
    /// </summary>
    public const double DefaultMenAtArmsPriority = 1.0;

    public const double DefaultArcherPriority = 1.0;

    public const double DefaultCavalryPriority = 1.0;

    public static bool IsArcher(Ck3UnitBaseType type) =>
        type == Ck3UnitBaseType.Archers;

    public static bool IsCavalry(Ck3UnitBaseType type) =>
        type == Ck3UnitBaseType.LightCavalry
        || type == Ck3UnitBaseType.ArcherCavalry
        || type == Ck3UnitBaseType.HeavyCavalry
        || type == Ck3UnitBaseType.CamelCavalry
        || type == Ck3UnitBaseType.ElephantCavalry;

    public static bool IsWeighted(Ck3UnitBaseType type) =>
        type == Ck3UnitBaseType.HeavyInfantry || type == Ck3UnitBaseType.Pikemen;

    /// <summary>
    /// The per-side scale divided between kinds, so a priority kind can be
    /// kept whole while the cap still holds.
    /// </summary>
    public static KindScales ByKind(int menAtArms, int levies, double sideScale,
        double priority) => ByKind(menAtArms, 0, levies, sideScale, priority);

    /// <summary>
    /// With archers and cavalry at zero count, only the weighted kind and everyone else remain, so
    /// priority alone decides the split.
    /// </summary>
    public static KindScales ByKind(int weighted, int otherMenAtArms, int levies,
        double sideScale, double priority) =>
        ByKind(weighted, 0, 0, otherMenAtArms, levies, sideScale, priority, 1.0, 1.0);

    /// <summary>
    /// Each kind's scale is its weight times one shared factor, chosen so the kinds together still
    /// field sideScale of all soldiers. A kind whose scale would pass 1.0 is fielded whole and its
    /// men come off the budget. Example: 100 weighted at priority 4 and 300 others at side scale
    /// 0.5 give a budget of 200. The factor 200/700 would put the weighted kind at 1.14, so it is
    /// fielded whole, leaving 100 for the 300 others at one in three.
    /// </summary>
    public static KindScales ByKind(int weighted, int archers, int cavalry,
        int otherMenAtArms, int levies, double sideScale, double priority,
        double archerPriority, double cavalryPriority)
    {
        int[] counts =
        {
            Math.Max(0, weighted), Math.Max(0, archers), Math.Max(0, cavalry),
            Math.Max(0, otherMenAtArms) + Math.Max(0, levies),
        };
        // Priorities under 1.0 are raised to it, so no kind is cut harder than the other men at
        // arms and levies.
        double[] weights =
        {
            Math.Max(1.0, priority), Math.Max(1.0, archerPriority),
            Math.Max(1.0, cavalryPriority), 1.0,
        };
        var distinct = new List<double>();
        double kinds = 0;
        for (int k = 0; k < counts.Length; k++)
        {
            // Only kinds that have soldiers count here. If they all share one weight, the split
            // would come out uniform anyway.
            if (counts[k] > 0 && !distinct.Contains(weights[k])) distinct.Add(weights[k]);
        }
        // At a scale of 1.0 or more nothing is cut, so priority has nothing to protect.
        if (distinct.Count <= 1 || sideScale >= 1.0)
        {
            return new KindScales(sideScale, sideScale, sideScale, sideScale, sideScale);
        }

        double total = (counts[0] + counts[1] + counts[2] + counts[3]) * sideScale;
        var whole = new bool[counts.Length];
        static double Denominator(int[] counts, double[] weights, bool[] whole)
        {
            double denominator = 0;
            for (int k = 0; k < counts.Length; k++)
            {
                if (!whole[k]) denominator += weights[k] * counts[k];
            }
            return denominator;
        }

        // Reads kinds as the loop leaves it, so it is only called after the loop ends.
        double Scale(int kind) => whole[kind] ? 1.0 : Math.Min(1.0, weights[kind] * kinds);
        // Each pass marks one more kind whole or stops, so there are at most four passes.
        for (double denominator = Denominator(counts, weights, whole); ; denominator =
             Denominator(counts, weights, whole))
        {
            // The denominator is zero only when no uncut kind has soldiers, and then the factor is
            // never read for a kind that matters.
            kinds = denominator > 0 ? total / denominator : 1.0;
            int biggest = -1;
            for (int k = 0; k < counts.Length; k++)
            {
                if (whole[k] || counts[k] <= 0 || weights[k] * kinds <= 1.0) continue;
                // Highest weight first. Lifting out a kind over the line raises the factor for the
                // rest, so a lower kind may cross the line only on a later pass.
                if (biggest < 0 || weights[k] > weights[biggest]) biggest = k;
            }

            if (biggest < 0) break; // done: no kind over the line.
            whole[biggest] = true;
            // Floored at zero, so a kind larger than what is left cannot push the remaining kinds
            // to a negative scale.
            total = Math.Max(0, total - counts[biggest]);
        }
        // Other men at arms and levies were counted as one kind, so they share a scale.
        return new KindScales(Scale(0), Scale(1), Scale(2), Scale(3), Scale(3));
    }

    /// <summary>
    /// How each side's scale divides the troop budget left after the
    /// character reserve, split by the numbers each side brought.
    /// </summary>
    public static SideScales For(
        int attackerSoldiers, int defenderSoldiers,
        int attackerCharacters, int defenderCharacters,
        int maxTotalTroops, int attackerFielded = 0, int defenderFielded = 0)
    {
        if (maxTotalTroops <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxTotalTroops), maxTotalTroops, "the cap must be at least one troop");
        }

        // Example: a 1000 cap with 5 and 3 characters reserves 18, leaving 982 for soldiers.
        int reserved = Math.Max(0, attackerCharacters) +
                       Math.Max(0, defenderCharacters) +
                       CharacterHeadroom;
        // Never below a quarter of the cap, whatever the reserve is.
        int available = Math.Max(maxTotalTroops - reserved, Math.Max(1, maxTotalTroops / 4));

        int attacker = Math.Max(0, attackerSoldiers);
        int defender = Math.Max(0, defenderSoldiers);

        // A caller that reports the field directly is trusted as-is; otherwise
        // every soldier counts as fielded.
        int attackerField = attackerFielded > 0 ? attackerFielded : attacker;
        int defenderField = defenderFielded > 0 ? defenderFielded : defender;

        // Both fields fit, so every soldier is fielded and nothing is split.
        if (attackerField + defenderField <= available)
        {
            return new SideScales(1.0, 1.0, available, reserved);
        }

        // The budget is split by the ratio of the two sides' soldiers.
        int attackerShare;
        int defenderShare;
        // The smaller side gets available / (ratio + 1), rounded half away from zero, and the
        // larger side gets the remainder, so the shares always add up to available. Example: 3000
        // v 1000 with 982 available gives ratio 3, 246 to the defender and 736 to the attacker.
        // Ties take the else branch.
        if (attacker > defender)
        {
            // With an empty smaller side, the ratio is the larger count itself, which avoids a
            // division by zero.
            double ratio = defender == 0 ? attacker : (double)attacker / defender;
            defenderShare = (int)Math.Round(available / (ratio + 1.0), MidpointRounding.AwayFromZero);
            attackerShare = available - defenderShare;
        }
        else
        {
            double ratio = attacker == 0 ? defender : (double)defender / attacker;
            attackerShare = (int)Math.Round(available / (ratio + 1.0), MidpointRounding.AwayFromZero);
            defenderShare = available - attackerShare;
        }

        // Shares are split by soldier counts but divided by the fielded counts.
        return new SideScales(
            ShareToScale(attackerShare, attackerField),
            ShareToScale(defenderShare, defenderField),
            available, reserved);
    }

    private static double ShareToScale(int share, int soldiers)
    {
        // A side with nothing on the field has nothing to scale.
        if (soldiers <= 0)
        {
            return 1.0;
        }
        // A zero share still fields one troop.
        if (share <= 0)
        {
            return 1.0 / soldiers;
        }
        // A share above the field is capped rather than scaling the side up.
        return Math.Min(1.0, (double)share / soldiers);
    }

    /// <summary>
    /// A plain proportional scale over both sides, with no character reserve: 4000 soldiers under a
    /// cap of 1000 give 0.25.
    /// </summary>
    public static double ScaleFor(int totalSoldiers, int maxTotalTroops)
    {
        if (maxTotalTroops <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxTotalTroops), maxTotalTroops, "the cap must be at least one troop");
        }
        return totalSoldiers <= maxTotalTroops
            ? 1.0
            : (double)maxTotalTroops / totalSoldiers;
    }

    /// <summary>
    /// A CK3 count after scaling, never below the smaller of the minimum
    /// formation and the count itself.
    /// </summary>
    public static int ScaleCount(int ck3Count, double scale, int minimum = DefaultMinFormationTroops)
    {
        if (ck3Count <= 0)
        {
            return 0;
        }
        int scaled = (int)Math.Round(ck3Count * scale, MidpointRounding.AwayFromZero);
        // The floor is the minimum, at least 1, but never above the CK3 count. For example, 10 at
        // 0.1 rounds to 1 and is lifted to 4, while 3 at 0.1 is lifted only to 3.
        return Math.Max(Math.Min(Math.Max(1, minimum), ck3Count), scaled);
    }

    /// <summary>
    /// A side's scale, per kind of block rather than one number for all of
    /// them.
    /// </summary>
    public readonly struct KindScales
    {
        /// <summary>
        /// The short form gives archers and cavalry the other men at arms scale.
        /// </summary>
        public KindScales(double menAtArms, double otherMenAtArms, double levies)
            : this(menAtArms, otherMenAtArms, otherMenAtArms, otherMenAtArms, levies)
        {
        }

        public KindScales(
            double menAtArms,
            double archers,
            double cavalry,
            double otherMenAtArms,
            double levies)
        {
            MenAtArms = menAtArms;
            Archers = archers;
            Cavalry = cavalry;
            OtherMenAtArms = otherMenAtArms;
            Levies = levies;
        }

        public double MenAtArms { get; }
        public double Archers { get; }
        public double Cavalry { get; }
        public double OtherMenAtArms { get; }
        public double Levies { get; }

        /// <summary>
        /// Heavy infantry and pikemen are the weighted side of a battle; men
        /// at arms, levies and skirmishers are what they fight alongside.
        /// </summary>
        public double For(Ck3UnitBaseType type) => BattleScaler.IsWeighted(type)
            ? MenAtArms
            : BattleScaler.IsArcher(type)
                ? Archers
                : BattleScaler.IsCavalry(type)
                    ? Cavalry
                    : OtherMenAtArms;
    }

    /// <summary>
    /// One scale for each army at a battle.
    /// </summary>
    /// <param name="Attacker">How much of each attacker soldier is fielded.</param>
    /// <param name="Defender">How much of each defender soldier is fielded.</param>
    /// <param name="Available">The troop budget left for soldiers.</param>
    /// <param name="Reserved">The troops reserved for characters.</param>
    public sealed record SideScales(double Attacker, double Defender, int Available, int Reserved)
    {
        /// <summary>
        /// The share of all soldiers that is fielded, for reporting.
        /// </summary>
        public double Overall(int attackerSoldiers, int defenderSoldiers)
        {
            int total = attackerSoldiers + defenderSoldiers;
            // With no soldiers there is nothing cut to report.
            if (total <= 0)
            {
                return 1.0;
            }
            double fielded = attackerSoldiers * Attacker + defenderSoldiers * Defender;
            // This is the soldier-weighted average of the two scales, held at 1.0.
            return Math.Min(1.0, fielded / total);
        }
    }
}
