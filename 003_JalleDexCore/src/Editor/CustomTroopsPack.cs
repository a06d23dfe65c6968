using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Core.Mapping;

namespace JalleDex.Core.Editor;

/// <summary>
/// Everything the player customised, by its meaning rather than its file. The NPCCharacter rows
/// in <c>custom_troops.xml</c>, and the culture XML by year and culture, whether a single
/// <c>&lt;CultureXML&gt;</c> or the split <c>era_&lt;year&gt;/&lt;culture&gt;.xml</c> layout.
/// <see cref="Needs"/> is the set of mods the player's values require, and <see cref="Purge"/>
/// drops whatever no longer names a troop, so that a culture whose last customisation was deleted
/// stops <em>requiring</em> a mod its own troops never use.
/// </summary>
public sealed class CustomTroopsPack
{
    /// <summary>
    /// The \b means "remade from x" does not match. The capture runs to the next whitespace.
    /// </summary>
    static readonly Regex MadeFrom = new(@"\bmade from (\S+)", RegexOptions.Compiled);

    public CustomTroopsPack(IReadOnlyList<EditionTab>? tabs = null) => Tabs = tabs;

    /// <summary>The edition's tabs, when the player's values live in <c>ModuleData/sbse_custom_tabs</c>.</summary>
    public IReadOnlyList<EditionTab>? Tabs { get; }

    /// <summary>The tab an era's values live in, under a layout without culture files.</summary>
    public EditionTab? TabOf(int year) => Tabs?.LastOrDefault(tab => tab.From == year);

