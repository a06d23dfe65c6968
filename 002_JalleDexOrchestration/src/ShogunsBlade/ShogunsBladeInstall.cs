using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml;

using JalleDex.Core;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.ShogunsBlade;

// The built package's place, the staging folder, the received state and the
// known locations of Shogun's Blade: the plain decisions, kept apart
// from where the work happens and from every screen.
public static class ShogunsBladeInstall
{
    public const string ShokuhoWorkshopId = "3496296180";
    public const string ShokuhoWorkshopPage = "steam://url/CommunityFilePage/" + ShokuhoWorkshopId;
    public const string ShokuhoWebPage = "https://steamcommunity.com/sharedfiles/filedetails/?id=" + ShokuhoWorkshopId;

    public static string DreamsOfLegendsWorkshopPage => "steam://url/CommunityFilePage/" + LockedModule.DreamsOfLegends.WorkshopId;
    public static string DreamsOfLegendsWebPage => "https://steamcommunity.com/sharedfiles/filedetails/?id=" + LockedModule.DreamsOfLegends.WorkshopId;

    // The staging folder's name, directly under the game folder.
    public const string StagingName = "JalleDex.ShogunsBlade.building";

    public static string ModuleFolder(string bannerlord) => Path.Combine(bannerlord, "Modules", "ShogunsBlade");
    public static string StagingFolder(string bannerlord) => Path.Combine(bannerlord, StagingName);

