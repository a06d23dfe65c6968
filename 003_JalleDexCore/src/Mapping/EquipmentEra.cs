using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Mapping;

/// <summary>An equipment profile; its value is the year it starts in (a tab's year casts to one).</summary>
public enum EquipmentEra
{
    Tribal = 867,
    EarlyMedieval = 990,
    HighMedieval = 1050,
    LateMedieval = 1168,
    Transitional = 1259,
    Renaissance = 1380,

    // The same eras as the host's screens name them.
    Shogun = Tribal,
    Charlemagne1168 = LateMedieval,
    Anthemius1259 = Transitional,
    Era1259 = Transitional,
    MiddleAges = Transitional,
    Era1380 = Renaissance,
    Plate1380 = Renaissance,
    Taifa = Renaissance,
}

public static class EquipmentEras
{
    private static readonly (EquipmentEra Era, string Name)[] Table =
    {
        (EquipmentEra.Tribal, "Tribal"),
        (EquipmentEra.EarlyMedieval, "Early Medieval"),
        (EquipmentEra.HighMedieval, "High Medieval"),
        (EquipmentEra.LateMedieval, "Late Medieval"),
        (EquipmentEra.Transitional, "Transitional"),
        (EquipmentEra.Renaissance, "Renaissance"),
    };

    /// <summary>Raised whenever the table above changes.</summary>
    public const int Version = 1;

    /// <summary>Every canonical era, oldest first.</summary>
    public static IReadOnlyList<EquipmentEra> All { get; } = Table.Select(row => row.Era).ToList();

    /// <summary>The table as text, for stamps that must change when it does.</summary>
    public static byte[] SourceBytes => Encoding.UTF8.GetBytes(string.Concat(Table.Select(row => Id(row.Era) + "\t" + row.Name + "\n")));

    public static int FromYear(EquipmentEra era) => (int)era;

    /// <summary>The canonical folder id, e.g. <c>era_1168</c>.</summary>
    public static string Id(EquipmentEra era) => "era_" + FromYear(era).ToString(CultureInfo.InvariantCulture);

    /// <summary>The latest era begun by <paramref name="year"/>; years before the first count as the first.</summary>
    public static EquipmentEra ForYear(int year)
    {
        var found = All[0];
        foreach (var era in All)
            if (FromYear(era) <= year) found = era;
        return found;
    }

    /// <summary>The year read from CK3, else the one estimated, else the first era's.</summary>
    public static int CampaignYear(int? dateYear, int? estimatedYear) => dateYear ?? estimatedYear ?? FromYear(All[0]);

    public static string DisplayName(EquipmentEra era) => DisplayName(era, null);

    public static string DisplayName(EquipmentEra era, string? language)
    {
        var name = Table.FirstOrDefault(row => row.Era == era).Name;
        var year = FromYear(era).ToString(CultureInfo.InvariantCulture);
        return name is null ? year : BattleText.For(language).Literal(name) + " (" + year + ")";
    }

    /// <summary>A canonical id (<c>era_1168</c>, any case, BOM and spaces trimmed).</summary>
    public static bool TryParse(string? text, out EquipmentEra era)
    {
        var word = text?.TrimStart('\uFEFF').Trim();
        foreach (var known in All)
        {
            if (string.Equals(word, Id(known), StringComparison.OrdinalIgnoreCase))
            {
                era = known;
                return true;
            }
        }
        era = default;
        return false;
    }
}
