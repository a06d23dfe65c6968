using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Gameplay shapes for the generated archery field.  They are data, ranges and
    /// ordering only.
    /// </summary>
    public static class ArcheryRangeVariations
    {
        /// <summary>
        /// Count bounds IsValid and Name; the table methods below fall back to the spread layout
        /// for any other value instead of throwing.
        /// </summary>
        public const int Count = 3;

        public static bool IsValid(int variation) =>
            variation >= 0 && variation < Count;

        /// <summary>
        /// Throws for any value IsValid rejects, so check a stored variation before naming it.
        /// </summary>
        public static string Name(int variation) => variation switch
        {
            0 => "spread",
            1 => "closer",
            2 => "staggered",
            _ => throw new ArgumentOutOfRangeException(nameof(variation)),
        };

        /// <summary>
        /// The seven physical target half-widths for a variation.
        /// </summary>
        internal static IReadOnlyList<float> HalfWidths(int variation) => variation switch
        {
            1 => new[] { 9f, 10.5f, 12f, 7.5f, 13.5f, 15f, 16.5f },
            2 => new[] { 13.5f, 10.5f, 15f, 12f, 16.5f, 9f, 7.5f },
            _ => new[] { 12f, 13.5f, 10.5f, 15f, 9f, 16.5f, 7.5f },
        };

        /// <summary>
        /// The target bank ranges for a variation.
        /// </summary>
        internal static IReadOnlyList<float> BankRanges(int variation) => variation switch
        {
            1 => new[] { 24f, 26f, 28f, 22f, 20f, 30f, 32f, 36f },
            2 => new[] { 30f, 34f, 26f, 36f, 24f, 28f, 22f, 20f },
            _ => new[] { 24f, 28f, 32f, 36f, 20f, 22f },
        };

        /// <summary>
        /// Sideways offset per layout; layout 0 and any unknown variation get no shift.
        /// </summary>
        internal static float LateralShift(int variation) => variation switch
        {
            2 => -0.5f,
            1 => 0.75f,
            _ => 0f,
        };

        /// <summary>
        /// One discrete close-range band per placement, clamped around the mean of the
        /// old and middle ranges.
        /// </summary>
        internal static float PreferredRange(int variation, float oldRange, float middleRange) => variation switch
        {
            1 => Math.Min(28f, Math.Max(22f, (oldRange + middleRange) * .5f - 3f)),
            2 => Math.Min(34f, Math.Max(26f, (oldRange + middleRange) * .5f + 1f)),
            _ => Math.Min(32f, Math.Max(24f, (oldRange + middleRange) * .5f)),
        };
    }
}
