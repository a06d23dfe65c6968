using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Counts how long each group has stood at a ladder.
    /// After twenty seconds at a wall that is not under attack, that group is reported.
    /// An attack on the wall restarts the count; when the gateway is not open, every count is dropped.
    /// </summary>
    public sealed class LadderHeadway
    {
        /// <summary>
        /// Twenty seconds at a ladder before a group is reported.
        /// </summary>
        public const float Seconds = 20f;

        private readonly Dictionary<(int team, int slot), float> _since =
            new Dictionary<(int, int), float>();

        /// <summary>
        /// Called with the engine's clock each tick.
        /// Returns the side-and-number of every group that has waited long enough.
        /// </summary>
        public ISet<(int team, int slot)> Look(
            float now, bool gatewayOpen, IEnumerable<GateGroup>? groups)
        {
            var follow = new HashSet<(int, int)>();
            if (!gatewayOpen)
            {
                // A closed gateway resets every count, so reopening starts all groups from zero.
                _since.Clear();
                return follow;
            }

            var seen = new HashSet<(int, int)>();
            foreach (var g in groups ?? Enumerable.Empty<GateGroup>())
            {
                if (!g.AtALadder || g.Men <= 0) continue;
                var key = (g.Team, g.Slot);
                seen.Add(key);

                // The first sighting, or any tick with the wall under attack, stamps the clock. A
                // group is reported only on a later tick, e.g. stamped at 100, reported from 120
                // on. It keeps being reported each tick, since the stamp is not renewed.
                if (g.WallUnderAttack || !_since.TryGetValue(key, out var since))
                    _since[key] = now;
                else if (now - since >= Seconds)
                    follow.Add(key);
            }

            // Groups not seen this tick lose their stamp, so a returning group waits a fresh
            // twenty seconds. ToList copies the keys so removal does not alter the collection
            // being walked.
            foreach (var key in _since.Keys.Where(k => !seen.Contains(k)).ToList())
                _since.Remove(key);

            return follow;
        }
    }
}
