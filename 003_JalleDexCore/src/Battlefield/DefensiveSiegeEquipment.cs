namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Mapping;

/// <summary>
/// What the town's walls carry in the scene: which defensive siege engines
/// are mounted, by fortification level, year and the chosen strength.
/// </summary>
public static class DefensiveSiegeEquipment
{
    /// <summary>The option's default.</summary>
    public const DefensiveEquipmentStrength Default = DefensiveEquipmentStrength.Normal;

    /// <summary>The game's id for a ballista.</summary>
    public const string BallistaId = "ballista";

    /// <summary>The fire kind.</summary>
    public const string FireBallistaId = "fire_ballista";

    /// <summary>The game's id for a catapult.</summary>
    public const string CatapultId = "catapult";

    /// <summary>The fire kind.</summary>
    public const string FireCatapultId = "fire_catapult";

    /// <summary>The most engines the walls are ever given.</summary>
    public const int MostOnTheWalls = 4;

    /// <summary>The loadout row that applies at a fort level: 0, or 4 / 6 / 11 / 16 / 31 up.</summary>
    public static int FortTier(int fortLevel)
    {
        // Counts the thresholds the level reaches, so the order of FortTiers does not matter.
        // Level 12 passes 4, 6 and 11 for tier 3, anything below 4 is tier 0, and 31 or more is
        // tier 5.
        return FortTiers.Count(from => fortLevel >= from);
    }

    /// <summary>Where in the table the year falls: 0, 1 from the high medieval era, or 2 from the transitional one.</summary>
    public static int EraStep(int year)
    {
        // The later era is tested first, so a year past both thresholds gets 2, not 1.
        if (year >= EquipmentEras.FromYear(EquipmentEra.Transitional))
        {
            return 2;
        }

        return year >= EquipmentEras.FromYear(EquipmentEra.HighMedieval) ? 1 : 0;
    }

    /// <summary>
    /// What is mounted on the walls for this fort level at this year at this
    /// option: nothing when off, the top rung when full, and otherwise the rung
    /// the fort tier, the era step and the option's step add up to.
    /// </summary>
    public static IReadOnlyList<DefenderMachine> For(int fortLevel, int year, DefensiveEquipmentStrength strength)
    {
        // Off and Full ignore fort level and year. Otherwise the sum is clamped to the seven
        // rungs. Tier 5, step 2 and VeryStrong's 2 make 9, which gives the top rung; tier 0, step
        // 0 and VeryWeak's −2 make −2, which gives the empty rung.
        return strength switch
        {
            DefensiveEquipmentStrength.Off => Ladder[0],
            DefensiveEquipmentStrength.Full => Ladder[Ladder.Length - 1],
            _ => Ladder[Math.Max(0, Math.Min(Ladder.Length - 1, FortTier(fortLevel) + EraStep(year) + StepOf(strength)))],
        };
    }

    /// <summary>The ones between Normal and a rung: plus or minus one and two.</summary>
    public static int StepOf(DefensiveEquipmentStrength strength)
    {
        // Normal gives 0 here, and so do Off and Full, which For settles before asking.
        return strength switch
        {
            DefensiveEquipmentStrength.VeryWeak => -2,
            DefensiveEquipmentStrength.Weak => -1,
            DefensiveEquipmentStrength.Strong => 1,
            DefensiveEquipmentStrength.VeryStrong => 2,
            _ => 0,
        };
    }

    /// <summary>The game's id for the kind.</summary>
    public static string IdOf(DefenderMachine machine)
    {
        // Every DefenderMachine value needs an id here, because TryParse calls this for each of
        // them and a missing one throws there too.
        return machine switch
        {
            DefenderMachine.Ballista => BallistaId,
            DefenderMachine.FireBallista => FireBallistaId,
            DefenderMachine.Catapult => CatapultId,
            DefenderMachine.FireCatapult => FireCatapultId,
            _ => throw new ArgumentOutOfRangeException(nameof(machine), machine, "no word for this machine"),
        };
    }

    /// <summary>The kind for an id, or <c>false</c> for one it has not seen.</summary>
    public static bool TryParse(string id, out DefenderMachine machine)
    {
        foreach (DefenderMachine candidate in Enum.GetValues(typeof(DefenderMachine)))
        {
            // Ordinal, so an id matches only with exact case; a null id matches nothing and falls
            // through to false.
            if (string.Equals(id, IdOf(candidate), StringComparison.Ordinal))
            {
                machine = candidate;
                return true;
            }
        }

        // Only a value for the out parameter; callers go by the return value.
        machine = DefenderMachine.Ballista;
        return false;
    }

    /// <summary>
    /// One line for the log: the option, the fort level and year, and the
    /// engines that follow from them.
    /// </summary>
    public static string Why(int fortLevel, int year, DefensiveEquipmentStrength strength)
    {
        string[] machines = For(fortLevel, year, strength).Select(IdOf).ToArray();
        return $"Defensive siege equipment at {strength}: fort level {fortLevel} (tier {FortTier(fortLevel)}), "
             + $"{year} (step {EraStep(year)}), so {InWords(machines)}.";
    }

    /// <summary>
    /// What the walls' engines are, in one line: the ones named, or the game's
    /// own when the request named none.
    /// </summary>
    public static string Describe(IReadOnlyList<string>? machines)
    {
        // Null and empty mean different things: null leaves the game's own engines, while an empty
        // list is reported as no engine.
        return machines is null
            ? "SIEGE DEFENCES: the request names no engines, so the walls have Bannerlord's four."
            : $"SIEGE DEFENCES: the walls have {InWords(machines)}.";
    }

    private static string InWords(IReadOnlyList<string> machines)
    {
        return machines.Count == 0
            ? "no engine"
            : string.Join(", ", machines.Select(id => TryParse(id, out DefenderMachine machine) ? Name(machine) : id));
    }

    private static string Name(DefenderMachine machine)
    {
        return machine switch
        {
            DefenderMachine.FireBallista => "a fire ballista",
            DefenderMachine.Catapult => "a catapult",
            DefenderMachine.FireCatapult => "a fire catapult",
            _ => "a ballista",
        };
    }

    /// <summary>
    /// Ascending fort-level thresholds; a level's tier is how many of them it reaches.
    /// </summary>
    private static readonly int[] FortTiers = { 4, 6, 11, 16, 31 };

    /// <summary>
    /// The rungs, from nothing at all to the strongest set; <see cref="For"/>
    /// picks one by adding up the fort tier, the era step and the option's step.
    /// </summary>
    private static readonly DefenderMachine[][] Ladder =
    {
        Array.Empty<DefenderMachine>(),
        new[] { DefenderMachine.Ballista },
        new[] { DefenderMachine.Ballista, DefenderMachine.Catapult },
        new[] { DefenderMachine.Ballista, DefenderMachine.Ballista, DefenderMachine.Catapult },
        new[] { DefenderMachine.Ballista, DefenderMachine.Ballista, DefenderMachine.Catapult, DefenderMachine.Catapult },
        new[] { DefenderMachine.Ballista, DefenderMachine.FireBallista, DefenderMachine.Catapult, DefenderMachine.FireCatapult },
        new[] { DefenderMachine.FireBallista, DefenderMachine.Catapult, DefenderMachine.FireCatapult, DefenderMachine.FireCatapult },
    };
}
