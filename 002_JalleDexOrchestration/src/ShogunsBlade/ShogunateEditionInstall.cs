namespace JalleDex.Orchestration.ShogunsBlade;

using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using JalleDex.Core;
using JalleDex.Core.Localization;

/// <summary>One tab of the roster.</summary>
public sealed record ShogunateEditionRosterTab(string Id, long From, string Name);
/// <summary>One row of a tab: its key and the troop it names.</summary>
public sealed record ShogunateEditionRow(string Tab, string Key, string Troop);
/// <summary>One period an edition can start from.</summary>
public sealed record ShogunateEditionPeriod(string Id, long From, string Name, bool Sengoku);

/// <summary>
/// Where the editions module lives in the game, what it is built from, whether
/// the one that is there is still current, and how a fresh build is swapped in.
/// </summary>
public static class ShogunateEditionInstall
{
    /// <summary>
    /// The staging folder sits beside Modules, not inside it. Aside is inside it, so a
    /// half-finished swap leaves the old module where Recover looks for it.
    /// </summary>
    public const string StagingName = "JalleDex.ShogunateEdition.building";

    /// <summary>The built module's folder in Bannerlord.</summary>
    public static string ModuleFolder(string bannerlord) =>
        Path.Combine(bannerlord, "Modules", "ShogunsBladeShogunate");
    public static string StagingFolder(string bannerlord) => Path.Combine(bannerlord, StagingName);

    /// <summary>What this module is assembled *from*: the exact bytes of the locks and the module code.</summary>
    public static ShogunateEditionStamp Stamp(ShogunateEditionInputs inputs)
    {
        // Each input is read once, so the roster that is parsed and the roster that is hashed are
        // the same bytes.
        var lock_bytes = File.ReadAllBytes(inputs.Lock);
        var roster_bytes = File.ReadAllBytes(inputs.Roster);
        // The templates this roster points at, in the order the roster names them.
        if (PyJson.Loads(ShogunsBladeInstall.WithoutBom(roster_bytes)) is not PyDict published)
            throw ShogunateEditionBuilder.Refuse("The roster is not an object.");
        // Tab ids keep the roster's order; Check compares them in sequence, so reordering tabs
        // alone makes a build Outdated.
        var tabs = (published["tabs"] as List<object> ?? throw ShogunateEditionBuilder.Refuse("The roster has no tabs."))
            .Cast<PyDict>().Select(t => (string)t["id"]!).ToList();
        // A template named by several troops counts once, at its first mention, e.g. likes a, b, a
        // give [a, b].
        var templateIds = (published["troops"] as List<object> ?? throw ShogunateEditionBuilder.Refuse("The roster has no troops."))
            .Cast<PyDict>().Select(t => (string)t["like"]!).Distinct(StringComparer.Ordinal).ToList();
        var lock_json = PyJson.Loads(ShogunsBladeInstall.WithoutBom(lock_bytes)) as PyDict
            ?? throw ShogunateEditionBuilder.Refuse("The source lock is not an object.");
        var lock_hashes = ShogunsBladeInstall.Hashes(lock_bytes);
        var policy_hashes = ShogunsBladeInstall.Hashes(File.ReadAllBytes(inputs.Policy));
        var roster_hashes = ShogunsBladeInstall.Hashes(roster_bytes);
        var sound_lock_hashes = ShogunsBladeInstall.Hashes(File.ReadAllBytes(inputs.SoundsLock));
        var armour_policy_hashes = ShogunsBladeInstall.Hashes(ArmourTierPolicy.SourceBytes);
        var sub_module = ShogunsBladeInstall.WithLf(File.ReadAllBytes(inputs.SubModule));
        var credits = ShogunsBladeInstall.WithLf(File.ReadAllBytes(inputs.Credits));
        // A lock without a version stamps an empty string rather than failing.
        var version = lock_json["version"] as string ?? "";
        var dol_lock = inputs.DreamsOfLegendsLock;
        // Dreams of Legends inputs are optional. A null or missing file gives an empty list, so a
        // record that names a Dreams of Legends lock can never match it.
        IReadOnlyList<string> dol_lock_hashes = dol_lock == null || !File.Exists(dol_lock)
            ? Array.Empty<string>()
            : ShogunsBladeInstall.Hashes(File.ReadAllBytes(dol_lock));
        var dol_roster = inputs.DreamsOfLegendsRoster;
        IReadOnlyList<string> dol_roster_hashes = dol_roster == null || !File.Exists(dol_roster)
            ? Array.Empty<string>()
            : ShogunsBladeInstall.Hashes(File.ReadAllBytes(dol_roster));
        var dol_credits = inputs.DreamsOfLegendsCredits;
        return new(
            lock_hashes, policy_hashes, roster_hashes, sound_lock_hashes, armour_policy_hashes, templateIds, tabs,
            sub_module, credits, version, dol_lock_hashes, dol_roster_hashes,
            dol_credits != null && File.Exists(dol_credits)
                ? ShogunsBladeInstall.WithLf((inputs with { WithDreamsOfLegends = true }).CreditsUsed())
                : Array.Empty<byte>());
    }

