/*
 * Builds the armoury copy of a donor mod's items and gives the reason for each item it leaves out.
 * Build walks the donor items in ordinal id order. It keeps equippable Items and any CraftedItem
 * the game can build. Each kept item is deep-copied, renamed with the pack prefix, taken off the
 * market, set to the neutral culture, checked against the art spellings, and moved onto the game's
 * modifier groups. Plain armour is then rescaled so its peak region value fits beside the game's
 * own: it takes the median of the `worn` values given for that item, or else Place maps the donor
 * distribution onto the game's. Spread, Peak and Number supply the sorted peak values that Place
 * compares.
 */
using System.Globalization;
using System.Xml.Linq;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// The armoury copy's item decisions, separate from the byte-level work: which items go, what
/// each is renamed to, and where its armour lands beside the game's own.
/// </summary>
internal static class FlavourArmoury
{
    /// <summary>
    /// The four Armor attributes. Peak takes their maximum, and ScaleTo rewrites them.
    /// </summary>
    static readonly string[] Regions = ["head_armor", "body_armor", "arm_armor", "leg_armor"];

    static readonly string[] Armour = ["HeadArmor", "BodyArmor", "HandArmor", "LegArmor", "Cape", "HorseHarness"];
    /// <summary>
    /// Plain Items whose type is not listed here are dropped without a skip reason. Crafted items
    /// bypass this check.
    /// </summary>
    static readonly HashSet<string> Equippable = new(StringComparer.Ordinal)
    {
        "HeadArmor", "BodyArmor", "HandArmor", "LegArmor", "Cape", "HorseHarness", "Horse", "Shield",
        "OneHandedWeapon", "TwoHandedWeapon", "Polearm", "Arrows", "Bolts",
        "Bow", "Crossbow", "Thrown", "Pistol", "Musket", "Bullets"
    };

    public const string File = "ModuleData/armoury_items.xml";
    public const string XmlPath = "armoury_items";
    public const string NeutralCulture = "Culture.neutral_culture";

    /// <summary>The prefix keeping this donor's copies apart from another's.</summary>
    public static string Prefix(FlavourPackSource pack) => "kb_armoury_" + pack.Prefix + "_";

