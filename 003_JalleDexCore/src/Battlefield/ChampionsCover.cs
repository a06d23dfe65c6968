/*
 * Holds tuning numbers and small pure helpers that weigh a champion's men and strength against an
 * enemy's. HeldBy counts his men already held by our nearby foot, and FreeToMeetThem and
 * FreeStrength subtract them. The result goes with the enemy's strength to Favourable, and Odds
 * and ShortOfTheOdds write the same two numbers for log lines. Spent and FitAgain compare current
 * men against the most he had. The two-pass helpers combine this pass's reading with the previous
 * one's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public static class ChampionsCover
    {
        public const int GoInTactics = 20;

        public const int GoInTacticsV3 = 10;

        public const int ArchersTactics = 30;

        public const float RestSeconds = 6f;

        /// <summary>How far behind his own line a champion leads, in metres.</summary>
        public const float BehindTheRowsMetres = 15f;

        public const float StillWalkingUpMetres = 150f;

        public const float BehindTheFightMetres = 50f;

        public const float BesideMetres = 5f;

        public const float MeetsMetres = 60f;

        public const float MeetsOnFootMetres = 25f;

        public const float MostChaseMetres = 150f;

        public const float ArrivedMetres = 30f;

        public const int FlankTactics = 20;

        public const int FlankTacticsV3 = 10;

        public const int FewestForAFlank = 5;

        public const float FlankThreatMetres = 150f;

        public const float HoldsTheFlankSeconds = 15f;

        public const float SpentShare = 0.65f;

        public const float BackShare = 0.5f;

        public const int MostToOne = 4;

        public const float FavourableOdds = 1.5f;

        public const float WithItMetres = 30f;

        public const float ComingAtThemMetres = 30f;

        /// <summary>
        /// Clamps both ways: 10 men with 14 held gives 0, and a negative held count is treated as
        /// 0.
        /// </summary>
        public static int FreeToMeetThem(int men, int heldByOurs) => Math.Max(0, men - Math.Max(0, heldByOurs));

        /// <summary>
        /// With MostToOne at 4, 10 men can answer up to 40 of theirs.
        /// </summary>
        public static bool CanAnswer(int men, int theirs) => theirs <= men * MostToOne;

        /// <summary>
        /// With 100 at most, fewer than 35 men is spent. A most of 0 is never spent.
        /// </summary>
        public static bool Spent(int men, int most) => most > 0 && men < most * (1f - SpentShare);

        /// <summary>
        /// With 100 at most, 50 men is fit again, so a group with 35 to 49 men is neither spent nor
        /// fit again.
        /// </summary>
        public static bool FitAgain(int men, int most) => most > 0 && men >= most * BackShare;

        /// <summary>
        /// Falls back to the men count, never below 0, when power is zero, negative, NaN or
        /// infinite.
        /// </summary>
        public static float StrengthOf(float power, int men) =>
            power > 0f && !float.IsNaN(power) && !float.IsInfinity(power) ? power : Math.Max(0, men);

        public static float FreeStrength(float strength, int men, int heldByOurs)
        {
            if (men <= 0) return 0f;
            // Scales strength by the share of men not held: strength 80, 20 men and 5 held gives
            // 80 * 15 / 20 = 60.
            return strength * FreeToMeetThem(men, heldByOurs) / men;
        }

        /// <summary>
        /// Against 60 free, 90 of theirs is exactly 1.5 to 1 and counts as favourable.
        /// </summary>
        public static bool Favourable(float theirs, float hisFree) => theirs >= hisFree * FavourableOdds;

        public static int HeldBy(AdvanceBody his, IEnumerable<AdvanceBody> ours)
        {
            int held = 0;
            foreach (AdvanceBody body in ours ?? Array.Empty<AdvanceBody>())
            {
                // Only foot bodies with men count. A body whose Gap to his is 8 or less adds all
                // of its men.
                if (body.Riders || body.Men <= 0) continue;
                if (RegimentAdvance.Gap(body, his) <= 8f) held += body.Men;
            }
            return held;
        }

        public static bool WithItOverTwoPasses(bool now, bool? before, bool going)
        {
            // On the first pass there is no earlier reading, so this pass's value stands alone.
            if (before is not { } before_) return now;
            // While going, either pass being true keeps it true, but staying put needs both passes
            // to agree.
            return going ? now || before_ : now && before_;
        }

        public static int HeldOverTwoPasses(int now, int? before, bool going)
        {
            if (before is not { } before_) return now;
            // While going, the smaller held count wins, leaving more of his men free. Otherwise
            // the larger count wins.
            return going ? Math.Min(now, before_) : Math.Max(now, before_);
        }

        /// <summary>For a log line: the two numbers a flank decision was made on, and the ratio they make.</summary>
        public static string Odds(float theirs, float hisFree)
        {
            // Zero or negative free strength takes the second form, which avoids dividing by zero.
            return !(hisFree <= 0f)
                ? string.Format(
                    "{0:0.00} to 1, their strength {1:0.#} against his {2:0.#} free to meet them there",
                    theirs / hisFree, theirs, hisFree)
                : string.Format(
                    "their strength {0:0.#} with none of his free to meet them there", theirs);
        }

        public static string ShortOfTheOdds(float theirs, float hisFree)
            => string.Format("{0}, short of the {1:0.0} to 1 they go at", Odds(theirs, hisFree), FavourableOdds);
    }
}