    // The duel and arena scenes a scenes file lists; an unreadable file counts none.
    public static (int Duels, int Arenas) Grounds(string scenesFile)
    {
        try
        {
            // Input that is not a JSON object counts no grounds, the same as an unreadable file.
            var values = PyJson.Loads(WithoutBom(File.ReadAllBytes(scenesFile))) as PyDict;
            if (values == null) return (0, 0);
            var list = ShogunsBladeMaps.ReadList(values);
            // Scenes without a kind count as neither duel nor arena here, whereas Stamp defaults
            // them to siege or field.
            return (list.Scenes.Count(scene => scene["kind"] as string == "duel"),
                list.Scenes.Count(scene => scene["kind"] as string == "arena"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ShogunsBladeBuildException or FormatException or InvalidCastException or KeyNotFoundException)
        { return (0, 0); }
    }

    public static ShogunsBladeStamp Stamp(ShogunsBladeBuildInputs inputs)
    {
        // Stamp catches nothing: a missing or unreadable input, or a roster troop that is not an
        // object, reaches the caller.
        var lockBytes = File.ReadAllBytes(inputs.Lock);
        var scenesBytes = File.ReadAllBytes(inputs.Scenes);
        var rosterBytes = File.ReadAllBytes(inputs.Roster);
        // The royal weapon choices, or the empty catalogue when none were given.
        var burnt = inputs.RoyalWeapons != null ? File.ReadAllBytes(inputs.RoyalWeapons) : ShogunsBladeRoyalWeapons.EmptyCatalogue;
        var items = ShogunsBladeRoyalWeapons.Read(burnt).Select(choice => choice.Item).ToList();
        var troops = (List<object>?)(PyJson.Loads(WithoutBom(rosterBytes)) as PyDict
            ?? throw new ShogunsBladeBuildException("The roster is not an object."))["troops"]
            ?? throw new ShogunsBladeBuildException("The roster has no troops.");
        var bundles = troops.Cast<PyDict>().ToList();
        // Distinct keeps the first-seen order, and ordinal comparison keeps names differing in
        // case apart.
        var bundlesUsed = bundles.Select(troop => (string)troop["like"]!).Distinct(StringComparer.Ordinal).ToList();
        var profiles = ShogunsBladeRoster.SuppliedProfiles(bundles);
        var sourceLock = PyJson.Loads(WithoutBom(lockBytes)) as PyDict
            ?? throw new ShogunsBladeBuildException("The source lock is not an object.");
        var maps = ShogunsBladeMaps.ReadList(PyJson.Loads(WithoutBom(scenesBytes)) as PyDict
            ?? throw new ShogunsBladeBuildException("scenes.json is not an object."));
        // A scene without a kind is a siege when its family is a siege family, else a field.
        string KindOf(PyDict scene) => scene["kind"] as string
            ?? (maps.SiegeFamilies.Contains(scene["family"]) ? "siege" : "field");
        // Siege scenes are counted with the same kind default as the field count below.
        var rosterGrounds = maps.Scenes.Count(scene => KindOf(scene) == "siege");
        // A source lock without a string version stamps an empty version.
        return new ShogunsBladeStamp(Hashes(lockBytes), Hashes(File.ReadAllBytes(inputs.Policy)),
            Hashes(rosterBytes), Hashes(scenesBytes), Hashes(ArmourTierPolicy.SourceBytes),
            Hashes(EquipmentEras.SourceBytes), Hashes(burnt),
            items, bundlesUsed, profiles,
            WithLf(File.ReadAllBytes(inputs.SubModule)), WithLf(File.ReadAllBytes(inputs.Credits)),
            sourceLock["version"] as string ?? string.Empty,
            maps.Scenes.Count(scene => KindOf(scene) == "field"), rosterGrounds);
    }

    // Decides whether the installed module still matches what a build would make now.
    public static ShogunsBladeBuilt Check(string bannerlord, ShogunsBladeStamp stamp)
    {
        var module = ModuleFolder(bannerlord);
        try
        {
            var stampPath = Path.Combine(module, "ModuleData/shogunsblade-build.json");
            var assetPath = Path.Combine(module, "AssetPackages", "shogunsblade.tpac");
            var subModulePath = Path.Combine(module, "SubModule.xml");
            var creditsPath = Path.Combine(module, "CREDITS.md");
            // Without the stamp, the asset package or SubModule.xml the module counts as not
            // built; missing credits only make it outdated.
            if (!File.Exists(stampPath) || !File.Exists(assetPath) || !File.Exists(subModulePath))
                return ShogunsBladeBuilt.No;
            var built = PyJson.Loads(WithoutBom(File.ReadAllBytes(stampPath))) as PyDict;
            if (built == null || built["module"] as string != "ShogunsBlade") return ShogunsBladeBuilt.No;
            // A stamp from another schema, layout or equipment catalogue offers the rebuild
            // like any outdated module.
            if (built["schema_version"] is not long schema || schema != 2
                || built["layout_version"] is not long layout || layout != 6
                || built["equipment_catalogue_version"] is not long catalogue || catalogue != EquipmentEras.Version)
                return ShogunsBladeBuilt.Outdated;
            // The profiles are compared by value.
            var these = built["equipment_profiles"] as List<object>;
            if (these == null || !these.SequenceEqual(stamp.Profiles.Cast<object?>())
                // A built package missing a loaded file cannot speak, whatever its stamp says.
                || ShogunsBladeRoster.RequiredFilesFor(stamp.Profiles).Any(path => !File.Exists(Path.Combine(module, path))))
                return ShogunsBladeBuilt.Outdated;
            // A missing or non-string key counts as not recorded, so the module reads as outdated.
            bool Recorded(string key, IReadOnlyList<string> hashes) => built[key] is string found && hashes.Contains(found);
            // The base templates the build read are digested, so a changed base file is seen.
            var templateIndex = Path.Combine(JalleDexModuleLocation.Folder(bannerlord), "ModuleData");
            // Computed before the hash checks, so a read failure here ends in No through the outer
            // catch.
            var templateDigest = ShogunsBladeTemplates.Digest(templateIndex, stamp.TemplateIds);
            if (!Recorded("source_lock_sha256", stamp.Lock) || !Recorded("royal_weapons_sha256", stamp.RoyalWeapons))
                return ShogunsBladeBuilt.Outdated;
            if (built["royal_weapon_items"] is not List<object> royal || !royal.SequenceEqual(stamp.RoyalWeaponItems.Cast<object?>()))
                return ShogunsBladeBuilt.Outdated;
            if (built["base_templates_sha256"] as string != templateDigest)
                return ShogunsBladeBuilt.Outdated;
            // Each source's hash is accepted in its LF or its CRLF form.
            if (!Recorded("policy_sha256", stamp.Policy) || !Recorded("armour_policy_sha256", stamp.ArmourPolicy)
                || !Recorded("equipment_catalogue_sha256", stamp.EquipmentCatalogue)
                || !Recorded("roster_sha256", stamp.Roster) || !Recorded("scenes_sha256", stamp.Scenes)
                || // The shipped SubModule.xml may differ from the source only in its game version;
                   // the credits must match the source exactly.
                   !GameVersionLabels.SameButForGame(WithLf(File.ReadAllBytes(subModulePath)), stamp.SubModule)
                || !File.Exists(creditsPath)
                || !WithLf(File.ReadAllBytes(creditsPath)).AsSpan().SequenceEqual(stamp.Credits))
            {
                return ShogunsBladeBuilt.Outdated;
            }
            // Every royal weapon the stamp records must be defined exactly once in the built items file.
            if (stamp.RoyalWeaponItems.Count > 0)
            {
                try
                {
                    var found = EtElement.ParseFile(Path.Combine(module, "ModuleData", "sb_items.xml"));
                    var have = found.Children
                        .Where(item => item.Tag is "Item" or "CraftedItem")
                        .Select(item => item.Get("id")).ToList();
                    // Both a missing and a duplicated definition fail.
                    if (stamp.RoyalWeaponItems.Any(id => have.Count(other => other == id) != 1))
                        return ShogunsBladeBuilt.Outdated;
                }
                catch (Exception loaded) when (loaded is XmlException or NotSupportedException or ShogunsBladeBuildException)
                { return ShogunsBladeBuilt.Outdated; }
            }
            return ShogunsBladeBuilt.Ok;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or NotSupportedException or ShogunsBladeBuildException or XmlException)
        { return ShogunsBladeBuilt.No; }
    }

    // --- Where Shogun's Blade lives -------------------------------------------------------

    // Every place the module may be installed: the workshop folder of the game's own
    // Steam library, then that of each other library, then the game's Modules folder.
    public static IEnumerable<(string Root, bool Workshop)> ShokuhoPlaces(string bannerlord, IEnumerable<string> libraries)
    {
        return Places(bannerlord, libraries, LockedModule.Shokuho);
    }

    public static IEnumerable<(string Root, bool Workshop)> DreamsOfLegendsPlaces(string bannerlord, IEnumerable<string> libraries)
    {
        return Places(bannerlord, libraries, LockedModule.DreamsOfLegends);
    }

    private static IEnumerable<(string Root, bool Workshop)> Places(string bannerlord, IEnumerable<string> libraries, LockedModule locked)
    {
        var workshop = Path.Combine("workshop", "content", 261550.ToString(CultureInfo.InvariantCulture), locked.WorkshopId);
        // Trimming the separator makes GetDirectoryName return the library folder above the game,
        // not the game folder itself. X\steamapps\common\Game gives X\steamapps\common, and then
        // X\steamapps.
        var library = Path.GetDirectoryName(Path.GetFullPath(bannerlord).TrimEnd('\\', '/'));
        var steamApps = library == null ? null : Path.GetDirectoryName(library);
        // The game's own library yields a workshop place only when the game sits two levels below
        // a folder named steamapps, in any case.
        if (steamApps != null && Path.GetFileName(steamApps).Equals("steamapps", StringComparison.OrdinalIgnoreCase))
            yield return (Path.Combine(steamApps, workshop), true);
        // Extra libraries are library roots, so steamapps is added; a library listed twice is only
        // searched twice.
        foreach (var extra in libraries) yield return (Path.Combine(extra, "steamapps", workshop), true);
        yield return (Path.Combine(bannerlord, "Modules", locked.Id), false);
    }

    public static ShokuhoInstall? FindShokuho(IEnumerable<(string Root, bool Workshop)> places)
    {
        return Find(places, LockedModule.Shokuho);
    }

    public static ShokuhoInstall? FindDreamsOfLegends(IEnumerable<(string Root, bool Workshop)> places)
    {
        return Find(places, LockedModule.DreamsOfLegends);
    }

    private static ShokuhoInstall? Find(IEnumerable<(string Root, bool Workshop)> places, LockedModule locked)
    {
        // The first matching place wins, so the order of places is the priority.
        foreach (var (root, workshop) in places)
        {
            try
            {
                var manifest = Path.Combine(root, "SubModule.xml");
                if (!File.Exists(manifest)) continue;
                var values = EtElement.ParseFile(manifest);
                // A folder whose manifest is missing, unreadable or under another Id is skipped.
                if (values.Find("Id")?.Get("value") != locked.Id) continue;
                // A manifest without a Version gives an empty version.
                return new ShokuhoInstall(root, values.Find("Version")?.Get("value") ?? string.Empty, workshop);
            }
            catch (Exception found) when (found is IOException or UnauthorizedAccessException or XmlException or ArgumentException) { }
        }
        return null;
    }

    // --- The replacement dance ------------------------------------------------------------

    // Between the two renames of a replacement the module exists only in the staging
    // folder, under a name the game does not read: recovery puts it back.
    public static string Aside(string bannerlord) => Path.Combine(StagingFolder(bannerlord), "ShogunsBlade.old");

    public static bool Recover(string bannerlord)
    {
        var module = ModuleFolder(bannerlord);
        var aside = Aside(bannerlord);
        // Never overwrites an installed module; recovery happens only when the module is absent
        // and the aside copy exists.
        if (Directory.Exists(module) || !Directory.Exists(aside)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(module)!);
        Directory.Move(aside, module);
        return true;
    }

    public static bool ClearStaging(string bannerlord)
    {
        // The aside copy lives inside the staging folder, so it is restored before that folder is
        // deleted. Otherwise the only copy of the module would go with it.
        var recovered = Recover(bannerlord);
        var staging = StagingFolder(bannerlord);
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        return recovered;
    }

    public static void Replace(string built, string aside, string bannerlord)
    {
        var module = ModuleFolder(bannerlord);
        // Directory.Move needs the Modules folder to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(module)!);
        // Order matters: the old module moves aside before the new one moves in, and it moves back
        // if that fails, so a module stays in place.
        var held = Directory.Exists(module);
        if (held) Directory.Move(module, aside);
        try { Directory.Move(built, module); }
        catch { if (held) Directory.Move(aside, module); throw; }
        // A leftover aside folder is not restored by Recover while the module exists; ClearStaging
        // removes it.
        if (held) { try { Directory.Delete(aside, true); } catch (Exception found) when (found is IOException or UnauthorizedAccessException) { } }
    }

    // One progress value for the whole build, weighted by each stage's share.
    public static double Overall(ShogunsBladeBuildProgress step)
    {
        // Sums the shares of the stages listed before the current one, so the table order is the
        // build order. For example, Maps at fraction 0.5 gives 0.44 + 0.01 + 0.33 × 0.5 = 0.615.
        var completed = Shares.TakeWhile(stage => stage.Stage != step.Stage).Sum(stage => stage.Share);
        // A stage missing from the table throws InvalidOperationException.
        var share = Shares.First(stage => stage.Stage == step.Stage).Share;
        return Math.Clamp(completed + share * Math.Clamp(step.Fraction, 0, 1), 0, 1);
    }

    /// <summary>
    /// The shares add up to 1.00, so the end of ArtPackage reports exactly 1.
    /// </summary>
    private static readonly (ShogunsBladeBuildStage Stage, double Share)[] Shares =
    {
        (ShogunsBladeBuildStage.CheckingShokuho, 0.44),
        (ShogunsBladeBuildStage.Troops, 0.01),
        (ShogunsBladeBuildStage.Maps, 0.33),
        (ShogunsBladeBuildStage.Writing, 0.04),
        (ShogunsBladeBuildStage.ArtPackage, 0.18),
    };

    // JSON inputs are read without their UTF-8 byte-order mark, so a file reads
    // the same whether an editor saved it with or without one.
    internal static byte[] WithoutBom(byte[] data) =>
        data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? data.AsSpan()[3..].ToArray() : data;

    /// <summary>
    /// The hex is lowercase, and the recorded hashes are matched against it exactly.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    // The hashes of the LF form and of the CRLF form, so a CRLF checkout stamps
    // like the canonical LF source.
    internal static IReadOnlyList<string> Hashes(byte[] data)
    {
        var bare = WithLf(data);
        // The capacity is only a guess: 160 bytes reserve 170.
        var decorated = new List<byte>(bare.Length + bare.Length / 16);
        // Puts a CR before every LF of the LF form, so mixed line endings hash like a clean CRLF
        // file.
        foreach (var value in bare) { if (value == (byte)'\n') decorated.Add((byte)'\r'); decorated.Add(value); }
        // A file with no LF has identical forms, and Distinct leaves a single hash.
        return new[] { Sha256(bare), Sha256(decorated.ToArray()) }.Distinct().ToList();
    }

    internal static byte[] WithLf(byte[] data)
    {
        var output = new List<byte>(data.Length);
        // Only a CR directly followed by LF is dropped; a lone or trailing CR stays. For example,
        // "a\r\nb\r" becomes "a\nb\r".
        for (var index = 0; index < data.Length; index++)
            if (data[index] != 13 || index + 1 >= data.Length || data[index + 1] != 10)
                output.Add(data[index]);
        return output.ToArray();
    }
}

// The asset names a map build needs, one sorted set per kind.
public sealed class MapNeeds
{
    public static readonly string[] Kinds = ["meshes", "materials", "textures", "bodies", "guids"];
    /// <summary>
    /// Every kind is created up front, so the indexer finds the five kinds; any other kind throws
    /// KeyNotFoundException. Ordinal sets give one fixed order.
    /// </summary>
    private readonly Dictionary<string, SortedSet<string>> _byKind = Kinds.ToDictionary(k => k, _ => new SortedSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);

    public SortedSet<string> this[string kind] => _byKind[kind];
    /// <summary>
    /// Names already present collapse into one.
    /// </summary>
    public void Add(MapNeeds other) { foreach (var kind in Kinds) _byKind[kind].UnionWith(other[kind]); }
}

// The map files, scene copies and needed asset names a map build produces, with its map count.
public sealed record ShogunsBladeMapBuild(List<KeyValuePair<string, byte[]>> Files,
    List<(string Source, string Root, string XmlDestination)> Copies, MapNeeds Needs, int Maps);
