using System;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Recognises the elephant's cloth armour and turns its banner code the way it is drawn.
    /// </summary>
    public static class ElephantCloth
    {
        /// <summary>The material id prefix of the piece that carries the cloth.</summary>
        public const string Material = "elephant_armor_3";

        /// <summary>The side of the banner's square.</summary>
        public const int BannerSide = 1528;

        /// <summary>The x of the banner's middle.</summary>
        public const int MiddleX = 1212;

        /// <summary>The y of the banner's middle.</summary>
        public const int MiddleY = 443;

        /// <summary>Whether this is the piece that carries the cloth.</summary>
        public static bool Is(string? material)
            => material is not null && material.StartsWith(Material, StringComparison.Ordinal);

        /// <summary>
        /// The cloth as it is called, given a piece's as it is written.
        /// </summary>
        /// <remarks>
        /// The code is read as units of ten numbers; in each, the x is mirrored about 1976, the y
        /// about 1207, and the rotation is turned by 180 degrees. Anything that is not such a code
        /// gives <c>null</c>.
        /// </remarks>
        public static string? Code(string? banner)
        {
            if (string.IsNullOrWhiteSpace(banner))
            {
                return null;
            }

            var tokens = banner.Split('.');
            // Only whole units of ten are accepted; a code of 25 numbers gives null rather than a
            // partly turned code.
            if (tokens.Length % 10 != 0)
            {
                return null;
            }

            var numbers = new int[tokens.Length];
            for (var i = 0; i < tokens.Length; i++)
            {
                // Every token must be a plain integer with at most a leading sign; one decimal
                // point or stray space rejects the whole code.
                if (!int.TryParse(tokens[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out numbers[i]))
                {
                    return null;
                }
            }

            for (var unit = 0; unit < numbers.Length; unit += 10)
            {
                // In each unit, index 5 is the x, 6 the y and 9 the rotation. For example, x 300
                // becomes 1676 and rotation 270 becomes 90.
                numbers[unit + 5] = 1976 - numbers[unit + 5];
                numbers[unit + 6] = 1207 - numbers[unit + 6];
                numbers[unit + 9] = (numbers[unit + 9] + 180) % 360;
            }

            // The invariant culture keeps the numbers free of locale grouping, so the result
            // parses back the same way.
            return string.Join(".", numbers.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
