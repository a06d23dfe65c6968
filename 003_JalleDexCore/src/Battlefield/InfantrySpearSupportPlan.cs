/*
 * Chooses a spear duty for an infantry soldier and throttles how often the matching equip order is
 * re-sent. Decide picks the duty, applying distance hysteresis when the previous duty was support.
 * The caller then runs the resulting request through Reconcile, asks ShouldEquip whether to send
 * now, and records a sent order with Issued.
 */
using System;

namespace JalleDex.Core.Battlefield
{
    public readonly record struct InfantrySpearSituation
    {
        public bool Eligible { get; init; }
        public bool SpearLine { get; init; }
        public int Rank { get; init; }
        public bool InFile { get; init; }
        public bool ShieldAhead { get; init; }
        public bool NativeCanBrace { get; init; }
        public bool FrontalCavalryThreat { get; init; }
        public bool FrontalEnemy { get; init; }
        public bool CloseEnemy { get; init; }
        public float EnemyDistance { get; init; }
        public float SpearReach { get; init; }
    }

    public readonly record struct InfantrySpearRequest(
        int Weapon,
        int Slot,
        int Target,
        InfantrySpearDuty Duty,
        float EnemyDistance);

    public readonly record struct InfantrySpearMemory(
        InfantrySpearRequest Request,
        int Attempts,
        float? LastIssueAt);

    public static class InfantrySpearSupportPlan
    {
        /// <summary>
        /// A new support duty needs the enemy at least 1.4 away; an existing one holds down to 1.1
        /// and up to 0.5 further out.
        /// </summary>
        public const float CloseReleaseDistance = 1.1f;
        public const float SupportAcquireDistance = 1.4f;
        public const float ReachAllowance = 0.75f;
        public const float RetentionAllowance = 0.5f;
        public const float RetrySeconds = 3f;
        public const int MaximumUnchangedAttempts = 2;
        public const float MaterialRangeChange = 1.5f;

        public static InfantrySpearDuty Decide(
            InfantrySpearSituation situation,
            InfantrySpearDuty previous = InfantrySpearDuty.None)
        {
            // A close enemy clears the duty before rank is checked, so it overrides bracing too.
            if (!situation.Eligible || !situation.SpearLine || !situation.InFile ||
                situation.Rank < 0 || !Finite(situation.SpearReach) || situation.SpearReach <= 0f ||
                situation.CloseEnemy) return InfantrySpearDuty.None;
            if (situation.Rank == 0 && situation.NativeCanBrace && situation.FrontalCavalryThreat)
                return InfantrySpearDuty.ReadyNativeBrace;

            if (situation.Rank < 1 || situation.Rank > 2 || !situation.ShieldAhead ||
                !situation.FrontalEnemy || !Finite(situation.EnemyDistance)) return InfantrySpearDuty.None;
            var retaining = previous == InfantrySpearDuty.SupportShieldFile;
            var minimum = retaining ? CloseReleaseDistance : SupportAcquireDistance;
            // With reach 2, acquiring needs distance 1.4 to 2.75 and retaining allows 1.1 to 3.25,
            // so an enemy at 3.0 is kept but not newly taken.
            var maximum = situation.SpearReach + ReachAllowance + (retaining ? RetentionAllowance : 0f);
            return situation.EnemyDistance >= minimum && situation.EnemyDistance <= maximum
                ? InfantrySpearDuty.SupportShieldFile : InfantrySpearDuty.None;
        }

        public static InfantrySpearMemory Reconcile(InfantrySpearMemory? previous,
            InfantrySpearRequest request, float now)
        {
            // Memory survives only when weapon, slot, target and duty all match and it is not
            // stale, meaning at least 3 seconds since the last issue and a range change of 1.5 or
            // more.
            if (previous is { } old &&
                old.Request.Weapon == request.Weapon &&
                old.Request.Slot == request.Slot &&
                old.Request.Target == request.Target &&
                old.Request.Duty == request.Duty &&
                !(old.LastIssueAt is { } issuedAt &&
                  now - issuedAt >= RetrySeconds &&
                  Math.Abs(old.Request.EnemyDistance - request.EnemyDistance) >= MaterialRangeChange))
                return old;
            // Starting with no attempts and no issue time lets ShouldEquip act at once.
            return new InfantrySpearMemory(request, 0, null);
        }

        public static bool ShouldEquip(InfantrySpearMemory memory, int wieldedSlot, float now,
            bool nativeActionBusy)
        {
            if (memory.Request.Duty == InfantrySpearDuty.None || memory.Request.Slot < 0 ||
                memory.Request.Slot >= 4 || !Finite(now) || nativeActionBusy ||
                wieldedSlot == memory.Request.Slot || memory.Attempts >= MaximumUnchangedAttempts)
                return false;
            if (memory.LastIssueAt is not { } previous) return true;
            // A clock that runs backwards is refused; e.g. issued at 10, refused at 12, allowed at
            // 13.
            return now >= previous && now - previous >= RetrySeconds;
        }

        /// <summary>
        /// Call after sending the order; two issues block further equips until Reconcile resets the
        /// memory.
        /// </summary>
        public static InfantrySpearMemory Issued(InfantrySpearMemory memory, float now)
            => memory with { Attempts = memory.Attempts + 1, LastIssueAt = now };

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
