using System.Text;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// What the tourney written into City.Libris is told about outside the floor: the hour at which the
/// bout is set and what might put the weather between the knights before it starts (Chapter 6.2,
/// Chapter 8). The decided hour is authored - the tourney names the hours it will be fought at - and
/// <c>ForBout</c> only restates it, so the record keeps why a bout is set at an hour its listing
/// does not give (a night tourney at Pavia; a contest levelled at noon because semifinals and the
/// final are, custom being custom). There is no day-of randomness for a bout: <c>HourOfDay</c> is
/// live only for a party grouping an army overnight. The culture's compiled gear is chosen there too
/// (Phase 6 step 6.4) - <c>TournamentKit.For</c>, from the trait's own availability clauses the way
/// the army kit is picked from the game's templates.
///
/// <para>The hour and the weather enter the grouping the way the site's do and the way a declared
/// troop level does: at the equip (the party's <c>BattleHours.ForFight</c> and <c>WeatherFor</c>),
/// where Libris and play had to agree unchecked.</para>
/// </summary>
/// <param name="Hour">The hour of day (0-23, game clock; Libris <c>HourOfDay</c>) the bout is set at, from <c>BattleHours</c> - 6, 12, 18, or 21.</param>
/// <param name="HourWhy">Everything that settled the hour - the listing's own reasons (a night tourney, semifinals and the final levelled at noon) and the move to day of <c>ForBout</c> - kept so the setting is clear.</param>
/// <param name="HarshnessPercent">% HarshTimeOfDay, default 100% = off (0-100, Libris integer). Varies 20-50% for evening and overpacked occasions (Chapter 6.2).</param>
/// <param name="RainPercent">% RainChance, default 15% (0-100, Libris integer). Dust, sandstorm, winter: overcast-to-blizzard per Chapter 6.2, unless the region settles the kind.</param>
/// <param name="SeasonalGround">True where the culture's seasonality reshapes the bout (Sturgia's heaviest snow, Chapter 6.2 as revised at 1b).</param>
/// <param name="RandomTimeOfDay">True for the party grouping an army overnight (FF#19 / DOC §9.5).</param>
public sealed record TimeAndWeather(
    int Hour = 12,
    string HourWhy = "noon: random time of day is off",
    int HarshnessPercent = 100,
    int RainPercent = 15,
    bool SeasonalGround = false,
    bool RandomTimeOfDay = false)
{
    /// <summary>The hour a tourney arranges by day - tournaments are held by day - exactly as it was written: nothing to discover, nothing to restate.</summary>
    public static TimeAndWeather AsBefore { get; } = new();

    /// <summary>The hour a tourney bout is played at - moved to day where it was set at another hour.</summary>
    public TimeAndWeather ForBout()
    {
        // BattleHours.ForFight decides the daytime hour; the second argument asks for the
        // tournament reading.
        var byTheSun = BattleHours.ForFight(Hour, true);
        // The same instance comes back when the hour already stands, so HourWhy gains no clause
        // for a move that did not happen.
        return byTheSun == Hour
            ? this
            : this with { Hour = byTheSun, HourWhy = HourWhy + "; a tournament is held by day, so " + BattleHours.Name(byTheSun) };
    }

    /// <summary>
    /// The hour this contest of a tournament is played at - a bout of the round robin or the
    /// single-elimination bracket, or the single-round tournament's contest - levelled at noon
    /// wherever it stood, so not even tiered rules of the listing (one contest levelled at evening or
    /// at dark) can leave one in a tourney bracket or a single-round tourney. A round-robin bout
    /// (round 0) is only moved to day (Chapter 6.2, DOC §2.6). Any other hour is kept in the note.
    /// </summary>
    /// <param name="bracketRound">The round this contest is - 0 the round robin, 1 the semifinal, 2 the final - or null where no bracket is confirmed behind it.</param>
    /// <param name="singleRound">True of a contest decided on arrival rather than in a bracket - the single-round tournament - where there is no round to ask of.</param>
    public TimeAndWeather ForTournamentRound(int? bracketRound = null, bool singleRound = false)
    {
        // singleRound takes precedence over the round: a single-round contest marked round 0 is
        // still levelled at noon, not just moved to day.
        if (!singleRound && bracketRound == 0)
        {
            // A round robin (or its practice) is run by day - an hour either way of noon is the listing's call (Chapter 6.2, DOC 2.6)
            return ForBout();
        }

        // Already at noon: the instance is returned as it is, so no reason is appended for a
        // change that did not happen.
        if (Hour == 12)
        {
            return this;
        }

        // Any round other than 1 or 2 gets the no-confirmed-round wording. That covers null, and
        // also 3 or a negative round.
        string said = singleRound
            ? "a single-round tournament contest is held at noon"
            : bracketRound switch
            {
                1 or 2 => "a tournament semifinal or final is held at noon",
                _ => "a tournament bout with no confirmed bracket round is held at noon",
            };

        // The earlier reasons are kept and the new one is appended. For example, Hour 21 in round
        // 2 becomes Hour 12 with "...; a tournament semifinal or final is held at noon".
        return this with { Hour = 12, HourWhy = HourWhy + "; " + said };
    }

    /// <summary>
    /// Written out by hand in the record's own layout; HourWhy is printed without quotes.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append($"{nameof(TimeAndWeather)} {{ ");
        builder.Append($"{nameof(Hour)} = {Hour}, ");
        builder.Append($"{nameof(HourWhy)} = {HourWhy}, ");
        builder.Append($"{nameof(HarshnessPercent)} = {HarshnessPercent}, ");
        builder.Append($"{nameof(RainPercent)} = {RainPercent}, ");
        builder.Append($"{nameof(SeasonalGround)} = {SeasonalGround}, ");
        builder.Append($"{nameof(RandomTimeOfDay)} = {RandomTimeOfDay} ");
        builder.Append('}');
        return builder.ToString();
    }
}
