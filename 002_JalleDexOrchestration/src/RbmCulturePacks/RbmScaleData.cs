/*
 * Reads armour, shield and missile data from the installed RBM module and from the game's own
 * modules, matches items by id, and returns the comparison as indented UTF-8 JSON. Read drives the
 * whole run. It gathers RBM's armour files and the game's garments into Garment records, and
 * Spread pairs their per-slot peaks. TierCaps and Place map each balance-ladder cap onto RBM's
 * numbers, and each side's registered items feed the shield and missile tables. Every folder's
 * file list passes through Sorted before loading, and each dictionary keeps the last copy of an
 * id, so the sort order decides which copy wins. All numbers parse with the invariant culture.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Orchestration.RbmCulturePacks
{
    /// <summary>Reads the installed RBM beside the game's own items and writes the two side by side as JSON.</summary>
    public static class RbmScaleData
    {
        /// <summary>
        /// Armour attribute names in the fixed order of each Garment's Armor array; WriteGarments
        /// writes them back by the same index.
        /// </summary>
        private static readonly string[] Regions = ["head_armor", "body_armor", "arm_armor", "leg_armor"];
        /// <summary>
        /// Maps a lowercased item Type to its slot name; Garments drops any armour item whose type
        /// is not listed here. Its five distinct values are also the slots Spread tries.
        /// </summary>
        private static readonly Dictionary<string, string> SlotOfType = new(StringComparer.Ordinal)
        {
            ["headarmor"] = "Head",
            ["bodyarmor"] = "Body",
            ["handarmor"] = "Gloves",
            ["legarmor"] = "Leg",
            ["cape"] = "Cape",
        };

        /// <summary>The game's own modules, a later one winning an id an earlier one shares.</summary>
        private static readonly string[] GameModules = ["Native", "SandBoxCore", "SandBox", "StoryMode", "CustomBattle"];

        /// <summary>
        /// Weapon attributes copied as strings into each shield's rbm object, each one only when
        /// RBM's weapon has it.
        /// </summary>
        private static readonly string[] ShieldNumbers =
        ["body_armor", "thrust_damage", "thrust_damage_type", "thrust_speed", "speed_rating", "weapon_length"];

        /// <summary>
        /// Weapon attributes copied as strings for each bow or crossbow, each one only when RBM's
        /// weapon has it.
        /// </summary>
        private static readonly string[] LauncherNumbers =
        ["missile_speed", "thrust_damage", "thrust_speed", "accuracy", "speed_rating"];

        /// <summary>
        /// Accepted item_usage values per launcher class; a Bow or Crossbow with any other usage,
        /// or with none, is left out of the missile table.
        /// </summary>
        private static readonly Dictionary<string, string[]> LauncherUsages = new(StringComparer.Ordinal)
        {
            ["Bow"] = ["bow", "long_bow"],
            ["Crossbow"] = ["crossbow", "crossbow_fast", "crossbow_light"],
        };

        /// <summary>RBM's armour lives in its combat files ending <c>_armors.xml</c>.</summary>
        private static readonly Regex ArmourFile = new(@"\ARBMCombat_.*_armors\.xml\z",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>Either separator, so paths split the same on every platform.</summary>
        private static readonly char[] Separators = ['\\', '/'];

        /// <summary>
        /// Orders paths that have been split into lowercased segments, comparing them segment by
        /// segment and ordinally. For example modules/x/a.xml sorts before modules/x/b.xml. Because
        /// segments are compared whole, a/b/c.xml sorts before a/b.xml, since "b" is shorter than
        /// "b.xml".
        /// </summary>
        private static readonly Comparer<string[]> PathOrder = Comparer<string[]>.Create(static (left, right) =>
        {
            for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
            {
                var comparison = string.CompareOrdinal(left[index], right[index]);
                if (comparison != 0) return comparison;
            }
            // When all shared segments are equal, the path with fewer segments sorts first.
            return left.Length.CompareTo(right.Length);
        });

        /// <summary>
        /// Ascending by First, then Second, then ordinal id, so shots of equal strength still come
        /// out in a fixed order.
        /// </summary>
        private static readonly Comparer<Shot> StrengthOrder = Comparer<Shot>.Create(static (left, right) =>
        {
            var order = left.First.CompareTo(right.First);
            if (order == 0) order = left.Second.CompareTo(right.Second);
            return order == 0 ? string.CompareOrdinal(left.Id, right.Id) : order;
        });

        /// <summary>Reads every armour file of RBM's own, compares it with the game's items and writes the tables.</summary>
        /// <remarks>
        /// Armour is compared on the items both define, slot by slot; shields and missiles are compared on the
        /// items the game's modules and RBM both register.
        /// </remarks>
        public static byte[] Read(string bannerlordRoot, IReadOnlyCollection<string> shieldOriginals)
        {
            // The game's own modules and RBM are all looked up under the root's Modules folder.
            var modules = Path.Combine(bannerlordRoot, "Modules");
            var rbm = Path.Combine(modules, "RBM");
            var manifest = Path.Combine(rbm, "SubModule.xml");
            // Without RBM's manifest nothing is compared, and Read throws before reading any other
            // file.
            if (!File.Exists(manifest))
            {
                throw new InvalidOperationException($"RBM is not installed: there is no {manifest}.");
            }

            var armour = new Dictionary<string, Garment>(StringComparer.Ordinal);
            // Only the top level of RBM's ModuleData is searched, for names matching ArmourFile
            // without regard to case. The files load in Sorted order, so an id defined in two of
            // them keeps the later file's values. A file that fails to parse throws here rather
            // than being skipped.
            foreach (var path in Sorted(Files(Path.Combine(rbm, "ModuleData"), recursive: false).Where(static path => ArmourFile.IsMatch(Path.GetFileName(path)))))
            {
                Garments(Load(path), armour);
            }

            // The game's garments are keyed by id like RBM's, so Spread can pair the two sides.
            var items = BannerlordItems(modules);
            var spread = Spread(armour, items);
            // The registered items are read for each side separately, so the shield and missile
            // tables can compare them by id.
            var native = RegisteredItems(modules, GameModules);
            var theirs = RegisteredItems(modules, ["RBM"]);

            using var buffer = new MemoryStream();
            // Relaxed escaping writes non-ASCII and HTML-sensitive characters as they are rather
            // than as escape sequences.
            using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }))
            {
                // The top-level keys come in this fixed order: the two versions, both garment
                // tables, spread, tier_caps, shields and missiles.
                json.WriteStartObject();
                WriteVersion(json, "rbm_version", manifest);
                WriteVersion(json, "game_version", Path.Combine(modules, "Native", "SubModule.xml"));
                WriteGarments(json, "items", armour, withMaterial: true);
                WriteGarments(json, "native", items, withMaterial: false);
                json.WriteStartObject("spread");
                // Spread is a SortedDictionary, so slots come out in ordinal order. Each slot
                // holds the game's sorted peaks under bannerlord and RBM's under rbm, and the two
                // arrays have the same length.
                foreach (var (slot, (peaks, hp)) in spread)
                {
                    json.WriteStartObject(slot);
                    WriteInts(json, "bannerlord", peaks);
                    WriteInts(json, "rbm", hp);
                    json.WriteEndObject();
                }

                json.WriteEndObject();
                json.WriteStartObject("tier_caps");
                // A slot that the ladder names but Spread lacks is left out of tier_caps.
                foreach (var (name, caps) in TierCaps(spread))
                {
                    WriteInts(json, name, caps);
                }

                json.WriteEndObject();
                WriteShields(json, shieldOriginals, native, theirs);
                WriteMissiles(json, Missiles(native, theirs));
                json.WriteEndObject();
            }

            // The writer's using block has already ended, so its buffered output is flushed into
            // the stream before the bytes are copied.
            return buffer.ToArray();
        }

        /// <summary>Every garment in the game modules' data, language folders left out.</summary>
        private static Dictionary<string, Garment> BannerlordItems(string modules)
        {
            var items = new Dictionary<string, Garment>(StringComparer.Ordinal);
            // Modules are read in GameModules order into one dictionary, so a later module's
            // garment replaces an earlier one's with the same id.
            foreach (var name in GameModules)
            {
                var data = Path.Combine(modules, name, "ModuleData");
                // Missing or unreadable folders yield no files through Files. Files inside a
                // Languages folder at any depth below ModuleData are skipped.
                foreach (var path in Sorted(Files(data, recursive: true).Where(path => IsXml(path) && !InLanguages(data, path))))
                {
                    XDocument document;
                    try
                    {
                        document = Load(path);
                    }
                    catch (XmlException)
                    {
                        // A file that does not parse holds no items.
                        continue;
                    }

                    Garments(document, items);
                }
            }

            return items;
        }

        /// <summary>
        /// Adds every armour item of a document to found, replacing any earlier entry with the same
        /// id.
        /// </summary>
        private static void Garments(XDocument document, Dictionary<string, Garment> found)
        {
            // DescendantsAndSelf also takes a root that is itself an Item, and Items nested at any
            // depth.
            foreach (var item in document.Root!.DescendantsAndSelf("Item"))
            {
                // Only the first Armor element is read; an Item without one is not a garment.
                var armour = item.Elements("ItemComponent").Elements("Armor").FirstOrDefault();
                if (armour is null)
                {
                    continue;
                }

                var id = (string?)item.Attribute("id");
                // Type is matched lowercased, so HeadArmor and headarmor both map to Head. A
                // missing id or an unknown or missing type drops the item.
                if (id is null || !SlotOfType.TryGetValue(((string?)item.Attribute("Type") ?? string.Empty).ToLowerInvariant(), out var slot))
                {
                    continue;
                }

                // Each region is truncated toward zero, and a missing region counts as 0. With
                // head_armor="12.7" and no other regions, Armor is [12, 0, 0, 0] and Peak is 12.
                found[id] = new(slot, Regions.Select(region => Truncated((string?)armour.Attribute(region))).ToArray(),
                    (string?)armour.Attribute("material_type") ?? string.Empty);
            }
        }

        /// <summary>
        /// Per slot, the peaks of the items both RBM and the game define: the game's and RBM's, each sorted.
        /// </summary>
        private static SortedDictionary<string, (int[], int[])> Spread(Dictionary<string, Garment> armour, Dictionary<string, Garment> native)
        {
            var table = new SortedDictionary<string, (int[], int[])>(StringComparer.Ordinal);
            foreach (var slot in SlotOfType.Values.Distinct())
            {
                // An id counts only if the game defines it too, in this slot as judged by the
                // game's own Type, with a peak above zero. RBM's copy may have any peak.
                var shared = armour.Keys.Where(id => native.TryGetValue(id, out var garment) && garment.Slot == slot && garment.Peak > 0).ToList();
                // A slot with no shared items gets no entry, which also keeps Place from ever
                // seeing an empty array.
                if (shared.Count > 0)
                {
                    // Both arrays are sorted on their own, so the nth element of each is the
                    // nth-ranked peak on that side and not necessarily the same item. Each array
                    // has one entry per shared id.
                    table[slot] = (shared.Select(id => native[id].Peak).OrderBy(Peak).ToArray(), shared.Select(id => armour[id].Peak).OrderBy(Peak).ToArray());
                }
            }

            return table;

            // Widens the key to long for OrderBy; the resulting order is the same as for int.
            static long Peak(int peak) => peak;
        }

        /// <summary>
        /// Where each of a slot's caps in the armour balance ladder falls on RBM's numbers: the cap's rank among
        /// the game's peaks, carried over to the same rank among RBM's.
        /// </summary>
        private static List<(string Slot, int[] Caps)> TierCaps(IReadOnlyDictionary<string, (int[] Native, int[] Rbm)> spread)
        {
            // The ladder is an embedded resource whose tier_caps object maps slot names to arrays
            // of integer caps. Slots come out in the resource's own property order.
            using var stream = typeof(RbmScaleData).Assembly.GetManifestResourceStream("JalleDex.ArmourBalance.json")
                ?? throw new InvalidOperationException("The armour balance ladder is missing.");
            using var document = JsonDocument.Parse(stream);
            var caps = document.RootElement.GetProperty("tier_caps");
            return caps.EnumerateObject()
                .Where(slot => spread.ContainsKey(slot.Name))
                .Select(slot => (slot.Name, slot.Value.EnumerateArray().Select(cap => Place(spread[slot.Name], cap.GetInt32())).ToArray()))
                .ToList();
        }

        /// <summary>
        /// Counts the game's peaks at or below the cap to get the cap's rank. It then scales that
        /// rank from the range 0..count to an index in 0..count-1, rounding half up, and returns
        /// RBM's peak at that index. With peaks [10, 20, 30, 40] and a cap of 25, below is 2 and
        /// the index is (2*2*3+4)/(2*4) = 2, giving RBM's third peak. A cap above every peak gives
        /// (24+4)/8 = 3, the last one.
        /// </summary>
        private static int Place((int[] Native, int[] Rbm) spread, int peak)
        {
            // A cap of zero or less maps to 0 rather than to any RBM peak.
            if (peak <= 0)
            {
                return 0;
            }

            // Long arithmetic keeps 2*below*(count-1) from overflowing on large tables.
            long below = spread.Native.Count(value => value <= peak);
            var count = (long)spread.Native.Length;
            // Since below never exceeds count, the formula stays within count-1, and Min keeps
            // that bound. Indexing Rbm relies on it having the same length as Native, as Spread
            // builds them.
            return spread.Rbm[(int)Math.Min(count - 1, (2 * below * (count - 1) + count) / (2 * count))];
        }

        /// <summary>The items the modules under <paramref name="names"/> register, a later copy winning a shared id.</summary>
        /// <remarks>
        /// Only <c>XmlNode</c>s whose <c>XmlName</c> is <c>Items</c> count, and of those only the ones naming no
        /// game type or naming <c>CustomGame</c>. A path naming a folder reads every XML file in it; otherwise
        /// the path names a single file.
        /// </remarks>
        private static Dictionary<string, XElement> RegisteredItems(string modules, IEnumerable<string> names)
        {
            var items = new Dictionary<string, XElement>(StringComparer.Ordinal);
            foreach (var name in names)
            {
                var module = Path.Combine(modules, name);
                var manifest = Path.Combine(module, "SubModule.xml");
                // A module without a manifest contributes nothing.
                if (!File.Exists(manifest))
                {
                    continue;
                }

                var customGame = "CustomGame";

                // Every XmlNode anywhere in the manifest is examined, in document order.
                foreach (var node in Load(manifest).Root!.DescendantsAndSelf("XmlNode"))
                {
                    var xml = node.Element("XmlName");
                    // Only nodes whose XmlName has id Items and also a path attribute count.
                    if (xml is null || (string?)xml.Attribute("id") != "Items" || (string?)xml.Attribute("path") is not { } folder)
                    {
                        continue;
                    }

                    // Game-type elements are matched by local name without regard to case, and
                    // only outside any namespace. Their value attributes are collected, with a
                    // missing one collected as null.
                    var kinds = node.DescendantsAndSelf()
                        .Where(static kind => kind.Name.Namespace == XNamespace.None && kind.Name.LocalName.ToLowerInvariant() == "gametype")
                        .Select(static kind => (string?)kind.Attribute("value")!)
                        .ToList();
                    // A node naming no game type applies to every one.
                    if (kinds.Count > 0 && !kinds.Contains(customGame))
                    {
                        continue;
                    }

                    // The path is relative to the module's ModuleData. Trimming a trailing
                    // separator gives a clean base for the .xml suffix below.
                    var directory = Path.TrimEndingDirectorySeparator(Path.Combine(module, "ModuleData", folder));
                    // A path that is no folder names a single file.
                    var sources = Directory.Exists(directory) ? Sorted(Files(directory, recursive: false).Where(IsXml)) : [directory + ".xml"];
                    // A named file that does not exist is skipped, while one that fails to parse
                    // throws.
                    foreach (var source in sources.Where(File.Exists))
                    {
                        foreach (var entry in Load(source).Root!.DescendantsAndSelf("Item"))
                        {
                            if ((string?)entry.Attribute("id") is { } id)
                            {
                                // Later modules, nodes and sorted files replace earlier entries
                                // for an id. The whole Item element is kept, so both its weight
                                // and its weapon attributes can be read.
                                items[id] = entry;
                            }
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Every shield of <paramref name="originals"/> both the game and RBM register with hit points: the
        /// game's hit points and RBM's numbers.
        /// </summary>
        private static void WriteShields(Utf8JsonWriter json, IEnumerable<string> originals, Dictionary<string, XElement> game, Dictionary<string, XElement> theirs)
        {
            json.WriteStartObject("shields");
            // Duplicate ids in originals are written once, in ordinal order.
            foreach (var id in originals.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal))
            {
                var ours = game.TryGetValue(id, out var inGame) ? WeaponOf(inGame) : null;
                var rbm = theirs.TryGetValue(id, out var inRbm) ? WeaponOf(inRbm) : null;
                // A shield is written only when both sides have a weapon with hit_points. An id
                // missing from either side, or lacking hit points, is left out silently.
                if (rbm is null || (string?)ours?.Attribute("hit_points") is not { } hitPoints || (string?)rbm.Attribute("hit_points") is not { } rbmHitPoints)
                {
                    continue;
                }

                json.WriteStartObject(id);
                // Both hit-point counts must be whole numbers; int.Parse throws on anything else,
                // such as "100.5".
                json.WriteNumber("bannerlord_hit_points", Integer(hitPoints));
                json.WriteStartObject("rbm");
                json.WriteNumber("hit_points", Integer(rbmHitPoints));
                foreach (var name in ShieldNumbers)
                {
                    if ((string?)rbm.Attribute(name) is { } value)
                    {
                        // The other numbers stay strings exactly as RBM gives them, so none of
                        // them is parsed.
                        json.WriteString(name, value);
                    }
                }

                json.WriteEndObject();
                json.WriteEndObject();
            }

            json.WriteEndObject();
        }

        /// <summary>
        /// Every bow, crossbow, arrow and bolt both the game and RBM register with the same weapon class, leaving
        /// out items marked as no merchandise, grouped by weapon class and then by usage or damage type.
        /// </summary>
        /// <remarks>
        /// Launchers rank by missile speed and then thrust speed; arrows and bolts by their damage times their
        /// weight, and fall both under their damage type and under <c>*</c>.
        /// </remarks>
        private static SortedDictionary<string, SortedDictionary<string, List<Shot>>> Missiles(Dictionary<string, XElement> game, Dictionary<string, XElement> theirs)
        {
            var missiles = new SortedDictionary<string, SortedDictionary<string, List<Shot>>>(StringComparer.Ordinal);
            // Only ids that both sides register are considered, in ordinal order, so each bucket's
            // list is built in id order.
            foreach (var id in game.Keys.Where(theirs.ContainsKey).OrderBy(id => id, StringComparer.Ordinal))
            {
                var inGame = game[id];
                var ours = WeaponOf(inGame);
                var rbm = WeaponOf(theirs[id]);
                // is_merchandise is checked on the game's item, and only the exact text false
                // excludes it.
                if (ours is null || rbm is null || (string?)inGame.Attribute("is_merchandise") == "false")
                {
                    continue;
                }

                var weaponClass = (string?)rbm.Attribute("weapon_class");
                // A class that is missing from RBM's copy, or differs between the two copies,
                // drops the item.
                if (weaponClass is null || weaponClass != (string?)ours.Attribute("weapon_class"))
                {
                    continue;
                }

                string[] buckets;
                List<(string Name, string Value)> numbers;
                double first, second;
                if (LauncherUsages.TryGetValue(weaponClass, out var usages))
                {
                    var usage = (string?)rbm.Attribute("item_usage");
                    if (usage is null || !usages.Contains(usage, StringComparer.Ordinal))
                    {
                        continue;
                    }

                    numbers = LauncherNumbers.Where(name => rbm.Attribute(name) is not null).Select(name => (name, rbm.Attribute(name)!.Value)).ToList();
                    // A missing speed counts as 0, so a launcher without missile_speed ranks at
                    // the bottom of its bucket.
                    first = (string?)rbm.Attribute("missile_speed") is { } missileSpeed ? Integer(missileSpeed) : 0;
                    second = (string?)rbm.Attribute("thrust_speed") is { } thrustSpeed ? Integer(thrustSpeed) : 0;
                    // Bows are grouped by usage, bow or long_bow, while every crossbow usage
                    // shares one crossbow bucket.
                    buckets = [weaponClass == "Bow" ? usage : "crossbow"];
                }
                else if (weaponClass is "Arrow" or "Bolt")
                {
                    // Weight comes from RBM's Item element, not from its weapon component.
                    if ((string?)rbm.Attribute("thrust_damage") is not { } thrustDamage
                        || (string?)theirs[id].Attribute("weight") is not { } weight)
                    {
                        continue;
                    }

                    numbers = [("thrust_damage", thrustDamage), ("weight", weight)];
                    // Strength is damage times weight: thrust_damage 10 and weight 0.1 give 1.
                    // Second stays 0, so ties fall to the id.
                    first = Float(thrustDamage) * Float(weight);
                    second = 0;
                    // An empty or missing damage type counts as Pierce. Every arrow or bolt also
                    // goes into the * bucket, so it appears twice.
                    buckets = [(string?)rbm.Attribute("thrust_damage_type") is { Length: > 0 } type ? type : "Pierce", "*"];
                }
                else
                {
                    continue;
                }

                // Damage is the game's own thrust damage, truncated, or 0 when missing. The same
                // Shot object is shared by all of its buckets.
                var shot = new Shot(Truncated((string?)ours.Attribute("thrust_damage")), first, second, id, numbers);
                foreach (var usage in buckets)
                {
                    // Class dictionaries and bucket lists are created on first use.
                    if (!missiles.TryGetValue(weaponClass, out var kind))
                    {
                        missiles[weaponClass] = kind = new(StringComparer.Ordinal);
                    }

                    if (!kind.TryGetValue(usage, out var shots))
                    {
                        kind[usage] = shots = [];
                    }

                    shots.Add(shot);
                }
            }

            return missiles;
        }

        private static void WriteMissiles(Utf8JsonWriter json, SortedDictionary<string, SortedDictionary<string, List<Shot>>> missiles)
        {
            json.WriteStartObject("missiles");
            foreach (var (kind, sets) in missiles)
            {
                json.WriteStartObject(kind);
                foreach (var (usage, shots) in sets)
                {
                    json.WriteStartObject(usage);
                    // bannerlord lists the game's damages sorted ascending, separately from the
                    // rbm list, which is ranked by StrengthOrder. Both lists have one entry per
                    // shot.
                    WriteInts(json, "bannerlord", shots.Select(row => row.Damage).OrderBy(damage => damage).ToArray());
                    json.WriteStartArray("rbm");
                    foreach (var shot in shots.OrderBy(row => row, StrengthOrder))
                    {
                        json.WriteStartObject();
                        json.WriteString("id", shot.Id);
                        // Each shot writes its id, then its numbers as strings in the order they
                        // were collected.
                        foreach (var (name, value) in shot.Numbers)
                        {
                            json.WriteString(name, value);
                        }

                        json.WriteEndObject();
                    }

                    json.WriteEndArray();
                    json.WriteEndObject();
                }

                json.WriteEndObject();
            }

            json.WriteEndObject();
        }

        private static void WriteGarments(Utf8JsonWriter json, string name, Dictionary<string, Garment> garments, bool withMaterial)
        {
            json.WriteStartObject(name);
            // Garments come out in ordinal id order whatever the insertion order, with the armour
            // regions written as numbers in Regions order.
            foreach (var (id, garment) in garments.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
            {
                json.WriteStartObject(id);
                json.WriteString("slot", garment.Slot);
                json.WriteStartObject("armor");
                for (var region = 0; region < Regions.Length; region++)
                {
                    json.WriteNumber(Regions[region], garment.Armor[region]);
                }

                json.WriteEndObject();
                // Only RBM's table carries material; the game's table omits the key.
                if (withMaterial)
                {
                    json.WriteString("material", garment.Material);
                }

                json.WriteEndObject();
            }

            json.WriteEndObject();
        }

        /// <summary>The version a module's manifest gives, or null where there is none.</summary>
        private static void WriteVersion(Utf8JsonWriter json, string name, string manifest)
        {
            // A missing manifest, root or Version element, or a Version without a value, writes
            // null. A manifest that fails to parse throws.
            if (File.Exists(manifest) && (string?)Load(manifest).Root?.Element("Version")?.Attribute("value") is { } found)
            {
                json.WriteString(name, found);
                return;
            }

            json.WriteNull(name);
        }

        /// <summary>An array of numbers under <paramref name="name"/>.</summary>
        private static void WriteInts(Utf8JsonWriter json, string name, IEnumerable<int> values)
        {
            json.WriteStartArray(name);
            foreach (var value in values)
            {
                json.WriteNumberValue(value);
            }

            json.WriteEndArray();
        }

        /// <summary>The item's first weapon component, if any.</summary>
        private static XElement? WeaponOf(XElement item)
            => item.Elements("ItemComponent").Elements("Weapon").FirstOrDefault();

        private static XDocument Load(string path)
        {
            using var stream = File.OpenRead(path);
            return XDocument.Load(stream);
        }

        /// <summary>Every file under <paramref name="folder"/>, its own subfolders too when <paramref name="recursive"/>.</summary>
        private static List<string> Files(string folder, bool recursive)
        {
            // Walks the folders with an explicit stack rather than recursion. The resulting order
            // is arbitrary, and callers sort it.
            var paths = new List<string>();
            var folders = new Stack<string>();
            folders.Push(folder);
            while (folders.Count > 0)
            {
                var current = folders.Pop();
                try
                {
                    paths.AddRange(Directory.GetFiles(current));
                    if (recursive)
                    {
                        foreach (var below in Directory.GetDirectories(current))
                        {
                            folders.Push(below);
                        }
                    }
                }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
                {
                    // A folder that is missing or cannot be read is left out.
                }
            }

            return paths;
        }

        /// <summary>
        /// Lowercases each path before splitting it, so the order ignores case and treats either
        /// separator alike.
        /// </summary>
        private static IEnumerable<string> Sorted(IEnumerable<string> paths)
            => paths.OrderBy(static path => path.ToLowerInvariant().Split(Separators), PathOrder);

        /// <summary>
        /// Whether a file may hold item data at all: its kind rather than whether its contents turn out to parse,
        /// which decides afterwards.
        /// </summary>
        private static bool IsXml(string path)
            => Path.GetFileName(path).EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks every segment of the file's folder, relative to data, for exactly Languages with
        /// case mattering. A file directly in data has the relative folder "." and is kept.
        /// </summary>
        private static bool InLanguages(string data, string path)
            => Path.GetRelativePath(data, Path.GetDirectoryName(path)!).Split(Separators).Contains("Languages", StringComparer.Ordinal);

        /// <summary>
        /// Parses the text as a double and truncates toward zero, so "-3.9" gives -3. The checked
        /// cast throws OverflowException beyond int's range, and empty or null text gives 0.
        /// </summary>
        private static int Truncated(string? text)
            => string.IsNullOrEmpty(text) ? 0 : checked((int)Float(text));

        /// <summary>
        /// Accepts a decimal point and an exponent under the invariant culture, but no thousands
        /// separators.
        /// </summary>
        private static double Float(string text)
            => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Accepts digits with only an optional leading sign and surrounding whitespace.
        /// </summary>
        private static int Integer(string text)
            => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);

        /// <summary>
        /// Armor holds one value per Regions entry, in that order.
        /// </summary>
        private sealed record Garment(string Slot, int[] Armor, string Material)
        {
            /// <summary>
            /// The highest of the four region values, which Spread ranks items by.
            /// </summary>
            public int Peak => Armor.Max();
        }

        /// <summary>
        /// Damage is the game's thrust damage, First and Second rank RBM's copy, and Numbers are
        /// the attribute strings written for it.
        /// </summary>
        private sealed record Shot(int Damage, double First, double Second, string Id, List<(string, string)> Numbers);
    }
}
