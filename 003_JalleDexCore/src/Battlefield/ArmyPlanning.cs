#nullable enable
// JalleDex.Core/Battlefield/ArmyPlanning.cs

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JalleDex.Core.Battlefield;

/// <summary>One score on an option : the working out behind it.</summary>
public sealed record PlanScore(
    ArmyPlanKind Kind,
    string? Refused,
    float Fit = 1f,      // do I have the strength for it
    float Strength = 1f, // have I MORE of it than the other
    float Ground = 1f,   // is this ground I want to own
    float Leaning = 1f,
    float Traits = 1f,
    float Misread = 1f,
    float Luck = 1f)
{
    /// <summary>
    /// A refused option scores 0 whatever its factors, and any one factor of 0 also zeroes the
    /// product. Luck is left out here and only applied in WithLuck, e.g. 1.2 x 0.5 = 0.6, then x
    /// 1.1 luck = 0.66.
    /// </summary>
    public float Score => Refused is null ? Fit * Strength * Ground * Leaning * Traits * Misread : 0f;

    public float WithLuck => Score * Luck;
}

/// <summary>What plan to fight on, when there are two to choose of.</summary>
public sealed record PlanChoice(
    ArmyPlan Plan,
    float Score,
    IReadOnlyList<PlanScore> Scores,
    IReadOnlyList<ArmyPlanKind> Among,
    IReadOnlyList<string> Deck,
    int OpenSide,
    ArmyPlanKind? OtherSideDrew = null) {
    /// <summary>
    /// Under V3 a nonzero gap picks its own sign. On a tie OpenSide wins, and if that is 0 too, an
    /// odd seed gives -1 and an even one gives 1.
    /// </summary>
    public int StrongSide(int apart, int seed) {
        return BattleAi.ThisBattleIsV3
            ? (apart == 0
                ? (OpenSide == 0
                    ? ((seed & 1) != 0 ? -1 : 1)
                    : OpenSide)
                : Math.Sign(apart))
            : StrongSideV2(apart, seed);
    }

    public string Describe() {
        // Invariant culture keeps the decimal point the same whatever the machine's locale.
        static string Said(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        sb.Append(Plan.Kind).Append(' ').Append(Said(Score)).Append(" of ")
          .Append(string.Join(", ", Among));
        if (OtherSideDrew is { } drew) sb.Append(", the other side having drawn ").Append(drew);
        foreach (var candidate in Scores)
        {
            sb.Append("; ").Append(candidate.Kind).Append(' ');
            if (candidate.Refused is not null)
                sb.Append("no: ").Append(candidate.Refused);
            else
                sb.Append(Said(candidate.WithLuck)).Append(" = fit ").Append(Said(candidate.Fit))
                  .Append(" x strength ").Append(Said(candidate.Strength))
                  .Append(" x ground ").Append(Said(candidate.Ground))
                  .Append(" x people ").Append(Said(candidate.Leaning))
                  .Append(" x traits ").Append(Said(candidate.Traits))
                  .Append(" x misread ").Append(Said(candidate.Misread))
                  .Append(" x luck ").Append(Said(candidate.Luck));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A set OpenSide always wins. With none, equal counts go to 1.
    /// </summary>
    public int StrongSideV2(int ridersLeft, int ridersRight)
    {
        if (OpenSide == 0)
            return ridersLeft <= ridersRight ? 1 : -1;
        return OpenSide;
    }
}

/// <summary>Where a side has threaded so far, and how close it is to wheeling.</summary>
public sealed record PlanState(
    ArmyPlan Plan,
    float ChosenAt,
    int Changes = 0,
    float LookedAt = float.NegativeInfinity,
    PlanEvent Pending = PlanEvent.None);

/// <summary>What a Think did about the plan, and what it says in its own words.</summary>
public readonly record struct PlanChange(
    PlanState State,   // what the column will say now, whether or not this moved it
    bool Changed,
    string? Why);
