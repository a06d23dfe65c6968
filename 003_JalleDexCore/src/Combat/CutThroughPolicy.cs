/*
 * Decides whether a melee cut that lands on an agent may carry on through it, and with how much of
 * its momentum. A caller packs the facts of one hit into a CutThroughHitContext and passes it,
 * with a CutThroughPolicyOptions, to CutThroughPolicy.Evaluate. It gets back a CutThroughDecision
 * that either allows the cut with a remaining momentum between 0 and 1, or rejects it with a
 * reason. The options are immutable and clean up their numeric limits when built, so Evaluate
 * compares against them as they stand. Evaluate runs its checks in a fixed order, so a hit that
 * breaks several rules reports only the earliest.
 */
namespace JalleDex.Core.Combat;

public readonly struct CutThroughDecision
{
    private CutThroughDecision(bool shouldCutThrough, float remainingMomentum, CutThroughRejectionReason rejectionReason)
    {
        ShouldCutThrough = shouldCutThrough;
        RemainingMomentum = remainingMomentum;
        RejectionReason = rejectionReason;
    }

    public bool ShouldCutThrough { get; }

    public float RemainingMomentum { get; }

    public CutThroughRejectionReason RejectionReason { get; }

    public static CutThroughDecision Allow(float remainingMomentum)
    {
        return new CutThroughDecision(true, remainingMomentum, CutThroughRejectionReason.None);
    }

    public static CutThroughDecision Reject(CutThroughRejectionReason rejectionReason)
    {
        // A rejection carries zero momentum, so RemainingMomentum means something only when
        // ShouldCutThrough is true.
        return new CutThroughDecision(false, 0f, rejectionReason);
    }
}

public readonly struct CutThroughHitContext
{
    public CutThroughHitContext(
        CutThroughAttackerKind attackerKind,
        CutThroughWeaponFamily weaponFamily,
        CutThroughSwingDirection swingDirection,
        CutThroughDamageType damageType,
        CutThroughCollisionState collisionState,
        bool hitShield,
        bool isAlternativeAttack,
        bool isPassiveAttack,
        float inflictedDamage,
        float absorbedByArmor,
        float incomingMomentum)
    {
        AttackerKind = attackerKind;
        WeaponFamily = weaponFamily;
        SwingDirection = swingDirection;
        DamageType = damageType;
        CollisionState = collisionState;
        HitShield = hitShield;
        IsAlternativeAttack = isAlternativeAttack;
        IsPassiveAttack = isPassiveAttack;
        InflictedDamage = inflictedDamage;
        AbsorbedByArmor = absorbedByArmor;
        IncomingMomentum = incomingMomentum;
    }

    public CutThroughAttackerKind AttackerKind { get; }

    public CutThroughWeaponFamily WeaponFamily { get; }

    public CutThroughSwingDirection SwingDirection { get; }

    public CutThroughDamageType DamageType { get; }

    public CutThroughCollisionState CollisionState { get; }

    public bool HitShield { get; }

    public bool IsAlternativeAttack { get; }

    public bool IsPassiveAttack { get; }

    public float InflictedDamage { get; }

    public float AbsorbedByArmor { get; }

    public float IncomingMomentum { get; }
}

public sealed class CutThroughPolicyOptions
{
    public const float DefaultMinimumInflictedDamage = 10f;
    public const float DefaultMaximumArmorAbsorptionRatio = 0.8f;
    public const float DefaultMomentumRetention = 0.7f;

