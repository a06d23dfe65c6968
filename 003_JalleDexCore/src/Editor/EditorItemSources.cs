using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalleDex.Core.Editor
{
    /// <summary>
    /// Where an item in the editor's gallery comes from, and the headings the source list is grouped under.
    /// </summary>
    public static class EditorItemSources
    {
        /// <summary>The game itself.</summary>
        public const string Game = "Bannerlord";

        /// <summary>An item's source: the game for official items, otherwise the module it is read from.</summary>
        public static string Of(string itemId, string firstModule, bool official)
        {
            // Official items, and items with no module, go to the game whatever their id.
            if (string.IsNullOrEmpty(firstModule) || official)
            {
                return Game;
            }

            string module = firstModule;
            if (Same(module, "JalleDexLateCultures"))
            {
                // Matching is case-sensitive and needs a trailing underscore.
                // "kb_late_12_armoury_xiiic_helm" gives "xiiic", and "kb_late_12_ben_cap" gives
                // "ben".
                Match piece = LatePiece.Match(itemId ?? string.Empty);
                string made = piece.Success ? piece.Groups["mod"].Value : string.Empty;
                switch (made)
                {
                    case "xiiic":
                        // These rely on the order of LateCultureSources: index 0 for "xiiic" and
                        // index 1 for "ben".
                        return BannerlordModuleFolder.LateCultureSources[0];
                    case "ben":
                        return BannerlordModuleFolder.LateCultureSources[1];
                    case "base":
                        return "JalleDex";
                    default:
                        // An id that does not match, or has an unknown piece, keeps the
                        // late-cultures module as its source.
                        return module;
                }
            }

            // A module that is neither a flavour add-on nor a donor of one is its own source.
            return FlavourPackOf(module) ?? module;
        }

        /// <summary>
        /// The headings of the source list: <c>null</c> (all) first, then the game, then ours, then the rest
        /// by their names.
        /// </summary>
        public static IReadOnlyList<string> Headings(IEnumerable<string> sources, Func<string, string> nameOf)
        {
            // The leading null is the "all" heading. A null sources list yields just that heading.
            var headings = new List<string> { null };
            headings.AddRange((sources ?? Enumerable.Empty<string>())
                .Where(source => !string.IsNullOrEmpty(source))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(source => (Source: source, Name: nameOf(source)))
                .OrderBy(entry => Same(entry.Source, Game) ? 0 : Same(entry.Source, "JalleDex") ? 1 : 2)
                .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(entry => entry.Source));

            return headings;
        }

        /// <summary>
        /// The kept selection where it is still listed; <c>null</c> (all) when nothing is kept or what is
        /// kept is no longer listed.
        /// </summary>
        public static string Chosen(IReadOnlyList<string> headings, string kept)
        {
            // The match ignores case, but kept is returned in its own spelling, not the heading's.
            if (kept == null || !(headings ?? Array.Empty<string>()).Any(
                    heading => heading != null && Same(heading, kept)))
            {
                return null;
            }

            return kept;
        }

        static readonly Regex LatePiece = new Regex(
            "^kb_late_\\d+_(?:armoury_)?(?<mod>[a-z0-9]+)_",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Display names of the module ids known here.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["JalleDexFlavourEOE"] = "EOE",
            ["JalleDexFlavourSwadian"] = "Swadian",
            ["JalleDexFlavourBurningEmpires"] = "Burning Empires",
            ["ShogunsBladeShogunate"] = "Shogunate Edition",
        };

        /// <summary>
        /// A module's display name; <c>null</c> where none is known.
        /// </summary>
        public static string KnownName(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return null;
            }

            string name;
            if (Names.TryGetValue(source, out name))
            {
                return name;
            }

            string folder = BannerlordModuleFolder.DisplayName(source);
            // DisplayName handing back the id unchanged is read as no known name.
            return string.Equals(folder, source, StringComparison.Ordinal) ? null : folder;
        }

        /// <summary>The culture flavour add-on a module is, or is a donor of.</summary>
        static string FlavourPackOf(string module)
        {
            foreach (string addOn in BannerlordModuleFolder.CultureFlavourAddOns)
            {
                // Where a module is a donor of several add-ons, the first in CultureFlavourAddOns
                // wins.
                if (!Same(addOn, module)
                    && !BannerlordModuleFolder.FlavourDonors(addOn).Any(donor => Same(donor, module)))
                {
                    continue;
                }

                return addOn;
            }

            return null;
        }

        static bool Same(string id, string module)
        {
            return string.Equals(id, module, StringComparison.OrdinalIgnoreCase);
        }
    }
}