    public static bool? BuiltWithDreamsOfLegends(string bannerlord) => FromRecord(
        bannerlord, built => built["dreams_of_legends"] is PyDict);

    /// <summary>
    /// Whether the built module was built at the full level. Null when nothing
    /// is built to read it from.
    /// </summary>
    public static bool? BuiltFull(string bannerlord) => FromRecord(
        bannerlord, built => built["full"] is PyDict);

    /// <summary>
    /// Null when there is no record, it is not an object, or it cannot be read or parsed. Other
    /// exceptions still propagate.
    /// </summary>
    static bool? FromRecord(string bannerlord, Func<PyDict, bool> read)
    {
        try
        {
            var record = Path.Combine(ModuleFolder(bannerlord), "ModuleData/sbse-build.json");
            var built = File.Exists(record)
                ? PyJson.Loads(ShogunsBladeInstall.WithoutBom(File.ReadAllBytes(record))) as PyDict
                : null;
            return built == null ? null : read(built);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException
                or NotSupportedException) { return null; }
    }

    /// <summary>Whether a built module is here and still what this source says it must be.</summary>
    public static ShogunateEditionBuilt Check(string bannerlord, ShogunateEditionStamp stamp)
    {
        var module = ModuleFolder(bannerlord);
        try
        {
            var path = Path.Combine(module, "ModuleData/sbse-build.json");
            var tpac = Path.Combine(module, "AssetPackages", "shogunsblade-shogunate.tpac");
            var sub = Path.Combine(module, "SubModule.xml");
            // Missing any of these three means not built at all, not Outdated.
            if (!File.Exists(path) || !File.Exists(tpac) || !File.Exists(sub)) return ShogunateEditionBuilt.No;
            if (PyJson.Loads(ShogunsBladeInstall.WithoutBom(File.ReadAllBytes(path))) is not PyDict built
                || built["module"] as string != "ShogunsBladeShogunate")
                return ShogunateEditionBuilt.No;
            // Integers from the record arrive as long, hence 1L and 2L. Every listed file and
            // every file the current tabs require must exist.
            if (built["schema_version"] is not 1L
                || built["layout_version"] is not 2L
                || built["tabs"] is not List<object> built_tabs
                || !built_tabs.SequenceEqual(stamp.Tabs.Cast<object>())
                || built["files"] is not List<object> files
                || files.Cast<string>().Concat(ShogunateEditionBuilder.RequiredFiles(stamp.Tabs)).Any(file => !File.Exists(Path.Combine(module, file))))
                return ShogunateEditionBuilt.Outdated;
            // The shokuho build this was assembled over, and the game it was
            // assembled for.
            var prerequisite = Path.Combine(
                ShogunsBladeInstall.ModuleFolder(bannerlord), "ModuleData/shogunsblade-build.json");
            // Rebuilding the base module or changing the game changes these digests, which
            // outdates this build.
            if (!File.Exists(prerequisite)
                || built["shogunsblade_build_sha256"] as string != Sha256(File.ReadAllBytes(prerequisite))
                || built["game_build"] as string != ShogunateEditionGame.Build(bannerlord)
                || built["game_files_sha256"] as string != ShogunateEditionGame.Digest(bannerlord))
                return ShogunateEditionBuilt.Outdated;
            var base_templates = ShogunsBladeTemplates.Digest(
                Path.Combine(JalleDexModuleLocation.Folder(bannerlord), "ModuleData"), stamp.TemplateIds);
            // The level it was built at, and the roster it was built from. The
            // module folder is the same whether it was built with or without
            // Dreams of Legends, and recording its existence is not recording a
            // level — the book has to be able to say this one is being replaced.
            var dol = built["dreams_of_legends"] as PyDict;
            var credits_path = Path.Combine(module, "CREDITS.md");
            // A record matches if it equals any of the hashes the stamp gives for that input.
            bool Recorded(string key, IReadOnlyList<string> hashes) =>
                built[key] is string hash && hashes.Contains(hash);
            // && binds tighter than ||, so the lock clause applies only when a Dreams of Legends
            // record is present. That same record switches the roster and credits to the Dreams of
            // Legends ones.
            if (dol != null
                && (dol["lock_sha256"] is not string dol_lock
                    || !stamp.DreamsOfLegendsLock.Contains(dol_lock))
                || !Recorded("source_lock_sha256", stamp.Lock)
                || !Recorded("policy_sha256", stamp.Policy)
                || !Recorded("roster_sha256", dol == null ? stamp.Roster : stamp.DreamsOfLegendsRoster)
                || !Recorded("sounds_lock_sha256", stamp.SoundsLock)
                || !Recorded("armour_policy_sha256", stamp.ArmourPolicy)
                || built["base_templates_sha256"] as string != base_templates
                || !GameVersionLabels.SameButForGame(ShogunsBladeInstall.WithLf(File.ReadAllBytes(sub)), stamp.SubModule)
                || !File.Exists(credits_path)
                || !ShogunsBladeInstall.WithLf(File.ReadAllBytes(credits_path)).AsSpan()
                    .SequenceEqual(dol == null ? stamp.Credits : stamp.DreamsOfLegendsCredits))
                return ShogunateEditionBuilt.Outdated;
            // The shaders are not in the lists above — a package is a packing,
            // not a compilation.
            return ShogunateEditionBuilt.Yes;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException
                or NotSupportedException or ShogunsBladeBuildException
                or System.Xml.XmlException or InvalidCastException) { }
        // Unreadable or malformed records fall through to No, not Outdated.
        return ShogunateEditionBuilt.No;
    }

