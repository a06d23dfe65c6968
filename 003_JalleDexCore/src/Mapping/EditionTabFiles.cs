using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Mapping
{
    /// <summary>
    /// The edition module's tabs: a list, <c>sbse_tabs\tabs.json</c>, naming each tab and the year
    /// it is from, and per tab a <c>sbse_tabs\&lt;id&gt;\japanese.xml</c> of troops, read as
    /// <see cref="TroopPackLoader.LoadCultureFile"/> reads a culture file and merged with the packs
    /// around them.
    /// </summary>
    public static class EditionTabFiles
    {
        /// <summary>The culture a tab's file holds.</summary>
        public const string Culture = "japanese";
        /// <summary>The file listing the edition's tabs, inside <see cref="Folder"/>.</summary>
        public const string ListFile = "tabs.json";
        /// <summary>The folder under the edition's module data that holds the list and one folder per tab.</summary>
        public const string Folder = "sbse_tabs";

        /// <summary>
        /// The edition's tabs in the order the list keeps them. Null with <paramref name="problem"/>
        /// set when the list cannot be read, is not a list, names a tab without an id that can be a
        /// folder or without a year, names a tab twice or names none.
        /// </summary>
        public static IReadOnlyList<EditionTab> ReadList(string path, out string problem)
        {
            object parsed;
            // Only these three failures become a problem. Anything else the parser throws reaches
            // the caller.
            try { parsed = TabListJson.Parse(File.ReadAllText(path)); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is FormatException)
            { problem = "its list of tabs, " + path + ", could not be read (" + error.Message + ")"; return null; }
            var entries = parsed as List<object>;
            if (entries == null) { problem = "its list of tabs, " + path + ", is not a list"; return null; }
            var tabs = new List<EditionTab>();
            foreach (var entry in entries)
            {
                var tab = entry as Dictionary<string, object>;
                object idObj, fromObj;
                string id = null;
                if (tab != null && tab.TryGetValue("id", out idObj) && idObj is string s) id = s;
                // A non-object entry leaves id null and stops here, so tab is never null below.
                // These rules keep Path.Combine(folder, id) one folder directly under the tabs
                // folder.
                if (id == null || string.IsNullOrWhiteSpace(id) || id != id.Trim() || id == "." || id == ".."
                    || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.IndexOfAny(new[] { '/', '\\' }) >= 0)
                { problem = "its list of tabs, " + path + ", names a tab without an id that can be a folder"; return null; }
                // The year must come out as a long within int range, so the cast below cannot
                // overflow.
                if (!(tab.TryGetValue("from", out fromObj) && fromObj is long fromLong) || fromLong < int.MinValue || fromLong > int.MaxValue)
                { problem = "its list of tabs, " + path + ", gives tab " + id + " no year it answers from"; return null; }
                // Ids differ by more than case, so "Oda" and "oda" cannot name two folders that
                // are one on a case-blind disk.
                if (tabs.Any(other => string.Equals(other.Id, id, StringComparison.OrdinalIgnoreCase)))
                { problem = "its list of tabs, " + path + ", names tab " + id + " twice"; return null; }
                tabs.Add(new EditionTab(id, (int)fromLong));
            }
            if (tabs.Count == 0) { problem = "its list of tabs, " + path + ", names none"; return null; }
            // Success leaves problem empty, not null.
            problem = string.Empty;
            return tabs;
        }

        /// <summary>The tabs in the order their rows merge: by year ascending, then in the list's order.</summary>
        public static IReadOnlyList<EditionTab> InLoadOrder(IReadOnlyList<EditionTab> listed) =>
            listed.Select((tab, order) => (tab, order)).OrderBy(t => t.tab.From).ThenBy(t => t.order).Select(t => t.tab).ToList();

        /// <summary>
        /// One troop pack per tab, in the given order, from its <c>japanese.xml</c> and pinned to the
        /// tab's year. A tab without a file is skipped unless <paramref name="everyTab"/>; with
        /// <paramref name="fillRegions"/> a troop's regional rows that an earlier tab had are filled
        /// from its class. Null with <paramref name="problem"/> set when a file fails to load, is for
        /// another culture or remaps it.
        /// </summary>
        public static IReadOnlyList<TroopPack> LoadPacks(string folder, IReadOnlyList<EditionTab> tabs, string packPrefix, out string problem, ICollection<Issue> said = null, bool everyTab = true, bool fillRegions = true)
        {
            var packs = new List<TroopPack>(tabs.Count);
            // Regional keys build up across tabs, so the order of tabs decides what is filled.
            var regional = new List<string>();
            foreach (var tab in tabs)
            {
                var path = Path.Combine(folder, tab.Id, Culture + ".xml");
                // With everyTab, a missing file still goes to the loader, and a null pack fails
                // the whole load.
                if (!everyTab && !File.Exists(path)) continue;
                var (packed, issues) = TroopPackLoader.LoadCultureFile(path, packPrefix + "/" + tab.Id);
                if (packed == null)
                { problem = "tab " + tab.Id + ": " + string.Join("; ", issues.Select(issue => issue.Message)); return null; }
                if (!string.Equals(packed.Id, Culture, StringComparison.OrdinalIgnoreCase))
                { problem = "tab " + tab.Id + "'s file is for culture '" + packed.Id + "', not '" + Culture + "'"; return null; }
                if (packed.RemapTo != null)
                { problem = "tab " + tab.Id + "'s file remaps " + Culture + " to '" + packed.RemapTo + "', which a tab never does"; return null; }
                // A file rejected above has none of its issues added to said.
                if (said != null) foreach (var issue in issues) said.Add(issue);
                var singles = fillRegions ? FillRegions(packed, regional) : packed;
                // The tab's year is cast to the era, so every row of this pack is pinned to that
                // year.
                packs.Add(new TroopPack(packPrefix + "/" + tab.Id, new Dictionary<string, TroopPackCulture>(StringComparer.OrdinalIgnoreCase) { [Culture] = singles }, (EquipmentEra)tab.From));
            }
            problem = string.Empty;
            return packs;
        }

        /// <summary>
        /// The edition's tabs, in load order, merged between <paramref name="before"/> and
        /// <paramref name="after"/>. Null with <paramref name="problem"/> set when the list or a
        /// tab's file fails to load.
        /// </summary>
        public static TroopPackSet AroundTabs(IEnumerable<TroopPack> before, string editionModuleData, IEnumerable<TroopPack> after, out IReadOnlyList<EditionTab> tabs, out string problem, ICollection<Issue> said = null)
        {
            // tabs stays null unless every pack loaded.
            tabs = null;
            var listed = ReadList(Path.Combine(editionModuleData, Folder, ListFile), out problem);
            if (listed == null) return null;
            var loaded = InLoadOrder(listed);
            // The folder name is the prefix, so pack ids read like "sbse_tabs/oda".
            var editionPacks = LoadPacks(Path.Combine(editionModuleData, Folder), loaded, Folder, out problem, said);
            if (editionPacks == null) return null;
            tabs = loaded;
            // Merge gets the before packs, then the tabs by year, then the after packs.
            return TroopPackSet.Merge(before.Concat(editionPacks).Concat(after).ToList());
        }

        /// <summary>
        /// Each tab's pack loaded on its own, a tab that fails reported in <paramref name="said"/>
        /// and left out; a folder holding xml files that no tab names is reported as unused.
        /// </summary>
        public static IReadOnlyList<TroopPack> LoadEditorPacks(string folder, IReadOnlyList<EditionTab> tabs, string packPrefix, ICollection<Issue> said)
        {
            if (said == null) throw new ArgumentNullException(nameof(said));
            var packs = new List<TroopPack>();
            // With no folder there are no packs and no warnings.
            if (!Directory.Exists(folder)) return packs;
            foreach (var tab in tabs)
            {
                IReadOnlyList<TroopPack> single; string problem;
                // A tab without a file is skipped silently here, and rows are not filled across
                // tabs.
                single = LoadPacks(folder, new[] { tab }, packPrefix, out problem, said, everyTab: false, fillRegions: false);
                if (single == null) { said.Add(new Issue(IssueSeverity.Error, 0, packPrefix + "/" + tab.Id + ": " + problem + ", so its rows are not used")); continue; }
                packs.AddRange(single);
            }
            // Ordinal order keeps the warnings in a stable sequence.
            foreach (var directory in Directory.GetDirectories(folder).OrderBy(path => path, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(directory);
                if (tabs.Any(tab => string.Equals(tab.Id, name, StringComparison.OrdinalIgnoreCase))) continue;
                // Only xml files directly in the folder count. A folder without them is not
                // reported.
                if (Directory.EnumerateFiles(directory, "*.xml").Any()) said.Add(new Issue(IssueSeverity.Warning, 0, packPrefix + "/" + name + ": the edition has no tab " + name + ", so its rows are not used"));
            }
            return packs;
        }

        /// <summary>The name a tab is shown by in the given language.</summary>
        public static string DisplayName(EditionTab tab, string language)
        {
            if (tab == null) throw new ArgumentNullException(nameof(tab));
            var text = BattleText.For(language); string year;
            // These ids must match exactly. Example: "SB_1600" from 1600 gets the prefixed name,
            // and "sb_1600" from 1601 shows just "1601".
            switch (tab.Id)
            {
                case "early_sengoku": return text.Literal("Early Sengoku");
                case "mid_sengoku": return text.Literal("Mid Sengoku");
                case "oda": return text.Literal("Oda Government");
                case "toyotomi": return text.Literal("Toyotomi Government");
                default: year = tab.From.ToString(CultureInfo.InvariantCulture); return string.Equals(tab.Id, "sb_" + year, StringComparison.OrdinalIgnoreCase) ? "ShōgunsBlade " + year : year;
            }
        }

        /// <summary>
        /// The culture with each regional row that an earlier tab had and this one lacks filled from
        /// its class's row; this culture's own regional keys are then added to
        /// <paramref name="regional"/>.
        /// </summary>
        private static TroopPackCulture FillRegions(TroopPackCulture culture, List<string> regional)
        {
            // Example: an earlier tab had "ashigaru@kanto" and this one has only "ashigaru", so
            // "ashigaru@kanto" gets this tab's "ashigaru" row.
            var completed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in culture.Troops) completed[pair.Key] = pair.Value;
            var stated = culture.StatedKeys.ToList();
            foreach (var key in regional)
            {
                // Every key in regional has '@' past its first character, so LastIndexOf never
                // returns -1 here.
                var basic = key.Substring(0, key.LastIndexOf('@'));
                if (culture.Troop(key) != null) continue;
                var fallback = culture.Troop(basic);
                if (fallback == null) continue;
                completed[key] = fallback;
                // A filled row is also stated, at most once whatever its case.
                if (!stated.Contains(key, StringComparer.OrdinalIgnoreCase)) stated.Add(key);
            }
            // This tab's own keys are added only after filling, so they fill later tabs, never
            // this one. A key starting with '@' is not regional.
            foreach (var key in culture.Troops.Keys) if (key.IndexOf('@') > 0 && !regional.Contains(key, StringComparer.OrdinalIgnoreCase)) regional.Add(key);
            return new TroopPackCulture(culture.Id, completed, culture.Champions, culture.BannerOverrides, culture.KingsGuard, stated, culture.RemapTo);
        }
    }
}
