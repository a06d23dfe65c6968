/*
 * Reads a per-module flavour XML file into a FlavourPack, merges every pack found into one
 * CultureFlavours, and writes a pack back out as XML. LoadAll walks the module folders in the
 * order given and passes each file's bytes to Read. Read parses the looks first, then rejects
 * clashing names, then reads the anyones. If a file fails with one of the listed exception types,
 * only that module's pack is dropped and a warning is added. Write emits anyones before looks and
 * sorts troops and words, so a written file reads back through Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Mapping
{
    /// <summary>
    /// The file that names the looks several of a culture's troops share a kit in. Each module may
    /// carry one in its folder; the files are read module by module and merged into one set of
    /// flavours.
    /// </summary>
    public static class CultureFlavourFile
    {
        /// <summary>The file's name in a module's folder.</summary>
        public const string Name = "flavour.xml";

        /// <summary>
        /// Returns the merged flavours along with the warnings gathered on the way; a module whose
        /// file is missing adds neither a pack nor an issue.
        /// </summary>
        public static (CultureFlavours Flavours, IReadOnlyList<Issue> Issues) LoadAll(
            IEnumerable<(string Module, string Folder)> folders)
        {
            if (folders == null) throw new ArgumentNullException(nameof(folders));
            var read = new List<FlavourPack>();
            var issues = new List<Issue>();
            foreach (var item in folders)
            {
                var path = Path.Combine(item.Folder, Name);
                if (!File.Exists(path)) continue;
                // Any exception type not in the filter escapes LoadAll and stops the remaining
                // folders from being read.
                try { read.Add(Read(item.Module, File.ReadAllBytes(path))); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is XmlException || error is InvalidDataException || error is FormatException || error is OverflowException || error is ArgumentException)
                {
                    issues.Add(new Issue(IssueSeverity.Warning, 0, item.Module + ": its flavour list could not be read (" + error.Message + "); its kits are left out and every troop wears its own."));
                }
            }
            // When no file was read, even if every file failed, the shared None value is returned
            // instead of a set built from an empty list.
            return (read.Count == 0 ? CultureFlavours.None : new CultureFlavours(read), issues);
        }

        /// <summary>
        /// Reads one module's file. Throws <see cref="InvalidDataException"/> when it is not a
        /// flavour list, an element lacks a required attribute, or two looks give the same name
        /// (case aside) to the same troop.
        /// </summary>
        public static FlavourPack Read(string module, byte[] file)
        {
            XElement document;
            // With DTDs prohibited, a file that declares one fails with XmlException, which
            // LoadAll turns into a warning.
            using (var stream = new MemoryStream(file))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                document = XElement.Load(reader);
            }
            // The comparison is against an XName with no namespace, so a root named Flavour inside
            // a namespace is rejected.
            if (document.Name != "Flavour") throw new InvalidDataException("it is not a flavour list");

            // A non-numeric "from" throws FormatException and an out-of-range one throws
            // OverflowException. A troop id repeated within one look makes ToDictionary throw
            // ArgumentException. LoadAll catches all three.
            var looks = document.Elements("Look").Select(look => new FlavourLook(
                Required(look, "id"), Words(look, "cultures"), Words(look, "heritages"), Words(look, "bases"),
                (int?)look.Attribute("from"),
                look.Elements("Troop").ToDictionary(troop => Required(troop, "id"), troop =>
                    (IReadOnlyList<IReadOnlyList<RequestKitPiece>>)troop.Elements("Kits").Select(kits =>
                        (IReadOnlyList<RequestKitPiece>)kits.Elements("Piece").Select(piece =>
                            new RequestKitPiece(Required(piece, "item"), Required(piece, "with"))).ToList()).ToList(), StringComparer.Ordinal))).ToList();

            // Every culture, heritage and base name is paired with each troop of its look and
            // grouped by upper-cased name and case-sensitive troop id. For example, "vlandia" in
            // one look's cultures and "Vlandia" in another's bases, both dressing troop x, form
            // the group (VLANDIA, x) with two entries. The same happens when one look repeats a
            // name across its own three lists.
            var makes = looks.SelectMany(look => (look.Cultures.Concat(look.Heritages).Concat(look.Bases))
                .SelectMany(name => look.Troops.Keys.Select(troop => (Culture: name.ToUpperInvariant(), Troop: troop, Name: name))))
                .GroupBy(named => (named.Culture, named.Troop)).FirstOrDefault(named => named.Count() > 1);
            if (makes != null) throw new InvalidDataException("two looks name '" + makes.First().Name + "' and dress " + makes.Key.Troop);

            // The keys are ordinal, so an Anyones troop listed twice with the same case throws
            // ArgumentException.
            var anyones = document.Elements("Anyones").ToDictionary(troop => Required(troop, "troop"), troop => Required(troop, "look"), StringComparer.Ordinal);
            return new FlavourPack(module, looks, anyones);
        }

        /// <summary>The pack written back out, its anyones and troops in ordinal order.</summary>
        public static XElement Write(FlavourPack pack)
        {
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            // XElement skips null content, so a look with no "from" or with empty word lists is
            // written without those attributes.
            return new XElement("Flavour",
                pack.Anyones.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                    new XElement("Anyones", new XAttribute("troop", pair.Key), new XAttribute("look", pair.Value))),
                pack.Looks.Select(look => new XElement("Look",
                    new XAttribute("id", look.Id), (look.From == null ? null : new XAttribute("from", (int)look.From)),
                    afx("cultures", look.Cultures), afx("heritages", look.Heritages), afx("bases", look.Bases),
                    look.Troops.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                        new XElement("Troop", new XAttribute("id", pair.Key),
                            pair.Value.Select(kits => new XElement("Kits", kits.Select(piece =>
                                new XElement("Piece", new XAttribute("item", piece.Item), new XAttribute("with", piece.With))))))))));
        }

        /// <summary>The words sorted and joined by spaces; no attribute when there are none.</summary>
        internal static XAttribute afx(string name, IEnumerable<string> words)
        {
            var joined = string.Join(" ", words.OrderBy(word => word, StringComparer.Ordinal));
            // Returning null here relies on XElement ignoring null content.
            return joined.Length == 0 ? null : new XAttribute(name, joined);
        }

        /// <summary>
        /// Only spaces separate words, so tabs or line breaks stay inside a word; a missing
        /// attribute yields no words.
        /// </summary>
        private static IEnumerable<string> Words(XElement look, string name) =>
            ((string)look.Attribute(name) ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        private static string Required(XElement element, string name)
        {
            var value = (string)element.Attribute(name);
            // An empty attribute counts as missing.
            if (value == null || value.Length == 0) throw new InvalidDataException("a " + element.Name.LocalName + " has no " + name);
            return value;
        }
    }
}
