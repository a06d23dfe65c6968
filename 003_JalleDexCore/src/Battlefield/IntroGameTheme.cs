using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// When the intro card falls away, and the music theme the clash gets.
    /// </summary>
    public static class IntroGameTheme
    {
        /// <summary>
        /// How long the card stays, long enough to read it.
        /// </summary>
        public const float FadesAfter = 12f;

        /// <summary>How slowly the black card falls away once its time is up.</summary>
        public const float FadesOver = 8f;

        public const string NordCulture = "nord";

        /// <summary>
        /// The soundtrack's key for this clash.
        /// </summary>
        /// <remarks>
        /// A siege has its own themes, pagan or not; a field battle picks one of two themes
        /// by <paramref name="pick"/>, and the nord culture has its own.
        /// </remarks>
        public static string For(string culture, bool siege, double pick)
        {
            // A null culture is treated as empty. That is neither pagan nor nord, so it gets the
            // general themes.
            var side = culture ?? string.Empty;
            // The match is ordinal, so "Sturgia" with a capital does not count as pagan.
            var pagan = PaganCultures.Contains(side, System.StringComparer.Ordinal);
            // Exactly 0.5 picks the second theme.
            var first = pick < 0.5;

            // Siege is checked first, so a nord siege gets the plain siege theme.
            if (siege)
            {
                return pagan ? "PaganSiege" : "BattleSiege";
            }

            if (pagan)
            {
                return first ? "BattlePaganA" : "BattlePaganB";
            }

            // Nord is only reached for a non-pagan field battle, and it ignores pick.
            return side.Equals(NordCulture, System.StringComparison.Ordinal)
                ? "BattleNord"
                : first ? "CombatA" : "CombatB";
        }

        public static IReadOnlyCollection<string> PaganCultures { get; } = new[]
        {
            "sturgia", "aserai", "khuzait", "battania",
        };
    }
}
