using System;

namespace JalleDex.Core.Battlefield;

// ADR-027, Cavalry a commanders who is not with them (#690). The first battle proves the new side of
// the decision works: the left wing took 48% loss and stayed out, the right took 15% and went back.
// The share of men a commander must lose before he brings their horses back is now a setting rather
// than 0.7 written twice in the steering code (Commander.CavalryHasBeenSpent / CavalryIsFitForBattle).
//
// Pure: an int percent (what a player dragged to) becomes the two fractions the field conditions
// compare against their loss, clamped to the ranges a slider has. Where no one dragged -- the Dukedom
// war room's standing rule card, a commander loaded from a save -- the clamped default reads exactly
// 0.7, so the field conditions still do what they did and every test that asserts the 0.7 holds.
// ShareOfPower is deciding in a battle whether the side behind the front line is mostly horse, for
// Transport.CavalryHasBrokenTheBattle.

/// <summary>
/// The share of a commander's men a battle must cost before his cavalry comes back to him,
/// set as a whole percentage the way a slider gives one. DefaultPercent is the 0.7 the field
/// conditions still compare against.
/// </summary>
public static class CavalryReturn
{
    /// <summary>The 0.7 a commander had wherever his rule card left him alone.</summary>
    public const int DefaultPercent = 70;

    /// <summary>The lowest a slider is offered -- 0.3, and still a battle to recall horse from.</summary>
    public const int LeastPercent = 30;

    /// <summary>The highest a slider is offered. 1.0 would be "recall no matter what," which is
    /// what the lower bound on the own cavalry force already does.</summary>
    public const int NeverPercent = 100;

    /// <summary>A slider moves this much at a drag.</summary>
    public const int StepPercent = 5;

    /// <summary>0.7, the share the field conditions still compare against.</summary>
    public const float DefaultShare = DefaultPercent / 100f;

    public static string LabelFor(int percent) => percent >= NeverPercent ? "never" : $"{percent}% lost";

    /// <summary>1/3: a commander keeps his cavalry until he has lost this share of his men. Was 0.7.</summary>
    public const float StaysInShare = 1f / 3f;

    /// <summary>0.38: a commander recalls his cavalry once most of his men are gone. Was 0.7.</summary>
    public const float GoesBackOutShare = 0.38f;

    /// <summary>0.2: how far past returning a battle counts as back over.</summary>
    private const float BackOverTheLine = 0.2f;

    /// <summary>0.95: past this, the next raise means nothing (carried from a max of 1.0).</summary>
    private const float MostBackShare = 0.95f;

    /// <summary>
    /// The percent held to the range a slider is offered over -- for guard rails around a value
    /// that did not come from one.
    /// </summary>
    public static int Clamp(int percent)
    {
        // Bounds only, with no snapping to StepPercent: 10 becomes 30, 140 becomes 100, and 72
        // stays 72.
        return Math.Min(NeverPercent, Math.Max(LeastPercent, percent));
    }

    /// <summary>
    /// The fraction a percent stands for, where none is default -- which is 0.7, so the field
    /// conditions compare against what they always did.
    /// </summary>
    public static float ShareOf(int? percent)
    {
        // A missing percent becomes the 70 default, and 70 / 100f is the same float as 0.7f. An
        // input of 25 clamps to 30 and gives 0.3.
        return Clamp(percent ?? DefaultPercent) / 100f;
    }

    /// <summary>
    /// <see cref="GoesBackOutShare"/> reached: the battle has worn this commander down past the
    /// point he goes back for his cavalry.
    /// </summary>
    public static bool Spent(int men, int most, float loss)
    {
        // A loss of 1 or more never reports spent, and most <= 0 returns before the division.
        // Example: with most 100, men 30 and loss 0.7, the lost share is 70 / 100 = 0.7, so spent.
        // More men than most gives a negative share, never spent.
        return loss < 1f && most > 0 && (most - men) / (float)most >= loss;
    }

    /// <summary>
    /// <see cref="StaysInShare"/> no longer exceeded: the battle has spent enough of this commander
    /// there is no point keeping his horse down.
    /// </summary>
    public static bool FitAgain(int men, int most, float loss)
    {
        // The men needed back, as a share of most, are 1 - loss + 0.2, held to 0.5..0.95. A loss
        // of 0.7 needs 50 of 100 and a loss of 0.3 needs 90. A loss of 0.2 would need 100 but is
        // capped at 95. At 0.7, neither Spent nor FitAgain holds for 31 to 49 men.
        return most > 0 && men >= most * Math.Min(MostBackShare, Math.Max(0.5f, 1f - loss + BackOverTheLine));
    }

    /// <summary>
    /// The share of a side's fighting men on cavalry, 0 to 1 -- for whether the men behind the
    /// front line are mostly horse, which is for a commander to decide that cavalry has broken a
    /// battle.
    /// </summary>
    public static float ShareOfPower(float riders, float all)
    {
        // !(all > 0f) also catches a NaN total, so an empty, negative or non-finite side reads as
        // no cavalry.
        if (!(all > 0f) || float.IsNaN(riders) || float.IsInfinity(riders) || float.IsInfinity(all))
        {
            return 0f;
        }

        // Not clamped: the 0 to 1 range holds only while riders lies between 0 and all.
        return riders / all;
    }
}
