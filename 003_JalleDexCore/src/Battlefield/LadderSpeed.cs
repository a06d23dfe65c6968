using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Decides whether the ladders go, either because the game sends them itself
    /// or because a siege engine has run far enough along its road.
    /// </summary>
    public static class LaddersWithTheRam
    {
        /// <summary>
        /// The fraction of the road an engine must have run before the ladders go.
        /// </summary>
        public const double ShareOfTheRoad = 0.25d;

        /// <summary>
        /// Do the ladders go?
        /// </summary>
        /// <param name="bannerlordSendsThem">
        /// Whether the game already sends them; then the answer is always yes.
        /// </param>
        /// <param name="engines">
        /// How far along its road each engine has run, and the length of that road.
        /// </param>
        public static bool Go(bool bannerlordSendsThem, IEnumerable<EngineOnItsRoad> engines)
        {
            if (bannerlordSendsThem) return true;
            // A null list counts as no engines, and one engine past a quarter is enough. A null
            // entry throws in ShareTravelled.
            return (engines ?? Enumerable.Empty<EngineOnItsRoad>())
                .Any(l => ShareTravelled(l) is double d && d >= ShareOfTheRoad);
        }

        /// <summary>
        /// How far along its road an engine is, as a share between 0 and 1.
        /// A road whose length is not positive answers nothing.
        /// </summary>
        public static double? ShareTravelled(EngineOnItsRoad engine)
        {
            if (engine is null) throw new ArgumentNullException(nameof(engine));
            // Written as a negated comparison so a NaN length also answers null. Such an engine
            // never makes the ladders go.
            if (!(engine.RoadLength > 0)) return null;
            // The share is clamped to 0..1. For example, 30 of 100 gives 0.3, which passes 0.25;
            // 120 of 100 gives 1; -5 gives 0.
            return Math.Max(0d, Math.Min(1d, engine.Travelled / engine.RoadLength));
        }
    }

    /// <summary>
    /// Where an engine is on its road: the distance it has covered and the road's length.
    /// </summary>
    public sealed record EngineOnItsRoad(double Travelled, double RoadLength);
}