    public CutThroughPolicyOptions(
        bool enabled = true,
        bool allowPlayerAttacks = true,
        bool allowAiAttacks = false,
        bool allowOneHandedSwords = true,
        bool allowTwoHandedSwords = true,
        bool allowOneHandedAxes = true,
        bool allowTwoHandedAxes = true,
        bool allowPolearms = false,
        bool allowLeftSwings = true,
        bool allowRightSwings = true,
        bool allowOverheadSwings = false,
        float minimumInflictedDamage = DefaultMinimumInflictedDamage,
        float maximumArmorAbsorptionRatio = DefaultMaximumArmorAbsorptionRatio,
        float momentumRetention = DefaultMomentumRetention)
    {
        Enabled = enabled;
        AllowPlayerAttacks = allowPlayerAttacks;
        AllowAiAttacks = allowAiAttacks;
        AllowOneHandedSwords = allowOneHandedSwords;
        AllowTwoHandedSwords = allowTwoHandedSwords;
        AllowOneHandedAxes = allowOneHandedAxes;
        AllowTwoHandedAxes = allowTwoHandedAxes;
        AllowPolearms = allowPolearms;
        AllowLeftSwings = allowLeftSwings;
        AllowRightSwings = allowRightSwings;
        AllowOverheadSwings = allowOverheadSwings;
        // A NaN or infinite limit falls back to its default and a negative one becomes 0. The two
        // ratios are also capped at 1, so a momentumRetention of 1.5 becomes 1 and a NaN one
        // becomes 0.7.
        MinimumInflictedDamage = NormaliseNonNegative(
            minimumInflictedDamage,
            DefaultMinimumInflictedDamage);
        MaximumArmorAbsorptionRatio = NormaliseRatio(
            maximumArmorAbsorptionRatio,
            DefaultMaximumArmorAbsorptionRatio);
        MomentumRetention = NormaliseRatio(momentumRetention, DefaultMomentumRetention);
    }

    /// <summary>
    /// Shared, which is harmless because the options cannot change. It allows player attacks,
    /// swords, axes and side swings, and refuses AI attacks, polearms and overhead swings.
    /// </summary>
    public static CutThroughPolicyOptions ConservativeDefaults { get; } = new CutThroughPolicyOptions();

    public bool Enabled { get; }

    public bool AllowPlayerAttacks { get; }

    public bool AllowAiAttacks { get; }

    public bool AllowOneHandedSwords { get; }

    public bool AllowTwoHandedSwords { get; }

    public bool AllowOneHandedAxes { get; }

    public bool AllowTwoHandedAxes { get; }

    public bool AllowPolearms { get; }

    public bool AllowLeftSwings { get; }

    public bool AllowRightSwings { get; }

    public bool AllowOverheadSwings { get; }

    public float MinimumInflictedDamage { get; }

    public float MaximumArmorAbsorptionRatio { get; }

    public float MomentumRetention { get; }

    public bool Allows(CutThroughWeaponFamily weaponFamily)
    {
        switch (weaponFamily)
        {
            case CutThroughWeaponFamily.OneHandedSword:
                return AllowOneHandedSwords;
            case CutThroughWeaponFamily.TwoHandedSword:
                return AllowTwoHandedSwords;
            case CutThroughWeaponFamily.OneHandedAxe:
                return AllowOneHandedAxes;
            case CutThroughWeaponFamily.TwoHandedAxe:
                return AllowTwoHandedAxes;
            case CutThroughWeaponFamily.Polearm:
                return AllowPolearms;
            // A value outside the five named families is refused, not allowed.
            default:
                return false;
        }
    }

    public bool Allows(CutThroughSwingDirection swingDirection)
    {
        switch (swingDirection)
        {
            case CutThroughSwingDirection.Left:
                return AllowLeftSwings;
            case CutThroughSwingDirection.Right:
                return AllowRightSwings;
            case CutThroughSwingDirection.Overhead:
                return AllowOverheadSwings;
            // A value outside the three named directions is refused, not allowed.
            default:
                return false;
        }
    }

    /// <summary>
    /// No upper bound here: a very large minimum makes every hit fail with InsufficientDamage.
    /// </summary>
    private static float NormaliseNonNegative(float value, float fallback)
    {
        if (!IsFinite(value))
        {
            return fallback;
        }

        return value < 0f ? 0f : value;
    }

