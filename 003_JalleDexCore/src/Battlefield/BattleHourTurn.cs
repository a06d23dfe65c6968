using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>One hour's ruling for a battle, whole in its own words: where the battlefield stands as it
/// starts, the hours left in the round once it has, whether this battle used one of them, and why.</summary>
public sealed record BattleHourTurn(int Hour, IReadOnlyList<int> ToCome, bool Dealt, string Why);

/// <summary>A drawn round's state between battles: the hours still to come, and the hour the round was
/// last dealt — which stands at the head of the next round, so a redraw at the round's boundary can never
/// open on what just stood.</summary>
public sealed record BattleHourRound(IReadOnlyList<int> ToCome, int? Last)
{
    /// <summary>
    /// A turn that was not dealt (random off) leaves the round untouched, so turning random back on
    /// resumes the same round.
    /// </summary>
    public BattleHourRound After(BattleHourTurn turn) =>
        turn.Dealt ? new BattleHourRound(turn.ToCome, turn.Hour) : this;
}

public static class BattleHours
{
    public const int Morning = 6;
    public const int Noon = 12;
    public const int Afternoon = 15;
    public const int Evening = 18;
    public const int Night = 22;

    /// <summary>
    /// This order is also the order the night hour is appended after in Offered.
    /// </summary>
    public static IReadOnlyList<int> Daylight { get; } = new[] { Morning, Noon, Afternoon, Evening };

    /// <summary>The hours on offer: the daylight ones, plus the night's when the battle is one that night
    /// is offered on.</summary>
    public static IReadOnlyList<int> Offered(bool includeNight) =>
        includeNight ? Daylight.Concat(new[] { Night }).ToArray() : Daylight;

    /// <summary>
    /// Hours outside the named five read as the plain hour, for example "14:00".
    /// </summary>
    public static string Name(int hour) => hour switch
    {
        Morning => "morning",
        Noon => "noon",
        Afternoon => "afternoon",
        Evening => "evening",
        Night => "night",
        _ => $"{hour}:00",
    };

    /// <summary>The hour a battle opens on, in full: <paramref name="toCome"/> the hours still left in its
    /// round, <paramref name="last"/> the round's most recent hour, <paramref name="rng"/> the drawing.</summary>
    /// <remarks>
    /// Off means noon, every time — nothing is asked of <paramref name="rng"/>, and no round is in
    /// progress. On, the opener comes from what is left of the round and stands in the ruling's own words.
    /// </remarks>
    public static BattleHourTurn Next(bool random, bool includeNight,
        IReadOnlyList<int>? toCome, int? last, Random rng)
    {
        // The remaining hours pass through unchanged, or empty when null. Dealt is false, so After
        // keeps the round as it was.
        if (!random)
            return new BattleHourTurn(Noon, toCome ?? Array.Empty<int>(), false,
                "noon: random time of day is off");
        // When last is null, the predicate matches no hour.
        var turn = FairRotation.Next(Offered(includeNight), toCome, hour => hour == last, rng: rng);
        // For example, Why reads "evening: random time of day, night included, night to come".
        string coming = turn.ToCome.Count == 0
            ? "the last of its round"
            : $"{string.Join(", ", turn.ToCome.Select(Name))} to come";
        return new BattleHourTurn(turn.Next, turn.ToCome, true,
            $"{Name(turn.Next)}: random time of day{(includeNight ? ", night included" : string.Empty)}, {coming}");
    }

    /// <summary>
    /// The hour the battle is simulated at: a bout's night battle is fought at evening, while the offered
    /// night hour still stands as the round's last; every other hour is simulated as offered.
    /// </summary>
    public static int ForFight(int hour, bool bout) => bout && hour == Night ? Evening : hour;
}
