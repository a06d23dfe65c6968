using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace JalleDex.Core.Editor
{
    /// <summary>
    /// The year from which each item of the editor's modules is offered, read from a file embedded in the
    /// build.
    /// </summary>
    public sealed class EditorItemEras
    {
        /// <summary>
        /// One module's part of the file. An item not dated by its year prefix or by <c>items</c> is
        /// <c>default</c>.
        /// </summary>
        sealed class ModuleEras
        {
            internal ModuleEras(int @default, string yearPrefix, IReadOnlyList<string> strip,
                IReadOnlyList<string> everyEra, Dictionary<string, int> items)
            {
                Default = @default;
                // An empty year_prefix becomes null. Otherwise every id would match it, and the
                // whole id would be read as a year up to its first underscore.
                YearPrefix = string.IsNullOrEmpty(yearPrefix) ? null : yearPrefix;
                Strip = strip;
                EveryEra = everyEra;
                Items = items;
            }

            internal int Default { get; }
            internal string YearPrefix { get; }
            internal IReadOnlyList<string> Strip { get; }
            internal IReadOnlyList<string> EveryEra { get; }
            internal Dictionary<string, int> Items { get; }
        }

        readonly Dictionary<string, ModuleEras> _modules;

        EditorItemEras(Dictionary<string, ModuleEras> modules) { _modules = modules; }

        public static EditorItemEras Shipped => Embedded.Value;

        /// <summary>
        /// The file is read and parsed once, on first use of Shipped. This Lazy mode caches a
        /// thrown exception, so a missing or bad resource fails again on every later use.
        /// </summary>
        static readonly Lazy<EditorItemEras> Embedded = new Lazy<EditorItemEras>(ReadEmbedded);

        /// <summary>The modules the file has a part for.</summary>
        public IReadOnlyCollection<string> Modules { get { return _modules.Keys; } }

        /// <summary>How many items the file lists.</summary>
        public int DatedItems { get { return _modules.Values.Sum(module => module.Items.Count); } }

        public static EditorItemEras Parse(XDocument document)
        {
            XElement root = document?.Root;
            // Only version "1" is accepted. A missing or different version throws rather than
            // being read by guesswork.
            if (root == null || root.Name.LocalName != "EditorItemEras" || (string)root.Attribute("version") != "1")
            {
                throw new InvalidDataException("Not an editor item eras file of version 1.");
            }
            // Module ids ignore case, so "a" and "A" count as the same id. Lookups by owner in
            // FirstYear and SourceOf ignore case too.
            var modules = new Dictionary<string, ModuleEras>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement module in root.Elements("Module"))
            {
                string id = (string)module.Attribute("id");
                if (string.IsNullOrWhiteSpace(id) || modules.ContainsKey(id))
                {
                    throw new InvalidDataException(
                        $"A module of the editor item eras has no id, or one used twice: '{id}'.");
                }

                // Item ids are compared ordinally, unlike module ids, so items differing only in
                // case are distinct.
                var items = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (XElement item in module.Elements("Item"))
                {
                    string itemId = (string)item.Attribute("id");
                    if (string.IsNullOrEmpty(itemId) || items.ContainsKey(itemId))
                    {
                        throw new InvalidDataException(
                            $"{id}: an item with no id, or one listed twice: '{itemId}'.");
                    }

                    // Each item must carry a positive whole-number "from". A missing or signed
                    // value throws for the whole file.
                    items[itemId] = Year(item, "from", id);
                }

                // The "default" attribute is required even where every item is listed. strip and
                // every_era may be absent and then read as empty.
                modules[id] = new ModuleEras(
                    Year(module, "default", id),
                    (string)module.Attribute("year_prefix"),
                    Words(module, "strip"),
                    Words(module, "every_era"),
                    items);
            }

            return new EditorItemEras(modules);
        }

        /// <summary>
        /// The year from which an item is offered; <c>null</c> where the item is every-era or its module has
        /// no part in the file.
        /// </summary>
        public int? FirstYear(string itemId, string owner)
        {
            ModuleEras era;
            // owner is checked first because a Dictionary lookup with a null key throws.
            if (string.IsNullOrEmpty(itemId) || owner == null || !_modules.TryGetValue(owner, out era))
            {
                return default(int?);
            }

            // The every-era test comes first, so it overrides both the year prefix and the listed
            // items.
            if (era.EveryEra.Any(prefix => itemId.StartsWith(prefix, StringComparison.Ordinal)))
            {
                return default(int?);
            }

            // With prefix "p_", the id "p_1200_x" leaves "1200_x", which gives 1200. No
            // underscore, an underscore first, or anything but digits before it falls through to
            // strip and items. This year is not checked to be positive.
            if (era.YearPrefix != null && itemId.StartsWith(era.YearPrefix, StringComparison.Ordinal))
            {
                // An id of the form <prefix><year>_ is dated by its year.
                string rest = itemId.Substring(era.YearPrefix.Length);
                int underscore = rest.IndexOf('_');
                int year;
                if (underscore > 0 && int.TryParse(
                    rest.Substring(0, underscore), NumberStyles.None, CultureInfo.InvariantCulture, out year))
                {
                    return year;
                }
            }

            // The first strip prefix the id starts with is taken off before it is looked up.
            string shipped = itemId;
            // Only one prefix is removed, the first in attribute order that matches, so the order
            // of the strip attribute matters.
            foreach (string prefix in era.Strip)
            {
                if (shipped.StartsWith(prefix, StringComparison.Ordinal))
                {
                    shipped = shipped.Substring(prefix.Length);
                    break;
                }
            }

            int given;
            // An id not listed, after stripping, gets the module default.
            return era.Items.TryGetValue(shipped, out given) ? given : era.Default;
        }

        /// <summary>
        /// Whether an item is offered in a year; <c>true</c> where it has no first year.
        /// </summary>
        public bool Offered(string itemId, string owner, int year)
        {
            int first;
            int? already = FirstYear(itemId, owner);
            if (already.HasValue)
            {
                // The first year itself counts as offered.
                first = already.GetValueOrDefault();
                return year >= first;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// The rest of an item's id after the first of its module's strip prefixes it starts with and is
        /// longer than; <c>null</c> where none fits or the module has no part in the file.
        /// </summary>
        public string SourceOf(string itemId, string owner)
        {
            ModuleEras era;
            if (string.IsNullOrEmpty(itemId) || owner == null || !_modules.TryGetValue(owner, out era))
            {
                return null;
            }

            foreach (string shipped in era.Strip)
            {
                // An id equal to a prefix yields no source rather than an empty one.
                if (itemId.Length > shipped.Length && itemId.StartsWith(shipped, StringComparison.Ordinal))
                {
                    return itemId.Substring(shipped.Length);
                }
            }

            return null;
        }

        static int Year(XElement element, string attribute, string module)
        {
            string value = (string)element.Attribute(attribute);
            int year;
            // NumberStyles.None rejects signs, spaces and separators. A missing attribute parses
            // as null and fails, and zero is rejected too.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out year) || year <= 0)
            {
                throw new InvalidDataException($"{module}: '{value}' is not a date for {attribute}.");
            }

            return year;
        }

        static IReadOnlyList<string> Words(XElement element, string attribute)
        {
            // Only spaces separate words; a tab stays inside a word. Repeated spaces yield no
            // empty entries, and a missing attribute gives an empty list.
            return ((string)element.Attribute(attribute) ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static EditorItemEras ReadEmbedded()
        {
            // The resource name must match the embedded name exactly, or the stream is null.
            using (Stream stream = typeof(EditorItemEras).Assembly.GetManifestResourceStream(
                "JalleDex.EditorItemEras.xml"))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "The editor item eras are missing from this build.");
                }

                return Parse(XDocument.Load(stream));
            }
        }
    }
}