    private static float NormaliseRatio(float value, float fallback)
    {
        if (!IsFinite(value))
        {
            return fallback;
        }

        if (value < 0f)
        {
            return 0f;
        }

        return value > 1f ? 1f : value;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

public static class CutThroughPolicy
{
    public static CutThroughDecision Evaluate(
        CutThroughPolicyOptions options,
        in CutThroughHitContext context)
    {
        // A null options object rejects the hit instead of throwing.
        if (options == null)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.MissingOptions);
        }

        if (!options.Enabled)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.Disabled);
        }

        // The attacker is checked before the weapon, so a disallowed AI hit reports
        // AttackerNotAllowed even with a disallowed weapon.
        CutThroughRejectionReason attackerRejectionReason = EvaluateAttacker(options, context);
        if (attackerRejectionReason != CutThroughRejectionReason.None)
        {
            return CutThroughDecision.Reject(attackerRejectionReason);
        }

        if (!options.Allows(context.WeaponFamily))
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.WeaponNotAllowed);
        }

        if (!options.Allows(context.SwingDirection))
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.SwingDirectionNotAllowed);
        }

        if (context.DamageType != CutThroughDamageType.Cut)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.DamageTypeNotAllowed);
        }

        if (context.CollisionState != CutThroughCollisionState.AgentHit)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.CollisionNotEligible);
        }

        if (context.HitShield)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.ShieldHit);
        }

        if (context.IsAlternativeAttack)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.AlternativeAttack);
        }

        if (context.IsPassiveAttack)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.PassiveAttack);
        }

        // NaN, infinite or negative numbers get their own reason, so they are not reported as
        // InsufficientDamage.
        if (!IsFinite(context.InflictedDamage) ||
            !IsFinite(context.AbsorbedByArmor) ||
            context.InflictedDamage < 0f ||
            context.AbsorbedByArmor < 0f)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.InvalidDamage);
        }

        // The zero test still applies when MinimumInflictedDamage has been normalised to 0. It
        // also keeps totalDamage above zero, so the division below never divides by zero.
        if (context.InflictedDamage <= 0f || context.InflictedDamage < options.MinimumInflictedDamage)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.InsufficientDamage);
        }

        // The sum and the ratio are taken in double. With 30 inflicted and 90 absorbed the ratio
        // is 0.75, within the 0.8 default. With 20 and 90 it is about 0.82, and the hit is
        // rejected.
        double totalDamage = (double)context.InflictedDamage + context.AbsorbedByArmor;
        double absorptionRatio = context.AbsorbedByArmor / totalDamage;
        if (absorptionRatio > options.MaximumArmorAbsorptionRatio)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.ArmorAbsorptionTooHigh);
        }

        // A momentum of zero or less cannot carry a cut through anything, so it is rejected like
        // an unusable number.
        if (!IsFinite(context.IncomingMomentum) || context.IncomingMomentum <= 0f)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.InvalidMomentum);
        }

        // Incoming momentum above 1 counts as 1. At the default 0.7 retention, an incoming 2.5
        // leaves 0.7 and an incoming 0.5 leaves 0.35.
        float incomingMomentum = ClampRatio(context.IncomingMomentum);
        float remainingMomentum = incomingMomentum * options.MomentumRetention;
        // The incoming value is positive here, so this is reached only when MomentumRetention is 0
        // or the product underflows.
        if (remainingMomentum <= 0f)
        {
            return CutThroughDecision.Reject(CutThroughRejectionReason.NoRemainingMomentum);
        }

        // Both factors are already within 0..1, so this clamp only keeps the result inside that
        // range.
        return CutThroughDecision.Allow(ClampRatio(remainingMomentum));
    }

    private static CutThroughRejectionReason EvaluateAttacker(
        CutThroughPolicyOptions options,
        in CutThroughHitContext context)
    {
        // An attacker kind that is not named gets UnknownAttacker, which is kept apart from a kind
        // the options switch off.
        switch (context.AttackerKind)
        {
            case CutThroughAttackerKind.Player:
                return options.AllowPlayerAttacks
                    ? CutThroughRejectionReason.None
                    : CutThroughRejectionReason.AttackerNotAllowed;
            case CutThroughAttackerKind.Ai:
                return options.AllowAiAttacks
                    ? CutThroughRejectionReason.None
                    : CutThroughRejectionReason.AttackerNotAllowed;
            default:
                return CutThroughRejectionReason.UnknownAttacker;
        }
    }

    private static float ClampRatio(float value)
    {
        if (value < 0f)
        {
            return 0f;
        }

        return value > 1f ? 1f : value;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
