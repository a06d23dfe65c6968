/*
 * Collects Shokuho XML definitions in file and child order, indexes them by id, and audits a
 * policy dictionary against them. ShokuhoXml parses each file root when it is first needed and
 * caches it. Definitions walks the roots under a path prefix, Index groups the rows by id, and
 * Unique demands exactly one definition. Reasons matches exclusion rules by file path or by a
 * regex over attribute values. Check combines these to verify the policy header, the candidates,
 * their crafting dependencies and then the prototype troops, throwing ShogunsBladeBuildException
 * at the first failure.
 */
using System.Text.RegularExpressions;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>One Shokuho definition with its ordinal position in its file.</summary>
public sealed record ShokuhoRow(string Path, int Ordinal, EtElement Element);

/// <summary>Order-preserving Shokuho source audit and conflict index.</summary>
public static class ShokuhoAudit
{
    /// <summary>
    /// ordinal counts every child, including those with unrequested tags, so it stays the child's
    /// 1-based position. For example, children Item, Other, CraftedItem give rows at ordinals 1 and
    /// 3.
    /// </summary>
    public static List<ShokuhoRow> Definitions(ShokuhoXml xml, string prefix, params string[] tags)
    {
        var rows = new List<ShokuhoRow>();
        // Roots yields files in ordinal path order, so rows come out ordered by path and then by
        // position.
        foreach (var (path, root) in xml.Roots(prefix))
        {
            int ordinal = 0;
            foreach (var node in root.Children)
            {
                ordinal += 1;
                if (tags.Contains(node.Tag))
                {
                    // A requested element whose id is missing or empty throws, naming its file and
                    // child position.
                    if (string.IsNullOrEmpty(node.Get("id")))
                    {
                        throw new ShogunsBladeBuildException($"Definition without an ID: {path} child {ordinal}");
                    }
                    rows.Add(new ShokuhoRow(path, ordinal, node));
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// Rows that share an id are kept together in source order rather than overwritten, so Unique
    /// can detect conflicts.
    /// </summary>
    public static Dictionary<string, List<ShokuhoRow>> Index(IEnumerable<ShokuhoRow> rows)
    {
        var index = new Dictionary<string, List<ShokuhoRow>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Definitions rejects rows with empty ids, so the id is present for rows built by it.
            string id = row.Element.Get("id")!;
            if (!index.TryGetValue(id, out var list)) index[id] = list = new List<ShokuhoRow>();
            list.Add(row);
        }
        return index;
    }

    public static ShokuhoRow Unique(Dictionary<string, List<ShokuhoRow>> index, string? id, string kind)
    {
        // A null or unknown id becomes an empty match list. It fails with a count of 0, and a null
        // id is reported as "None".
        var matches = id is not null && index.TryGetValue(id, out var list) ? list : new List<ShokuhoRow>();
        if (matches.Count != 1)
        {
            throw new ShogunsBladeBuildException($"{kind} {id ?? "None"}: expected one definition, found {matches.Count}.");
        }
        return matches[0];
    }

    public static List<string> Reasons(ShokuhoRow row, PyDict policy)
    {
        // Joins, with single spaces, the values of every attribute on the nodes that Iter returns.
        // Patterns run over this one string, so a pattern can match across two adjacent values.
        string attributes = string.Join(
            ' ',
            row.Element.Iter().SelectMany(node => node.Attributes.Select(a => a.Value)));
        var reasons = new List<string>();
        foreach (PyDict rule in Rules(policy))
        {
            string? file = rule["file"] as string;
            string? pattern = rule["pattern"] as string;
            // && binds tighter than ||, so a rule fires if its file equals the row's path or if
            // its pattern matches case-insensitively. An empty or non-string file or pattern
            // disables that half.
            if (!string.IsNullOrEmpty(file) && row.Path == file
                || !string.IsNullOrEmpty(pattern) && Regex.IsMatch(attributes, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                reasons.Add((string)rule["reason"]);
            }
        }
        return reasons;
    }

    private static IEnumerable<PyDict> Rules(PyDict policy) => ((IEnumerable<object>)policy["exclusion_rules"]).Cast<PyDict>();

    public static void Check(ShokuhoXml xml, PyDict policy)
    {
        // The schema version must equal the long 1, and the culture list must be exactly
        // ["japanese"].
        if (!PyValue.Equal(policy["schema_version"], 1L) ||
            !PyValue.Equal(policy["eligible_cultures"], new List<object> { "japanese" }))
        {
            throw new ShogunsBladeBuildException("Expected policy schema 1 with the exact japanese culture scope.");
        }
        // approved_items must be an empty list.
        if (!PyValue.Equal(policy["approved_items"], new List<object>()))
        {
            throw new ShogunsBladeBuildException("This audit cannot grant asset approval; approved_items must stay empty.");
        }
        var itemDefs = ShokuhoAudit.Definitions(xml, "ModuleData/items/", "Item", "CraftedItem");
        var troopDefs = ShokuhoAudit.Definitions(xml, "ModuleData/CharacterTroops/", "NPCCharacter");
        // Only items and troops must exist. Pieces, templates and descriptions are checked only
        // when a crafted candidate refers to them.
        if (itemDefs.Count == 0 || troopDefs.Count == 0)
        {
            throw new ShogunsBladeBuildException("The source must contain item and troop definitions.");
        }
        var itemsById = ShokuhoAudit.Index(itemDefs);
        var troopsById = ShokuhoAudit.Index(troopDefs);
        var piecesById = ShokuhoAudit.Index(ShokuhoAudit.Definitions(xml, "ModuleData/CraftingPieces/", "CraftingPiece"));
        var templatesById = ShokuhoAudit.Index(ShokuhoAudit.Definitions(xml, "ModuleData/CraftingTemplates/", "CraftingTemplate"));
        var descriptionsById = ShokuhoAudit.Index(ShokuhoAudit.Definitions(xml, "ModuleData/weapon_descriptions.xml", "WeaponDescription"));
        // Reasons from all rows that share an id are merged, de-duplicated and sorted ordinally,
        // which keeps the error message stable.
        var reasonsById = itemsById.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.SelectMany(row => Reasons(row, policy)).Distinct().OrderBy(r => r, StringComparer.Ordinal).ToList(),
            StringComparer.Ordinal);
        var chosen = new HashSet<string>(StringComparer.Ordinal);
        var outputs = new HashSet<string>(StringComparer.Ordinal);
        foreach (PyDict candidate in ((IEnumerable<object>)policy["candidates"]).Cast<PyDict>())
        {
            string source = (string)candidate["source_id"], output = (string)candidate["output_id"];
            // Checked before Unique, so a repeated source fails here first. Output ids need the
            // kb_jp_ prefix: "kb_jp_yari" passes and "kb_jp_Yari" fails.
            if (chosen.Contains(source) || outputs.Contains(output) || !OutputId.IsMatch(output))
            {
                throw new ShogunsBladeBuildException("Duplicate selection or invalid output ID: " + source + " -> " + output);
            }
            chosen.Add(source);
            outputs.Add(output);
            var item = ShokuhoAudit.Unique(itemsById, source, "Candidate item");
            // Unique has just confirmed that source is a key of itemsById, so this lookup finds an
            // entry.
            if (reasonsById[source].Count > 0)
            {
                throw new ShogunsBladeBuildException($"Excluded item was shortlisted: {source}: [{string.Join(", ", reasonsById[source].Select(r => "'" + r + "'"))}]");
            }
            // A candidate must carry no dates: approved_eras must be falsy and both year bounds
            // must be null.
            if (Truthy(candidate["approved_eras"]) || candidate["approved_year_min"] is not null || candidate["approved_year_max"] is not null)
            {
                throw new ShogunsBladeBuildException("An unreviewed candidate cannot have approved dates: " + source);
            }
            // An item without a Type attribute is compared as "CraftedItem".
            if ((item.Element.Get("Type") ?? "CraftedItem") != (string)candidate["expected_type"])
            {
                throw new ShogunsBladeBuildException("Item type changed for " + source + ".");
            }
            // For a crafted item, every piece it names, its template, and each weapon description
            // on that template must resolve to exactly one definition.
            if (item.Element.Tag == "CraftedItem")
            {
                foreach (var piece in item.Element.FindAll("./Pieces/Piece"))
                {
                    ShokuhoAudit.Unique(piecesById, piece.Get("id"), "Crafting piece");
                }
                var template = ShokuhoAudit.Unique(templatesById, item.Element.Get("crafting_template"), "Crafting template");
                foreach (var description in template.Element.FindAll("./WeaponDescriptions/WeaponDescription"))
                {
                    ShokuhoAudit.Unique(descriptionsById, description.Get("id"), "Weapon description");
                }
            }
        }
        // Runs after all candidates so that chosen holds the full shortlist and outputs already
        // contains the candidate ids that prototype ids must not reuse.
        ValidatePrototypes(troopsById, itemsById, chosen, outputs, policy);
    }

    /// <summary>
    /// Follows Python truthiness for policy values: null, false, the empty string, zero and empty
    /// sequences are false. The string case must come before IEnumerable because a string is also a
    /// sequence.
    /// </summary>
    private static bool Truthy(object value) => value switch
    {
        null => false,
        bool boolean => boolean,
        string text => text.Length > 0,
        long number => number != 0,
        System.Collections.IEnumerable sequence => sequence.Cast<object>().Any(),
        _ => true,
    };

    /// <summary>
    /// \z anchors at the very end of the string, unlike $, which also matches before a trailing
    /// newline.
    /// </summary>
    private static readonly Regex OutputId = new("^kb_jp_[a-z0-9_]+\\z", RegexOptions.CultureInvariant);

    private static void ValidatePrototypes(Dictionary<string, List<ShokuhoRow>> troopsById,
        Dictionary<string, List<ShokuhoRow>> itemsById, HashSet<string> chosen, HashSet<string> outputs, PyDict policy)
    {
        // Maps named slots to the item Type they must hold. Slots that are neither listed here nor
        // start with "Item" are not type-checked.
        var expectedSlots = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Body"] = "BodyArmor", ["Head"] = "HeadArmor", ["Leg"] = "LegArmor",
            ["Gloves"] = "HandArmor", ["Cape"] = "Cape", ["Horse"] = "Horse",
            ["HorseHarness"] = "HorseHarness",
        };
        foreach (PyDict row in ((IEnumerable<object>)policy["prototypes"]).Cast<PyDict>())
        {
            ShokuhoAudit.Unique(troopsById, (string)row["source_troop"], "Prototype donor");
            string output = (string)row["output_id"];
            if (outputs.Contains(output) || !OutputId.IsMatch(output))
            {
                throw new ShogunsBladeBuildException("Invalid or duplicate prototype ID.");
            }
            outputs.Add(output);
            // Every equipment item must be one of the shortlisted candidate sources.
            foreach (var (slot, itemId) in (PyDict)row["equipment"])
            {
                string item = (string)itemId;
                if (!chosen.Contains(item))
                {
                    throw new ShogunsBladeBuildException($"Prototype uses item outside shortlist: {row["role"]} {slot} {item}");
                }
                // Shortlisted items passed Unique in Check, so [0] is their single definition. A
                // missing Type counts as CraftedItem.
                string type = itemsById[item][0].Element.Get("Type") ?? "CraftedItem";
                // For example, a HeadArmor item in slot Head passes and a Bow in slot Item0
                // passes, but a HeadArmor item in Item0 fails.
                bool wrong = (expectedSlots.TryGetValue(slot, out string? expected) && type != expected)
                    || (slot.StartsWith("Item", StringComparison.Ordinal) && !(type is "Bow" or "Arrows" or "Polearm" or "CraftedItem"));
                if (wrong)
                {
                    throw new ShogunsBladeBuildException("Wrong equipment slot for " + item + ": " + slot);
                }
            }
        }
    }
}

/// <summary>
/// Byte-preserving, order-preserving parse store for the source Shokuho tree.
/// Parsed roots are cached; the loaded bytes are never mutated.
/// </summary>
public sealed class ShokuhoXml
{
    private readonly IReadOnlyDictionary<string, byte[]> _bytes;
    /// <summary>
    /// Filled by Roots as files are enumerated, so each file is parsed at most once per instance.
    /// </summary>
    private readonly Dictionary<string, EtElement> _parsed = new(StringComparer.Ordinal);

    public ShokuhoXml(IReadOnlyDictionary<string, byte[]> bytes) => _bytes = bytes;

    public byte[] Bytes(string path)
    {
        if (!_bytes.TryGetValue(path, out var bytes))
        {
            throw new ShogunsBladeBuildException("Shokuho has no " + path + ".");
        }
        return bytes;
    }

    public IEnumerable<(string Path, EtElement Root)> Roots(string prefix)
    {
        // Filters by ordinal prefix and sorts ordinally, so the order does not depend on the
        // dictionary's key order. A full file path used as the prefix selects that file and any
        // path that begins with it.
        foreach (string path in _bytes.Keys.Where(p => p.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(p => p, StringComparer.Ordinal))
        {
            // Parsing happens during enumeration, so a parse error surfaces when the caller
            // reaches that file.
            if (!_parsed.TryGetValue(path, out var root)) _parsed[path] = root = EtElement.Parse(_bytes[path]);
            yield return (path, root);
        }
    }
}
