using System;

namespace JalleDex.Core.Battlefield;

// ADR-027, Cavalry on the wings of a battle asks to go between the two armies faster (#690).
// A leader's site has a multiplier on how fast an army can run; the price for rushing is a chance
// to stumble, scaled by the factor.
//
//   factor = 1.1 + 0.1 * wings running faster
//
// "Stumble" here is one check per run; RiderStaysMounted is the check. A run's top speed is the
// men's own speed multiplied by that factor -- see TopSpeed.

/// <summary>
/// How a wing's run quickens, turning the site multiplier into the run's own speed and the chance
/// that its prices bite.
/// </summary>
public static class CavalrySpeed
{
    /// <summary>
    /// 18 m/s -- the men's fast-running rate, ADR-025. On the tile grid the old m/s speed was whole
    /// tiles a second, so this also got an order beyond the storyline: six tiles, most of the length of
    /// the field it is truncated to a whole edge, the same way an order is truncated to a whole
    /// number. A wing asked to reach the men facing it moves faster still, via FactorFor, only on
    /// the 20-battle schedule where a site has set a multiplier -- so the cap matters only against a
    /// site with none, and against a wing riding one faster.
    /// </summary>
    public const float FastestMetresASecond = 18f;

    /// <summary>
    /// The multiplier a run goes at when this is not a battle on a full field, or no wing is going
    /// on between armies -- so the speed is just the men's own speed, FastestPossible's answer to
    /// an order. Where it is, the ordinary leaders run at 1.1 and the rest at 1.2.
    /// </summary>
    public static float FactorFor(float speed, bool fieldBattle, bool wingsRun)
    {
        // The speed passes through unchecked. A value at or below 1 still leaves TopSpeed at the
        // men's own speed.
        return fieldBattle && wingsRun ? speed : 1f;
    }

    /// <summary>
    /// The men's fastest own speed (<paramref name="own"/>) times the run's factor, no faster than
    /// the fastest an order may go by. Nothing for a field with no leader (factor 1) or one whose
    /// men cannot run at all (own 0) -- that, not 0.1, is why the rider never stumbles there: the
    /// same speed gets him there either way.
    /// </summary>
    public static float TopSpeed(float own, float factor)
    {
        // Each of these returns own unchanged, so a factor never slows a run. An own speed already
        // at or past 18 is never pulled down to the cap, so 20 stays 20.
        if (float.IsNaN(own) || float.IsInfinity(own) || float.IsNaN(factor) || float.IsInfinity(factor) || own <= 0f || factor <= 1f || own >= FastestMetresASecond)
        {
            return own;
        }

        // Example: own 10 with factor 1.2 gives 12, and own 16 gives 19.2, capped to 18.
        return Math.Min(FastestMetresASecond, own * factor);
    }
}
