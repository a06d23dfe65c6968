using System;

namespace JalleDex.Core.Combat;

/// <summary>
/// Pure arithmetic for mounted charges. Every input that is not a finite number degrades to the
/// game's own damage rather than throwing.
/// </summary>
public static class HorseCharge
{
    /// <summary>At a trot or slower a rider strikes no harder than on foot.</summary>
    public const float TrotSpeed = 4f;

    /// <summary>The share of a mount's top speed that counts as its full gallop.</summary>
    public const float FullGallopShare = 0.85f;

    // A full gallop is clamped between the slowest and fastest; a mount with no usable
    // top speed counts as the unknown horse's.
    public const float SlowestFullGallop = 6f;
    public const float FastestFullGallop = 9f;
    public const float FullGallopOfAnUnknownHorse = 8f;

    /// <summary>The alignment, in cosine, at which a strike counts as fully square.</summary>
    public const float SquareHit = 0.7f;

    /// <summary>Body armour worth exactly half the hit a square strike from a gallop would do.</summary>
    public const float ArmourThatHalves = 60f;

    /// <summary>What an unarmoured man takes of a square strike from a gallop: still badly hurt.</summary>
    public const float BadlyHurtsHit = 75f;

    /// <summary>
    /// What an unarmoured man takes of a square strike from a gallop when it is meant to
    /// kill unless the armour is heavy; body armour reduces it.
    /// </summary>
    public const float KillsUnlessHeavyArmourHit = 150f;

    /// <summary>The least a square strike from a gallop does when it is meant to kill anyone.</summary>
    public const float KillsAnyoneHit = 200f;

    /// <summary>The most one hit is ever worth.</summary>
    public const int MostDamage = 2000;

    /// <summary>
    /// The offset from the man to the horseman, measured along the heading. 0 when any
    /// input is unusable or the heading has no length.
    /// </summary>
    public static float ClosingSpeed(float horseX, float horseY, float victimX, float victimY,
        float headingX, float headingY)
    {
        // A position or heading that is not finite gives 0, which Gallop treats as no charge at
        // all.
        if (!Finite(horseX) || !Finite(horseY)
            || !Finite(victimX) || !Finite(victimY)
            || !Finite(headingX) || !Finite(headingY))
        {
            return 0f;
        }

        double aim = Math.Sqrt(headingX * (double)headingX + headingY * (double)headingY);
        // A heading with almost no length cannot give a direction to measure along.
        if (aim < 0.0001)
        {
            return 0f;
        }

        // The projection is done in double. For example, a horse at (10, 0), a man at (0, 0) and a
        // heading of (1, 0) give 10.
        double along = (((double)horseX - victimX) * headingX + ((double)horseY - victimY) * headingY) / aim;
        return (float)along;
    }

    /// <summary>
    /// What counts as a full gallop for a mount with this much top speed, in metres a
    /// second: a share of the top speed, clamped.
    /// </summary>
    public static float FullGallop(float topSpeed)
    {
        if (!Finite(topSpeed) || topSpeed <= 0f)
        {
            return FullGallopOfAnUnknownHorse;
        }

        // For example, a top speed of 10 gives 8.5; 12 gives 10.2, clamped to 9; and 5 gives 4.25,
        // raised to 6.
        return Math.Min(FastestFullGallop, Math.Max(SlowestFullGallop, topSpeed * FullGallopShare));
    }

    /// <summary>
    /// How far a horseman is into his gallop: 0 at a trot or slower, 1 once he is at his
    /// mount's full gallop, scaled on the square of the speed.
    /// </summary>
    public static float Gallop(float closingSpeed, float fullGallop)
    {
        if (!Finite(closingSpeed) || closingSpeed <= TrotSpeed)
        {
            return 0f;
        }

        // A full gallop no faster than a trot is unusable, so the unknown horse's is taken.
        if (!Finite(fullGallop) || fullGallop <= TrotSpeed)
        {
            fullGallop = FullGallopOfAnUnknownHorse;
        }

        // The scale is quadratic in speed. For example, a closing speed of 7 against a full gallop
        // of 8 gives (49 - 16) / (64 - 16), about 0.69.
        float floor = TrotSpeed * TrotSpeed;
        float gallop = (closingSpeed * closingSpeed - floor) / (fullGallop * fullGallop - floor);
        return Math.Min(1f, gallop);
    }

