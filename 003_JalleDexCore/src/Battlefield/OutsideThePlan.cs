using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// What Bannerlord's own plan has of the divisions the player has not put on
/// the field, read as a pure function so it can be tested (issue 42).
/// </summary>
/// <remarks>
/// <para>
/// The plan reads only the divisions drawn up with the army: the others fall
/// outside it. The bridge asks for each such division in turn and gives it
/// what this says: to be left alone, to fight beside a group the plan orders,
/// or to keep its place by one.
/// </para>
/// <para>
/// A plan that cannot be read, or that moves the whole army itself, is left
/// to do so. A plan that falls back takes every division with it.
/// </para>
/// <para>
/// Shooters are always told to fight alongside the plan's own, and so is a
/// division already committed or not drawn up with the army. The rest keep
/// their place until an enemy reaches them, or the group they keep by or the
/// army's main foot goes in.
/// </para>
/// </remarks>
public static class OutsideThePlan
{
    /// <summary>The tactics that order the whole army to move together.</summary>
    public static IReadOnlyCollection<string> WholeArmyPlans { get; } =
        new[] { "TacticCharge" };

    /// <summary>The tactics that make the whole army fall back together.</summary>
    public static IReadOnlyCollection<string> FallingBackPlans { get; } =
        new[] { "TacticCoordinatedRetreat" };

    /// <summary>The plan's kind, read off its tactic's type name.</summary>
    /// <param name="isTheGamesOwn">
    /// The plan is the game's own rather than a mod's.
    /// </param>
    /// <param name="planAssembly">
    /// Who made the plan, when it was made by a mod; null when it is the
    /// game's.
    /// </param>
    /// <param name="battleAi">The brain the player chose for RBM.</param>
    public static PlanShape ShapeOf(
        string tacticTypeName, bool isTheGamesOwn,
        string planAssembly = null, BattleAiChoice? battleAi = null)
    {
        if (string.IsNullOrEmpty(tacticTypeName)) return PlanShape.Unknown;
        // Any mod's plan other than RBM's under its own brain reads as Unknown, so its outsiders
        // are left alone.
        if (!isTheGamesOwn)
            return IsRbmsPlanUnderItsAi(planAssembly, battleAi)
                ? PlanShape.RbmsChosenGroups
                : PlanShape.Unknown;
        // The comparison is ordinal and exact, so a name differing only in case counts as chosen
        // groups.
        if (WholeArmyPlans.Contains(tacticTypeName, StringComparer.Ordinal))
            return PlanShape.WholeArmy;
        if (FallingBackPlans.Contains(tacticTypeName, StringComparer.Ordinal))
            return PlanShape.FallingBack;
        return PlanShape.ChosenGroups;
    }

    /// <summary>
    /// Whether a plan was really RBM's: RBM's brain is the choice, and its
    /// assembly made the plan.
    /// </summary>
    public static bool IsRbmsPlanUnderItsAi(string planAssembly, BattleAiChoice? battleAi)
        => battleAi == BattleAiChoice.Rbm
           && string.Equals(planAssembly, "RBMAI", StringComparison.Ordinal);

    /// <summary>
    /// What to tell each group the player has not put on the field, against
    /// what the plan already orders the troops it has.
    /// </summary>
    /// <param name="plan">
    /// The groups the plan writes, in their positions - those the player has
    /// put on the field.
    /// </param>
    /// <param name="outside">
    /// The groups the player has not put on the field.
    /// </param>
    public static IReadOnlyList<OutsiderCall> Decide(
        PlanShape shape, IReadOnlyList<PlanGroup> plan, IReadOnlyList<OutsideGroup> outside)
    {
        // A null list of outsiders gives no calls, and a null plan is read as empty.
        if (outside is null)
            return Array.Empty<OutsiderCall>();

        var groups = plan ?? Array.Empty<PlanGroup>();
        var calls = new List<OutsiderCall>(outside.Count);
        // The calls come out in slot order whatever order they arrive in. The sort is stable, so
        // duplicate slots keep their input order.
        foreach (var group in outside.OrderBy(g => g.Slot))
            calls.Add(Decide(shape, groups, group));
        return calls;
    }

