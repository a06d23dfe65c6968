using System;
using System.Globalization;

namespace JalleDex.Core.Combat
{
    // How a horse charge hurts, when it is deadly.
    public sealed class HorseChargeOptions
    {
        /// <summary>
        /// Always a defined level, because the constructor replaces any other value with the
        /// default one.
        /// </summary>
        public HorseChargeDeadliness AtFullGallop { get; }

        public bool Deadly { get; }

        // How much stronger a charge is: fifty to three hundred per cent.
        public const float LeastStrength = 0.5f;
        public const float MostStrength = 3f;

        /// <summary>
        /// Kept between LeastStrength and MostStrength: 5 becomes 3 and 0.2 becomes 0.5, while NaN
        /// or an infinity becomes 1.
        /// </summary>
        public float Strength { get; }

        // How much a charging horse's speed is multiplied by: nought to fifty per cent more.
        public const float LeastSpeed = 1f;
        public const float MostSpeed = 1.5f;

        public const float DefaultSpeed = 1.25f;

        /// <summary>
        /// Kept between LeastSpeed and MostSpeed: 2 becomes 1.5 and 0.9 becomes 1, while NaN or an
        /// infinity becomes 1.25.
        /// </summary>
        public float Speed { get; }

        public HorseChargeOptions(
            bool deadly = true,
            HorseChargeDeadliness atFullGallop = HorseChargeDeadliness.KillsUnlessHeavyArmour,
            float strength = 1f,
            float speed = DefaultSpeed)
        {
            Deadly = deadly;
            // A level that is not defined falls back to the default one.
            AtFullGallop = Enum.IsDefined(typeof(HorseChargeDeadliness), atFullGallop) ? atFullGallop : HorseChargeDeadliness.KillsUnlessHeavyArmour;
            // A strength that is not a number falls back to the default; any other is kept within its range.
            Strength = float.IsNaN(strength) || float.IsInfinity(strength)
                ? 1f
                : Math.Min(MostStrength, Math.Max(LeastStrength, strength));
            // The same for the speed.
            Speed = float.IsNaN(speed) || float.IsInfinity(speed)
                ? DefaultSpeed
                : Math.Min(MostSpeed, Math.Max(LeastSpeed, speed));
        }

        // One line saying how horse charges are set.
        public string Describe()
        {
            // Percentages are whole numbers in the invariant culture, so a strength of 0.8 shows
            // as 80% and a speed of 1.25 as 125%.
            return $"deadly horse charges={Deadly}, at full gallop={Key(AtFullGallop)}, "
                + $"strength={(Strength * 100f).ToString("0", CultureInfo.InvariantCulture)}%, "
                + $"speed={(Speed * 100f).ToString("0", CultureInfo.InvariantCulture)}%";
        }

        // One word for each level: what they are written as in the settings file.
        public static string Key(HorseChargeDeadliness deadliness)
        {
            switch (deadliness)
            {
                case HorseChargeDeadliness.BadlyHurts: return "badlyHurts";
                case HorseChargeDeadliness.KillsAnyoneHitSquarely: return "killsAnyoneHitSquarely";
                // Any other value, undefined ones included, gets the default level's word.
                default: return "killsUnlessHeavyArmour";
            }
        }

        public static bool TryParse(string key, out HorseChargeDeadliness deadliness)
        {
            foreach (HorseChargeDeadliness candidate in Enum.GetValues(typeof(HorseChargeDeadliness)))
            {
                // Matching ignores case and surrounding spaces, so " BadlyHurts " parses. A null
                // key matches nothing.
                if (string.Equals(Key(candidate), key?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    deadliness = candidate;
                    return true;
                }
            }

            // On failure the out value is the default level, but
            // HorseChargesSettingsDocument.ToOptions falls back to its own defaults instead.
            deadliness = HorseChargeDeadliness.KillsUnlessHeavyArmour;
            return false;
        }

        public static HorseChargeOptions Defaults { get; } = new HorseChargeOptions();
    }
}
