/*
 * Builds short display lines for a character sheet: origin, age and prowess, skills, standing and
 * traits. Each line joins its pieces with a middot. Any piece without a value becomes null and
 * Join drops it, so a line can come back empty. Numeric pieces go through BattleText for the
 * requested language, with numbers in invariant thousands format.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield
{
    public static class CharacterSheetWords
    {
        /// <summary>
        /// A blank or whitespace culture or faith is skipped, so if both are blank the result is an
        /// empty string.
        /// </summary>
        public static string Origin(string culture, string faith)
            => Join(new[] { culture, faith }.Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>
        /// Age and prowess. Any number the world did not give comes back absent.
        /// </summary>
        public static string Facts(int? age, int? prowess, string language = null)
        {
            var parts = new[]
            {
                age is { } a ? BattleText.For(language).Interpolated(
                    FormattableStringFactory.Create("Age {0}", Whole(a))) : null,
                prowess is { } pr ? BattleText.For(language).Interpolated(
                    FormattableStringFactory.Create("Prowess {0}", Whole(pr))) : null,
            };
            return Join(parts);
        }

        /// <summary>
        /// Martial from the sheet wins. The martial argument is used only when the sheet or its
        /// Martial is null.
        /// </summary>
        public static string Skills(RequestCharacterSheet sheet, int? martial = null, string language = null)
            => Join(new[]
            {
                Named("Diplomacy", sheet?.Diplomacy, language),
                Named("Martial", sheet?.Martial ?? martial, language),
                Named("Stewardship", sheet?.Stewardship, language),
                Named("Intrigue", sheet?.Intrigue, language),
                Named("Learning", sheet?.Learning, language),
            });

        public static string Standing(RequestCharacterSheet sheet, string language = null)
            => Join(new[]
            {
                Named("Dread", sheet?.Dread, language),
                Named("Gold", sheet?.Gold, language),
                Named("Prestige", sheet?.Prestige, language),
                Named("Piety", sheet?.Piety, language),
            });

        /// <summary>
        /// A null list is treated as empty, and blank entries are dropped before joining.
        /// </summary>
        public static string Traits(IEnumerable<string> traits)
            => Join((traits ?? Enumerable.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)));

        /// <summary>
        /// A null value drops the whole piece, label included. The name goes through Literal before
        /// it is combined with the number.
        /// </summary>
        static string Named(string name, int? value, string language)
            => value is not { } v
                ? null
                : BattleText.For(language).Interpolated(
                    FormattableStringFactory.Create("{0} {1}", BattleText.For(language).Literal(name), Whole(v)));

        /// <summary>
        /// "N0" with the invariant culture turns 12345 into "12,345".
        /// </summary>
        static string Whole(int number) => number.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>Separated by a middot.</summary>
        static string Join(IEnumerable<string> parts) => string.Join(" · ", parts.Where(p => p != null));
    }
}
