using System;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Whether the enemy's deployment is deferred to a cinematic in a battle.
    /// </summary>
    public static class EnemyCinematicDeploymentPolicy
    {
        /// <summary>Whether the convention applies to the enemy in this battle; it currently never does.</summary>
        public static bool DefersEnemy(BattleRequest request)
        {
            // A null request throws even though the answer never depends on it.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // No request leads to deferral.
            return false;
        }
    }
}
