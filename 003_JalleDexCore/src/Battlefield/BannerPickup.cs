using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Who picks a banner up, off the ground (TanksAndKings.md 242).
    ///
    /// Two answers that are kept apart on purpose. The first is WHICH MAN, and it is pure: he has to be close, he has
    /// to be free to go (the champion does not leave his lord; a man already running for the flag is not sent again;
    /// a man doing something else, or with both hands full, is not taken off it), he has to be his own side, and the
    /// nearest of whoever is left is sent. The second is WHETHER AND WHEN, which waits for the engine: a banner a
    /// slain enemy carried is worth several of ours, and a banner an ally cannot reach is left to lie.
    /// </summary>
    public static class BannerPickup
    {
        /// <summary>
        /// How close a man has to be to be asked. Twenty metres reads as "the banner that fell near the line" (the
        /// description this was settled with) without a search across the whole field; the nearest wins.
        /// </summary>
        public const float Range = 20f;

        /// <summary>
        /// How long a man is given to reach a flag before the errand is called off.
        /// </summary>
        public const float GiveUpSeconds = 20f;

        /// <summary>
        /// How long a man is held off a banner he could not raise, once he has given up on it.
        ///
        /// Twenty seconds is the errand; this is the time after. It is how a banner that could not be raised for
        /// someone still gets to be raised, by the next man who sees it, without any fellow going straight back to
        /// it the moment after he has trudged away from it.
        /// </summary>
        public const float NotAgainSeconds = 30f;

        /// <summary>
        /// Whether a flag errand that has gone on this long is called off.
        /// </summary>
        public static bool CalledOff(float secondsSinceSent) => secondsSinceSent >= GiveUpSeconds;

        /// <summary>
        /// The man who is asked to carry it; <c>null</c> when no one is close enough, which is the common case and
        /// not a failure.
        /// </summary>
        public static int? Choose(IReadOnlyList<Candidate> men, Spot banner)
        {
            if (men is null) throw new ArgumentNullException(nameof(men));

            int? best = null;
            // Distances are compared squared to avoid a square root, so the 20 m reach becomes 400
            // here.
            double bestDistanceSquared = Range * Range;

            for (int i = 0; i < men.Count; i++)
            {
                var man = men[i];

                // A null entry is skipped rather than thrown on, and any one of these flags rules
                // the man out.
                if (man is null || man.Champion || man.Running || man.Busy || man.HandFull || man.LeftOut || man.OtherRealm)
                    continue;

                // Only X and Y of each Spot count. They are widened to double before subtracting,
                // so the squares are not taken in float.
                double dx = (double)man.At.X - banner.X;
                double dz = (double)man.At.Y - banner.Y;
                double squared = dx * dx + dz * dz;

                if (squared > bestDistanceSquared)
                    continue;

                // Only a man at or inside Range gets here. Before anyone is chosen, a man exactly
                // at Range (squared 400) is still taken. After that, only a strictly nearer man
                // replaces the best, so on a tie the lower index keeps the errand.
                if (best is not null && squared >= bestDistanceSquared)
                    continue;

                best = i;
                bestDistanceSquared = squared;
            }

            // Null for an empty list, or when every man is too far or not free.
            return best;
        }

        /// <summary>
        /// The same choice, for a caller whose men are not shaped as Candidates: the nearest position, among those a
        /// caller has decided are free to be asked, inside <see cref="Range"/> of the banner. <c>eligible</c> is
        /// asked each time a man is a candidate and is the whole of the "is this fellow free" rule where it is used.
        /// </summary>
        public static int? Choose(IReadOnlyList<Spot> positions, Spot banner, Func<int, bool> eligible)
        {
            if (positions is null) throw new ArgumentNullException(nameof(positions));
            if (eligible is null) throw new ArgumentNullException(nameof(eligible));

            int? best = null;
            double bestDistanceSquared = Range * Range;

            for (int i = 0; i < positions.Count; i++)
            {
                var position = positions[i];
                double dx = (double)position.X - banner.X;
                double dz = (double)position.Y - banner.Y;
                double squared = dx * dx + dz * dz;

                if (squared > bestDistanceSquared)
                    continue;

                // Same tie rule as the Candidate overload: the first of two equally near men wins.
                if (best is not null && squared >= bestDistanceSquared)
                    continue;

                // This is asked only for a position that would become the new best. Men out of
                // range or no nearer than the best are never asked, and it can be asked several
                // times in one call, so it must not rely on one call per man.
                if (!eligible(i))
                    continue;

                best = i;
                bestDistanceSquared = squared;
            }

            return best;
        }

        /// <param name="Champion">Travelling with his lord. The champion does not leave him (Campaign.md:14).</param>
        public sealed record Candidate(
            Spot At,
            bool Champion,
            bool Running,
            bool Busy,
            bool HandFull,
            bool LeftOut,
            bool OtherRealm = false);

        /// <summary>
        /// Whether this man should even be watching for the flag being put down.
        ///
        /// Only a man the AI runs, who is not the champion, and who is of our own group and realm, watches for it.
        /// </summary>
        public static bool Raises(bool ownGroup, bool ownRealm, bool champion, bool aiControlled)
        {
            // The champion never watches, even when the AI runs him.
            if (!aiControlled || champion)
                return false;

            return ownGroup && ownRealm;
        }

        /// <summary>
        /// Whether a body on the ground needs the flag's arms put on it. <c>flagArms</c> is the flag's own banner
        /// entry, and <c>hisArms</c> is what the body lies in: the same definition id means the same coat of arms, so
        /// that is the test, rather than an instance being referenced.
        /// </summary>
        public static bool Rearms(string flagArms, string hisArms)
            => !string.IsNullOrEmpty(flagArms)
            && !string.Equals(flagArms, hisArms, StringComparison.Ordinal);
    }
}
