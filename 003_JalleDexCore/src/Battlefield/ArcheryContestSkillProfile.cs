using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Separates the personal bow skill consumed by the projectile from the
/// ranged skill exposed by the shared prowess profile. It is independent of
/// the loaded game so both sides can be checked directly.
/// </summary>
public sealed record ArcheryContestSkillProfile(
    int Prowess,
    int SharedBowSkill,
    int BowSkill,
    string MappedCulture,
    float CultureMultiplier,
    float ProwessMultiplier,
    ArcheryAccuracyProfile Accuracy)
{
    public static ArcheryContestSkillProfile For(
        ProwessCombatProfile shared,
        string mappedCulture)
    {
        if (shared == null) throw new ArgumentNullException(nameof(shared));
        string culture = string.IsNullOrWhiteSpace(mappedCulture)
            ? null : mappedCulture.Trim().ToLowerInvariant();
        // Khuzait and Japanese keep full skill, Battania a quarter, and any other or missing
        // culture half.
        int cultureDivisor = culture == "khuzait" || culture == "japanese" ? 1
            : (culture == "battania" ? 4 : 2);
        int prowess = Math.Max(0, shared.Prowess);
        // Prowess above 40 adds nothing, so the factor runs from 0.65 to 1.0.
        int multiplier = 2600 + 35 * Math.Min(prowess, 40);
        // Ranged skill is clamped to 0..400 and the result truncated: 200 at prowess 20 with
        // divisor 2 gives 200*3300/8000 = 82.
        int personal = (int)((long)Math.Max(0, Math.Min(shared.RangedSkill, 400))
            * multiplier / (4000L * cultureDivisor));
        return new ArcheryContestSkillProfile(
            prowess,
            shared.RangedSkill,
            personal,
            culture,
            1f / cultureDivisor,
            multiplier / 4000f,
            ArcheryAccuracyProfile.FromBowSkill(personal));
    }
}
