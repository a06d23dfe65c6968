using System.Collections.Generic;

namespace JalleDex.Core.Combat
{
    // Which of a weapon's usages a long spear copies.
    public static class LongSpearBrace
    {
        // A usage shorter than this is not copied.
        public const int ShortestCentimetres = 160;

        // The usage to copy, or -1: none when a usage braces, is thrown or swings, or when the chosen one is too short.
        // Passive usages, usages without a grip and usages without thrust damage are skipped; a later two-handed usage
        // takes the place of an earlier one that is not two-handed.
        public static int UsageToCopy(IReadOnlyList<SpearUsage> usages)
        {
            if (usages == null || usages.Count == 0)
                return -1;

            int bracing = -1;
            for (int i = 0; i < usages.Count; i++)
            {
                SpearUsage u = usages[i];
                // A single bracing, thrown or swinging usage rejects the whole weapon, even after
                // a usage has already been chosen.
                if (u.Braces || u.Thrown || u.Swings)
                    return -1;
                if (u.Passive || u.Grip == PolearmGrip.None || u.ThrustDamage <= 0)
                    continue;
                // Among one-handed usages the first one stays, and the first two-handed one wins.
                // For one-handed, two-handed, two-handed the answer is 1.
                if (bracing >= 0)
                {
                    if (u.Grip != PolearmGrip.TwoHanded)
                        continue;
                    if (usages[bracing].Grip == PolearmGrip.TwoHanded)
                        continue;
                }
                bracing = i;
            }
            // Only the chosen usage's length is checked, and exactly 160 passes.
            if (bracing < 0 || usages[bracing].LengthCentimetres < ShortestCentimetres)
                return -1;
            return bracing;
        }
    }
}