    private static OutsiderCall Decide(
        PlanShape shape, IReadOnlyList<PlanGroup> plan, OutsideGroup group)
    {
        // These two shapes are checked before control, so every group is left, even one under the
        // player's order. Only chosen groups, RBM's chosen groups and falling back go on.
        switch (shape) {
            case PlanShape.Unknown:
                return Leave(group, "Bannerlord's plan for the army could not be read");
            case PlanShape.WholeArmy:
                return Leave(group, "Bannerlord's plan orders every group itself");
        }

        // A division under the player's own order is not the plan's to command,
        // whatever the shape: it goes where the player put it.
        if (!group.AiControlled)
            return Leave(group, "it is not Bannerlord's to command");

        // Under RBM the men to keep by are the nearest, rather than the first
        // the plan lists.
        var nearestShooters = shape == PlanShape.RbmsChosenGroups;
        var leader = LeaderFor(plan, group, nearestShooters);
        // LeaderFor gives null only for an empty plan. Every other path falls back to the plan's
        // first group.
        if (leader is null)
            return new(group.Slot, OutsiderMove.Fight, default,
                "the plan commands no group to keep by");

        // Falling back is checked before commitment, class and place, so it takes every
        // AI-controlled division.
        if (shape == PlanShape.FallingBack)
            return Fight(group, leader, "the army is falling back, and it goes with it");

        // The decision is the group's commitment, and it is kept (issue 54).
        if (group.Committed)
            return Fight(group, leader, "it is in the fight already");

        // Shooters are never held: they fight alongside the plan's own.
        var shooters =
            group.Class is PhysicalClass.Ranged or PhysicalClass.RangedCavalry;
        if (shooters)
            return Fight(
                group, leader, "it shoots alongside the plan's own");

        // A division not drawn up with the army has no place to keep.
        if (!group.HasPlace)
            return Fight(group, leader,
                "it was not drawn up with the army, so it has no place to keep");
        if (group.InTheFight)
            return Fight(group, leader, "an enemy has reached it");
        if (leader.InTheFight)
            return Fight(group, leader, "the group it keeps by is in the fight");
        if (leader.Charging)
            return Fight(group, leader, "the group it keeps by charges");

        // The army's main foot going in takes it along too.
        var mainFoot = plan.FirstOrDefault(p => p.Class == PhysicalClass.Infantry);
        if (mainFoot is not null) {
            if (mainFoot.InTheFight)
                return Fight(group, mainFoot, "the army's main foot is in the fight");
            if (mainFoot.Charging)
                return Fight(group, mainFoot, "the army's main foot charges");
        }
        // Keeping place is reached only when none of the checks above sends the group in.
        return new(group.Slot, OutsiderMove.KeepPlace, leader.Slot,
            "the group it keeps by has not reached the enemy yet");
    }

    private static PlanGroup LeaderFor(
        IReadOnlyList<PlanGroup> plan, OutsideGroup group, bool nearestShooters)
    {
        var shooters =
            group.Class is PhysicalClass.Ranged or PhysicalClass.RangedCavalry;

        if (shooters)
        {
            // Under RBM shooters keep by the nearest plan group of their own
            // sort.
            if (nearestShooters)
            {
                // Ranged and RangedCavalry are different sorts here, so horse archers first look
                // for horse archers.
                var shooterGroup =
                    plan.Where(p => p.Class == group.Class).ToList();
                // Without one of their own sort, any of the plan's shooters
                // stands in.
                if (shooterGroup.Count == 0)
                    shooterGroup =
                        plan.Where(p => IsShooters(p.Class)).ToList();
                return shooterGroup.Count > 0
                    ? NearestOf(shooterGroup, group)
                    // A plan with no shooter anywhere keeps by its first group.
                    : plan.FirstOrDefault();
            }

            // Otherwise the player's archers come to their own sort first, then
            // any other ranged group of the plan, then whatever it orders.
            return plan.FirstOrDefault(p => p.Class == group.Class)
                ?? plan.FirstOrDefault(p => IsShooters(p.Class))
                ?? plan.FirstOrDefault();
        }

        // Everyone else keeps by the nearest of the plan's groups that do not
        // shoot, and foot by the nearest foot where there is any.
        var others =
            plan.Where(p => !IsShooters(p.Class)).ToList();
        // Every plan group shoots, so the first one is taken.
        if (others.Count == 0)
            return plan.FirstOrDefault();
        var candidates = others;
        // Foot with no foot in the plan keep by the nearest of any non-shooting group.
        if (group.Class is PhysicalClass.Infantry)
        {
            var foot =
                others.Where(p => p.Class == PhysicalClass.Infantry).ToList();
            if (foot.Count > 0)
                candidates = foot;
        }
        return NearestOf(candidates, group);
    }

    /// <summary>
    /// Which of several plan groups stands with a group: the one it is kept
    /// by, when that is among them, and otherwise the nearest (issue 59).
    /// </summary>
    private static PlanGroup NearestOf(
        IReadOnlyList<PlanGroup> candidates, OutsideGroup group)
    {
        // A null KeptBy never equals a slot. A claim counts only when the group is among the
        // candidates, and then it wins even over a nearer one.
        var claimed =
            candidates.FirstOrDefault(p => p.Slot == group.KeptBy);
        if (claimed is not null)
            return claimed;

        // On a tie the earlier candidate wins.
        return candidates
            .Select((p, order) => (Group: p, Order: order))
            .OrderBy(c => Squared(c.Group.X - group.X) + Squared(c.Group.Y - group.Y))
            .ThenBy(c => c.Order)
            .First().Group;
    }

    private static bool IsShooters(PhysicalClass kind)
        => kind is PhysicalClass.Ranged or PhysicalClass.RangedCavalry;

    /// <summary>
    /// The cast comes before the multiply, so the square is formed in double. Distances stay
    /// squared, with no root: an offset of (3, 4) gives 9 + 16 = 25, and the order is the same as
    /// for true distances.
    /// </summary>
    private static double Squared(float metres) => (double)metres * metres;

    private static OutsiderCall Leave(OutsideGroup group, string why)
        => new(group.Slot, OutsiderMove.Leave, default, why);

    private static OutsiderCall Fight(
        OutsideGroup group, PlanGroup leader, string why)
        => new(group.Slot, OutsiderMove.Fight, leader.Slot, why);
}