    /// <summary>Where the module that was here steps aside to during the swap.</summary>
    public static string Aside(string bannerlord) => Path.Combine(StagingFolder(bannerlord), "ShogunsBladeShogunate.old");

    /// <summary>
    /// Put a module that died mid-swap back, as it was: when the module folder
    /// is gone and the aside folder is still there, the aside folder holds the
    /// one thing worth keeping.
    /// </summary>
    public static bool Recover(string bannerlord)
    {
        var module = ModuleFolder(bannerlord);
        var aside = Aside(bannerlord);
        // Only acts when the module is gone and the aside copy remains. A leftover aside beside a
        // present module is left alone.
        if (Directory.Exists(module) || !Directory.Exists(aside)) return false;
        // The Modules folder itself may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(module)!);
        Directory.Move(aside, module);
        return true;
    }

    /// <summary>
    /// Swap the freshly built module into the game's modules folder. The old one
    /// steps aside inside the staging folder first, and if the new one will not
    /// move in, the old one is put back — the game is never left without the
    /// armour.
    /// </summary>
    public static void Replace(string built, string aside, string bannerlord)
    {
        var module = ModuleFolder(bannerlord);
        Directory.CreateDirectory(Path.GetDirectoryName(module)!);
        var old_moved = false;
        if (Directory.Exists(module))
        {
            // Directory.Move fails if aside already exists.
            Directory.Move(module, aside);
            old_moved = true;
        }
        // If the new module will not move in, the old one goes back and the error is rethrown; the
        // built folder stays where it was.
        try { Directory.Move(built, module); }
        catch
        {
            if (old_moved) Directory.Move(aside, module);
            throw;
        }
        if (old_moved)
        {
            // The new module is already in place, so a failed cleanup only leaves a stale aside
            // folder behind.
            try { Directory.Delete(aside, recursive: true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Whole-build progress across the stages; completed stages before it, the current one by its share.</summary>
    public static double Overall(ShogunateEditionBuildProgress step)
    {
        // Stage order in Shares decides what counts as earlier. For example, Guns at 0.5 gives
        // 0.70 + 0.10 + 0.03 + 0.04 × 0.5 = 0.85.
        double Earlier() => Shares.TakeWhile(s => s.Stage != step.Stage).Sum(s => s.Share);
        // A stage missing from Shares makes First throw.
        var share = Shares.First(s => s.Stage == step.Stage).Share;
        return Math.Clamp(Earlier() + share * Math.Clamp(step.Fraction, 0, 1), 0, 1);
    }

    /// <summary>
    /// Lowercase hex, because the record's hashes are compared as exact strings.
    /// </summary>
    static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// The shares sum to 1.0, and their order is the build's stage order.
    /// </summary>
    static readonly (ShogunateEditionBuildStage Stage, double Share)[] Shares =
    [
        (ShogunateEditionBuildStage.CheckingShokuho, 0.70),
        // Near enough nothing to check when this level is not being built.
        (ShogunateEditionBuildStage.CheckingDreamsOfLegends, 0.10),
        // A constant-time step, but not an instant one; the shares exist to keep
        // the forward-only bar forward-only.
        (ShogunateEditionBuildStage.Troops, 0.03),
        (ShogunateEditionBuildStage.Guns, 0.04),
        (ShogunateEditionBuildStage.Writing, 0.03),
        (ShogunateEditionBuildStage.ArtPackage, 0.10),
    ];
}
