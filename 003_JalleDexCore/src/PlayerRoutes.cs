using System;

namespace JalleDex.Core
{
    /// <summary>
    /// The decision between the catch file and the campaign tree at the moment a game reaches the main
    /// menu: which of the two outranks, and how long an armed game waits for its catch to come.
    /// </summary>
    public static class PlayerRoutes
    {
        /// <summary>
        /// How long an armed game waits for its catch to come before hunting the player itself.
        /// </summary>
        public static readonly TimeSpan CatchGrace = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The catch when there is one; the menu when no campaign is there; waiting for the catch when it
        /// was armed before the campaign came, or the player was lost less than <see cref="CatchGrace"/>
        /// ago; otherwise hunting the player.
        /// </summary>
        public static PlayerRoute Decide(bool haveCatch, bool campaignPresent, bool catchArmed,
            bool armedBeforeCampaign, DateTime? lostPlayerAt, DateTime now)
        {
            // The catch outranks everything.
            if (haveCatch) return PlayerRoute.UseCatch;
            // With no campaign there, even an armed catch is not waited for.
            if (!campaignPresent) return PlayerRoute.AtMenu;

            // Armed before the campaign came, the game waits with no time limit.
            if (catchArmed && armedBeforeCampaign) return PlayerRoute.WaitForCatch;
            // A loss exactly CatchGrace ago no longer waits; a loss time later than now gives a
            // negative difference and waits.
            if (catchArmed && lostPlayerAt is DateTime lostAt && now - lostAt < CatchGrace)
                return PlayerRoute.WaitForCatch;

            // Also reached when the catch is armed but no loss time was given.
            return PlayerRoute.Hunt;
        }
    }
}
