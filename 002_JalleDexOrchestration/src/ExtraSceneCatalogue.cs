/*
 * Reads a catalogue of extra battle scenes from a JSON file in the module's ModuleData folder and
 * picks one scene for a battle. Load finds the file and passes its text to Parse. Parse checks the
 * top-level shape, then reads each entry through ReadScene and its Strings and Numbers helpers,
 * dropping entries that fail or share an id. ChooseArena and ChooseSiege both go through Choose.
 * Choose filters the accepted scenes against the CK3 location, terrain, features, loaded modules
 * and, for sieges, the upgrade level, then uses Bucket to pick one from the battle id.
 */
using System.Text.Json;
using JalleDex.Core;
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

public sealed class ExtraSceneCatalogue
{
    /// <summary>
    /// Instances are built only by Parse, so Scenes holds only entries that passed ReadScene and
    /// the duplicate check.
    /// </summary>
    private ExtraSceneCatalogue(IReadOnlyList<ExtraScene> scenes) => Scenes = scenes;
    public IReadOnlyList<ExtraScene> Scenes { get; }
    public static string CataloguePath(string bannerlordInstallRoot) =>
        Path.Combine(JalleDexModuleLocation.Folder(bannerlordInstallRoot), "ModuleData", "europe-scenes.json");

    /// <summary>
    /// A missing file returns null with an empty problem, so a catalogue that does not exist is not
    /// reported as an error. Only I/O and access failures are caught here; malformed content is
    /// reported by Parse.
    /// </summary>
    public static ExtraSceneCatalogue? Load(string bannerlordInstallRoot, out string problem)
    {
        problem = string.Empty;
        string path = CataloguePath(bannerlordInstallRoot);
        if (!File.Exists(path)) return null;
        try { return Parse(File.ReadAllText(path), out problem); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { problem = "The extra-scene catalogue could not be read (" + e.Message + ")."; return null; }
    }

    /// <summary>
    /// Null means the whole document was unusable. Bad entries are dropped individually, so a
    /// non-null catalogue can still come back with a nonempty problem describing what was skipped.
    /// </summary>
    public static ExtraSceneCatalogue? Parse(string json, out string problem)
    {
        problem = string.Empty;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schema_version", out JsonElement version) ||
                version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int number) || number != 1 ||
                !root.TryGetProperty("scenes", out JsonElement scenes) || scenes.ValueKind != JsonValueKind.Array)
            { problem = "The extra-scene catalogue needs schema_version 1 and a scenes array."; return null; }

            List<ExtraScene> produced = [];
            List<string> problems = [];
            // The ordinal counts every array element, rejected ones included, so messages point at
            // the position in the file. If the second element fails, the third is still reported
            // as "Entry 3".
            int ordinal = 0;
            foreach (JsonElement entry in scenes.EnumerateArray())
            {
                ordinal++;
                // ReadScene signals each rule it breaks with JsonException, so one bad entry is
                // skipped without sinking the rest. Any other exception leaves this loop and is
                // handled by the outer catch.
                try { produced.Add(ReadScene(entry)); }
                catch (JsonException e) { problems.Add($"Entry {ordinal}: {e.Message}"); }
            }

            // A scene id is the scene's whole identity; two entries claiming one would let the
            // installed copy and the written slot disagree about what the scene is.
            HashSet<string> duplicates = produced
                .GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Matching ignores case, and every holder of a repeated id is removed, not just the
            // later ones. With ids "a", "A" and "b", only "b" survives, and the message names the
            // group key "a".
            if (duplicates.Count > 0)
            {
                produced.RemoveAll(s => duplicates.Contains(s.Id));
                problems.Add("Repeated scene ids were excluded: " + string.Join(", ", duplicates.OrderBy(s => s, StringComparer.Ordinal)) + ".");
            }

