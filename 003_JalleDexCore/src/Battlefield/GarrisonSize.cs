using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Mapping;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How many times a stronghold's mustered company goes into the fight, and how the dead of the
/// extra men are counted back onto the company.
/// </summary>
public static class GarrisonSize
{
    /// <summary>The game's own fight - one company.</summary>
    public const int AsCk3 = 1;

    /// <summary>The most companies the fight will be.</summary>
    public const int Most = 4;

    public static string Label(int times) => Clamp(times) == AsCk3 ? "as in CK3" : $"{Clamp(times)}x";

    /// <summary>
    /// The count of companies clamped into the range from <see cref="AsCk3"/> to <see cref="Most"/>.
    /// </summary>
    public static int Clamp(int times)
    {
        // The range is 1 to 4. A count of 0 or below becomes one company, and so no extra men.
        return times < AsCk3 ? AsCk3 : times > Most ? Most : times;
    }

    /// <summary>
    /// The men on top of the mustered company - <paramref name="garrison"/> times one less than the
    /// clamped count of companies; zero where the garrison is not positive.
    /// </summary>
    /// <param name="garrison">The mustered company.</param>
    /// <param name="times">The count of companies to fight with - see <see cref="Clamp"/> for the range it is meant in.</param>
    public static int ExtraMen(int garrison, int times) => garrison > 0 ? checked(garrison * (Clamp(times) - 1)) : 0;

    /// <summary>
    /// The garrison's dead in the game's own numbers: the share that fell over the garrison and the
    /// extra men together, applied to the garrison, rounded and never above it. With no extras the
    /// garrison's own dead are answered unchanged.
    /// </summary>
    /// <param name="garrison">The stronghold's mustered company, before the multiplier.</param>
    /// <param name="garrisonDead">The dead counted for the stronghold's company.</param>
    /// <param name="extra">The count of the extra men.</param>
    /// <param name="extraDead">The dead counted for the extra men.</param>
    /// <returns>The dead in the game's own numbers.</returns>
    public static int DeadInCk3Numbers(int garrison, int garrisonDead, int extra, int extraDead)
    {
        if (garrison <= 0)
        {
            return 0;
        }

        // The dead are kept within nobody and the whole garrison, whatever was counted.
        int deadInGarrison = Math.Min(garrison, Math.Max(0, garrisonDead));
        // Without extra men, the garrison's own clamped dead stand unchanged.
        if (extra <= 0)
        {
            return deadInGarrison;
        }

        // The share that fell over both, applied to the garrison.
        int deadInExtra = Math.Min(extra, Math.Max(0, extraDead));
        // Both counts are positive here, so the divisor is too. For example, a garrison of 100
        // with 20 dead plus 200 extra with 70 dead is 90 of 300, a share of 0.3.
        double implied = (double)(deadInGarrison + deadInExtra) / (garrison + extra);
        // 0.3 * 100 gives 30 dead. Halves round up, so 12.5 becomes 13, and the cap keeps rounding
        // from passing the garrison.
        return Math.Min(garrison, (int)Math.Round(implied * garrison, MidpointRounding.AwayFromZero));
    }

    /// <summary>The year of the plain levy the extras resemble.</summary>
    /// <param name="kind">What the extra men are.</param>
    /// <param name="battleYear">The battle's year.</param>
    /// <param name="packEras">The eras of the equipment packs the campaign packages.</param>
    /// <returns>867 for peasants; for the era before, the latest packaged year below the latest packaged year not after the battle (867 where there is none); otherwise null.</returns>
    public static int? PlainLevyYear(ExtraGarrisonMen kind, int battleYear, IEnumerable<EquipmentEra> packEras)
    {
        switch (kind)
        {
            case ExtraGarrisonMen.Peasants:
                return 867;
            case ExtraGarrisonMen.TheEraBefore:
                // Only eras in EquipmentEras.All are kept. Each year appears once, in ascending
                // order, and null packs count as none.
                List<int> packagedYears = (from year in (packEras ?? Array.Empty<EquipmentEra>()).Where(era => EquipmentEras.All.Contains(era)).Select(era => EquipmentEras.FromYear(era)).Distinct()
                        orderby year
                        select year)
                    .ToList();
                // This is the latest packaged year not after the battle, or 867 when every pack is
                // later.
                int fielded = packagedYears.Where(y => y <= battleYear).DefaultIfEmpty(867).Max();
                // This is the latest packaged year strictly before that one, or 867 when none is.
                // With packs of 900, 1000 and 1100 and a battle in 1050, 1000 is fielded and 900
                // is answered.
                return packagedYears.Where(y => y < fielded).DefaultIfEmpty(867).Max();
            default:
                return null;
        }
    }

    /// <summary>The phrase the report line words the extras with.</summary>
    /// <param name="kind">What the extra men are.</param>
    /// <param name="plainLevyYear">The year of the plain levy the extras are in - 867 where none is given.</param>
    /// <returns>The phrase the report line words the extras with.</returns>
    public static string Describe(ExtraGarrisonMen kind, int? plainLevyYear) => kind switch
    {
        ExtraGarrisonMen.Peasants => $"peasants, the plain levy of {plainLevyYear ?? 867}",
        ExtraGarrisonMen.TheEraBefore => $"the plain levy of the era before, {plainLevyYear ?? 867}",
        _ => "the battle's own levy and levy bowmen",
    };
}
