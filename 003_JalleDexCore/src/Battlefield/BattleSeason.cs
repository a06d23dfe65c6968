namespace JalleDex.Core.Battlefield;

// What the season is at a place and a month, and the ground tag of a battle
// fought there.
public static class BattleSeason
{
    /// <summary>
    /// Length in days of each month, leap years aside.
    /// </summary>
    private static readonly int[] DaysInMonth = [31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31];

    /// <summary>
    /// The regions with a season table of their own. A place in none of them is
    /// read against <see cref="Generic"/>.
    /// </summary>
    public static IReadOnlyList<(string Region, IReadOnlyDictionary<Ck3Season, int[]> Months)> Seasons { get; } =
    [
        Region("seasonal_region_deccan",
            winter: [11, 12, 1, 2], summer: [3, 4, 5]),
        Region("seasonal_region_rajasthan",
            winter: [12, 1, 2, 3], summer: [4, 5, 6], autumn: [10, 11]),
        Region("seasonal_region_bengal",
            winter: [11, 12, 1], spring: [2, 3], summer: [4, 5], autumn: [8, 9, 10]),

        Region("seasonal_region_peninsular_southeast_asia"),
        Region("seasonal_region_maritime_southeast_asia"),
        Region("seasonal_region_east_africa", spring: [3, 4, 5], autumn: [9, 10]),
        Region("seasonal_region_west_africa"),
    ];

    public static IReadOnlyList<string> RegionsAsked { get; } = [.. Seasons.Select(s => s.Region)];

    private static (string Region, IReadOnlyDictionary<Ck3Season, int[]> Months) Region(
        string region, int[]? winter = null, int[]? spring = null, int[]? summer = null, int[]? autumn = null) =>
        (region, Months(winter, spring, summer, autumn));

    /// <summary>The year every place outside the listed regions is judged by.</summary>
    public static IReadOnlyDictionary<Ck3Season, int[]> Generic { get; } =
        Months(winter: [12, 1, 2], spring: [3, 4, 5], summer: [6, 7, 8], autumn: [9, 10, 11]);

    /// <summary>
    /// An omitted season gets no months, so Deccan's June to October fall in no season.
    /// </summary>
    private static IReadOnlyDictionary<Ck3Season, int[]> Months(int[]? winter = null, int[]? spring = null, int[]? summer = null, int[]? autumn = null) =>
        new Dictionary<Ck3Season, int[]>
        {
            [Ck3Season.Winter] = winter ?? [],
            [Ck3Season.Spring] = spring ?? [],
            [Ck3Season.Summer] = summer ?? [],
            [Ck3Season.Autumn] = autumn ?? [],
        };

    public static Ck3Season SeasonOf(int month, Func<string, bool> inRegion) =>
        YearOf(inRegion).FirstOrDefault(s => s.Value.Contains(month)).Key;

    /// <summary>
    /// The ground tag of one place and one day, or null when the month is not
    /// 1 to 12. Winter reads as "fall" in its first half and as "spring" in its
    /// second.
    /// </summary>
    public static string? Ground(int? month, int? day, Func<string, bool> inRegion)
    {
        if (inRegion is null) throw new ArgumentNullException(nameof(inRegion));
        // A null month or one outside 1 to 12 returns before any region's table is read.
        if (month is not (>= 1 and <= 12)) return null;

        var months = YearOf(inRegion);
        // Any season not named below reads as summer.
        return SeasonOf(month.Value, inRegion) switch
        {
            Ck3Season.Spring => "spring",
            Ck3Season.Autumn => "fall",
            Ck3Season.Winter => FirstHalf(months[Ck3Season.Winter], month.Value, day) ? "fall" : "spring",
            _ => "summer",
        };
    }

    /// <summary>
    /// The month must be one of the winter months. Generic winter 12, 1, 2 spans 90 days, half 45:
    /// 10 January is day 41, first half; 20 January is day 51, not.
    /// </summary>
    private static bool FirstHalf(int[] winter, int month, int? day)
    {
        var days = winter.Sum(m => DaysInMonth[m - 1]);
        var before = winter.TakeWhile(m => m != month).Sum(m => DaysInMonth[m - 1]);
        // A null day means mid-month, (31+1)/2 = 16 for January. Other days are clamped to 1
        // through the month's length.
        return before + Math.Max(1, Math.Min(day ?? (DaysInMonth[month - 1] + 1) / 2, DaysInMonth[month - 1])) <= days / 2;
    }

    /// <summary>
    /// The first listed region the place is in wins. With none, the default tuple's null Months
    /// falls back to Generic.
    /// </summary>
    private static IReadOnlyDictionary<Ck3Season, int[]> YearOf(Func<string, bool> inRegion) => Seasons.FirstOrDefault(s => inRegion(s.Region)).Months ?? Generic;
}
