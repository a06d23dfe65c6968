/*
 * Builds a playable war elephant mount pack from an installed donor mod and reports how far an
 * existing build can still be trusted. Prepare checks the game version, the donor's version and
 * the hashes of all its pinned files and its package length. It then copies the plain files into
 * staging and writes the generated manifest, item file and credits. It validates the staged XML
 * against the game's schemas and confirms the stock animations exist. It writes a repaired package
 * copy and finally a JSON receipt, which Status compares with the installed folder, the donor and
 * the current game version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using JalleDex.Core;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>Burning Empires - Elephants, made into a mount a player can have.</summary>
public static class WarElephantsInstall
{
    /// <summary>The elephant mount's module id.</summary>
    public const string ModuleId = "JalleDexWarElephants";

    /// <summary>The donor this pack is made from.</summary>
    private const string DonorId = "BurningEmpires_Elephants";
    private const string DonorName = "Burning Empires - Elephants";
    private const string DonorVersion = "v1.1.0";
    /// <summary>
    /// A receipt whose recipe differs reads as no receipt in Status, so the pack shows as not
    /// prepared. Prepare and the swap callback still read such receipts with anyRecipe, so the
    /// earlier full-set choice carries over.
    /// </summary>
    private const int Recipe = 3;
    private const string Manifest = "SubModule.xml";
    private const string ReceiptName = "war-elephants-build.json";
    private const string Package = "AssetPackages/pack0.tpac";
    /// <summary>
    /// The donor's item file is hashed with the other source files but never copied; Generated
    /// reads it to build the pack's own item file.
    /// </summary>
    private const string DonorItems =
        "ModuleData/be_elephants_generated/items/be_elephant_items.xml";
    /// <summary>
    /// The pack's own item file, written by Generated and checked by Whole for the mount and the
    /// fixed harness ids.
    /// </summary>
    private const string Items = "ModuleData/kb_war_elephant_items.xml";
    /// <summary>
    /// Copied from the donor unchanged, since it is a locked file that Copy does not exclude, and
    /// validated in staging against Monsters.xsd.
    /// </summary>
    private const string Monsters = "ModuleData/be_elephant_monsters.xml";

    /// <summary>Bannerlord's own XML schemas the prepared data is checked against.</summary>
    private static readonly (string Path, string Schema)[] Definitions = new[]
    {
        (Items, "Items.xsd"),
        (Monsters, "Monsters.xsd"),
    };

    /// <summary>
    /// The donor's harnesses the pack always carries, and the ids they get.
    /// </summary>
    private static readonly (string Donor, string Item)[] Harnesses = new[]
    {
        ("be_elephant_armor_sassanid_tier_2", "kb_war_elephant_harness_persian"),
        ("be_elephant_armor_kushan_tier_2", "kb_war_elephant_harness_indian"),
        ("be_elephant_armor_tier_3", "kb_war_elephant_harness_royal"),
    };

    /// <summary>
    /// The id prefix of the donor's other harnesses, which only the full set
    /// carries.
    /// </summary>
    internal const string FullPrefix = "kb_armoury_elephants_";

    /// <summary>
    /// The source's files, pinned by the hash of what they are and not by the
    /// tag in the manifest.
    /// </summary>
    private static readonly LockedFile[] SourceFiles = new[]
    {
        new LockedFile(Manifest,
            "9EC1D28FFAE4A76BB9B7A3A5AB30FE8899023E17932C487F2DD62B6F8BA8DAA5"),
        new LockedFile("ModuleData/project.mbproj",
            "67E6C71C2DC6F3F156164CD3CD5924879CD8977D149D336E927507DBB693A330"),
        new LockedFile("ModuleData/action_types.xml",
            "B4858327B5CB19CE881432BB66F74043D34E1415A9ED88F8F9ED1573E328A0C4"),
        new LockedFile("ModuleData/action_sets.xml",
            "C405705441E038696C8F9D8AB68C1B74662BD962151645492B5049BD69C368FB"),
        new LockedFile("ModuleData/monster_usage_sets.xml",
            "862EC8FFA1E85BFB0CF3A3346C19587AD972007291ACC879541EBB9644D39E9A"),
        new LockedFile("ModuleData/monster_usage_sets.xslt",
            "8F072E6933D7C5F213526C9B21663F4A4960EB436F28EE8BB944B6A0E3C41D17"),
        new LockedFile("ModuleData/module_sounds.xml",
            "665944A36F7D36834731F8E0BA2E6978D600F3D26016428F15DAAE8E7DE659CB"),
        new LockedFile(Monsters,
            "7AB2D318090EC7C2F5C846C88F2E683053C4EB011AD2B8D9096D036695EFED00"),
        new LockedFile(DonorItems,
            "F0C76E044FA3DF57AC69F26377562CB2B763420B01DAD17E9AFF144914BAAEF2"),
        new LockedFile("ModuleSounds/elephant_attack_1.wav",
            "164136B16A3AF5C74D23D7BD2F03EDAB4C1C60A40FB3BFDB2266C04D7BD1448F"),
        new LockedFile("ModuleSounds/elephant_attack_2.wav",
            "9D38DF2A3148107C24A1DEE4BFF7D4341F69E909C6D3ADB58F6C17EE2316E5EA"),
        new LockedFile("ModuleSounds/elephant_attack_3.wav",
            "D191A9E49A96B9F46964B84EED96ABE3C67CF8B74153C2B746DE29C18574634C"),
        new LockedFile("ModuleSounds/elephant_attack_4.wav",
            "F1C5B9F0372C82BE19E77B5DFD429672F4826FA6C4EC12928260801BAE565F09"),
        new LockedFile("ModuleSounds/elephant_attack_5.wav",
            "F808589DC2FDA1B47863C20625891709345A70A3B2220C7A343F0A02BFA82314"),
        new LockedFile("ModuleSounds/elephant_hit_1.wav",
            "B4313DE5BEB4A76ACBBC07EDDE194808658093236DF508DAE01F9690F03EA818"),
        new LockedFile("ModuleSounds/elephant_hit_2.wav",
            "AF81C26569D9A575E9DD0ACFA3BC19B399B2CCA9B17212DB1A116A0D106A1AA3"),
        new LockedFile("ModuleSounds/elephant_hit_3.wav",
            "D364133940832B45564E3B83D02D55DCFB25C3CC00219EAF1C0F9DBEC05C322E"),
        new LockedFile("ModuleSounds/elephant_hit_4.wav",
            "3CB4DA559D9C24A37606F972632AD60B4A22B76B0223CCF124AC41B1FC1A7E94"),
        new LockedFile("ModuleSounds/elephant_hit_5.wav",
            "5C2834A29DB734DAD0DF1F9E43BCF7CD8D097DF94470B48CEE92DF378B0F6E05"),
    };

    /// <summary>
    /// The module manifest, written for <c>v1.5.7</c> and relabelled for the
    /// game it is prepared for.
    /// </summary>
    private const string ManifestXml =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
        "<Module>\r\n" +
        "  <Name value=\"JalleDex War Elephants\"/>\r\n" +
        "  <Id value=\"JalleDexWarElephants\"/>\r\n" +
        "  <Version value=\"v1.5.7\"/>\r\n" +
        "  <DefaultModule value=\"false\"/>\r\n" +
        "  <ModuleCategory value=\"Singleplayer\"/>\r\n" +
        "  <ModuleType value=\"Community\"/>\r\n" +
        "  <DependedModules>\r\n" +
        "    <DependedModule Id=\"Native\" DependentVersion=\"v1.5.7\" Optional=\"false\"/>\r\n" +
        "    <DependedModule Id=\"SandBoxCore\" DependentVersion=\"v1.5.7\" Optional=\"false\"/>\r\n" +
        "    <DependedModule Id=\"CustomBattle\" DependentVersion=\"v1.5.7\" Optional=\"false\"/>\r\n" +
        "  </DependedModules>\r\n" +
        "  <IncompatibleModules>\r\n" +
        "    <Module Id=\"BurningEmpires\"/>\r\n" +
        "    <Module Id=\"BurningEmpires_Elephants\"/>\r\n" +
        "  </IncompatibleModules>\r\n" +
        "  <SubModules/>\r\n" +
        "  <Xmls>\r\n" +
        "    <XmlNode>\r\n      <XmlName id=\"Items\" path=\"kb_war_elephant_items\"/>\r\n" +
        "      <IncludedGameTypes><GameType value=\"CustomGame\"/></IncludedGameTypes>\r\n    </XmlNode>\r\n" +
        "    <XmlNode>\r\n      <XmlName id=\"Monsters\" path=\"be_elephant_monsters\"/>\r\n" +
        "      <IncludedGameTypes><GameType value=\"CustomGame\"/></IncludedGameTypes>\r\n    </XmlNode>\r\n" +
        "  </Xmls>\r\n" +
        "</Module>";

    /// <summary>Where this pack stands in the game's data folder at the moment.</summary>
    public static FlavourPackStatus Status(
        string bannerlordRoot, string? language = null)
    {
        // Errors that FlavourPackInstall.Failure accepts, from the module folder, the receipt or
        // the hashing, end in the outer catch as Outdated rather than escaping to the caller.
        try
        {
            string directory = FlavourPackInstall.ModuleDirectory(
                bannerlordRoot, ModuleId);
            // This reads only a receipt of the current recipe, so an older build falls through to
            // NotPrepared below, or to SourceMissing when the donor is gone.
            Receipt? receipt = ReadReceipt(directory);

            string donor;
            try
            {
                // Source throws when the donor is absent or not the expected version. The catch
                // still reports Ready if the built folder passes Whole on its own.
                donor = Source(bannerlordRoot);
            }
            catch (FlavourBuildException say)
            {
                // A pack already made stays usable without its source.
                return receipt != null && Whole(bannerlordRoot, directory, receipt)
                    ? new FlavourPackStatus(ModuleId, FlavourPackState.Ready,
                        "", receipt.Full)
                    : new FlavourPackStatus(ModuleId, FlavourPackState.SourceMissing,
                        say.LocalizedMessage(language),
                        receipt?.Full == true);
            }

            // With a donor present but no usable receipt, nothing has been built for this recipe
            // yet.
            if (receipt == null)
                return new FlavourPackStatus(ModuleId, FlavourPackState.NotPrepared,
                    "", false);

            // Ready needs three things. The folder must pass Whole, and the donor package's length
            // and write time must match what was stamped at build time. Every copied donor file
            // must also still hash to its pinned value. Rewriting the donor package with identical
            // bytes still changes its write time, so the pack reads Outdated.
            bool intact =
                Whole(bannerlordRoot, directory, receipt)
                && receipt.DonorPackage == Stamp(Path.Combine(donor, Package))
                && SourceFiles.Where(file => file.Copy).All(file =>
                    Is(Path.Combine(donor, file.Path), file.Sha256));

            return intact
                ? new FlavourPackStatus(ModuleId, FlavourPackState.Ready, "",
                    receipt.Full)
                : new FlavourPackStatus(ModuleId, FlavourPackState.Outdated, "",
                    receipt.Full);
        }
        catch (Exception ex) when (FlavourPackInstall.Failure(ex))
        {
            // A folder we couldn't make sense of is a pack we won't keep.
            return new FlavourPackStatus(ModuleId, FlavourPackState.Outdated,
                FlavourBuildException.Said(ex, language), false);
        }
    }

    /// <summary>
    /// Builds the pack from the installed donor into a staging folder and
    /// swaps it into the game's modules.
    /// </summary>
    public static FlavourPackStatus Prepare(
        string bannerlordRoot,
        IProgress<double>? progress = null,
        CancellationToken cancellation = default,
        Func<bool>? canInstall = null,
        bool? full = null)
    {
        // The root is normalised once so every path built from it, and the later Status call, use
        // the same absolute form.
        bannerlordRoot = Path.GetFullPath(bannerlordRoot);
        string directory = FlavourPackInstall.ModuleDirectory(
            bannerlordRoot, ModuleId);
        return FlavourPackInstall.Swapped(
            bannerlordRoot, directory, canInstall, cancellation,
            staging =>
            {
                // An explicit full argument wins. Otherwise the full flag from a receipt of any
                // recipe is reused, and no receipt means the starting set only.
                bool carkOnly =
                    full ?? ReadReceipt(directory, anyRecipe: true)?.Full == true;
                Version engine = Engine(bannerlordRoot);
                string donor = Source(bannerlordRoot);
                // Every pinned file is checked here, including the manifest and donor item file
                // that are never copied. The build stops before anything is written to staging.
                foreach (LockedFile file in SourceFiles)
                    if (!Is(Path.Combine(donor, file.Path), file.Sha256))
                        throw FlavourBuildException.From(
                            $"{DonorName} is not as published. Install its current download again.");
                // Stamped before and after the build, so a donor that changes
                // meanwhile is refused.
                string package = Path.Combine(donor, Package);
                FileStamp packageRead = Stamp(package);
                // The donor package must have exactly this length before the repair step runs. Its
                // stamp is kept to detect changes during the build.
                if (packageRead.Length != 203668900L)
                    throw FlavourBuildException.From(
                        $"{DonorName} is not as published. Install its current download again.");

                // Cancellation is checked before each copy, so a cancelled build stops between
                // files.
                foreach (LockedFile file in SourceFiles.Where(f => f.Copy))
                {
                    cancellation.ThrowIfCancellationRequested();
                    string to = Path.Combine(staging, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Copy(Path.Combine(donor, file.Path), to);
                }
                // Generated output goes into staging after the copies. Its paths (manifest, item
                // file, credits) are not among the copied files, so nothing is overwritten.
                foreach (var (path, bytes) in Generated(donor, engine, carkOnly))
                {
                    string to = Path.Combine(staging, path);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.WriteAllBytes(to, bytes);
                }
                // Both checks run before the long package repair, so a bad item file or missing
                // stock animations fails early.
                CheckDefinitions(bannerlordRoot, staging);
                CheckStockAnimations(bannerlordRoot, cancellation);
                progress?.Report(0.3);
                string destination = Path.Combine(staging, Package);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The repaired package is written into staging at the same relative path as the
                // donor's. Whole and Status later expect its stamp to match the receipt.
                WarElephantAnimation.WriteRepairedCopy(package, destination, cancellation);
                const double Repaired = 0.95;
                progress?.Report(Repaired);
                // FileStamp is a record, so this compares length and write ticks by value. Any
                // rewrite of the donor package since the first stamp refuses the build.
                if (packageRead != Stamp(package))
                    throw FlavourBuildException.From(
                        $"A mod this pack is made from changed while it was being prepared. Prepare it again.");

                // The receipt records the donor stamp taken before the build, the repaired copy's
                // stamp, the engine string and the full flag. Status and Whole compare against
                // these later.
                var receipt = new Receipt(Recipe, ModuleId, packageRead,
                    Stamp(destination), engine.ToString(), carkOnly);
                File.WriteAllBytes(
                    Path.Combine(staging, ReceiptName),
                    JsonSerializer.SerializeToUtf8Bytes(receipt));
            },
            () => ReadReceipt(directory, anyRecipe: true) != null,
            () => Status(bannerlordRoot));
    }

    /// <summary>
    /// The bytes the pack takes once prepared: the starting set, then the
    /// full set.
    /// </summary>
    public static (long, long) Space(string bannerlordRoot)
    {
        string donor = Source(bannerlordRoot);
        Version engine = Engine(bannerlordRoot);
        // Counts the donor package's own length for the repaired copy, plus every copied file. The
        // two totals differ only in the generated item file, with the starting set first and the
        // full set second.
        long copied = SourceFiles.Where(file => file.Copy)
            .Sum(file => new FileInfo(Path.Combine(donor, file.Path)).Length)
            + new FileInfo(Path.Combine(donor, Package)).Length;
        return (
            copied + Generated(donor, engine).Values.Sum(bytes => (long)bytes.Length),
            copied + Generated(donor, engine, full: true).Values.Sum(bytes => (long)bytes.Length));
    }

    /// <summary>The game version the pack is built for; only 1.4.8 and 1.5.7 are known.</summary>
    private static Version Engine(string? bannerlordRoot)
    {
        var game = JalleDexSetup.BannerlordGame(bannerlordRoot);
        // Only the exact versions 1.4.8 and 1.5.7 are accepted. Any other version, or no detected
        // game, throws with the version or "?" in the message.
        Version engine =
            game?.Major == 1 && game.Minor == 4 && game.Build == 8 ? new(1, 4, 8) :
            game?.Major == 1 && game.Minor == 5 && game.Build == 7 ? new(1, 5, 7) :
            throw FlavourBuildException.From(
                $"War Elephants are made for Bannerlord 1.4.8 and 1.5.7. This one is {game?.ToString() ?? "?"}.");
        return engine;
    }

    /// <summary>The donor, which has to be the one this pack was made from.</summary>
    private static string Source(string bannerlordRoot)
    {
        // Reads this donor's folder from the dictionary Donors returns for the one requested id.
        string source = FlavourPackInstall.Donors(
            bannerlordRoot, new[] { DonorId })[DonorId];
        // A missing version reads as null, which fails the exact comparison just like a different
        // version.
        string? version = ModuleDefinitions.Version(source, DonorId);
        if (version != DonorVersion)
            throw FlavourBuildException.From(
                $"War Elephants are made from {DonorName} {DonorVersion}. The one installed is {version}.");
        return source;
    }

    private static Receipt? ReadReceipt(string directory, bool anyRecipe = false)
    {
        // A missing receipt file means no build. Unreadable JSON also yields null through the
        // catch below.
        string path = Path.Combine(directory, ReceiptName);
        if (!File.Exists(path)) return null;
        try
        {
            var receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllBytes(path));
            // A receipt counts only if both stamps are present and it names this module. The
            // recipe must match unless anyRecipe is set.
            return receipt != null && receipt.DonorPackage != null
                && receipt.RepairedPackage != null
                && receipt.ModuleId == ModuleId
                && (anyRecipe || receipt.Recipe == Recipe)
                ? receipt : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every file this pack is meant to contain, and none it isn't.
    /// </summary>
    private static bool Whole(
        string? bannerlordRoot, string directory, Receipt receipt)
    {
        // Runs on the installed folder before any file is enumerated or hashed.
        FlavourPackInstall.NoLinks(directory);
        // The expected set is every copied donor file plus the five files the build writes itself.
        // Monsters is included through the copied files.
        HashSet<string> wanted = new(
            SourceFiles.Where(file => file.Copy).Select(file => file.Path)
                .Concat(new[] { Manifest, Items, "CREDITS.txt", Package,
                    ReceiptName }),
            StringComparer.Ordinal);
        // Paths are made relative with forward slashes so they compare ordinally with the entries
        // above. Any extra or missing file makes SetEquals fail.
        HashSet<string> held = new(
            Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(directory, path)
                    .Replace('\\', '/')),
            StringComparer.Ordinal);
        string package = Path.Combine(directory, Package);
        // The receipt's engine must equal the current game's, so switching between 1.4.8 and 1.5.7
        // makes the pack not whole. Copied files are rehashed, and the repaired package must have
        // the fixed length and the stamp written into the receipt.
        if (receipt.Engine == Engine(bannerlordRoot).ToString()
            && wanted.SetEquals(held)
            && SourceFiles.Where(file => file.Copy).All(file =>
                Is(Path.Combine(directory, file.Path), file.Sha256))
            && Stamp(package) is { Length: 203668900L } stamp
            && stamp == receipt.RepairedPackage)
            // The item file still holds the mount and every harness it was
            // made with.
            return ModuleDefinitions.Parse(File.ReadAllBytes(
                    Path.Combine(directory, Items)))
                .Elements("Item")
                .Select(item => (string?)item.Attribute("id"))
                .ToHashSet()
                .IsSupersetOf(Harnesses.Select(harness => harness.Item)
                    .Append("kb_war_elephant"));
        // Any failed condition above, including a mismatched engine string or an extra file, lands
        // here.
        return false;
    }

    private static bool Is(string path, string sha256) =>
        File.Exists(path) && StampedHash.Of(path) == sha256;

    /// <summary>
    /// A missing file stamps as length 0 and ticks 0. This never equals the receipt's stamp of a
    /// real package, so a deleted package reads as changed.
    /// </summary>
    private static FileStamp Stamp(string path)
    {
        var info = new FileInfo(path);
        return info.Exists
            ? new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks)
            : new FileStamp(0, 0);
    }

    /// <summary>
    /// The files this pack writes itself, never copied from the source: the
    /// manifest labelled for the game, the item file, and the credits.
    /// </summary>
    internal static Dictionary<string, byte[]> Generated(
        string donor, Version engine, bool full = false) =>
        new(StringComparer.Ordinal)
        {
            [Manifest] = Encoding.UTF8.GetBytes(
                GameVersionLabels.For(ManifestXml + "\n", engine)),
            [Items] = ModuleDefinitions.Bytes(ItemsOf(
                ModuleDefinitions.Parse(File.ReadAllBytes(Path.Combine(
                        donor, DonorItems)))
                    .Elements("Item")
                    .Select(ModuleDefinitions.WithoutItemsInside)
                    .ToDictionary(item => ModuleDefinitions.Required(item, "id"),
                        StringComparer.Ordinal), full)),
            ["CREDITS.txt"] = Encoding.UTF8.GetBytes(
                "Elephant assets and data from the Burning Empires development team.\r\n" +
                "The original war elephant assets come from ADOD_Beasts and Tomas Reed.\r\n" +
                "https://www.nexusmods.com/mountandblade2bannerlord/mods/7750\r\n" +
                "https://www.moddb.com/downloads/burningempires-20-eastern-update\r\n" +
                "JalleDex prepares this pack from the player's own installed source.\n"),
        };

    /// <summary>
    /// The pack's items: the donor's elephant as a mount of its own, its kept
    /// harnesses, and with <paramref name="full"/> every other harness too.
    /// </summary>
    internal static XElement ItemsOf(
        IReadOnlyDictionary<string, XElement> source, bool full = false)
    {
        // The copy constructor deep-copies the donor element, so renaming and retuning it leaves
        // the source dictionary unchanged.
        var mount = new XElement(source["elephant"]);
        mount.SetAttributeValue("id", "kb_war_elephant");
        // The donor elephant must still be a Horse component using the elephant monster, or the
        // build throws before any values are changed.
        XElement? horse = mount.Element("ItemComponent")?.Element("Horse") ??
            throw new InvalidDataException("The source elephant is no mount.");
        if ((string?)horse.Attribute("monster") != "Monster.elephant")
            throw new InvalidDataException(
                "The source elephant no longer uses its own animal.");
        // Charge damage is raised to 400, and speed and maneuver are both set to 20.
        horse.SetAttributeValue("charge_damage",
            400.ToString(CultureInfo.InvariantCulture));
        horse.SetAttributeValue("speed", "20");
        horse.SetAttributeValue("maneuver", "20");
        var set = new HashSet<string>(Harnesses.Select(h => h.Donor), StringComparer.Ordinal);
        // For the full set, every HorseHarness not among the fixed three is added, sorted
        // ordinally by donor id and renamed with FullPrefix. For example, a donor id "abc" becomes
        // "kb_armoury_elephants_abc".
        IEnumerable<(string Donor, string Item)> kept = full
            ? source.Where(pair => ModuleDefinitions.ItemType(pair.Value) ==
                "HorseHarness" && !set.Contains(pair.Key))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => (pair.Key, FullPrefix + pair.Key))
            : Array.Empty<(string, string)>();
        // Output order is the mount, then the three fixed harnesses, then any extra harnesses. A
        // fixed harness missing from the donor makes the lookup throw.
        return new XElement("Items", mount, Harnesses.Concat(kept).Select(harness =>
        {
            // Each harness is deep-copied and renamed, then marked as not merchandise and given
            // the neutral culture.
            var item = new XElement(source[harness.Donor]);
            item.SetAttributeValue("id", harness.Item);
            item.SetAttributeValue("is_merchandise", false);
            item.SetAttributeValue("culture", "Culture.neutral_culture");
            return item;
        }));
    }

    /// <summary>
    /// Checks the staged definitions against the game's own schemas.
    /// </summary>
    private static void CheckDefinitions(string bannerlordRoot, string staging)
    {
        string schemas = Path.Combine(bannerlordRoot, "XmlSchemas");
        foreach ((string path, string schema) in Definitions)
        {
            // Each schema must be in the game's XmlSchemas folder. A missing one stops the build
            // with a message to verify the game files.
            if (!File.Exists(Path.Combine(schemas, schema)))
                throw FlavourBuildException.From(
                    $"Bannerlord is missing files this pack needs. Verify the game's files in Steam.");
            try
            {
                // DTDs are refused and schema validation is on. With no event handler attached,
                // the first validation error throws an XmlSchemaException subtype while reading.
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    ValidationType = System.Xml.ValidationType.Schema,
                };
                settings.Schemas.Add(null, Path.Combine(schemas, schema));
                using var reader = System.Xml.XmlReader.Create(
                    Path.Combine(staging, path), settings);
                // The reader is run to the end only for its validation; its content is not used.
                while (reader.Read()) { }
            }
            catch (System.Xml.Schema.XmlSchemaException say)
            {
                throw FlavourBuildException.From(
                    $"{Path.GetFileName(path)} could not be read: {say.Message}");
            }
        }
    }

    /// <summary>
    /// The stock animations the pack depends on but can't ship.
    /// </summary>
    private static void CheckStockAnimations(
        string bannerlordRoot, CancellationToken cancellation)
    {
        string packages = Path.Combine(bannerlordRoot, "Modules", "Native", "AssetPackages");
        // Each GUID is struck off as it is found in a package's table; the set must end empty.
        var needed = new HashSet<Guid>
        {
            new Guid("d6d5ea02-4a8a-482a-8e01-56d4916c154e"),
            new Guid("6c3617b6-3221-4bec-afed-4d129b0479d9"),
            new Guid("7e7937b6-7669-4971-8eb8-8df5a038366d"),
            new Guid("a999caba-617c-4fa1-9dfd-98d333bbf467"),
            new Guid("dd7f3586-10ea-47d5-880e-a0c263862217"),
            new Guid("328d3572-5e9e-4183-b49e-f451a19213d0"),
        };
        // The three named packages are searched first, then every .tpac under the folder
        // recursively. Distinct with case-insensitive paths keeps a named package from being read
        // twice.
        IEnumerable<string> natives = new[] { "animations.tpac", "core_game.tpac", "core.tpac" }
            .Select(name => Path.Combine(packages, name))
            .Where(File.Exists);
        IEnumerable<string> others = Directory.Exists(packages)
            ? Directory.EnumerateFiles(packages, "*.tpac", SearchOption.AllDirectories)
            : Array.Empty<string>();
        foreach (string path in natives.Concat(others)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                // Every GUID in this package's table is removed from the needed set. A read
                // failure becomes a FlavourBuildException naming the file.
                needed.ExceptWith(TpacExtractor.ReadTable(path).Select(item => item.Guid));
            }
            catch (ShogunsBladeBuildException say)
            {
                throw FlavourBuildException.From(
                    $"{Path.GetFileName(path)} could not be read: {say.Message}");
            }
            // The search returns as soon as all six are found, so later packages are never opened.
            if (needed.Count == 0) return;
        }
        // Reached when some GUID was found in no package, including when the AssetPackages folder
        // does not exist.
        throw FlavourBuildException.From(
            $"Bannerlord is missing files this pack needs. Verify the game's files in Steam.");
    }

    /// <summary>
    /// A donor file with its expected SHA-256 hash; Is compares that value with StampedHash.Of for
    /// the file on disk.
    /// </summary>
    private sealed record LockedFile(string Path, string Sha256)
    {
        /// <summary>What gets copied as it is: everything but the manifest and
        /// the donor's item file, which the pack writes itself.</summary>
        public bool Copy => Path != Manifest && Path != DonorItems;
    }

    /// <summary>
    /// Length plus last write time in UTC ticks, compared by value to tell whether a file changed
    /// between two reads.
    /// </summary>
    private sealed record FileStamp(long Length, long WriteTimeUtcTicks);

    /// <summary>
    /// Serialized as the JSON receipt. ReadReceipt returns null when either stamp is missing or the
    /// module id differs.
    /// </summary>
    private sealed record Receipt(
        int Recipe, string ModuleId, FileStamp DonorPackage,
        FileStamp RepairedPackage, string Engine, bool Full = false);
}
