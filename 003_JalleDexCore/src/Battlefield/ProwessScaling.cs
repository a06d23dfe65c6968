/*
 * Holds the tunable numbers that turn prowess into skill and health, along with the inclusive
 * range each one may take. IsValid reports whether every field is within its range. Clamped
 * returns a new record with each field forced into its range. HealthCap derives the health ceiling
 * from the health scale.
 */
using System;

namespace JalleDex.Core.Battlefield;

public sealed record ProwessScaling(int StartingSkill, int SkillFromProwess, int HealthFromProwess, int SkillCap)
{
    public const int MinimumStartingSkill = 0;
    public const int MaximumStartingSkill = 200;
    public const int StartingSkillStep = 5;
    public const int MinimumSkillFromProwess = 0;
    public const int MaximumSkillFromProwess = 2000;
    public const int SkillFromProwessStep = 50;
    public const int MinimumHealthFromProwess = 0;
    public const int MaximumHealthFromProwess = 400;
    public const int HealthFromProwessStep = 10;
    public const int MinimumSkillCap = 100;
    public const int MaximumSkillCap = 500;
    public const int SkillCapStep = 10;
    public const int RangedBelowMelee = 20;
    public const int BaseHealth = 100;

    /// <summary>The player-facing default: skill starts at 70, gains up to 1000 * Prowess / (100 + Prowess) and is capped at 400.</summary>
    public static ProwessScaling Default { get; } = new(70, 1000, 150, 400);

    /// <summary>
    /// Integer division applies, so the default scale of 150 gives 100 + 300 / 5 = 160. At prowess
    /// 100, the health bonus of 75 would reach 175, so the cap of 160 applies.
    /// </summary>
    public int HealthCap() => BaseHealth + HealthFromProwess * 2 / 5;

    /// <summary>
    /// All four bounds are inclusive; the default values 70, 1000, 150 and 400 all pass.
    /// </summary>
    public bool IsValid() => StartingSkill is >= MinimumStartingSkill and <= MaximumStartingSkill
        && SkillFromProwess is >= MinimumSkillFromProwess and <= MaximumSkillFromProwess
        && HealthFromProwess is >= MinimumHealthFromProwess and <= MaximumHealthFromProwess
        && SkillCap is >= MinimumSkillCap and <= MaximumSkillCap;

    /// <summary>
    /// Unlike IsValid, this never rejects a value: a value out of range becomes the nearest bound,
    /// so -5 starting skill becomes 0.
    /// </summary>
    public ProwessScaling Clamped()
        => new(
            Clamp(StartingSkill, MinimumStartingSkill, MaximumStartingSkill),
            Clamp(SkillFromProwess, MinimumSkillFromProwess, MaximumSkillFromProwess),
            Clamp(HealthFromProwess, MinimumHealthFromProwess, MaximumHealthFromProwess),
            Clamp(SkillCap, MinimumSkillCap, MaximumSkillCap));

    private static int Clamp(int value, int minimum, int maximum)
        => Math.Max(minimum, Math.Min(maximum, value));
}
