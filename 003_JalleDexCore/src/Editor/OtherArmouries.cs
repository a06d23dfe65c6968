/*
 * Selects item definitions from third-party modules and copies them into one Items element that a
 * custom game can load. Takes decides whether a module qualifies, CampaignOnly reads a module's
 * game types, and Build turns definitions into an OtherArmoury. That result holds the rewritten
 * items, their ids in order, and a reason for each crafted item that was dropped. Build depends on
 * lookups from the caller for ids already defined elsewhere, for the modifier groups that exist,
 * and for crafting parts that load.
 */
namespace JalleDex.Core.Editor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public static class OtherArmouries
    {
        public const string Folder = "other_armouries";

        public const string CustomGame = "CustomGame";

        private static readonly HashSet<string> Game = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Native", "Multiplayer", "SandBoxCore", "Sandbox", "CustomBattle", "StoryMode", "NavalDLC", "BirthAndDeath", "FastMode" };

        public const string NeutralCulture = "Culture.neutral_culture";

        /// <summary>
        /// Matched case-sensitively against an Item's Type; an Item whose type is missing or not
        /// listed is never copied.
        /// </summary>
        private static readonly HashSet<string> Equippable = new HashSet<string>(StringComparer.Ordinal)
        {
            "HeadArmor", "BodyArmor", "HandArmor", "LegArmor", "Cape", "HorseHarness", "Horse",
            "Shield", "OneHandedWeapon", "TwoHandedWeapon", "Polearm", "Arrows", "Bolts", "Bow",
            "Crossbow", "Thrown", "Pistol", "Musket", "Bullets",
        };

        public static bool Takes(string moduleId, bool official)
        {
            // Blank, official and base-game modules are rejected first. The remaining checks
            // reject any id named in the BannerlordModuleFolder lists or matching the literal
            // module ids, all compared ignoring case.
            if (string.IsNullOrWhiteSpace(moduleId) || official || Game.Contains(moduleId))
            {
                return false;
            }

            var id = moduleId;
            return !Named(id, BannerlordModuleFolder.All)
                && !Named(id, BannerlordModuleFolder.AddOns)
                && !Same(id, "JalleDexRBM")
                && !Named(id, BannerlordModuleFolder.LateCultureSources)
                && !BannerlordModuleFolder.CultureFlavourAddOns.Any(pack => Named(id, BannerlordModuleFolder.FlavourDonors(pack)))
                && !BannerlordModuleFolder.IsBurningEmpiresSource(id)
                && !Named(id, BannerlordModuleFolder.ShokuhoModules)
                && !Named(id, BannerlordModuleFolder.RoyalWeaponSourceModules)
                && !Same(id, "RealisticBattleSounds");
        }

        public static bool CampaignOnly(IReadOnlyCollection<string> gameTypes)
        {
            // A null or empty list is not campaign-only; otherwise the match is exact, so
            // "customgame" does not count as CustomGame.
            return gameTypes != null && gameTypes.Count > 0 && !gameTypes.Contains(CustomGame, StringComparer.Ordinal);
        }

        public static OtherArmoury Build(IEnumerable<XElement> definitions, Func<string, bool> definedAlready, IReadOnlyCollection<string> modifierGroups, Func<string, bool> partDefined)
        {
            // Maps each known group to itself, ignoring case, so the lookup below keeps listed
            // groups and drops every other group.
            var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in modifierGroups ?? Array.Empty<string>())
            {
                if (!renamed.ContainsKey(group))
                {
                    renamed[group] = group;
                }
            }

            var kept = new List<XElement>();
            var keptIds = new List<string>();
            var taken = new HashSet<string>(StringComparer.Ordinal);
            var leftOut = new List<string>();
            foreach (var item in definitions ?? Enumerable.Empty<XElement>())
            {
                var crafted = item.Name.LocalName == "CraftedItem";
                var id = (string)item.Attribute("id");
                if (string.IsNullOrEmpty(id) || !(crafted || (item.Name.LocalName == "Item" && Equippable.Contains(TypeOf(item)))))
                {
                    continue;
                }

                // definedAlready is checked before the id is recorded, so an id defined elsewhere
                // never enters taken. Within this batch the first definition of an id wins,
                // compared case-sensitively.
                if (definedAlready(id) || !taken.Add(id))
                {
                    continue;
                }

                if (crafted)
                {
                    // A crafted weapon needs its crafting_template and every Piece id to load;
                    // only the first missing part is named in its LeftOut message.
                    var missing = CraftedOf(item).FirstOrDefault(part => !partDefined(part));
                    if (missing != null)
                    {
                        leftOut.Add(id + ": made of " + missing + ", which no custom game loads");
                        continue;
                    }
                }

                // Copies the element so the changes below leave the caller's definition untouched.
                var piece = new XElement(item);
                piece.SetAttributeValue("is_merchandise", "false");
                // Setting an attribute to null removes it.
                piece.SetAttributeValue("multiplayer_item", null);

                if (piece.Attribute("culture") != null)
                {
                    piece.SetAttributeValue("culture", NeutralCulture);
                }

                // modifier_group wins over item_modifier_group when both exist. The old name is
                // removed, and a group absent from modifierGroups leaves the node with no group at
                // all.
                foreach (var node in piece.DescendantsAndSelf().Where(element => element.Attribute("modifier_group") != null || element.Attribute("item_modifier_group") != null).ToList())
                {
                    var group = (string)node.Attribute("modifier_group") ?? (string)node.Attribute("item_modifier_group");
                    node.SetAttributeValue("item_modifier_group", null);
                    node.SetAttributeValue("modifier_group", group != null && renamed.TryGetValue(group, out var to) ? to : null);
                }

                kept.Add(piece);
                keptIds.Add(id);
            }

            return new OtherArmoury(new XElement("Items", kept), keptIds, leftOut);
        }

        private static string TypeOf(XElement item)
        {
            // An element with neither attribute yields an empty string, which matches no
            // equippable type.
            return (string)item.Attribute("Type") ?? (string)item.Attribute("type") ?? string.Empty;
        }

        private static IEnumerable<string> CraftedOf(XElement weapon)
        {
            return new[] { (string)weapon.Attribute("crafting_template") }
                .Concat(weapon.Descendants("Piece").Select(piece => (string)piece.Attribute("id")))
                .Where(id => !string.IsNullOrEmpty(id));
        }

        private static bool Named(string id, IEnumerable<string> modules)
        {
            return modules.Any(module => Same(id, module));
        }

        private static bool Same(string id, string module)
        {
            return string.Equals(id, module, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Result of Build: Items wraps the kept copies, Ids lists their ids in the same order, and
    /// LeftOut holds one message per dropped crafted item.
    /// </summary>
    public sealed class OtherArmoury
    {
        public OtherArmoury(XElement items, IReadOnlyList<string> ids, IReadOnlyList<string> leftOut)
        {
            Items = items;
            Ids = ids;
            LeftOut = leftOut;
        }

        public XElement Items { get; }

        public IReadOnlyList<string> Ids { get; }

        public IReadOnlyList<string> LeftOut { get; }
    }
}
