/*
 * Reads NPCCharacter definitions from module folders into a case-insensitive map from troop id to
 * a parsed TroopEntry. Load walks each source folder and its custom_troops subfolder, and ReadFile
 * parses each file. Put and Remove let callers edit the map afterwards. Each TroopEntry keeps the
 * original element alongside its name, group, level, culture, non-civilian kits and skills.
 */
namespace JalleDex.Core.Editor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;

    // One NPCCharacter from any file.
    public sealed class TroopEntry
    {
        internal TroopEntry(string moduleId, XElement element)
        {
            ModuleId = moduleId;
            Element = element;
            Id = (string)element.Attribute("id");
            RawName = (string)element.Attribute("name") ?? Id;
            // Strips only a leading {=...} token, so "{=abc}Spearman" shows as "Spearman"; a name
            // without one is only trimmed.
            Name = NameToken.Replace(RawName, string.Empty).Trim();
            Group = (string)element.Attribute("default_group") ?? "Infantry";
            Level = int.TryParse((string)element.Attribute("level"), out var level) ? level : 0;

            var raw = (string)element.Attribute("culture");
            // "Culture.empire" becomes "empire"; a value without the prefix, or a missing one, is
            // kept as it is.
            BannerlordCulture = raw != null && raw.StartsWith("Culture.", StringComparison.Ordinal) ? raw.Substring("Culture.".Length) : raw;

            // Civilian rosters are left out of Kits.
            var kits = element.Elements("Equipments").Elements("EquipmentRoster").Where(roster => !TroopKit.IsCivilian(roster)).Select(TroopKit.FromXml).ToList();
            foreach (var shared in element.Elements("Equipments").Elements("equipment"))
            {
                // Equipment listed directly under Equipments is applied to every non-civilian kit,
                // replacing that slot. When there are no such kits, it is dropped.
                kits.ForEach(kit => kit.Put(shared));
            }

            Kits = kits;

            var skills = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var skill in element.Elements("skills").Elements("skill"))
            {
                var id = (string)skill.Attribute("id");
                if (id != null && int.TryParse((string)skill.Attribute("value"), out var value))
                {
                    // A repeated skill id keeps its last value, and a value that does not parse is
                    // ignored.
                    skills[id] = value;
                }
            }

            Skills = skills;
        }

        public string Id { get; }

        public string ModuleId { get; }

        public XElement Element { get; }

        public string RawName { get; }

        public string Name { get; }

        public string Group { get; }

        public int Level { get; }

        public string BannerlordCulture { get; }

        public IReadOnlyList<TroopKit> Kits { get; }

        public IReadOnlyDictionary<string, int> Skills { get; }

        // A {=id} localization token, so the name shows the same way the game shows it.
        private static readonly Regex NameToken = new Regex(@"\A\{=[^}]*\}", RegexOptions.Compiled);
    }

    public sealed class TroopLibrary
    {
        private readonly Dictionary<string, TroopEntry> _troops = new Dictionary<string, TroopEntry>(StringComparer.OrdinalIgnoreCase);

        public static TroopLibrary Load(IEnumerable<KeyValuePair<string, string>> sources, ICollection<Issue> issues = null)
        {
            var library = new TroopLibrary();
            // Sources are read in the order given and files in ordinal path order. A later troop
            // with the same id replaces an earlier one, so that order decides which definition is
            // kept.
            foreach (var source in sources)
            {
                // The source key is the module id stamped on each troop; a missing folder is
                // skipped without an issue.
                if (!System.IO.Directory.Exists(source.Value))
                {
                    continue;
                }

                IEnumerable<string> files = System.IO.Directory.GetFiles(source.Value, "*.xml", System.IO.SearchOption.TopDirectoryOnly);
                var nested = System.IO.Path.Combine(source.Value, "custom_troops");
                if (System.IO.Directory.Exists(nested))
                {
                    files = files.Concat(System.IO.Directory.GetFiles(nested, "*.xml", System.IO.SearchOption.TopDirectoryOnly));
                }

                foreach (var file in files.OrderBy(path => path, StringComparer.Ordinal))
                {
                    library.ReadFile(source.Key, file, issues);
                }
            }

            return library;
        }

        public int Count
        {
            get { return _troops.Count; }
        }

        public IEnumerable<TroopEntry> All
        {
            get { return _troops.Values; }
        }

        public TroopEntry Get(string id)
        {
            return id != null && _troops.TryGetValue(id, out var troop) ? troop : null;
        }

        // Adds a troop or replaces the one read from disk.
        public void Put(string moduleId, XElement element)
        {
            var troop = new TroopEntry(moduleId, element);
            _troops[troop.Id] = troop;
        }

        public void Remove(string id)
        {
            _troops.Remove(id);
        }

        private void ReadFile(string moduleId, string file, ICollection<Issue> issues)
        {
            XDocument document;
            try
            {
                document = EditorModule.ReadXml(file);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is XmlException)
            {
                // Only read, access and XML errors become a warning and skip the file; any other
                // exception propagates.
                issues?.Add(new Issue(IssueSeverity.Warning, 0, System.IO.Path.GetFileName(file) + " could not be read: " + ex.Message));
                return;
            }

            // Files whose root is not NPCCharacters are ignored without a warning.
            if (document.Root?.Name != "NPCCharacters")
            {
                return;
            }

            foreach (var element in document.Root.Elements("NPCCharacter"))
            {
                // Entries without an id are skipped, since the map is keyed by id.
                if (string.IsNullOrWhiteSpace((string)element.Attribute("id")))
                {
                    continue;
                }

                var troop = new TroopEntry(moduleId, element);
                _troops[troop.Id] = troop;
            }
        }
    }
}
