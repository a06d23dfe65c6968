/*
 * Loads the edition's roster file, checks it against a fixed schema and turns it into the
 * edition's troops and data files. Periods reads roster.json and passes the parsed object to Read,
 * which checks it in passes: tabs, regions, rows, troops, clan replacements, then each tab's
 * answers, trait sets and sashimono. Read returns a ShogunateEditionRosterData that also lists
 * every item not carrying the game prefix. Build takes that data with the item elements and makes
 * troop elements, tiered armour copies, one XML document per tab and several JSON files. Build
 * casts values without checking them, so it relies on Read having run first; every refusal is a
 * ShogunsBladeBuildException made by Refuse.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// The Shogunate edition's roster as the builder reads it (pinned by schema_version): the year tabs,
/// the region table, the rows answering CK3's men-at-arms keys with ShōgunsBlade's troops, the
/// edition's own troops (champions, guards and clans' troops among them), the trait sets and the
/// sashimono; and the edition's troops and files built from it.
/// </summary>
public static class ShogunateEditionRoster
{
    /// <summary>
    /// Build passes this profile to ArmourTierPolicy.ChampionTier both for champion troops and for
    /// the trait sets at each rung, so a rung gets the same armour tier in both places.
    /// </summary>
    internal const string ChampionProfile = "era_1380";

    /// <summary>
    /// Read accepts only a roster whose schema_version equals 3, the same value as this constant.
    /// </summary>
    public const long SchemaVersion = 3L;

    /// <summary>The CK3 men-at-arms keys this edition answers.</summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "levy", "light_footmen", "bowmen", "crossbowmen", "handgunners",
        "armored_footmen", "armored_horsemen", "house_guard",
        "pikemen_militia", "onager", "mangonel", "trebuchet", "bombard",
    ];

    /// <summary>The four champion rungs, by minimum prowess.</summary>
    public static readonly IReadOnlyList<long> ChampionRungs = [0, 8, 16, 25];

    /// <summary>The guard levels, 1 to 10.</summary>
    public static readonly IReadOnlyList<long> GuardLevels = Enumerable.Range(1, 10).Select(level => (long)level).ToList();

    /// <summary>
    /// Matches a whole string of one or more lower-case ASCII letters, digits or underscores. The
    /// \z anchor, unlike $, also refuses a trailing newline, and the + refuses an empty string.
    /// </summary>
    private static readonly Regex Name = new("^[a-z0-9_]+\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The slots a troop's equipment set may name. The comparison is ordinal, so "head" or "BODY"
    /// is refused.
    /// </summary>
    private static readonly HashSet<string> EquipmentSlots = new(StringComparer.Ordinal)
    {
        "Item0", "Item1", "Item2", "Item3", "Head", "Body", "Leg", "Gloves", "Cape", "Horse", "HorseHarness",
    };

    /// <summary>The sashimono's groups: the riders' flags, then the flags of the men on foot.</summary>
    public static readonly IReadOnlyList<string> SashimonoGroups = ["riders", "foot"];

    /// <summary>The slots a trait set may dress.</summary>
    public static readonly IReadOnlyList<string> TraitSlots = ["Head", "Body", "Gloves", "Leg", "Cape"];

    /// <summary>The conditions a trait set may be worn under, each with the kind of its value.</summary>
    private static readonly Dictionary<string, Type> TraitConditions = new(StringComparer.Ordinal)
    {
        ["female"] = typeof(bool),
        ["christian"] = typeof(bool),
        ["side_commander"] = typeof(bool),
        ["trait"] = typeof(string),
        ["government"] = typeof(string),
    };

    /// <summary>
    /// Lists the roster's tabs as picker rows, each flagged true when at least one troop is filed
    /// under that tab. It returns an empty list when the file is missing, when its root is not an
    /// object, or when reading it fails with one of the caught exception kinds.
    /// </summary>
    public static IReadOnlyList<ShogunateEditionPeriod> Periods(string appFolder)
    {
        // Never refuse the build for the picker's sake: the combo's rows are a convenience, and a
        // roster the details step could not trust is simply one the picker finds no row in (the
        // build's own reader refuses it properly).
        try
        {
            // The roster is looked for only at <appFolder>/shogunate-edition/roster.json.
            var path = Path.Combine(appFolder, "shogunate-edition", "roster.json");
            // The bytes pass through WithoutBom before PyJson parses them; a root that is a list
            // or a scalar gives no rows rather than an error.
            if (!File.Exists(path) || PyJson.Loads(ShogunsBladeInstall.WithoutBom(File.ReadAllBytes(path))) is not PyDict data)
                return [];
            // The full Read runs here, so a roster that fails any of Read's checks also gives the
            // picker no rows.
            var roster = Read(data);
            // Collects the ids of tabs that some troop names. A clan troop of no tab gives null
            // through `as string`, and OfType drops it.
            var sengoku = roster.Troops.Select(troop => troop["tab"] as string).OfType<string>().ToHashSet(StringComparer.Ordinal);
            // For example, tabs a and b, with troops only in b, give (a, false) and (b, true), in
            // the tabs' year order.
            return roster.Tabs.Select(tab => new ShogunateEditionPeriod(tab.Id, tab.From, tab.Name, sengoku.Contains(tab.Id))).ToList().AsReadOnly();
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or ShogunsBladeBuildException or FormatException or InvalidCastException or KeyNotFoundException)
        {
            // Only the exception kinds in the filter end up here; any other kind propagates to the
            // caller.
            return [];
        }
    }

    /// <summary>The roster as JSON5 parsed into plain values: objects as PyDict, lists as List object.</summary>
    public static ShogunateEditionRosterData Read(PyDict data)
    {
        // The version check comes first, so a roster of another schema is refused before any of
        // its other fields are looked at.
        if (!PyValue.Equal(data["schema_version"], 3L))
            throw Refuse("The roster's schema_version is not " + 3L + ".");
        // The module name must match exactly, case included.
        if (data["module"] as string != "ShogunsBladeShogunate")
            throw Refuse("The roster is not ShogunsBladeShogunate's.");
        // Any item id that starts with this prefix is looked up among the game's items; the prefix
        // is "game:" when the roster gives none.
        var prefix = Has(data, "game_prefix") ? (string)data["game_prefix"] : "game:";
        // The tabs, in order of their years.
        var tabs = new List<ShogunateEditionRosterTab>();
        // Each tab must be an object; List and Dict refuse anything else with a message naming
        // what was expected.
        foreach (var item in List(data["tabs"], "tabs").Select(item => Dict(item, "a tab")))
        {
            var tabId = item["id"] as string;
            // The id must be a name as the Name pattern defines it. A missing or non-string id is
            // null here and is refused in the same check.
            if (tabId == null || !Name.IsMatch(tabId))
                throw Refuse($"A tab's id '{tabId}' is not a name of lower-case letters, digits and underscores.");
            // The year must be parsed as a whole number above zero: a fractional year, or a year
            // given as a string, is not a long and is refused.
            if (item["from"] is not long from || from <= 0)
                throw Refuse($"Tab {tabId} has no year it answers from.");
            // Years must rise strictly in the order listed. For example, 1467 followed by 1467 is
            // refused, while 1467 followed by 1560 is accepted.
            if (tabs.Count > 0 && from <= tabs[^1].From)
                throw Refuse($"Tab {tabId} answers from {from}, not after {tabs[^1].Id}'s {tabs[^1].From}: the tabs are listed in order of their years.");
            // Ids are checked for repeats separately, because two tabs with different years can
            // still share an id.
            if (tabs.Any(t => t.Id == tabId))
                throw Refuse($"The roster names tab {tabId} twice.");
            // The name may be null here; it is required only for tabs that field troops, in the
            // check near the end of the troop loop.
            tabs.Add(new ShogunateEditionRosterTab(tabId, from, item["name"] as string));
        }
        // A roster with an empty tabs list is refused.
        if (tabs.Count == 0)
            throw Refuse("The roster has no tabs.");

        // Closes over the finished tabs list, so it can only be used after the tab loop. It
        // returns the checked tab id.
        string RequireTab(object? value, string what)
        {
            if (value is not string tabId || !tabs.Any(t => t.Id == tabId))
                throw Refuse($"{what} names tab '{value}', which the roster does not list.");
            return tabId;
        }

        // The region table: CK3's culture reduced to a region. A culture is read once, and each
        // names one region; a troop may be filed under such a region.
        var regions = Dict(data["regions"], "regions");
        if (regions.Select(r => r.Key).Distinct(StringComparer.Ordinal).Count() != regions.Count)
            throw Refuse("The region table names a culture twice.");
        // Each culture id must be non-empty and must map to a string that matches Name.
        foreach (var (cultureId, region) in regions)
            if (region is not string name || !Name.IsMatch(name) || cultureId.Length == 0)
                throw Refuse($"Culture '{cultureId}' has no region named in lower-case letters, digits and underscores.");
        // Several cultures may share a region, so this set can be smaller than the table. A
        // troop's region must be one of these values.
        var regionNames = regions.Select(r => (string)r.Value).ToHashSet(StringComparer.Ordinal);

        var rows = new List<ShogunateEditionRow>();
        // Rows are optional. Each row may hold only tab, key and troop; any other field is
        // refused.
        foreach (var rowDict in (Has(data, "rows") ? List(data["rows"], "rows") : []).Select(item => Dict(item, "a row")))
        {
            if (rowDict.Any(p => p.Key is not ("tab" or "key" or "troop")))
                throw Refuse("A row holds something other than its tab, key and troop.");
            // The row's tab must be listed and its key must be one of Keys; whether the troop
            // exists is checked later by Build, against the installed game.
            var rowTab = RequireTab(rowDict["tab"], "A row");
            var rowKey = RequireKey(rowDict["key"], "A row of " + rowTab);
            if (rowDict["troop"] is not string troop || troop.Length == 0)
                throw Refuse($"{rowTab}'s row for {rowKey} names no troop.");
            rows.Add(new ShogunateEditionRow(rowTab, rowKey, troop));
        }
        // Unlike rows, troops are required: a missing or non-list value is refused by List.
        var troops = List(data["troops"], "troops").Select(item => Dict(item, "a troop")).ToList();

        // Ids are made unique across all troops, clan and non-clan alike, which lets Build and the
        // clan checks look troops up by id.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var troop in troops)
        {
            var id = troop["id"] as string ?? throw Refuse("A troop has no id.");
            if (!ids.Add(id))
                throw Refuse($"The roster names troop {id} twice.");
            // A non-null clan makes this a clan's troop, and it is checked by different rules than
            // a tab's troop.
            if (troop["clan"] is not null)
            {
                // A clan's troop answers no region or key: either a clan's men-at-arms of a tab, in
                // the place of the tab's own troops, or a champion rung or a guard level of no tab.
                if (troop["clan"] is not string cla || cla.Trim().Length == 0)
                    throw Refuse($"{id}'s clan is not a name.");
                // Even a clan troop must give keys as a list, since List refuses anything else;
                // the list must be empty and region must be absent.
                if (troop["region"] is not null || List(troop["keys"], id + "'s keys").Count > 0)
                    throw Refuse($"{id} is a clan's troop: it answers no region or key.");
                if (troop["tab"] is null)
                {
                    var isChampion = troop["champion_min_prowess"] is long prowess && ChampionRungs.Contains(prowess);
                    var isGuard = troop["guard_min_level"] is long level && GuardLevels.Contains(level);
                    // Exactly one of the two ladders must hold, with no stray value and no
                    // replaces. For example, prowess 8 with no guard level passes; prowess 8 with
                    // guard level 3 makes both flags true and is refused; prowess 5 leaves
                    // isChampion false with the field set, and is refused.
                    if (isChampion == isGuard || troop["champion_min_prowess"] is not null && !isChampion || troop["guard_min_level"] is not null && !isGuard || Has(troop, "replaces"))
                        throw Refuse(id + " is a clan's troop of no tab: one champion rung of " + string.Join("/", ChampionRungs) + " or one guard level, in no troop's place.");
                }
                else
                {
                    var forTab = RequireTab(troop["tab"], id);
                    // A clan troop with a tab must have neither ladder value and a non-empty
                    // replaces list, and its id must end with _ and the tab id. For tab t1,
                    // sbse_clan_x_t1 passes.
                    if (troop["champion_min_prowess"] is not null || troop["guard_min_level"] is not null || !Has(troop, "replaces") || List(troop["replaces"], id + "'s replaces").Count == 0 || !id.EndsWith("_" + forTab, StringComparison.Ordinal))
                        throw Refuse($"{id} is a clan's men-at-arms of {forTab}: no champion or guard, its id ending _{forTab}, in the place of troops of the tab.");
                }
                // Both kinds of clan troop must carry the sbse_clan_ prefix.
                if (!id.StartsWith("sbse_clan_", StringComparison.Ordinal))
                    throw Refuse($"{id} is not a clan troop's id: sbse_clan_….");
            }
            else
            {
                // A tab's troop: its id is sbse_…_tab, or sbse_…_region_tab for one region's cultures.
                var forTab = RequireTab(troop["tab"], id);
                // A region, when present, must be a string; then it must be one that some culture
                // in the region table maps to.
                if (troop["region"] is { } someRegion && someRegion is not string)
                    throw Refuse($"{id}'s region is not a name.");
                if (troop["region"] is string regionName && !regionNames.Contains(regionName))
                    throw Refuse($"{id} is for region {regionName}, which no culture in the region table wears.");
                // With tab t1 and region r, the id must end "_r_t1"; with no region it must end
                // "_t1".
                var marker = troop["region"] is null ? "_" + forTab : "_" + (string)troop["region"]! + "_" + forTab;
                if (!id.StartsWith("sbse_", StringComparison.Ordinal) || !id.EndsWith(marker, StringComparison.Ordinal))
                    throw Refuse($"{id} is not an edition id: {"sbse_"}…{marker}.");
                // Keys must be a list even when empty, and each entry must be one of Keys.
                var keys = List(troop["keys"], id + "'s keys");
                foreach (var key in keys)
                    RequireKey(key, id);
                // A tab's troop must answer at least one key or sit on the champion or guard
                // ladder.
                if (keys.Count == 0 && troop["champion_min_prowess"] is null && troop["guard_min_level"] is null)
                    throw Refuse($"{id} answers no key and is neither a champion nor a guard.");
                if (troop["champion_min_prowess"] is { } prowess)
                {
                    // The rung must be a long and one of 0, 8, 16 or 25, so a fractional or string
                    // value is refused. Champions cover the whole tab and so take no region.
                    if (prowess is not long rung || !ChampionRungs.Contains(rung))
                        throw Refuse($"{id}'s champion rung {prowess} is not one of {string.Join("/", ChampionRungs)}.");
                    if (troop["region"] is not null)
                        throw Refuse(id + " is a champion for one region; champions answer the whole tab.");
                }
                if (troop["guard_min_level"] is { } cap)
                {
                    if (cap is not long level || !GuardLevels.Contains(level))
                        throw Refuse($"{id}'s guard level {cap} is not one of {GuardLevels[0]} to {GuardLevels[^1]}.");
                    // A guard takes no region, no key and no champion rung.
                    if (troop["region"] is not null || keys.Count > 0 || troop["champion_min_prowess"] is not null)
                        throw Refuse(id + " is a guard: it answers no key and no region, and is no champion.");
                }
                // The tab's name is required here because TroopName places it in front of every
                // troop name of the tab.
                if (string.IsNullOrEmpty(tabs.First(x => x.Id == forTab).Name))
                    throw Refuse($"Tab {forTab} fields troops and has no name to give them.");
            }
            // The rules from here on apply to every troop, clan or not: a non-blank name, a
            // non-empty like, and at least one equipment set.
            if (troop["name"] is not string name2 || name2.Trim().Length == 0)
                throw Refuse($"{id} has no name.");
            // The like value is checked against JalleDex's troops only later, in Build, which
            // takes rank, level, skills and tier from that troop.
            if (troop["like"] is not string like || like.Length == 0)
                throw Refuse($"{id} names no JalleDex troop to take its rank from.");
            var rostersList = List(troop["rosters"], id + "'s equipment");
            if (rostersList.Count == 0)
                throw Refuse($"{id} has no equipment.");
            // Each set must be an object whose keys are equipment slots and whose values are
            // non-empty item ids; a Body entry is required in every set.
            foreach (var roster in rostersList.Select(r => Dict(r, id + "'s equipment")))
            {
                if (roster.Select(s => s.Key).Distinct(StringComparer.Ordinal).Count() != roster.Count)
                    throw Refuse($"{id} has a set that names one slot twice.");
                foreach (var (key, value) in roster)
                {
                    if (!EquipmentSlots.Contains(key))
                        throw Refuse($"{id}: '{key}' is not an equipment slot.");
                    if (value is not string itemId || itemId.Length == 0)
                        throw Refuse($"{id}: its {key} names no item.");
                }
                if (!Has(roster, "Body"))
                    throw Refuse($"{id} has a set with nothing on the body.");
            }
        }

        // A clan's men-at-arms stand in the place of the tab's own troops that answer a key, one
        // troop of the clan to each place.
        var clanById = troops.ToDictionary(t => (string)t["id"]!, StringComparer.Ordinal);
        // Holds (clan, replaced troop) pairs, so one clan cannot place two troops in the same
        // spot, while two different clans may replace the same troop.
        var clanPlaces = new HashSet<(string, string)>();
        // Only clan troops that have a tab replace anything; clan troops of no tab stand on a
        // ladder instead.
        foreach (var own in troops.Where(t => t["clan"] is string && t["tab"] is string))
        {
            var ownId = (string)own["id"]!;
            foreach (var item in List(own["replaces"], ownId + "'s replaces"))
            {
                var name = item as string;
                // clanById holds every troop, whatever its name says. The replaced troop must be a
                // non-clan troop of the same tab that answers at least one key.
                if (name is null || !clanById.TryGetValue(name, out var place) || place["clan"] is not null || (string)place["tab"]! != (string)own["tab"]! || List(place["keys"], "keys").Count == 0)
                    throw Refuse($"{ownId} takes the place of '{item}', which is no troop of {own["tab"]} answering a key.");
                if (!clanPlaces.Add(((string)own["clan"]!, name)))
                    throw Refuse($"Clan {own["clan"]} has two troops in the place of {name}.");
            }
        }
        // Each tab's answers are checked together, combining the tab's rows with its own troops'
        // keys.
        foreach (var tab in tabs)
        {
            // A clan troop of no tab has a null tab, so it never matches here. Clan troops of this
            // tab are included, but their keys are empty.
            var own = troops.Where(t => (string)t["tab"]! == tab.Id).ToList();
            // Rows give bare keys, and troops give keys through RowKey. For example, a troop with
            // keys [bowmen] and region kanto answers "bowmen@kanto".
            var answered = rows.Where(r => r.Tab == tab.Id).Select(r => r.Key)
                .Concat(own.SelectMany(t => List(t["keys"], "keys").Cast<string>().Select(k => RowKey(k, t["region"] as string)))).ToList();
            // A tab is refused only when it has neither a row nor a troop of its own.
            if (answered.Count == 0 && own.Count == 0)
                throw Refuse($"Tab {tab.Id} answers nothing.");
            // A key answered twice is refused, whether the two answers come from two rows, two
            // troops, or one of each.
            var repeated = answered.GroupBy(k => k, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (repeated.Count > 0)
                throw Refuse($"{tab.Id}: {string.Join(", ", repeated)} answered twice.");
            // A key@region answer needs the tab's own answer for the key without the region.
            var stranded = answered.Where(k => k.Contains('@') && !answered.Contains(k[..k.IndexOf('@')], StringComparer.Ordinal)).ToList();
            // For example, answers [bowmen@kanto, levy] leave bowmen@kanto stranded, and adding a
            // bare bowmen answer clears it.
            if (stranded.Count > 0)
                throw Refuse($"{tab.Id}: {string.Join(", ", stranded)} with no row of the tab's own for the key.");
            // The sorted rungs must equal 0, 8, 16, 25 exactly: a tab has all four champions or
            // none. A repeat such as [0, 8, 8, 25] fails.
            var rungs = own.Where(t => t["champion_min_prowess"] is not null).Select(t => (long)t["champion_min_prowess"]!).OrderBy(p => p).ToList();
            if (rungs.Count > 0 && !rungs.SequenceEqual(ChampionRungs))
                throw Refuse($"{tab.Id}: a champion ladder is the four rungs {string.Join("/", ChampionRungs)}, has [{string.Join(", ", rungs)}].");
            // In the same way, a tab has all ten guard levels, 1 to 10, once each, or no guards at
            // all.
            var levels = own.Where(t => t["guard_min_level"] is not null).Select(t => (long)t["guard_min_level"]!).OrderBy(l => l).ToList();
            if (levels.Count > 0 && !levels.SequenceEqual(GuardLevels))
                throw Refuse($"{tab.Id}: a guard ladder is the ten levels {GuardLevels[0]} to {GuardLevels[^1]}, has [{string.Join(", ", levels)}].");
        }

        // Both parts are optional and stay null when absent; Build then writes no champions or
        // sashimono file.
        var traitSets = Has(data, "trait_sets") ? TraitSets(data["trait_sets"]) : null;
        var sashimono = Has(data, "sashimono") ? Sashimono(data["sashimono"], prefix) : null;

        // The Shokuho items the roster names, then trait sets' own and the sashimono's, in roster
        // order: every item that is not the game's.
        var shokuho = new List<string>();
        // Adds each non-game item once, keeping the order in which it was first seen;
        // List.Contains makes each call a linear scan.
        void Declare(string item){ if (!item.StartsWith(prefix, StringComparison.Ordinal) && !shokuho.Contains(item)) shokuho.Add(item); }
        // The casts hold because the troop loop above checked every set as an object with string
        // values.
        foreach (var item in troops.SelectMany(t => List(t["rosters"], "equipment").Cast<PyDict>().SelectMany(r => r.Select(s => (string)s.Value))))
            Declare(item);
        // TraitPieces is enumerated again here, after TraitSets has already checked it, so it adds
        // no new refusal at this point.
        foreach (var (_, item) in (traitSets ?? []).SelectMany(set => TraitPieces(set)))
            Declare(item);
        foreach (var item in sashimono is null ? Enumerable.Empty<string>() : SashimonoFlags(sashimono))
            Declare(item);
        // The returned data is what Build expects: Prefix, Tabs, Regions, Rows, Troops, the
        // declared items, TraitSets and Sashimono.
        return new ShogunateEditionRosterData(prefix, tabs, regions, rows, troops, shokuho, traitSets, sashimono);
    }

    /// <summary>
    /// Checks the sashimono object and returns the same dictionary unchanged.
    /// </summary>
    private static PyDict Sashimono(object value, string prefix)
    {
        var sashimono = Dict(value, "the sashimono");
        // Every key must be from, riders or foot, and together with the count of three this
        // requires all three to be present.
        if (sashimono.Any(p => p.Key is not ("from" or "riders" or "foot")) || sashimono.Count != 3)
            throw Refuse("The sashimono give the year they start, the riders' flags and the flags of the men on foot, and nothing else.");
        if (sashimono["from"] is not long from || from <= 0)
            throw Refuse("The sashimono give no year they start.");
        // The set is shared by both groups, so a flag listed under both riders and foot is refused
        // as a repeat.
        var flags = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in SashimonoGroups)
        {
            var list = List(sashimono[group], "sashimono's " + group);
            if (list.Count == 0)
                throw Refuse($"The sashimono give the {group} no flag.");
            foreach (var item in list)
                if (item is not string flag || !Name.IsMatch(flag) || flag.StartsWith(prefix, StringComparison.Ordinal) || !flags.Add(flag))
                    throw Refuse($"The sashimono's {group} name '{item}', which is not one of the edition's own items, or is named twice.");
        }
        // The groups are left in roster order; SashimonoFlags and Build read them riders first,
        // then foot.
        return sashimono;
    }

    /// <summary>The edition's own flags the sashimono name, the riders' ones first.</summary>
    internal static IEnumerable<string> SashimonoFlags(PyDict sashimono) =>
        SashimonoGroups.SelectMany(group => List(sashimono[group], "sashimono's " + group).Cast<string>());

    /// <summary>The trait sets' form (pinned): each names a set, gives its conditions, then either kits or pieces, and optionally where_empty and where_it_holds, each a list of slots it dresses.</summary>
    private static List<PyDict> TraitSets(object value)
    {
        // Every entry must be an object. The checks below run in order, so the first failing rule
        // decides the message.
        var sets = List(value, "trait sets").Select(item => Dict(item, "a trait set")).ToList();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var set in sets)
        {
            var name = set["set"] as string;
            // A set's name must be a non-blank string, and no two sets may share one.
            if (name == null || name.Trim().Length == 0 || !names.Add(name))
                throw Refuse($"A trait set has no name, or one another set has: '{set["set"]}'.");
            if (set.Any(p => p.Key is not ("set" or "when" or "kits" or "pieces" or "where_empty" or "where_it_holds")))
                throw Refuse($"Trait set {name} holds something other than its name, its conditions, its kits or pieces and its rules.");
            var when = Dict(set["when"], $"trait set {name}'s conditions");
            // Each condition key must be known, and its value's runtime type must match exactly; a
            // null value fails, since ?. gives null. For example, {"female": true} passes,
            // {"female": "yes"} is refused, and an empty "trait" string is refused.
            if (when.Count == 0 || when.Any(c => !TraitConditions.TryGetValue(c.Key, out var wanted) || c.Value?.GetType() != wanted || c.Value is string text && text.Length == 0))
                throw Refuse($"Trait set {name} is worn where {string.Join(", ", TraitConditions.Keys)} say, each once and in its own kind.");
            // Either kits or pieces must be given, but not both and not neither.
            if (Has(set, "kits") == Has(set, "pieces"))
                throw Refuse($"Trait set {name} gives kits or pieces, one of the two.");
            // The pieces are listed eagerly here, so TraitPieces' own refusals, such as an empty
            // kit, are raised now.
            var read = TraitPieces(set).ToList();
            // Only Head, Body, Gloves, Leg and Cape may be dressed; weapon or horse slots are
            // refused.
            if (read.Count == 0 || read.Any(p => !TraitSlots.Contains(p.slot) || p.item.Length == 0))
                throw Refuse($"Trait set {name} dresses no piece, or a slot other than {string.Join(", ", TraitSlots)}, or names no item.");
            foreach (var rule in new[] { "where_empty", "where_it_holds" })
                if (Has(set, rule) && List(set[rule], $"trait set {name}'s {rule}").Any(slot => slot is not string value || read.All(p => p.slot != value)))
                    throw Refuse($"Trait set {name}'s {rule} names a slot it does not dress.");
        }
        return sets;
    }

    /// <summary>A set's pieces in roster order: each kit's own, or each slot's choices.</summary>
    internal static IEnumerable<(string slot, string item)> TraitPieces(PyDict set)
    {
        // As an iterator, this method runs nothing until it is enumerated, so its refusals happen
        // during enumeration, not at the call.
        var name = set["set"] as string;
        // Kits are a list of slot-to-item objects, and pieces are a slot-to-choices object. For
        // example, kits [{Head:a, Body:b}] yield (Head,a), (Body,b), while pieces {Head:[a,c]}
        // yield (Head,a), (Head,c).
        var groups = Has(set, "kits")
            ? List(set["kits"], "trait set " + name + "'s kits").Select(kit =>
            {
                var dresses = Dict(kit, "a kit of trait set " + name);
                return dresses.Count == 0
                    ? throw Refuse("A kit of trait set " + name + " dresses nothing.")
                    : dresses.Select(slot => (slot.Key, slot.Value));
            }).SelectMany(group => group)
            : Dict(set["pieces"], "trait set " + name + "'s pieces").SelectMany(slot =>
            {
                var picks = List(slot.Value, "trait set " + name + "'s " + slot.Key);
                return picks.Count == 0
                    ? throw Refuse($"Trait set {name} gives no choice for {slot.Key}.")
                    : picks.Select(item => ((string)slot.Key, item));
            });
        // Every item must be a string; any other value is refused with the slot it was found in.
        foreach (var (slot, item) in groups)
            yield return (slot, item as string ?? throw Refuse($"Trait set {name}'s {slot} names no item."));
    }

    /// <summary>A troop's display name: its tab's year and name before it, where it has a tab.</summary>
    internal static string TroopName(ShogunateEditionRosterTab? tab, string name) =>
        (tab == null ? string.Empty : tab.From.ToString(CultureInfo.InvariantCulture) + " — " + tab.Name + " ") + name.Trim();

    /// <summary>A row's key: the CK3 key, or the key and the region behind an @.</summary>
    public static string RowKey(string key, string? region) =>
        region == null ? key : key + "@" + region;

    /// <summary>Builds the edition's Troops.xml content, its tab files, and its data files, from the installed game.</summary>
    internal static ShogunateEditionTroops Build(ShogunateEditionRosterData roster,
        IReadOnlyList<EtElement> own, InstalledShogunsBlade shogunsBlade, Dictionary<string, EtElement> game,
        Dictionary<string, EtElement> jalledex)
    {
        // Before anything is built, every row's troop must be an NPCCharacter defined by the
        // installed game.
        var unknown = roster.Rows.Where(r => !shogunsBlade.Defines("NPCCharacter", r.Troop))
            .Select(r => $"{r.Tab} {r.Key} -> {r.Troop}").ToList();
        if (unknown.Count > 0)
            throw Refuse("These rows name troops the installed ShōgunsBlade does not have: " + string.Join(", ", unknown));
        // The edition's own items, by id.
        var ownItems = new Dictionary<string, EtElement>(StringComparer.Ordinal);
        // Later elements with the same id overwrite earlier ones in this lookup.
        foreach (var item in own)
            ownItems[item.Get("id")] = item;

        // Tiered copies of armour pieces, by their edition id.
        var copies = new Dictionary<string, EtElement>(StringComparer.Ordinal);
        // An item by id: the game's, or else the edition's own first and ShōgunsBlade's last.
        EtElement? Resolve(string id, bool fromGame) => fromGame
            ? game.GetValueOrDefault(id)
            : ownItems.GetValueOrDefault(id) ?? shogunsBlade.Find("Item", id);
        // A slot's item: the element naming it, its id, and the id worn at the tier.
        (EtElement, string, string) Slot(string who, string slot, string wanted, int tier)
        {
            // For example, "game:x" is looked up as x in the game's items; a value without the
            // prefix is looked up in the edition's own items first, then through
            // shogunsBlade.Find.
            var fromGame = wanted.StartsWith(roster.Prefix, StringComparison.Ordinal);
            var item = fromGame ? wanted[roster.Prefix.Length..] : wanted;
            var element = Resolve(item, fromGame) ?? throw Refuse($"{who} wears {item}, which {(fromGame ? "the game" : "neither the Shokuho selection nor ShōgunsBlade")} has.");
            var armour = element.Find("./ItemComponent/Armor");
            // A body piece whose Armor component has material_type Chainmail is refused.
            if (slot == "Body" && armour != null && armour.Get("material_type") == "Chainmail")
                throw Refuse(who + " wears " + item + " on the body, which is mail; the chest is armoured in leather and lamellar only.");
            // An armour piece worn above tier 0 is a tiered copy.
            var worn = tier > 0 && ArmourTierPolicy.IsArmourSlot(slot)
                ? TieredId(item, tier) : item;
            // Each worn id gets one copy, shared by every troop and trait set that wears it. For
            // example, item x at tier 2 becomes sbse_t2_x.
            if (worn != item && !copies.ContainsKey(worn))
                copies[worn] = ShogunsBladeRoster.TierCopy(element, slot, tier, worn);
            // The result is the element, the id without its prefix, and the id actually worn,
            // which is the tiered copy's id where one was made.
            return (element, item, worn);
        }
        // Sashimono are resolved at tier 0 in Item0, which is not an armour slot, so no tiered
        // copy is ever made for them.
        string SashimonoSlot(object item) => Slot("The sashimono", "Item0", (string)item, 0).Item3;

        var newTroops = new List<EtElement>();
        // Every roster troop becomes one NPCCharacter element, ladder and clan troops included.
        foreach (var troop in roster.Troops)
        {
            var id = (string)troop["id"]!;
            // The tab is null for a clan troop of no tab, and TroopName then adds no year or tab
            // name.
            var tab = troop["tab"] is string tabId ? roster.Tabs.First(x => x.Id == tabId) : null;
            if (!jalledex.TryGetValue((string)troop["like"]!, out var troopLike))
                throw Refuse($"{id} takes its rank from {troop["like"]}, which JalleDex does not have.");
            // A champion's tier follows its rung; every other troop takes the tier of the troop it
            // takes its rank from.
            int tier;
            // A champion takes the tier of its rung under ChampionProfile. Any other troop copies
            // ShogunsBladeRoster.TierOf of its like troop and is refused when that gives none.
            if (troop["champion_min_prowess"] is long champion)
                tier = ArmourTierPolicy.ChampionTier(ChampionProfile, champion);
            else if (ShogunsBladeRoster.TierOf(troopLike) is { } source)
                tier = source;
            else
                throw Refuse($"{id}: {troop["like"]} wears no tiered body armour to take a tier from.");
            // Pair refuses when the like troop lacks default_group or level. An empty or missing
            // culture falls back to Culture.khuzait. For example, tab 1560 "N" with name "
            // Ashigaru " gives the name "{=kb_troop_<id>}1560 — N Ashigaru".
            var element = new EtElement("NPCCharacter", new KeyValuePair<string, string>[]
            {
                Pair("id", id), Pair("default_group", troopLike.Get("default_group")),
                Pair("level", troopLike.Get("level")), Pair("name", "{=kb_troop_" + id + "}" + TroopName(tab, (string)troop["name"]!)),
                Pair("occupation", "Soldier"), Pair("culture", string.IsNullOrEmpty(troopLike.Get("culture")) ? "Culture.khuzait" : troopLike.Get("culture")),
            });
            // The face is optional, while skills are required.
            var face = troopLike.Find("face");
            // The face, where the troop it takes its rank from has one.
            if (face != null)
                element.Append(face.DeepCopy());
            var skills = troopLike.Find("skills") ?? throw Refuse($"{troop["like"]} has no skills to copy.");
            element.Append(skills.DeepCopy());
            var sets = element.SubElement("Equipments");
            var setList = List(troop["rosters"], "equipment").Cast<PyDict>().ToList();
            var formations = new List<string>();
            // Each roster set becomes one EquipmentRoster element, and its gun signature is
            // recorded for the comparison after the loop.
            foreach (var equipment in setList)
            {
                var set = sets.SubElement("EquipmentRoster");
                var guns = new List<string>();
                var ammo = new List<string>();
                foreach (var (slot, item) in equipment)
                {
                    // game2 is the id without its prefix and is used in messages and signatures;
                    // stocked is the tiered id, which is the one written into the set.
                    var (element2, game2, stocked) = Slot(id, slot, (string)item, tier);
                    // Each gun is recorded as slot=id and must take Bolt ammunition.
                    if (ShogunateEditionGuns.IsGun(element2))
                    {
                        guns.Add(slot + "=" + game2);
                        if (element2.Find("./ItemComponent/Weapon")?.Get("ammo_class") is not "Bolt")
                            throw Refuse($"{id}'s {game2} does not take bolt ammunition; the edition fields only guns that do.");
                    }
                    else if (element2.Get("Type") == "Bolts")
                        ammo.Add(slot + "=" + game2);
                    // The set refers to the worn id under "Item.", so a tiered copy replaces the
                    // base piece.
                    set.SubElement("equipment", ("slot", slot), ("id", "Item." + stocked));
                }
                // A set with no guns gets an empty signature; otherwise the signature is the
                // sorted guns, " | ", then the sorted ammunition. For example, "Item1=g |
                // Item2=b".
                formations.Add(guns.Count == 0 ? string.Empty : string.Join(" ", guns.OrderBy(g => g, StringComparer.Ordinal)) + " | " + string.Join(" ", ammo.OrderBy(a => a, StringComparer.Ordinal)));
                // A set that carries a gun must also carry Bolts.
                if (guns.Count > 0 && ammo.Count == 0)
                    throw Refuse(id + " carries a gun with no bolt ammunition for it.");
            }

            // A troop's sets that carry guns all carry the same guns and shot in the same slots.
            if (formations.Any(f => f.Length > 0) && formations.Distinct(StringComparer.Ordinal).Count() > 1)
                throw Refuse(id + "'s sets do not all hold the same gun and the same shot in the same slots: " + string.Join("; ", formations) + ".");
            // A troop is added only if no set has guns or every set has the same signature; a
            // gun-carrying set beside a gunless one differs from "" and is refused above.
            newTroops.Add(element);
        }

        // The trait sets, dressed at each champion rung's tier, and the sashimono, each with the
        // item ids as staged. None are built when the roster has none.
        byte[]? champions = null;
        // Each trait set is built once per champion rung, with its items resolved at that rung's
        // tier.
        if (roster.TraitSets is { } traitSets)
        {
            // The file is keyed by rung, written as an invariant-culture string.
            var file = new PyDict();
            foreach (var rung in ChampionRungs)
            {
                var tier = ArmourTierPolicy.ChampionTier(ChampionProfile, rung);
                // Returns the worn id, so trait pieces above tier 0 point at the same tiered
                // copies that troops use.
                object Dressed(string slot, object wanted) =>
                    Slot("A trait set", slot, wanted as string ?? throw Refuse("A trait set's " + slot + " names no item."), tier).Item3;
                var traits = new List<object>();
                foreach (var set in traitSets)
                {
                    var stage = new PyDict();
                    foreach (var (key, value) in set)
                    {
                        // Kits and pieces have their item ids replaced by worn ids; set, when and
                        // the rules are copied as they stand.
                        switch (key)
                        {
                            case "kits":
                                stage.Add(key, List(value, "kits").Select(kit => (object)Mapped(Dict(kit, "a kit"), Dressed)).ToList());
                                break;
                            case "pieces":
                                stage.Add(key, Mapped(Dict(value, "pieces"), (slot, choices) => List(choices, slot).Select(choice => Dressed(slot, choice)).ToList()));
                                break;
                            default:
                                stage.Add(key, value);
                                break;
                        }
                    }
                    traits.Add(stage);
                }
                // The result holds keys "0", "8", "16" and "25", each with every trait set dressed
                // at its tier.
                file.Add(rung.ToString(CultureInfo.InvariantCulture), traits);
            }
            // Written as {"champions": {...}} with indentation and a trailing newline, as UTF-8
            // without a BOM.
            champions = Utf8(PyJson.Dumps(new PyDict { { "champions", file } }, indent: true) + "\n");
        }
        byte[]? sashimonoFile = null;
        var sashimono = roster.Sashimono;
        if (sashimono is not null)
        {
            // The year is copied as it is, and each group's flags are resolved through
            // SashimonoSlot.
            var contents = new PyDict { { "from", sashimono["from"] } };
            foreach (var group in SashimonoGroups)
                contents.Add(group, List(sashimono[group], "sashimono's " + group).Select(item => (object?)SashimonoSlot(item!)).ToList());
            sashimonoFile = Utf8(PyJson.Dumps(contents, indent: true) + "\n");
        }

        // The edition's own items come first, then the tiered copies sorted by ordinal id, so the
        // order does not depend on the order in which troops were built.
        var items = own.Concat(copies.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => copies[k])).ToList();
        // Every tab gets a document, including tabs answered only by rows.
        var files = roster.Tabs.Select(tab => (tab.Id, TabDocument(tab, roster))).ToList();
        var periods = roster.Tabs.Select(tab => (object)new PyDict { { "id", tab.Id }, { "from", tab.From } }).ToList();
        // One entry per clan holds champions and guard dictionaries; regiments is added only for
        // clans that have troops with a tab.
        var clanPlaces = new PyDict();
        foreach (var clan in roster.Troops.Where(t => t["clan"] is string))
        {
            var clanName = (string)clan["clan"]!;
            // The place is created the first time a clan is seen, and later troops of the same
            // clan add to it.
            if (clanPlaces[clanName] is not PyDict place)
            {
                place = new PyDict { { "champions", new PyDict() }, { "guard", new PyDict() } };
                clanPlaces.Add(clanName, place);
            }
            if (clan["tab"] is string)
            {
                if (place["regiments"] is not PyDict regiments)
                {
                    regiments = new PyDict();
                    place.Add("regiments", regiments);
                }
                // Maps each replaced troop id to the clan troop's id; Read kept each (clan,
                // replaced troop) pair unique.
                foreach (var replaced in List(clan["replaces"], "replaces").Cast<string>())
                    regiments.Add(replaced, (string)clan["id"]!);
            }
            else if (clan["champion_min_prowess"] is long rung)
                ((PyDict)place["champions"]!).Add(rung.ToString(CultureInfo.InvariantCulture), (string)clan["id"]!);
            else
                ((PyDict)place["guard"]!).Add(((long)clan["guard_min_level"]!).ToString(CultureInfo.InvariantCulture), (string)clan["id"]!);
        }

        // The periods and region files are always written; the clan file is null when no troop has
        // a clan.
        return new ShogunateEditionTroops(items, newTroops, files,
            Utf8(PyJson.Dumps(periods, indent: true) + "\n"),
            Utf8(PyJson.Dumps(roster.Regions, indent: true) + "\n"),
            // null when the roster places no clan's troops.
            clanPlaces.Count == 0 ? null : Utf8(PyJson.Dumps(clanPlaces, indent: true) + "\n"),
            champions, sashimonoFile);
    }

    /// <summary>A dict with every value made from its key and value; keys kept.</summary>
    private static PyDict Mapped(PyDict dict, Func<string, object, object> make)
    {
        // Keys keep the source order, and make receives each key with its value.
        var mapped = new PyDict();
        foreach (var (key, value) in dict)
            mapped.Add(key, make(key, value));
        return mapped;
    }

    /// <summary>A tiered armour copy's id.</summary>
    private static string TieredId(string item, int tier) => $"{"sbse_"}t{tier}_{item}";

    /// <summary>
    /// Builds a Culture element with id japanese: champions sorted by prowess, guards sorted by
    /// level, then the tab's rows, then its own troops' keys.
    /// </summary>
    private static byte[] TabDocument(ShogunateEditionRosterTab tab, ShogunateEditionRosterData roster)
    {
        // Clan troops of this tab are included, but having no keys or ladder values they add no
        // element.
        var own = roster.Troops.Where(t => (string)t["tab"]! == tab.Id).ToList();
        var culture = new EtElement("Culture", new[] { Pair("id", "japanese") });
        var champions = own.Where(m => m["champion_min_prowess"] is not null).OrderBy(m => (long)m["champion_min_prowess"]!).ToList();
        if (champions.Count > 0)
        {
            var list = culture.SubElement("Champions");
            foreach (var champion in champions)
                list.SubElement("Champion", ("min_prowess", ((long)champion["champion_min_prowess"]!).ToString(CultureInfo.InvariantCulture)),
                    ("bannerlord", (string)champion["id"]!));
        }
        var guards = own.Where(m => m["guard_min_level"] is not null).OrderBy(m => (long)m["guard_min_level"]!).ToList();
        if (guards.Count > 0)
        {
            var list = culture.SubElement("KingsGuard");
            foreach (var guard in guards)
                list.SubElement("Guard", ("min_level", ((long)guard["guard_min_level"]!).ToString(CultureInfo.InvariantCulture)),
                    ("bannerlord", (string)guard["id"]!));
        }
        // Rows are written before the troops' keys, so an XML reader meets the row answers first.
        foreach (var row in roster.Rows.Where(r => r.Tab == tab.Id))
            culture.SubElement("Troop", ("ck3", row.Key), ("bannerlord", row.Troop));
        // A troop with a region writes key@region, as built by RowKey.
        foreach (var troop in own)
            foreach (var key in List(troop["keys"], "keys").Cast<string>())
                culture.SubElement("Troop", ("ck3", RowKey(key, troop["region"] as string)), ("bannerlord", (string)troop["id"]!));
        // The tree is indented with tabs before it is serialized.
        EtElement.Indent(culture, "\t");
        var credit = "\n\tShogunsBlade: Shogunate Edition, tab " + tab.Id + ", from " + tab.From.ToString(CultureInfo.InvariantCulture) + ". Shogunate's\n"
            + "\tmen-at-arms for battles from that year, read by JalleDex's staging when the edition is in use,\n"
            + "\tnever by the culture pack loader. A key@region row answers that region's cultures. Generated\n"
            + "\tfrom addons/ShogunateEdition/roster.json; edit the roster, not this file.\n";
        // The result is an XML declaration and a comment holding the credit, followed by the
        // culture bytes and a final newline.
        return ShogunsBladeRoster.Concat(Utf8("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!--" + credit + "-->\n"), culture.ToBytes(), Utf8("\n"));
    }

    /// <summary>
    /// A null value refuses the whole build rather than writing an attribute with no value.
    /// </summary>
    private static KeyValuePair<string, string> Pair(string key, string? value) =>
        new(key, value ?? throw Refuse("a troop's " + key + " is missing"));

    /// <summary>
    /// Checks whether the key is present at all, by a linear scan over the pairs, whatever its
    /// value.
    /// </summary>
    private static bool Has(PyDict dict, string key) => dict.Any(p => p.Key == key);

    /// <summary>
    /// Only an exact List&lt;object&gt; passes; null or any other type is refused.
    /// </summary>
    private static List<object> List(object? value, string what) =>
        value as List<object> ?? throw Refuse("The roster's " + what + " is not a list.");

    /// <summary>
    /// Only a PyDict passes; null or any other type is refused.
    /// </summary>
    private static PyDict Dict(object? value, string what) =>
        value as PyDict ?? throw Refuse("In the roster, " + what + " is not an object.");

    /// <summary>
    /// The key must be a string and one of Keys, compared exactly; the message lists every accepted
    /// key.
    /// </summary>
    private static string RequireKey(object? value, string what)
    {
        if (value is not string key || !Keys.Contains(key))
            throw Refuse($"{what} answers '{value}', which is not one of Shogunate's keys this edition answers ({string.Join(", ", Keys)}).");
        return key;
    }

    private static ShogunsBladeBuildException Refuse(string message) => ShogunateEditionBuilder.Refuse(message);
    /// <summary>
    /// A UTF8Encoding built with false writes no BOM, so each file starts directly with its text.
    /// </summary>
    private static byte[] Utf8(string text) => new UTF8Encoding(false).GetBytes(text);
}
