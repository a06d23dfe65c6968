namespace JalleDex.Core.Battlefield;

using System;

/// <summary>
/// Which of a side's same-class formations survive as themselves when the
/// class has more formations than its budget allows.
/// </summary>
public static class FormationMergeRisk
{
    public const int InfantryBudget = 1;
    public const int RangedBudget = 1;

    public const int CavalryBudget = 2;
    public const int RangedCavalryBudget = 1;

    public const int CavalryChargeBudget = 1;

    /// <summary>
    /// Whether this side's formations of this class end up as a smaller
    /// number than it holds.
    ///
    /// <paramref name="protectedFormations"/> use up part of the budget
    /// before the AI-owned formations are counted against it.
    /// </summary>
    public static bool Merges(int budget, int aiOwned, int protectedFormations)
    {
        if (budget < 0) throw new ArgumentOutOfRangeException(nameof(budget));
        if (aiOwned < 0) throw new ArgumentOutOfRangeException(nameof(aiOwned));
        if (protectedFormations < 0) throw new ArgumentOutOfRangeException(nameof(protectedFormations));
        // With no AI-owned formations nothing merges, whatever the budget.
        if (aiOwned <= 0)
            return false;
        // A single AI-owned formation never merges, even when protected ones exhaust the budget.
        // With budget 2 and none protected, three merge and two don't.
        return budget - protectedFormations < aiOwned && aiOwned != 1;
    }

    /// <summary>
    /// How many of a side's <paramref name="aiOwned"/> same-class formations
    /// are left standing.
    /// </summary>
    public static int SurvivingFormations(int budget, int aiOwned, int protectedFormations)
    {
        if (!Merges(budget, aiOwned, protectedFormations))
            return aiOwned;
        var held = budget - protectedFormations;
        // At least one always survives: budget 1 with 2 protected leaves 1, not -1.
        return held < 1 ? 1 : held;
    }

    /// <summary>
    /// Whether protecting one more of the <paramref name="aiOwned"/>
    /// formations leaves the side with fewer surviving formations.
    /// </summary>
    public static bool HoldingOneMoreCostsTheRestAGroup(int budget, int aiOwned, int protectedFormations)
    {
        if (aiOwned <= 0)
            return false;
        // Compares AI-owned survivors before and after moving one into the protected count. Budget
        // 2, three AI-owned, none protected: 2 survive before, 1 of 2 after, so this is true. With
        // one AI-owned it compares 0 against 1, also true.
        return SurvivingFormations(budget, aiOwned - 1, protectedFormations + 1)
            < SurvivingFormations(budget, aiOwned, protectedFormations);
    }
}
