using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Core.Battlefield;

namespace JalleDex.Core.Mapping;

/// <summary>
/// Loads troop packs: each immediate child folder of a root is one pack, named after the folder and loaded in ordinal
/// order. A pack folder holds culture XML files; its equipment era comes from <c>era.txt</c> or, without one, from the
/// folder name.
/// </summary>
public static class TroopPackLoader
{
    /// <summary>Load every pack under the root, plus the issues met — none of them a reason to stop.</summary>
    public static (TroopPackSet Packs, IReadOnlyList<Issue> Issues) LoadAll(
        string rootDirectory)
        => LoadAll(new[] { rootDirectory ?? throw new ArgumentNullException(nameof(rootDirectory)) });

    /// <summary>Load and merge every pack across all roots, in the order given.</summary>
    public static (TroopPackSet Packs, IReadOnlyList<Issue> Issues) LoadAll(IEnumerable<string> rootDirectories)
    {
        if (rootDirectories is null) throw new ArgumentNullException(nameof(rootDirectories));
        var issues = new List<Issue>();
        var packs = new List<TroopPack>();
        foreach (var root in rootDirectories)
        {
            // A null or missing root is skipped without an issue.
            if (root is null || !Directory.Exists(root)) continue;
            // Pack order is the folders' own order: later packs override earlier ones troop by troop.
            var packsInRoot = new List<TroopPack>();
            // Ordinal order keeps pack order the same on every machine and culture setting.
            foreach (var directory in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                var (pack, readIssues) = LoadPack(directory, ModuleOf(root));
                issues.AddRange(readIssues);
                if (pack is not null) packsInRoot.Add(pack);
            }
            foreach (var pack in packsInRoot)
            {
                var name = pack.Name.ToLowerInvariant();
                // A legacy era folder yields to the canonical folder of the same era in the same root.
                if ((name == "tribal" || name == "high_medieval" || name == "late_high_medieval") &&
                    packsInRoot.Any(p => p.From == pack.From && string.Equals(p.Name, EquipmentEras.Id(pack.From), StringComparison.OrdinalIgnoreCase)))
                {
                    issues.Add(new Issue(IssueSeverity.Warning, 0,
                        $"pack '{pack.Name}': canonical replacement is installed; legacy folder ignored."));
                    continue;
                }
                packs.Add(pack);
            }
        }
        // Roots merge in the order given, so packs under a later root override those under an
        // earlier one.
        return (TroopPackSet.Merge(packs), issues);
    }

