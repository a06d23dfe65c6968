/*
 * Reads a versioned XML catalogue of weapon alias choices and appends copies of the chosen source
 * items under new ids. Read runs first and validates every catalogue entry into a Choice list;
 * AddAliases then checks each source against the Shokuho item index and the exclusion policy
 * before copying it from chosen.Items. Any broken rule throws ShogunsBladeBuildException and stops
 * the whole run, rather than skipping the entry.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// Adds reviewed Japanese court weapons as derived JalleDex item aliases.
/// Each alias is a copy of its source item with a new id, not for sale.
/// </summary>
public static class ShogunsBladeRoyalWeapons
{
    /// <summary>
    /// An empty version-1 catalogue; Read returns an empty list for it because the root has no
    /// children.
    /// </summary>
    public static byte[] EmptyCatalogue => Encoding.UTF8.GetBytes("<RoyalWeapons version=\"1\"/>\n");

    public sealed record Choice(string Item, string Source, string Name);

    public static IReadOnlyList<Choice> Read(byte[] catalogue)
    {
        var root = EtElement.Parse(catalogue);
        // Only a RoyalWeapons root whose version attribute is exactly "1" is accepted, so a
        // missing version also fails.
        if (root.Tag != "RoyalWeapons" || root.Get("version") != "1")
        {
            throw new ShogunsBladeBuildException("Unknown Japanese royal weapons catalogue.");
        }
        var choices = new List<Choice>();
        foreach (var element in root.Children)
        {
            string item = element.Get("item"), source = element.Get("source");
            // Every condition must pass. The item must start with sb_royal_ and use only lowercase
            // letters, digits and underscores, so "sb_royal_katana" passes and "sb_royal_Katana"
            // fails. min_year must parse as an integer of at least 867, so "866" or "abc" fails.
            bool invalid = element.Tag != "Weapon"
                || string.IsNullOrWhiteSpace(source)
                || string.IsNullOrWhiteSpace(item)
                || !item.StartsWith("sb_royal_", StringComparison.Ordinal)
                || !Regex.IsMatch(item, "^[a-z0-9_]+$", RegexOptions.CultureInvariant)
                || element.Get("culture") != "japanese"
                || element.Get("min_band") is not ("Elite" or "Finest")
                || !int.TryParse(element.Get("min_year"), out int year)
                || year < 867
                || element.Get("role") is not ("OneHandedSword" or "TwoHandedSword" or "Dagger" or "Mace" or "Polearm");
            if (invalid)
            {
                throw new ShogunsBladeBuildException("Invalid Japanese royal weapon selection: " + item);
            }
            // The second entry that reuses an item id throws. The scan covers all earlier choices,
            // so the cost grows with the square of the catalogue size.
            if (choices.Any(choice => choice.Item == item))
            {
                throw new ShogunsBladeBuildException("Duplicate Japanese royal weapon alias: " + item);
            }
            // source passed the whitespace check above, so it is not null here. name may be null
            // and is stored as is.
            choices.Add(new Choice(item, source!, element.Get("name")));
        }
        return choices;
    }

    /// <summary>Append non-merchandise weapon aliases copied from their source items.</summary>
    public static void AddAliases(
        ShokuhoChosen chosen,
        ShokuhoXml xml,
        PyDict policy,
        IReadOnlyList<Choice> choices)
    {
        // The index built from the Shokuho source is used only to check sources; the copy itself
        // is taken from chosen.Items.
        var definitions = ShokuhoAudit.Definitions(xml, "ModuleData/items/", "Item", "CraftedItem");
        var index = ShokuhoAudit.Index(definitions);
        foreach (var choice in choices)
        {
            // Throws unless the source id has exactly one definition across all item files.
            var row = ShokuhoAudit.Unique(index, choice.Source, "Japanese royal weapon");
            if (ShokuhoAudit.Reasons(row, policy).Count > 0)
            {
                throw new ShogunsBladeBuildException("Excluded item cannot become a Japanese royal weapon: " + choice.Source);
            }
            // CraftedItem rows pass whatever their Type. Plain Item rows need a OneHandedWeapon,
            // TwoHandedWeapon or Polearm Type.
            if (row.Element.Tag != "CraftedItem" && row.Element.Get("Type") is not ("OneHandedWeapon" or "TwoHandedWeapon" or "Polearm"))
            {
                throw new ShogunsBladeBuildException("Japanese royal weapon is not a melee weapon: " + choice.Source);
            }
            // Aliases are added to chosen.Items inside this loop, so this check also sees aliases
            // added for earlier choices.
            if (chosen.Items.Any(item => item.Get("id") == choice.Item))
            {
                throw new ShogunsBladeBuildException("Japanese royal weapon alias would replace an existing item: " + choice.Item);
            }
            // Single throws if the source is absent from chosen.Items or appears there more than
            // once. The deep copy leaves the source item untouched.
            var alias = chosen.Items.Single(item => item.Get("id") == choice.Source).DeepCopy();
            alias.Set("id", choice.Item);
            alias.Set("is_merchandise", "false");
            // The name gets a "{=id}" prefix: item sb_royal_tachi with name "Court Tachi" gives
            // "{=sb_royal_tachi}Court Tachi". Without a name, the copied source name is kept.
            if (!string.IsNullOrWhiteSpace(choice.Name)) alias.Set("name", "{=" + choice.Item + "}" + choice.Name);
            chosen.Items.Add(alias);
        }
    }
}
