using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Which body property template a woman is drawn with, by culture.
    /// </summary>
    public static class FemaleAppearance
    {
        /// <summary>The prefix the townsfolk set's own women are named with.</summary>
        public const string TemplatePrefix = "townswoman_";

        /// <summary>
        /// The women's template for the given culture, if it has one.
        /// </summary>
        /// <remarks>
        /// The culture id is matched case-insensitively after trimming; cultures without a template
        /// give <c>null</c>.
        /// </remarks>
        public static string? BodyPropertyTemplateFor(string? cultureId)
        {
            if (string.IsNullOrWhiteSpace(cultureId))
            {
                return null;
            }

            // IsNullOrWhiteSpace above already excludes null here.
            var id = cultureId!.Trim();
            foreach (var culture in CulturesWithAFemaleFace)
            {
                if (string.Equals(culture, id, StringComparison.OrdinalIgnoreCase))
                {
                    // The template takes the list's spelling, not the caller's, so " Empire "
                    // gives "townswoman_empire".
                    return TemplatePrefix + culture;
                }
            }

            return null;
        }

        /// <summary>The cultures <see cref="BodyPropertyTemplateFor"/> has an answer for.</summary>
        public static IReadOnlyList<string> CulturesWithAFemaleFace { get; } = new[]
        {
            "aserai", "battania", "empire", "khuzait", "sturgia", "vlandia",
        };
    }
}