    public static (System.Xml.Linq.XElement Items, IReadOnlyList<string> Skipped) Build(
        FlavourPackSource pack, IReadOnlyDictionary<string, XElement> donor,
        IReadOnlyDictionary<string, IReadOnlyList<int>> worn,
        IReadOnlyDictionary<string, XElement> shipped,
        IReadOnlyCollection<string> modifierGroups,
        IReadOnlyDictionary<string, string> art,
        ISet<string> ownParts,
        IReadOnlyDictionary<string, ISet<string>> templates)
    {
        // Removes duplicate game group names case-insensitively and keeps the first spelling, so a
        // donor's group name maps onto the game's exact casing.
        var groups = modifierGroups.GroupBy(group => group, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Sorted armour peaks by item type: the donor's here and the game's on the next line.
        // These are the two scales that Place compares.
        var heights = Spread(donor.Values);
        var vanilla = Spread(shipped.Values);
        var items = new List<XElement>();
        var skipped = new List<string>();
        foreach (var (name, element) in donor.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var crafted = element.Name.LocalName == "CraftedItem";
            // && binds tighter than ||, so a CraftedItem always passes. Any other element must be
            // an Item of an equippable type.
            if (!crafted && element.Name.LocalName != "Item" || !crafted && !Equippable.Contains(ModuleDefinitions.ItemType(element))) continue;
            if (crafted && CraftedOf(element).FirstOrDefault(ownParts.Contains) is { } shipping)
            {
                skipped.Add($"{name}: made of {shipping}, a crafting part of its own mod's");
                continue;
            }
            if (crafted && Refused(element, templates) is { } building)
            {
                skipped.Add($"{name}: {building}, which the game cannot build");
                continue;
            }
            // The XElement copy constructor copies deeply, so the edits below never touch the
            // donor's elements.
            var copy = ModuleDefinitions.WithoutItemsInside(new XElement(element));
            copy.SetAttributeValue("id", Prefix(pack) + name);
            copy.SetAttributeValue("is_merchandise", "false");
            copy.SetAttributeValue("multiplayer_item", null);
            // Culture is replaced only where it is present. An item without one is not given one.
            if (copy.Attribute("culture") != null) copy.SetAttributeValue("culture", NeutralCulture);
            // An asset no package knows is kept out rather than shipped broken.
            if (Unfound(copy, art) is { } missing)
            {
                skipped.Add($"{name}: its art {missing} is in no package");
                continue;
            }
            // Both attribute spellings are merged into modifier_group, and modifier_group wins if
            // both exist. A group the game lacks is removed, because setting null drops the
            // attribute.
            foreach (var grouped in copy.DescendantsAndSelf().Where(current => current.Attribute("modifier_group") != null || current.Attribute("item_modifier_group") != null))
            {
                var original = (string?)grouped.Attribute("modifier_group") ?? (string?)grouped.Attribute("item_modifier_group");
                grouped.SetAttributeValue("item_modifier_group", null);
                grouped.SetAttributeValue("modifier_group", original != null && groups.TryGetValue(original, out var mapped) ? mapped : null);
            }
            var itemType = ModuleDefinitions.ItemType(element);
            // Only armour is placed on the shared scale; weapons and mounts keep the donor's values.
            if (!crafted && Armour.Contains(itemType))
            {
                var armour = copy.Element("ItemComponent")?.Element("Armor");
                if (armour != null && Peak(armour) > 0)
                {
                    // The lower median for even counts: worn values 30,10,20,40 sort to
                    // 10,20,30,40, index (4-1)/2=1, giving 20.
                    var same = worn.TryGetValue(name, out var people) && people.Count > 0
                        ? people.Order().ElementAt((people.Count - 1) / 2)
                        : Place(heights.GetValueOrDefault(itemType, []), vanilla.GetValueOrDefault(itemType, []), Peak(armour));
                    // A null target, where either scale has no values, leaves the donor's numbers
                    // as they are.
                    if (same is { } target) ScaleTo(armour, target);
                }
            }
            items.Add(copy);
        }
        return (new XElement("Items", items), skipped);
    }

    /// <remarks>A peak takes the share of the donor's own values it reaches, and lands at the same
    /// share among the game's.</remarks>
    internal static int? Place(IReadOnlyList<int> theirs, IReadOnlyList<int> ours, int peak)
    {
        if (theirs.Count == 0 || ours.Count == 0) return null;
        // The share below the peak, minus half a step. For donor values 10,20,30,40 and a peak of
        // 25: (2-0.5)/4=0.375. With five game values, 0.375*4=1.5 rounds to index 2. A peak below
        // every donor value clamps to the game's lowest.
        var strength = Math.Clamp((theirs.Count(value => value <= peak) - 0.5) / theirs.Count, 0, 1);
        return ours[(int)Math.Round(strength * (ours.Count - 1), MidpointRounding.AwayFromZero)];
    }

    internal static void ScaleTo(XElement armor, int target)
    {
        var regions = Regions.ToDictionary(region => region, region => Number(armor, region), StringComparer.Ordinal);
        var peak = regions.Values.Max();
        // Armour with no positive region, or a non-positive target, is left unscaled.
        if (peak <= 0 || target <= 0) return;
        foreach (var region in Regions)
        {
            // A region that is absent stays absent. A region present with 0 is rewritten as "0".
            if (regions[region] == 0 && armor.Attribute(region) == null) continue;
            // Rounds half up in proportion to the peak, using long to avoid overflow, and never
            // lets a nonzero region fall to 0. For head 10, body 40 and target 20: body
            // (800+20)/40=20, head (200+20)/40=5.
            var value = regions[region] == 0 ? 0 : Math.Max(1, (int)(((long)regions[region] * target + peak / 2) / peak));
            armor.SetAttributeValue(region, value.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Counts only plain Items of armour types with a positive peak. Crafted items never enter
    /// either scale.
    /// </summary>
    static Dictionary<string, List<int>> Spread(IEnumerable<XElement> items) => items
        .Where(item => item.Name.LocalName == "Item" && Armour.Contains(ModuleDefinitions.ItemType(item)))
        .Select(item => (Kind: ModuleDefinitions.ItemType(item), Armor: item.Element("ItemComponent")?.Element("Armor")))
        .Where(entry => entry.Armor is not null && Peak(entry.Armor) > 0)
        .GroupBy(entry => entry.Kind, StringComparer.Ordinal)
        .ToDictionary(group => group.Key, group => group.Select(entry => Peak(entry.Armor!)).Order().ToList(), StringComparer.Ordinal);

    public static int Peak(XElement armor) => Regions.Max(region => Number(armor, region));

    /// <summary>
    /// The crafting template and every piece the weapon is made of, by id.
    /// </summary>
    static IEnumerable<string> CraftedOf(XElement weapon) => new[] { (string?)weapon.Attribute("crafting_template") }
        .Concat(weapon.Descendants("Piece").Select(piece => (string?)piece.Attribute("id")))
        .Where(id => !string.IsNullOrEmpty(id))
        .Select(id => id!);

    internal static string? Refused(XElement weapon, IReadOnlyDictionary<string, ISet<string>> templates)
    {
        // A missing template is looked up as the empty string and fails there with that name.
        var template = (string?)weapon.Attribute("crafting_template") ?? "";
        if (!templates.TryGetValue(template, out var takes)) return "its template " + template + " is none of the game's";
        foreach (var part in weapon.Descendants("Piece").Select(piece => (string?)piece.Attribute("id")).OfType<string>())
            if (!takes.Contains(part)) return "the game's " + template + " takes no " + part;
        return null;
    }

    static string? Unfound(XElement copy, IReadOnlyDictionary<string, string> art)
    {
        // ToList takes a snapshot of the attributes before any of their values are changed.
        foreach (var attribute in copy.DescendantsAndSelf().Attributes().Where(attribute => FlavourArt.Named.Contains(attribute.Name.LocalName)).ToList())
        {
            var name = attribute.Value;
            if (name.Length == 0 || name.Equals("None", StringComparison.OrdinalIgnoreCase)) continue;
            // The lookup is keyed by lower case, and a found name is rewritten to the package's
            // spelling. On the first unknown name the copy is abandoned, even if some attributes
            // were already respelled.
            if (!art.TryGetValue(name.ToLowerInvariant(), out var spelled)) return name;
            attribute.Value = spelled;
        }
        return null;
    }

    static int Number(XElement? element, string attribute)
    {
        var text = (string?)element?.Attribute(attribute);
        // A missing or unparsable value counts as 0. Fractions are truncated toward zero.
        return !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? 0 : (int)value;
    }
}
