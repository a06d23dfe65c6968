/*
 * Decides whether one cavalry group splits into two wings this turn, and returns the verdict with
 * a reason for the log. Decide checks in a fixed order and stops at the first test that fails, so
 * the reason names only that obstacle. The checks are: not cavalry, already a wing, other AI
 * cavalry present, too few men, no general or too little Tactics, and no free group.
 */
namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Split is true only when every check in Decide passes; Why is a readable sentence in either
    /// case.
    /// </summary>
    public sealed record CavalryWingsDecision(bool Split, string Why);

    public static class CavalryWings
    {
        public const int MinimumMen = 20;

        public static int MinimumTactics => CommanderTactics.FirstPlan;

        /// <summary>
        /// Whether the riders so far left in one group become two wings this turn.
        /// </summary>
        public static CavalryWingsDecision Decide(
            bool cavalry, int men, int otherCavalryUnderTheAi,
            int? generalTactics, bool alreadyAWing, bool freeGroup)
        {
            if (!cavalry) return No("it is not cavalry");
            if (alreadyAWing) return No("it is already one of two wings");

            if (otherCavalryUnderTheAi > 0)
            {
                return No("the sergeants already command " + Count(otherCavalryUnderTheAi)
                    + " other cavalry group(s), so the plan has its wings");
            }

            // With 19 men the result is "19 riders are too few for two wings of ten", and with 20
            // men this check passes.
            if (men < MinimumMen) return No(Count(men) + " riders are too few for two wings of ten");

            // A null generalTactics means the team has no general, which is different from a
            // general whose Tactics is low.
            if (generalTactics is not { } tactics) return No("the team has no general to plan it");
            if (tactics < MinimumTactics)
            {
                return No("the general's Tactics " + Count(tactics) + " is below " + MinimumTactics
                    + ", CK3 martial " + CommanderTactics.MartialFor(MinimumTactics));
            }

            if (!freeGroup) return No("all eight groups are taken, so the second wing has nowhere to stand");

            return new CavalryWingsDecision(true, "the general's Tactics " + Count(tactics)
                + " is at least " + MinimumTactics);
        }

        static CavalryWingsDecision No(string why) => new(false, why);
        /// <summary>
        /// Uses the invariant culture so the digits in reasons do not change with the machine's
        /// locale.
        /// </summary>
        static string Count(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
