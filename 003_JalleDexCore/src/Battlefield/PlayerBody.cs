/*
 * Finds the player's own hero on a side. It first looks for a hero flagged as the player, then for
 * the lead hero of the player's realm slice named by PlayerRealmIndex. It returns null for
 * non-player sides or when neither is found.
 */
using System;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    public static class PlayerBody
    {
        public static RequestHero On(RequestSide side)
        {
            if (side == null) throw new ArgumentNullException(nameof(side));
            if (!side.IsPlayerSide) return null;

            foreach (RequestHero hero in side.Heroes ?? Array.Empty<RequestHero>())
            {
                if (hero?.IsPlayer == true) return hero;
            }

            if (side.PlayerRealmIndex is not int stated) return null;

            RealmSlice slot = RealmSlices.Plan(side).FirstOrDefault(
                s => s.IsPlayers && s.RealmIndex == stated);
            return slot != null ? GeneralChoice.Lead(slot.Heroes) : null;
        }

        /// <summary>
        /// Compares Ids ordinally; a null or empty Id never matches.
        /// </summary>
        public static bool Is(RequestHero hero, RequestHero body)
            => hero != null && body != null &&
               !string.IsNullOrEmpty(hero.Id) &&
               string.Equals(hero.Id, body.Id, StringComparison.Ordinal);
    }
}
