/*
 * Shows and edits, one year at a time, the troop rows that a custom pack lays over the shipped
 * troop packs. Effective merges the shipped and custom packs for a year and caches the result.
 * Rows walks each culture's answering chain (its own file, then a remap target or a base culture)
 * to build the rows the screen shows. Save, Point, Revert, Remap, RestoreEra and Import all write
 * into Custom and then call Tidy. Tidy clears the year cache and removes from Library each id that
 * Custom.Purge returns. Any new write into Custom must clear _effective before the next read, or
 * Effective keeps returning the old merge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;
using JalleDex.Core.Battlefield;
using StringComparer = System.StringComparer;

namespace JalleDex.Core.Editor;
public sealed class EditorSession
{
    /// <summary>
    /// The packs as shipped. Nothing here writes to them; they are used with Custom in Effective
    /// and alone in ShippedAt, where Revert and HasCustomAnswer compare against them.
    /// </summary>
    private readonly JalleDex.Core.Mapping.TroopPackSet _shipped;
    /// <summary>
    /// Its keys add cultures to the untabbed culture list. Its values count as base cultures in
    /// ElephantTargets, and BaseCultureIn uses it as a second base-culture lookup.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _ck3Cultures;
    private readonly bool _warElephants;
    /// <summary>
    /// Culture key to heritage, passed to WarElephants.Mount when an elephant row is built.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _heritageByKey;
    /// <summary>
    /// Merged shipped-plus-custom set per year. It is emptied by every write path, directly or
    /// through Tidy.
    /// </summary>
    private readonly Dictionary<int, JalleDex.Core.Mapping.TroopPackSet> _effective = new();
    /// <summary>
    /// Shipped-only set per year. It is never cleared, because _shipped is never written here.
    /// </summary>
    private readonly Dictionary<int, JalleDex.Core.Mapping.TroopPackSet> _shippedAt = new();
    /// <summary>
    /// Null required arguments throw; null optional maps become empty dictionaries, so lookups in
    /// them simply miss.
    /// </summary>
    public EditorSession(EditorBook book, JalleDex.Core.Mapping.TroopPackSet shipped, CustomTroopsPack custom, TroopLibrary library, IReadOnlyDictionary<string, string>? baseCultureByKey = null, IReadOnlyDictionary<string, string>? ck3Cultures = null, bool warElephants = false, IReadOnlyDictionary<string, string>? heritageByKey = null)
    { Book = book ?? throw new System.ArgumentNullException(nameof(book)); _shipped = shipped ?? throw new System.ArgumentNullException(nameof(shipped)); Custom = custom ?? throw new System.ArgumentNullException(nameof(custom)); Library = library ?? throw new System.ArgumentNullException(nameof(library)); BaseCultureByKey = baseCultureByKey ?? new Dictionary<string, string>(); _ck3Cultures = ck3Cultures ?? new Dictionary<string, string>(); _warElephants = warElephants; _heritageByKey = heritageByKey ?? new Dictionary<string, string>(); }
    public EditorBook Book { get; }
    public CustomTroopsPack Custom { get; }
    public TroopLibrary Library { get; }
    private IReadOnlyDictionary<string, string> BaseCultureByKey { get; }
    /// <summary>
    /// Computed on every read, not cached. Tabbed books list the distinct From years of Custom's
    /// tabs. Other books list the distinct EquipmentEras.FromYear values of the shipped packs' From
    /// years, so two packs mapping to the same value give one date. Both lists are sorted
    /// ascending, which ArmouredRows and DropFromUnlisted rely on.
    /// </summary>
    public IReadOnlyList<int> Years => Book.DatedByTabs ? (Custom.Tabs ?? System.Array.Empty<EditionTab>()).Select(tab => tab.From).Distinct().OrderBy(year => year).ToList() : _shipped.Packs.Select(pack => EquipmentEras.FromYear(pack.From)).Distinct().OrderBy(year => year).ToList();
    /// <summary>
    /// The shipped packs and then the custom packs are merged and narrowed to the year. The result
    /// stays cached until something clears _effective, so a read after a write without a clear
    /// returns the old merge.
    /// </summary>
    public JalleDex.Core.Mapping.TroopPackSet Effective(int year)
    {
        if (!_effective.TryGetValue(year, out var set))
        {
            set = TroopPackSet.Merge(_shipped.Packs.Concat(Custom.ToPacks(Book.ModuleId)).ToList()).ForYear(year);
            _effective[year] = set;
        }
        return set;
    }
    private JalleDex.Core.Mapping.TroopPackSet ShippedAt(int year)
    {
        // Cached for good, since the shipped packs never change within a session.
        if (!_shippedAt.TryGetValue(year, out var set)) { set = _shipped.ForYear(year); _shippedAt[year] = set; }
        return set;
    }
    public IReadOnlyList<string> Cultures(int year)
    {
        // For untabbed books, the result is the union of the effective culture ids and the CK3
        // keys, de-duplicated without regard to case. The sort key is 0 for the book's own
        // cultures and 1 otherwise, so own cultures come first and each group is alphabetical.
        if (!Book.DatedByTabs) return Effective(year).CultureIds.Concat(_ck3Cultures.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => !Book.OwnCultures.Contains(id, StringComparer.OrdinalIgnoreCase) ? 1 : 0).ThenBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        // Tabbed books show only their own cultures, and only on a year that is one of the tab
        // dates; any other year gives an empty list.
        return Years.Contains(year) ? Book.OwnCultures.ToList() : new List<string>();
    }
    public string? BaseCultureOf(int year, string culture) => BaseCultureIn(Effective(year), culture);
    /// <summary>
    /// The lookup order is BaseCultureByKey, then _ck3Cultures, then the Bannerlord culture of the
    /// first troop in the culture's file that the library can place, then the same for its
    /// champions. A hit in either map is final, and the troop search is skipped. The answer is
    /// dropped, giving null, when it equals the culture itself or the set has no file for it.
    /// </summary>
    private string? BaseCultureIn(JalleDex.Core.Mapping.TroopPackSet set, string culture)
    {
        string? target = null;
        if (!BaseCultureByKey.TryGetValue(culture, out target) && !_ck3Cultures.TryGetValue(culture, out target))
        {
            TroopPackCulture? answers = set.Culture(culture);
            string? fromTroops = answers?.Troops.Values.Select(Library.Get).FirstOrDefault(entry => entry?.BannerlordCulture is not null)?.BannerlordCulture;
            string? fromChampions = fromTroops ?? answers?.Champions.Select(tier => Library.Get(tier.TroopId)).FirstOrDefault(entry => entry?.BannerlordCulture is not null)?.BannerlordCulture;
            target = fromChampions;
        }
        return !string.IsNullOrEmpty(target) && !string.Equals(target, culture, StringComparison.OrdinalIgnoreCase) && set.Culture(target) is not null ? target : null;
    }
    /// <summary>
    /// Builds the ordered list of culture files consulted for a culture; earlier files win in Rows,
    /// Ladder and Guards. Add skips missing files and any file already listed, so the chain holds
    /// at most three entries and may be empty.
    /// </summary>
    private List<TroopPackCulture> Answering(JalleDex.Core.Mapping.TroopPackSet set, string culture)
    {
        var chain = new List<TroopPackCulture>();
        // Static, so the set and list travel in a tuple passed by ref instead of being captured.
        static void Add(string id, ref (JalleDex.Core.Mapping.TroopPackSet set, List<TroopPackCulture> chain) a) { TroopPackCulture? c = a.set.Culture(id); if (c is not null && !a.chain.Contains(c)) a.chain.Add(c); }
        (JalleDex.Core.Mapping.TroopPackSet set, List<TroopPackCulture> chain) acc = (set, chain);
        Add(culture, ref acc);
        string? target = acc.set.RemapOf(culture);
        // With no remap, the culture's own file is followed directly by its base culture.
        if (target is null) Add(BaseCultureIn(acc.set, culture), ref acc);
        else
        {
            // With a remap, the target comes right after the culture's own file.
            Add(target, ref acc);
            // A remap onto a culture that is not itself a base culture still
            // falls back to a base culture.
            if (!BaseCultureByKey.Values.Contains(target, StringComparer.OrdinalIgnoreCase)) Add(BaseCultureByKey.TryGetValue(target, out var plainBase) ? plainBase : BaseCultureIn(acc.set, culture), ref acc);
        }
        chain = acc.chain;
        return chain;
    }
    public IReadOnlyList<EditorRow> Rows(int year, string culture)
    {
        var set = Effective(year);
        List<TroopPackCulture> chain = Answering(set, culture);
        if (chain.Count == 0) return System.Array.Empty<EditorRow>(); // a CK3 culture nothing ships — not editable
        TroopPackCulture own = set.Culture(culture)!;
        var keys = new List<string>();
        // Keys are taken in chain order. The walk stops after the first file that answers every
        // base type, so fallbacks past it add no rows.
        foreach (TroopPackCulture answers in chain) { keys.AddRange(answers.StatedKeys); if (answers.AnswersEveryBaseType) break; }
        // `armoured_*` is the one key a file may write that is not a row: it seats
        // the era's armoured peasant in that CK3 culture's slot (ArmouredLevies).
        keys = keys.Where(key => !ArmouredLevies.IsRowKey(key)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Each key is filled from the first file in the chain that has it. FromBaseCulture is set
        // when that file is not the culture's own. A key no file fills keeps a null TroopId.
        var rows = keys.Select(key =>
        {
            TroopPackCulture? answers = chain.FirstOrDefault(candidate => candidate.Troop(key) is not null);
            var row = new EditorRow(EditorRowKind.Troop, key, 0, answers?.Troop(key), answers is not null && !ReferenceEquals(answers, own));
            return ElephantsOf(set, chain, own, culture, row) ?? row;
        }).ToList();
        // Display order is levy rows, armoured levy rows, other named troops, champion rungs by
        // MinProwess, guard rungs by MinLevel, then rows with no troop.
        IEnumerable<EditorRow> placed = rows.Where(row => IsLevy(row.Key) && row.TroopId is not null);
        IEnumerable<EditorRow> troops = rows.Where(row => !IsLevy(row.Key) && row.TroopId is not null);
        IEnumerable<EditorRow> unnamed = rows.Where(row => row.TroopId is null);
        // Champions and guards are taken whole from the first file with a non-empty ladder; rungs
        // are never mixed across files.
        TroopPackCulture? championAnswers = chain.FirstOrDefault(answers => answers.Champions.Count > 0);
        IReadOnlyList<HeroTier> champions = championAnswers?.Champions ?? System.Array.Empty<HeroTier>();
        bool championsAreBase = !ReferenceEquals(championAnswers, own);
        TroopPackCulture? guardAnswers = chain.FirstOrDefault(answers => answers.KingsGuard.Count > 0);
        IReadOnlyList<KingsGuardTier> guards = guardAnswers?.KingsGuard ?? System.Array.Empty<KingsGuardTier>();
        bool guardsAreBase = !ReferenceEquals(guardAnswers, own);
        return placed.Concat(ArmouredRows(year, chain, own)).Concat(troops).Concat(champions.OrderBy(tier => tier.MinProwess).Select(tier => new EditorRow(EditorRowKind.Champion, string.Empty, tier.MinProwess, tier.TroopId, championsAreBase))).Concat(guards.OrderBy(tier => tier.MinLevel).Select(tier => new EditorRow(EditorRowKind.Guard, string.Empty, tier.MinLevel, tier.TroopId, guardsAreBase))).Concat(unnamed).ToList();
    }
    private EditorRow? ElephantsOf(JalleDex.Core.Mapping.TroopPackSet effective, IReadOnlyList<TroopPackCulture> chain, TroopPackCulture own, string culture, EditorRow row)
    {
        // The plain row stands (null is returned) when elephants are off or the key is not an
        // elephant row. It also stands when an editor pack already wrote this troop for the key,
        // so an edited elephant row keeps its own troop.
        if (!_warElephants || !WarElephants.IsRowKey(row.Key) || (row.TroopId is not null && WrittenByAnEditor(effective, chain, row.Key, row.TroopId))) return null;
        // The mount depends on the row key and, when known, the culture's heritage.
        RequestMount mount = WarElephants.Mount(row.Key, _heritageByKey.TryGetValue(culture, out var heritage) ? heritage : null);
        // Files are tried in chain order, and within each file the rider keys in
        // WarElephants.RiderKeys order; the first rider found becomes the row's troop.
        foreach (TroopPackCulture answers in chain)
            foreach (string key in WarElephants.RiderKeys)
                if (answers.Troop(key) is { } rider)
                    return new EditorRow(EditorRowKind.Troop, row.Key, 0, rider, !ReferenceEquals(answers, own), mount);
        // No rider anywhere: the row still shows the mount, but with no troop and not marked as
        // from a base culture.
        return row with { TroopId = null, FromBaseCulture = false, Rides = mount };
    }
    /// <summary>
    /// True when some editor module's pack, for a file id in the chain, resolves the key (or
    /// failing that the first elephant row key it has) to this troop.
    /// </summary>
    private static bool WrittenByAnEditor(JalleDex.Core.Mapping.TroopPackSet effective, IReadOnlyList<TroopPackCulture> chain, string key, string troop) => effective.Packs.Any(pack => BannerlordModuleFolder.IsEditor(pack.Module)
        && chain.Any(file => pack.Cultures.TryGetValue(file.Id, out TroopPackCulture? answers) && new[] { key }.Concat(WarElephants.RowKeys).Select(answers.Troop).FirstOrDefault(found => found is not null) is { } first && Same(first!, troop)));
    private List<string> ElephantTargets(int year, EditorRow row)
    {
        // The values of both base maps count as base cultures and are never targets.
        var bases = new System.Collections.Generic.HashSet<string>(BaseCultureByKey.Values.Concat(_ck3Cultures.Values), StringComparer.OrdinalIgnoreCase);
        // Rows is rebuilt for every shown culture, so this is costly. A culture is a target when
        // it shows a troop row with the same key, troop and mount.
        return Cultures(year).Where(id => !bases.Contains(id))
            .Where(id => Rows(year, id).Any(other => other.Kind == EditorRowKind.Troop && Same(other.Key, row.Key) && Same(other.TroopId, row.TroopId) && Equals(other.Rides, row.Rides))).ToList();
    }
    /// <summary>
    /// Counts the cultures in the effective set whose own file names the troop in any troop key,
    /// champion rung or guard rung.
    /// </summary>
    public int CulturesUsing(int year, string troopId) { var set = Effective(year); return set.CultureIds.Count(id => Names(set.Culture(id)!, troopId)); }
    /// <summary>How many cultures one row's edit lands in.</summary>
    public int CulturesUsing(int year, EditorRow row)
    {
        // A row with no troop lands nowhere; armoured and elephant rows are counted the way
        // Targets would spread them, and any other row by its troop id.
        if (row is null || row.TroopId is null) return 0;
        if (row.Kind == EditorRowKind.ArmouredLevy) return ArmouredTargets(year, row).Count;
        if (row.Rides is not null) return ElephantTargets(year, row).Count;
        return CulturesUsing(year, row.TroopId);
    }

    // ---- Armoured levies ---------------------------------------------------------

    /// <summary>The armoured levy rows for the bands between this date and the next
    /// listed one.</summary>
    private IEnumerable<EditorRow> ArmouredRows(int year, IReadOnlyList<TroopPackCulture> chain, TroopPackCulture own)
    {
        // The next listed date after this year, or null when this is the last one. Example: Years
        // {900, 1100} and year 900 give 1100.
        int? viewed = Years.Where(date => date > year).Select(date => (int?)date).FirstOrDefault();
        foreach (ArmouredLevyBand band in ArmouredLevies.BandsBetween(year, viewed))
            if (ArmouredAnswer(chain, band) is { } found)
                yield return new EditorRow(EditorRowKind.ArmouredLevy, ArmouredLevies.RowKeyFor(band), 0, found.Troop, !ReferenceEquals(found.Answers, own));
    }

    /// <summary>
    /// A stated armoured row wins. Otherwise one is derived from the chain's first levy, taking
    /// "levy" before "levies". The answering file is returned too, so callers can tell whether it
    /// is the culture's own.
    /// </summary>
    private static (string Troop, TroopPackCulture Answers)? ArmouredAnswer(IReadOnlyList<TroopPackCulture> chain, ArmouredLevyBand band)
    {
        if (ArmouredLevies.RowIn(chain, band) is { } stated) return stated;
        // No stated row: derive one from the first file that has a levy.
        TroopPackCulture? own = chain.FirstOrDefault(file => file.Troop("levy") is not null || file.Troop("levies") is not null);
        string? seed = own is null ? null : ArmouredLevies.For(own.Troop("levy") ?? own.Troop("levies")!, band);
        return seed is null ? null : (seed, own!);
    }

    /// <summary>Which band a shown armoured row belongs to.</summary>
    private static ArmouredLevyBand BandOf(EditorRow row, int year) =>
        string.Equals(row.Key, "armoured_levy_late", StringComparison.OrdinalIgnoreCase)
            ? ArmouredLevyBand.Late
            : year >= 1050 ? ArmouredLevyBand.Mid : ArmouredLevyBand.Early;

    /// <summary>Every culture file this date seats the troop in.</summary>
    private IReadOnlyList<string> ArmouredTargets(int year, EditorRow row)
    {
        // Each culture is resolved through its own chain. The answering file's id is collected
        // when its troop matches the row, without repeats. A base culture that many cultures fall
        // back to therefore appears once, as one file.
        JalleDex.Core.Mapping.TroopPackSet set = Effective(year);
        ArmouredLevyBand band = BandOf(row, year);
        var names = new List<string>();
        foreach (string culture in set.CultureIds)
            if (ArmouredAnswer(Answering(set, culture), band) is { } found && Same(found.Troop, row.TroopId) && !names.Contains(found.Answers.Id, StringComparer.OrdinalIgnoreCase)) names.Add(found.Answers.Id);
        return names;
    }
    /// <summary>
    /// Writes an edited troop and points rows at it, then returns the troop id written.
    /// </summary>
    public string Save(int year, string culture, EditorRow row, EditedTroop edited, EditorScope scope, bool copyForward)
    {
        if (edited is null) throw new System.ArgumentNullException(nameof(edited));
        // Throws when the row's troop is not in the library.
        TroopEntry entry = Library.Get(row.TroopId) ?? throw new System.InvalidOperationException($"'{row.TroopId}' is not a troop this screen can read.");
        string origin = Custom.OriginOf(entry.Id);
        string id = ChooseId(year, culture, row, entry.Id, origin, scope);
        // With copyForward, the row is looked up again on each later listed date, and dates where
        // it has no troop are skipped. ToList fixes every target before any write; SetRow clears
        // the cache and changes Custom, and the lazy Targets iterator would otherwise read the
        // edited state.
        var targets = TargetYears(year, copyForward).Select(y => (Year: y, Row: y == year ? row : RowAt(y, culture, row))).Where(target => target.Row?.TroopId is not null)
            .SelectMany(target => Targets(target.Year, culture, target.Row!, scope).Select(place => (target.Year, place.File, place.Row))).ToList();
        // Must run before the overwrite below, because it copies the previous XML for rows that
        // are not being saved to.
        if (Custom.Troops.TryGetValue(id, out var before)) KeepForTheRowsNotSavedTo(id, before, targets, origin);
        XElement saved = edited.ToXml(entry, id, origin);
        Custom.Troops[id] = saved;
        Library.Put(Book.ModuleId, saved);
        // Each (date, file, row) target is pointed at the id, then Tidy drops whatever no longer
        // has a use.
        foreach (var target in targets) SetRow(target.Year, target.File, target.Row, id);
        Tidy();
        return id;
    }
    /// <summary>
    /// Every custom troop key, champion rung or guard rung that points at this id, but is not a
    /// save target, is moved to its own copy of the old XML. Those rows keep their old troop when
    /// the id's XML is replaced.
    /// </summary>
    private void KeepForTheRowsNotSavedTo(string id, XElement before, IReadOnlyList<(int Year, string File, EditorRow Row)> targets, string origin)
    {
        foreach (var year in Custom.Years.ToList())
            foreach (var culture in year.Value.ToList())
            {
                CustomCulture rows = culture.Value;
                // The keys are snapshot with ToList because the loop writes into the same Troops
                // dictionary.
                foreach (string key in rows.Troops.Where(pair => SameElement(pair.Value, id)).Select(pair => pair.Key).ToList())
                {
                    EditorRowKind kind = ArmouredLevies.IsRowKey(key) ? EditorRowKind.ArmouredLevy : EditorRowKind.Troop;
                    // Armoured keys are matched as armoured rows, all others as troop rows, by
                    // date, file and key.
                    if (!targets.Any(target => target.Year == year.Key && Same(target.File, culture.Key) && target.Row.Kind == kind && (kind == EditorRowKind.Troop || kind == EditorRowKind.ArmouredLevy ? Same(target.Row.Key, key) : target.Row.Threshold == 0))) rows.Troops[key] = Keep(year.Key, culture.Key, key);
                }
                // A rung is kept unless a champion target names the same date, file and
                // MinProwess; kept rungs get a copy named champion{MinProwess}.
                if (rows.Champions is not null) rows.Champions = rows.Champions.Select(tier => SameElement(tier.TroopId, id) && !targets.Any(target => target.Year == year.Key && Same(target.File, culture.Key) && target.Row.Kind == EditorRowKind.Champion && target.Row.Threshold == tier.MinProwess) ? new JalleDex.Core.Mapping.HeroTier(tier.MinProwess, Keep(year.Key, culture.Key, $"champion{tier.MinProwess}")) : tier).ToList();
                if (rows.Guards is not null) rows.Guards = rows.Guards.Select(tier => SameElement(tier.TroopId, id) && !targets.Any(target => target.Year == year.Key && Same(target.File, culture.Key) && target.Row.Kind == EditorRowKind.Guard && target.Row.Threshold == tier.MinLevel) ? new JalleDex.Core.Mapping.KingsGuardTier(tier.MinLevel, Keep(year.Key, culture.Key, $"guard{tier.MinLevel}")) : tier).ToList();
            }
        _effective.Clear();

        string Keep(int year, string culture, string rowName)
        {
            // A name that is taken, or equals the id being saved, gets a counter. Example: a clash
            // tries the new id plus "_2", then "_3", and so on.
            string kept = CustomTroopsPack.NewId(Book, culture, year, rowName, origin); int n = 2;
            while (Custom.Troops.ContainsKey(kept) || SameElement(kept, id)) { kept = CustomTroopsPack.NewId(Book, culture, year, rowName, origin) + "_" + n.ToString(CultureInfo.InvariantCulture); n++; }
            // The copy's id attribute is set to its new id before it is stored in Custom and the
            // library.
            var copy = new XElement(before); copy.SetAttributeValue("id", kept); Custom.Troops[kept] = copy; Library.Put(Book.ModuleId, copy);
            return kept;
        }
        static bool SameElement(string candidate, string current) => Same(candidate, current);
    }
    /// <summary>
    /// Throws when troopId is not in the library. Writes only in this culture, on this date and,
    /// with copyForward, each later listed date where the row still exists. ToList resolves every
    /// later row before SetRow starts changing the cache.
    /// </summary>
    public void Point(int year, string culture, EditorRow row, string troopId, bool copyForward)
    { if (Library.Get(troopId) is null) throw new System.InvalidOperationException($"'{troopId}' is not a troop this screen can read."); foreach (var target in TargetYears(year, copyForward).Select(y => (Year: y, Row: y == year ? row : RowAt(y, culture, row))).Where(target => target.Row is not null).ToList()) SetRow(target.Year, culture, target.Row!, troopId); Tidy(); }
    /// <summary>
    /// Removes this culture's custom answer for one row on one date. There is nothing to undo when
    /// the culture has no custom entry there, but the cache is still cleared.
    /// </summary>
    public void Revert(int year, string culture, EditorRow row)
    {
        _effective.Clear();
        CustomCulture? rows = Custom.FindCulture(year, culture); if (rows is null) return;
        switch (row.Kind)
        {
            case EditorRowKind.Troop:
            // Troop and armoured rows are simple keys, so removing the key restores whatever the
            // chain answers.
            case EditorRowKind.ArmouredLevy: rows.Troops.Remove(row.Key); break;
            case EditorRowKind.Champion:
                if (rows.Champions is not null)
                {
                    IReadOnlyList<HeroTier> shippedLadder = ShippedChampions(year, culture);
                    // Example: shipped {0:a, 100:b}, custom {0:a, 100:c}. Reverting 100 gives
                    // {0:a, 100:b}, every rung matches shipped, and the custom ladder becomes
                    // null. A rung the shipped ladder lacks stays custom.
                    HeroTier? shippedRung = shippedLadder.FirstOrDefault(tier => tier.MinProwess == row.Threshold);
                    rows.Champions = rows.Champions.Select(tier => tier.MinProwess == row.Threshold && shippedRung is not null ? shippedRung : tier).ToList();
                    // A ladder that matches the shipped one again is dropped.
                    if (rows.Champions.All(tier => shippedLadder.Any(shipped => shipped.MinProwess == tier.MinProwess && string.Equals(shipped.TroopId, tier.TroopId, StringComparison.OrdinalIgnoreCase)))) rows.Champions = null;
                }
                break;
            case EditorRowKind.Guard:
                if (rows.Guards is not null)
                {
                    IReadOnlyList<KingsGuardTier> shippedGuards = ShippedGuards(year, culture);
                    // Same as champions, keyed by MinLevel.
                    KingsGuardTier? shippedGuard = shippedGuards.FirstOrDefault(tier => tier.MinLevel == row.Threshold);
                    rows.Guards = rows.Guards.Select(tier => tier.MinLevel == row.Threshold && shippedGuard is not null ? shippedGuard : tier).ToList();
                    if (rows.Guards.All(tier => shippedGuards.Any(shipped => shipped.MinLevel == tier.MinLevel && string.Equals(shipped.TroopId, tier.TroopId, StringComparison.OrdinalIgnoreCase)))) rows.Guards = null;
                }
                break;
        }
        Tidy();
    }
    /// <summary>
    /// Read from the merged set, so a custom remap and a shipped remap show alike.
    /// </summary>
    public string? RemapOf(int year, string culture) => Effective(year).RemapOf(culture);
    public IReadOnlyList<string> RemapChoices(int year, string culture)
    {
        // Tabbed books never remap.
        if (Book.DatedByTabs) return System.Array.Empty<string>();
        var set = Effective(year);
        // Only a culture with rows of its own, and none that remaps back onto
        // this one.
        return set.CultureIds
            .Where(id => !Same(id, culture) && !Same(set.RemapOf(id), culture))
            .Where(id => { var rows = set.Culture(id); return rows.Troops.Count > 0 || rows.Champions.Count > 0 || rows.KingsGuard.Count > 0; })
            .OrderBy(id => BaseCultureByKey.Values.Contains(id, StringComparer.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// Sets or clears a culture's remap. A null target clears; a target must be among RemapChoices
    /// or this throws.
    /// </summary>
    public void Remap(int year, string culture, string? target, bool copyForward)
    {
        if (Book.DatedByTabs) throw new System.InvalidOperationException($"The {Book.DisplayName}'s rows never remap.");
        if (target is not null && !RemapChoices(year, culture).Contains(target, StringComparer.OrdinalIgnoreCase)) throw new System.InvalidOperationException($"'{culture}' cannot fight as '{target}'.");
        string? before = Custom.FindCulture(year, culture)?.RemapTo;
        // Changing only this date drops the old remap from the unlisted eras
        // after it.
        if (!copyForward && before is not null) DropFromUnlisted(year, culture, before);
        // Clearing touches only dates that already hold a custom entry. Setting is skipped on any
        // date whose effective set lacks the target.
        foreach (int date in RemapYears(year, copyForward)) if (target is null) { CustomCulture? rows = Custom.FindCulture(date, culture); if (rows is not null) rows.RemapTo = null; } else if (Effective(date).Culture(target) is not null) Custom.Culture(date, culture).RemapTo = target;
        Tidy();
    }
    /// <summary>
    /// Mirrors Remap's write condition, so this is true only when Remap with the same arguments
    /// would change some date.
    /// </summary>
    public bool RemapChanges(int year, string culture, string? target, bool copyForward)
    {
        return RemapYears(year, copyForward).Any(date => !Same(Custom.FindCulture(date, culture)?.RemapTo, target) && (target is null || Effective(date).Culture(target) is not null));
    }
    /// <summary>
    /// Drops every custom answer on this date and returns whether there were any.
    /// </summary>
    public bool RestoreEra(int year)
    {
        if (Custom.Years.TryGetValue(year, out var era))
            // A remap staged on the dates this date shows is removed with this date:
            // undoing that date's own change must not leave a swap standing that the
            // screen never shows again.
            foreach (KeyValuePair<string, CustomCulture> pair in era.Where(pair => pair.Value.RemapTo is not null).ToList())
                DropFromUnlisted(year, pair.Key, pair.Value.RemapTo!);
        bool removed = Custom.Years.Remove(year);
        Tidy();
        return removed;
    }
    public IReadOnlyList<string> Import(CustomTroopsPack imported)
    {
        if (imported is null) throw new System.ArgumentNullException(nameof(imported));
        // Each imported element is copied into the library under this book's module. The returned
        // ids are all of imported's troop keys, whether or not Tidy then purges any.
        Custom.Merge(imported); foreach (XElement element in imported.Troops.Values) Library.Put(Book.ModuleId, new XElement(element)); Tidy(); return imported.Troops.Keys.ToList();
    }
    /// <summary>
    /// Troop and armoured rows count as custom when their key is present. Custom ladders are stored
    /// whole, so a champion or guard rung counts only when it differs from the shipped rung at that
    /// threshold.
    /// </summary>
    public bool HasCustomAnswer(int year, string culture, EditorRow row)
    {
        CustomCulture? rows = Custom.FindCulture(year, culture);
        return row.Kind switch
        {
            EditorRowKind.Troop or EditorRowKind.ArmouredLevy => rows?.Troops.ContainsKey(row.Key) ?? false,
            EditorRowKind.Champion => rows?.Champions?.Any(tier => tier.MinProwess == row.Threshold && !ShippedChampions(year, culture).Any(shipped => shipped.MinProwess == tier.MinProwess && string.Equals(shipped.TroopId, tier.TroopId, StringComparison.OrdinalIgnoreCase))) == true,
            _ => rows?.Guards?.Any(tier => tier.MinLevel == row.Threshold && !ShippedGuards(year, culture).Any(shipped => shipped.MinLevel == tier.MinLevel && string.Equals(shipped.TroopId, tier.TroopId, StringComparison.OrdinalIgnoreCase))) == true,
        };
    }
    /// <summary>
    /// Kits with no items are ignored. Cavalry and HorseArcher count as mounted, without regard to
    /// case. Each warning is added at most once. Example: an Infantry troop with one horsed kit
    /// gets only HorseInFootGroup.
    /// </summary>
    public static IReadOnlyList<KitWarning> Warnings(EditedTroop edited)
    {
        if (edited is null) throw new System.ArgumentNullException(nameof(edited));
        var kits = edited.Kits.Where(kit => kit.Items.Any()).ToList();
        bool mountedGroup = string.Equals(edited.Group, "Cavalry", System.StringComparison.OrdinalIgnoreCase) || string.Equals(edited.Group, "HorseArcher", System.StringComparison.OrdinalIgnoreCase);
        var warnings = new List<KitWarning>();
        if (!mountedGroup && kits.Any(kit => kit.HasHorse)) warnings.Add(KitWarning.HorseInFootGroup);
        if (mountedGroup && kits.Any(kit => !kit.HasHorse)) warnings.Add(KitWarning.NoHorseInMountedGroup);
        return warnings;
    }
    /// <summary>
    /// With copyForward, this gives the listed dates from this year on; the year itself is included
    /// only if it is listed.
    /// </summary>
    private IEnumerable<int> TargetYears(int year, bool copyForward) => copyForward ? Years.Where(y => y >= year) : new[] { year };

    /// <summary>The dates a remap is written on: the target years and, when copying
    /// forward, the unlisted later eras too.</summary>
    private IReadOnlyList<int> RemapYears(int year, bool copyForward) => TargetYears(year, copyForward).Concat(copyForward ? Unlisted(year) : System.Linq.Enumerable.Empty<int>()).Distinct().OrderBy(date => date).ToList();

    /// <summary>The era start years after `year` that are not listed dates.</summary>
    private System.Collections.Generic.IEnumerable<int> Unlisted(int year)
    {
        // Tabbed books have no unlisted eras.
        if (Book.DatedByTabs) return System.Linq.Enumerable.Empty<int>();
        // Era start years past this year that Years does not list.
        return EquipmentEras.All.Select(EquipmentEras.FromYear).Where(date => date > year && !Years.Contains(date));
    }

    /// <summary>Removes a remap to `target` from the unlisted dates past `year` — but
    /// only while `year` is the last listed one.</summary>
    private void DropFromUnlisted(int year, string culture, string target)
    {
        // Acts only when the year is the last listed date; any other year returns without change.
        if (Years.Count == 0 || Years[Years.Count - 1] != year) return;
        foreach (CustomCulture rows in Unlisted(year).Select(date => Custom.FindCulture(date, culture)))
            if (rows is not null && Same(rows.RemapTo, target)) rows.RemapTo = null;
    }
    /// <summary>
    /// For the every-culture scope, an existing custom id is reused unless the row is an elephant
    /// row; otherwise a new "all" id is made, named by the key only for elephant rows. Other scopes
    /// get a fresh id per culture, date and row name, such as "champion100" for the champion rung
    /// at 100.
    /// </summary>
    private string ChooseId(int year, string culture, EditorRow row, string current, string origin, EditorScope scope)
    {
        if (scope == EditorScope.EveryCultureUsingIt) return row.Rides is null && CustomTroopsPack.IsCustomId(Book, current) ? current : CustomTroopsPack.NewId(Book, "all", year, row.Rides is null ? null : row.Key, origin);
        string name = row.Kind switch { EditorRowKind.Champion => $"champion{row.Threshold}", EditorRowKind.Guard => $"guard{row.Threshold}", _ => row.Key };
        return CustomTroopsPack.NewId(Book, culture, year, name, origin);
    }
    /// <summary>
    /// The same row on another date: same kind, threshold and key, without regard to case.
    /// </summary>
    private EditorRow? RowAt(int year, string culture, EditorRow row) => Rows(year, culture).FirstOrDefault(candidate => candidate.Kind == row.Kind && candidate.Threshold == row.Threshold && string.Equals(candidate.Key, row.Key, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// True when any troop key, champion rung or guard rung of this file names the troop.
    /// </summary>
    private static bool Names(JalleDex.Core.Mapping.TroopPackCulture culture, string troopId) => culture.Troops.Values.Any(id => Same(id, troopId)) || culture.Champions.Any(tier => Same(tier.TroopId, troopId)) || culture.KingsGuard.Any(tier => Same(tier.TroopId, troopId));
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static bool IsLevy(string key) => string.Equals(key, "levy", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "levies", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Champion and guard edits copy the whole ladder into Custom with one rung replaced. A custom
    /// ladder therefore holds every rung, taken from the custom ladder if one exists, else from the
    /// effective chain. Example: effective {0:a, 100:b} with rung 100 set to c stores {0:a, 100:c}.
    /// </summary>
    private void SetRow(int year, string culture, EditorRow row, string troopId)
    {
        IReadOnlyList<HeroTier>? ladder = row.Kind == EditorRowKind.Champion ? LadderToEdit(year, culture, Custom.Culture(year, culture)) : null;
        IReadOnlyList<KingsGuardTier>? guards = row.Kind == EditorRowKind.Guard ? GuardsToEdit(year, culture, Custom.Culture(year, culture)) : null;
        _effective.Clear();
        CustomCulture rows = Custom.Culture(year, culture);
        switch (row.Kind)
        {
            case EditorRowKind.Troop:
            case EditorRowKind.ArmouredLevy: rows.Troops[row.Key] = troopId; break;
            case EditorRowKind.Champion: rows.Champions = ladder!.Select(tier => tier.MinProwess == row.Threshold ? new JalleDex.Core.Mapping.HeroTier(tier.MinProwess, troopId) : tier).ToList(); break;
            case EditorRowKind.Guard: rows.Guards = guards!.Select(tier => tier.MinLevel == row.Threshold ? new JalleDex.Core.Mapping.KingsGuardTier(tier.MinLevel, troopId) : tier).ToList(); break;
        }
    }
    private IReadOnlyList<HeroTier> LadderToEdit(int year, string culture, CustomCulture rows) => rows.Champions ?? Ladder(Effective(year), culture);
    private IReadOnlyList<KingsGuardTier> GuardsToEdit(int year, string culture, CustomCulture rows) => rows.Guards ?? Guards(Effective(year), culture);
    private IReadOnlyList<HeroTier> ShippedChampions(int year, string culture) => Ladder(ShippedAt(year), culture);
    private IReadOnlyList<KingsGuardTier> ShippedGuards(int year, string culture) => Guards(ShippedAt(year), culture);
    /// <summary>
    /// The first file in the chain with any champions supplies the whole ladder; empty when none
    /// has one.
    /// </summary>
    private IReadOnlyList<HeroTier> Ladder(JalleDex.Core.Mapping.TroopPackSet set, string culture) => Answering(set, culture).FirstOrDefault(answers => answers.Champions.Count > 0)?.Champions ?? System.Array.Empty<HeroTier>();
    private IReadOnlyList<KingsGuardTier> Guards(JalleDex.Core.Mapping.TroopPackSet set, string culture) => Answering(set, culture).FirstOrDefault(answers => answers.KingsGuard.Count > 0)?.KingsGuard ?? System.Array.Empty<KingsGuardTier>();
    /// <summary>
    /// Runs after every write so the cache and library never keep purged troops.
    /// </summary>
    private void Tidy() { _effective.Clear(); foreach (string id in Custom.Purge()) Library.Remove(id); }
    /// <summary>
    /// Lazy: nothing is computed until enumerated, so callers that write must materialize it first.
    /// </summary>
    private IEnumerable<(string File, EditorRow Row)> Targets(int year, string culture, EditorRow row, EditorScope scope)
    {
        // The current-culture scope writes only the row as given.
        if (scope == EditorScope.WriteInCurrentCulture) { yield return (culture, row); yield break; }
        if (row.Kind == EditorRowKind.ArmouredLevy)
        {
            // Every culture this date seats the troop in. With none found, the
            // current culture is written so the edit is not lost.
            IReadOnlyList<string> names = ArmouredTargets(year, row);
            foreach (string name in names) yield return (name, new EditorRow(EditorRowKind.ArmouredLevy, row.Key, 0, row.TroopId, false));
            if (names.Count == 0) yield return (culture, row);
            yield break;
        }
        if (row.Rides is not null)
        {
            // Cultures that show the same elephant row with the same troop and mount.
            List<string> places = ElephantTargets(year, row);
            // The culture being edited is always written too.
            if (!places.Contains(culture, System.StringComparer.OrdinalIgnoreCase)) places.Add(culture);
            foreach (string file in places) yield return (file, new EditorRow(EditorRowKind.Troop, row.Key, 0, row.TroopId, false, row.Rides));
            yield break;
        }
        // Otherwise every culture file whose own troops, champions or guards name the troop gets a
        // target row for each such place, never marked as from a base culture.
        var set = Effective(year); bool found = false;
        foreach (string id in set.CultureIds.ToList())
        {
            var other = set.Culture(id);
            foreach (string key in other.Troops.Where(pair => Same(pair.Value, row.TroopId)).Select(pair => pair.Key).ToList()) { found = true; yield return (id, new EditorRow(EditorRowKind.Troop, key, 0, row.TroopId, false)); }
            foreach (HeroTier tier in other.Champions.Where(tier => Same(tier.TroopId, row.TroopId)).ToList()) { found = true; yield return (id, new EditorRow(EditorRowKind.Champion, string.Empty, tier.MinProwess, row.TroopId, false)); }
            foreach (KingsGuardTier tier in other.KingsGuard.Where(tier => Same(tier.TroopId, row.TroopId)).ToList()) { found = true; yield return (id, new EditorRow(EditorRowKind.Guard, string.Empty, tier.MinLevel, row.TroopId, false)); }
        }
        // No culture names the troop: write the row in the current culture.
        if (!found) yield return (culture, row);
    }
}
