using System;
using System.Collections.Generic;
using JalleDex.Core.Mapping;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Higher-capability replacements for levy troops, chosen by levy strength and year.
    /// </summary>
    public static class ArmouredLevies
    {
        public const int Level = 9;
        /// <summary>
        /// Every key and every troop in the table ends with this suffix.
        /// </summary>
        private const string Suffix = "_ck3maty743";
        /// <summary>
        /// Year 1178 onward takes the late band; BandsBetween uses the same boundary.
        /// </summary>
        public const int LateFromYear = 1178;
        public const string RowKey = "armoured_levy";
        public const string LateRowKey = "armoured_levy_late";

        private readonly struct Variants
        {
            public Variants(string early, string mid, string late)
            {
                Early = early;
                Mid = mid;
                Late = late;
            }

            public string Early { get; }
            public string Mid { get; }
            public string Late { get; }
        }

        private static Dictionary<string, Variants> Build()
        {
            var map = new Dictionary<string, Variants>(StringComparer.Ordinal);
            // These cultures map each plain and _990 levy to one armoured troop for all bands, so
            // the year never changes it.
            foreach (string culture in new[]
                { "anglosaxon", "byzantine", "celtic", "eastern", "norse",
                  "slavic", "steppe", "western" })
                foreach (string suffix in new[] { string.Empty, "_990" })
                {
                    string t9 = culture + "_armoured_levy" + suffix + Suffix;
                    map[culture + "_levy" + suffix + Suffix] = new Variants(t9, t9, t9);
                }

            // These cultures switch to a separate late troop from 1178; early and mid share one
            // troop.
            foreach (string culture in new[]
                { "byzantine", "celtic", "middle_eastern", "scandinavian",
                  "slavic", "steppe", "western" })
                foreach (string modifier in new[] { "_hma", "_lhm" })
                {
                    string early = culture + "_armoured_levy" + modifier + Suffix;
                    string late = culture + "_late_armoured_levy" + modifier + Suffix;
                    map[culture + "_levy" + modifier + Suffix] =
                        new Variants(early, early, late);
                }
            return map;
        }

        /// <summary>
        /// Built once with the type; lookups are ordinal and case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Variants> ByLevy = Build();

        public static ArmouredLevyBand BandFor(LevyStrength strength, EquipmentEra era) =>
            BandForYear(strength, EquipmentEras.FromYear(era));

        public static ArmouredLevyBand BandForYear(LevyStrength strength, int year)
        {
            // Strengths other than ByEra and Always never armour levies.
            if (strength != LevyStrength.ByEra && strength != LevyStrength.Always)
                return ArmouredLevyBand.None;
            if (year >= LateFromYear) return ArmouredLevyBand.Late;
            // Mid starts at 1050; before it only Always gets the early band, e.g. ByEra in 1000
            // gives None.
            if (year >= 1050) return ArmouredLevyBand.Mid;
            return strength == LevyStrength.Always
                ? ArmouredLevyBand.Early : ArmouredLevyBand.None;
        }

        public static string For(string levyTroopId, ArmouredLevyBand band)
        {
            if (band == ArmouredLevyBand.None || string.IsNullOrWhiteSpace(levyTroopId)) return null;
            // Ids missing from the table, including ones differing only in case, get no
            // replacement.
            if (!ByLevy.TryGetValue(levyTroopId, out var variants)) return null;
            switch (band)
            {
                case ArmouredLevyBand.Early: return variants.Early;
                case ArmouredLevyBand.Mid: return variants.Mid;
                case ArmouredLevyBand.Late: return variants.Late;
                default: return null;
            }
        }

        /// <summary>The troop-table row key a band resolves into; null for no band.</summary>
        public static string RowKeyFor(ArmouredLevyBand band)
        {
            switch (band)
            {
                case ArmouredLevyBand.Early:
                case ArmouredLevyBand.Mid:
                    return RowKey;
                case ArmouredLevyBand.Late:
                    return LateRowKey;
                default:
                    return null;
            }
        }

        /// <summary>Whether a key is either row key, ignoring case.</summary>
        public static bool IsRowKey(string key) =>
            string.Equals(key, RowKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, LateRowKey, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The troop the band's row resolves to, plus the first chain pack that defines it.
        /// Null where no pack in scope writes it, or where a levying pack comes first.
        /// </summary>
        public static (string Troop, TroopPackCulture Pack)? RowIn(
            IEnumerable<TroopPackCulture> chain, ArmouredLevyBand band)
        {
            // Early and Mid share one row key, so they resolve to the same row.
            string key = RowKeyFor(band);
            if (key == null || chain == null) return null;
            // Packs are read in chain order; the first to define the row wins, and the first
            // levying pack without it ends the search with null.
            foreach (TroopPackCulture pack in chain)
            {
                if (pack == null) continue;
                string troop = pack.Troop(key);
                if (troop != null) return (troop, pack);
                // Only a pack that levies has a say in the row.
                if (pack.Troop("levy") != null || pack.Troop("levies") != null) return null;
            }
            return null;
        }

        /// <summary>
        /// Every armoured-levy band across a year interval: the early band before 1050,
        /// the mid band up to <see cref="LateFromYear"/>, and the late band after it.
        /// A null end means "no end".
        /// </summary>
        public static IReadOnlyList<ArmouredLevyBand> BandsBetween(int from, int? until)
        {
            var bands = new List<ArmouredLevyBand>();
            // A null end becomes int.MaxValue, so the late band is always included.
            int end = until ?? int.MaxValue;
            // from counts inclusively and the end exclusively: 1000 to 1050 gives only Early, and
            // 1100 to 1200 gives Mid and Late.
            if (from < 1050) bands.Add(ArmouredLevyBand.Early);
            if (from < LateFromYear && end > 1050) bands.Add(ArmouredLevyBand.Mid);
            if (end > LateFromYear) bands.Add(ArmouredLevyBand.Late);
            return bands;
        }

        public static IEnumerable<string> All()
        {
            // Troops shared across bands or levies are yielded once, in first-seen order.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Variants variants in ByLevy.Values)
                foreach (string id in new[] { variants.Early, variants.Mid, variants.Late })
                    if (seen.Add(id)) yield return id;
        }

        /// <summary>Known normalised levy IDs.</summary>
        public static IEnumerable<string> KnownLevies() => ByLevy.Keys;
    }
}
