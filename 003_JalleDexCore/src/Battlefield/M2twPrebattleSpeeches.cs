/*
 * Builds Medieval 2 pre-battle speech lookups from two embedded XML tables, a games table of
 * accents, elements and variants and a map of coverage, cultures, trait rules and dropped
 * variants, all loaded into static members when the type initialises. The static initialisers run
 * in textual order and each reads members declared above it, so Games and Map must stay first and
 * Accents must precede Voices and Validate. After every initialiser has run, the static
 * constructor cross-checks both tables and throws on any disagreement, which leaves the type
 * unusable. Lookups run from culture to family to voice to accent, and variants are keyed by
 * accent and element with dropped variants already removed. Speech choice filters trait rules by
 * match, then by assessed quality, then by priority, and breaks ties with a stable hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Medieval 2's deployment speeches, by the culture the commander trains
    /// his heroes in. The speech lines and the culture mapping are read from
    /// two embedded tables, the games table and the map, and both are checked
    /// against each other when the type loads.
    ///
    /// Wrong speech is worse than none, so coverage is declared accent by
    /// accent and never inferred: "full" and "partial" accents speak their
    /// declared elements, "one_liner" ones only give a stock greeting.
    /// Cultures absent from every family are simply never announced.
    ///
    /// <see cref="CultureFamiliesWith"/> layers the rows of the culture
    /// library over the built-in table.
    ///
    /// Selection keeps the rules a hero matches, drops those that contradict
    /// his assessed quality, takes the highest priority and breaks ties by a
    /// hash of hero, battle and variant, so the whole selection is
    /// deterministic, fixtures included.
    /// </summary>
    public static class M2twPrebattleSpeeches
    {
        /// <summary>
        /// Opening and Ending are element ids of the games table; Choose also mixes them into its
        /// tie-break hash, so the same hero and seed get independent opening and ending picks.
        /// </summary>
        public const string Opening = "VNV_OPENING";
        public const string Ending = "VNV_END";
        /// <summary>
        /// Element id under which one-liner accents catalogue their stock greetings; Validate
        /// requires such accents to hold exactly this element.
        /// </summary>
        public const string OneLiner = "ONE_LINER";
        public const string SourceIdPrefix = "M2TW_";

        /// <summary>
        /// Read rejects a missing resource, a wrong root name or any version other than 1.
        /// </summary>
        static readonly XElement Games = Read(
            "JalleDex.M2twPrebattleGames.xml", "M2twPrebattleGames");
        static readonly XElement Map = Read(
            "JalleDex.M2twPrebattleMap.xml", "M2twPrebattleMap");

        /// <summary>
        /// Maps each element id to the category of its first occurrence across all accents; GroupBy
        /// keeps ToDictionary from throwing when several accents repeat an element. Validate uses
        /// these keys as the full element set that a full or partial accent speaks, minus its
        /// Without list.
        /// </summary>
        static readonly IReadOnlyDictionary<string, string> Categories = Games
            .Element("Accents").Elements("Accent").Elements("Element")
            .GroupBy(e => (string)e.Attribute("id"))
            .ToDictionary(g => g.Key, g =>
                (string)g.First().Attribute("category"), StringComparer.Ordinal);

        /// <summary>
        /// Keyed by Key(accent, element); dropped variants are already absent, so every lookup
        /// through VariantsFor ignores them.
        /// </summary>
        static readonly IReadOnlyDictionary<string, IReadOnlyList<M2twVariant>> Variants =
            ReadVariants();

        /// <summary>Variants retired by the map (element, N, condition,
        /// why).</summary>
        static readonly IReadOnlyList<(string Element, int Number, string Condition, string Why)>
            DroppedVariants = Map.Element("Dropped").Elements("Variant").Select(e => (
                (string)e.Attribute("element"), (int)e.Attribute("n"),
                (string)e.Attribute("condition"), (string)e.Attribute("why"))).ToArray();

        /// <summary>
        /// First throws if the map names an accent the games table lacks. The last argument is true
        /// only when that games accent declares exactly "subtitles_and_audio" under ordinal
        /// comparison.
        /// </summary>
        public static IReadOnlyList<M2twAccent> Accents { get; } =
            Map.Element("Accents").Elements("Accent").Select(e => new M2twAccent(
                (string)e.Attribute("id"),
                Coverage((string)e.Attribute("coverage")),
                Words(e.Attribute("without")),
                string.Equals((string)Games.Element("Accents").Elements("Accent")
                        .First(a => (string)a.Attribute("id") == (string)e.Attribute("id"))
                        .Attribute("declared"), "subtitles_and_audio",
                    StringComparison.Ordinal))).ToArray();

        /// <summary>Each CK3 culture of the games table to its
        /// heritage.</summary>
        public static IReadOnlyDictionary<string, string> HeritageByCulture { get; } =
            Games.Element("Ck3Cultures").Elements("Culture")
                .ToDictionary(e => (string)e.Attribute("id"),
                    e => (string)e.Attribute("heritage"),
                    StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case-insensitive: every CK3 culture gets the family of its heritage, then the map's own
        /// Culture rows override it.
        /// </summary>
        public static IReadOnlyDictionary<string, string> FamilyByCulture { get; } =
            BuildFamilies();

        /// <summary>
        /// One voice per map Family element. An absent or empty accent attribute gives a voice with
        /// neither accent nor coverage, while a named accent missing from Accents throws.
        /// </summary>
        public static IReadOnlyList<M2twVoice> Voices { get; } =
            Map.Element("Cultures").Elements("Family").Select(e =>
            {
                var accentId = (string)e.Attribute("accent");
                var accent = string.IsNullOrEmpty(accentId)
                    ? null
                    : Accents.FirstOrDefault(a => a.Id == accentId)
                        ?? throw new InvalidOperationException(
                            "Unknown accent in the map: " + accentId);
                return new M2twVoice((string)e.Attribute("id"),
                    accent?.Id, accent?.Coverage,
                    (string)e.Attribute("enemyFaction"));
            }).ToArray();

        public static IReadOnlyList<M2twTraitRule> OpeningRules { get; } =
            ReadRules("Opening");
        public static IReadOnlyList<M2twTraitRule> EndingRules { get; } =
            ReadRules("Ending");

        /// <summary>
        /// Runs after all static initialisers, so Validate sees every table fully built; an
        /// exception here surfaces to callers as a TypeInitializationException.
        /// </summary>
        static M2twPrebattleSpeeches()
        {
            Validate();
        }

        /// <summary>The built-in table, with any row of the library CSV that
        /// names a culture the table does not.</summary>
        public static IReadOnlyDictionary<string, string> CultureFamiliesWith(
            IEnumerable<KeyValuePair<string, string>> libraryRows)
        {
            // The built-in table is copied in first so that its entries win over library rows; the
            // ignore-case comparer treats culture keys that differ only in case as one.
            var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in FamilyByCulture)
                all[entry.Key] = entry.Value;
            // A null sequence of library rows is treated as empty.
            foreach (var row in libraryRows ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                // Blank keys or values are skipped. A row naming a culture already present is
                // ignored, so among duplicate library rows the first one wins and none overrides
                // the built-in table.
                if (!string.IsNullOrWhiteSpace(row.Key)
                    && !string.IsNullOrWhiteSpace(row.Value)
                    && !all.ContainsKey(row.Key))
                {
                    all[row.Key] = row.Value;
                }
            }
            return all;
        }

        /// <summary>The family a commander trains in, or null.</summary>
        public static string FamilyFor(string cultureKey)
        {
            // Blank keys short-circuit to null before TryGetValue, which would throw on a null
            // key.
            return !string.IsNullOrWhiteSpace(cultureKey)
                   && FamilyByCulture.TryGetValue(cultureKey, out var family)
                ? family
                : null;
        }

        public static M2twVoice VoiceFor(string cultureKey)
        {
            var family = FamilyFor(cultureKey);
            // Looks up the first voice declared for the family; Validate guarantees that every
            // family in FamilyByCulture has one.
            return family == null
                ? null
                : Voices.FirstOrDefault(v => v.Family == family);
        }

        /// <summary>An empty list where the accent is unknown, does not speak
        /// the element, or has no variants for it.</summary>
        public static IReadOnlyList<M2twVariant> VariantsFor(string accent, string element)
        {
            var a = Accents.FirstOrDefault(x => x.Id == accent);
            // Accent ids compare ordinally; an unknown accent, an element the accent's Speaks
            // check rejects, or a missing key all return an empty array rather than null.
            return a == null || !a.Speaks(element) || !Variants.TryGetValue(Key(accent, element), out var list)
                ? Array.Empty<M2twVariant>()
                : list;
        }

        /// <summary>The pool tokens for one variant's lines, in table order
        /// (<c>{accent}_{category}_{n}_{line}</c>); empty for a dropped or
        /// unknown variant.</summary>
        public static IReadOnlyList<string> LineKeys(string accent, string element, int variant)
        {
            // A dropped variant was removed by ReadVariants, so it finds no match here and yields
            // the empty array.
            return VariantsFor(accent, element)
                .FirstOrDefault(v => v.Number == variant)?.Lines
                   ?? Array.Empty<string>();
        }

        public static string SourceId(string lineKey)
        {
            return SourceIdPrefix + lineKey;
        }

        public static bool IsDropped(string element, int variant)
        {
            // Checks the map's dropped list by element and number alone, regardless of accent.
            return DroppedVariants.Any(d => d.Element == element && d.Number == variant);
        }

        public static IReadOnlyList<(string Element, int Number, string Condition, string Why)> Dropped
        {
            get { return DroppedVariants; }
        }

        /// <summary>Opening and ending share one rule shape and differ only
        /// by element. Among the rules the hero matches, those whose sense
        /// contradicts <paramref name="assessment"/> (or the hero's own
        /// assessment where none is given) are left out; the highest priority
        /// wins and ties are broken by a hash of hero, battle seed, element
        /// and variant.</summary>
        public static M2twTraitRule OpeningFor(
            RequestHero hero, string battleSeed = null,
            CommanderSpeechAssessment assessment = null)
        {
            // Passing Opening as the element keeps this hash distinct from the one EndingFor uses
            // for the same hero and seed.
            return Choose(OpeningRules, hero, battleSeed, Opening, assessment);
        }

        public static M2twTraitRule EndingFor(
            RequestHero hero, string battleSeed = null,
            CommanderSpeechAssessment assessment = null)
        {
            return Choose(EndingRules, hero, battleSeed, Ending, assessment);
        }

        /// <summary>The variants of a category whose trigger is "pri".</summary>
        public static IReadOnlyList<M2twVariant> PlainFor(string accent, string element)
        {
            // Ordinal match on "pri"; variants declared through a "variants" run carry the trigger
            // "always" and so never appear here.
            return VariantsFor(accent, element).Where(v => v.Trigger == "pri").ToArray();
        }

        /// <summary>A stock greeting of the accent, picked per hero and
        /// battle, or null where the accent has none.</summary>
        public static M2twVariant OneLinerFor(string accent, string heroId,
            string battleSeed = null)
        {
            // Picks an index as hash modulo count; for example a hash of 10 over 3 greetings gives
            // index 1. A null battleSeed concatenates as an empty string, so null and "" pick the
            // same greeting. The remainder is below the count, so the cast to int cannot overflow.
            var lines = VariantsFor(accent, OneLiner);
            return lines.Count == 0
                ? null
                : lines[(int)(SpeechHash.Of(heroId + "|" + battleSeed + "|oneliner")
                              % (ulong)lines.Count)];
        }

        static M2twTraitRule Choose(IReadOnlyList<M2twTraitRule> rules,
            RequestHero hero, string battleSeed, string element,
            CommanderSpeechAssessment assessment)
        {
            // Only a null hero throws; null seeds and assessments are allowed.
            if (hero == null) throw new ArgumentNullException(nameof(hero));

            var matching = rules.Where(rule => Matches(rule, hero)).ToArray();
            // A caller's assessment takes precedence, and only when it is null is the hero
            // assessed here.
            matching = Fitting(matching, assessment ?? CommanderSpeechCharacter.Assess(hero));
            if (matching.Length == 0) return null;

            // For example, matched priorities 3, 5 and 5 leave the two rules of priority 5. The
            // one whose hero, seed, element and variant hash is highest wins, and equal hashes
            // keep table order because OrderByDescending is stable.
            var best = matching.Max(rule => rule.Priority);
            return matching.Where(rule => rule.Priority == best)
                .OrderByDescending(rule => SpeechHash.Of(
                    hero.Id + "|" + battleSeed + "|" + element + "|" + rule.Variant))
                .First();
        }

        static M2twTraitRule[] Fitting(M2twTraitRule[] matching,
            CommanderSpeechAssessment assessment)
        {
            if (matching.Length == 0) return matching;
            string unwanted;
            // Terrible or Poor commanders lose "helpful" rules and Promising or Fearsome ones lose
            // "harmful" rules, while any other quality keeps every rule. Rules of any other sense
            // always pass, and an emptied result makes Choose return null.
            switch (assessment.Quality)
            {
                case CommanderSpeechQuality.Terrible:
                case CommanderSpeechQuality.Poor:
                    unwanted = "helpful";
                    break;
                case CommanderSpeechQuality.Promising:
                case CommanderSpeechQuality.Fearsome:
                    unwanted = "harmful";
                    break;
                default:
                    return matching;
            }
            return matching
                .Where(rule => !string.Equals(rule.Sense, unwanted, StringComparison.Ordinal))
                .ToArray();
        }

        static bool Matches(M2twTraitRule rule, RequestHero hero)
        {
            // A priority of zero or less disables a rule outright. Every later test is an
            // alternative, so any one criterion suffices.
            if (rule.Priority <= 0) return false;

            var traits = hero.Traits;
            // Trait keys compare case-insensitively, and a hero with null traits simply skips this
            // test.
            if (traits != null && rule.Traits.Any(trait => traits.Any(held =>
                    string.Equals(held.Key, trait, StringComparison.OrdinalIgnoreCase))))
                return true;

            if (rule.MartialAtLeast != null && hero.Martial >= rule.MartialAtLeast) return true;
            // A negative martial never satisfies a below bound, so for a bound of 5 a martial of 3
            // matches but -1 does not.
            if (rule.MartialBelow != null && hero.Martial >= 0 && hero.Martial < rule.MartialBelow)
                return true;
            // A missing sheet gives a null diplomacy, and lifted comparisons with null are false,
            // so such a hero matches no diplomacy bound.
            var diplomacy = hero.Sheet?.Diplomacy;
            if (rule.DiplomacyAtLeast != null && diplomacy >= rule.DiplomacyAtLeast) return true;
            if (rule.DiplomacyBelow != null && diplomacy >= 0 && diplomacy < rule.DiplomacyBelow)
                return true;
            if (rule.WoundRankAtLeast != null && hero.Ck3WoundRank >= rule.WoundRankAtLeast)
                return true;
            // A null maiming list yields null, and null compared with 0 is false.
            return rule.AnyMaiming && hero.Ck3Maimings?.Count > 0;
        }

        static IReadOnlyDictionary<string, string> BuildFamilies()
        {
            // Heritage ids compare ordinally, and a duplicate heritage id in the map makes
            // ToDictionary throw.
            var families = Map.Element("Cultures").Elements("Heritage")
                .ToDictionary(e => (string)e.Attribute("id"),
                    e => (string)e.Attribute("family"), StringComparer.Ordinal);
            var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in HeritageByCulture)
            {
                // Every CK3 heritage of the games table must have a family in the map, or type
                // loading fails.
                if (families.TryGetValue(entry.Value, out var family))
                    table[entry.Key] = family;
                else
                    throw new InvalidOperationException("No family for CK3 heritage "
                        + entry.Value);
            }
            // The map's own cultures override what the heritage gave.
            foreach (var culture in Map.Element("Cultures").Elements("Culture"))
                table[(string)culture.Attribute("id")] = (string)culture.Attribute("family");
            return table;
        }

        static IReadOnlyList<M2twTraitRule> ReadRules(string name)
        {
            // Priority, like any plain int cast, throws when the attribute is absent. Missing
            // coarse or anyMaiming attributes read as false, and missing bounds stay null, which
            // Matches skips.
            return Map.Element("Traits").Elements(name).Select(e => new M2twTraitRule(
                (string)e.Attribute("variant"), (string)e.Attribute("sense"),
                (int)e.Attribute("priority"), Words(e.Attribute("traits")),
                (bool?)e.Attribute("coarse") == true,
                (int?)e.Attribute("martialAtLeast"),
                (int?)e.Attribute("martialBelow"),
                (int?)e.Attribute("diplomacyAtLeast"),
                (int?)e.Attribute("diplomacyBelow"),
                (int?)e.Attribute("woundRankAtLeast"),
                (bool?)e.Attribute("anyMaiming") == true)).ToArray();
        }

        /// <summary>The variants of every element of every accent in the
        /// games table, keyed by accent and element, with the lines tagged
        /// as <c>{accent}_{category}_{variant}_{line}</c>; variants the map
        /// drops are left out.</summary>
        static IReadOnlyDictionary<string, IReadOnlyList<M2twVariant>> ReadVariants()
        {
            // Drops are keyed by element and number only, so one entry removes that variant from
            // every accent holding the element.
            var dropped = Map.Element("Dropped").Elements("Variant")
                .Select(e => ((string)e.Attribute("element"), (int)e.Attribute("n"))).ToArray();
            var map = new Dictionary<string, IReadOnlyList<M2twVariant>>(StringComparer.Ordinal);
            foreach (var accentEl in Games.Element("Accents").Elements("Accent"))
            {
                var accent = (string)accentEl.Attribute("id");
                foreach (var el in accentEl.Elements("Element"))
                {
                    var element = (string)el.Attribute("id");
                    var category = (string)el.Attribute("category");
                    IEnumerable<M2twVariant> variants;
                    // An element gives either a "variants" run of numbers or nested Variant
                    // children; a present run attribute takes precedence.
                    var runs = el.Attribute("variants");
                    if (runs != null)
                    {
                        // A listed run of unconditional variants, each
                        // spoken as a single line under its own number.
                        variants = Words(runs).Select(n => new M2twVariant(element,
                            int.Parse(n, CultureInfo.InvariantCulture), "always", null,
                            new[] { accent + "_" + category + "_" + n }));
                    }
                    else
                    {
                        // Each line word becomes a token such as accent_category_number_word,
                        // keeping the order of the lines attribute.
                        variants = el.Elements("Variant").Select(v =>
                        {
                            var number = (int)v.Attribute("n");
                            return new M2twVariant(element, number,
                                (string)v.Attribute("trigger"),
                                (string)v.Attribute("value"),
                                Words(v.Attribute("lines")).Select(line =>
                                    accent + "_" + category + "_" + number + "_"
                                    + line).ToArray());
                        });
                    }
                    // ToArray materialises the lazy Select here. If an accent lists the same
                    // element twice, the later one replaces the earlier.
                    map[Key(accent, element)] = variants
                        .Where(v => !dropped.Contains((element, v.Number)))
                        .ToArray();
                }
            }
            return map;
        }

        static void Validate()
        {
            // The games table is the reference for what exists; the map layers
            // coverage and exclusions over it rather than repeating it.
            var accentIds = Games.Element("Accents").Elements("Accent")
                .Select(e => (string)e.Attribute("id")).ToArray();
            // Uses a symmetric difference: an accent present in only one of the tables fails.
            var mapIds = Accents.Select(a => a.Id).ToArray();
            if (accentIds.Except(mapIds, StringComparer.Ordinal)
                    .Concat(mapIds.Except(accentIds, StringComparer.Ordinal)).Any())
                throw new InvalidOperationException(
                    "The map and the games disagree about which accents exist.");

            // One-liner accents must catalogue exactly ONE_LINER, and all other accents exactly
            // the known elements minus their Without list; an extra or missing element in either
            // direction throws.
            foreach (var accent in Accents)
            {
                var catalogued = Games.Element("Accents").Elements("Accent")
                    .First(e => (string)e.Attribute("id") == accent.Id)
                    .Elements("Element").Select(e => (string)e.Attribute("id")).ToArray();
                var speaks = accent.Coverage == M2twAccentCoverage.OneLiner
                    ? new[] { OneLiner }
                    : Categories.Keys.Except(accent.Without, StringComparer.Ordinal).ToArray();
                if (speaks.Except(catalogued, StringComparer.Ordinal).Any()
                    || catalogued.Except(speaks, StringComparer.Ordinal).Any())
                    throw new InvalidOperationException(
                        $"Accent {accent.Id} is {accent.Coverage} in the map and holds "
                        + "other slots in the games table.");
            }

            foreach (var voice in Voices)
            {
                if (voice.Accent == null && voice.Coverage != null)
                    throw new InvalidOperationException(
                        "A family without an accent cannot have its coverage: " + voice.Family);
            }

            // Every family a culture enters must be declared somewhere, so a
            // mapping entry cannot outlive its voice.
            var declared = Voices.Select(v => v.Family).ToArray();
            // Every family a culture maps to must be some voice's family.
            foreach (var family in FamilyByCulture.Values.Distinct(StringComparer.Ordinal))
                if (!declared.Contains(family, StringComparer.Ordinal))
                    throw new InvalidOperationException(
                        "No voice declared for writing family " + family);

            // Every variant value named by an opening or ending rule must exist in each accent
            // that speaks that element; one-liner accents are exempt.
            foreach (var accent in Accents.Where(a => a.Coverage != M2twAccentCoverage.OneLiner))
            {
                AssertAccent(accent, Opening,
                    OpeningRules.Select(r => r.Variant));
                AssertAccent(accent, Ending, EndingRules.Select(r => r.Variant));
            }

            // Each drop must hit exactly one Variant with its number, whose value equals the
            // drop's condition, in every accent that speaks the element. First throws if that
            // element is absent from the accent.
            foreach (var drop in DroppedVariants)
            {
                foreach (var accent in Accents.Where(a => a.Speaks(drop.Element)))
                {
                    var hits = Games.Element("Accents").Elements("Accent")
                        .First(e => (string)e.Attribute("id") == accent.Id)
                        .Elements("Element").First(e => (string)e.Attribute("id") == drop.Element)
                        .Elements("Variant").Where(v => (int?)v.Attribute("n") == drop.Number).ToArray();
                    if (hits.Length != 1 || (string)hits[0].Attribute("value") != drop.Condition)
                        throw new InvalidOperationException(
                            $"Dropped {drop.Element} {drop.Number} is not {drop.Condition} in {accent.Id}.");
                }
            }
        }

        /// <summary>
        /// Reads the raw games table rather than Variants, so values held only by dropped variants
        /// still count as present.
        /// </summary>
        static void AssertAccent(M2twAccent accent, string element, IEnumerable<string> wanted)
        {
            if (!accent.Speaks(element)) return;
            var values = Games.Element("Accents").Elements("Accent")
                .First(e => (string)e.Attribute("id") == accent.Id)
                .Elements("Element").First(e => (string)e.Attribute("id") == element)
                .Elements("Variant").Select(v => (string)v.Attribute("value")).ToArray();
            foreach (var value in wanted.Where(v => !values.Contains(v, StringComparer.Ordinal)))
                throw new InvalidOperationException(
                    $"{accent.Id} has no {element} variant for {value}.");
        }

        /// <summary>
        /// The slash keeps accent and element apart inside one ordinal dictionary key.
        /// </summary>
        static string Key(string accent, string element)
        {
            return accent + "/" + element;
        }

        static M2twAccentCoverage Coverage(string value)
        {
            // Matches the exact lowercase values only; a null or any other value throws.
            switch (value)
            {
                case "full": return M2twAccentCoverage.Full;
                case "partial": return M2twAccentCoverage.Partial;
                case "one_liner": return M2twAccentCoverage.OneLiner;
                default: throw new InvalidOperationException("Unknown accent coverage: " + value);
            }
        }

        static IReadOnlyList<string> Words(XAttribute attribute)
        {
            // A missing attribute gives an empty list. Only spaces separate words and runs of
            // spaces collapse, but tabs are not split.
            return ((string)attribute ?? string.Empty).Split(
                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static XElement Read(string resource, string root)
        {
            // A missing resource throws before loading, and the using block disposes the stream
            // once the XML is parsed.
            using (var stream = typeof(M2twPrebattleSpeeches).Assembly
                .GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException(
                    "The pre-battle speech table is missing: " + resource))
            {
                var element = XElement.Load(stream);
                // A missing version attribute reads as null, which is not 1, so it is rejected
                // too.
                if (element.Name.LocalName != root || (int?)element.Attribute("version") != 1)
                    throw new InvalidOperationException(
                        "Unsupported pre-battle speech table: " + resource);
                return element;
            }
        }
    }
}
