using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// Which of the equipment eras a pack dresses its actors in.
/// </summary>
public static class FlavourEras
{
    /// <summary>The eras with Culture Pack Flavour armour behind them; none for a module without a pack.</summary>
    public static IReadOnlyList<EquipmentEra> Of(string moduleId)
    {
        var pack = FlavourLooks.For(moduleId);
        if (pack is null) return [];
        // An era counts when any look dresses its first year.
        return EquipmentEras.All.Where(era => pack.Looks.Any(look =>
            Dresses(look, EquipmentEras.FromYear(era)))).ToList().AsReadOnly();
    }

    private static bool Dresses(FlavourLookSource look, int year) =>
        look.From is { } from && year < from ? false : look.At(year) is not null;
}
