/*
 * Turns a culture pack's looks into made item definitions and the per-troop kits that wear them.
 * Build walks each look over the shipped troops tier by tier and groups each troop's pieces by
 * kind. It places those pieces in a band, ordered by strength, that is shared by every troop the
 * look dresses at that tier. It then takes the donor piece at the matching place in the look's
 * pool for that kind. Dress clones that donor piece under a hashed name and keeps the shipped
 * piece's stats. It also fills the shared collections that Build returns with the pack: the made
 * items, the donor ids used, and the armour peaks per donor id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.CultureFlavour;

internal static class FlavourContent
{
    /// <summary>
    /// Armour attributes copied from the shipped piece onto the Armor component of a made piece,
    /// replacing the donor's values.
    /// </summary>
    private static readonly string[] ArmourNumbers =
        ["head_armor", "body_armor", "arm_armor", "leg_armor", "material_type"];
    /// <summary>
    /// Attributes copied onto the Weapon component instead when the shipped piece is a shield.
    /// </summary>
    private static readonly string[] ShieldNumbers =
        ["body_armor", "thrust_damage", "thrust_damage_type", "thrust_speed", "speed_rating", "hit_points",
         "weapon_length"];

    /// <summary>
    /// The <c>Items</c> document of the made pieces, and the pack that dresses the troops in them.
    /// </summary>
    public static FlavourBuild Build(
        FlavourPackSource pack, FlavourTroops shipped,
        IReadOnlyDictionary<string, XElement> donor)
    {
        // The tiers held by any shipped troop; two looks overlap when both have slots at one of
        // these.
        var profiles = shipped.Troops.Select(troop => troop.Tier).Distinct().ToList();
        // Made items keyed by hashed name; the ordinal sort fixes the order they are written into
        // the Items document.
        var made = new SortedDictionary<string, XElement>(StringComparer.Ordinal);
        var art = new SortedSet<string>(StringComparer.Ordinal);
        // For each donor look id, the peak armour of each armour piece made from it; shields add
        // nothing.
        var wornAs = new SortedDictionary<string, List<int>>(StringComparer.Ordinal);
        var looks = new List<FlavourLook>();
        // Troop id to the look that dresses it by name through Anyones.
        var named = new SortedDictionary<string, string>(StringComparer.Ordinal);

        foreach (var look in pack.Looks)
        {
            // The cultures of every look whose tiers overlap this one's, its own among them.
            var overlap = pack.Looks.Where(other => profiles.Any(tier =>
                look.At(tier) is not null && other.At(tier) is not null))
                .SelectMany(other => other.Cultures ?? [])
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Troop id to its single kit; Dictionary.Add throws on a repeated troop id within one
            // look.
            var rosters = new SortedDictionary<string, IReadOnlyList<IReadOnlyList<RequestKitPiece>>>(StringComparer.Ordinal);
            // Tiers run lowest first, and a tier the look has no slots for is skipped.
            foreach (var rank in shipped.Troops.GroupBy(troop => troop.Tier).OrderBy(group => group.Key))
            {
                var slots = look.At(rank.Key);
                if (slots is null) continue;
                // Each slot kind becomes its donor pool; an unknown kind or a missing donor piece
                // throws here.
                var lists = slots.ToDictionary(pair => pair.Key,
                    pair => Pool(pair.Key, pair.Value),
                    StringComparer.Ordinal);
                var dressed = rank.Where(troop => Dresses(look, troop))
                    .OrderBy(troop => troop.Id, StringComparer.Ordinal).ToList();
                // The band: every distinct piece of the dressed troops at this tier, per list,
                // weakest first with ties broken by id; pieces that map to no list are left out.
                var ranks = dressed
                    .SelectMany(troop => troop.Pieces).Distinct(StringComparer.Ordinal)
                    .GroupBy(piece => ShippedMetal(piece, lists)).Where(group => group.Key is not null)
                    .ToDictionary(group => group.Key!,
                        group => group.OrderBy(piece => FlavourTroops.Strength(shipped.Items[piece]))
                            .ThenBy(piece => piece, StringComparer.Ordinal).ToList(),
                        StringComparer.Ordinal);
                foreach (var troop in dressed)
                {
                    var worn = troop.Pieces.GroupBy(piece => ShippedMetal(piece, lists))
                        .Where(group => group.Key is not null).ToList();
                    var coats = worn.Any(group => Coats.Contains(group.Key));
                    var legs = worn.Any(group => Leggings.Contains(group.Key))
                        || !Leggings.Any(lists.ContainsKey);
                    // Helmets, shields and other kinds that are neither coats nor leggings always
                    // stay. When the look has legging lists, coats are dropped from a troop with
                    // no leggings and leggings from a troop with no coat; with no legging lists,
                    // coats stay.
                    var kit = worn.Where(group => Leggings.Contains(group.Key) ? coats : legs || !Coats.Contains(group.Key))
                        .SelectMany(group => Window(group.Key!, group, lists[group.Key!], ranks[group.Key!]))
                        .OrderBy(piece => piece.Item, StringComparer.Ordinal).ToList();
                    // A troop left with nothing to wear gets no roster entry.
                    if (kit.Count == 0) continue;

                    rosters.Add(troop.Id, [kit]);
                    // Only troops named in Anyones are recorded, and TryAdd fails when an earlier
                    // look already named the same troop.
                    if (look.Anyones?.Contains(troop.Name, StringComparer.Ordinal) == true
                        && !named.TryAdd(troop.Id, look.Id))
                        throw new InvalidDataException(
                            $"Two looks of {pack.Module} dress {troop.Name} whoever raises them.");
                }
            }
            // A look that dressed no troop at any tier is left out of the pack.
            if (rosters.Count is 0) continue;
            var peoples = look.Cultures ?? [];
            // A look of a family also dresses the family's cultures that no overlapping look names.
            var wears = look.Family is null ? [] : shipped.Families
                .Where(pair => pair.Value == look.Family && !overlap.Contains(pair.Key))
                .Select(pair => pair.Key);
            // Only cultures known to the shipped families are kept, deduplicated ignoring case,
            // then split by whether they are bases.
            var everybodys = peoples.Concat(wears).Where(shipped.Families.ContainsKey)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            looks.Add(new FlavourLook(look.Id, everybodys.Where(id => !shipped.Bases.Contains(id)),
                look.Heritages ?? [], everybodys.Where(shipped.Bases.Contains), look.From, rosters));
        }
        return new FlavourBuild(
            new XElement("Items", made.Values),
            new FlavourPack(pack.Module, looks, named),
            [.. art],
            wornAs.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<int>)pair.Value, StringComparer.Ordinal));

        // The donor's pieces a look lists under one kind, weakest first.
        List<XElement> Pool(string kind, string[] ids)
        {
            // Each listed kind maps to one item type, and every donor id under it must be an item
            // of that type.
            var type = kind switch
            {
                "cloth" or "plate" or "leather" or "mail" => "BodyArmor",
                "iron" or "soft" => "HeadArmor",
                "greaves" or "hose" => "LegArmor",
                "round" or "kite" or "heater" or "target" => "Shield",
                _ => throw new InvalidDataException($"The culture flavour list has no piece called {kind}.")
            };
            // OrderBy is stable, so donor pieces of equal strength keep the order the look lists
            // them in.
            return ids.Select(id => donor.TryGetValue(id, out var item) && ModuleDefinitions.ItemType(item) == type
                    ? item
                    : throw FlavourBuildException.From(
                        $"{string.Join(", ", pack.Donors)} has no {id} to make Culture Pack Flavour from: install its current download."))
                .OrderBy(item => FlavourTroops.Strength(item)).ToList();
        }

        // The list a shipped piece is dressed from: its own kind where the look has it,
        // else plate for mail and mail for plate, hose for greaves and greaves for hose.
        string? ShippedMetal(string piece, Dictionary<string, List<XElement>> lists)
        {
            // Other kinds use their own list when present; a piece of no known kind, or with no
            // matching list, yields null and is not dressed.
            var wanted = FlavourTroops.PieceOf(shipped.Items[piece]);
            return wanted switch
            {
                null => null,
                "plate" when lists.ContainsKey("plate") => "plate",
                "plate" when lists.ContainsKey("mail") => "mail",
                "mail" when lists.ContainsKey("mail") => "mail",
                "mail" when lists.ContainsKey("plate") => "plate",
                "hose" when lists.ContainsKey("hose") => "hose",
                "hose" => lists.ContainsKey("greaves") ? "greaves" : null,
                "greaves" when lists.ContainsKey("greaves") => "greaves",
                "greaves" when lists.ContainsKey("hose") => "hose",
                _ when lists.ContainsKey(wanted!) => wanted,
                _ => null
            };
        }

        // The kit a troop's pieces of one kind are dressed in, each from its place in the band.
        IEnumerable<RequestKitPiece> Window(
            string kind, IEnumerable<string> pieces, List<XElement> pool,
            List<string> everybodys)
        {
            // Sorted as the band is, so own[0] and own[^1] are the weakest and strongest and their
            // band ranks bound the window.
            var own = pieces.OrderBy(piece => FlavourTroops.Strength(shipped.Items[piece]))
                .ThenBy(piece => piece, StringComparer.Ordinal).ToList();
            // The dress follows the gear's worth: the stronger the piece, the higher its place in the band.
            var (first, width) = FlavourContent.Window(everybodys.IndexOf(own[0]),
                everybodys.IndexOf(own[^1]), everybodys.Count, own.Count, pool.Count);
            for (var count = 0; count < own.Count; count++)
            {
                // The troop's pieces are spread evenly over the width: with width 6 and two pieces
                // they take first+0 and first+3. Because first is at most pool minus width, the
                // index stays inside the pool.
                yield return new RequestKitPiece(own[count], Dress(pool[first + count * width / own.Count], shipped.Items[own[count]]));
            }
        }

        string Dress(XElement look, XElement own)
        {
            var id = ModuleDefinitions.Required(look, "id");
            var donored = ModuleDefinitions.Required(own, "id");
            // Not a security one: a stable name for the same exchange each time it is packed.
            var name = $"kb_flavour_{pack.Prefix}_{id.ToLowerInvariant()}_"
                       + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + "/" + donored)))[..12]
                           .ToLowerInvariant();
            // The donor id is recorded on every use, even when the made piece already exists.
            art.Add(id);
            // The same donor and shipped pair always gives the same name, so a repeat reuses the
            // made piece and its peak is counted once.
            if (made.ContainsKey(name))
                return name;

            var shield = ModuleDefinitions.ItemType(own) == "Shield";
            // The copy keeps the donor's mesh and other attributes; only the attributes set below
            // are overwritten.
            var dressed = new XElement(look);
            dressed.SetAttributeValue("id", name);
            dressed.SetAttributeValue("is_merchandise", "false");
            // Setting an attribute to null removes it.
            dressed.SetAttributeValue("multiplayer_item", null);
            // These come from the shipped piece, and any it lacks are removed from the copy.
            Take(dressed, own, ["culture", "value", "weight", "difficulty", "appearance"]);
            var component = shield ? "Weapon" : "Armor";
            var stats = dressed.Element("ItemComponent")?.Element(component);
            var names = own.Element("ItemComponent")?.Element(component);
            // Both pieces need the component and the copy needs a mesh; otherwise the donor
            // download is reported as out of date.
            if (stats is null || names is null || string.IsNullOrWhiteSpace((string?)dressed.Attribute("mesh")))
                throw FlavourBuildException.From($"{string.Join(", ", pack.Donors)} has no {id} to make Culture Pack Flavour from: install its current download.");
            Take(stats, names, shield ? ShieldNumbers : ArmourNumbers);
            // The donor's item_modifier_group is removed; modifier_group takes the shipped piece's
            // modifier_group, or its item_modifier_group when that is absent.
            stats.SetAttributeValue("item_modifier_group", null);
            stats.SetAttributeValue("modifier_group",
                (string?)names.Attribute("modifier_group") ?? (string?)names.Attribute("item_modifier_group"));
            made.Add(name, dressed);
            if (!shield)
            {
                // The peak armour of every armour piece made from this look.
                if (!wornAs.TryGetValue(id, out var peaks))
                    wornAs[id] = peaks = [];
                peaks.Add(FlavourArmoury.Peak(stats));
            }
            return name;
        }
    }

    /// <summary>
    /// Body kinds; with Leggings they decide which of a troop's groups Build keeps.
    /// </summary>
    private static readonly string[] Coats = ["cloth", "leather", "mail", "plate"];
    private static readonly string[] Leggings = ["hose", "greaves"];

    /// <summary>
    /// The first place and width of the band of a pool of <paramref name="pool"/> pieces that
    /// pieces ranked <paramref name="lowest"/> to <paramref name="highest"/> of
    /// <paramref name="everybody"/> are dressed from.
    /// </summary>
    internal static (int First, int Width) Window(int lowest, int highest, int everybody, int own, int pool)
    {
        // The troop's span of the band, scaled to the pool and rounded up, at least one place per
        // owned piece and between 1 and the pool size. The pool must hold at least one piece,
        // since Math.Clamp throws when its minimum exceeds its maximum.
        var width = Math.Clamp(
            Math.Max((int)Math.Ceiling((double)(highest - lowest + 1) * pool / everybody), own), 1, pool);
        // The span's centre scaled to the pool, less half the width, rounded away from zero and
        // clamped so the window fits. Band of 4, pool of 6, one piece at rank 2: width is
        // ceil(6/4) = 2, and first is round(2.5 × 1.5 − 1) = round(2.75) = 3.
        return (Math.Clamp((int)Math.Round((lowest + highest + 1) / 2.0 * pool / everybody - width / 2.0,
            MidpointRounding.AwayFromZero), 0, pool - width), width);
    }

    /// <summary>
    /// A troop is dressed when its name starts with one of the look's troop prefixes, or is listed
    /// exactly in Anyones.
    /// </summary>
    private static bool Dresses(FlavourLookSource look, FlavourTroop troop) =>
        look.Troops.Any(start => troop.Name.StartsWith(start, StringComparison.Ordinal))
        || (look.Anyones?.Contains(troop.Name, StringComparer.Ordinal) == true);

    private static void Take(XElement to, XElement from, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            // A null source value removes the attribute from the target rather than leaving the
            // old value.
            to.SetAttributeValue(XName.Get(name), (string?)from.Attribute(XName.Get(name)));
        }
    }
}
