/*
 * Plans infantry melee behaviour in three parts. Contact and NextFight track whether a unit is
 * still engaged, using a memory value that holds a low-contact start time. FightsItOut and IsTaken
 * decide whether a unit holds on under attack. Frame turns a soldier's lane, facing and nearest
 * enemy into a capped movement goal with a footwork mode. Callers of NextFight must pass back the
 * memory returned by the previous call, because the exit timer only counts across calls.
 */
using System;
using System.Linq;
using System.Numerics;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Result of Frame: Position is the goal point, at most one capped step from the soldier, and
    /// Facing is the normalised facing.
    /// </summary>
    public readonly record struct InfantryMeleeFrame(
        Spot Position,
        Spot Facing,
        InfantryMeleeFootwork Footwork);

    /// <summary>
    /// The Another fields default to zero, so NextFight never switches targets unless the caller
    /// fills them in.
    /// </summary>
    public readonly record struct InfantryFightRead(
        int Present,
        int NearOpponent,
        int OpponentsNear,
        int OpponentMen,
        int NearAnother = 0,
        int OthersNear = 0,
        int AnotherMen = 0);

    public static class InfantryNativeMelee
    {
        public const float EnterContactMetres = 4.5f;
        public const float LocalEnemyMetres = 6.0f;
        public const float ContactExitSeconds = 5.0f;
        public const float FileHalfLane = 1.2f;
        public const float MaximumLocalStep = 1.0f;
        public const float MaximumClosingStep = 2.0f;
        public const float MaximumFrontExcursion = 3.5f;
        public const float TakesTheBlowSeconds = 3.0f;
        public const float LoosedShare = 0.1f;
        public const int SpentMen = 3;
        public const int TakesNextMen = 3;

        /// <summary>
        /// Holds when attacking. Otherwise it needs all of these: the unit is not inItsRanks, the
        /// contact time is finite and at least TakesTheBlowSeconds, and IsTaken is true.
        /// </summary>
        public static bool FightsItOut(bool onTheAttack, float secondsInContact,
            int near, int present, bool inItsRanks = false) =>
            onTheAttack || (!inItsRanks && Finite(secondsInContact) &&
                secondsInContact >= TakesTheBlowSeconds && IsTaken(false, near, present));

        /// <summary>
        /// Needs at least a LoosedShare fraction of present men near; with 30 present that is 3.
        /// </summary>
        public static bool IsTaken(bool onTheAttack, int near, int present) =>
            onTheAttack || near >= present * LoosedShare;

        public static InfantryFight NextFight(
            InfantryNativeContactMemory previous, in InfantryFightRead read,
            float now, out InfantryNativeContactMemory memory)
        {
            // With fewer than SpentMen opponent men the near counts are zeroed, so contact can
            // only run out its gap timer and the fight ends unless a switch succeeds.
            bool spenalty = read.OpponentMen < SpentMen;
            memory = Contact(previous, true, true, read.Present,
                spenalty ? 0 : read.NearOpponent, spenalty ? 0 : read.OpponentsNear, now);
            if (!spenalty && memory.Active && memory.LowContactSince == null)
                return InfantryFight.GoesOn;
            // Switching needs at least TakesNextMen men in the other group and near it, and either
            // a spent current opponent or more men near the other group.
            if (read.AnotherMen >= TakesNextMen && read.NearAnother >= TakesNextMen &&
                (spenalty || read.NearAnother > read.NearOpponent))
            {
                // Built from previous rather than memory, so any running low-contact timer carries
                // over to the new opponent.
                var next = Contact(previous, true, true, read.Present,
                    read.NearAnother, read.OthersNear, now);
                if (next.Active)
                {
                    memory = next;
                    return InfantryFight.OnAtAnother;
                }
            }
            return spenalty || !memory.Active
                ? InfantryFight.Over
                : InfantryFight.GoesOn;
        }

        /// <summary>
        /// Needs both vectors longer than 0.5 and a cosine of at least 0.9999, which allows less
        /// than about one degree of difference.
        /// </summary>
        public static bool SameFacing(Spot actual, Spot committed)
        {
            if (!Finite(actual) || !Finite(committed))
                return false;
            float la = Length(actual);
            float lc = Length(committed);
            return la > 0.5f && lc > 0.5f && Dot(actual, committed) / (la * lc) >= 0.9999f;
        }

        public static InfantryNativeContactMemory Contact(
            InfantryNativeContactMemory previous,
            bool eligible,
            bool offensivePermission,
            int present,
            int nearFoot,
            int distinctNearEnemies,
            float now)
        {
            // Units of fewer than 10 men, or any failed gate, drop the memory entirely.
            if (!eligible || !offensivePermission || present < 10 || !Finite(now))
                return default;

            // Clamping keeps share within 0 to 1.
            nearFoot = Math.Max(0, Math.Min(nearFoot, present));
            float share = (float)nearFoot / present;

            if (!previous.Active)
            {
                // Entering contact needs 3 men near, 3 distinct enemies, and either 8 near or a
                // 15% share; for example 4 of 20 near (0.2) with 3 enemies enters.
                if (nearFoot < 3 || distinctNearEnemies < 3 ||
                    (nearFoot < 8 && share < 0.15f))
                    return default;
                return new InfantryNativeContactMemory(true, null);
            }

            // Staying in contact is easier: 1 of 20 near (0.05) with any enemy keeps it, as do 8
            // near with 3 enemies.
            if ((share >= 0.05f && distinctNearEnemies > 0) ||
                (nearFoot >= 8 && distinctNearEnemies >= 3))
                return new InfantryNativeContactMemory(true, null);

            // A rejected observed gap keeps counting from its first observation.
            // It may only be clamped if that remembered start lies in the future.
            float started = previous.LowContactSince ?? now;
            if (started > now) started = now;
            return now - started >= ContactExitSeconds
                ? default // after five seconds
                : new InfantryNativeContactMemory(true, started);
        }

        // Computes an individual motion goal from already-known lane and enemy
        // geometry. The caller still owns striking and ordinary redistribution.
        public static InfantryMeleeFrame? Frame(
            Spot position,
            Spot lane,
            Spot facing,
            int rank,
            Spot? enemy,
            float weaponReach,
            bool friendAhead,
            float moveStopTolerance = 0f,
            Spot? previousWalkingGoal = null)
        {
            // Invalid input yields null, not a fallback frame.
            if (!Finite(position) || !Finite(lane) || !Finite(facing) || rank < 0)
                return null;

            float length = Length(facing);
            if (length < 0.5f)
                return null;

            // Normalising makes the dot products below true distances in metres.
            facing = Scale(facing, 1f / length);
            var right = new Spot(facing.Y, -facing.X);
            var desiredLane = lane;
            var footwork = InfantryMeleeFootwork.KeepLane;

            if (enemy is { } sourceEnemy && Finite(sourceEnemy))
            {
                var laneMiss = Subtract(sourceEnemy, lane);
                var bodyFromUnit = Subtract(sourceEnemy, position);
                float sideways = Dot(laneMiss, right);
                float currentForward = Dot(bodyFromUnit, facing);
                float currentDistance = Length(bodyFromUnit);

                // An enemy more than half a metre behind the soldier gives no frame at all.
                if (currentForward < -0.5f)
                    return null;

                // The enemy only shapes footwork when it is within the lane half-width sideways
                // and within LocalEnemyMetres of the body.
                if (Math.Abs(sideways) <= FileHalfLane &&
                    currentDistance <= LocalEnemyMetres)
                {
                    float reach = Finite(weaponReach) && weaponReach > 0f
                        ? weaponReach
                        : 0.7f;
                    // Missing or invalid reach defaults to 0.7, and any reach is clamped to
                    // between 0.45 and 5.5.
                    reach = Math.Max(0.45f, Math.Min(5.5f, reach));

                    // Within reach plus 0.2 the soldier stays where it is.
                    if (currentDistance <= reach + 0.2f)
                        return new InfantryMeleeFrame(position, facing, InfantryMeleeFootwork.FightAtReach);
                    if (!friendAhead)
                    {
                        float stopping = Finite(moveStopTolerance)
                            ? Math.Max(0f, Math.Min(1.5f, moveStopTolerance))
                            : 0f;
                        // With reach 1.0 and no tolerance the band is 1.0; with tolerance 0.3 it
                        // is 1.0 - 0.3 - 0.1 = 0.6.
                        float stopBand = Math.Max(0f, reach - stopping -
                            (stopping > 0f ? LoosedShare : 0f));
                        float stopAt = Dot(laneMiss, facing) - stopBand;
                        // Only the front rank may move far forward: 3.5 m, against 0.75 for the
                        // second rank and 0.25 behind that. An enemy 3 m ahead of the lane with a
                        // band of 1.0 gives 2.0 for rank 0 and 0.75 for rank 1.
                        float front = rank == 0 ? MaximumFrontExcursion
                            : rank == 1 ? 0.75f : 0.25f;
                        stopAt = Math.Max(-0.25f,
                            Math.Min(front, stopAt));
                        // Sideways drift stays within 0.45 of the lane.
                        float sideAt = Math.Max(-0.45f,
                            Math.Min(0.45f, sideways));

                        desiredLane = Add(lane, Add(Scale(facing, stopAt),
                            Scale(right, sideAt)));
                        footwork = InfantryMeleeFootwork.CloseToReach;

                        // A continuing generic move keeps exactly its previous
                        // authored point while it remains that same guard case.
                        if (previousWalkingGoal is { } previous && Finite(previous))
                        {
                            // The previous goal is reused only if it is beyond the stop tolerance,
                            // no more than 2.1 m away, inside the lane and front limits, and not
                            // past the enemy.
                            float walked = Length(Subtract(previous, position));
                            if (walked > stopping + 0.15f && walked <= 2.1f &&
                                Math.Abs(Dot(Subtract(previous, lane), right)) <= 0.5f &&
                                Dot(Subtract(previous, lane), facing) <= front + 0.01f &&
                                Dot(Subtract(previous, lane), facing) >= -0.25f &&
                                Dot(Subtract(sourceEnemy, previous), facing) >= 0f)
                            {
                                desiredLane = previous;
                            }
                        }
                    }
                }
            }

            if (friendAhead)
            {
                // A friend ahead removes any forward component, so sideways and backward moves
                // still go through.
                float blockedForward = Dot(Subtract(desiredLane, position), facing);
                if (blockedForward > 0f)
                    desiredLane = Subtract(desiredLane, Scale(facing, blockedForward));
            }

            var delta = Subtract(desiredLane, position);
            float remaining = Length(delta);
            // Closing moves get a 2 m step cap and other moves 1 m; a goal 3 m away under the 1 m
            // cap is pulled to 1 m along the same line.
            float cap = footwork == InfantryMeleeFootwork.CloseToReach
                ? MaximumClosingStep
                : MaximumLocalStep;

            if (remaining > cap)
                desiredLane = Add(position, Scale(delta, cap / remaining));

            return new InfantryMeleeFrame(desiredLane, facing, footwork);
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        static bool Finite(Spot point) =>
            Finite(point.X) && Finite(point.Y);

        static float Dot(Spot left, Spot right) =>
            left.X * right.X + left.Y * right.Y;

        static Spot Add(Spot left, Spot right) =>
            new(left.X + right.X, left.Y + right.Y);

        static Spot Subtract(Spot left, Spot right) =>
            new(left.X - right.X, left.Y - right.Y);

        static Spot Scale(Spot point, float scale) =>
            new(point.X * scale, point.Y * scale);

        static float Length(Spot point) =>
            (float)Math.Sqrt(Dot(point, point));
        /// <summary>
        /// Same test as FightsItOut without the inItsRanks exemption.
        /// </summary>
        public static bool FightsItOutV2(
            bool onTheAttack, float secondsInContact, int near, int present) =>
            onTheAttack || (Finite(secondsInContact) &&
                secondsInContact >= TakesTheBlowSeconds &&
                IsTaken(false, near, present));
    }
}
