using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Core.Editor
{
    /// <summary>
    /// The editor's own modules: their manifest, whether one is installed, and the exchange that opens the
    /// game on the editor's tab.
    /// </summary>
    public static class EditorModule
    {
        public const string TroopsFolder = "custom_troops";
        public const string TroopsFile = "custom_troops.xml";
        public const string TabsFolder = "sbse_custom_tabs";

        /// <summary>
        /// The module ids a module needs, one a line; <see cref="MissingNeeds"/> names those not loaded.
        /// </summary>
        public const string NeedsFile = "needs.txt";

        /// <summary>
        /// The CK3 cultures, one a line, tab-separated: the id, the base culture, and the heritage where
        /// there is one.
        /// </summary>
        public const string Ck3CulturesFile = "ck3-cultures.txt";

        /// <summary>
        /// Which pack a module's own content loads under: <c>custom</c> or <c>official</c>.
        /// </summary>
        public const string CulturePackFile = "culture-pack.txt";

        const string OfficialPack = "official";
        const string CustomPack = "custom";

        /// <summary>
        /// The manifest of a book's module.
        /// </summary>
        public static string Manifest(EditorBook book)
        {
            string[] lines =
            {
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
                "<Module>",
                $"  <Name value=\"{book.DisplayName}\" />",
                $"  <Id value=\"{book.ModuleId}\" />",
                "  <Version value=\"v1.5.7\" />",
                "  <SingleplayerModule value=\"true\" />",
                "  <MultiplayerModule value=\"false\" />",
                "  <DependedModules>",
            };
            // Joined with CRLF; the trailing empty string ends the file with a line ending.
            // KeepManifestCurrent compares files against this text, so any change here rewrites
            // installed manifests.
            return string.Join("\r\n", lines
                    .Concat(book.DependsOn.Select(id =>
                        "    <DependedModule Id=\"" + id + "\" DependentVersion=\""
                        + "v1.5.7" + "\" Optional=\"false\" />"))
                    .Concat(new[]
                    {
                        "  </DependedModules>",
                        "  <SubModules />",
                        "  <Xmls>",
                        "    <XmlNode>",
                        $"      <XmlName id=\"NPCCharacters\" path=\"{TroopsFolder}\" />",
                        "      <IncludedGameTypes>",
                        "        <GameType value=\"CustomGame\" />",
                        "      </IncludedGameTypes>",
                        "    </XmlNode>",
                        "  </Xmls>",
                        "</Module>",
                        string.Empty,
                    }));
        }

        /// <summary>A book's folder beside the game: the folder name is its own module's.</summary>
        public static string Folder(string bannerlordRoot, EditorBook book)
        {
            return Path.Combine(bannerlordRoot, "Modules", book.ModuleId);
        }

        /// <summary>
        /// The installed books that load with the given add-ons, by module id.
        /// </summary>
        public static IReadOnlyList<string> ToLoad(string bannerlordRoot, IEnumerable<string> addOns)
        {
            // addOns is read once into a list, because LoadsWith runs once per book. Null means no
            // add-ons.
            var has = addOns == null ? new List<string>() : addOns.ToList();
            return EditorBook.All
                .Where(book => book.LoadsWith(has)
                    && IsInstalled(book, Folder(bannerlordRoot, book)))
                .Select(book => book.ModuleId)
                .ToList();
        }

        /// <summary>
        /// The installed books offered with the given add-ons that use content of their own, by module id.
        /// </summary>
        public static IReadOnlyList<string> InUse(string bannerlordRoot, IEnumerable<string> addOns)
        {
            var has = addOns == null ? new List<string>() : addOns.ToList();
            return EditorBook.All
                .Where(book => book.OfferedWith(has)
                    && IsInstalled(book, Folder(bannerlordRoot, book))
                    && UsesCustom(Folder(bannerlordRoot, book)))
                .Select(book => book.ModuleId)
                .ToList();
        }

        /// <summary>Whether a module holds content of its own: culture or tab XML files.</summary>
        public static bool CustomExists(string moduleDirectory)
        {
            try
            {
                // Either folder counts if it holds any .xml at any depth. An IO or access failure
                // counts as no content.
                return new[] { CultureRoot(moduleDirectory), TabsRoot(moduleDirectory) }.Any(
                    folder => Directory.Exists(folder)
                        && Directory.EnumerateFiles(folder, "*.xml", SearchOption.AllDirectories).Any());
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Whether a module has content of its own and the pack chosen in <c>culture-pack.txt</c> is not the
        /// official one.
        /// </summary>
        public static bool UsesCustom(string moduleDirectory)
        {
            if (!CustomExists(moduleDirectory))
            {
                return false;
            }

            try
            {
                string chosen = Path.Combine(moduleDirectory, CulturePackFile);
                // A missing pack file means custom. The check trims and ignores case, so only
                // "official" selects the official pack; any other text counts as custom. A failed
                // read counts as not custom.
                return !File.Exists(chosen)
                    || !string.Equals(File.ReadAllText(chosen).Trim(), OfficialPack,
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>The player's choice of which pack to load it under.</summary>
        public static void ChoosePack(string moduleDirectory, bool custom)
        {
            AtomicFile.WriteAllText(Path.Combine(moduleDirectory, CulturePackFile),
                custom ? CustomPack : OfficialPack);
        }

        /// <summary>The ModuleData folder of a module in a folder.</summary>
        public static string ModuleData(string moduleDirectory)
        {
            return Path.Combine(moduleDirectory, "ModuleData");
        }

        /// <summary>The culture folder of a module in a folder, <c>ModuleData/cultures</c>.</summary>
        public static string CultureRoot(string moduleDirectory)
        {
            return Path.Combine(ModuleData(moduleDirectory), "cultures");
        }

        /// <summary>A tab's content folder referenced by a module in a folder, <c>ModuleData/sbse_custom_tabs</c>.</summary>
        public static string TabsRoot(string moduleDirectory)
        {
            return Path.Combine(ModuleData(moduleDirectory), TabsFolder);
        }

        /// <summary>
        /// Whether the folder holds the book's module, by its manifest's id; a manifest that cannot be read
        /// counts as none.
        /// </summary>
        public static bool IsInstalled(EditorBook book, string moduleDirectory)
        {
            string manifest = Path.Combine(moduleDirectory, "SubModule.xml");
            if (!File.Exists(manifest))
            {
                return false;
            }

            try
            {
                // The Id value must equal ModuleId exactly, case included. A manifest with no Id
                // element counts as not installed.
                return (string)ReadXml(manifest).Root?.Element("Id")?.Attribute("value") == book.ModuleId;
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException
                || failure is XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a book's module folders under the given folder and writes its manifest.
        /// </summary>
        public static void Install(EditorBook book, string moduleDirectory)
        {
            Directory.CreateDirectory(Path.Combine(ModuleData(moduleDirectory), TroopsFolder));
            // The troops folder is always made. Books dated by tabs get the tabs folder, the
            // others the culture folder.
            Directory.CreateDirectory(book.DatedByTabs ? TabsRoot(moduleDirectory) : CultureRoot(moduleDirectory));
            AtomicFile.WriteAllText(Path.Combine(moduleDirectory, "SubModule.xml"), Manifest(book));
        }

        /// <summary>
        /// Rewrites an installed book's manifest when it no longer matches the build's; <c>true</c> when it
        /// was written.
        /// </summary>
        public static bool KeepManifestCurrent(EditorBook book, string moduleDirectory)
        {
            // A folder that is not this book's module is never written to.
            if (!IsInstalled(book, moduleDirectory))
            {
                return false;
            }

            string path = Path.Combine(moduleDirectory, "SubModule.xml");
            string want = Manifest(book);
            // This read is not guarded, so an IO failure here reaches the caller.
            if (GameVersionLabels.SameButForGame(File.ReadAllText(path), want))
            {
                return false;
            }

            AtomicFile.WriteAllText(path, want);
            return true;
        }

        /// <summary>
        /// Writes the CK3 cultures file, see <see cref="Ck3CulturesFile"/>, only when its text has changed.
        /// </summary>
        public static void WriteCk3Cultures(string moduleDirectory,
            IEnumerable<KeyValuePair<string, string>> baseCultureByKey,
            IReadOnlyDictionary<string, string> heritageByKey = null)
        {
            // Sorting ignoring case keeps the text stable for the same mapping, so an unchanged
            // mapping skips the write. Blank heritage is left out. Example: key "a", base "b",
            // heritage " c " gives "a\tb\tc\r\n".
            string text = string.Concat(baseCultureByKey
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => pair.Key + "\t" + pair.Value
                    + (heritageByKey != null && heritageByKey.TryGetValue(pair.Key, out string heritage)
                       && !string.IsNullOrWhiteSpace(heritage) ? "\t" + heritage.Trim() : string.Empty)
                    + "\r\n"));
            string path = Path.Combine(moduleDirectory, Ck3CulturesFile);
            if (!File.Exists(path) || !string.Equals(File.ReadAllText(path), text, StringComparison.Ordinal))
            {
                AtomicFile.WriteAllText(path, text);
            }
        }

        /// <summary>
        /// The base culture by CK3 culture id; empty where there is no such file.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ReadCk3Cultures(string moduleDirectory)
        {
            return ReadCk3Column(moduleDirectory, 1);
        }

        /// <summary>
        /// The heritage by CK3 culture id, for the cultures that have one.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ReadCk3Heritages(string moduleDirectory)
        {
            // A line with only two columns has no heritage.
            return ReadCk3Column(moduleDirectory, 2);
        }

        static IReadOnlyDictionary<string, string> ReadCk3Column(string moduleDirectory, int column)
        {
            var cultures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(moduleDirectory, Ck3CulturesFile);
            try
            {
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] fields = line.Split(new[] { '\t' });
                        // Lines without exactly two or three fields, or with a blank id, are
                        // skipped. Asking for column 2 on a two-field line is skipped as well.
                        if (fields.Length != 2 && fields.Length != 3
                            || fields[0].Trim().Length == 0 || column >= fields.Length)
                        {
                            continue;
                        }

                        // The base culture is kept even when blank, but heritage only when not
                        // blank. A later line with the same id, ignoring case, wins.
                        if (column == 1 || fields[column].Trim().Length > 0)
                        {
                            cultures[fields[0].Trim()] = fields[column].Trim();
                        }
                    }
                }
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
            {
                // A read that failed yields nothing.
                cultures.Clear();
            }

            return cultures;
        }

        /// <summary>How many NPCs the troop files of a module hold.</summary>
        public static int AppliedTroops(string moduleDirectory)
        {
            string folder = Path.Combine(ModuleData(moduleDirectory), TroopsFolder);
            if (!Directory.Exists(folder))
            {
                return 0;
            }

            int applied = 0;
            // Only top-level .xml files are counted, and only NPCCharacter children of the root.
            // An unreadable file adds nothing while the others still count.
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    applied += ReadXml(file).Root?.Elements("NPCCharacter").Count() ?? 0;
                }
                catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException
                    || failure is XmlException)
                {
                }
            }

            return applied;
        }

        /// <summary>
        /// The module ids a module needs, one a line; empty where there is no such file.
        /// </summary>
        public static IReadOnlyList<string> ReadNeeds(string moduleDirectory)
        {
            string path = Path.Combine(moduleDirectory, NeedsFile);
            if (!File.Exists(path))
            {
                return new string[0];
            }

            try
            {
                // Ids are trimmed and blank lines dropped.
                return File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
            {
                return new string[0];
            }
        }

        /// <summary>The needs not among the loaded modules, bar those that only re-value others.</summary>
        public static IReadOnlyList<string> MissingNeeds(string moduleDirectory, IEnumerable<string> loaded)
        {
            // loaded must not be null; the HashSet constructor throws on a null collection.
            var have = new HashSet<string>(loaded, StringComparer.OrdinalIgnoreCase);
            return ReadNeeds(moduleDirectory)
                .Where(id => !have.Contains(id) && !BannerlordModuleFolder.OnlyReValuesOthers(id)).ToList();
        }

        /// <summary>
        /// Asks the game to open on the editor's tab, stamped with the time of asking.
        /// </summary>
        public static void WriteOpenRequest(EditorBook book, string exchangeDirectory, DateTime utcNow)
        {
            // The stamp is UTC ticks in invariant digits. TakeOpenRequest reads it back as UTC, so
            // utcNow must be UTC.
            AtomicFile.WriteAllText(Path.Combine(exchangeDirectory, book.OpenRequestFile),
                utcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Whether there is a request the game has yet to look at.</summary>
        public static bool OpenRequestWaiting(EditorBook book, string exchangeDirectory)
        {
            return File.Exists(Path.Combine(exchangeDirectory, book.OpenRequestFile));
        }

        /// <summary>
        /// Takes the request, deleting its file: <c>true</c> where it was written no later than now and no
        /// longer ago than <see cref="OpenRequestLife"/>.
        /// </summary>
        public static bool TakeOpenRequest(EditorBook book, string exchangeDirectory, DateTime utcNow)
        {
            string path = Path.Combine(exchangeDirectory, book.OpenRequestFile);
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                string written = File.ReadAllText(path);
                // The file is deleted before its stamp is judged, so a stale or malformed request
                // is dropped rather than tried again. A failed read leaves it in place.
                File.Delete(path);
                long ticks;
                // Both tick bounds are checked before the DateTime is built, keeping its ticks in
                // range so it cannot throw. A stamp five minutes old is taken; one eleven minutes
                // old, or later than now, is not.
                return long.TryParse(written.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                    && ticks > 0 && ticks <= utcNow.Ticks
                    && utcNow - new DateTime(ticks, DateTimeKind.Utc) <= OpenRequestLife;
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
            {
                return false;
            }
        }

        static readonly TimeSpan OpenRequestLife = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Reads an XML document with DTDs prohibited and no resolver.
        /// </summary>
        internal static XDocument ReadXml(string path)
        {
            // 64L << 20 is 67,108,864 characters. A larger document throws XmlException, which
            // IsInstalled and AppliedTroops catch.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 64L << 20,
            };
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                return XDocument.Load(reader);
            }
        }

        /// <summary>Serialises a document with no byte-order mark and CRLF line endings.</summary>
        internal static string WriteXml(XDocument document)
        {
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace,
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = true,
            };
            // The declaration is written by hand because a writer over a StringBuilder would
            // declare utf-16.
            var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
            using (XmlWriter writer = XmlWriter.Create(text, settings))
            {
                document.Save(writer);
            }

            return text.Append("\r\n").ToString();
        }
    }
}
