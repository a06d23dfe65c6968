namespace JalleDex.Ck3;

/// <summary>
/// The calendar a character's `birth` tick turns into: ticks are in-game hours, 365 days to a
/// year and no leap years.
/// </summary>
public static class Ck3CampaignDate
{
    /// <summary>
    /// `8760 = 365 x 24` hours.
    /// </summary>
    const int HoursPerYear = 8760;

    /// <summary>
    /// The tick year that counts as year zero.
    /// </summary>
    const int EpochOffset = 5000;

    /// <summary>
    /// Each era's earliest **year**, latest era first.
    /// </summary>
    static readonly (string Era, int FromYear)[] Eras =
    [
        ("culture_era_late_medieval", 1200),
        ("culture_era_high_medieval", 1050),
        ("culture_era_early_medieval", 900),
        ("culture_era_tribal", 0),
    ];

    /// <summary>The era a year belongs to.</summary>
    public static string EraOf(int year) => Eras.First(e => year >= e.FromYear).Era;

    /// <summary>Month lengths: 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31.</summary>
    static readonly int[] MonthLengths = [31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31];

    /// <summary>
    /// A character's birth reads as `(BirthYear, BirthDayOfYear)` — day 0 is January 1.
    /// </summary>
    public readonly record struct Born(int BirthYear, int BirthDayOfYear)
    {
        /// <summary>
        /// Null when the year falls outside 1 to 3000.
        /// </summary>
        public static Born? From(uint hours)
        {
            // Dividing as uint keeps large ticks positive. Example: 53,141,352 hours is tick year
            // 6066, so year 1066, and the remainder of 3,192 hours is day 133.
            var year = (int)(hours / (uint)HoursPerYear) - EpochOffset;
            // The remainder is 0 to 8,759 hours, so the day is always 0 to 364. Ticks below 5001 x
            // 8760 give a year under 1 and no birth.
            return year is < 1 or > 3000 ? null : new Born(year, (int)(hours % (uint)HoursPerYear) / 24);
        }
    }

    /// <summary>
    /// The year the characters read agree on, how many characters were read and how many of
    /// them agree.
    /// </summary>
    public readonly record struct Reading(int Year, int From, int Agreeing)
    {
        public override string ToString() => $"{Year} AD (from {Agreeing} of {From} character(s))";
    }

    /// <summary>
    /// A day by year, month (0 is January) and day of the month (0 is the first).
    /// </summary>
    public readonly record struct CalendarDay(int Year, int Month, int Day);

    /// <summary>
    /// The calendar day a tick falls on, or null when the tick is not a date.
    /// </summary>
    public static CalendarDay? DayOf(uint hours)
    {
        var born = Born.From(hours);
        if (born is not { } person)
        {
            return null;
        }

        var rest = person.BirthDayOfYear;

        // Day 133 passes January (31), February (28), March (31) and April (30), leaving 13: month
        // 4, day 13, shown as 14 May.
        for (var month = 0; month < MonthLengths.Length; month++)
        {
            if (rest < MonthLengths[month])
            {
                return new CalendarDay(person.BirthYear, month, rest);
            }

            rest -= MonthLengths[month];
        }

        // Only reached for a day of 365 or more, which From never gives.
        return null;
    }

    static readonly string[] MonthNames =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>
    /// The month by **name**, day first: `14 May 1010`.
    /// </summary>
    public static string? Describe(uint hours)
    {
        if (DayOf(hours) is not { } day)
        {
            return null;
        }

        // Day is zero-based, hence the + 1.
        return $"{day.Day + 1} {MonthNames[day.Month]} {day.Year}";
    }

    /// <summary>
    /// The same day written out: `14th of May, 1010 AD`.
    /// </summary>
    public static string? Long(uint hours)
    {
        if (DayOf(hours) is not { } day)
        {
            return null;
        }

        return $"{Ordinal(day.Day + 1)} of {MonthNames[day.Month]}, {day.Year} AD";
    }

    /// <summary>The same day in the given language, as the shipped date formats write it.</summary>
    public static string? Long(uint hours, string? language, string? ck3Build = null) =>
        Ck3DateFormats.Shipped.Long(hours, language, ck3Build);

    public static string? YearOnly(int year, string? language, string? ck3Build = null) =>
        Ck3DateFormats.Shipped.YearOnly(year, language, ck3Build);

    static string Ordinal(int n)
    {
        // 11, 12 and 13 (also 111, 112, 113) take "th". Otherwise the last digit decides: 1st,
        // 22nd, 23rd, 24th.
        var suffix = n % 100 is 11 or 12 or 13
            ? "th"
            : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };

        return n + suffix;
    }

    /// <summary>
    /// The current year read from characters' birth ticks and ages: the latest year they give,
    /// with how many characters agree on it. Null when no character gives one.
    /// </summary>
    public static Reading? Of(IEnumerable<(uint, int)> people)
    {
        if (people == null)
        {
            return null;
        }

        // Ticks that are not a date and ages outside 0 to 129 are dropped, so they count in
        // neither From nor Agreeing. Example: born 1040 and aged 26 gives 1066.
        var dates = people.Select(p => (born: Born.From(p.Item1), p.Item2)).Where(p => p.born.HasValue && p.Item2 is >= 0 and < 130).Select(p => p.born!.Value.BirthYear + p.Item2).ToList();

        if (dates.Count == 0)
        {
            return null;
        }

        // The maximum is taken, and the agreement count says how many characters share it.
        var year = dates.Max();

        // From counts only the characters kept, not all those passed in.
        return new Reading(year, dates.Count, dates.Count(y => y == year));
    }
}
