/*
 * Loads an add-on's scene catalogue from a JSON file under the install root and turns it into an
 * AddOnSceneCatalogue. Load walks the "scenes" array. Entries with a string "kind" become
 * encounters through ReadEncounter, which checks ids, layouts and geography. Other entries become
 * maps if their scene folder exists; if not, their id goes to Absent. Malformed content throws,
 * and Load turns the listed exception types into a null result with a message in problem, while a
 * missing file gives null with problem left empty.
 */
using System.Text.Json;

namespace JalleDex.Orchestration;

/// <summary>Lengthy grounds sourced from a content/build add-on catalogue.</summary>
/// <param name="Absent">Absent required ground files.</param>
public sealed record AddOnSceneCatalogue(
    string AddOn,
    string Region,
    IReadOnlyList<JalleDex.Core.Battlefield.RegionalMap> Maps,
    IReadOnlyList<string> Absent,
    IReadOnlyList<JalleDex.Core.Battlefield.RegionalEncounter>? Encounters = null);

/// <summary>
/// Reads the scene catalogues that add-on modules ship in their ModuleData
/// folder. Structural JSON problems throw instead of yielding a scene.
/// </summary>
public static class AddOnScenes
{
    /// <summary>
    /// For addOn "MyMod" this gives Modules/MyMod/ModuleData/mymod-scenes.json; only the file name
    /// is lowercased, and the folder keeps the add-on's own casing.
    /// </summary>
    public static string CataloguePath(string bannerlordInstallRoot, string addOn) =>
        Path.Combine(bannerlordInstallRoot, "Modules", addOn, "ModuleData",
            addOn.ToLowerInvariant() + "-scenes.json");

    /// <summary>
    /// The add-on's catalogue: its region, its maps whose scene is installed (the others in Absent) and its
    /// encounters. Null when there is none (<paramref name="problem"/> empty) or it does not read (why).
    /// </summary>
    public static AddOnSceneCatalogue? Load(string bannerlordInstallRoot, string addOn, out string problem)
    {
        // Set before any return so that a missing file yields null with an empty problem, which is
        // how callers tell an absent catalogue from a broken one.
        problem = string.Empty;
        var path = CataloguePath(bannerlordInstallRoot, addOn);
        if (!File.Exists(path)) return null;
        try
        {
            // The document is disposed when the try block ends, so every JsonElement is read
            // inside it and only strings, numbers and lists leave it.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var maps = new List<JalleDex.Core.Battlefield.RegionalMap>();
            var absent = new List<string>();
            var encounters = new List<JalleDex.Core.Battlefield.RegionalEncounter>();
            // A missing "scenes" property throws KeyNotFoundException, and a non-array value
            // throws InvalidOperationException; both are caught below.
            foreach (var scene in root.GetProperty("scenes").EnumerateArray())
            {
                // A null id becomes "", which SafeId rejects.
                var id = scene.GetProperty("id").GetString() ?? "";
                // The id is checked before it is combined into a path, so it can hold only
                // letters, digits, underscores and hyphens and cannot contain separators.
                if (!SafeId(id)) throw new JsonException($"'{id}' is not a scene id.");
                // A JSON null kind yields null and is handled as a map; a non-string, non-null
                // kind makes GetString throw InvalidOperationException, which becomes a problem.
                if (scene.TryGetProperty("kind", out var kind) && kind.GetString() is { } encounter)
                {
                    // Encounters skip the installed-scene check, so they never appear in Absent.
                    encounters.Add(ReadEncounter(scene, id, encounter));
                    continue;
                }
                // When Modules/addOn/SceneObj/id is not a directory, nothing else from the entry
                // is read, so an absent scene's other fields cannot fail the load.
                if (!Directory.Exists(Path.Combine(bannerlordInstallRoot, "Modules", addOn, "SceneObj", id)))
                {
                    absent.Add(id);
                    continue;
                }
                // "terrains" is required and null items become "". "needs" counts only when it is
                // a string, "siege" only when it is JSON true, and "tower_lanes" only when it is a
                // number; GetInt32 throws FormatException on a fraction or an out-of-range value.
                maps.Add(new JalleDex.Core.Battlefield.RegionalMap(id,
                    scene.GetProperty("terrains").EnumerateArray().Select(terrain => terrain.GetString() ?? "").ToList(),
                    scene.TryGetProperty("needs", out var needs) && needs.ValueKind == JsonValueKind.String ? needs.GetString() : null,
                    scene.TryGetProperty("siege", out var siege) && siege.ValueKind == JsonValueKind.True,
                    scene.TryGetProperty("tower_lanes", out var lanes) && lanes.ValueKind == JsonValueKind.Number ? lanes.GetInt32() : null)
                {
                    // A "family" that is neither a string nor null makes GetString throw, and the
                    // whole catalogue fails.
                    Family = scene.TryGetProperty("family", out var family) ? family.GetString() : null,
                });
            }
            // "region" is read only after all scenes, so a missing region discards the entire
            // catalogue; a JSON null region becomes "".
            return new AddOnSceneCatalogue(addOn, root.GetProperty("region").GetString() ?? "", maps, absent, encounters);
        }
        catch (Exception e) when (e is JsonException or IOException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Exceptions outside the filter propagate to the caller; ReadEncounter's
            // JsonExceptions end here with their message.
            problem = $"{addOn}'s scene catalogue could not be read: {e.Message}";
            return null;
        }
    }