    /// <summary>
    /// Ordinal ordering keeps custom_troops.xml in a stable id order.
    /// </summary>
    public SortedDictionary<string, XElement> Troops { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<int, SortedDictionary<string, CustomCulture>> Years { get; } = new();

    public static bool IsCustomId(string? id) => id != null && EditorBook.All.Any(book => IsCustomId(book, id));
    /// <summary>
    /// The prefix must be followed by an underscore and is compared case-insensitively. For a
    /// prefix "KB", "kb_x" counts and "kbx" does not.
    /// </summary>
    public static bool IsCustomId(EditorBook book, string? id) => id != null && id.StartsWith(book.TroopPrefix + "_", StringComparison.OrdinalIgnoreCase);

    public static string NewId(EditorBook book, string scope, int year, string row, string origin)
    {
        // Empty parts are skipped so no doubled underscore appears. For a prefix "KB", scope
        // "army", year 1200, row "inf" and origin "ashigaru_veldavex", the id is
        // "kb_army_1200_inf_ashigaru".
        string[] parts = [book.TroopPrefix, scope, year.ToString(CultureInfo.InvariantCulture), row, Stem(origin)];
        return Clean(string.Join("_", parts.Where(part => !string.IsNullOrEmpty(part))));
    }

    /// <summary>
    /// The troop a custom troop is made of, as its "made from" remark names it; a troop without
    /// such a remark names itself.
    /// </summary>
    public string OriginOf(string id)
    {
        if (Troops.TryGetValue(id, out XElement? element))
        {
            // The first comment that matches wins.
            foreach (XComment comment in element.Nodes().OfType<XComment>())
            {
                Match match = MadeFrom.Match(comment.Value);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
        }
        return id;
    }

    public CustomCulture Culture(int year, string culture)
    {
        if (!Years.TryGetValue(year, out SortedDictionary<string, CustomCulture>? cultures))
        {
            // Cultures in a year are matched case-insensitively.
            cultures = new SortedDictionary<string, CustomCulture>(StringComparer.OrdinalIgnoreCase);
            Years[year] = cultures;
        }
        if (!cultures.TryGetValue(culture, out CustomCulture? rows))
        {
            rows = new CustomCulture();
            cultures[culture] = rows;
        }
        return rows;
    }

    public CustomCulture? FindCulture(int year, string culture) =>
        Years.TryGetValue(year, out SortedDictionary<string, CustomCulture>? cultures) && cultures.TryGetValue(culture, out CustomCulture? rows) ? rows : null;

    /// <summary>
    /// The player's culture rows, as packs, one per year. The troops within are filled
    /// separately, from custom_troops.xml.
    /// </summary>
    public IReadOnlyList<TroopPack> ToPacks(string? module = null) =>
        Years.Where(year => year.Value.Count > 0).Select(year => new TroopPack(
            // An era no tab answers for is named by its number.
            "custom_" + (TabOf(year.Key)?.Id ?? year.Key.ToString(CultureInfo.InvariantCulture)),
            year.Value.ToDictionary(pair => pair.Key, pair => pair.Value.ToPackCulture(pair.Key), StringComparer.OrdinalIgnoreCase),
            (EquipmentEra)year.Key,
            Tabs == null,
            module)).ToList();

    /// <summary>
    /// Every troop the culture files name, in order: the join between this pack and
    /// <c>custom_troops.xml</c>, checked by <see cref="Problems"/> and written by
    /// <see cref="Files"/>.
    /// </summary>
    public IEnumerable<string> NamedTroops() => Years.Values.SelectMany(cultures => cultures.Values).SelectMany(rows =>
        rows.Troops.Values.Concat(rows.Champions?.Select(tier => tier.TroopId) ?? Enumerable.Empty<string>())
            .Concat(rows.Guards?.Select(tier => tier.TroopId) ?? Enumerable.Empty<string>()));

    /// <summary>
    /// Takes in another player's customisation, over the player's own: its troops where both
    /// exist, its culture rows wherever they name something, instead of this pack's; a troop or
    /// a row the other has none of is kept in its place.
    /// </summary>
    public void Merge(CustomTroopsPack other)
    {
        foreach (KeyValuePair<string, XElement> troop in other.Troops)
        {
            // Troops are copied so that later edits to either pack do not reach the other.
            Troops[troop.Key] = new XElement(troop.Value);
        }
        foreach (KeyValuePair<int, SortedDictionary<string, CustomCulture>> year in other.Years)
        {
            foreach (KeyValuePair<string, CustomCulture> culture in year.Value)
            {
                CustomCulture rows = Culture(year.Key, culture.Key);
                foreach (KeyValuePair<string, string> troop in culture.Value.Troops)
                {
                    rows.Troops[troop.Key] = troop.Value;
                }
                // A null list in the other pack keeps this pack's. A non-null list replaces it
                // even when empty, and is copied.
                rows.Champions = culture.Value.Champions?.ToList() ?? rows.Champions;
                rows.Guards = culture.Value.Guards?.ToList() ?? rows.Guards;
                // Only a non-null remap replaces this pack's.
                rows.RemapTo = culture.Value.RemapTo ?? rows.RemapTo;
            }
        }
    }

    /// <summary>
    /// Drops what no longer names a troop, and says which troops it dropped: empty cultures,
    /// years left without cultures, and troops no culture names.
    /// </summary>
    public IReadOnlyList<string> Purge()
    {
        foreach (SortedDictionary<string, CustomCulture> cultures in Years.Values)
        {
            // The keys are listed first, because removing from a SortedDictionary while
            // enumerating it throws.
            foreach (string culture in cultures.Where(pair => pair.Value.IsEmpty).Select(pair => pair.Key).ToList())
            {
                cultures.Remove(culture);
            }
        }
        foreach (int year in Years.Where(pair => pair.Value.Count == 0).Select(pair => pair.Key).ToList())
        {
            Years.Remove(year);
        }
        // Names are gathered only after empty cultures and years are gone, so a troop named only
        // by a dropped culture is dropped too.
        var named = new HashSet<string>(NamedTroops(), StringComparer.OrdinalIgnoreCase);
        List<string> dropped = Troops.Keys.Where(id => !named.Contains(id)).ToList();
        foreach (string id in dropped)
        {
            Troops.Remove(id);
        }
        return dropped;
    }

    /// <summary>
    /// What the player has asked for that bannerlord will not carry: an item of no item XML, and
    /// a culture that names a troop given none. <paramref name="touched"/>, when given, keeps it
    /// to what was added or changed this session.
    /// </summary>
    public IReadOnlyList<string> Problems(
        Func<string, bool> itemExists,
        Func<string, bool> troopExists,
        ISet<string>? touched = null)
    {
        var problems = new List<string>();
        foreach (KeyValuePair<string, XElement> pair in Troops.Where(pair => touched == null || touched.Contains(pair.Key)))
        {
            foreach (string id in pair.Value.Descendants("equipment").Attributes("id").Select(id => id.Value))
            {
                string item = id.StartsWith("Item.", StringComparison.Ordinal) ? id.Substring("Item.".Length) : id;
                // Each missing item is reported once. An "Item." prefix is stripped first, so
                // "Item.bow" and "bow" are the same item.
                if (!itemExists(item) && !problems.Contains("item " + item))
                {
                    problems.Add("item " + item);
                }
            }
        }
        // Troop names are deduplicated case-insensitively before checking.
        foreach (string id in NamedTroops().Distinct(StringComparer.OrdinalIgnoreCase).Where(id => touched == null || touched.Contains(id)))
        {
            // A named troop counts as present if this pack defines it or any troop XML does.
            if (!Troops.ContainsKey(id) && !troopExists(id))
            {
                problems.Add("troop " + id);
            }
        }
        return problems;
    }

    /// <summary>
    /// The troops that cannot take the field, in id order: a custom troop with the items it asks
    /// for that do not exist, and a troop a culture names that neither this pack nor any troop XML
    /// defines.
    /// </summary>
    public IReadOnlyList<SittingOutTroop> SittingOut(Func<string, bool> itemExists, Func<string, bool> troopExists)
    {
        var outcome = new List<SittingOutTroop>();
        // Defined and named troops are joined, each once, in ordinal id order.
        foreach (string id in Troops.Keys.Concat(NamedTroops()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.Ordinal))
        {
            if (Troops.TryGetValue(id, out XElement? troop))
            {
                List<string> missing = troop.Descendants("equipment").Attributes("id")
                    .Select(item => Bare(item.Value))
                    .Where(item => item.Length > 0 && !itemExists(item))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (missing.Count > 0)
                {
                    // When the name is missing or is only a string token, the id stands in.
                    outcome.Add(new SittingOutTroop(id, NameOf(troop) is { Length: > 0 } name ? name : id, missing));
                }
            }
            else if (!troopExists(id))
            {
                outcome.Add(new SittingOutTroop(id, id, Array.Empty<string>()));
            }
        }
        return outcome;
    }

    static string Bare(string item) => item.StartsWith("Item.", StringComparison.Ordinal) ? item.Substring("Item.".Length) : item;

    /// <summary>A custom troop's name, its XML's <c>{=...}</c> string token stripped off.</summary>
    static string? NameOf(XElement troop)
    {
        string? name = (string?)troop.Attribute("name");
        // Only a leading token is removed: "{=x}Samurai" gives "Samurai".
        return name == null || name.Length == 0 ? null : Regex.Replace(name, @"^\{=[^}]*\}", string.Empty).Trim();
    }

    /// <summary>The mods this install's values require, what their installs are checked for.</summary>
    public IReadOnlyList<string> Needs(EditorBook book, Func<string, string?> itemOwner, Func<string, string?> troopOwner)
    {
        var needs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string item in Troops.Values.SelectMany(troop => troop.Descendants("equipment").Attributes("id")).Select(id => id.Value))
        {
            string? owner = itemOwner(item.StartsWith("Item.", StringComparison.Ordinal) ? item.Substring("Item.".Length) : item);
            if (!string.IsNullOrEmpty(owner))
            {
                needs.Add(owner!);
            }
        }
        // Troops this pack defines are skipped; their items were counted above.
        foreach (string id in NamedTroops().Where(id => !Troops.ContainsKey(id)))
        {
            string? owner = troopOwner(id);
            if (!string.IsNullOrEmpty(owner))
            {
                needs.Add(owner!);
            }
        }
        // The set ignores case, so these removals do as well.
        needs.Remove("JalleDex");
        needs.Remove(book.ModuleId);
        // A module that only re-values other mods' values is not listed.
        needs.RemoveWhere(BannerlordModuleFolder.OnlyReValuesOthers);
        return needs.ToList();
    }

    public static CustomTroopsPack Load(string moduleDirectory, ICollection<Issue>? issues = null, IReadOnlyList<EditionTab>? tabs = null)
    {
        var pack = new CustomTroopsPack(tabs);
        string data = Path.Combine(EditorModule.ModuleData(moduleDirectory), "custom_troops");
        if (Directory.Exists(data))
        {
            foreach (string file in Directory.GetFiles(data, "*.xml", SearchOption.TopDirectoryOnly).OrderBy(path => path, StringComparer.Ordinal))
            {
                try
                {
                    XDocument document = EditorModule.ReadXml(file);
                    foreach (XElement troop in document.Root?.Elements("NPCCharacter") ?? Enumerable.Empty<XElement>())
                    {
                        string? id = (string?)troop.Attribute("id");
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            // Each troop is copied out of its loaded document. A later file with
                            // the same id replaces an earlier one, since files are read in ordinal
                            // order.
                            pack.Troops[id!] = new XElement(troop);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
                {
                    // An unreadable file is reported and skipped, and the other files are still
                    // read.
                    issues?.Add(new Issue(IssueSeverity.Error, 0, Path.GetFileName(file) + " could not be read: " + ex.Message));
                }
            }
        }
        if (tabs != null)
        {
            // The player's values are held with the editions they belong to.
            foreach (TroopPack pack2 in EditionTabFiles.LoadEditorPacks(
                EditorModule.TabsRoot(moduleDirectory), tabs, "sbse_custom_tabs", issues ?? new List<Issue>()))
            {
                // Years is keyed by the era FromYear returns, not by the pack's own year.
                int era = EquipmentEras.FromYear(pack2.From);
                foreach (KeyValuePair<string, TroopPackCulture> culture in pack2.Cultures)
                {
                    CustomCulture rows = pack.Culture(era, culture.Key);
                    foreach (KeyValuePair<string, string> troop in culture.Value.Troops)
                    {
                        rows.Troops[troop.Key] = troop.Value;
                    }
                    // The tab layout keeps earlier champions and guards when a tab has none,
                    // unlike the folder layout below.
                    rows.Champions = culture.Value.Champions.Count > 0 ? culture.Value.Champions.ToList() : rows.Champions;
                    rows.Guards = culture.Value.KingsGuard.Count > 0 ? culture.Value.KingsGuard.ToList() : rows.Guards;
                }
            }
            // With tabs, the culture folders are never read.
            return pack;
        }
        // Otherwise every folder under the culture root is read as a pack of its own.
        string root = EditorModule.CultureRoot(moduleDirectory);
        if (Directory.Exists(root))
        {
            foreach (string folder in Directory.GetDirectories(root).OrderBy(path => path, StringComparer.Ordinal))
            {
                (TroopPack? file, IReadOnlyList<Issue> problems) = TroopPackLoader.LoadPack(folder);
                if (issues != null)
                {
                    foreach (Issue problem in problems)
                    {
                        issues.Add(problem);
                    }
                }
                if (file != null)
                {
                    int era = EquipmentEras.FromYear(file.From);
                    foreach (KeyValuePair<string, TroopPackCulture> culture in file.Cultures)
                    {
                        CustomCulture rows = pack.Culture(era, culture.Key);
                        foreach (KeyValuePair<string, string> troop in culture.Value.Troops)
                        {
                            rows.Troops[troop.Key] = troop.Value;
                        }
                        // The folder layout sets an empty champion or guard list to null and
                        // always overwrites RemapTo, even with null. When two folders fall into
                        // the same era, the later folder in ordinal order decides these, while
                        // troop rows accumulate.
                        rows.Champions = culture.Value.Champions.Count > 0 ? culture.Value.Champions.ToList() : null;
                        rows.Guards = culture.Value.KingsGuard.Count > 0 ? culture.Value.KingsGuard.ToList() : null;
                        rows.RemapTo = culture.Value.RemapTo;
                    }
                }
            }
        }
        return pack;
    }

    /// <summary>The files the pack is written as, by their path relative to the module.</summary>
    public IReadOnlyDictionary<string, string> Files(IEnumerable<string> needs)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Troops holds parentless elements; adding them directly would make them children of the
        // written document, so copies are written. This file is always written, with an empty
        // NPCCharacters root when the pack has no troops.
        files[Relative("ModuleData", "custom_troops", "custom_troops.xml")] = EditorModule.WriteXml(new XDocument(new XElement(
            "NPCCharacters",
            Troops.Values.Select(troop => new XElement(troop)))));
        foreach (KeyValuePair<int, SortedDictionary<string, CustomCulture>> year in Years)
        {
            // Empty cultures get no entry here, so Save deletes their old files.
            foreach (KeyValuePair<string, CustomCulture> culture in year.Value.Where(pair => !pair.Value.IsEmpty))
            {
                files[RowsFile(year.Key, culture.Key, culture.Value)] = EditorModule.WriteXml(culture.Value.ToXml(culture.Key));
            }
        }
        // The list ends in CRLF, so no needs still writes a single line break.
        files["needs.txt"] = string.Join("\r\n", needs) + "\r\n";
        return files;
    }

    /// <summary>Where a culture's rows are kept, under each of the two layouts the installation writes.</summary>
    string RowsFile(int year, string culture, CustomCulture rows)
    {
        if (Tabs == null)
        {
            // The culture is cleaned for the file name: "Old Vlandia" in era 2 becomes
            // era_2/old_vlandia.xml.
            return Relative("ModuleData", "cultures", "era_" + year.ToString(CultureInfo.InvariantCulture), Clean(culture) + ".xml");
        }
        // Under the tab layout only a culture named japanese, without a remap, can be written.
        // Anything else throws rather than being placed in a tab's file.
        EditionTab tab = TabOf(year) ?? throw new InvalidOperationException("no tab of the edition answers from " + year);
        if (!string.Equals(culture, "japanese", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("a tab's rows are japanese's, not '" + culture + "''s");
        }
        if (!string.IsNullOrEmpty(rows.RemapTo))
        {
            throw new InvalidOperationException("a tab's rows never remap");
        }
        return Relative("ModuleData", "sbse_custom_tabs", tab.Id, "japanese.xml");
    }

    /// <summary>
    /// Writes the files, and removes from the folders what it no longer names, so that emptying a
    /// culture's rows deletes the file rather than leaving it behind.
    /// </summary>
    public void Save(string moduleDirectory, IEnumerable<string> needs)
    {
        // Every file's text is built before anything is written. A throw from RowsFile therefore
        // leaves the disk untouched.
        IReadOnlyDictionary<string, string> files = Files(needs);
        string[] roots = [EditorModule.CultureRoot(moduleDirectory), EditorModule.TabsRoot(moduleDirectory)];
        bool owned(string relative) => roots.Any(root =>
            Path.Combine(moduleDirectory, relative).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        // The files outside the culture and tab folders first, then those inside, each in name order.
        foreach (KeyValuePair<string, string> file in files.OrderBy(pair => owned(pair.Key) ? 1 : 0)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            AtomicFile.WriteAllText(Path.Combine(moduleDirectory, file.Key), file.Value);
        }
        foreach (string root in roots.Where(Directory.Exists))
        {
            // Both the culture root and the tab root are swept, whichever layout is in use. Any
            // .xml under either that Files did not name is deleted, including files of the other
            // layout.
            foreach (string file in Directory.GetFiles(root, "*.xml", SearchOption.AllDirectories))
            {
                // The module path is trimmed of trailing separators so that the +1 skips exactly
                // one separator. The result has to match the keys Files builds with Path.Combine,
                // compared case-insensitively. Otherwise a file just written would be deleted.
                string relative = file.Substring(moduleDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1);
                if (!files.ContainsKey(relative))
                {
                    File.Delete(file);
                }
            }
            // And a folder left empty, once its culture files are all gone.
            foreach (string folder in Directory.GetDirectories(root))
            {
                // Directory.Delete without recursion, and only when nothing is left inside.
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
        }
    }

    /// <summary>Joins path segments, with the separator the file was written with.</summary>
    static string Relative(params string[] parts) => Path.Combine(parts);

    /// <summary>The troop id without its <c>_veldavex</c> suffix, where it has one.</summary>
    static string Stem(string id) => id.EndsWith("_veldavex", StringComparison.OrdinalIgnoreCase) ? id.Substring(0, id.Length - "_veldavex".Length) : id;

    /// <summary>Lower-cases the text and turns every character but letters, digits, underscores and hyphens into an underscore, for use in an id or a file name.</summary>
    static string Clean(string text) => new(text.ToLowerInvariant().Select(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' ? c : '_').ToArray());
}