    /// <summary>Read a pack's era from its <c>era.txt</c>. Without that file the folder name decides, else the pack is
    /// tribal — unless the folder name starts with <c>era_</c> and is not recognised, which is an error. A word in
    /// <c>era.txt</c> that is not recognised is an error too.</summary>
    public static (EquipmentEra? Era, Issue? Issue) ReadEra(string directory, string packName)
    {
        var path = Path.Combine(directory, "era.txt");
        if (!File.Exists(path))
        {
            var fromFolder = EraWord(packName);
            if (fromFolder is not null) return (fromFolder, null);
            // An unrecognised folder name starting with era_ is an error. Any other unrecognised
            // name quietly becomes Tribal.
            return packName.StartsWith("era_", StringComparison.OrdinalIgnoreCase)
                ? (null, new Issue(IssueSeverity.Error, 0, $"pack '{packName}': unknown equipment profile; pack ignored."))
                : (EquipmentEra.Tribal, null);
        }
        string raw;
        try { raw = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, new Issue(IssueSeverity.Error, 0, $"pack '{packName}': era.txt could not be read ({ex.Message}); pack ignored."));
        }
        var era = EraWord(raw);
        return era is not null
            ? (era, null)
            : (null, new Issue(IssueSeverity.Error, 0, $"pack '{packName}': era.txt says '{raw.Trim()}', which is not a canonical equipment profile "
                + "or a supported legacy era (tribal, early_medieval, high_medieval, late_high_medieval, late_medieval); pack ignored."));
    }

    /// <summary>An equipment-profile spelling, canonical first then legacy (case-insensitive): BOM allowed, an
    /// optional <c>culture_era_</c> prefix allowed, nothing else trimmed further.</summary>
    private static EquipmentEra? EraWord(string? raw)
    {
        // Canonical spellings are tried first, so the legacy table below only decides words that
        // TryParse rejects.
        if (EquipmentEras.TryParse(raw, out var parsed)) return parsed;
        // A leading byte-order mark and surrounding whitespace are dropped before the legacy
        // match. The prefix test runs on the lowered text.
        var trimmed = raw?.TrimStart('\uFEFF').Trim().ToLowerInvariant();
        if (trimmed is not null && trimmed.StartsWith("culture_era_", StringComparison.Ordinal))
            trimmed = trimmed.Substring("culture_era_".Length);
        return trimmed switch
        {
            "tribal" => EquipmentEra.Tribal,
            "early_medieval" => EquipmentEra.EarlyMedieval,
            "high_medieval" => EquipmentEra.HighMedieval,
            "late_high_medieval" => EquipmentEra.LateMedieval,
            "late_medieval" => EquipmentEra.Renaissance,
            _ => null,
        };
    }

    /// <summary>Load a single pack folder. The folder may nest (sub-folders are scanned too); a culture id defined
    /// in more than one file merges, later override.</summary>
    public static (TroopPack? Pack, IReadOnlyList<Issue> Issues) LoadPack(
        string directory, string? module = null)
    {
        if (directory is null) throw new ArgumentNullException(nameof(directory));
        var issues = new List<Issue>();
        // Trailing separators are trimmed first, because Path.GetFileName yields no name for
        // "packs/norse/". With the trim it gives "norse".
        var name = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        string[] files;
        try { files = Directory.GetFiles(directory, "*.xml", SearchOption.AllDirectories); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            issues.Add(new Issue(IssueSeverity.Error, 0, $"pack '{name}': could not be read: {ex.Message}"));
            return (null, issues);
        }

        var cultures = new Dictionary<string, TroopPackCulture>(StringComparer.OrdinalIgnoreCase);
        // Ordinal order fixes which file wins when two define the same culture id, whatever order
        // the file system lists them in.
        foreach (var file in files.OrderBy(f => f, StringComparer.Ordinal))
        {
            XDocument document;
            // A malformed or unreadable file is a warning and skips only that file; the rest of
            // the pack still loads.
            try { document = XDocument.Load(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
            {
                issues.Add(new Issue(IssueSeverity.Warning, 0, $"pack '{name}': skipped '{Relative(directory, file)}': {ex.Message}"));
                continue;
            }
            var root = document.Root;
            // Files whose root is not Culture, or whose Culture has a blank id, are passed over
            // without an issue.
            if (root is null || root.Name != "Culture") continue;
            var id = Attribute(root, "id");
            if (string.IsNullOrWhiteSpace(id)) continue;

            // Later files override earlier ones id by id; champion tiers ride with the culture that states them whole.
            var culture = ReadCulture(id, root, name, Relative(directory, file), issues);
            cultures[id] = cultures.TryGetValue(id, out var earlier) ? Combine(earlier, culture) : culture;
        }
        // An empty pack is dropped before its era is read, so a bad era.txt in it raises no issue.
        if (cultures.Count == 0)
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0, $"pack '{name}': no culture files in it, so it maps nothing"));
            return (null, issues);
        }
        // An era that cannot be read or recognised drops the whole pack, even though its culture
        // files were already parsed and their issues kept.
        var (era, eraIssue) = ReadEra(directory, name);
        if (eraIssue is not null) issues.Add(eraIssue);
        return era is { } carried ? (new TroopPack(name, cultures, carried, true, module), issues) : (null, issues);
    }

    private static string? ModuleOf(string rootDirectory)
    {
        // Example: a root at X/ModuleData/packs yields module "X". A root whose parent folder is
        // not ModuleData yields null.
        var folder = Path.GetDirectoryName(Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return folder is not null && string.Equals(Path.GetFileName(folder), "ModuleData", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileName(Path.GetDirectoryName(folder)) : null;
    }

    /// <summary>Load one culture file on its own, as a one-file pack. Filing faults surface the same way a pack load
    /// reports them.</summary>
    public static (TroopPackCulture? Culture, IReadOnlyList<Issue> Issues) LoadCultureFile(
        string file, string packName)
    {
        if (file is null) throw new ArgumentNullException(nameof(file));
        var issues = new List<Issue>();
        XDocument document;
        // Unlike a pack load, an unreadable file here is an error, and the culture is reported by
        // its file name alone.
        try { document = XDocument.Load(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            issues.Add(new Issue(IssueSeverity.Error, 0, $"pack '{packName}': '{file}' could not be read: {ex.Message}"));
            return (null, issues);
        }
        var root = document.Root;
        var id = root is not null && root.Name == "Culture" ? Attribute(root, "id") : null;
        if (string.IsNullOrWhiteSpace(id))
        {
            issues.Add(new Issue(IssueSeverity.Error, 0, $"pack '{packName}': '{file}' holds no <Culture> with an id"));
            return (null, issues);
        }
        // root is non-null here, since a blank id returned above.
        return (ReadCulture(id, root!, packName, Path.GetFileName(file), issues), issues);
    }

    internal static TroopPackCulture ReadCulture(
        string id, XElement root, string packName, string relativePath, List<Issue> issues)
    {
        var byRow = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var banners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var statedKeys = new List<string>();
        // Troop and Champion elements are found at any depth, Guard only as a direct child of a
        // KingsGuard element.
        foreach (var troop in root.Descendants("Troop"))
        {
            var key = Attribute(troop, "ck3");
            if (string.IsNullOrWhiteSpace(key))
            {
                issues.Add(new Issue(IssueSeverity.Warning, 0, $"pack '{packName}': {relativePath}: a <Troop> with no ck3 key was ignored"));
                continue;
            }
            // A key counts as stated even when its Troop gives no bannerlord row or banner
            // override. Keys are kept untrimmed; rows and banners are trimmed.
            if (!statedKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) statedKeys.Add(key);
            var row = Attribute(troop, "bannerlord");
            if (!string.IsNullOrWhiteSpace(row)) byRow[key] = row!.Trim();
            var banner = Attribute(troop, "banner_override");
            if (!string.IsNullOrWhiteSpace(banner)) banners[key] = banner!.Trim();
        }
        var champions = new List<HeroTier>();
        foreach (var tier in root.Descendants("Champion"))
        {
            // A champion with no troop is skipped.
            var name = Attribute(tier, "bannerlord");
            if (string.IsNullOrWhiteSpace(name)) continue;
            var prowess = Attribute(tier, "min_prowess");
            // A missing min_prowess fails to parse as well, and is reported with an empty value.
            if (!int.TryParse(prowess, out var minimum))
            {
                issues.Add(new Issue(IssueSeverity.Warning, 0, $"pack '{packName}': {relativePath}: champion '{name}' has min_prowess '{prowess}', which is not a number — ignored"));
                continue;
            }
            champions.Add(new HeroTier(minimum, name!.Trim()));
        }
        var guards = new List<KingsGuardTier>();
        foreach (var tier in root.Descendants("KingsGuard").Elements("Guard"))
        {
            var horse = Attribute(tier, "bannerlord");
            if (string.IsNullOrWhiteSpace(horse)) continue;
            var level = Attribute(tier, "min_level");
            if (!int.TryParse(level, out var minimum))
            {
                issues.Add(new Issue(IssueSeverity.Warning, 0, $"pack '{packName}': {relativePath}: guard '{horse}' has min_level '{level}', which is not a number — ignored"));
                continue;
            }
            guards.Add(new KingsGuardTier(minimum, horse!.Trim()));
        }
        return new TroopPackCulture(id, byRow, champions, banners, guards, statedKeys, Attribute(root, "remap"));
    }

    private static TroopPackCulture Combine(TroopPackCulture earlier, TroopPackCulture later)
    {
        // Copies leave the earlier culture's tables untouched. Later keys win, while champion and
        // guard ladders come whole from the later culture when it has any.
        var byRow = Copy(earlier.Troops);
        foreach (var pair in later.Troops) byRow[pair.Key] = pair.Value;
        var banners = Copy(earlier.BannerOverrides);
        foreach (var pair in later.BannerOverrides) banners[pair.Key] = pair.Value;
        // Stated keys keep earlier ones first, with case-insensitive duplicates dropped. A later
        // culture with no remap keeps the earlier remap.
        return new TroopPackCulture(
            later.Id, byRow,
            later.Champions.Count > 0 ? later.Champions : earlier.Champions,
            banners,
            later.KingsGuard.Count > 0 ? later.KingsGuard : earlier.KingsGuard,
            statedKeys: earlier.StatedKeys.Concat(later.StatedKeys).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            remapTo: later.RemapTo ?? earlier.RemapTo);
    }

    private static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string> source)
    {
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in source) copy[pair.Key] = pair.Value;
        return copy;
    }

    private static string? Attribute(XElement element, string name) => element.Attribute(name)?.Value;

    /// <summary>
    /// Example: directory p/norse and file p/norse/sub/a.xml give sub/a.xml. A file outside the
    /// directory keeps its full path.
    /// </summary>
    private static string Relative(string directory, string file) =>
        file.StartsWith(directory, StringComparison.OrdinalIgnoreCase)
            ? file.Substring(directory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : file;
}
