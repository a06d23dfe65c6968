/*
 * Route record holding a way, target, ordered leg spots, entry, width and optional extras, with a
 * helper for path length from a start spot.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

public sealed record HerdRoute(
    HerdWay Way, int Target, IReadOnlyList<Spot> Legs, int Enter, float Width,
    Spot Along = default, float? Inside = null)
{
    /// <summary>
    /// Walks the legs in order and adds each hop's distance from the previous point, so start A
    /// with legs B, C gives A–B plus B–C. Empty Legs gives 0.
    /// </summary>
    public float Metres(Spot from)

        => Legs.Aggregate(
            (at: from, sum: 0f),
            (run, leg) => (leg, run.sum + CavalryWingPlan.MetresBetween(run.at, leg))).sum;

    /// <summary>
    /// True for exactly three of the ways.
    /// </summary>
    public bool AlongARow => Way is HerdWay.AlongHisArchers or HerdWay.NearSide or HerdWay.FarSide;
}
