using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Orchestration.RbmCulturePacks;

/// <summary>
/// RBM's scale as <see cref="RbmScaleData"/> writes it: armour ladders and tier caps per slot, shields and
/// missiles. With a locked scale, the armour is placed on the locked ladders where it has them.
/// </summary>
public sealed class RbmScale
{
    private static readonly string[] Regions = ["head_armor", "body_armor", "arm_armor", "leg_armor"];
    private static readonly Dictionary<string, string> SlotOfType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HeadArmor"] = "Head", ["BodyArmor"] = "Body", ["HandArmor"] = "Gloves", ["LegArmor"] = "Leg", ["Cape"] = "Cape",
    };

    private readonly Dictionary<string, (int[] Native, int[] Rbm)> _spread = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int[]> _tierCaps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RbmShield> _shields = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, (int[] Native, List<Dictionary<string, string>> Rbm)>> _missiles = new(StringComparer.Ordinal);
    private readonly RbmScale _armour;

    public RbmScale(byte[] source, RbmScale? locked)
    {
        SourceBytes = source;
        _armour = locked ?? this;
        using var document = JsonDocument.Parse(source);
        var root = document.RootElement;
        if (root.TryGetProperty("spread", out var spread))
            foreach (var slot in spread.EnumerateObject())
                _spread[slot.Name] = (Ints(slot.Value.GetProperty("bannerlord")), Ints(slot.Value.GetProperty("rbm")));
        if (root.TryGetProperty("tier_caps", out var caps))
            foreach (var slot in caps.EnumerateObject())
                _tierCaps[slot.Name] = Ints(slot.Value);
        if (root.TryGetProperty("shields", out var shields))
            foreach (var shield in shields.EnumerateObject())
            {
                var rbm = shield.Value.GetProperty("rbm");
                _shields[shield.Name] = new(shield.Value.GetProperty("bannerlord_hit_points").GetInt32(), rbm.GetProperty("hit_points").GetInt32(),
                    rbm.EnumerateObject().Where(number => number.Name != "hit_points")
                        .ToDictionary(number => number.Name, number => number.Value.GetString()!, StringComparer.Ordinal));
            }
        if (root.TryGetProperty("missiles", out var missiles))
            foreach (var kind in missiles.EnumerateObject())
                _missiles[kind.Name] = kind.Value.EnumerateObject().ToDictionary(group => group.Name, group => (Ints(group.Value.GetProperty("bannerlord")),
                    group.Value.GetProperty("rbm").EnumerateArray().Select(shot => shot.EnumerateObject()
                        .ToDictionary(number => number.Name, number => number.Value.GetString()!, StringComparer.Ordinal)).ToList()), StringComparer.Ordinal);
    }

    /// <summary>The JSON this scale was read from.</summary>
    public byte[] SourceBytes { get; }

    /// <summary>The group a missile's numbers are taken from: the bow's usage, one for crossbows, the damage type (else any) for ammunition.</summary>
    public string? MissileGroup(string weaponClass, string usage, string damageType)
    {
        if (!_missiles.TryGetValue(weaponClass, out var groups)) return null;
        string group = weaponClass switch
        {
            "Bow" => usage,
            "Crossbow" => "crossbow",
            _ => groups.ContainsKey(damageType) ? damageType : "*",
        };
        return groups.ContainsKey(group) ? group : null;
    }

    /// <summary>RBM's numbers for a missile of the game's <paramref name="damage"/>: the RBM missile of the same rank in its group.</summary>
    public IReadOnlyDictionary<string, string> PlaceMissile(string weaponClass, string group, int damage)
    {
        var (native, rbm) = _missiles[weaponClass][group];
        var placed = rbm[Rank(native, rbm.Count, damage)];
        return placed.Where(number => number.Key != "id").ToDictionary(number => number.Key, number => number.Value, StringComparer.Ordinal);
    }

    /// <summary>RBM's armour peaks of a slot, weakest first.</summary>
    public IReadOnlyList<int> Ladder(string slot) => SpreadOf(slot) is { } spread ? spread.Rbm : [];

    /// <summary>Where the game's <paramref name="peak"/> falls on RBM's ladder of the slot: the same rank among RBM's peaks.</summary>
    public int Place(string slot, int peak)
    {
        if (peak <= 0) return 0;
        if (SpreadOf(slot) is not { } spread) return peak;
        return spread.Rbm[Rank(spread.Native, spread.Rbm.Length, peak)];
    }

    /// <summary>An item's armour values on RBM's scale: its peak placed on the ladder, the other regions kept in proportion.</summary>
    public Dictionary<string, int> AtRbmScale(IReadOnlyDictionary<string, int> values, string slot)
    {
        int peak = values.Count == 0 ? 0 : values.Values.Max();
        int placed = Place(slot, peak);
        return values.ToDictionary(value => value.Key,
            value => peak <= 0 ? 0 : (int)Math.Round((double)value.Value * placed / peak, MidpointRounding.AwayFromZero), StringComparer.Ordinal);
    }

    /// <summary>As <see cref="AtRbmScale"/>, no value above the slot's cap for <paramref name="tier"/> (1 the lowest).</summary>
    public Dictionary<string, int> Tiered(IReadOnlyDictionary<string, int> values, string slot, int tier)
    {
        var scaled = AtRbmScale(values, slot);
        if (tier < 1 || !(_armour._tierCaps.TryGetValue(slot, out var caps) || _tierCaps.TryGetValue(slot, out caps)) || caps.Length == 0) return scaled;
        int cap = caps[Math.Min(tier, caps.Length) - 1];
        return scaled.ToDictionary(value => value.Key, value => Math.Min(value.Value, cap), StringComparer.Ordinal);
    }

    /// <summary>
    /// Copies of <paramref name="items"/> on RBM's scale: an item RBM has its own of (<paramref name="rbmsOwn"/>) takes that, armour is
    /// placed (tiered where its id after <paramref name="tierPrefix"/> starts "t" and a tier), shields and missiles take RBM's numbers.
    /// </summary>
    public List<XElement> Copies(IEnumerable<XElement> items, string? tierPrefix, Func<string, XElement?>? rbmsOwn = null) =>
        items.Select(item => Copy(item, tierPrefix, rbmsOwn)).ToList();

    /// <summary>A missile item with RBM's numbers for its group and rank; other items are copied as they are.</summary>
    public XElement MissileAtRbmScale(XElement item)
    {
        var copy = new XElement(item);
        if (copy.Elements("ItemComponent").Elements("Weapon").FirstOrDefault() is not { } weapon) return copy;
        string? group = MissileGroup((string?)weapon.Attribute("weapon_class") ?? "", (string?)weapon.Attribute("item_usage") ?? "",
            (string?)weapon.Attribute("thrust_damage_type") is { Length: > 0 } type ? type : "Pierce");
        if (group is null) return copy;
        foreach (var (name, value) in PlaceMissile((string)weapon.Attribute("weapon_class")!, group, Truncated((string?)weapon.Attribute("thrust_damage"))))
            (name == "weight" ? copy : weapon).SetAttributeValue(name, value);
        return copy;
    }

    /// <summary>JalleDex's own armour document on RBM's scale, with <paramref name="converted"/> the number of its items.</summary>
    public byte[] OwnArmour(byte[] document, IReadOnlyDictionary<string, XElement> rbms, out int converted)
    {
        int skip = document.Length >= 3 && document[0] == 0xEF && document[1] == 0xBB && document[2] == 0xBF ? 3 : 0;
        var root = XDocument.Parse(Encoding.UTF8.GetString(document, skip, document.Length - skip)).Root;
        var items = Copies(root?.Elements("Item") ?? [], null, id => rbms.TryGetValue(id, out var own) ? own : null);
        converted = items.Count;
        using var stream = new MemoryStream();
        var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = new UTF8Encoding(false), NewLineChars = "\n" };
        using (var writer = XmlWriter.Create(stream, settings))
            new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("Items", items)).Save(writer);
        return stream.ToArray();
    }

    /// <summary>The items JalleDex's module gives at RBM's scale (its ModuleData's rbm_armour folder, but the armour document), by id.</summary>
    public static Dictionary<string, XElement> OwnItems(string moduleData)
    {
        var items = new Dictionary<string, XElement>(StringComparer.Ordinal);
        string folder = Path.Combine(moduleData, "rbm_armour");
        if (!Directory.Exists(folder)) return items;
        foreach (var path in Directory.GetFiles(folder, "*.xml").Where(path => Path.GetFileName(path) != "rbm_armour.xml").OrderBy(path => path, StringComparer.Ordinal))
            foreach (var item in XDocument.Load(path).Root?.Elements("Item") ?? [])
                if ((string?)item.Attribute("id") is { } id) items[id] = item;
        return items;
    }

    /// <summary>The game's shields whose RBM numbers are read: the ids of the items JalleDex gives at RBM's scale.</summary>
    public static IReadOnlyCollection<string> ShieldOriginals(IEnumerable<string> ids) =>
        ids.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();

    private XElement Copy(XElement item, string? tierPrefix, Func<string, XElement?>? rbmsOwn)
    {
        string id = (string?)item.Attribute("id") ?? string.Empty;
        if (rbmsOwn?.Invoke(id) is { } own)
        {
            var taken = new XElement(own);
            taken.SetAttributeValue("id", id);
            return taken;
        }
        if (item.Elements("ItemComponent").Elements("Armor").FirstOrDefault() is { } _
            && SlotOfType.TryGetValue((string?)item.Attribute("Type") ?? "", out var slot))
        {
            var copy = new XElement(item);
            var armour = copy.Elements("ItemComponent").Elements("Armor").First();
            var values = Regions.Where(region => armour.Attribute(region) is not null)
                .ToDictionary(region => region, region => Truncated((string?)armour.Attribute(region)), StringComparer.Ordinal);
            var placed = TierOf(id, tierPrefix) is { } tier ? Tiered(values, slot, tier) : AtRbmScale(values, slot);
            foreach (var (region, value) in placed) armour.SetAttributeValue(region, value);
            return copy;
        }
        if (item.Elements("ItemComponent").Elements("Weapon").FirstOrDefault() is { } weapon)
        {
            if (weapon.Attribute("hit_points") is not null && _shields.TryGetValue(id, out var shield))
            {
                var copy = new XElement(item);
                var numbers = copy.Elements("ItemComponent").Elements("Weapon").First();
                numbers.SetAttributeValue("hit_points", shield.HitPoints);
                foreach (var (name, value) in shield.Numbers) numbers.SetAttributeValue(name, value);
                return copy;
            }
            return MissileAtRbmScale(item);
        }
        return new XElement(item);
    }

    /// <summary>The slot's ladder: the locked one, else the one read from what is installed.</summary>
    private (int[] Native, int[] Rbm)? SpreadOf(string slot) =>
        _armour._spread.TryGetValue(slot, out var locked) ? locked : _spread.TryGetValue(slot, out var read) ? read : null;

    private static int? TierOf(string id, string? tierPrefix) =>
        tierPrefix is not null && id.StartsWith(tierPrefix + "t", StringComparison.Ordinal) && id.Length > tierPrefix.Length + 1
            && char.IsDigit(id[tierPrefix.Length + 1]) ? id[tierPrefix.Length + 1] - '0' : null;

    /// <summary>The index, among <paramref name="count"/> RBM values, of the rank <paramref name="value"/> takes among the game's (as RbmScaleData places caps).</summary>
    private static int Rank(int[] native, int count, int value)
    {
        long below = native.Count(each => each <= value), n = native.Length;
        if (n == 0 || count == 0) throw new KeyNotFoundException("RBM has nothing to place this on");
        return (int)Math.Min(count - 1, (2 * below * (n - 1) + n) / (2 * n));
    }

    private static int[] Ints(JsonElement array) => array.EnumerateArray().Select(value => value.GetInt32()).ToArray();

    private static int Truncated(string? text) =>
        string.IsNullOrEmpty(text) ? 0 : checked((int)double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
}
