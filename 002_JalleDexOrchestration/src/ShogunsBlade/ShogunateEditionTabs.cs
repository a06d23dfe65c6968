using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using JalleDex.Core;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// The Shogunate edition's overlay: its own tab list and the packs those
/// tabs name, a table homing cultures in regions, and the optional clan
/// troops, trait sets and sashimono beside them.
/// </summary>
public sealed class ShogunateEditionTabs
{
    public const string Culture = "japanese";
    /// <summary>The folder the overlay's tab files live in, under the module's data folder.</summary>
    public const string Folder = "sbse_tabs";
    /// <summary>The tab list inside <see cref="Folder"/>.</summary>
    public const string ListFile = "tabs.json";
    /// <summary>
    /// These files sit directly in the module's data folder, not in Folder.
    /// </summary>
    public const string RegionsFile = "sbse_regions.json";
    public const string ClansFile = "sbse_clans.json";
    public const string TraitsFile = "sbse_traits.json";
    public const string SashimonoFile = "sbse_sashimono.json";

    /// <summary>Which region each culture is homed in, keyed by culture key,
    /// valued by region name.</summary>
    private readonly IReadOnlyDictionary<string, string> _regions;
    /// <summary>The edition's tabs in load order, each with the year it
    /// starts.</summary>
    public IReadOnlyList<ShogunateEditionTab> Tabs { get; }
    /// <summary>The packs inside the overlay's own tabs, read once.</summary>
    public IReadOnlyList<TroopPack> Packs { get; }

    private ShogunateEditionTabs(
        IReadOnlyList<ShogunateEditionTab> tabs, IReadOnlyList<TroopPack> packs,
        IReadOnlyDictionary<string, string> regions,
        IReadOnlyDictionary<string, ClanTroops> clans,
        TraitSets traitSets, ShogunateEditionSashimono sashimono)
    {
        Tabs = tabs;
        Packs = packs;
        _regions = regions;
        Clans = clans;
        TraitSets = traitSets;
        Sashimono = sashimono;
    }

    /// <summary>The trait sets the overlay gives its war gear.</summary>
    public TraitSets TraitSets { get; }

    /// <summary>Who wears a banner pole, and from when.</summary>
    public ShogunateEditionSashimono? Sashimono { get; }

    /// <summary>Reads and validates the sashimono table.  Null when there is no
    /// file, or, with a warning, when it cannot be read.</summary>
    public static ShogunateEditionSashimono? ReadSashimono(
        string path, List<JalleDex.Core.Issue>? warnings = null)
    {
        if (!File.Exists(path))
        {
            // A missing file is not a warning. Only a file that exists but cannot be read adds
            // one.
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;

            // Each group must be a non-empty array of non-blank strings. A non-string flag throws
            // InvalidOperationException from GetString, which the catch below turns into a
            // warning.
            IReadOnlyList<string> Flags(string group) =>
                root.GetProperty(group).EnumerateArray()
                    .Select(flag =>
                    {
                        var value = flag.GetString();
                        if (value is null || value.Trim().Length == 0)
                        {
                            throw new FormatException(
                                $"a flag of the {group} names no item");
                        }
                        return value;
                    })
                    .ToList() is { Count: > 0 } flags
                    ? flags
                    : throw new FormatException($"the {group} have no flag");

            // "from" is read before either flag group, so a bad year is reported ahead of a bad
            // flag.
            var from = root.GetProperty("from").GetInt32();
            if (from <= 0)
            {
                throw new FormatException("they give no year they start");
            }
            return new ShogunateEditionSashimono(from, Flags("riders"),
                Flags("foot"));
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException
                      or KeyNotFoundException or InvalidOperationException
                      or IOException or UnauthorizedAccessException)
        {
            warnings?.Add(new JalleDex.Core.Issue(
                JalleDex.Core.IssueSeverity.Warning, 0,
                $"ShōgunsBlade: Shogunate Edition: its sashimono could not be " +
                $"read ({exception.Message}), so nobody carries one."));
            return null;
        }
    }