    /// <summary>How squarely the rider's aim is on the man, 0 once it is a glancing cut.</summary>
    public static float Square(float alignment)
    {
        if (!Finite(alignment) || alignment <= 0f)
        {
            return 0f;
        }

        // For example, an alignment of 0.35 gives 0.5, and anything from 0.7 upward gives 1.
        return Math.Min(1f, alignment / SquareHit);
    }

    /// <summary>
    /// The share of a square strike from a gallop the body armour lets through: the whole
    /// of it on an unarmoured man, a half through <see cref="ArmourThatHalves"/> worth.
    /// Degrades to the whole hit with no usable body-armour number.
    /// </summary>
    public static float ArmourShare(float bodyArmour)
    {
        if (!Finite(bodyArmour) || bodyArmour <= 0f)
        {
            return 1f;
        }

        // For example, 60 armour lets through 0.5 and 30 armour lets through about 0.67; the share
        // never reaches 0.
        return 1f / (1f + bodyArmour / ArmourThatHalves);
    }

    /// <summary>
    /// What a clean, square strike at full gallop does, by how deadly charges are set to
    /// be: reduced by body armour, or, when it kills anyone hit squarely, at least one
    /// more than the health limit.
    /// </summary>
    public static float FullHit(HorseChargeDeadliness deadliness, float bodyArmour, float healthLimit)
    {
        switch (deadliness)
        {
            case HorseChargeDeadliness.BadlyHurts:
                return BadlyHurtsHit * ArmourShare(bodyArmour);

            case HorseChargeDeadliness.KillsAnyoneHitSquarely:
                // This hit ignores armour. For example, a health limit of 250 gives 251, and a
                // non-finite limit gives 200.
                return Finite(healthLimit) ? Math.Max(KillsAnyoneHit, healthLimit + 1f) : KillsAnyoneHit;

            default:
                return KillsUnlessHeavyArmourHit * ArmourShare(bodyArmour);
        }
    }

    /// <summary>
    /// What a rider charging at <paramref name="closingSpeed"/>, on a mount with that
    /// much top speed, aiming with that squareness of <paramref name="alignment"/>,
    /// really hits for — and never less than the game's own damage. The game's own
    /// damage stands when charges are not deadly or the man is braced against it.
    /// </summary>
    public static int Damage(HorseChargeOptions options, float closingSpeed, float topSpeed,
        float alignment, float bodyArmour, float healthLimit, int gameDamage, bool bracedAgainstIt)
    {
        // A negative game damage counts as 0, so the result is never negative.
        int native = Math.Max(0, gameDamage);
        if ((options == null || !options.Deadly) || bracedAgainstIt)
        {
            return native;
        }

        // Both factors lie within 0..1, so this is 0 whenever the rider is at a trot or the strike
        // is glancing.
        float gallop = Gallop(closingSpeed, FullGallop(topSpeed)) * Square(alignment);
        if (gallop <= 0f)
        {
            return native;
        }

        float charged = FullHit(options.AtFullGallop, bodyArmour, healthLimit) * gallop * options.Strength;
        // A product that is not finite falls back to the game's own damage.
        if (!Finite(charged))
        {
            return native;
        }

        // Max, not a clamp: a charge never softens the game's own hit.
        int hit = (int)Math.Min(MostDamage, Math.Ceiling(charged));
        // The ceiling is capped at 2000 before the cast to int, so the cast stays in range. For
        // example, a square full-gallop strike on an unarmoured man at the default deadliness and
        // a Strength of 1 gives 150.
        return Math.Max(native, hit);
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
