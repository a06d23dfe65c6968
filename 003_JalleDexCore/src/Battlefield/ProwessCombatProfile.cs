/*
 * Builds a combat profile from a prowess value. Negative prowess counts as zero, and the profile's
 * level equals its prowess. Skill and health bonuses rise with prowess but level off, and each
 * result is held under the scaling's caps.
 */
using System;

namespace JalleDex.Core.Battlefield;

public sealed record ProwessCombatProfile(int Prowess, int Level, int MeleeSkill, int RangedSkill, int HitPoints)
{
    public static ProwessCombatProfile FromProwess(int prowess, ProwessScaling scaling)
    {
        // A null scaling falls back to the default, and Clamped pulls every field into its allowed
        // range before use.
        var safeScaling = (scaling ?? ProwessScaling.Default).Clamped();
        var safeProwess = Math.Max(0, prowess);
        var skillBonus = DiminishingBonus(safeProwess, safeScaling.SkillFromProwess);
        var healthBonus = DiminishingBonus(safeProwess, safeScaling.HealthFromProwess);
        return new ProwessCombatProfile(
            safeProwess,
            safeProwess,
            Math.Min(safeScaling.StartingSkill + skillBonus, safeScaling.SkillCap),
            Math.Min(Math.Max(0, safeScaling.StartingSkill - 20) + skillBonus, safeScaling.SkillCap),
            Math.Min(100 + healthBonus, safeScaling.HealthCap()));
    }

    /// <summary>
    /// The bonus nears the scale but never reaches it. For example, scale 1000 and prowess 100 give
    /// 100000 / 200 = 500. The long product keeps large scales from overflowing int.
    /// </summary>
    private static int DiminishingBonus(int prowess, int scale) => (int)((long)scale * prowess / (100 + prowess));
}