    /// <summary>Reads and validates the trait set table.  Null when there is no
    /// file, or, with a warning, when it cannot be read.</summary>
    public static TraitSets? ReadTraits(
        string path, List<JalleDex.Core.Issue>? warnings = null)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var champions = new Dictionary<int, IReadOnlyList<TraitSet>>();
            foreach (var row in document.RootElement.GetProperty("champions")
                         .EnumerateObject())
            {
                // Keys are parsed with the invariant culture, so "1" and "+1" name the same entry
                // and the later row wins.
                champions[int.Parse(row.Name, NumberStyles.Integer,
                    CultureInfo.InvariantCulture)] = row.Value.EnumerateArray()
                    .Select(set => TraitSetOf(set)).ToList();
            }
            return new TraitSets(champions);
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException
                      or KeyNotFoundException or InvalidOperationException
                      or ArgumentException or IOException
                      or UnauthorizedAccessException)
        {
            warnings?.Add(new JalleDex.Core.Issue(
                JalleDex.Core.IssueSeverity.Warning, 0,
                $"ShōgunsBlade: Shogunate Edition: its trait sets could not be " +
                $"read ({exception.Message}), so everyone wears their kit as it is."));
            return null;
        }
    }

    /// <summary>One set, read and validated: it must give either kits or
    /// pieces, not both and not neither, and every slot it dresses must be
    /// an armour slot.</summary>
    private static TraitSet TraitSetOf(JsonElement set)
    {
        // An absent rule is null, meaning no condition. A present rule that is not a JSON boolean
        // throws.
        bool? Flag(JsonElement when, string name) =>
            when.TryGetProperty(name, out var value) ? value.GetBoolean() : null;

        static KeyValuePair<string, T> Pair<T>(JsonProperty slot, T value)
        {
            // Every slot in a kit or a piece list must be one of RequestPiece.Slots.
            if (!RequestPiece.Slots.Contains(slot.Name))
            {
                throw new FormatException(
                    $"a trait set dresses '{slot.Name}', which is no armour slot");
            }
            return new KeyValuePair<string, T>(slot.Name, value);
        }

        // A missing "when" or a bad set anywhere throws out of ReadTraits. The whole trait table
        // is then dropped, not just this set.
        var when = set.GetProperty("when");
        // An unknown rule is refused rather than dropped.
        foreach (var rule in when.EnumerateObject())
        {
            // This list must match the five rules read into TraitConditions below. A name accepted
            // here but not read there would be silently ignored.
            if (rule.Name is not ("female" or "trait" or "christian"
                                or "side_commander" or "government"))
            {
                throw new FormatException(
                    $"a trait set is worn where '{rule.Name}' says, which JalleDex does not know");
            }
        }
        var kits = set.TryGetProperty("kits", out var kitLists)
            ? kitLists.EnumerateArray().Select(kit => (IReadOnlyList<KeyValuePair<string, string>>)
                kit.EnumerateObject().Select(slot => Pair(slot, slot.Value.GetString())!).ToList()).ToList()
            : new List<IReadOnlyList<KeyValuePair<string, string>>>();
        var pieces = set.TryGetProperty("pieces", out var pieceLists)
            ? pieceLists.EnumerateObject().Select(slot =>
                Pair<IReadOnlyList<string>>(slot, slot.Value.EnumerateArray().Select(i => i.GetString()!).ToList())).ToList()
            : new List<KeyValuePair<string, IReadOnlyList<string>>>();
        // Relational operators bind tighter than ==, so this is (kits given) == (pieces given),
        // true when both or neither are given. An empty kit or an empty piece list also rejects
        // the set.
        if (kits.Count > 0 == pieces.Count > 0
            || kits.Any(k => k.Count == 0) || pieces.Any(p => p.Value.Count == 0))
        {
            throw new FormatException($"trait set '{set.GetProperty("set").GetString()}' gives no kit or piece to wear, or both");
        }
        string? Text(string name) =>
            when.TryGetProperty(name, out var now) ? now.GetString() : null;
        // Read from the set itself, not from "when". An absent list is empty.
        IReadOnlyCollection<string> Words(string rule)
        {
            if (!set.TryGetProperty(rule, out var words))
            {
                return System.Array.Empty<string>();
            }
            return words.EnumerateArray().Select(s => s.GetString()).ToList();
        }
        return new TraitSet(
            set.GetProperty("set").GetString()!,
            new TraitConditions(Flag(when, "female"), Text("trait"),
                Flag(when, "christian"), Flag(when, "side_commander"),
                Text("government")),
            kits, pieces, Words("where_empty"), Words("where_it_holds"));
    }

    /// <summary>The troops each clan wears instead of its culture's, keyed by
    /// the clan's key (<see cref="TroopResolver.ClanKey"/>).</summary>
    public IReadOnlyDictionary<string, ClanTroops> Clans { get; }

    /// <summary>The clans' own troops, read and validated.  No file is an
    /// empty table; a file that cannot be read is an empty table and a
    /// warning.</summary>
    public static IReadOnlyDictionary<string, ClanTroops> ReadClans(
        string path, List<JalleDex.Core.Issue>? warnings = null)
    {
        var clans = new Dictionary<string, ClanTroops>(System.StringComparer.Ordinal);
        if (!File.Exists(path))
        {
            // A missing clans file is an empty table, not null as for traits and sashimono.
            return clans;
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            // Step keys must parse as integers with the invariant culture.
            IReadOnlyDictionary<int, string> Steps(JsonElement steps) =>
                steps.EnumerateObject().ToDictionary(
                    p => int.Parse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture),
                    p => p.Value.GetString()!);
            foreach (var clan in document.RootElement.EnumerateObject())
            {
                // Without "regiments" the clan gets null, not an empty table.
                var regiments = clan.Value.TryGetProperty("regiments", out var found)
                    ? found.EnumerateObject().ToDictionary(
                        p => p.Name,
                        p =>
                        {
                            var troop = p.Value.GetString();
                            // A null or empty troop name rejects the whole clans file.
                            return troop is { Length: > 0 }
                                ? troop
                                : throw new FormatException(
                                    $"clan {clan.Name}'s men-at-arms for {p.Name} name no troop");
                        },
                        System.StringComparer.Ordinal)
                    : null;
                // Entries are keyed by ClanKey, not by the raw name. Two names giving the same key
                // leave only the later one.
                clans[TroopResolver.ClanKey(clan.Name)] = new ClanTroops(
                    Steps(clan.Value.GetProperty("champions")),
                    Steps(clan.Value.GetProperty("guard")),
                    regiments);
            }
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException
                      or KeyNotFoundException or InvalidOperationException
                      or IOException or UnauthorizedAccessException)
        {
            warnings?.Add(new JalleDex.Core.Issue(
                JalleDex.Core.IssueSeverity.Warning, 0,
                $"ShōgunsBlade: Shogunate Edition: its clans' troops could not be " +
                $"read ({exception.Message}), so its clans wear what their culture does."));
            // Clans read before the failure are dropped, so a bad file never leaves a half-filled
            // table.
            clans.Clear();
        }
        return clans;
    }

    /// <summary>
    /// The region the culture is homed in, or null where the table names
    /// none (<see cref="_regions"/>).
    /// </summary>
    public string? RegionOf(string cultureKey) =>
        _regions.TryGetValue(cultureKey, out var region) ? region : null;

    /// <summary>
    /// The last tab that has started by the given year, years before 867
    /// counting as 867; null when none has.
    /// </summary>
    public ShogunateEditionTab? ForYear(int year) =>
        Tabs.LastOrDefault(tab => tab.From <= System.Math.Max(867, year));

    /// <summary>
    /// Reads the edition's tab list and every pack its tabs name
    /// (EditionTabFiles), the region table, and the optional clan, trait set
    /// and sashimono files.  Null with a reason when the tab list, the region
    /// table or the packs are unusable.
    /// </summary>
    public static ShogunateEditionTabs? Read(
        string moduleData, out string problem, List<JalleDex.Core.Issue>? warnings = null)
    {
        if (moduleData is null)
        {
            throw new System.ArgumentNullException(nameof(moduleData));
        }

        var tabsFolder = Path.Combine(moduleData, Folder);
        var tabs = EditionTabFiles.ReadList(Path.Combine(tabsFolder, ListFile), out problem);
        if (tabs is null)
        {
            return null;
        }

        // Unlike the clan, trait and sashimono files, the region table is required. A missing file
        // throws FileNotFoundException, an IOException, and stops loading.
        var regions = ReadRegions(Path.Combine(moduleData, RegionsFile), out problem);
        if (regions is null)
        {
            return null;
        }

        // Tabs and packs are both built from this one ordering, so Tabs lists them in the same
        // order the packs merge.
        var ordered = EditionTabFiles.InLoadOrder(tabs);
        var issues = new List<JalleDex.Core.Issue>();
        var packs = EditionTabFiles.LoadPacks(
            tabsFolder, ordered, Folder, out problem, issues,
            true, true);
        if (packs is null)
        {
            return null;
        }

        // The clans, trait sets and sashimono are optional: a file that
        // cannot be read only adds a warning.
        var clans = ReadClans(Path.Combine(moduleData, ClansFile), issues);
        var traitSets = ReadTraits(Path.Combine(moduleData, TraitsFile), issues);
        var sashimono = ReadSashimono(Path.Combine(moduleData, SashimonoFile), issues);

        // Warnings reach the caller only when loading succeeds. On every null return above, the
        // ones gathered in issues are discarded.
        warnings?.AddRange(issues);
        // A successful read always reports an empty problem, whatever the calls above left in it.
        problem = string.Empty;
        return new ShogunateEditionTabs(
            ordered.Select(tab => new ShogunateEditionTab(tab.Id, tab.From)).ToList(), packs,
            regions, clans, traitSets, sashimono);
    }

    /// <summary>
    /// One merged pack set: the packs before, the edition's own packs, the
    /// packs after, and the editor's rows last.
    /// </summary>
    public TroopPackSet Between(
        IEnumerable<TroopPack> before, IEnumerable<TroopPack> after,
        IEnumerable<TroopPack>? editorRows = null) =>
        TroopPackSet.Merge(
            before.Concat(Packs).Concat(after)
                .Concat(editorRows ?? System.Array.Empty<TroopPack>()).ToList());

    /// <summary>
    /// The region table: a JSON object mapping each culture to a region name.
    /// A culture with a blank name, or a region that is blank, padded or holds
    /// '@', rejects the whole table.
    /// </summary>
    private static Dictionary<string, string>? ReadRegions(string path, out string problem)
    {
        // The document is declared outside the try, so only parsing is caught here. The using
        // block below still disposes it.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(File.ReadAllText(path));
        }
        catch (Exception exception) when (
            exception is IOException or System.UnauthorizedAccessException or JsonException)
        {
            problem = $"its region table, {path}, could not be read ({exception.Message})";
            return null;
        }

        using (document)
        {
            // Without this check, EnumerateObject would throw on an array or a scalar root.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                problem = $"its region table, {path}, is not a table of cultures";
                return null;
            }

            var regions = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var pair in document.RootElement.EnumerateObject())
            {
                // A non-string value becomes null and is refused just below.
                var region = pair.Value.ValueKind == JsonValueKind.String
                    ? pair.Value.GetString() : null;
                // A padded region or one holding '@' rejects the whole table, not just this row.
                if (string.IsNullOrWhiteSpace(pair.Name)
                    || string.IsNullOrWhiteSpace(region)
                    || region != region.Trim() || region.IndexOf('@') >= 0)
                {
                    problem = $"its region table, {path}, gives culture '{pair.Name}' no "
                        + "region a row can name";
                    return null;
                }
                // Names are trimmed and compared ignoring case, so " Kanto" and "kanto" are one
                // key and the later row wins.
                regions[pair.Name.Trim()] = region;
            }

            problem = string.Empty;
            return regions;
        }
    }
}
