using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Editor
{
    /// <summary>
    /// Everything a troop sheet lets a person change, reduced to where it is written: the name the
    /// game will show, the group it sorts under, every kit's items, and the skills he has
    /// been taught. What it does not carry is left standing in the copy of the troop it was
    /// opened on.
    /// </summary>
    public sealed class EditedTroop
    {
        public string Name { get; set; } = string.Empty;

        public string Group { get; set; } = "Infantry";

        public List<TroopKit> Kits { get; } = new List<TroopKit>();

        public Dictionary<string, int> Skills { get; } =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Lift every kit that has a mount onto the animal and the harness the request asks for.
        /// </summary>
        public void Ride(string animal, string harness)
        {
            if (string.IsNullOrWhiteSpace(animal))
            {
                throw new ArgumentException("an animal is required", nameof(animal));
            }

            foreach (TroopKit kit in Kits.Where(kit => kit.HasHorse))
            {
                kit.Set("Horse", animal);
                kit.Set("HorseHarness", harness);
            }
        }

        public static EditedTroop From(TroopEntry entry)
        {
            EditedTroop edited = new EditedTroop { Name = entry.Name, Group = entry.Group };
            // Cloned so editing kits never reaches the entry they came from.
            edited.Kits.AddRange(entry.Kits.Select(kit => kit.Clone()));

            foreach (KeyValuePair<string, int> skill in entry.Skills)
            {
                edited.Skills[skill.Key] = skill.Value;
            }

            return edited;
        }

        /// <summary>
        /// Write what the editor changed back into a clone of the troop it was opened on,
        /// leaving everything the editor has not touched exactly where the game wrote it.
        /// </summary>
        public XElement ToXml(TroopEntry source, string id, string origin)
        {
            // Work on a copy so the source entry's element is not altered.
            XElement element = new XElement(source.Element);
            element.SetAttributeValue("id", id);
            element.SetAttributeValue("default_group", Group);
            // An unchanged name keeps the raw attribute text exactly; only a changed name gets the
            // prefix.
            element.SetAttributeValue(
                "name",
                string.Equals(Name, source.Name, StringComparison.Ordinal)
                    ? source.RawName
                    : $"{{=!}}{Name}");

            // Snapshot the matches before removing, since removing nodes while enumerating the
            // live sequence would break it; dropping old markers keeps one "made from" comment
            // however often a troop is rewritten.
            foreach (XComment comment in element.Nodes()
                .OfType<XComment>()
                .Where(comment => comment.Value.Contains("made from"))
                .ToList())
            {
                comment.Remove();
            }

            element.AddFirst(new XComment($" made from {origin} "));

            XElement skills = element.Element("skills");
            // A skills element is only created when there is something to put in it, so an empty
            // skill set leaves the troop unchanged.
            if (skills is null && Skills.Count > 0)
            {
                skills = new XElement("skills");
                XElement face = element.Element("face");
                if (face is not null)
                {
                    face.AddAfterSelf(skills);
                }
                else
                {
                    element.Add(skills);
                }
            }

            foreach (KeyValuePair<string, int> skill in Skills)
            {
                // Skills already present are updated in place; skills in the XML but not in the
                // dictionary are left as they were.
                XElement existing = skills?
                    .Elements("skill")
                    .FirstOrDefault(s => (string)s.Attribute("id") == skill.Key);
                if (existing is null)
                {
                    skills?.Add(new XElement("skill",
                        new XAttribute("id", skill.Key),
                        new XAttribute("value", skill.Value)));
                }
                else
                {
                    existing.SetAttributeValue("value", skill.Value);
                }
            }

            // Loose equipment entries move into every civilian roster, replacing the same slot;
            // the other rosters give way to the edited kits.

            XElement equipments = element.Element("Equipments");
            if (equipments is null)
            {
                equipments = new XElement("Equipments");
                element.Add(equipments);
            }

            // Snapshot the loose entries so they can be copied into rosters first and detached
            // afterwards.
            List<XElement> equipmentFor = equipments
                .Elements("equipment")
                .ToList();

            foreach (XElement roster in equipments.Elements("EquipmentRoster").Where(TroopKit.IsCivilian))
            {
                foreach (XElement kit in equipmentFor)
                {
                    string slot = (string)kit.Attribute("slot");
                    roster
                        .Elements("equipment")
                        .Where(own => (string)own.Attribute("slot") == slot)
                        .Remove();
                    roster.Add(new XElement(kit));
                }
            }

            // Removed only after every civilian roster has its copy, so each roster gets every
            // loose entry.
            equipmentFor.Remove();
            equipments
                .Elements("EquipmentRoster")
                .Where(roster => !TroopKit.IsCivilian(roster))
                .ToList()
                .ForEach(roster => roster.Remove());
            // Kits without items are not written.
            equipments.Add(Kits.Where(kit => kit.Items.Any()).Select(kit => kit.ToXml()));

            return element;
        }
    }
}
