/*
 * Holds an editor's changes for one culture: troop mappings keyed without regard to case, optional
 * champion and guard tier lists, and an optional remap target. It turns them into either a
 * TroopPackCulture or an XML Culture element. A null tier list means unset, which is not the same
 * as an empty list: IsEmpty only counts null as unset, and ToElement still writes an empty
 * Champions or KingsGuard container for a non-null empty list.
 */
using JalleDex.Core.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JalleDex.Core.Editor
{
    /// <summary>
    /// One culture as the editor holds it.
    /// </summary>
    public sealed class CustomCulture
    {
        public Dictionary<string, string> Troops { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public List<HeroTier> Champions { get; set; }

        public List<KingsGuardTier> Guards { get; set; }

        public string RemapTo { get; set; }

        public bool IsEmpty
        {
            get
            {
                // An empty but non-null Champions or Guards list makes the culture non-empty, as
                // does a RemapTo of any non-empty text.
                return Troops.Count == 0 && Champions == null && Guards == null
                       && string.IsNullOrEmpty(RemapTo);
            }
        }

        internal TroopPackCulture ToPackCulture(string id)
        {
            // Troops is copied into a new dictionary with the same case-insensitive comparer. A
            // null Champions becomes an empty list, while a null Guards is passed on as null.
            return new TroopPackCulture(
                id,
                new Dictionary<string, string>(Troops, StringComparer.OrdinalIgnoreCase),
                Champions ?? new List<HeroTier>(),
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                Guards,
                null,
                RemapTo);
        }

        internal XDocument ToXml(string id)
        {
            return new XDocument(ToElement(id));
        }

        internal XElement ToElement(string id)
        {
            var element = new XElement("Culture", new XAttribute("id", id));
            if (!string.IsNullOrEmpty(RemapTo))
                element.Add(new XAttribute("remap", RemapTo));

            // Tiers are sorted so the XML does not depend on list order. For example, prowess
            // tiers 50 then 10 are written as 10 then 50, and OrderBy's stable sort keeps equal
            // values in list order.
            if (Champions != null)
                element.Add(new XElement("Champions", Champions
                    .OrderBy(tier => tier.MinProwess)
                    .Select(tier => new XElement("Champion",
                        new XAttribute("min_prowess", tier.MinProwess),
                        new XAttribute("bannerlord", tier.TroopId)))));

            if (Guards != null)
                element.Add(new XElement("KingsGuard", Guards
                    .OrderBy(tier => tier.MinLevel)
                    .Select(tier => new XElement("Guard",
                        new XAttribute("min_level", tier.MinLevel),
                        new XAttribute("bannerlord", tier.TroopId)))));

            // Sorting by key without regard to case gives a fixed order for Troop elements however
            // the dictionary was filled.
            foreach (var troop in Troops.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                element.Add(new XElement("Troop",
                    new XAttribute("ck3", troop.Key),
                    new XAttribute("bannerlord", troop.Value)));

            return element;
        }
    }
}
