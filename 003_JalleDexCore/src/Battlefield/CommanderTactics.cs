using System;

namespace JalleDex.Core.Battlefield;

public static class CommanderTactics
{
    public const int FirstTier = 20;
    public const int SecondTier = 50;

    // JalleDex v3 opens the first plans right at the start and all of them
    // before mid-battle; one more opens every few points in between, so
    // levelling the stat keeps paying off all the way across.
    public const int FirstPlanV3 = 10;
    public const int AllPlansV3 = 30;

    public const int MartialToTactics = 2;
    public const int MinimumMultiplier = 1;

    /// <summary>
    /// Both thresholds switch on BattleAi.ThisBattleIsV3, so they can change between battles and
    /// should be read fresh each time.
    /// </summary>
    public static int FirstPlan => BattleAi.ThisBattleIsV3 ? FirstPlanV3 : FirstTier;

    public static int AllPlans => BattleAi.ThisBattleIsV3 ? AllPlansV3 : SecondTier;

    /// <summary>
    /// True only in the band 10 to 19, where v3 already opens plans but the base rule would not.
    /// </summary>
    public static bool GetsBannerlordsFirstPlans(int tactics) =>
        BattleAi.ThisBattleIsV3 && tactics >= FirstPlanV3 && tactics < FirstTier;

    // Tactics maps back to battle Martial so a hotkey tap re-derives the exact same Tactics
    // without any drift (e.g. "how much longer till my next plan"). Combat speed stays on
    // the same broad-scale footing as the player character; v3 only raises the cap because
    // its plans make the required whole-army change much larger.
    public static int MaximumMultiplier => BattleAi.ThisBattleIsV3 ? 6 : 4;

    public static string LabelFor(int multiplier) => $"{multiplier}x — plan at martial {MartialFor(FirstPlan, multiplier)}";

    // Unset reads the same as the command's default (2), so behaviour is unchanged without the field.
    public static int MartialFor(int tactics, int? multiplier = null) =>
        (Math.Max(0, tactics) + Rate(multiplier) - 1) / Rate(multiplier);

    // Inverse of MartialFor: the broad-scale value that derives exactly this Tactics. Null keeps "unknown -> no Tactics".
    public static int? For(int? martial, int? multiplier = null) => martial is int m ? Math.Max(0, m) * Rate(multiplier) : null;

    // Inverse of For: the broad allowance a Tactics value is worth, floored so taking it back
    // through For never reports more Tactics than started. TacticsLimitChange keeps a change in
    // the allowance and one in Tactics as separate facts, so an allowance set last battle
    // reaching this one puts it back where the player set it, and saying how much it is takes
    // the two round trips agreeing about it.
    public static int MartialOf(int tactics, int? multiplier = null) => Math.Max(0, tactics) / Rate(multiplier);

    /// <summary>
    /// Null means 2, values below 1 become 1, and the cap is 4, or 6 under v3. MartialFor rounds up
    /// and MartialOf rounds down. At rate 2, Tactics 21 gives MartialFor 11 (For gives 22, at least
    /// 21) and MartialOf 10 (For gives 20, at most 21).
    /// </summary>
    private static int Rate(int? multiplier) => Math.Min(MaximumMultiplier, Math.Max(1, multiplier ?? 2));

    // A caller with no character of its own borrowed one, and must say so -- on Castle Rush that
    // borrowed a 600-member command the player never gained, out-planning the real one. A task
    // free-standing as the player gets the same first tier they would have (that is all a level-1
    // character has; the second tier is opt-in); no identity to borrow only the absolute floor.
    // Two of these and no more: `healed` worded the choice, so the self-balancer poured hundreds
    // of thousands of XP through default/healed to reach a level the wording promised the player
    // and the world did not have. Basic wears the player's own costume. Default is empty seats.
    public enum StandInCommand
    {
        None,
        Basic,
        Default = None,
        Prudent = None,
    }

    /// <summary>
    /// Basic always maps to the base FirstTier of 20, even under v3. None and any other value map
    /// to 0.
    /// </summary>
    public static int ForStandIn(StandInCommand command) => command switch
    {
        StandInCommand.Basic => FirstTier,
        _ => 0,
    };

    public static string Describe(int? tactics)
    {
        if (tactics is not int t)
        {
            return "unknown — Bannerlord's own default, which is a charge and nothing else";
        }

        if (BattleAi.ThisBattleIsV3)
        {
            // What JalleDex v3's ranks make of it -- and the answer to the question a player asks
            // once there are ranks at all: where their next plan is, and what it is called.
            if (t >= AllPlansV3)
            {
                return $"Tactics {t} — every plan of JalleDex v3's, all open from {AllPlansV3}";
            }
            if (t >= FirstPlanV3)
            {
                return $"Tactics {t} — {ArmyPlans.PlansOpenAt(t)} of JalleDex v3's {ArmyPlans.PlansOnTheScale} plans; " +
                       $"one more opens every few points, and all of them at {AllPlansV3}";
            }
            return $"Tactics {t} — a charge and nothing else. JalleDex v3 gives the first plan at {FirstPlanV3}";
        }

        // The checks run from the highest tier down, so each branch may assume every tier above it
        // was missed.
        if (t >= SecondTier)
        {
            return $"Tactics {t} — every plan the engine has, including the cavalry charge, " +
                   "the defensive ring and the coordinated retreat";
        }
        if (t >= FirstTier)
        {
            return $"Tactics {t} — a full-scale attack, a defensive line, ranged harassment; " +
                   $"not the cavalry charge or the fighting retreat, which need {SecondTier}";
        }
        return $"Tactics {t} — a charge and nothing else. Bannerlord unlocks its first real " +
               $"battle plan at {FirstTier}";
    }
}
