/*
 * Models one troop equipment set as a slot-to-item map and converts it to and from EquipmentRoster
 * XML. KitSlots fixes the display order of slots and their engine indices. TroopKit strips the
 * "Item." prefix when reading and adds it back when writing, so "Item.sword" is stored as "sword"
 * and written again as "Item.sword".
 */
namespace JalleDex.Core.Editor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public static class KitSlots
    {
        /// <summary>
        /// Display order, not engine order: Cape comes before Body here, while EngineIndex puts
        /// Body at 6 and Cape at 9. Item4 has an index but no place in this list.
        /// </summary>
        public static readonly IReadOnlyList<string> All = Array.AsReadOnly(new[] { "Item0", "Item1", "Item2", "Item3", "Head", "Cape", "Body", "Gloves", "Leg", "Horse", "HorseHarness" });

        public const string Horse = "Horse";

        public const string HorseHarness = "HorseHarness";

        public static int EngineIndex(string slot)
        {
            switch (slot)
            {
                case "Item0": return 0;
                case "Item1": return 1;
                case "Item2": return 2;
                case "Item3": return 3;
                case "Item4": return 4;
                case "Head": return 5;
                case "Body": return 6;
                case "Leg": return 7;
                case "Gloves": return 8;
                case "Cape": return 9;
                case Horse: return 10;
                case HorseHarness: return 11;
                // Any slot name not listed gives -1.
                default: return -1;
            }
        }
    }

    // One EquipmentRoster, keyed by its slot attributes so a missing piece is simply absent from the dictionary.
    public sealed class TroopKit
    {
        private const string ItemPrefix = "Item.";

        private readonly Dictionary<string, string> _items = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Item(string slot)
        {
            return _items.TryGetValue(slot, out var id) ? id : null;
        }

        // Empty clears.
        public void Set(string slot, string itemId)
        {
            if (string.IsNullOrWhiteSpace(slot))
            {
                throw new ArgumentException("a slot is required", nameof(slot));
            }

            if (string.IsNullOrWhiteSpace(itemId))
            {
                // A blank id removes the slot rather than storing an empty item.
                _items.Remove(slot);
            }
            else
            {
                _items[slot] = StripPrefix(itemId);
            }
        }

        public bool HasHorse
        {
            // Only the Horse slot counts, so a harness alone does not make this true.
            get { return _items.ContainsKey(KitSlots.Horse); }
        }

        // In slot order.
        public IEnumerable<KeyValuePair<string, string>> Items
        {
            // Known slots follow KitSlots.All; any other slot, such as Item4, sorts after them,
            // ordered by name.
            get { return _items.OrderBy(pair => Order(pair.Key)).ThenBy(pair => pair.Key, StringComparer.Ordinal); }
        }

        public TroopKit Clone()
        {
            var copy = new TroopKit();
            foreach (var pair in _items)
            {
                // Keys and values are strings, so copying the entries makes later edits to either
                // kit independent.
                copy._items[pair.Key] = pair.Value;
            }

            return copy;
        }

        public static TroopKit FromXml(XElement roster)
        {
            var kit = new TroopKit();
            foreach (var equipment in roster.Elements("equipment"))
            {
                // A later equipment element for the same slot replaces an earlier one.
                kit.Put(equipment);
            }

            return kit;
        }

        internal void Put(XElement equipment)
        {
            var slot = (string)equipment.Attribute("slot");
            var id = (string)equipment.Attribute("id");
            // Elements lacking a slot or an id are skipped; they never clear a slot.
            if (!string.IsNullOrWhiteSpace(slot) && !string.IsNullOrWhiteSpace(id))
            {
                Set(slot, id);
            }
        }

        public XElement ToXml()
        {
            return new XElement("EquipmentRoster", Items.Select(pair => new XElement("equipment", new XAttribute("slot", pair.Key), new XAttribute("id", ItemPrefix + pair.Value))));
        }

        public static bool IsCivilian(XElement roster)
        {
            // The roster is civilian only when its civilian attribute equals "true", in any letter
            // case.
            return string.Equals((string)roster.Attribute("civilian"), "true", StringComparison.OrdinalIgnoreCase);
        }
        private static int Order(string slot)
        {
            for (var i = 0; i < KitSlots.All.Count; i++)
            {
                if (KitSlots.All[i] == slot)
                {
                    return i;
                }
            }

            // Unlisted slots get 11, one past the last listed position.
            return KitSlots.All.Count;
        }

        private static string StripPrefix(string id)
        {
            return id.StartsWith(ItemPrefix, StringComparison.Ordinal) ? id.Substring(ItemPrefix.Length) : id;
        }
    }
}
