/*
 * Checks a scene listing, confirms every listed source scene file and prefab file still matches
 * its recorded hash, and turns each listed scene into a module scene. Siege boards have the
 * source's siege pieces swapped for stock ones and are read level by level for tower lanes and
 * ranged points. Encounter scenes get their reviewed layouts tagged and tournament ranges added.
 * Field scenes get their spawn paths lengthened. Build runs ReadList, Verify, the loading of game
 * and source definitions, then for each scene its kind's step and Follow, which walks nested
 * prefabs and flora kinds to collect what is carried and what the game must supply. WriteLock
 * writes the hashes Verify checks, and Rules reuses the same naming, placing and siege reading to
 * say why a scene cannot be played.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using JalleDex.Ck3;
using JalleDex.Core;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// Turns the Shokuho scenes a listing names into battlegrounds, and reads their siege boards into
/// bounds on the campaign battle. Shokuho's siege pieces become stock ones, its own scripts are
/// stripped, and the prefabs and flora kinds the scenes need are carried with them.
/// <para>
/// The data is the scenes' own: the lanes and the levels are read, not written down. Every file
/// is verified against the listing's lock before anything is read of it.
/// </para>
/// </summary>
public static class ShogunsBladeMaps
{
    /// <summary>The files a scene's folder is made of, each locked by hash.</summary>
    private static readonly string[] DataFiles =
        {"scene.xscene", "atmosphere.xml", "terrain.bin", "navmesh.bin", "flora.bin", "references.txt"};
    /// <summary>Locked only where the scene has one.</summary>
    private static readonly string[] OptionalFiles = {"prt_data.bin"};
    /// <summary>
    /// Glob pattern over every module's flora definitions; GameFiles then drops any module named in
    /// NotTheGame.
    /// </summary>
    private const string GameFlora = "Modules/*/ModuleData/flora_kinds.xml";
    /// <summary>
    /// Glob pattern over every module's prefab files, filtered the same way; Definitions keeps the
    /// first definition of each name in sorted path order.
    /// </summary>
    private const string GamePrefabs = "Modules/*/Prefabs/*.xml";
    /// <summary>Where the Native tournament sets are read from.</summary>
    private const string ArcheryPrefabFile = "Modules/SandBox/Prefabs/sp_editor_spawnpoints.xml";
    /// <summary>
    /// Name of the stock archery set looked up in the spawn-point prefab file and checked against a
    /// reviewed digest by LockedNativeSet.
    /// </summary>
    public const string ArcherySet = "tournament_archery_set";
    /// <summary>
    /// Name of the stock jousting set, read from the same file as the archery set.
    /// </summary>
    public const string JoustingSet = "tournament_jousting_set";
    /// <summary>The game's own assemblies — Shokuho's are never loaded.</summary>
    private static readonly string[] GameAssemblies =
    {
        "bin/Win64_Shipping_Client/TaleWorlds.*.dll",
        "Modules/Native/bin/Win64_Shipping_Client/*.dll",
        "Modules/SandBoxCore/bin/Win64_Shipping_Client/*.dll",
        "Modules/CustomBattle/bin/Win64_Shipping_Client/*.dll",
    };
    /// <summary>
    /// Pattern under the project's own module folder; GameScriptsOf adds these assemblies only
    /// after the game's own have been found.
    /// </summary>
    private const string OurAssemblies = "bin/Win64_Shipping_Client/*.dll";
    /// <summary>Modules that are not the game's own, so the scan leaves them out.</summary>
    private static readonly HashSet<string> NotTheGame = new(StringComparer.Ordinal)
        {"ShogunsBlade", "JalleDexShokuhoPreview", "ShogunsBladeShogunate"};
    /// <summary>Whole words, which is what tells a guid from the game's own construction ids.</summary>
    private static readonly Regex Guid = new(
        @"\{([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})\}",
        RegexOptions.CultureInvariant);
    /// <summary>Shokuho's own paths, relative to its copy.</summary>
    private const string SourceFlora = "ModuleData/flora_kinds.xml";
    /// <summary>
    /// Folder under the source copy whose *.xml files Verify and WriteLock hash one by one.
    /// </summary>
    private const string SourcePrefabs = "Prefabs";

    /// <summary>Where the build's files go in the module.</summary>
    public const string OutFlora = "ModuleData/flora_kinds.xml";
    /// <summary>
    /// The single output file that gathers every carried source prefab, sorted by name, with the
    /// SiegeStrip scripts removed.
    /// </summary>
    public const string OutPrefabs = "Prefabs/sb_scene_prefabs.xml";
    /// <summary>
    /// The JSON catalogue Build writes last, with one entry per scene saying how it is entered.
    /// </summary>
    public const string Catalogue = "ModuleData/shogunsblade-scenes.json";
    /// <summary>What a family may need.</summary>
    private static readonly string[] Features = {"coast", "island", "river"};
    /// <summary>The scene kinds that are encounters rather than battles.</summary>
    private static readonly string[] EncounterKinds = {"duel", "arena"};
    /// <summary>Shokuho's own camera work, lifted out of an encounter scene.</summary>
    private static readonly HashSet<string> EncounterStrip = new(StringComparer.Ordinal)
        {"PopupSceneCameraPath", "PopupSceneSwitchCameraSequence"};
    /// <summary>A spawn path's name.</summary>
    private static readonly Regex SpawnPathName = new(@"\Aspawn_path_([0-2][0-9]|3[01])\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The exact three keys each start or end point in spawn_path_ends must have, no more and no
    /// fewer; each value must match Xyz and fills NewPoint's position or one of the tangents.
    /// </summary>
    private static readonly string[] SpawnPathPoint = {"position", "first_tangent", "second_tangent"};
    /// <summary>A decimal's plain form: what a path's coordinates are writ in, and never exponent or a non-finite word.</summary>
    private static readonly Regex Xyz = new(@"\A-?[0-9]+\.[0-9]+, -?[0-9]+\.[0-9]+, -?[0-9]+\.[0-9]+\z",
        RegexOptions.CultureInvariant);
    /// <summary>What a point is copied as, with the position its own.</summary>
    private const string NewPoint =
        "<point position=\"{0}\" scale=\"1.000, 1.000, 1.000\" color=\"1.000, 1.000, 1.000, 1.000\" rotation=\"0.00000, 0.00000, 0.00000, 1.00000\">";
    /// <summary>Shokuho's siege weapons, and the ones of ours each becomes on either side.</summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> SiegeConvert
        = new(StringComparer.Ordinal)
        {
            ["OzutsuSpawner"] = new(StringComparer.Ordinal)
            {
                ["Attacker"] = new[] {"mangonel_a_spawner", "ballista_a_spawner", "trebuchet_a_spawner"},
                ["Defender"] = new[] {"mangonel_b_spawner", "ballista_b_spawner"},
            },
        };
    /// <summary>Taken out with nothing in their place.</summary>
    private static readonly HashSet<string> SiegeRemove = new(StringComparer.Ordinal)
        {"NavalCannonSpawner", "SiegeBrazierSpawner", "SiegeBrazier"};
    /// <summary>Ammunition and shields, which stand and can be used without being handed out first.</summary>
    private static readonly Dictionary<string, string> SiegeFurniture = new(StringComparer.Ordinal)
    {
        ["AmmoCacheSpawner"] = "arrow_barrel",
        ["TateShieldsSpawner"] = "sho_tate_shield_a_burnable",
    };
    /// <summary>Shokuho's scripts stripped from a siege scene and from the prefabs it carries.</summary>
    public static readonly ISet<string> SiegeStrip = new HashSet<string>(StringComparer.Ordinal)
        {"ShoFlammableEnabler", "GlobalMeshBannerChanger", "DrowningEnablerScript"};

    /// <summary>Scripts JalleDex's own module provides.</summary>
    public static readonly ISet<string> Ours = new HashSet<string>(StringComparer.Ordinal)
    {
        "ShoArcherStrategicPositionEnforcer", "ShoArcherStrategicPositionEnforcerHandler",
        "ShoInnerGateScript",
    };

    /// <summary>Siege weapon scripts, by the kind of weapon.</summary>
    private static readonly Dictionary<string, string> WeaponKinds = new(StringComparer.Ordinal)
    {
        ["BatteringRamSpawner"] = "ram", ["BatteringRam"] = "ram",
        ["SiegeTowerSpawner"] = "tower", ["SiegeTower"] = "tower",
        ["SiegeLadderSpawner"] = "ladder", ["SiegeLadder"] = "ladder",
        ["MangonelSpawner"] = "ranged", ["Mangonel"] = "ranged", ["FireMangonel"] = "ranged",
        ["TrebuchetSpawner"] = "ranged", ["Trebuchet"] = "ranged",
        ["BallistaSpawner"] = "ranged", ["Ballista"] = "ranged", ["FireBallista"] = "ranged",
    };
    /// <summary>
    /// Weapon kinds that make a deployment point worth keeping; a point that claims only ladders
    /// counts as holding nothing.
    /// </summary>
    private static readonly HashSet<string> HoldsAPoint = new(StringComparer.Ordinal) {"ram", "tower", "ranged"};
    /// <summary>
    /// The siege levels checked one by one; Place starts every top-level entity as loaded on all
    /// three.
    /// </summary>
    private static readonly int[] SiegeLevels = {1, 2, 3};
    /// <summary>A deployment point's values where its script sets none.</summary>
    private static readonly (string Key, string Value)[] PointDefaults =
        {("Side", "Attacker"), ("Radius", "3"), ("SiegeWeaponTag", "dpWeapon")};
    /// <summary>How many breachable walls every siege level must have.</summary>
    private const int BreachableWalls = 2;

    /// <summary>
    /// The share of the build's work that verifying is, out of one. A fraction of the whole, not of one
    /// arena's size, so the bar stays monotonic across the checking-to-reading seam.
    /// </summary>
    internal const double CheckingShare = 0.45;

    /// <summary>The share reading the game's and Shokuho's definitions takes after verifying; the scenes share the rest.</summary>
    internal const double ReadingShare = 0.25;

    /// <summary>What a scene is for, by evidence rather than by a label on a scene.</summary>
    private static string SceneKind(PyDict scene, List<object> siegeFamilies)
    {
        // An explicit kind key wins even when its value is not a string, in which case the kind
        // reads as empty and ReadList refuses it.
        if (scene.Any(p => p.Key == "kind"))
        {
            return scene["kind"] as string ?? string.Empty;
        }
        // Without a kind key, the family decides: a family in siege_families makes a siege, any
        // other family a field map.
        return siegeFamilies.Contains(scene["family"]) ? "siege" : "field";
    }

    /// <summary>What scenes.json must say: a scene locks exactly <see cref="DataFiles"/>, plus <see cref="OptionalFiles"/> where it has one.</summary>
    public static MapList ReadList(PyDict data)
    {
        // The schema version is checked before anything else; every check in this method throws at
        // the first failure, so one error is reported at a time.
        if (!PyValue.Equal(data["schema_version"], 1L))
        {
            throw Refuse("scenes.json: schema_version must be 1");
        }
        // A missing or non-string region becomes empty and so fails the prefix test.
        var region = data["region"] as string ?? string.Empty;
        if (!region.StartsWith("world_", StringComparison.Ordinal))
        {
            throw Refuse($"scenes.json: region '{region}' must be one of CK3's geographical regions (world_...)");
        }
        // Families map names to terrain lists; an empty map, or any family whose value is not a
        // non-empty list, is refused.
        var families = data["families"] as PyDict ?? new PyDict();
        if (families.Count == 0 || !families.All(f => f.Value is List<object> {Count: > 0}))
        {
            throw Refuse("scenes.json: every family needs the CK3 terrains it suits");
        }
        // An absent or empty siege_families becomes an empty list; any other non-list value casts
        // to null and is refused just below.
        var siegeFamilies = data["siege_families"] is null or List<object> {Count: 0}
            ? new List<object>()
            : data["siege_families"] as List<object>;
        // No family may be both a terrain family and a siege family; any overlap is refused.
        if (siegeFamilies == null || siegeFamilies.Any(s => families.Any(f => f.Key == s as string)))
        {
            throw Refuse("scenes.json: siege_families must be a list of families not chosen by terrain");
        }
        // A non-list scenes value gives no scenes; Cast throws if an item is not a dictionary.
        var scenes = data["scenes"] is List<object> list
            ? list.Cast<PyDict>().ToList()
            : new List<PyDict>();
        // Ids and source folders are tracked in separate sets so a duplicate of either is refused;
        // HashSet.Add returning false is the duplicate test.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        var seenSources = new HashSet<string>(StringComparer.Ordinal);
        foreach (var scene in scenes)
        {
            // Missing or non-string ids and sources become empty and so fail their prefix checks.
            var id = scene["id"] as string ?? string.Empty;
            var source = scene["source"] as string ?? string.Empty;
            if (!id.StartsWith("sb_", StringComparison.Ordinal) || !seenIds.Add(id))
            {
                throw Refuse($"scenes.json: '{id}' must be a unique id starting sb_");
            }
            if (!source.StartsWith("sho_", StringComparison.Ordinal) || !seenSources.Add(source))
            {
                throw Refuse($"scenes.json: {id}: source '{source}' must be a unique Shokuho scene");
            }
            var family = scene["family"] as string;
            var kind = SceneKind(scene, siegeFamilies);
            // Only these four kinds exist; anything else, including the empty kind a non-string
            // label gives, is refused.
            if (kind != "field" && kind != "siege" && kind != "duel" && kind != "arena")
            {
                throw Refuse($"scenes.json: {id}: unknown scene kind '{kind}'");
            }
            // Duel and arena scenes are checked through their reviewed layouts, not through a
            // family's terrains.
            if (EncounterKinds.Contains(kind))
            {
                // An encounter's family must equal its kind, for example a duel scene in family
                // "duel", and it needs one of the three accepted qualifications and a non-empty
                // name.
                var owned = family == kind
                    && (scene["qualification"] is "pending_runtime" or "qualified" or "owner_accepted")
                    && scene["name"] is string {Length: > 0};
                if (!owned)
                {
                    throw Refuse($"scenes.json: {id}: an encounter needs its own family, name and qualification");
                }
                if (scene["layouts"] is not List<object> reviewed || reviewed.Count == 0)
                {
                    throw Refuse($"scenes.json: {id}: an encounter needs reviewed layouts");
                }
                // ids catches a layout id used twice in one scene; indices collects the
                // source_index of each layout that owns its own authored set.
                var ids = new HashSet<string>(StringComparer.Ordinal);
                var indices = new List<long>();
                foreach (var item in reviewed)
                {
                    var layout = item as PyDict;
                    // One combined test per layout: an id matching the sb_layout_ pattern and
                    // unique in this scene, an accepted qualification, a boolean two_fighters,
                    // non-empty name, environment and era strings, and a source_index that is an
                    // integer of at least 1.
                    if (layout == null || layout["id"] is not string layoutId
                                       || !Regex.IsMatch(layoutId, @"\Asb_layout_[a-z0-9_]+\z",
                                           RegexOptions.CultureInvariant)
                                       || !ids.Add(layoutId)
                                       || layout["qualification"] is not ("pending_runtime" or "qualified"
                                           or "owner_accepted")
                                       || layout["two_fighters"] is not bool
                                       || new[] {"name", "environment", "era"}.Any(key =>
                                           layout[key] is not string {Length: > 0})
                                       || layout["source_index"] is not (long and >= 1))
                    {
                        throw Refuse($"scenes.json: {id}: invalid reviewed layout");
                    }
                    // group_melee may be absent or false; true is accepted only on an arena layout
                    // that is not a two-fighter layout and whose source_tag is "large", and any
                    // other value is refused.
                    if (layout["group_melee"] is not (null or false)
                        && (layout["group_melee"] is not true || kind != "arena"
                                                                 || layout["two_fighters"] is not false
                                                                 || layout["source_tag"] is not "large"))
                    {
                        throw Refuse($"scenes.json: {id}: invalid group melee capability");
                    }
                    // Scored archery is allowed only for one arena source and id, never together
                    // with two fighters, group melee or jousting, and it needs a 64-character
                    // lowercase hex digest of the stock set for Build to check.
                    if (layout["archery"] is not (null or false)
                        && (layout["archery"] is not true || kind != "arena" || source != "sho_arena_a"
                                                          || id != "sb_arena_a"
                                                          || layout["two_fighters"] is not false
                                                          || layout["group_melee"] is true
                                                          || layout["joust"] is true
                            || layout["native_set_sha256"] is not string set
                            || !Regex.IsMatch(set, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)))
                    {
                        throw Refuse($"scenes.json: {id}: invalid scored archery capability");
                    }
                    // Jousting follows the archery rule with archery excluded instead, and its
                    // digest is read from the same native_set_sha256 key.
                    if (layout["joust"] is not (null or false)
                        && (layout["joust"] is not true || kind != "arena" || source != "sho_arena_a"
                                                          || id != "sb_arena_a"
                                                          || layout["two_fighters"] is not false
                                                          || layout["group_melee"] is true
                                                          || layout["archery"] is true
                            || layout["native_set_sha256"] is not string joustSet
                            || !Regex.IsMatch(joustSet, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)))
                    {
                        throw Refuse($"scenes.json: {id}: invalid mounted jousting capability");
                    }
                    // The years are kept as raw objects so BoundedYear can tell null, a
                    // non-integer and an out-of-range integer apart.
                    var min = layout["min_year"];
                    var max = layout["max_year"];
                    // Era rules: era is one of three words, each year is null or 1 to 9999, min
                    // does not exceed max, reviewed and owner_accepted eras need both years, a
                    // qualified layout needs a reviewed era, and owner_accepted qualification and
                    // era come only together. For example qualification "qualified" with era
                    // "unreviewed" is refused, as is min_year 1600 with max_year 1500.
                    if (layout["era"] is not ("unreviewed" or "reviewed" or "owner_accepted")
                        || !BoundedYear(min) || !BoundedYear(max)
                        || (min is long lowLong && max is long highLong && lowLong > highLong)
                        || ((layout["era"] is "reviewed" or "owner_accepted")
                            && (min is null || max is null))
                        || ((layout["qualification"] is "qualified" && layout["era"] is not "reviewed")
                            || (layout["qualification"] is "owner_accepted"
                                && layout["era"] is not "owner_accepted")
                            || (layout["era"] is "owner_accepted" && layout["qualification"] is not "owner_accepted")))
                    {
                        throw Refuse($"scenes.json: {id}: invalid reviewed layout era coverage");
                    }
                    // A host standard anchor is optional; when present it must sit on an arena
                    // layout that enables at least one fight mode.
                    if (layout["host_standard"] is not null)
                    {
                        var anchor = layout["host_standard"] as PyDict;
                        // reserve_spectator must be true exactly when the anchor's tag is
                        // sp_arena_spectator and false when it is sp_arena, so the flag cannot
                        // disagree with the tag.
                        if (kind != "arena" || (layout["two_fighters"] is not true && layout["group_melee"] is not true
                                                                                    && layout["archery"] is not true
                                                                                    && layout["joust"] is not true)
                                            || anchor == null
                                            || anchor["source_tag"] is not ("sp_arena" or "sp_arena_spectator")
                                            || anchor["source_index"] is not (long and >= 1)
                                            || anchor["reserve_spectator"] is not bool reserve
                                            || reserve != (anchor["source_tag"] as string == "sp_arena_spectator"))
                        {
                            throw Refuse($"scenes.json: {id}: invalid authored host standard anchor");
                        }
                    }
                    // Archery and jousting layouts reuse an existing authored set rather than
                    // owning one, so they are left out of the index coverage.
                    if (layout["archery"] is true || layout["joust"] is true)
                    {
                        continue;
                    }
                    indices.Add((long) layout["source_index"]);
                }
                // The owning layouts' indices, sorted, must be exactly 1 to n: indices 2, 1, 3
                // pass, while 1, 1, 3 or 1, 3 fail. At most one archery and one jousting layout
                // may exist, each pointing at an index no greater than n; a scene with only such
                // layouts has n = 0, so any index it gives fails.
                if (!indices.OrderBy(i => i).SequenceEqual(Enumerable.Range(1, indices.Count).Select(i => (long) i))
                    || reviewed.Cast<PyDict>().Count(l => l["archery"] is true) > 1
                    || reviewed.Cast<PyDict>().Count(l => l["joust"] is true) > 1
                    || reviewed.Cast<PyDict>().Any(l =>
                        (l["archery"] is true || l["joust"] is true) && (long) l["source_index"] > indices.Count))
                {
                    throw Refuse($"scenes.json: {id}: layouts must cover each authored set exactly once");
                }
            }
            else if (kind == "field" && !families.Any(f => family == f.Key)
                || kind == "siege" && !siegeFamilies.Contains(family!))
            {
                throw Refuse($"scenes.json: {id}: family '{family}' is not one of the families");
            }
            // spawn_path_ends may appear only on a field scene, and then as a non-empty
            // dictionary.
            if (scene["spawn_path_ends"] is not null)
            {
                if (kind != "field" || scene["spawn_path_ends"] is not PyDict ends || ends.Count == 0)
                {
                    throw Refuse($"scenes.json: {id}: spawn_path_ends are for a field map's spawn paths");
                }
                // Each key must be a spawn path name numbered 00 to 31, per SpawnPathName; Build
                // later refuses a name the scene itself does not draw.
                foreach (var (name, value) in ends)
                {
                    // at least one side, each a whole point: a half-said end leaves the other at the scene's own
                    if (!SpawnPathName.IsMatch(name) || value is not PyDict sides || sides.Count == 0
                        || !sides.All(side => (side.Key is "start" or "end")
                            && side.Value is PyDict point
                            && point.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal)
                                .SequenceEqual(SpawnPathPoint.OrderBy(k => k, StringComparer.Ordinal))
                            && point.All(p => p.Value is string xyz && Xyz.IsMatch(xyz))))
                    {
                        throw Refuse($"scenes.json: {id}: invalid spawn_path_ends for '{name}'");
                    }
                }
            }
            // Here the locks are compared by name only, and Verify checks their hashes. A scene
            // must lock every DataFiles entry and may add only OptionalFiles entries.
            var files = (scene["files"] as PyDict ?? new PyDict()).Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
            if (!DataFiles.All(files.Contains)
                || !files.All(f => DataFiles.Contains(f) || OptionalFiles.Contains(f)))
            {
                throw Refuse($"scenes.json: {id}: must lock exactly {string.Join(", ", DataFiles)}, "
                             + $"and {string.Join(", ", OptionalFiles)} where the map has one");
            }
        }
        // prefab_files maps the source's prefab file paths to their hashes; Verify compares this
        // map with the folder in both directions.
        var locks = data["prefab_files"] as PyDict ?? new PyDict();
        // With at least one scene listed, prefab_files must name at least one file; with no scenes
        // it may be empty.
        if (scenes.Count > 0 && locks.Count == 0)
        {
            throw Refuse("scenes.json: the Shokuho prefab files read must be locked too");
        }
        var needs = data["family_needs"] as PyDict ?? new PyDict();
        // Each family_needs entry must name an existing terrain family and map it to one word from
        // Features, for example "river".
        foreach (var need in needs)
        {
            if (!families.Any(f => f.Key == need.Key) || !Features.Contains(need.Value as string))
            {
                throw Refuse($"scenes.json: family_needs '{need.Key}': '{need.Value}' "
                             + $"must be a family needing one of ({string.Join(", ", Features)})");
            }
        }
        // The record holds the listing's own objects; Build reads the families, needs and siege
        // families back out of it for the catalogue.
        return new MapList(region, families, scenes, locks, needs, siegeFamilies);
    }

    /// <summary>Whether every scene's folder still is the folder the scenes.json names, byte for byte.</summary>
    private static List<string> Verify(string source, List<PyDict> scenes, PyDict prefabFiles,
        Action<double>? progress = null)
    {
        // Differences are collected rather than thrown, so Build can report every mismatch in one
        // message.
        var mismatches = new List<string>();
        // inLock holds the prefab XML files actually on disk, as paths relative to the source
        // copy; referenced holds the paths the lock names.
        var inLock = PyPaths.Glob(Path.Combine(source, SourcePrefabs), "*.xml")
            .Select(p => PyPaths.RelativePosix(source, p))
            .ToHashSet(StringComparer.Ordinal);
        var referenced = prefabFiles.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        // The total bytes of every existing locked scene file plus every prefab file that is both
        // on disk and locked; this is the progress denominator, and missing files add nothing.
        var total = scenes.SelectMany(scene => ((PyDict) scene["files"]).Select(f =>
            Path.Combine(source, "SceneObj", (string) scene["source"], f.Key))).Concat(
            inLock.Intersect(referenced).Select(rel => Path.Combine(source, rel)))
                .Where(File.Exists).Sum(path => new FileInfo(path).Length);
        // Read is the callback HashFile receives: each call adds the bytes just read and reports
        // done/total, clamped to 1, and nothing is reported when total is 0.
        var done = 0L;
        void Read(int read)
        {
            done += read;
            if (total > 0)
            {
                progress?.Invoke(Math.Min(1, (double) done / total));
            }
        }
        foreach (var scene in scenes)
        {
            var id = (string) scene["source"];
            var folder = Path.Combine(source, "SceneObj", id);
            var locked = (PyDict) scene["files"];
            // Each locked file must exist and hash to its recorded digest, compared as a string.
            foreach (var (name, digest) in locked)
            {
                var path = Path.Combine(folder, name);
                if (!File.Exists(path))
                {
                    mismatches.Add($"{id}/{name} is missing");
                }
                else if (ShokuhoLock.HashFile(path, Read) != (string) digest)
                {
                    mismatches.Add($"{id}/{name} changed");
                }
            }
            // An optional file that is there but not locked is a change too.
            foreach (var name in OptionalFiles.Where(n => !locked.Any(f => f.Key == n)
                                                          && File.Exists(Path.Combine(folder, n))))
            {
                mismatches.Add($"{id}/{name} appeared");
            }
        }
        // The symmetric difference between disk and lock, in ordinal order: a file only on disk is
        // reported as appeared, a file only in the lock as missing.
        foreach (var rel in inLock.Except(referenced).Concat(referenced.Except(inLock)).OrderBy(r => r, StringComparer.Ordinal))
        {
            mismatches.Add($"{rel} {(inLock.Contains(rel) ? "appeared" : "is missing")}");
        }
        // Files on both sides are hashed and compared; ordinal order keeps the mismatch list the
        // same from run to run.
        foreach (var rel in inLock.Intersect(referenced).OrderBy(r => r, StringComparer.Ordinal))
        {
            if (ShokuhoLock.HashFile(Path.Combine(source, rel), Read) != (string) prefabFiles[rel])
            {
                mismatches.Add($"{rel} changed");
            }
        }
        return mismatches;
    }

    // ------------------------------------------------------------------ prefabs and flora

    /// <summary>The game's own files matching a pattern, without the modules that are not the game's.</summary>
    private static List<string> GameFiles(string bannerlord, string pattern)
    {
        // Globs under the game folder, drops any match that has a path part equal to a NotTheGame
        // module name, and sorts the rest so later first-wins lookups are repeatable.
        return PyPaths.Sorted(PyPaths.Glob(bannerlord, pattern)
            .Where(p => !PyPaths.RelativeParts(bannerlord, p).Any(part => NotTheGame.Contains(part))));
    }

    /// <summary>
    /// Indexes elements of one tag by their name attribute across the files in the given order; the
    /// first definition of a name wins, later duplicates are ignored, and unnamed elements are
    /// skipped.
    /// </summary>
    private static Dictionary<string, EtElement> Definitions(IEnumerable<string> files, string tag)
    {
        var definitions = new Dictionary<string, EtElement>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            var root = EtElement.ParseFile(file);
            // A prefab file's entities are its root's children; flora kinds are searched for anywhere.
            foreach (var element in tag == "game_entity" ? root.Children : root.Iter(tag))
            {
                if (element.Tag == tag && !string.IsNullOrEmpty(element.Get("name")))
                {
                    definitions.TryAdd(element.Get("name")!, element);
                }
            }
        }
        return definitions;
    }

    /// <summary>Everything one subtree names outside itself, with what each one directly nests.</summary>
    private static Named Names(EtElement element)
    {
        // One pass over every node of the subtree, root included, filling each category of Named
        // by tag and attribute; a single node may add to several categories.
        var found = new Named();
        foreach (var node in element.Iter())
        {
            if (node.Tag == "game_entity" && !string.IsNullOrEmpty(node.Get("prefab")))
            {
                found.Prefab.Add(node.Get("prefab")!);
            }
            // Mesh and meta_mesh_component names go to Mesh; Follow later decides which of them
            // are flora kinds.
            if (node.Tag is "mesh" or "meta_mesh_component" && !string.IsNullOrEmpty(node.Get("name")))
            {
                found.Mesh.Add(node.Get("name")!);
            }
            if (!string.IsNullOrEmpty(node.Get("material")))
            {
                found.Material.Add(node.Get("material")!);
            }
            // A texture named "none" is treated as no texture.
            if (node.Tag == "texture" && !string.IsNullOrEmpty(node.Get("name")) && node.Get("name") != "none")
            {
                found.Texture.Add(node.Get("name")!);
            }
            if (node.Tag == "terrain" && !string.IsNullOrEmpty(node.Get("dynamic_flowmap_texture_name")))
            {
                found.Texture.Add(node.Get("dynamic_flowmap_texture_name")!);
            }
            if (!string.IsNullOrEmpty(node.Get("body_name")))
            {
                found.Body.Add(node.Get("body_name")!);
            }
            if (node.Tag == "physics" && !string.IsNullOrEmpty(node.Get("shape")))
            {
                found.Body.Add(node.Get("shape")!);
            }
            if (node.Tag == "script" && !string.IsNullOrEmpty(node.Get("name")))
            {
                found.Script.Add(node.Get("name")!);
            }
            // Effect references and parameters whose name ends in _guid are scanned with the Guid
            // pattern, so only braced GUIDs are taken.
            if (node.Tag is "effect" or "effect_ref" && !string.IsNullOrEmpty(node.Get("base_effect")))
            {
                AddGuids(found.Guid, node.Get("base_effect")!);
            }
            if (node.Tag == "parameter" && (node.Get("name") ?? string.Empty).EndsWith("_guid", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(node.Get("value")))
            {
                AddGuids(found.Guid, node.Get("value")!);
            }
        }
        return found;
    }

    /// <summary>
    /// Adds every braced GUID in the text, without its braces and upper-cased, so the same GUID
    /// written in different case counts once.
    /// </summary>
    private static void AddGuids(HashSet<string> into, string text)
    {
        foreach (Match match in Guid.Matches(text))
        {
            into.Add(match.Groups[1].Value.ToUpperInvariant());
        }
    }

    /// <summary>The atmosphere's LUT and sky texture names, which the engine loads by texture name alone.</summary>
    private static HashSet<string> AtmosphereTextures(EtElement root)
    {
        // Any element whose name attribute is one of the two atmosphere keys adds its non-empty
        // value attribute.
        return root.Iter()
            .Where(el => el.Get("name") is "color_grade_name" or "skybox_background_texture_name"
                         && !string.IsNullOrEmpty(el.Get("value")))
            .Select(el => el.Get("value")!)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>The scene's spawn paths' names, sorted.</summary>
    private static List<string> SpawnPaths(EtElement root)
    {
        // Every path whose name starts with spawn_path counts, and an unnamed path reads as empty
        // and does not; this is wider than SpawnPathName, which the listing's ends must match.
        return root.Iter("path").Select(p => p.Get("name") ?? string.Empty)
            .Where(n => n.StartsWith("spawn_path", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>What a duel instance changes in their shared prefab: its attributes, transform and children by index.</summary>
    private static EtElement DuelInstance(EtElement prefab, EtElement instance)
    {
        // Works on a deep copy so the shared prefab definition stays unchanged for the next
        // instance.
        var result = prefab.DeepCopy();
        // Every instance attribute except prefab and _index_ overrides the prefab's; for example
        // the instance's name replaces the prefab's name.
        foreach (var attribute in instance.Attributes.Where(a => a.Key != "prefab" && a.Key != "_index_"))
        {
            result.Set(attribute.Key, attribute.Value);
        }
        foreach (var child in instance.Children)
        {
            if (child.Tag == "transform")
            {
                // Transform values merge key by key, so an instance that gives only a position
                // keeps the prefab's rotation and scale.
                var transform = result.Find("transform") ?? result.SubElement("transform");
                foreach (var attribute in child.Attributes)
                {
                    transform.Set(attribute.Key, attribute.Value);
                }
                continue;
            }
            if (child.Tag == "children")
            {
                // Child overrides address the prefab's inherited game_entity children by
                // zero-based _index_ and are expanded recursively against that child.
                var inherited = result.Find("children") ?? throw Refuse("duel prefab override has no inherited children");
                var inheritedChildren = inherited.FindAll("game_entity").ToList();
                var used = new HashSet<int>();
                foreach (var replacement in child.Children)
                {
                    // An index that is not a plain non-negative integer, is out of range or is
                    // used twice refuses; NumberStyles.None rejects signs and whitespace.
                    if (replacement.Tag != "game_entity"
                        || !int.TryParse(replacement.Get("_index_"), NumberStyles.None, CultureInfo.InvariantCulture,
                            out var index)
                        || index < 0 || index >= inheritedChildren.Count || !used.Add(index))
                    {
                        throw Refuse("duel prefab override has an invalid child index");
                    }
                    var old = inheritedChildren[index];
                    // The expanded child is put back at the same position among all nodes of the
                    // children block, so sibling order is kept.
                    var at = inherited.IndexOf(old);
                    inherited.Remove(old);
                    inherited.Insert(at, DuelInstance(old, replacement));
                }
                continue;
            }
            // Any other block means the prefab model is richer than this contract has been reviewed against.
            throw Refuse($"duel prefab override block '{child.Tag}' needs review");
        }
        // The expanded entity no longer refers to a prefab, and it takes the instance's tail so
        // the text after it is laid out as before.
        result.RemoveAttribute("prefab");
        result.RemoveAttribute("_index_");
        result.Tail = instance.Tail;
        return result;
    }

    /// <summary>
    /// True when the entity's own tags block, one level down, lists the tag; tags on deeper
    /// entities do not count.
    /// </summary>
    private static bool Tagged(EtElement entity, string tag) =>
        entity.FindAll("tags/tag").Any(t => t.Get("name") == tag);

    /// <summary>
    /// Readies an encounter scene: the duel's parent prefab expanded in place, each reviewed layout tagged on
    /// its authored set, the archery and jousting ranges added, and Shokuho's camera scripts stripped.
    /// </summary>
    private static void EncounterReady(EtElement root, PyDict scene, Dictionary<string, EtElement> prefabs,
        EtElement? nativeArchery = null, EtElement? nativeJoust = null)
    {
        // Only this duel source has an extra entity to take out: exactly one shamisen_instrument
        // directly under an entities or children block, with the expected physics shape and no
        // child entities.
        if (scene["source"] as string == "sho_duel_map_a")
        {
            var shamisen = root.Iter().Where(h => h.Tag is "entities" or "children")
                .SelectMany(host => host.FindAll("game_entity")
                    .Where(entity => entity.Get("name") == "shamisen_instrument")
                    .Select(entity => (host, entity))).ToList();
            // A missing, nested or multiple source has no isolated root and refuses.
            if (shamisen.Count != 1 || shamisen[0].entity.Find("physics")?.Get("shape") != "bo_shamisen"
                || shamisen[0].entity.FindAll("children/game_entity").Any())
            {
                throw Refuse("duel A must have exactly its reviewed isolated shamisen_instrument with bo_shamisen");
            }
            shamisen[0].host.Remove(shamisen[0].entity);
        }
        var duel = scene["kind"] as string == "duel";
        if (duel)
        {
            // Both the blocks and each block's sho_duel_parent instances are snapshotted as lists,
            // so replacing entries does not disturb the iteration.
            foreach (var host in root.Iter().Where(h => h.Tag is "entities" or "children").ToList())
            {
                foreach (var instance in host.FindAll("game_entity")
                             .Where(e => e.Get("prefab") == "sho_duel_parent").ToList())
                {
                    // The prefab is looked up per instance, so a duel scene without any instance
                    // never needs the definition.
                    if (!prefabs.TryGetValue("sho_duel_parent", out var def))
                    {
                        throw Refuse("duel parent prefab is undefined");
                    }
                    // Keep the source's own sibling order; replacement is one position-preserving delta.
                    var at = host.IndexOf(instance);
                    host.Remove(instance);
                    host.Insert(at, DuelInstance(def, instance));
                }
            }
        }
        // Duel sets and arena sets are found by different tags anywhere in the scene, in document
        // order; that order is what a layout's source_index counts in.
        var setTag = duel ? "sho_duel_set" : "tournament_fight";
        var sets = root.Iter("game_entity").Where(e => Tagged(e, setTag)).ToList();
        var reviewedLayouts = ((List<object>) scene["layouts"]).Cast<PyDict>().ToList();
        // One authored set per owning layout; archery and jousting layouts reuse sets and are not
        // counted.
        if (sets.Count != reviewedLayouts.Count(l => l["archery"] is not true && l["joust"] is not true))
        {
            throw Refuse($"{sets.Count} authored {setTag} sets, but {reviewedLayouts.Count} reviewed layouts");
        }
        // The build owns normalized layout coverage; a source already claiming that range cannot be the source.
        if (root.Iter("tag").Any(t => (t.Get("name") ?? string.Empty).StartsWith("sb_layout_", StringComparison.Ordinal)
                                     || t.Get("name") is "sb_host_standard" or "sb_group_melee" or "sb_archery"
                                         or "sb_jousting"))
        {
            throw Refuse("the source already contains a normalized layout tag");
        }
        foreach (var layout in reviewedLayouts.Where(l => l["archery"] is not true && l["joust"] is not true))
        {
            // source_index is 1-based, so index 1 takes the first tagged set; ReadList has already
            // checked that the indices cover 1 to n.
            var firstClaim = sets[(int) (long) layout["source_index"] - 1];
            var layoutId = (string) layout["id"];
            // A layout with a source_tag must find that tag on the set itself.
            if (layout["source_tag"] is string anchorTag && !Tagged(firstClaim, anchorTag))
            {
                throw Refuse($"{layoutId}: authored set lacks '{anchorTag}'");
            }
            // Duel sets must carry exactly one of each fighter and camera marker, and arena sets
            // at least two sp_arena markers, counted over the set and all its descendants.
            var markers = (duel
                ? new[] {"duel_attacker", "duel_defender", "customcamera"}
                : new[] {"sp_arena"}).Select(marker => (marker,
                entities: firstClaim.Iter("game_entity").Where(e => Tagged(e, marker)).ToList())).ToList();
            foreach (var (marker, entities) in markers)
            {
                if (duel ? entities.Count != 1 : entities.Count < 2)
                {
                    throw Refuse($"{layoutId}: invalid {marker} marker count {entities.Count}");
                }
                // Group melee needs at least four markers with four distinct position strings; the
                // later check repeats this on parsed numbers, where "1.0, 0.0, 0.0" and "1.00,
                // 0.0, 0.0" count as one place.
                if (layout["group_melee"] is true
                    && (entities.Count < 4
                        || entities.Any(e => e.Find("transform")?.Get("position") == null)
                        || entities.Select(e => e.Find("transform")!.Get("position")!)
                            .Distinct(StringComparer.Ordinal).Count() < 4))
                {
                    throw Refuse($"{layoutId}: group melee needs four distinct authored fight places");
                }
                // NaN would otherwise pass through formatting and make a runtime-valid XScene.
                foreach (var entity in entities)
                {
                    var transform = entity.Find("transform");
                    foreach (var key in new[] {"position", "rotation_euler", "scale"})
                    {
                        var value = transform?.Get(key);
                        if (value == null)
                        {
                            continue;
                        }
                        // double.Parse throws a FormatException on text that is not a number,
                        // which Build turns into a refusal naming the scene; a value with two or
                        // four parts is refused as malformed.
                        var parts = value.Split(',').Select(n =>
                            double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                        if (parts.Length != 3 || parts.Any(n => !double.IsFinite(n)))
                        {
                            throw Refuse($"{layoutId}: non-finite or malformed marker transform");
                        }
                    }
                }
                // Parsed positions are compared as number triples, so four markers at
                // string-distinct but numerically equal places still refuse.
                if (layout["group_melee"] is true
                    && entities.Select(e =>
                        {
                            var xy = e.Find("transform")!.Get("position")!.Split(',').Select(n =>
                                double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                            return (xy[0], xy[1], xy[2]);
                        })
                        .Distinct().Count() < 4)
                {
                    throw Refuse($"{layoutId}: group melee needs four distinct authored fight places");
                }
            }
            (firstClaim.Find("tags") ?? firstClaim.SubElement("tags")).SubElement("tag",
                ("name", layoutId));
            // The layout's id tag marks the set it owns, and a group melee layout adds a second
            // tag to the same set.
            if (layout["group_melee"] is true)
            {
                firstClaim.Find("tags")!.SubElement("tag", ("name", "sb_group_melee"));
            }
            // A host standard is a copy of the authored anchor's frame, visible only when editing.
            if (layout["host_standard"] is PyDict anchor)
            {
                // The anchor is the source_index-th direct child of the set that carries the
                // anchor tag, again 1-based, and its transform must at least give a position.
                var anchorSourceTag = (string) anchor["source_tag"];
                var sourceIndex = (long) anchor["source_index"];
                var authored = firstClaim.FindAll("children/game_entity")
                    .Where(e => Tagged(e, anchorSourceTag)).ToList();
                if (sourceIndex > authored.Count
                    || authored[(int) sourceIndex - 1].Find("transform") is not {} sourceTransform
                    || sourceTransform.Get("position") == null)
                {
                    throw Refuse($"{layoutId}: the authored host standard anchor has no complete source frame");
                }
                // Each transform component that is present must parse as three finite numbers; a
                // missing rotation or scale is allowed.
                foreach (var key in new[] {"position", "rotation_euler", "scale"})
                {
                    var value = sourceTransform.Get(key);
                    if (value == null)
                    {
                        continue;
                    }
                    var parts = value.Split(',').Select(n =>
                        double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                    if (parts.Length != 3 || parts.Any(n => !double.IsFinite(n)))
                    {
                        throw Refuse($"{layoutId}: non-finite or malformed host standard transform");
                    }
                }
                // The standard is a new entity visible only in the editor, tagged
                // sb_host_standard, carrying a copy of the anchor's transform, and appended to the
                // set's children.
                var spectator = new EtElement("game_entity",
                    new[] {new KeyValuePair<string, string>("name", "sb_host_standard")});
                spectator.SubElement("visibility_masks").SubElement("visibility_mask",
                    ("name", "visible_only_when_editing"), ("value", "true"));
                spectator.SubElement("tags").SubElement("tag", ("name", "sb_host_standard"));
                spectator.Append(sourceTransform.DeepCopy());
                (firstClaim.Find("children") ?? firstClaim.SubElement("children")).Append(spectator);
                // When the anchor reserves its spectator place, the sp_arena_spectator tag is
                // removed from that anchor entity.
                if (anchor["reserve_spectator"] is true)
                {
                    var tags = authored[(int) sourceIndex - 1].Find("tags")!;
                    foreach (var tag in tags.FindAll("tag")
                                 .Where(t => t.Get("name") == "sp_arena_spectator").ToList())
                    {
                        tags.Remove(tag);
                    }
                }
            }
        }
        // Archery and jousting ranges go under the scene's top entities block, built from the set
        // their source_index points at; the stock set must have been loaded by Build.
        foreach (var layout in reviewedLayouts.Where(l => l["archery"] is true))
        {
            (root.Find("entities") ?? throw Refuse("the archery arena has no entity root")).Append(
                ArcheryRange(sets[(int) (long) layout["source_index"] - 1], layout,
                    nativeArchery ?? throw Refuse("the scored Native archery prefab is unavailable")));
        }
        foreach (var layout in reviewedLayouts.Where(l => l["joust"] is true))
        {
            (root.Find("entities") ?? throw Refuse("the jousting arena has no entity root")).Append(
                JoustRange(sets[(int) (long) layout["source_index"] - 1], layout,
                    nativeJoust ?? throw Refuse("the complete Native jousting prefab is unavailable")));
        }
        // Camera scripts in EncounterStrip are removed from every entity, and a scripts block left
        // empty by that removal goes too; a block that was already empty stays.
        foreach (var entity in root.Iter("game_entity"))
        {
            var scripts = entity.Find("scripts");
            if (scripts != null)
            {
                var stale = scripts.FindAll("script").Where(s => EncounterStrip.Contains(s.Get("name") ?? string.Empty))
                    .ToList();
                foreach (var script in stale)
                {
                    scripts.Remove(script);
                }
                if (stale.Count > 0 && scripts.Find("script") == null)
                {
                    entity.Remove(scripts);
                }
            }
        }
    }

    /// <summary>
    /// The archery range: the locked Native archery set, with its four places and thirteen scored targets,
    /// turned half a circle at the source set's own upright, unscaled frame, tagged with the layout, and
    /// carrying a host standard copied from the layout's authored anchor.
    /// </summary>
    private static EtElement ArcheryRange(EtElement source, PyDict layout, EtElement prefab)
    {
        // The source set's transform must exist and give a position; rotation and scale default to
        // zero and one when absent.
        var transform = source.Find("transform")
                        ?? throw Refuse("the archery source has no complete frame");
        var euler = (transform.Get("rotation_euler") ?? "0,0,0").Split(',')
            .Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        var scale = (transform.Get("scale") ?? "1,1,1").Split(',')
            .Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        // Only a turn about the vertical axis is accepted: the x and y angles must be zero and
        // every scale component exactly 1, so a NaN scale is refused as well.
        if (transform.Get("position") == null || euler.Length != 3 || scale.Length != 3
            || euler.Any(n => !double.IsFinite(n)) || euler[0] != 0 || euler[1] != 0
            || scale.Any(n => n != 1))
        {
            throw Refuse("the archery source must have an upright, unscaled authored frame");
        }
        // The copy of the locked set has its tail cleared, so it carries no trailing whitespace
        // from the file it came from.
        var range = prefab.DeepCopy();
        range.Tail = null;
        // The native entity/shape gate: exactly four arena ends, thirteen targetable destructable pieces.
        if (!Tagged(range, "arena_set") || !Tagged(range, "tournament_archery")
            || range.Iter("game_entity").Count(e => Tagged(e, "sp_arena")) != 4
            || range.Iter("game_entity").Count(e => Tagged(e, "archery_target")
                && e.FindAll("scripts/script").Any(s => s.Get("name") == "DestructableComponent")) != 13)
        {
            throw Refuse("the locked Native archery prefab is not four places and thirteen scored pots");
        }
        // The copy is renamed, placed at the source set's position and turned by the source yaw
        // plus pi; a yaw of 0.5 is written as 3.641592654, with nine decimals.
        range.Set("name", "sb_tournament_archery_set");
        var block = range.Find("transform") ?? range.SubElement("transform");
        block.Set("position", transform.Get("position"));
        block.Set("rotation_euler",
            "0.000000000, 0.000000000, " + (euler[2] + Math.PI).ToString("F9", CultureInfo.InvariantCulture));
        block.Set("scale", "1.000, 1.000, 1.000");
        var tags = range.Find("tags") ?? range.SubElement("tags");
        tags.SubElement("tag", ("name", (string) layout["id"]));
        tags.SubElement("tag", ("name", "sb_archery"));
        // The host standard copies the one authored anchor, under a frame that turns it back.
        var anchor = layout["host_standard"] as PyDict
                     ?? throw Refuse("the archery layout needs an authored host anchor");
        // The anchor is found among the source set's direct children by its tag, 1-based as in
        // EncounterReady.
        var authored = source.FindAll("children/game_entity")
            .Where(e => Tagged(e, (string) anchor["source_tag"])).ToList();
        var index = (int) (long) anchor["source_index"] - 1;
        if (index >= authored.Count
            || authored[index].Find("transform") is not {} sourceTransform)
        {
            throw Refuse("the archery host anchor has no source frame");
        }
        // The intermediate frame is turned by pi, so with the range at source yaw plus pi the
        // standard ends up at source yaw plus two pi, the same heading as its own set; the copied
        // anchor transform then means what it meant under the source set.
        var frame = (range.Find("children") ?? range.SubElement("children"))
            .SubElement("game_entity", ("name", "sb_archery_host_frame"));
        frame.SubElement("transform", ("position", "0.000, 0.000, 0.000"), ("rotation_euler",
            "0.000000000, 0.000000000, " + Math.PI.ToString("F9", CultureInfo.InvariantCulture)));
        var spectator = frame.SubElement("children").SubElement("game_entity",
            ("name", "sb_host_standard"));
        spectator.SubElement("visibility_masks")
            .SubElement("visibility_mask", ("name", "visible_only_when_editing"), ("value", "true"));
        spectator.SubElement("tags").SubElement("tag", ("name", "sb_host_standard"));
        spectator.Append(sourceTransform.DeepCopy());
        return range;
    }

    /// <summary>
    /// Builds the jousting range the way ArcheryRange builds the archery range: the source set must
    /// be upright and unscaled, and the locked stock set is copied, gated, tagged and placed at the
    /// source's frame, with a host standard copied from the anchor. Unlike archery the set is not
    /// turned, so the source yaw is used as it is and the host frame has no rotation.
    /// </summary>
    private static EtElement JoustRange(EtElement source, PyDict layout, EtElement prefab)
    {
        var transform = source.Find("transform")
                        ?? throw Refuse("the jousting source has no complete frame");
        var euler = (transform.Get("rotation_euler") ?? "0,0,0").Split(',')
            .Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        var scale = (transform.Get("scale") ?? "1,1,1").Split(',')
            .Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        if (transform.Get("position") == null || euler.Length != 3 || scale.Length != 3
            || euler.Any(n => !double.IsFinite(n)) || euler[0] != 0 || euler[1] != 0
            || scale.Any(n => n != 1))
        {
            throw Refuse("the jousting source must have an upright, unscaled authored frame");
        }
        // The gate counts over the whole copied set: exactly one entity per jousting tag for lanes
        // 0 and 1 of back, start, middle and finish, eight in all; exactly one of each of the four
        // named region boxes; at least six fence shapes and at least two barrier shapes.
        var range = prefab.DeepCopy();
        range.Tail = null;
        // Native's own tag gate: a complete paired track plus its physical tilt/barrel, not an empty frame.
        if (!Tagged(range, "arena_set") || !Tagged(range, "tournament_jousting")
            || new[] {"back", "start", "middle", "finish"}.Any(part => Enumerable.Range(0, 2).Any(i =>
                range.Iter("game_entity").Count(e => Tagged(e, $"sp_jousting_{part}_{i}")) != 1))
            || new[] {"region_box_0", "region_box_1", "region_end_box_0", "region_end_box_1"}.Any(name =>
                range.Iter("game_entity").Count(e => e.Get("name") == name) != 1)
            || range.Iter("game_entity").Count(e => e.Find("physics")?.Get("shape") == "bo_fence_empire_a") < 6
            || range.Iter("game_entity").Count(e => e.Find("physics")?.Get("shape") == "bo_barrier") < 2)
        {
            throw Refuse("the locked Native jousting prefab has no complete paired track and physical tilt");
        }
        range.Set("name", "sb_tournament_jousting_set");
        var block = range.Find("transform") ?? range.SubElement("transform");
        block.Set("position", transform.Get("position"));
        // The yaw is copied unchanged, so a source yaw of 1.25 is written as 1.250000000.
        block.Set("rotation_euler",
            "0.000000000, 0.000000000, " + euler[2].ToString("F9", CultureInfo.InvariantCulture));
        block.Set("scale", "1.000, 1.000, 1.000");
        var tags = range.Find("tags") ?? range.SubElement("tags");
        tags.SubElement("tag", ("name", (string) layout["id"]));
        tags.SubElement("tag", ("name", "sb_jousting"));
        var anchor = layout["host_standard"] as PyDict
                     ?? throw Refuse("the jousting layout needs an authored host anchor");
        var authored = source.FindAll("children/game_entity")
            .Where(e => Tagged(e, (string) anchor["source_tag"])).ToList();
        var index = (int) (long) anchor["source_index"] - 1;
        if (index >= authored.Count
            || authored[index].Find("transform") is not {} sourceTransform)
        {
            throw Refuse("the jousting host anchor has no source frame");
        }
        // A frame with zero rotation leaves the anchor's transform in the source set's frame,
        // because the range already has the source's heading.
        var frame = (range.Find("children") ?? range.SubElement("children"))
            .SubElement("game_entity", ("name", "sb_jousting_host_frame"));
        frame.SubElement("transform", ("position", "0.000, 0.000, 0.000"),
            ("rotation_euler", "0.000000000, 0.000000000, 0.000000000"));
        var spectator = frame.SubElement("children").SubElement("game_entity",
            ("name", "sb_host_standard"));
        spectator.SubElement("visibility_masks").SubElement("visibility_mask",
            ("name", "visible_only_when_editing"), ("value", "true"));
        spectator.SubElement("tags").SubElement("tag", ("name", "sb_host_standard"));
        spectator.Append(sourceTransform.DeepCopy());
        return range;
    }

    /// <summary>
    /// Follows what a scene names to the Shokuho prefabs and flora kinds it carries and what the build needs,
    /// and refuses a script neither the game nor JalleDex has.
    /// </summary>
    private static (Dictionary<string, EtElement>, Dictionary<string, EtElement>, MapNeeds) Follow(
        Named sceneNames, Dictionary<string, EtElement> gamePrefabs, Dictionary<string, EtElement> gameFlora,
        Dictionary<string, EtElement> sourcePrefabs, Dictionary<string, EtElement> sourceFlora,
        GameScripts knownScripts, ISet<string> stripped)
    {
        // prefabs collects the source prefabs the scene needs, carriedFlora the source flora kinds
        // the game lacks, and needs the meshes, materials, textures, bodies and GUIDs the game
        // must supply.
        var prefabs = new Dictionary<string, EtElement>(StringComparer.Ordinal);
        var carriedFlora = new Dictionary<string, EtElement>(StringComparer.Ordinal);
        var needs = new MapNeeds();
        // scripts starts with the scene's own scripts and grows with every followed prefab and
        // flora kind; it is checked once, after the walk.
        var scripts = new HashSet<string>(sceneNames.Script, StringComparer.Ordinal);
        Add(sceneNames, true);
        // The list works as a stack, taking the last name first; names are pushed in ordinal order
        // so the walk, and which prefab fails first, repeat from run to run.
        var queue = new List<string>(sceneNames.Prefab.OrderBy(p => p, StringComparer.Ordinal));
        while (queue.Count > 0)
        {
            var name = queue[^1];
            queue.RemoveAt(queue.Count - 1);
            // A game prefab is never followed, and a prefab already taken is skipped, which also
            // ends cycles between prefabs.
            if (gamePrefabs.ContainsKey(name) || prefabs.ContainsKey(name))
            {
                continue;
            }
            if (!sourcePrefabs.TryGetValue(name, out var definition))
            {
                throw Refuse($"prefab {name} is defined neither by the game nor by Shokuho");
            }
            prefabs[name] = definition;
            var found = Names(definition);
            Add(found, true);
            queue.AddRange(found.Prefab.OrderBy(p => p, StringComparer.Ordinal));
        }
        // Add records one subtree's names; floraOk is false for names inside a carried flora kind,
        // so every mesh there goes straight to needs instead of being looked up as a flora kind.
        void Add(Named found, bool floraOk)
        {
            foreach (var mesh in found.Mesh)
            {
                // A mesh that is one of the game's flora kinds needs nothing further.
                if (!floraOk || !gameFlora.ContainsKey(mesh))
                {
                    // A Shokuho flora kind the stock game lacks is carried, and what it names is followed in turn.
                    if (floraOk && sourceFlora.TryGetValue(mesh, out var kind))
                    {
                        if (carriedFlora.TryAdd(mesh, kind))
                        {
                            Add(Names(kind), false);
                        }
                    }
                    else
                    {
                        // Only the part before the first dot is recorded, so "abc.def" is needed
                        // as "abc".
                        needs["meshes"].Add(mesh.Split('.')[0]);
                    }
                }
            }
            needs["materials"].UnionWith(found.Material);
            needs["textures"].UnionWith(found.Texture);
            needs["bodies"].UnionWith(found.Body);
            needs["guids"].UnionWith(found.Guid);
            scripts.UnionWith(found.Script);
        }
        // A script passes when the game has it or when it will be stripped; the rest are listed in
        // ordinal order, and the hint is added only when one of them is in Ours.
        var unknown = scripts.Where(s => !knownScripts.Contains(s) && !stripped.Contains(s))
            .OrderBy(s => s, StringComparer.Ordinal).ToList();
        if (unknown.Count > 0)
        {
            throw Refuse("needs script(s) neither the game nor JalleDex has (Shokuho's own live in its DLL, "
                         + "which is never loaded): " + string.Join(", ", unknown)
                         + (unknown.Any(Ours.Contains)
                             ? "; the archer posts and the gate rule are JalleDex's own, "
                               + "so the installed JalleDex module is older than this build"
                             : string.Empty));
        }
        return (prefabs, carriedFlora, needs);
    }

    /// <summary>Every script the game's own prefabs use, and the game's and JalleDex's assemblies to look the others up in.</summary>
    private static GameScripts GameScriptsOf(string bannerlord, Dictionary<string, EtElement> gamePrefabs)
    {
        // Every assembly file matched under the game's folders, sorted.
        var files = PyPaths.Sorted(GameAssemblies.SelectMany(p => PyPaths.Glob(bannerlord, p)));
        // This refuses before JalleDex's assemblies are added, so they alone never count as the
        // game.
        if (files.Count == 0)
        {
            throw Refuse("none of the game's assemblies is under " + bannerlord + ", so no script can be checked");
        }
        // JalleDex's assemblies are added so the scripts in Ours are found.
        files = [.. files, .. PyPaths.Sorted(PyPaths.Glob(JalleDexModuleLocation.Folder(bannerlord), OurAssemblies))];
        // Scripts named in the game's prefabs count as known even without a match in an assembly.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var definition in gamePrefabs.Values)
        {
            names.UnionWith(Names(definition).Script);
        }
        // A script's name is stored verbatim by its .NET metadata, so the bytes say whether one is there.
        using var contents = new MemoryStream();
        // The assemblies are joined into one buffer with a newline between files; since a script
        // name holds no newline, a match cannot span two files.
        for (var i = 0; i < files.Count; i++)
        {
            if (i > 0)
            {
                contents.WriteByte(0x0A);
            }
            var file = File.ReadAllBytes(files[i]);
            contents.Write(file, 0, file.Length);
        }
        return new GameScripts(names, contents.ToArray());
    }

    /// <summary>Prefab scripts first, then the entity's own, key position and order — Shokuho's precedence.</summary>
    private static (Scripts Scripts, HashSet<string> Tags, HashSet<string>? Levels) Merged(EtElement entity,
        Dictionary<string, EtElement> prefabs)
    {
        // An entity without a prefab, or with one that is not defined, contributes only its own
        // records.
        prefabs.TryGetValue(entity.Get("prefab") ?? string.Empty, out var definition);
        var merged = new Scripts();
        var tags = new HashSet<string>(StringComparer.Ordinal);
        HashSet<string>? levels = null;
        // The prefab's records are read first and the entity's second, so the entity's variables
        // overwrite the prefab's in place.
        foreach (var node in new[] {definition, entity})
        {
            if (node == null)
            {
                continue;
            }
            var scripts = node.Find("scripts");
            foreach (var script in scripts?.FindAll("script") ?? Enumerable.Empty<EtElement>())
            {
                var values = new List<KeyValuePair<string, object>>();
                // Iter may reach variables nested anywhere below the script; a variable without a
                // name is skipped.
                foreach (var variable in script.Iter("variable"))
                {
                    if (variable.Get("name") is not {} key)
                    {
                        continue;
                    }
                    var at = values.FindIndex(p => p.Key == key);
                    if (at >= 0)
                    {
                        // Only at that position: a new key appends, a repeated one keeps its first place.
                        values[at] = new KeyValuePair<string, object>(key, variable.Get("value"));
                    }
                    else
                    {
                        values.Add(new KeyValuePair<string, object>(key, variable.Get("value")));
                    }
                }
                merged.Merge(script.Get("name"), values);
            }
            // Tags are the union of the prefab's and the entity's.
            foreach (var tag in node.Find("tags")?.FindAll("tag") ?? Enumerable.Empty<EtElement>())
            {
                tags.Add(tag.Get("name")!);
            }
            // A levels block replaces rather than merges, so the entity's own list wins when
            // present; null means neither node has a levels block.
            if (node.Find("levels") != null)
            {
                levels = node.Find("levels")!.FindAll("level").Select(l => l.Get("name")!)
                    .ToHashSet(StringComparer.Ordinal);
            }
        }
        return (merged, tags, levels);
    }

    /// <summary>The owner's rotations: about x, then y, then z.</summary>
    private static double[,] Rotation(double[] euler)
    {
        // Anything other than three angles is refused.
        if (euler.Length != 3)
        {
            throw Refuse("a rotation must have three angles");
        }
        double Cos(double a) => Math.Cos(a);
        double Sin(double a) => Math.Sin(a);
        var a = Cos(euler[0]);
        var b = Sin(euler[0]);
        var c = Cos(euler[1]);
        var d = Sin(euler[1]);
        var e = Cos(euler[2]);
        var f = Sin(euler[2]);
        // The product Rz·Ry·Rx turns a vector about x first, then y, then z; angles (0, 0, pi/2)
        // map (1, 0, 0) to about (0, 1, 0).
        return Multiply(new[,] {{e, -f, 0.0}, {f, e, 0.0}, {0.0, 0.0, 1.0}},
            Multiply(new[,] {{c, 0.0, d}, {0.0, 1.0, 0.0}, {-d, 0.0, c}},
                new[,] {{1.0, 0.0, 0.0}, {0.0, a, -b}, {0.0, b, a}}));
    }

    /// <summary>
    /// A plain 3x3 matrix product, row by column.
    /// </summary>
    private static double[,] Multiply(double[,] a, double[,] b)
    {
        var product = new double[3, 3];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                var sum = 0.0;
                for (var i = 0; i < 3; i++)
                {
                    sum += a[row, i] * b[i, column];
                }
                product[row, column] = sum;
            }
        }
        return product;
    }

    /// <summary>
    /// Parses a comma-separated triple from the transform and falls back when the key is missing or
    /// empty; a malformed number throws FormatException.
    /// </summary>
    private static double[] ReadTriple(EtElement? transform, string key, string fallback)
    {
        var raw = transform?.Get(key);
        if (string.IsNullOrEmpty(raw))
        {
            raw = fallback;
        }
        return raw!.Split(',').Select(x =>
            double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>Every entity a scene places, with the levels it is loaded on and where it stands.</summary>
    private static List<Placed> Place(EtElement holder, Dictionary<string, EtElement> prefabs, double[] origin,
        double[,]? turn, double[] scale, SortedSet<int> loaded, EtElement? parent, List<Placed> output)
    {
        // Walks the holder's direct game_entity children in order and recurses into each one's
        // children block, so the output lists each entity before its children, in document order.
        foreach (var element in holder.FindAll("game_entity").ToList())
        {
            var (scripts, tags, levels) = Merged(element, prefabs);
            // An entity without a levels block inherits the levels its holder was loaded on; one
            // with a block is loaded on level n only if it lists both level_n and siege. For
            // example, inherited {1, 2, 3} with siege, level_1 and level_3 gives {1, 3}, and a
            // block without siege gives none.
            var place = new SortedSet<int>(loaded.Where(n => levels == null
                                                             || levels.Contains($"level_{n}") && levels.Contains("siege")));
            var transform = element.Find("transform");
            var position = ReadTriple(transform, "position", "0,0,0");
            var axes = Math.Min(position.Length, scale.Length);
            // The local position is scaled by the holder's accumulated scale, turned by its
            // accumulated rotation and added to its position: (2, 0, 0) under scale (2, 2, 2), a
            // quarter turn about z and origin (10, 0, 0) lands at (10, 4, 0).
            var local = Enumerable.Range(0, axes).Select(i => position[i] * scale[i]).ToArray();
            if (turn != null)
            {
                local = Enumerable.Range(0, 3).Select(i => Enumerable.Range(0, 3)
                    .Sum(k => turn[i, k] * local[k])).ToArray();
            }
            var at = Enumerable.Range(0, Math.Min(origin.Length, local.Length))
                .Select(i => origin[i] + local[i]).ToArray();
            // The entity's heading composes the holder's rotation with its own, and only its
            // children use it.
            var orientation = Rotation(ReadTriple(transform, "rotation_euler", "0,0,0"));
            var heading = turn == null ? orientation : Multiply(turn, orientation);
            output.Add(new Placed {Element = element, Holder = holder, Parent = parent,
                Scripts = scripts, Tags = tags, Levels = place, At = at});
            var children = element.Find("children");
            if (children != null)
            {
                // A child places in its holder's frame, where its extent scales with the holder.
                var childScale = ReadTriple(transform, "scale", "1,1,1");
                var grown = Enumerable.Range(0, Math.Min(scale.Length, childScale.Length))
                    .Select(i => scale[i] * childScale[i]).ToArray();
                Place(children, prefabs, at, heading, grown, place, element, output);
            }
        }
        return output;
    }

    /// <summary>
    /// Entry point for a scene's top-level entities: origin at zero, no rotation, unit scale and
    /// all siege levels loaded.
    /// </summary>
    private static List<Placed> Place(EtElement holder, Dictionary<string, EtElement> prefabs) =>
        Place(holder, prefabs, [0, 0, 0], null, [1, 1, 1],
            new SortedSet<int>(SiegeLevels), null, new List<Placed>());

    /// <summary>Whether a prefab's own tree holds a deployment point below its root — which is out of reach.</summary>
    private static bool PointsBelowRoot(string? name, Dictionary<string, EtElement> prefabs,
        HashSet<string>? seen = null)
    {
        // seen records the prefab names already visited, so a cycle returns false instead of
        // recursing forever; a name not among the prefabs also returns false.
        seen ??= new HashSet<string>(StringComparer.Ordinal);
        if (seen.Contains(name!) || !prefabs.TryGetValue(name!, out var holder))
        {
            return false;
        }
        seen.Add(name!);
        // The prefab root itself is skipped; any descendant with a DeploymentPoint script counts,
        // as does a descendant whose own prefab has one below its root.
        foreach (var element in holder.Iter("game_entity"))
        {
            if (element == holder)
            {
                continue;
            }
            if (element.Iter("script").Any(s => s.Get("name") == "DeploymentPoint"))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(element.Get("prefab")) && PointsBelowRoot(element.Get("prefab"), prefabs, seen))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Reads a deployment point's side, radius and weapon tag off its script.</summary>
    private static Placed AsPoint(Placed p)
    {
        // Starts from PointDefaults and overrides each value with the script's string variable of
        // the same key, so a point setting only Radius "5" reads as Attacker, 5, dpWeapon; a
        // Radius that does not parse throws FormatException, and the Placed is changed in place
        // and returned.
        var defaults = PointDefaults.ToDictionary(d => d.Key, d => d.Value, StringComparer.Ordinal);
        foreach (var (key, value) in p.Scripts["DeploymentPoint"])
        {
            if (value is string text)
            {
                defaults[key] = text;
            }
        }
        p.Side = defaults["Side"];
        p.Radius = double.Parse(defaults["Radius"], NumberStyles.Float, CultureInfo.InvariantCulture);
        p.Tag = defaults["SiegeWeaponTag"];
        return p;
    }

    /// <summary>
    /// A point claims a thing on a level when the thing is loaded there and either carries the
    /// point's weapon tag or stands strictly within its radius: with radius 3 and the point at the
    /// origin, a thing at (2, 2, 0) is about 2.83 away and is claimed.
    /// </summary>
    private static bool Claims(Placed point, Placed thing, int level)
    {
        return thing.Levels.Contains(level) && (thing.Tags.Contains(point.Tag) || Distance(thing.At, point.At) < point.Radius);
    }

    /// <summary>
    /// Euclidean distance over the components both arrays have.
    /// </summary>
    private static double Distance(double[] a, double[] b)
    {
        var total = 0.0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var d = a[i] - b[i];
            total += d * d;
        }
        return Math.Sqrt(total);
    }

    /// <summary>
    /// Replaces Shokuho's siege pieces with stock ones and strips its siege scripts, then reads, level by level,
    /// the breachable walls, the attacker's ram, and the most tower lanes and fewest ranged points.
    /// </summary>
    private static (int Towers, int Ranged) SiegeReady(EtElement root, Dictionary<string, EtElement> prefabs)
    {
        // The first placement reads the scene as authored, with the source's pieces still in it,
        // so the deployment points can say which side each piece stands on.
        var entities = root.Find("entities") ?? throw Refuse("the scene has no entities");
        var placed = Place(entities, prefabs);
        var points = placed.Where(p => p.Scripts.Has("DeploymentPoint")).Select(AsPoint).ToList();
        // Keyed by reference, because elements with equal content are still different entities.
        var byElement = new Dictionary<EtElement, Placed>(ReferenceEqualityComparer.Instance);
        foreach (var piece in placed)
        {
            byElement[piece.Element] = piece;
        }
        var holders = root.Iter().Where(h => h.Tag is "entities" or "children").ToList();
        // Every script name that marks an entity for conversion, removal or replacement by
        // furniture.
        var siegeWeapons = SiegeConvert.Keys.Concat(SiegeRemove).Concat(SiegeFurniture.Keys)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var holder in holders)
        {
            // Iterate a snapshot: the replacement below inserts at the same index.
            foreach (var element in holder.FindAll("game_entity").ToList())
            {
                var (scripts, _, levels) = Merged(element, prefabs);
                // Names are sorted ordinally and only the first decides what the entity becomes
                // when it carries several.
                var named = scripts.Names.Where(n => n != null && siegeWeapons.Contains(n))
                    .OrderBy(n => n, StringComparer.Ordinal).ToList();
                if (named.Count == 0)
                {
                    continue;
                }
                var children = element.Find("children");
                // A piece with child entities is refused, since taking it out would take them too.
                if (children?.Find("game_entity") != null)
                {
                    throw Refuse(named[0] + " stands on an entity with children of its own, which would go with it");
                }
                // The entity comes out first, and its replacements go in at the same index.
                var at = holder.IndexOf(element);
                holder.Remove(element);
                // The side a weapon becomes is the side of the deployment points that claim it.
                string[] into;
                // Furniture always becomes its one stock counterpart, whatever the deployment
                // points say.
                if (SiegeFurniture.TryGetValue(named[0], out var furniture))
                {
                    into = new[] {furniture};
                }
                else if (SiegeConvert.TryGetValue(named[0], out var convert))
                {
                    if (!byElement.TryGetValue(element, out var weapon))
                    {
                        throw Refuse("a siege weapon stands outside the scene's entities");
                    }
                    // The sides of every deployment point that claims this weapon on any of the
                    // point's levels.
                    var agrees = points
                        .Where(q => q.Levels.Any(n => Claims(q, weapon, n)))
                        .Select(q => q.Side).Distinct(StringComparer.Ordinal).ToList();
                    // The scene's own arrangement has one side per weapon; disagreement is a bad scene.
                    if (agrees.Count > 1)
                    {
                        throw Refuse($"a {named[0]} is claimed by both sides' deployment points");
                    }
                    var side = agrees.FirstOrDefault();
                    if (side != null && !convert.ContainsKey(side))
                    {
                        throw Refuse($"a {named[0]} stands on a {side} point, which has no stock counterpart here");
                    }
                    // An unclaimed weapon becomes nothing; a claimed one becomes every stock piece
                    // listed for its side, so the attacker's three pieces go in at the original
                    // index and the two after it.
                    into = side != null ? convert[side] : Array.Empty<string>();
                }
                else
                {
                    // A name in SiegeRemove lands here: the entity is already out, and nothing
                    // goes back.
                    continue;
                }
                for (var copy = 0; copy < into.Length; copy++)
                {
                    // Each replacement is a bare entity naming the stock prefab, with a copy of
                    // the original's transform so it stands where the original stood.
                    var piece = new EtElement("game_entity",
                        new[] {new KeyValuePair<string, string>("prefab", into[copy])});
                    if (element.Find("transform") is { } replaced)
                    {
                        piece.Append(replaced.DeepCopy());
                    }
                    // A replacement stands in every level the thing it replaces stood in.
                    if (levels != null)
                    {
                        var levelGroup = piece.SubElement("levels");
                        foreach (var levelName in levels.Select(l => l ?? throw Refuse("a level has no name"))
                                     .OrderBy(l => l, StringComparer.Ordinal))
                        {
                            levelGroup.SubElement("level", ("name", levelName));
                        }
                    }
                    // The original's tail keeps the text layout after each inserted piece.
                    piece.Tail = element.Tail;
                    holder.Insert(at + copy, piece);
                }
            }
        }
        // Scripts in SiegeStrip are removed from every entity, and a scripts block emptied by that
        // removal goes too.
        foreach (var element in root.Iter("game_entity").ToList())
        {
            var scripts = element.Find("scripts");
            if (scripts != null)
            {
                var stale = scripts.FindAll("script")
                    .Where(s => s.Get("name") is {} name && SiegeStrip.Contains(name)).ToList();
                foreach (var script in stale)
                {
                    scripts.Remove(script);
                }
                if (stale.Count > 0 && scripts.Find("script") == null)
                {
                    element.Remove(scripts);
                }
            }
        }
        // Checked after conversion, stock pieces included: Place walks only the scene's own
        // entities and merges only a prefab root's scripts, so a point deeper in a prefab would
        // never be read.
        foreach (var element in root.Iter("game_entity").ToList())
        {
            if (!string.IsNullOrEmpty(element.Get("prefab")) && PointsBelowRoot(element.Get("prefab"), prefabs))
            {
                throw Refuse("prefab " + element.Get("prefab")
                                      + " holds a deployment point below its root, out of reach");
            }
        }
        // A second placement reads the converted board, and its points and weapons are what each
        // level is judged on.
        var placedNow = Place(entities, prefabs);
        var weapons = placedNow.Where(p => p.Scripts.Names.Any(n => n != null && WeaponKinds.ContainsKey(n)))
            .ToList();
        foreach (var weapon in weapons)
        {
            // A weapon's kind comes from its first script name, in merged order, that is a weapon
            // script.
            weapon.Kind = WeaponKinds[weapon.Scripts.Names.First(n => n != null && WeaponKinds.ContainsKey(n))];
        }
        var towers = new List<Placed>();
        foreach (var p in placedNow)
        {
            if (!p.Scripts.Has("DeploymentPoint"))
            {
                continue;
            }
            // Reading the point's values here also fills Side, Radius and Tag on this Placed.
            AsPoint(p);
            // For each level the point is loaded on, the set of weapon kinds it claims there.
            p.Claims = p.Levels.ToDictionary(n => n, n => weapons.Where(w => Claims(p, w, n))
                .Select(w => w.Kind).ToHashSet(StringComparer.Ordinal));
            // The levels at which it holds nothing a point can hold.
            var holdsNothing = p.Claims.Where(c => !c.Value.Overlaps(HoldsAPoint)).Select(c => c.Key).ToHashSet();
            // A point loaded on no level stays in the scene and is not counted; this comes before
            // the removal test, where an empty holdsNothing would equal its empty Levels and take
            // it out.
            if (p.Levels.Count == 0)
            {
                continue;
            }
            // A point that holds nothing at any level is taken out, and its children with it.
            if (holdsNothing.SetEquals(p.Levels))
            {
                p.Holder.Remove(p.Element);
            }
            else
            {
                // It names a level it holds nothing on while holding things on another: a judgement this cannot
                // make for the owner.
                if (holdsNothing.Count > 0)
                {
                    // The point's position, to one decimal, for example (12.3, -4.0, 0.5), lets
                    // the message locate it.
                    var where = string.Join(", ", p.At.Select(c => c.ToString("F1", CultureInfo.InvariantCulture)));
                    throw Refuse($"the {p.Side} deployment point at ({where}) holds nothing at level(s) "
                                 + $"[{string.Join(", ", holdsNothing.OrderBy(n => n))}] but does at others, "
                                 + "which this cannot take out");
                }
                // towers holds every kept point of either side; the counts below filter it by side
                // and level.
                towers.Add(p);
            }
        }
        var lanes = new List<int>();
        var ranges = new List<int>();
        foreach (var level in SiegeLevels)
        {
            // A breachable wall is a side segment with a broken child on the same level.
            var walls = placedNow.Where(p => p.Scripts.Has("WallSegment") && p.Levels.Contains(level) && (p.Scripts["WallSegment"]["SideTag"] as string ?? string.Empty) is "left" or "middle" or "right"
                                                                                                                                    && placedNow.Any(c => ReferenceEquals(c.Parent, p.Element) && c.Tags.Contains("broken_child") && c.Levels.Contains(level)))
                .ToList();
            // Each level needs exactly two qualifying wall segments, no more and no fewer.
            if (walls.Count != BreachableWalls)
            {
                throw Refuse($"level {level} has {walls.Count} breachable wall(s); the siege is opened with {BreachableWalls}");
            }
            // Only attacker points loaded on this level count, and at least one of them must claim
            // a ram.
            var attackers = towers.Where(p => p.Side == "Attacker" && p.Claims.ContainsKey(level)).ToList();
            if (!attackers.Any(p => p.Claims[level].Contains("ram")))
            {
                throw Refuse($"level {level} has no ram on a deployment point, and the gate is always assaulted");
            }
            // A point claiming both a tower and a ranged weapon counts in both tallies.
            lanes.Add(attackers.Count(p => p.Claims[level].Contains("tower")));
            ranges.Add(attackers.Count(p => p.Claims[level].Contains("ranged")));
        }
        // The board opens the most tower lanes of any level and the fewest ranged points of any
        // level: lanes [2, 3, 1] and ranged [4, 2, 5] give (3, 2).
        return (lanes.Max(), ranges.Min());
    }

    /// <summary>
    /// Adds the points a listing names before the start and after the end of a scene's spawn paths, written
    /// in the layout of the path's own points.
    /// </summary>
    public static byte[] Lengthened(byte[] xscene, PyDict ends)
    {
        // Paths are handled in ordinal order, each edited directly in the byte buffer so the rest
        // of the file keeps its bytes.
        foreach (var name in ends.Select(e => e.Key).OrderBy(n => n, StringComparer.Ordinal))
        {
            // The opening tag with this exact name must occur once; a second occurrence after the
            // first refuses.
            var tag = Encoding.UTF8.GetBytes($"<path name=\"{name}\"");
            var at = IndexOf(xscene, tag, 0, xscene.Length);
            if (at < 0 || IndexOf(xscene, tag, at + 1, xscene.Length) >= 0)
            {
                throw Refuse($"{name} is not drawn exactly once");
            }
            // first is the first point tag and last the last point close tag before this path's
            // close tag; either one missing refuses.
            var close = IndexOf(xscene, Encoding.UTF8.GetBytes("</path>"), at, xscene.Length);
            var first = close < 0 ? -1 : IndexOf(xscene, Encoding.UTF8.GetBytes("<point "), at, close);
            var last = close < 0 ? -1 : LastIndexOf(xscene, Encoding.UTF8.GetBytes("</point>"), at, close);
            if (first < 0 || last < 0)
            {
                throw Refuse($"{name} has no points to carry on");
            }
            // last now points just past the last point's close tag, where the end point goes.
            last += "</point>".Length;
            // Indented the way the copied point is, on its own line.
            var nl = LastIndexOf(xscene, new byte[] {0x0A}, at, first);
            // indent is the whitespace between the line break before the first point and the point
            // itself; a line break is written as CRLF when a carriage return precedes that line
            // feed, otherwise as LF.
            var indent = nl < 0 ? Array.Empty<byte>() : xscene.AsSpan()[(nl + 1)..first].ToArray();
            var newline = nl < 0 ? Array.Empty<byte>()
                : Encoding.UTF8.GetBytes(nl > 0 && xscene[nl - 1] == 0x0D ? "\r\n" : "\n");
            if (indent.Any(b => b != 0x09 && b != 0x20))
            {
                throw Refuse($"{name}: its first point does not start a line");
            }
            // Lines inside a new point get one tab more than the point's indent; when no line
            // break is found, the whole point goes on one line.
            var inner = newline.Length == 0
                ? Array.Empty<byte>()
                : ShogunsBladeRoster.Concat(new[] {newline, indent, new byte[] {0x09}});

            // Builds one point in NewPoint's form with the given position and the two tangents on
            // lines of their own.
            byte[] Point(PyDict r)
            {
                return ShogunsBladeRoster.Concat(new[]
                {
                    Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, NewPoint,
                        r["position"])),
                    inner, Encoding.UTF8.GetBytes($"<first_tangent position=\"{r["first_tangent"]}\"/>"),
                    inner, Encoding.UTF8.GetBytes($"<second_tangent position=\"{r["second_tangent"]}\"/>"),
                    newline, indent, Encoding.UTF8.GetBytes("</point>"),
                });
            }

            var sides = (PyDict) ends[name]!;
            // The end first, so the start's offset still holds.
            if (sides["end"] is PyDict extra)
            {
                // The end point goes after the last point, preceded by a line break and the
                // indent.
                xscene = ShogunsBladeRoster.Concat(new[] {xscene.AsSpan()[..last].ToArray(), newline, indent, Point(extra), xscene.AsSpan()[last..].ToArray()});
            }
            if (sides["start"] is PyDict lead)
            {
                // The start point goes before the first point and is followed by a line break and
                // the indent, so the original first point still starts its own line.
                xscene = ShogunsBladeRoster.Concat(new[] {xscene.AsSpan()[..first].ToArray(), Point(lead), newline, indent, xscene.AsSpan()[first..].ToArray()});
            }
        }
        return xscene;
    }

    /// <summary>Where a byte sequence first occurs between from and to; -1 if it is not there.</summary>
    private static int IndexOf(byte[] data, byte[] what, int from, int to)
    {
        // Searches only the span from from up to to and maps a hit back to an index into the whole
        // array.
        var at = data.AsSpan(from, to - from).IndexOf(what);
        return at < 0 ? -1 : from + at;
    }

    /// <summary>Where a byte sequence last occurs between from and to; -1 if it is not there.</summary>
    private static int LastIndexOf(byte[] data, byte[] what, int from, int to)
    {
        var at = data.AsSpan(from, to - from).LastIndexOf(what);
        return at < 0 ? -1 : from + at;
    }

    /// <summary>
    /// A scene's own name, which is one of its identities and is not its directory's name. A copy keeps its
    /// source's unless renamed, so the published scene is written under the id it is asked for by.
    /// </summary>
    public static byte[] Renamed(byte[] xscene, string sourceId, string newId)
    {
        // Only the scene tag's name attribute changes, and the tag must name the source id exactly
        // once.
        var oldTag = Encoding.UTF8.GetBytes($"<scene name=\"{sourceId}\"");
        var newTag = Encoding.UTF8.GetBytes($"<scene name=\"{newId}\"");
        var at = xscene.AsSpan().IndexOf(oldTag);
        if (at < 0 || xscene.AsSpan(at + 1).IndexOf(oldTag) >= 0)
        {
            throw Refuse($"{sourceId}: scene.xscene does not name itself exactly once");
        }
        return ShogunsBladeRoster.Concat(new[] {xscene.AsSpan()[..at].ToArray(), newTag, xscene.AsSpan()[(at + oldTag.Length)..].ToArray()});
    }

    private static EtElement Without(EtElement element, ISet<string> scripts)
    {
        // Strips a deep copy, leaving the definition shared across scenes unchanged; an emptied
        // scripts block is removed as well.
        var copy = element.DeepCopy();
        foreach (var node in copy.Iter("game_entity").ToList())
        {
            var holder = node.Find("scripts");
            if (holder != null)
            {
                var stale = holder.FindAll("script").Where(s => s.Get("name") is {} name
                                                                && scripts.Contains(name)).ToList();
                foreach (var script in stale)
                {
                    holder.Remove(script);
                }
                if (stale.Count > 0 && holder.Find("script") == null)
                {
                    node.Remove(holder);
                }
            }
        }
        return copy;
    }

    private static byte[] XmlDocument(string rootTag, IEnumerable<KeyValuePair<string, EtElement>> elements)
    {
        // Wraps deep copies of the elements under one root, sorted by key so the output is stable,
        // indents with tabs, and adds a UTF-8 declaration and a final newline.
        var root = new EtElement(rootTag, null);
        foreach (var pair in elements.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            root.Append(pair.Value.DeepCopy());
        }
        EtElement.Indent(root, "\t");
        return ShogunsBladeRoster.Concat(new[]
        {
            Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"),
            root.ToBytes(), new[] {(byte) '\n'},
        });
    }

    // ------------------------------------------------------------------ the build and its lock

    /// <summary>The installer's step: everything the extraction left in this copy, or nothing when the owner added none.</summary>
    public static ShogunsBladeMapBuild Build(string source, string bannerlord, PyDict listing,
        Action<double>? progress = null)
    {
        // The scenes and the prefab files are hashed before anything else is read of them.
        var maps = ReadList(listing);
        // A listing with no scenes gives an empty build and reads nothing from disk.
        if (maps.Scenes.Count == 0)
        {
            return new ShogunsBladeMapBuild(new List<KeyValuePair<string, byte[]>>(),
                new List<(string, string, string)>(), new MapNeeds(), 0);
        }
        // Verify's own 0 to 1 is scaled by CheckingShare, so hashing fills the first 45% of the
        // bar.
        var mismatches = Verify(source, maps.Scenes, maps.PrefabFiles, p => progress?.Invoke(p * CheckingShare));
        if (mismatches.Count > 0)
        {
            throw Refuse("the maps no longer match their lock: " + string.Join("; ", mismatches));
        }
        // Game definitions come from every game module's files, the source's prefabs only from the
        // files the lock names, in ordinal order.
        var gamePrefabs = Definitions(GameFiles(bannerlord, GamePrefabs), "game_entity");
        var gameFlora = Definitions(GameFiles(bannerlord, GameFlora), "flora_kind");
        var sourcePrefabs = Definitions(maps.PrefabFiles.Select(p => p.Key)
            .OrderBy(r => r, StringComparer.Ordinal).Select(r => Path.Combine(source, r)), "game_entity");
        var sourceFlora = Definitions([Path.Combine(source, SourceFlora)], "flora_kind");
        var knownScripts = GameScriptsOf(bannerlord, gamePrefabs);
        // Shokuho's definitions, with the game's own taking precedence.
        var known = new Dictionary<string, EtElement>(sourcePrefabs, StringComparer.Ordinal);
        // Overwriting the source's prefabs with the game's makes a game prefab of the same name
        // win when sieges and encounters are read.
        foreach (var (name, definition) in gamePrefabs)
        {
            known[name] = definition;
        }
        // The stock archery and jousting sets are loaded only when some layout asks for them, each
        // checked against that layout's digest.
        var entitySet = null as EtElement;
        var jointsTournamentSet = null as EtElement;
        foreach (var layout in maps.Scenes.SelectMany(s => (s["layouts"] as List<object> ?? new List<object>())
                         .OfType<PyDict>())
                     .Where(l => l["archery"] is true))
        {
            entitySet = LockedNativeSet(bannerlord, ArcherySet, (string) layout["native_set_sha256"]);
        }
        foreach (var layout in maps.Scenes.SelectMany(s => (s["layouts"] as List<object> ?? new List<object>())
                         .OfType<PyDict>())
                     .Where(l => l["joust"] is true))
        {
            jointsTournamentSet = LockedNativeSet(bannerlord, JoustingSet,
                (string) layout["native_set_sha256"]);
        }
        // Progress jumps to 70% once every definition is read, and the scenes share the remaining
        // 30%.
        progress?.Invoke(CheckingShare + ReadingShare);
        var prefabFiles = new List<KeyValuePair<string, byte[]>>();
        var flora = new List<(string Path, string Meaning, string Sha256)>();
        var needs = new MapNeeds();
        var grafted = new Dictionary<string, EtElement>(StringComparer.Ordinal);
        var carriedFlora = new Dictionary<string, EtElement>(StringComparer.Ordinal);
        var online = new List<object>();
        var noneStripped = new HashSet<string>(StringComparer.Ordinal);
        var built = 0;
        foreach (var scene in maps.Scenes)
        {
            var id = (string) scene["id"];
            var directory = (string) scene["source"];
            var family = (string) scene["family"];
            var folder = Path.Combine(source, "SceneObj", directory);
            var kind = SceneKind(scene, maps.SiegeFamilies);
            var siege = kind == "siege";
            byte[] xscene;
            // The tower lanes and the ranged points a siege opens, read off its own board.
            (int, int)? reading = null;
            List<string> paths;
            Dictionary<string, EtElement> placed, litFlora;
            MapNeeds native;
            // A refusal, an XML error or a number-parsing error while handling one scene is
            // rethrown with the scene's id and folder.
            try
            {
                xscene = File.ReadAllBytes(Path.Combine(folder, "scene.xscene"));
                var sceneRoot = EtElement.Parse(xscene);
                if (siege)
                {
                    // Siege and encounter scenes are changed as a tree and written back with an
                    // XML declaration; field scenes keep their original bytes apart from the
                    // lengthened paths.
                    reading = SiegeReady(sceneRoot, known);
                    xscene = ShogunsBladeRoster.Concat(new[]
                    {
                        Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\n"), sceneRoot.ToBytes(), new[] {(byte) '\n'},
                    });
                    paths = new List<string>();
                }
                else if (EncounterKinds.Contains(kind))
                {
                    EncounterReady(sceneRoot, scene, known, entitySet, jointsTournamentSet);
                    xscene = ShogunsBladeRoster.Concat(new[]
                    {
                        Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\n"), sceneRoot.ToBytes(), new[] {(byte) '\n'},
                    });
                    paths = new List<string>();
                }
                else
                {
                    // A field map must draw at least one spawn path, and every path named in
                    // spawn_path_ends must be one of them.
                    paths = SpawnPaths(sceneRoot);
                    if (paths.Count == 0)
                    {
                        throw Refuse("has no spawn path, so neither side has anywhere to deploy");
                    }
                    var ends = scene["spawn_path_ends"] as PyDict ?? new PyDict();
                    var extra = ends.Select(e => e.Key).Where(n => !paths.Contains(n))
                        .OrderBy(n => n, StringComparer.Ordinal).ToList();
                    if (extra.Count > 0)
                    {
                        throw Refuse("spawn_path_ends name a path it does not have: " + string.Join(", ", extra));
                    }
                    xscene = Lengthened(xscene, ends);
                }
                // Names are read from the parsed tree, so for a siege or an encounter they reflect
                // the changed board; only siege scenes may name SiegeStrip scripts the game lacks,
                // since other kinds pass an empty strip set.
                var found = Names(sceneRoot);
                found.Texture.UnionWith(AtmosphereTextures(
                    EtElement.ParseFile(Path.Combine(folder, "atmosphere.xml"))));
                (placed, litFlora, native) = Follow(found, gamePrefabs, gameFlora, sourcePrefabs, sourceFlora,
                    knownScripts, siege ? SiegeStrip : noneStripped);
            }
            catch (Exception ex) when (ex is ShogunsBladeBuildException or System.Xml.XmlException or FormatException or OverflowException)
            {
                throw Refuse($"{id} ({directory}): {ex.Message}");
            }
            // Output goes under the scene's new id, and the scene file is renamed to match.
            var target = "SceneObj/" + id;
            prefabFiles.Add(new KeyValuePair<string, byte[]>(target + "/scene.xscene", Renamed(xscene, directory, id)));
            var locked = (PyDict) scene["files"];
            // The scene's other locked files are not rewritten: each is listed with its source
            // path, target path and locked hash, in ordinal order, for copying.
            flora.AddRange(locked.Select(f => f.Key).Where(n => n != "scene.xscene")
                .OrderBy(n => n, StringComparer.Ordinal)
                .Select(n => (Path.Combine(folder, n), target + "/" + n, (string) locked[n])));
            // Prefabs and flora kinds are merged across scenes by name, so a definition shared by
            // several scenes is written once.
            foreach (var (name, definition) in placed)
            {
                grafted[name] = definition;
            }
            foreach (var (name, definition) in litFlora)
            {
                carriedFlora[name] = definition;
            }
            needs.Add(native);
            // Every catalogue entry has id, source and family; the rest depends on the kind.
            var entry = new PyDict {{"id", id}, {"source", directory}, {"family", family}};
            // An encounter is reachable but owns no generic terrain, spawn-point or wall work.
            if (EncounterKinds.Contains(kind))
            {
                entry.Add("terrains", new List<object>());
                entry.Add("kind", kind);
                entry.Add("name", scene["name"]);
                entry.Add("qualification", scene["qualification"]);
                entry.Add("layouts", scene["layouts"]);
                if (scene["needs"] != null)
                {
                    entry.Add("needs", scene["needs"]);
                }
                if (scene["crowd_culture"] != null)
                {
                    entry.Add("crowd_culture", scene["crowd_culture"]);
                }
            }
            else if (reading is {} opening)
            {
                // A siege entry has no terrains and records the lane and ranged counts SiegeReady
                // read.
                entry.Add("terrains", new List<object>());
                entry.Add("siege", true);
                entry.Add("tower_lanes", (long) opening.Item1);
                entry.Add("ranged_points", (long) opening.Item2);
            }
            else
            {
                // A field map is fought on its family's terrains.
                entry.Add("terrains",
                    maps.Families[family] ?? new List<object>());
                // A field map also records how many spawn paths it has, and its family's need when
                // family_needs names one.
                entry.Add("spawn_paths", (long) paths.Count);
                if (maps.FamilyNeeds.Any(n => n.Key == family))
                {
                    entry.Add("needs", maps.FamilyNeeds[family]);
                }
            }
            online.Add(entry);
            // Each finished scene advances the last 30% evenly, so three scenes report 0.8, 0.9
            // and 1.0.
            progress?.Invoke(CheckingShare + ReadingShare
                             + (1 - CheckingShare - ReadingShare) * ++built / maps.Scenes.Count);
        }
        // Shokuho's prefabs the scenes need, without its siege scripts.
        if (grafted.Count > 0)
        {
            // Stripping applies to every carried prefab, whichever scene kind needed it.
            prefabFiles.Add(new KeyValuePair<string, byte[]>(OutPrefabs,
                XmlDocument("prefabs", grafted.Select(p => new KeyValuePair<string, EtElement>(p.Key,
                    Without(p.Value, SiegeStrip))))));
        }
        // Only carried kinds are written: those the game already has stay the game's.
        if (carriedFlora.Count > 0)
        {
            prefabFiles.Add(new KeyValuePair<string, byte[]>("ModuleData/flora_kinds.xml",
                XmlDocument("flora_kinds", carriedFlora)));
        }
        // The catalogue of how each scene is entered.
        var online_document = new PyDict
        {
            {"schema_version", 1L},
            {"region", maps.Region},
            {"families", maps.Families}, {"family_needs", maps.FamilyNeeds},
            {"siege_families", maps.SiegeFamilies}, {"scenes", online},
        };
        // The catalogue is JSON without a byte order mark and ends in a newline; the build reports
        // how many entries it holds.
        prefabFiles.Add(new KeyValuePair<string, byte[]>(Catalogue,
            new UTF8Encoding(false).GetBytes(PyJson.Dumps(online_document) + "\n")));
        return new ShogunsBladeMapBuild(prefabFiles, flora, needs, online.Count);
    }

    /// <summary>Rehashes every listed scene's folder and Shokuho's prefab files into <paramref name="scenesPath" />.</summary>
    public static void WriteLock(string source, string scenesPath)
    {
        // Rewrites the listing in place: each scene's files map is replaced, and prefab_files is
        // rebuilt from every XML file now in the prefab folder.
        var root = (PyDict) PyJson.Loads(File.ReadAllBytes(scenesPath));
        // Optional files are locked only when they exist: a sibling install without one must verify.
        foreach (var scene in (List<object>) root["scenes"])
        {
            var folder = Path.Combine(source, "SceneObj", (string) ((PyDict) scene)["source"]);
            var hashes = new PyDict();
            // Every DataFiles entry is hashed, plus each optional file present in the folder.
            foreach (var name in DataFiles.Concat(OptionalFiles.Where(n => File.Exists(Path.Combine(folder, n)))))
            {
                hashes.Add(name, ShokuhoLock.HashFile(Path.Combine(folder, name), null));
            }
            ((PyDict) scene).Set("files", hashes);
        }
        var serials = new PyDict();
        foreach (var file in PyPaths.Sorted(PyPaths.Glob(Path.Combine(source, SourcePrefabs), "*.xml")))
        {
            serials.Add(PyPaths.RelativePosix(source, file), ShokuhoLock.HashFile(file, null));
        }
        root.Set("prefab_files", serials);
        // Written as UTF-8 without a byte order mark, with a trailing newline.
        File.WriteAllText(scenesPath, PyJson.Dumps(root) + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Reads one Native tournament set from the sandbox spawn-point prefabs, refuses when it differs from the
    /// reviewed digest, and returns that exact XML element for the reviewed sb_ wrapper.
    /// </summary>
    private static EtElement? LockedNativeSet(string bannerlord, string set, string reviewed)
    {
        // A missing file or a missing set gives a null digest, which never equals the reviewed
        // string, so either is reported the same way as a changed set.
        var props = Path.Combine(bannerlord, ArcheryPrefabFile);
        var definition = File.Exists(props) && Definitions([props], "game_entity")
            .TryGetValue(set, out var found) ? found : null;
        var current = definition == null ? null : SetDigest(definition);
        if (current != reviewed)
        {
            // The exception carries the set name, the file path with the platform's separator, and
            // both digests.
            throw new NativeSetChangedException(set, ArcheryPrefabFile.Replace('/', Path.DirectorySeparatorChar),
                current, reviewed);
        }
        return definition;
    }

    /// <summary>SHA-256 of the set's compact UTF-8 XML, ignoring only its own trailing formatting whitespace.</summary>
    internal static string SetDigest(EtElement set)
    {
        // The digest is taken over a copy with its tail cleared, so whitespace after the element
        // in its file does not change it; the hex is lower-cased to match the listing's form.
        var payload = set.DeepCopy();
        payload.Tail = null;
        return Convert.ToHexString(SHA256.HashData(payload.ToBytes())).ToLowerInvariant();
    }

    /// <summary>This project's refusal, kept here so the module code above reads the way it was written.</summary>
    private static ShogunsBladeBuildException Refuse(string message)
    {
        // Every validation failure throws this one exception type, which Build catches per scene
        // and Rules turns back into a message.
        return new(message);
    }

    /// <summary>What <see cref="ReadList"/> makes of the listing: its maps, in order, and the prefab files they read.</summary>
    public sealed record MapList(string Region, PyDict Families, List<PyDict> Scenes, PyDict PrefabFiles,
        PyDict FamilyNeeds, List<object> SiegeFamilies);

    /// <summary>
    /// Null is allowed; otherwise only an integer from 1 to 9999.
    /// </summary>
    private static bool BoundedYear(object? year) => year is null or long and >= 1 and <= 9999;

    /// <summary>
    /// The names one subtree uses, split by category; Follow turns them into carried definitions
    /// and needs.
    /// </summary>
    private sealed class Named
    {
        public readonly HashSet<string> Prefab = new(StringComparer.Ordinal);
        public readonly HashSet<string> Mesh = new(StringComparer.Ordinal);
        public readonly HashSet<string> Material = new(StringComparer.Ordinal);
        public readonly HashSet<string> Texture = new(StringComparer.Ordinal);
        public readonly HashSet<string> Body = new(StringComparer.Ordinal);
        public readonly HashSet<string> Script = new(StringComparer.Ordinal);
        public readonly HashSet<string> Guid = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Answers whether a script exists: first among the game prefabs' script names, then by
    /// searching the joined assembly bytes for the UTF-8 name followed by a zero byte.
    /// </summary>
    private sealed class GameScripts(HashSet<string> prefabScripts, byte[] assemblies)
    {
        public bool Contains(string name)
        {
            if (prefabScripts.Contains(name))
            {
                return true;
            }
            // The trailing zero keeps a name from matching the start of a longer one, so "Gate"
            // does not match inside "GateScript".
            var stamp = Encoding.UTF8.GetBytes(name + "\0");
            return assemblies.AsSpan().IndexOf(stamp) >= 0;
        }
    }

    /// <summary>The scripts one effective node's records stack into, in first-seen order, each with its variables.</summary>
    private sealed class Scripts
    {
        /// <summary>
        /// Script records in first-seen order; a repeated name merges into its existing entry.
        /// </summary>
        public readonly List<(string Name, PyDict Variables)> List = new();

        /// <summary>
        /// A missing name yields the default tuple, so the result is null; the callers check Has
        /// first.
        /// </summary>
        public PyDict this[string name] => List.FirstOrDefault(s => s.Name == name).Variables;

        public bool Has(string name) => List.Any(s => s.Name == name);

        public IEnumerable<string?> Names => List.Select(s => s.Name);

        /// <summary>An entity's own variables overwrite the prefab's in place; a new one is appended.</summary>
        public void Merge(string? name, IEnumerable<KeyValuePair<string, object>> variables)
        {
            // A new script name is appended with an empty variable set, and an existing one keeps
            // its position.
            var at = List.FindIndex(s => s.Name == name);
            if (at < 0)
            {
                List.Add((name!, new PyDict()));
                at = List.Count - 1;
            }
            var existing = List[at].Variables;
            foreach (var variable in variables)
            {
                // A variable already present is replaced where it stands, and a new one is
                // appended.
                var a = existing.FindIndex(p => p.Key == variable.Key);
                if (a >= 0)
                {
                    ((List<KeyValuePair<string, object>>) existing)[a] = variable;
                }
                else
                {
                    existing.Add(variable);
                }
            }
        }
    }

    /// <summary>An entity as placed in the scene, with its merged scripts, tags, levels and position.</summary>
    private sealed class Placed
    {
        /// <summary>
        /// The entity element in the tree, which byElement uses as its identity.
        /// </summary>
        public required EtElement Element;
        /// <summary>
        /// The block the entity sits in, from which a deployment point is removed.
        /// </summary>
        public required EtElement Holder;
        /// <summary>
        /// The enclosing entity, null at top level; the breachable-wall test matches broken
        /// children by it.
        /// </summary>
        public required EtElement? Parent;
        public required Scripts Scripts;
        public required HashSet<string> Tags;
        public required SortedSet<int> Levels;
        /// <summary>
        /// The world position Place computed.
        /// </summary>
        public required double[] At;
        /// <summary>
        /// Side, Radius and Tag are filled by AsPoint, and Kind and Claims by SiegeReady.
        /// </summary>
        public string Side = string.Empty;
        public double Radius;
        public string Tag = string.Empty;
        public string Kind = string.Empty;
        public Dictionary<int, HashSet<string>> Claims = new();
    }

    internal enum MapKind
    {
        Field,
        Arena,
        Siege
    }

    internal sealed class Rules
    {
        /// <summary>The game's own modules whose prefabs a scene may use.</summary>
        private static readonly string[] Always = ["Native", "SandBoxCore", "SandBox", "CustomBattle",
            "StoryMode"];
        /// <summary>
        /// The game folder, kept for building the script index on first use.
        /// </summary>
        private string bannerlord;
        /// <summary>
        /// Prefabs from the listed game modules only, indexed once in the constructor.
        /// </summary>
        private readonly Dictionary<string, EtElement> _prefabs;
        /// <summary>
        /// Built lazily for the first scene whose prefabs all exist, then reused for every later
        /// scene.
        /// </summary>
        private GameScripts? _scripts;

        public Rules(string bannerlord)
        {
            this.bannerlord = bannerlord;
            _prefabs = Definitions(Always.SelectMany(module => PyPaths.Sorted(PyPaths.Glob(bannerlord,
                $"Modules/{module}/Prefabs/*.xml"))), "game_entity");
        }

        /// <summary>Why the game cannot play this scene with what it has, or <c>null</c> when it can.</summary>
        public string? Fault(EtElement scene, MapKind kind)
        {
            try
            {
                // Checks run in order and stop at the first fault: an undefined prefab, then an
                // unknown script, then the kind's own shape.
                var found = Names(scene);
                // The first undefined prefab in ordinal order is the one reported.
                if (found.Prefab.Where(p => !_prefabs.ContainsKey(p)).OrderBy(p => p, StringComparer.Ordinal)
                        .FirstOrDefault() is {} unknown)
                {
                    return $"it names {unknown}, which the game has not got";
                }
                _scripts ??= GameScriptsOf(bannerlord, _prefabs);
                if (found.Script.Where(s => !_scripts.Contains(s)).OrderBy(s => s, StringComparer.Ordinal)
                        .FirstOrDefault() is {} song)
                {
                    return $"it needs the script {song}, which the game has not got";
                }
                var placed = Place(scene.Find("entities") ?? throw Refuse("the scene has no entities"),
                    _prefabs);
                // Counts placed entities that carry every one of the given tags, prefab tags
                // included through Merged.
                int Tagged(string[] tags)
                {
                    return placed.Count(p => tags.All(p.Tags.Contains));
                }
                switch (kind)
                {
                    case MapKind.Field:
                        // A field map needs at least three walk-area vertices and one spawn path,
                        // numbered 00 to 31, with more than one point.
                        if (Tagged(["walk_area_vertex"]) < 3)
                        {
                            return "it has no edge";
                        }
                        if (!scene.Iter("path").Any(p => SpawnPathName.IsMatch(p.Get("name") ?? string.Empty)
                                                          && p.Iter("point").Count() > 1))
                        {
                            return "it has no path for a battle to open from";
                        }
                        break;
                    case MapKind.Arena:
                        // An arena needs exactly one tournament_fight set.
                        if (Tagged(["tournament_fight"]) != 1)
                        {
                            return "it has not one place to fight in";
                        }
                        break;
                    // The deployment boundaries, and that the siege board reads.
                    case MapKind.Siege:
                        // A siege needs at least three attacker boundary entities and three
                        // defender ones, and then the whole siege reading must succeed.
                        if (Tagged(["deployment_castle_boundary_0", "attacker"]) < 3
                            || Tagged(["deployment_castle_boundary_2", "defender"]) < 3)
                        {
                            return "it has nowhere for an army to deploy";
                        }
                        // Run on a deep copy so the check never changes the caller's scene; the
                        // counts it returns are discarded.
                        SiegeReady(scene.DeepCopy(), _prefabs);
                        break;
                }
                return null;
            }
            catch (Exception ex) when (ex is ShogunsBladeBuildException or FormatException or OverflowException)
            {
                // A refusal or parsing error's message becomes the fault text; other exception
                // types propagate to the caller.
                return ex.Message;
            }
        }
    }
}