            // The result is an empty string when every entry was accepted.
            problem = string.Join(" ", problems);
            return new ExtraSceneCatalogue(produced.AsReadOnly());
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        { problem = "The extra-scene catalogue could not be read (" + e.Message + ").";
            return null; }
    }

    public ExtraSceneChoice ChooseArena(int? province, string? terrain, Ck3Regions? regions,
        Ck3Titles? titles, Func<string, string?> moduleOfScene,
        IReadOnlyCollection<string> loadedModules, string battleId,
        IReadOnlyCollection<string>? features = null) =>
        Choose("arena", province, terrain, regions, titles, moduleOfScene, loadedModules, battleId, null, features);

    /// <summary>
    /// `upgradeLevel` is the defender's level (1..3); a siege scene is chosen only when its
    /// <c>upgrade_levels</c> contain it, so a fortress is never replaced by one authored for
    /// a lesser fort at the same place.
    /// </summary>
    public ExtraSceneChoice ChooseSiege(int? province, string? terrain, Ck3Regions? regions,
        Ck3Titles? titles, Func<string, string?> moduleOfScene,
        IReadOnlyCollection<string> loadedModules, string battleId, int upgradeLevel,
        IReadOnlyCollection<string>? features = null) =>
        Choose("siege", province, terrain, regions, titles, moduleOfScene, loadedModules, battleId, upgradeLevel, features);

    /// <summary>
    /// Returns a choice with no scene and a reason when the location or the loaded modules are
    /// unknown, or when nothing qualifies. A scene is returned only when at least one candidate
    /// passes every filter.
    /// </summary>
    private ExtraSceneChoice Choose(string kind, int? province, string? terrain, Ck3Regions? regions,
        Ck3Titles? titles, Func<string, string?> moduleOfScene, IReadOnlyCollection<string> loadedModules,
        string battleId, int? upgradeLevel, IReadOnlyCollection<string>? features)
    {
        ArgumentNullException.ThrowIfNull(moduleOfScene);
        // A null, zero or negative province counts as unplaced, and so does a missing region
        // table.
        if (province is not > 0 || regions is null)
            return new(null, $"No extra {kind} is chosen because the CK3 location could not be placed.");
        if (loadedModules is not { Count: > 0 })
            return new(null, $"No extra {kind} is chosen because the running game's loaded modules are not known.");

        // Without titles the chain is empty, and each region test gets only the province.
        IReadOnlyList<string> chain = titles?.DeJureOfProvince(province.Value) ?? [];
        // A scene must match the kind, be ready, carry exactly the permission "reuse_allowed", and
        // have a region containing the province. ReadScene always supplies a list for required
        // features, so an empty list imposes nothing. A nonempty list fails whenever features is
        // null. A siege scene also needs tower_lanes and an upgrade_levels list holding the
        // requested level, so one without them is never chosen.
        ExtraScene[] named = Scenes
            .Where(scene => scene.Kind == kind && scene.Ready && scene.Permission == "reuse_allowed" &&
                scene.Regions.Any(region => regions.Contains(region, province.Value, chain)) &&
                // An empty province, terrain or requirement list is an honest "any"; a named
                // one is an exact agreement.
                (scene.Provinces.Count == 0 || scene.Provinces.Contains(province.Value)) &&
                (scene.Terrains.Count == 0 || terrain is not null &&
                    scene.Terrains.Contains(terrain, StringComparer.Ordinal)) &&
                (scene.RequiredFeatures is null ||
                    scene.RequiredFeatures.All(feature => features?.Contains(feature, StringComparer.Ordinal) == true)) &&
                (kind != "siege" || (scene.TowerLanes is { } lanes && lanes is >= 0 and <= 2 &&
                    upgradeLevel is { } level && level is >= 1 and <= 3 &&
                    scene.UpgradeLevels is { } levels && levels.Contains(upgradeLevel.Value))) &&
                loadedModules.Contains(scene.SourceModule, StringComparer.OrdinalIgnoreCase) &&
                // The scene's directory and id reach a save file as paths; the bytes lying in
                // the module they are declared from must be the catalogue's own.
                string.Equals(moduleOfScene(scene.Id), scene.SourceModule, StringComparison.OrdinalIgnoreCase))
                .OrderBy(scene => scene.Id, StringComparer.Ordinal).ToArray();
        // Sorting by id gives the same candidate order for the same catalogue, so a given bucket
        // index always names the same scene.
        if (named.Length == 0)
            return new(null, $"No ready, permitted and loaded extra {kind} suits CK3 province {province.Value}; the existing ground chooser continues.");
        // The kind is part of the key, so an arena and a siege in one battle are placed
        // independently. One battle id keeps its scene until the candidate set changes.
        ExtraScene chosen = named[Bucket(kind + ":" + battleId, named.Length)];
        return new(chosen, $"CK3 province {province.Value} selects {chosen.Name} ({chosen.Id}, {chosen.SourceModule}, loaded), " +
            $"one of {named.Length} audited extra {kind} scene(s) mapped to this location.");
    }

    /// <summary>
    /// Every rule violation is raised as a JsonException so that Parse can skip just this entry.
    /// </summary>
    private static ExtraScene ReadScene(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object) throw new JsonException("A scene must be an object.");
        string id = RequiredString(entry, "id"), source = RequiredString(entry, "source_module");
        // Only ASCII letters, digits, '_' and '-' are allowed, with no surrounding spaces. Source
        // modules may also contain spaces and apostrophes, so "My Module" is a valid source_module
        // but not a valid id.
        if (!SafeComponent(id, false) || !SafeComponent(source, true))
            throw new JsonException("Scene ids and source modules must be safe single path components.");
        string kind = RequiredString(entry, "kind");
        if (kind is not ("arena" or "siege" or "encounter")) throw new JsonException(id + " has an unknown mission kind.");
        if (kind == "arena" && !id.StartsWith("arena_", StringComparison.Ordinal))
            throw new JsonException(id + " is an arena but lacks the arena_ prefix required by the duel mission.");
        IReadOnlyList<string> regions = Strings(entry, "regions", required: true);
        if (regions.Count == 0) throw new JsonException(id + " names no CK3 geographical region.");
        IReadOnlyList<int> provinces = Numbers(entry, "provinces"),
            upgrades = Numbers(entry, "upgrade_levels");
        IReadOnlyList<string> features = Strings(entry, "required_features");
        if (features.Any(feature => feature is not ("coast" or "island" or "river")))
            throw new JsonException(id + " has an unknown required_features value; only coast, island and river are supported.");
        // Zero or negative province ids are rejected, and each upgrade level must lie in 1 through
        // 3.
        if (provinces.Any(p => p <= 0) || upgrades.Any(level => level is < 1 or > 3))
            throw new JsonException(id + " has an invalid province or siege upgrade level.");
        int? lanes = null;
        if (entry.TryGetProperty("tower_lanes", out JsonElement towerLanes))
        { if (towerLanes.ValueKind != JsonValueKind.Number || !towerLanes.TryGetInt32(out int value) || value is < 0 or > 2)
                throw new JsonException(id + " needs tower_lanes between 0 and 2."); lanes = value; }
        // ready is true only for a literal JSON true; a missing ready leaves the scene not ready.
        bool ready = entry.TryGetProperty("ready", out JsonElement readyValue) && readyValue.ValueKind == JsonValueKind.True;
        // A ready that is present but not a boolean, for example "yes", rejects the whole entry.
        if (entry.TryGetProperty("ready", out readyValue) && readyValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new JsonException(id + " needs a boolean ready gate.");
        return new(id, RequiredString(entry, "name"), kind, regions, Strings(entry, "terrains"), provinces, source,
            RequiredString(entry, "permission"), ready, lanes, upgrades, features);
    }

    /// <summary>
    /// A whitespace-only string counts as missing.
    /// </summary>
    private static string RequiredString(JsonElement entry, string key)
    {
        if (!entry.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString())) throw new JsonException("A scene needs a nonempty " + key + " string.");
        return value.GetString()!;
    }

    /// <summary>
    /// Values keep their case; exact repeats collapse, so ["coast","coast"] becomes one entry.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement entry, string key, bool required = false)
    {
        if (!entry.TryGetProperty(key, out JsonElement value))
        {
            return required ? throw new JsonException("A scene needs a " + key + " array.") : Array.Empty<string>();
        }
        if (value.ValueKind != JsonValueKind.Array ||
            value.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString())))
            throw new JsonException(key + " must be an array of nonempty strings.");
        return value.EnumerateArray().Select(v => v.GetString()!).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Values must fit in a 32-bit int; 2.5 or a number too large for int is rejected. Repeats are
    /// removed.
    /// </summary>
    private static IReadOnlyList<int> Numbers(JsonElement entry, string key)
    {
        if (!entry.TryGetProperty(key, out JsonElement value)) return Array.Empty<int>();
        if (value.ValueKind != JsonValueKind.Array ||
            value.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out _)))
            throw new JsonException(key + " must be an array of whole numbers.");
        return value.EnumerateArray().Select(v => v.GetInt32()).Distinct().ToArray();
    }

    /// <summary>Scene ids and source modules must be single path components.</summary>
    private static bool SafeComponent(string value, bool allowModuleSpaces) =>
        value == value.Trim() && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' || (allowModuleSpaces && c is ' ' or '\''));

    /// <summary>
    /// 32-bit FNV-1a over the key's UTF-16 chars. unchecked lets the multiplication wrap instead of
    /// throwing. Choose calls this only when count is at least 1.
    /// </summary>
    private static int Bucket(string key, int count)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in key) hash = (hash ^ c) * 16777619;
            // The remainder lies in 0 through count minus 1, for example a hash of 10 with count 3
            // gives 1. That keeps the cast to int in range.
            return (int)(hash % (uint)count);
        }
    }
}
