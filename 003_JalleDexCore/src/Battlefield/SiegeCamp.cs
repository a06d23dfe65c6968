using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Decides which siege machines an attacking side brings into a siege battle, from the
/// regiments it fielded.
/// </summary>
public static class SiegeCamp
{
    /// <summary>The melee slots of a siege scene.</summary>
    public const int MeleeSlots = 3;

    /// <summary>The ranged slots a siege scene can place.</summary>
    public const int RangedSlots = 4;

    /// <summary>The tower lanes of a stock castle, and the most the camp will use.</summary>
    public const int StockTowerLanes = 2;

    /// <summary>The generic siege weapon key; it is placed as an onager.</summary>
    public const string UnknownSiegeWeaponKey = "siege_weapon";

    /// <summary>Whether a battle unit key is a siege engine.</summary>
    public static bool IsSiegeWeapon(string typeKey) => typeKey switch
    {
        "onager" or "cannon" or "mangonel" or "ballista" or "trebuchet" or "bombard" or
        "siege_tower" or "cloud_ladder" or UnknownSiegeWeaponKey or "torch_bearers" => true,
        _ => false,
    };

    /// <summary>The placeable machine a battle unit stands for, or null when it places none.</summary>
    public static SiegeMachine? MachineFor(string typeKey) => typeKey switch
    {
        "onager" or "mangonel" or UnknownSiegeWeaponKey => SiegeMachine.Onager,
        "cannon" or "trebuchet" or "bombard" => SiegeMachine.Trebuchet,
        "ballista" => SiegeMachine.Ballista,
        "siege_tower" => SiegeMachine.SiegeTower,
        _ => null,
    };

    /// <summary>Whether the machine stands in the row beside the wall (the tower and the ram do; the engines at the back do not).</summary>
    public static bool IsMelee(SiegeMachine machine) =>
        machine == SiegeMachine.Ram || machine == SiegeMachine.SiegeTower;

    /// <summary>
    /// The camp the attacking team fights with, from the regiments it brought, taken in order.
    /// The camp always has a ram, then the melee machines up to the usable tower lanes, then up
    /// to <see cref="RangedSlots"/> ranged machines. A siege regiment that places no machine
    /// fights on foot; a siege tower a castle with fewer than two lanes cannot take stays in
    /// camp; any other machine beyond its row's slots is left behind.
    /// </summary>
    public static Plan ForAttacker(IEnumerable<string> menAtArmsTypeKeys, int towerLanes = StockTowerLanes)
    {
        if (menAtArmsTypeKeys is null)
        {
            throw new ArgumentNullException(nameof(menAtArmsTypeKeys));
        }

        // Clamps the lanes to 0..2, so 5 lanes give 2 and a negative count gives 0.
        int places = Math.Max(0, Math.Min(towerLanes, StockTowerLanes));
        var melee = new List<SiegeMachine>();
        var ranged = new List<SiegeMachine>();
        var placed = new List<string>();
        var leftBehind = new List<string>();
        var onFoot = new List<string>();
        var noTowerLane = new List<string>();
        var siegeRegiments = 0;
        foreach (var key in menAtArmsTypeKeys)
        {
            if (!IsSiegeWeapon(key))
            {
                continue;
            }

            siegeRegiments++;
            // Torch bearers and cloud ladders count as siege regiments but place no machine, so
            // they fight on foot.
            if (MachineFor(key) is not { } machine)
            {
                onFoot.Add(key);
                continue;
            }

            // MachineFor never yields a ram, so the melee row holds only siege towers, capped by
            // the clamped lanes.
            var row = IsMelee(machine) ? melee : ranged;
            var capacity = IsMelee(machine) ? places : RangedSlots;
            // A tower the castle's lanes cannot take stays in camp; anything else past its
            // row's slots is left behind.
            if (row.Count >= capacity)
            {
                (machine == SiegeMachine.SiegeTower && row.Count < 2 ? noTowerLane : leftBehind).Add(key);
                continue;
            }

            row.Add(machine);
            placed.Add(key);
        }

        // The ram is always first, and Describe relies on this when it skips the first machine.
        var machines = new List<SiegeMachine>(1 + melee.Count + ranged.Count) { SiegeMachine.Ram };
        machines.AddRange(melee);
        machines.AddRange(ranged);
        // The clamped lane count is stored, so the log reports the lanes actually used rather than
        // the lanes asked for.
        return new Plan(machines, siegeRegiments, placed, leftBehind, onFoot, noTowerLane, places);
    }

    /// <summary>The camp in plain sight, for the log line that explains it.</summary>
    public static string Describe(Plan plan)
    {
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }

        var camp = "a ram" + (plan.Machines.Count > 1 ? ", " + string.Join(", ", plan.Machines.Skip(1).Select(Name)) : string.Empty) +
                   (plan.HasSiegeTower ? " (ladders on the lanes the towers leave)" : " and ladders on every lane");
        // The keys are listed grouped by outcome, not in the order the regiments were brought.
        var regiments = plan.SiegeRegiments == 0
            ? "no siege-weapon regiment"
            : $"{plan.SiegeRegiments} siege-weapon regiment(s): " + string.Join(", ", plan.Placed.Concat(plan.OnFoot).Concat(plan.NoTowerLane).Concat(plan.LeftBehind));
        return "SIEGE CAMP: the besieger brought " + regiments + $", so the camp is {camp}" +
               (plan.OnFoot.Count > 0 ? "; " + string.Join(", ", plan.OnFoot) + " place nothing and fight on foot" : string.Empty) +
               (plan.NoTowerLane.Count > 0 ? $"; {plan.NoTowerLane.Count} siege tower(s) stay in camp, because this castle has " + (plan.TowerLanes == 0 ? "no lane for a tower" : $"only {plan.TowerLanes} tower lane(s)") : string.Empty) +
               (plan.LeftBehind.Count > 0 ? $"; {plan.LeftBehind.Count} engine(s) more than the scene can place left behind" : string.Empty) + ".";
    }

    /// <summary>
    /// The ram and any unnamed machine value both read as a ram.
    /// </summary>
    private static string Name(SiegeMachine machine) => machine switch
    {
        SiegeMachine.SiegeTower => "a siege tower",
        SiegeMachine.Onager => "an onager",
        SiegeMachine.Trebuchet => "a trebuchet",
        SiegeMachine.Ballista => "a ballista",
        _ => "a ram",
    };

    /// <summary>
    /// The machines a camp is built from and what became of each siege regiment: placed, left
    /// behind, fighting on foot, or kept in camp for want of a tower lane.
    /// </summary>
    public sealed record Plan(
        IReadOnlyList<SiegeMachine> Machines,
        int SiegeRegiments,
        IReadOnlyList<string> Placed,
        IReadOnlyList<string> LeftBehind,
        IReadOnlyList<string> OnFoot,
        IReadOnlyList<string> NoTowerLane,
        int TowerLanes)
    {
        public bool HasSiegeTower => Machines.Contains(SiegeMachine.SiegeTower);
    }
}
