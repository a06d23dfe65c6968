// src/JalleDex.Core/Battlefield/KingsGuardOnTheField.cs
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// What the king's guard is told to do on the field, and why.
    /// </summary>
    public sealed record KingsGuardOrder(KingsGuardMove Move, string Why);

    /// <summary>
    /// What the king's guard does on a field: whom it forms up around or follows, and how its behaviours
    /// are weighed.
    /// </summary>
    public static class KingsGuardOnTheField
    {
        /// <summary>
        /// The behaviour a guard that follows its lord is weighted toward.
        /// </summary>
        public const string Follows = "BehaviorProtectGeneral";

        /// <summary>
        /// One for the follow behaviour, zero for any other.
        /// </summary>
        public static float FollowWeight(string behaviour)
            => string.Equals(behaviour, Follows, StringComparison.Ordinal) ? 1f : 0f;

        /// <summary>
        /// Weighs the group's behaviours, keeping their order: the follow behaviour at one, the rest at zero.
        /// </summary>
        /// <param name="behaviours">The group's behaviours.</param>
        /// <returns>
        /// The weights, or null when none of the behaviours is the follow one.
        /// </returns>
        public static IReadOnlyList<float> FollowWeights(IReadOnlyList<string> behaviours)
        {
            // A null list, an empty one, or one with no follow behaviour gives null rather than
            // all zeros. Example: ["A", "BehaviorProtectGeneral"] gives [0, 1].
            if (behaviours == null || !behaviours.Any(each => string.Equals(each, Follows, StringComparison.Ordinal)))
                return null;
            return behaviours.Select(FollowWeight).ToList();
        }

        /// <summary>
        /// What the king's guard does, given who is the general and whether the guard is the player's own.
        /// </summary>
        /// <param name="followsTheKing">
        /// Whether the player's own guard follows the king rather than waiting on the order bar.
        /// </param>
        public static KingsGuardOrder Decide(int guardMen, bool playersOwn, string king, bool kingOnField, string general, bool kingIsGeneral, bool generalsGroupReady, bool followsTheKing = false, bool sergeantsCommand = false)
        {
            // The flag picks the rule set for each battle. The two differ only when the king is on
            // the field but is not the general.
            if (BattleAi.ThisBattleIsV3)
                return Decide(guardMen, playersOwn, king, kingOnField, general, kingIsGeneral, generalsGroupReady, followsTheKing, sergeantsCommand, v3: true);
            return DecideV2(guardMen, playersOwn, king, kingOnField, general, kingIsGeneral, generalsGroupReady, followsTheKing, sergeantsCommand);
        }

        /// <summary>
        /// This keeps the older rules whatever the flag says.
        /// </summary>
        public static KingsGuardOrder DecideV2(int guardMen, bool playersOwn, string king, bool kingOnField, string general, bool kingIsGeneral, bool generalsGroupReady, bool followsTheKing = false, bool sergeantsCommand = false)
            => Decide(guardMen, playersOwn, king, kingOnField, general, kingIsGeneral, generalsGroupReady, followsTheKing, sergeantsCommand, v3: false);

        static KingsGuardOrder Decide(int guardMen, bool playersOwn, string king, bool kingOnField, string general, bool kingIsGeneral, bool generalsGroupReady, bool followsTheKing, bool sergeantsCommand, bool v3)
        {
            // Zero or fewer men always means Stay, ahead of every other rule, the player's own
            // guard included.
            if (guardMen <= 0)
                return new KingsGuardOrder(KingsGuardMove.Stay, "none of its men are on the field");
            // This is checked before the king's presence, so the player's guard that does not
            // follow the king always lands on the order bar, even with the king off the field.
            if (playersOwn && !followsTheKing)
                return new KingsGuardOrder(
                    KingsGuardMove.OwnGroup,
                    "it is your own group on the order bar, with your standard, and " + (sergeantsCommand ? "fights as the sergeants command your army until you order it" : "holds where it deployed until you order it"));
            KingsGuardMove own = playersOwn ? KingsGuardMove.HoldsOwnGround : KingsGuardMove.StayWithKing;
            string ownName = playersOwn ? "it stays your own group on the order bar" : "it stays with the champions";
            if (!kingOnField)
                return new KingsGuardOrder(own, $"{king} is not on the field, so {ownName}");
            if (!kingIsGeneral)
            {
                // Only the v3 rules form an AI guard around another general. The player's own
                // guard, or any guard when no general is named, stays put, and a null general
                // prints as "nobody".
                if (!v3 || playersOwn || general == null)
                    return new KingsGuardOrder(own, $"Bannerlord made {general ?? "nobody"} the team's general, not {king}, and a guard follows the general, so {ownName}");
                // Until the general's group exists, the guard is told to make it before forming.
                if (!generalsGroupReady)
                    return new KingsGuardOrder(KingsGuardMove.MakeTheGeneralsGroupAndForm, $"{general}'s own group is made first, the way Bannerlord makes a general's, and the guard forms up around {general}, the team's general, whom {king} fights under");
                return new KingsGuardOrder(KingsGuardMove.Form, $"it forms up around {general}, the team's general, whom {king} fights under");
            }
            // The king leads and the guard is the player's, so it follows rather than forms.
            if (playersOwn)
                return FollowsYou(king);
            if (!generalsGroupReady)
                return new KingsGuardOrder(KingsGuardMove.MakeTheGeneralsGroupAndForm, $"{king}'s own group is made first, the way Bannerlord makes a general's, and the guard forms up around {king}");
            return new KingsGuardOrder(KingsGuardMove.Form, $"it forms up around {king}, the team's general");
        }

        /// <summary>
        /// The guard is the player's own group and follows the king by Bannerlord's own Follow order.
        /// </summary>
        static KingsGuardOrder FollowsYou(string king)
        {
            return new KingsGuardOrder(
                KingsGuardMove.FollowsYou,
                $"it is your own group on the order bar, with your standard, and follows {king} by Bannerlord's own Follow order, as the order bar's Follow Me gives it; it charges if he goes down");
        }
    }
}
