/*
 * Loads royal-weapon entries from embedded XML resources into read-only lists and filters them by
 * culture, year and band. ReadSource copies a manifest resource into a byte array, and ReadEntries
 * parses it, requires version 1 and validates every entry, throwing if any check fails. There are
 * two catalogues: the default one with the "kb_royal_" prefix, and a Japanese one with the
 * "sb_royal_" prefix that is bound to the "japanese" culture. Entries picks the Japanese list when
 * RequiredModule returns "ShogunsBlade". Both lists are built in static initializers, so a missing
 * or invalid resource shows up as a type-initialization failure the first time either class is
 * used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>Data-only native royal-weapon catalogue. No game types.</summary>
    public static class RoyalWeaponCatalog
    {
        /// <summary>
        /// Returns a clone so that callers cannot change the shared buffer that All was parsed
        /// from.
        /// </summary>
        public static byte[] SourceBytes => (byte[])Source.Clone();
        /// <summary>
        /// Source must stay above All, because static initializers run in textual order; if All
        /// came first, it would read Source while it was still null.
        /// </summary>
        static readonly byte[] Source = ReadSource("JalleDex.RoyalWeapons.xml");
        static IReadOnlyList<RoyalWeaponEntry> Entries(string culture) =>
            RoyalWeapons.RequiredModule(culture) == "ShogunsBlade" ? JapaneseRoyalWeaponCatalog.All : All;

        public static IReadOnlyList<RoyalWeaponEntry> All { get; } = ReadEntries(Source, "kb_royal_");

        /// <summary>
        /// The band test compares the enums' underlying values, so an entry is kept only when the
        /// requested band is at or above its MinBand; culture is compared case-insensitively.
        /// </summary>
        public static IReadOnlyList<RoyalWeaponEntry> For(string culture, int year, RoyalWeaponBand band = RoyalWeaponBand.Finest)
        {
            var res = Entries(culture).Where(e =>
                string.Equals(e.Culture, culture, StringComparison.OrdinalIgnoreCase) && year >= e.MinYear && band >= e.MinBand);
            // OrderByDescending is a stable sort, so entries that share a MinBand keep their XML
            // order.
            if (RoyalWeapons.RequiredModule(culture) == "ShogunsBlade")
                // Highest-grade copies close the two-handed-sword swap window before
                // the next-grade copies are considered.
                res = res.OrderByDescending(e => e.MinBand);
            return res.ToList();
        }
        /// <summary>
        /// Returns null when no entry matches, because Min over an empty sequence of int? yields
        /// null.
        /// </summary>
        public static int? MinimumYear(string culture, RoyalWeaponBand band = RoyalWeaponBand.Finest) =>
            Entries(culture).Where(e => string.Equals(e.Culture, culture, StringComparison.OrdinalIgnoreCase) && band >= e.MinBand)
                .Select(e => (int?)e.MinYear).Min();
        internal static byte[] ReadSource(string resource)
        {
            using var stream = typeof(RoyalWeaponCatalog).Assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException("The royal weapons catalogue is missing.");
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        internal static IReadOnlyList<RoyalWeaponEntry> ReadEntries(byte[] bytes, string prefix, string culture = null)
        {
            using var stream = new MemoryStream(bytes, false);
            var doc = XElement.Load(stream);
            // A missing version attribute casts to null, which is not equal to 1 and therefore
            // throws as well.
            if ((int?)doc.Attribute("version") != 1) throw new InvalidOperationException("Unknown royal weapons catalogue version.");
            // A missing min_year, role or min_band attribute makes the cast or Enum.Parse throw; a
            // missing mounted attribute reads as false.
            var entries = doc.Elements("Weapon").Select(e => new RoyalWeaponEntry(
                (string)e.Attribute("item"),
                (string)e.Attribute("culture"),
                (RoyalWeaponRole)Enum.Parse(typeof(RoyalWeaponRole), (string)e.Attribute("role")),
                (int)e.Attribute("min_year"),
                (RoyalWeaponBand)Enum.Parse(typeof(RoyalWeaponBand), (string)e.Attribute("min_band")),
                (bool?)e.Attribute("mounted") == true)).ToList();
            // The lower bound on years depends on the culture argument: 867 when it is "japanese",
            // 1050 otherwise.
            var minimumYear = culture == "japanese" ? 867 : 1050;
            // The whole catalogue is rejected if it is empty, or if any entry has the wrong
            // prefix, a blank culture, a year below the bound, a culture other than the one
            // required (checked only when culture is given), or a band other than Elite or Finest.
            if (entries.Count == 0 || entries.Any(e =>
                    !e.ItemId.StartsWith(prefix, StringComparison.Ordinal) ||
                    string.IsNullOrWhiteSpace(e.Culture) ||
                    e.MinYear < minimumYear ||
                    (culture != null && e.Culture != culture) ||
                    e.MinBand is not RoyalWeaponBand.Elite and not RoyalWeaponBand.Finest))
                throw new InvalidOperationException("Invalid royal weapons catalogue.");
            return entries.AsReadOnly();
        }
    }

    public static class JapaneseRoyalWeaponCatalog
    {
        public static byte[] SourceBytes => (byte[])Source.Clone();
        static readonly byte[] Source = RoyalWeaponCatalog.ReadSource("JalleDex.JapaneseRoyalWeapons.xml");
        public static IReadOnlyList<RoyalWeaponEntry> All { get; } =
            RoyalWeaponCatalog.ReadEntries(Source, "sb_royal_", "japanese");
    }
}