    /// <summary>
    /// Reads one authored RegionalEncounter scene. The scene id must be a
    /// lowercase <c>sb_</c> id and every layout an <c>sb_layout_</c> id with
    /// valid, unique fields. Any malformed field throws a
    /// <see cref="JsonException"/>.
    /// </summary>
    private static JalleDex.Core.Battlefield.RegionalEncounter ReadEncounter(
        JsonElement scene, string id, string kind)
    {
        // Allows only lowercase ASCII letters, digits and underscores, which is stricter than
        // SafeId: "sb_Duel" passes SafeId but fails here.
        static bool AuthoredId(string value) => value.Length > 0 && value.All(by =>
            by is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
        // Yields "" for a missing or non-string value, so optional text fields never throw.
        static string Text(JsonElement element, string key) =>
            element.TryGetProperty(key, out var el)
                && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? "" : "";
        // A missing or null value gives null; a string such as "1200" throws
        // InvalidOperationException, and 1200.5 throws FormatException.
        static int? Year(JsonElement element, string key) =>
            element.TryGetProperty(key, out var el)
            && el.ValueKind != JsonValueKind.Null
                ? el.GetInt32() : null;

        if (!id.StartsWith("sb_", StringComparison.Ordinal) || !AuthoredId(id))
            throw new System.Text.Json.JsonException(
                "Authored scenes need a lowercase sb_ id with underscores.");

        var layouts = new List<JalleDex.Core.Battlefield.EncounterLayout>();
        // "layouts" is required on every encounter; an empty array is accepted and gives no
        // layouts.
        foreach (var l in scene.GetProperty("layouts").EnumerateArray())
        {
            var tag = Text(l, "id");
            var min = Year(l, "min_year");
            var max = Year(l, "max_year");
            // Only JSON true enables two fighters; the string "true" or a number reads as false.
            var twoFighters = l.TryGetProperty("two_fighters", out var two)
                && two.ValueKind == JsonValueKind.True;
            // Absent means false; a present value must be a JSON boolean.
            var groupMelee = false;
            if (l.TryGetProperty("group_melee", out var groupProperty))
            {
                if (groupProperty.ValueKind is not
                    JsonValueKind.True and not JsonValueKind.False)
                    throw new System.Text.Json.JsonException(id
                        + " layout '" + tag
                        + "' has a non-boolean group melee capability.");
                groupMelee = groupProperty.GetBoolean();
            }
            // Group melee needs two_fighters present and exactly false. For example,
            // {"group_melee": true} with no two_fighters throws even though it would read as
            // false.
            if (groupMelee && (!l.TryGetProperty("two_fighters", out var withoutDuel)
                || withoutDuel.ValueKind != JsonValueKind.False))
                throw new System.Text.Json.JsonException(id
                    + " group melee layout '" + tag
                    + "' must explicitly disable two-fighter selection.");
            // Follows the same rules as group melee: the value must be a JSON boolean, and true
            // requires an explicit two_fighters false.
            var archery = false;
            if (l.TryGetProperty("archery", out var archeryProperty))
            {
                if (archeryProperty.ValueKind is not
                    JsonValueKind.True and not JsonValueKind.False)
                    throw new System.Text.Json.JsonException(id
                        + " layout '" + tag
                        + "' has a non-boolean archery capability.");
                archery = archeryProperty.GetBoolean();
            }
            if (archery && (!l.TryGetProperty("two_fighters", out var archeryDuel)
                || archeryDuel.ValueKind != JsonValueKind.False))
                throw new System.Text.Json.JsonException(id
                    + " archery layout '" + tag
                    + "' must explicitly disable two-fighter selection.");
            // The jousting flag follows the same rules; the checks below also make the three arena
            // modes mutually exclusive.
            var joust = false;
            if (l.TryGetProperty("joust", out var joustProperty))
            {
                if (joustProperty.ValueKind is not
                    JsonValueKind.True and not JsonValueKind.False)
                    throw new System.Text.Json.JsonException(id
                        + " layout '" + tag
                        + "' has a non-boolean jousting capability.");
                joust = joustProperty.GetBoolean();
            }
            if (joust && (!l.TryGetProperty("two_fighters", out var joustDuel)
                || joustDuel.ValueKind != JsonValueKind.False))
                throw new System.Text.Json.JsonException(id
                    + " jousting layout '" + tag
                    + "' must explicitly disable foot-bout selection.");
            // An authored layout needs an sb_layout_ id that is not repeated,
            // a minimum year of at least 1, a maximum year of at most 9999,
            // ordered bounds, and arena-only group melee, archery and jousting.
            // A layout that fails any of these is malformed and throws.
            if (!tag.StartsWith("sb_layout_", StringComparison.Ordinal)
                || !AuthoredId(tag)
                || layouts.Any(l => l.Id == tag)
                || (min is not null && min < 1)
                || (max is not null && max > 9999)
                || (min is not null && max is not null && min > max)
                || (groupMelee && (kind != "arena" || twoFighters))
                || (archery && (kind != "arena" || twoFighters || groupMelee))
                || (joust && (kind != "arena" || twoFighters || groupMelee
                    || archery)))
                throw new System.Text.Json.JsonException(id
                    + " has an invalid or repeated layout.");
            // Duplicates are checked only against layouts already added for this scene, so the
            // same layout id may appear in another scene. With min_year 1500 and max_year 1400 the
            // check above throws before this point.
            layouts.Add(new JalleDex.Core.Battlefield.EncounterLayout(
                tag, Text(l, "qualification"),
                Text(l, "environment"), Text(l, "era"), min, max, twoFighters,
                groupMelee, archery, joust));
        }
        // "" becomes null in the result; any other value outside the three features throws.
        var needs = Text(scene, "needs");
        if (needs is not ("" or "coast" or "island" or "river"))
            throw new System.Text.Json.JsonException(
                "Unknown scene geography feature.");
        // Same pattern as needs: "" means no crowd profile, and only "japanese" is recognised.
        var profile = Text(scene, "crowd_culture");
        if (profile is not ("" or "japanese"))
            throw new System.Text.Json.JsonException(
                "Unknown arena crowd profile.");
        // "name" and "qualification" default to "" when missing or not strings.
        return new JalleDex.Core.Battlefield.RegionalEncounter(
            id, Text(scene, "name"), kind, Text(scene, "qualification"),
            layouts,
            needs.Length == 0 ? null : needs,
            profile.Length == 0 ? null : profile);
    }

    /// <summary>
    /// Accepts only ASCII letters, digits, underscores and hyphens, so non-ASCII letters and the
    /// empty id are rejected.
    /// </summary>
    private static bool SafeId(string id) =>
        id.Length > 0 && id.All(c =>
            c is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
            or >= '0' and <= '9' or '_' or '-');
}
