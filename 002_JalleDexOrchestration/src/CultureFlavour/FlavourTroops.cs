/*
 * Builds a catalogue of the body armour, helms, leg armour and shields that the module's soldier
 * troops wear, from the JalleDex module's items and characters, the base game's items when given,
 * and the embedded late-culture template. Read first resolves troops named by the module's own id
 * pattern, then adds the template's items and resolves its late troops. Game items fill in only
 * below tier 1050 and only when a troop names them, and they join the item map last. The era_1050
 * culture files then give each culture's heavy infantry family prefix and mark underscore-named
 * files as bases.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JalleDex.Core;
using JalleDex.Orchestration.LateCultures;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>The body armour, helms, leg armour and shields the mod's troops wear, with the items they name.</summary>
internal sealed class FlavourTroops
{
    internal FlavourTroops(IReadOnlyDictionary<string, XElement> items, IReadOnlyList<FlavourTroop> troops,
        IReadOnlyDictionary<string, string> families, ISet<string> bases)
    {
        Items = items;
        Troops = troops;
        Families = families;
        Bases = bases;
    }

    /// <summary>Every item read, by id, with the game's pieces that a troop wears.</summary>
    public IReadOnlyDictionary<string, XElement> Items { get; }

    /// <summary>The troops, with the pieces each one wears.</summary>
    public IReadOnlyList<FlavourTroop> Troops { get; }

    /// <summary>Each culture's heavy infantry family, from its culture file.</summary>
    public IReadOnlyDictionary<string, string> Families { get; }

    /// <summary>The cultures whose file name starts with an underscore.</summary>
    public ISet<string> Bases { get; }

    const string Suffix = "_ck3maty743";

    /// <summary>From this tier on, a troop takes no loose pieces from the game.</summary>
    const int OurCopiesFrom = 1050;

    /// <summary>
    /// The lazy name group takes everything before an optional era tag and the suffix, so
    /// "foo_hma_ck3maty743" gives name "foo" and era "hma", while "foo_ck3maty743" leaves era
    /// empty.
    /// </summary>
    static readonly Regex Own = new("^(?<name>.+?)(?:_(?<era>990|hma|lhm))?_ck3maty743$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The name group may still end with Suffix, which is stripped where the troop is added.
    /// </summary>
    static readonly Regex Late = new("^kb_late_(?<year>1259|1380)_existing_(?<name>.+)$",
        RegexOptions.CultureInvariant);

    public static string GameDirectory(string bannerlordRoot) =>
        Path.Combine(bannerlordRoot, "Modules", "SandBoxCore");

    public static IReadOnlyList<string> GameFiles(string game) =>
        ModuleDefinitions.Files(game, "Items", customGameOnly: true);

    /// <summary>
    /// Lists the module files that Read also reads from disk (items, characters and era_1050
    /// culture files), with case-insensitive duplicates removed and the rest in ordinal order so
    /// the list is stable.
    /// </summary>
    public static IEnumerable<string> Files(string jalleDex)
    {
        var moduleData = Path.Combine(jalleDex, "ModuleData");
        var cultures = Path.Combine(moduleData, "cultures", "era_1050");
        return ModuleDefinitions.Files(jalleDex, "Items", customGameOnly: true)
            .Concat(ModuleDefinitions.Files(jalleDex, "NPCCharacters", customGameOnly: true))
            .Concat(Directory.Exists(cultures) ? Directory.EnumerateFiles(cultures, "*.xml") : [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.Ordinal);
    }

    /// <summary>
    /// Throws a FlavourBuildException when the module cannot be found.
    /// </summary>
    public static string JalleDexDirectory(string bannerlordRoot) =>
        JalleDex.Core.JalleDexModuleLocation.Find(bannerlordRoot)
            ?? throw FlavourBuildException.From($"Install {"JalleDex"} first.");

    public static FlavourTroops Read(string jalleDex, string? game = null) =>
        Read(jalleDex, LateCulturesInstall.EmbeddedTemplate(), game);

    internal static FlavourTroops Read(string jalleDex, IReadOnlyDictionary<string, byte[]> late,
        string? game = null)
    {
        // Keyed ordinally, so a later write with the same id replaces the earlier item.
        var items = new Dictionary<string, XElement>(StringComparer.Ordinal);
        /// <summary>The game's own loose pieces. Only a worn one is merged, when a roster names it</summary>
        var games = new Dictionary<string, XElement>(StringComparer.Ordinal);
        // With no game directory this stays empty, so HasItem has nothing to fall back on.
        foreach (var item in game is null ? [] : ModuleDefinitions.Read(game, "Items", "Items", customGameOnly: true))
            games[ModuleDefinitions.Required(item, "id")] = item;
        var gamesWorn = new Dictionary<string, XElement>(StringComparer.Ordinal);

        // Module items come first; the template items at the template loop below overwrite any
        // with the same id.
        foreach (var item in ModuleDefinitions.Read(jalleDex, "Items", "Items", customGameOnly: true))
            items[ModuleDefinitions.Required(item, "id")] = item;
        var troops = new List<FlavourTroop>();
        foreach (var troop in ModuleDefinitions.Read(jalleDex, "NPCCharacters", "NPCCharacters",
            customGameOnly: true))
        {
            var id = ModuleDefinitions.Required(troop, "id");
            var own = Own.Match(id);
            // Skips ids that do not fit the own pattern, as well as champion and kingsguard
            // troops.
            if (!own.Success || !ASoldier(id)) continue;
            // A missing era gives tier 867, "990" gives 990, "hma" gives 1050 and "lhm" gives
            // 1168. An hma or lhm troop therefore gets no game fallback.
            var copiedFrom = own.Groups["era"].Value switch { "" => 867, "990" => 990, "hma" => OurCopiesFrom, _ => 1168 };
            // Add runs inside this loop, so own troops resolve only against module items and game
            // items, because the template items are merged after it.
            Add(id, own.Groups["name"].Value, copiedFrom, troop);
        }

        // Ids of template items whose provenance source is anything but "base". A late troop that
        // wears any of them is dropped entirely.
        var elsewhere = JsonDocument.Parse(late["item-provenance.json"]).RootElement.EnumerateArray()
            .Where(entry => entry.GetProperty("source").GetString() != "base")
            .Select(entry => entry.GetProperty("id").GetString()!)
            .ToHashSet(StringComparer.Ordinal);
        // The template's XML entries are parsed in ordinal key order, so when two of them define
        // the same item id, the later key wins.
        var parsed = late
            .Where(pair => pair.Key.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => ModuleDefinitions.Parse(pair.Value)).ToList();
        foreach (var element in parsed.Where(root => root.Name == "Items").Elements())
            items[ModuleDefinitions.Required(element, "id")] = element;
        foreach (var troop in parsed.Where(root => root.Name == "NPCCharacters").Elements())
        {
            var id = ModuleDefinitions.Required(troop, "id");
            var match = Late.Match(id);
            // The provenance check looks at every listed piece, including ones that PieceOf would
            // not keep.
            if (!match.Success || !ASoldier(id) || Equipped(troop).Any(piece => elsewhere.Contains(piece.Id))) continue;
            // For example, "kb_late_1259_existing_foo_ck3maty743" gives name "foo" and tier 1259,
            // which is at or above 1050, so its gear must come from module or template items.
            Add(id, match.Groups["name"].Value is var stem && stem.EndsWith(Suffix, StringComparison.Ordinal)
                ? stem[..^Suffix.Length] : stem, int.Parse(match.Groups["year"].Value, CultureInfo.InvariantCulture), troop);
        }

        // Slots are dropped and only piece ids are kept. Repeats across kits count once, and a
        // troop left with no recognised piece is not added.
        void Add(string id, string name, int tier, XElement troop)
        {
            var gear = Equipped(troop)
                .Select(piece => piece.Item2)
                .Where(piece => HasItem(piece, tier))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (gear.Count > 0) troops.Add(new FlavourTroop(id, name, tier, gear));
        }
        // An id known in the map decides the result even when it is not a piece, so a non-piece
        // module item never falls back to a game item of the same id.
        bool HasItem(string id, int tier)
        {
            if (items.TryGetValue(id, out var item)) return PieceOf(item) is not null;
            if (tier >= OurCopiesFrom || !games.TryGetValue(id, out var gameItem) || PieceOf(gameItem) is null) return false;
            // The game item is recorded here for the merge at the end of Read.
            gamesWorn[id] = gameItem; // only the pieces a roster actually names
            return true;
        }

        // Culture ids are compared case-insensitively, so ids differing only in case share one
        // entry.
        var families = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var bases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sourceDir = Path.Combine(jalleDex, "ModuleData", "cultures", "era_1050");
        // Files are read in ordinal order, so a later file with the same culture id overwrites the
        // family.
        foreach (var file in Directory.Exists(sourceDir)
            ? Directory.GetFiles(sourceDir, "*.xml").Order(StringComparer.Ordinal).ToArray() : [])
        {
            var source = ModuleDefinitions.Parse(File.ReadAllBytes(file));
            // Only the first Troop row marked heavy_infantry counts.
            var heavy = source.Elements("Troop")
                .FirstOrDefault(row => (string?)row.Attribute("ck3") == "heavy_infantry");
            var proto = (string?)source.Attribute("id");
            if (proto is not { Length: > 0 }) continue;
            if ((string?)heavy?.Attribute("bannerlord") is not { Length: > 0 } native) continue;
            // For example, "abc_heavy_infantry_x" gives family "abc". A value that starts with or
            // lacks "_heavy_infantry" is skipped.
            var tier = native.IndexOf("_heavy_infantry", StringComparison.Ordinal);
            if (tier <= 0) continue;
            families[proto] = native[..tier];
            // A culture becomes a base only if its family was recorded.
            if (Path.GetFileName(file).StartsWith('_')) bases.Add(proto);
        }

        // Merged after every troop is resolved, so game pieces never replace module or template
        // items during lookup.
        foreach (var (id, element) in gamesWorn) items.Add(id, element);

        return new FlavourTroops(items, troops, families, bases);
    }

    static bool ASoldier(string id) => !id.Contains("_champ_", StringComparison.Ordinal)
        && !id.Contains("kingsguard", StringComparison.Ordinal);

    /// <summary>
    /// Yields the kits directly under Equipments plus those in rosters not marked civilian. A kit
    /// needs a slot, and only "Item."-prefixed ids are returned, with the prefix removed.
    /// </summary>
    static IEnumerable<(string Slot, string Id)> Equipped(XElement troop)
    {
        var equipments = troop.Element("Equipments");
        if (equipments is null) yield break;
        IEnumerable<XElement> kits = equipments.Elements("equipment")
            .Concat(equipments.Elements("EquipmentRoster").Where(kit => (string?)kit.Attribute("civilian") != "true")
                .Elements("equipment"));
        foreach (var kit in kits)
        {
            if ((string?)kit.Attribute("slot") is not { } slot) continue;
            if ((string?)kit.Attribute("id") is { } id && id.StartsWith("Item.", StringComparison.Ordinal))
                yield return (slot, id["Item.".Length..]);
        }
    }

    /// <summary>The body armour, helm, leg armour or shield kind an item is, or null for anything else.</summary>
    internal static string? PieceOf(XElement item)
    {
        // A missing component gives null here, and PieceOf then returns null for shields.
        var weapon = item.Element("ItemComponent")?.Element("Weapon");
        // Only the first holster before a colon decides the shield kind.
        var holsters = ((string?)item.Attribute("item_holsters") ?? string.Empty).Split(':')[0];
        // A missing or unreadable length reads as 0, which fails the kite and heater thresholds,
        // so such shields become null.
        var length = Number(weapon, "weapon_length");
        return ModuleDefinitions.ItemType(item) switch
        {
            "BodyArmor" => Material(item) switch
            {
                "Cloth" => "cloth", "Leather" => "leather", "Chainmail" => "mail", "Plate" => "plate", _ => null,
            },
            "HeadArmor" => Material(item) switch
            {
                "Chainmail" or "Plate" => "iron",
                "Cloth" or "Leather" => "soft",
                _ => null,
            },
            "LegArmor" => Material(item) switch
            {
                "Chainmail" or "Plate" => "greaves",
                "Cloth" or "Leather" => "hose",
                _ => null,
            },
            "Shield" => weapon is null ? null : ((string?)weapon.Attribute("item_usage")) switch
            {
                "hand_shield" => "round",
                "shield" => holsters switch
                {
                    "shield_kite" when length >= 100 => "kite",
                    "shield" when length >= 80 => "heater",
                    "shield_round" => "target",
                    _ => null,
                },
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>The sum of an armour's four armour values, or a weapon's hit points.</summary>
    internal static int Strength(XElement item)
    {
        // Any missing value adds 0, so an item with neither an armour nor a weapon block scores 0.
        var component = item.Element("ItemComponent");
        var armor = component?.Element("Armor");
        return armor is null
            ? Number(component?.Element("Weapon"), "hit_points")
            : Number(armor, "head_armor") + Number(armor, "body_armor")
            + Number(armor, "arm_armor") + Number(armor, "leg_armor");
    }

    static string? Material(XElement item) =>
        (string?)item.Element("ItemComponent")?.Element("Armor")?.Attribute("material_type");

    /// <summary>
    /// Parses as a double and truncates, so "97.6" gives 97. A missing or unparseable attribute
    /// gives 0.
    /// </summary>
    static int Number(XElement? element, string attribute) => double.TryParse((string?)element?.Attribute(attribute),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? (int)number : 0;
}
