/*
 * Decides whether the prepared realm-banner pack is still usable, records realm-banner failures,
 * and builds ShōgunsBlade from an installed Shokuho on a background task before putting the
 * finished module into Bannerlord's Modules. It also opens workshop pages, looks for the games,
 * and forwards folder choices and thawing. The build's busy flag is checked and set under
 * _realmBannerOperationGate together with the other operations' flags, and the task's finally
 * clears it under the same lock. Build progress is written with Volatile from the task and read
 * the same way by the window. The shipped stamp and the Steam library folders are cached in fields
 * once they are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Ck3;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Whether the prepared realm-banner pack can be used as it is: it must load, its banner icons
    /// must match the heraldry pack, both games must be located and not being updated by Steam, and
    /// its sources and Bannerlord's private heraldry package must still be the ones it was made from.
    /// </summary>
    private RealmBannerPackLook LookAtRealmBannerPack(
        out Ck3RealmBannerPackCatalog? catalog, out string? problem, out string? updating)
    {
        // updating starts as null so that every return leaves it defined; only the Steam check
        // gives it a game's name.
        updating = null;
        // The checks run from the cheapest to the costliest. A failure to load or validate gives
        // NotPrepared, Steam updating gives SteamUpdating, and changed sources or packages give
        // OutOfDate. After the catalog loads, every failing path sets catalog to null, so a caller
        // receives one only with Ready.
        if (!Ck3RealmBannerPackCatalog.TryLoad(out catalog, out problem) || catalog is null)
        {
            return RealmBannerPackLook.NotPrepared;
        }
        if (!Ck3HeraldryPackCatalog.TryLoad(out var heraldry, out problem) || heraldry is null)
        {
            catalog = null;
            return RealmBannerPackLook.NotPrepared;
        }
        // One reference is made per heraldry mask, carrying its icon id, material name and texture
        // index. The banner-icons document named by the manifest must agree with this list, or the
        // pack counts as not prepared.
        Ck3HeraldryBannerIconReference[] icons = heraldry.Manifest.Masks
            .Select(mask => new Ck3HeraldryBannerIconReference(mask.IconId, mask.MaterialName, mask.TextureIndex))
            .ToArray();
        if (!Ck3HeraldryBannerIconsDocument.TryValidate(
                Path.Combine(heraldry.Directory, heraldry.Manifest.BannerIconsFile), icons, out problem))
        {
            catalog = null;
            return RealmBannerPackLook.NotPrepared;
        }
        // Bannerlord is checked before CK3, so when neither game is located the problem names
        // Bannerlord.
        GameInstall? bannerlord = _locations.Known(InstalledGame.Bannerlord);
        if (bannerlord is null)
        {
            problem = "Bannerlord has not been located, so its private heraldry package cannot be verified";
            catalog = null;
            return RealmBannerPackLook.NotPrepared;
        }
        GameInstall? ck3 = _locations.Known(InstalledGame.Ck3);
        if (ck3 is null)
        {
            problem = "CK3 has not been located, so the realm-banner source files cannot be revalidated";
            catalog = null;
            return RealmBannerPackLook.NotPrepared;
        }
        // The Steam check needs both installs, so it can only come after both are located. A
        // non-null result names the game being updated; it goes into problem and back out through
        // updating.
        updating = SteamUpdatingGame(ck3, bannerlord);
        if (updating is not null)
        {
            problem = "Steam is updating " + updating;
            catalog = null;
            return RealmBannerPackLook.SteamUpdating;
        }
        // The catalog's recorded sources are compared with CK3's current mounted banner files and
        // with Bannerlord's root. A difference gives OutOfDate rather than NotPrepared, which
        // SetRealmBannerFailure treats as a stale pack.
        if (!Ck3RealmBannerPackBuilder.TryValidateCurrentSources(
                catalog, ck3.Executable, bannerlord.Root, out problem, HeraldryFiles(ck3.Executable)))
        {
            catalog = null;
            return RealmBannerPackLook.OutOfDate;
        }
        // The private package is validated against Native's core.tpac. That validation yields
        // packageHash, which the receipt check below needs along with the catalog's heraldry
        // fingerprint, so the two calls must run in this order.
        string corePackage = Path.Combine(bannerlord.Root, "Modules", "Native", "AssetPackages", "core.tpac");
        string privatePackage = Ck3HeraldryPackPath.InstalledPrivateAssetPackageFile(bannerlord.Root);
        if (!Ck3HeraldryPrivatePackageBuilder.TryValidate(
                Ck3HeraldryPackPath.DefaultDirectory, corePackage, privatePackage, out var packageHash, out problem))
        {
            catalog = null;
            return RealmBannerPackLook.OutOfDate;
        }
        if (!Ck3HeraldryPrivatePackageReceiptStatus.TryVerifyPackage(
                Ck3HeraldryPackPath.DefaultDirectory, catalog.Manifest.HeraldryFingerprint, packageHash,
                privatePackage, out _, out problem))
        {
            catalog = null;
            return RealmBannerPackLook.OutOfDate;
        }
        // Clears whatever text the last passing check left in problem, so Ready always comes with
        // an empty problem.
        problem = string.Empty;
        return RealmBannerPackLook.Ready;
    }

    /// <summary>
    /// Narrows CK3's mounted files to the ones realm banners draw from, and is used when
    /// revalidating the pack's sources.
    /// </summary>
    private static Ck3Files HeraldryFiles(string ck3Exe) => RealmBannerFiles.Of(Ck3Files.Mounted(ck3Exe));

    /// <summary>
    /// The heraldry sources for a game with mods: the mods' own heraldry, and — when CK3 is running
    /// with a game loaded — the textures its realms draw, which go into the atlas first.
    /// </summary>
    private static Ck3HeraldrySources ModdedHeraldry(
        Ck3Files files, IProgress<Ck3HeraldryProgress> progress, out LiveRealmArms? arms)
    {
        // arms stays null and inUse stays empty when CK3 has no readable session or its
        // coat-of-arms database cannot be reached. In that case no textures are placed first in
        // the atlas.
        arms = null;
        string ownHeraldry = RealmBannerFiles.Names(RealmBannerFiles.WithHeraldry(files));
        IReadOnlyCollection<Ck3HeraldryTextureUse> inUse = Array.Empty<Ck3HeraldryTextureUse>();
        // Reported as 0 of 1, so the connecting stage appears before the session is opened.
        progress.Report(new Ck3HeraldryProgress(Ck3HeraldryStage.ConnectingToCk3, 0, 1));
        // The session is disposed when this block ends. arms and inUse are read inside it and used
        // after it.
        using (Ck3Session? session = OpenSession(out string? why))
        {
            if (session is null)
            {
                HostLog.Message($"CK3 is not running with a game loaded, so each battle reads its realms' arms from your game when it is set up.");
                HostLog.Debug("Realm banners, for a game with mods: CK3 has no save that can be read (" + why + "), so the atlas cannot put the emblems its realms draw first.");
            }
            else
            {
                arms = LiveRealmBannerPackBuilder.ReadArms(session.Reader, progress);
                if (arms is null)
                {
                    HostLog.Debug("Realm banners, for a game with mods: CK3's coat-of-arms database could not be reached, so the atlas cannot put the emblems its realms draw first, and titles whose arms the game generates keep their culture banners.");
                }
                else
                {
                    inUse = LiveRealmBannerPackBuilder.TexturesInUse(arms);
                }
            }
        }
        HostLog.Debug($"Realm banners, for a game with mods: {files.Describe()}; heraldry of their own from {ownHeraldry}; {inUse.Count:N0} texture(s) the running campaign draws go in first.");
        return new Ck3HeraldrySources(files, inUse);
    }

    private static string Describe(Ck3HeraldryProgress step)
    {
        // A count is added only when Total is positive, and Done is clamped to Total: Done 12 with
        // Total 10 shows ", 10 of 10". Stages without a count use fixed text through ScreenText.L.
        string count = step.Total > 0
            ? ScreenText.F($", {Math.Min(step.Done, step.Total):N0} of {step.Total:N0}")
            : string.Empty;
        return step.Stage switch
        {
            Ck3HeraldryStage.RenderingAtlases => ScreenText.F($"rendering your CK3 heraldry into atlases{count}…"),
            Ck3HeraldryStage.CompilingPackage => ScreenText.F($"compiling the Bannerlord asset package{count}…"),
            Ck3HeraldryStage.TranslatingTitles => ScreenText.F($"translating realm titles{count}…"),
            Ck3HeraldryStage.Verifying => ScreenText.L("checking the finished pack against your games…"),
            Ck3HeraldryStage.ConnectingToCk3 => ScreenText.L("connecting to your running CK3 and listing its titles…"),
            Ck3HeraldryStage.ReadingArms => ScreenText.F($"reading the arms CK3 gives your titles{count}…"),
            Ck3HeraldryStage.TranslatingLiveTitles => ScreenText.F($"translating realm titles{count}…"),
            _ => ScreenText.L("generating…"),
        };
    }

    private static string RealmBannerReadyStatus(int titleCount, int entryCount)
    {
        // possible is the number of titles times every realm-banner context, and checked makes an
        // overflow throw instead of wrapping. With 200 titles and 3 contexts, possible is 600;
        // with 580 entries that leaves 20 fallbacks. Math.Max keeps fallbacks at 0 when there are
        // more entries than possible.
        int possible = checked(titleCount * Ck3RealmBannerContext.All.Count);
        int fallbacks = Math.Max(0, possible - entryCount);
        return ScreenText.F($"Realm banners — ready: {titleCount:N0} realm titles, {entryCount:N0}/{possible:N0} prepared variants")
            + (fallbacks == 0 ? "." : ScreenText.F($" ({fallbacks:N0} safe culture fallback(s))."));
    }

    /// <summary>
    /// The screen gets the text localized through ScreenText.F, and the log gets the English
    /// formatted in the current culture.
    /// </summary>
    private void SetRealmBannerFailureMessage(FormattableString english)
    {
        SetRealmBannerFailure(ScreenText.F(english), english.ToString(CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Plain-text form: the screen gets the localized string and the log gets the English as
    /// written.
    /// </summary>
    private void SetRealmBannerFailureText(string english)
    {
        SetRealmBannerFailure(ScreenText.L(english), english);
    }

    /// <summary>
    /// Looks at the pack again, while holding _realmBannerFilesGate, to decide how serious the
    /// failure is. The three out values are discarded.
    /// </summary>
    private void SetRealmBannerFailure(string message, string? english = null)
    {
        RealmBannerPackLook look;
        lock (_realmBannerFilesGate)
        {
            look = LookAtRealmBannerPack(out _, out _, out _);
        }
        // A failure leaves an earlier Ready pack in use: ready stays true, stale is cleared, and
        // the status says the previous pack remains. Otherwise only OutOfDate or SteamUpdating
        // mark the pack stale; NotPrepared does not.
        if (look == RealmBannerPackLook.Ready)
        {
            _realmBannersReady = true;
            _realmBannersStale = false;
            _realmBannerStatus = ScreenText.F($"{message} The previous complete pack remains available.");
        }
        else
        {
            _realmBannersReady = false;
            _realmBannersStale = look is RealmBannerPackLook.OutOfDate or RealmBannerPackLook.SteamUpdating;
            _realmBannerStatus = message;
        }
        // When no English text is given, the screen message is logged for both.
        HostLog.Localized(message, english ?? message);
    }

    internal bool BuildingShogunsBlade => _buildingShogunsBlade;

    internal string ShogunsBladeBuildStatus => _shogunsBladeBuildStatus;

    internal bool ShogunsBladeBuildFailed => _shogunsBladeBuildFailed;

    /// <summary>
    /// Read with Volatile because the build task writes this value from another thread.
    /// </summary>
    internal double ShogunsBladeProgress => Volatile.Read(ref _shogunsBladeProgress);

    /// <summary>
    /// Where ShōgunsBlade stands now, for the Shogun window to draw: what <c>JalleDex</c> ships,
    /// and what is in Modules.
    /// </summary>
    internal ShogunsBladeStanding ShogunsBladeNow()
    {
        // When Bannerlord is unknown or the shipped stamp cannot be read, the standing is NotBuilt
        // with no Shokuho. Its first argument then only says whether Bannerlord was found, and the
        // stamp's values, or empty and zero, fill the rest. Otherwise Modules is checked against
        // the stamp and Shokuho is looked for.
        GameInstall? install = _locations.Known(InstalledGame.Bannerlord);
        ShogunsBladeStamp? shipped = ShippedStamp(out string? problem);
        return install is null || shipped is null
            ? new ShogunsBladeStanding(install is not null, ShogunsBladeBuilt.NotBuilt, null,
                shipped?.MadeFrom ?? string.Empty, shipped?.BattleMaps ?? 0, shipped?.Castles ?? 0)
            : new ShogunsBladeStanding(true, ShogunsBladeInstall.Check(install.Root, shipped),
                FindShokuho(install.Root), shipped.MadeFrom, shipped.BattleMaps, shipped.Castles);
    }

    private ShokuhoInstall? FindShokuho(string bannerlord)
    {
        // Steam library folders are worked out once and then reused from _steamLibraries by this
        // method and ShogunateNow.
        _steamLibraries ??= SteamLibraries.Folders(GameLocations.SteamRoots());
        return ShogunsBladeInstall.FindShokuho(ShogunsBladeInstall.ShokuhoPlaces(bannerlord, _steamLibraries));
    }

    internal ShogunateStanding ShogunateNow()
    {
        _steamLibraries ??= SteamLibraries.Folders(GameLocations.SteamRoots());
        GameInstall? h = _locations.Known(InstalledGame.Ck3);
        // CK3's mounted files are passed when CK3 is known; otherwise null is passed.
        return ShogunateMod.Find(h is null ? null : Ck3Files.Mounted(h.Executable), _steamLibraries);
    }

    /// <summary>
    /// What JalleDex ships for ShōgunsBlade about the Shokuho it is forged from, and the battle
    /// maps and castles it carries — or null when it cannot be read.
    /// </summary>
    private ShogunsBladeStamp? ShippedStamp(out string? problem)
    {
        // problem stays empty on a cache hit and on success. A failure is not cached, so the next
        // call tries to read the stamp again.
        problem = string.Empty;
        ShogunsBladeStamp? cached = _shogunsBladeStamp;
        if (cached is not null)
        {
            return cached;
        }
        try
        {
            // Only the stamp is wanted here, so ModuleData and the version are passed as empty
            // strings; the build below passes the real ones.
            return _shogunsBladeStamp =
                ShogunsBladeInstall.Stamp(ShogunsBladeBuildInputs.Shipped(AppContext.BaseDirectory, string.Empty, string.Empty));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ShogunsBladeBuildException or JsonException or NotSupportedException)
        {
            problem = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Make ShōgunsBlade: read Steam's own Shokuho in place, cut Japan's troops and castles and
    /// maps out of it, and put the finished module beside JalleDex's own in Modules.
    /// </summary>
    internal void BuildShogunsBladeFromWindow()
    {
        const string name = ShogunsBladeName;
        string? refusal = null;
        string? english = null;
        // All the checks and the setting of the flag happen under one lock, so two builds, or a
        // build and a conflicting operation, cannot both get through.
        lock (_realmBannerOperationGate)
        {
            // Equipment-pack work is reported at once, and the method returns. A build already
            // running returns silently. Any other conflict sets a refusal, which is reported only
            // after the lock is released.
            if (_buildingKingsArms || PreparingCulturePacks || _preparingVlandianLances || _preparingRbmCulturePacks)
            {
                ReportText("Finish preparing the equipment pack before building ShōgunsBlade.");
                return;
            }
            if (_buildingShogunsBlade)
            {
                return;
            }
            if (_buildingShogunateEdition)
            {
                refusal = ScreenText.F($"Wait for {ShogunateEditionName} to be built before building {name}.", out english);
            }
            else if (_generatingRealmBanners)
            {
                refusal = ScreenText.F($"Wait for the realm banners to be made before building {name}.", out english);
            }
            else if (_preparingShaders)
            {
                refusal = ScreenText.F($"Wait for the shaders to be prepared before building {name}.", out english);
            }
            else if (_startingBannerlord)
            {
                refusal = ScreenText.F($"Wait for Bannerlord to finish starting before building {name}.", out english);
            }
            else if (_working)
            {
                refusal = ScreenText.F($"Finish the current JalleDex battle before building {name}.", out english);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                // Bannerlord being open is checked here, and again after the build and before the
                // module is replaced.
                refusal = ScreenText.F($"Close Bannerlord before building {name}. It loads its modules once, when it starts.", out english);
            }
            else
            {
                // The flag and a 0% status showing the first stage are set before the task starts,
                // so the window shows the build at once.
                _buildingShogunsBlade = true;
                _shogunsBladeBuildFailed = false;
                Volatile.Write(ref _shogunsBladeProgress, 0d);
                _shogunsBladeBuildStatus = name + " — 0%: " + Describe(ShogunsBladeBuildStage.CheckingOrigin);
            }
        }
        if (refusal is not null)
        {
            Report(refusal, english ?? refusal);
            return;
        }

        // The clock times each stage. A stage's duration is written down when the next stage
        // begins.
        Stopwatch clock = Stopwatch.StartNew();
        List<string> stages = new();
        ShogunsBladeBuildStage? stage = null;
        TimeSpan stageStarted = TimeSpan.Zero;
        // When the stage changes, the previous one's time is recorded: Troops starting at 4.0 s
        // and Maps arriving at 10.5 s gives "Troops 6.5 s". The overall fraction is stored for the
        // window and shown as a percentage.
        StraightProgress<ShogunsBladeBuildProgress> progress = new(step =>
        {
            if (step.Stage != stage)
            {
                if (stage is not null)
                {
                    stages.Add($"{stage} {(clock.Elapsed - stageStarted).TotalSeconds:F1} s");
                }
                stage = step.Stage;
                stageStarted = clock.Elapsed;
            }
            double overall = ShogunsBladeInstall.Overall(step);
            Volatile.Write(ref _shogunsBladeProgress, overall);
            _shogunsBladeBuildStatus = ScreenText.F($"{name} — {overall:P0}: {Describe(step.Stage)}");
        });
        // Asks the UI thread to tick so the window picks up the new busy state.
        OnUi(() => Tick());
        _ = Task.Run(() =>
        {
            string? made = null;
            try
            {
                // The known install is tried first, then Locate with false, then Locate with true;
                // the first that finds Bannerlord is used.
                GameInstall? bannerlord = _locations.Known(InstalledGame.Bannerlord)
                    ?? _locations.Locate(InstalledGame.Bannerlord, false) ?? _locations.Locate(InstalledGame.Bannerlord, true);
                if (bannerlord is null)
                {
                    SetShogunsBladeFailureMessage($"JalleDex could not find Bannerlord. Set its folder on the Options tab, then try again.");
                    return;
                }
                // made is set as soon as Bannerlord's root is known, so finally clears staging
                // only when there is a root to clear.
                made = bannerlord.Root;
                // A module a replacement left aside (one that never finished) belongs back in
                // Modules before anything else is built.
                if (ShogunsBladeInstall.ClearStaging(bannerlord.Root))
                {
                    HostLog.Debug("ShōgunsBlade: the one a replacement left aside was put back in Modules before building.");
                }
                // The stamp may come from the cache filled by ShogunsBladeNow.
                ShogunsBladeStamp? shipped = ShippedStamp(out string? shippedProblem);
                if (shipped is null)
                {
                    SetShogunsBladeFailureMessage($"{name} was not made: JalleDex's own files for it could not be read ({shippedProblem}). Reinstall JalleDex.");
                    return;
                }
                ShokuhoInstall? shokuho = FindShokuho(bannerlord.Root);
                if (shokuho is null)
                {
                    SetShogunsBladeFailureMessage($"{name} was not made: Shokuho is not installed.");
                    return;
                }
                // The installed Shokuho must match exactly the version the stamp says ShōgunsBlade
                // is made from.
                if (shokuho.Version != shipped.MadeFrom)
                {
                    SetShogunsBladeFailureMessage(
                        $"{name} was not made: Shokuho {shokuho.Version} is installed, and it is forged from {shipped.MadeFrom}.");
                    return;
                }
                string moduleData = Path.Combine(JalleDexModuleLocation.Folder(bannerlord.Root), "ModuleData");
                // Building needs JalleDex's own ModuleData, which the inputs are read from.
                if (!Directory.Exists(moduleData))
                {
                    SetShogunsBladeFailureMessage($"{name} was not made: JalleDex's module is not installed in Bannerlord. Reinstall JalleDex.");
                    return;
                }
                // Unlike ShippedStamp, the inputs here carry JalleDex's ModuleData and AppVersion.
                ShogunsBladeBuildInputs inputs = ShogunsBladeBuildInputs.Shipped(AppContext.BaseDirectory, moduleData, AppVersion);
                // The module is built into a ShogunsBlade folder inside staging, not straight into
                // Modules.
                string staging = ShogunsBladeInstall.StagingFolder(bannerlord.Root);
                Directory.CreateDirectory(staging);
                ShogunsBladeBuildResult result = ShogunsBladeBuilder.Build(shokuho.Folder, bannerlord.Root,
                    Path.Combine(staging, "ShogunsBlade"), inputs, progress);
                // The last stage's time is recorded here, because no later stage change will
                // record it.
                if (stage is not null)
                {
                    stages.Add($"{stage} {(clock.Elapsed - stageStarted).TotalSeconds:F1} s");
                }
                // Bannerlord may have been started during the build. In that case the built module
                // is not installed, and the failure is reported.
                if (_watcher.State.BannerlordUp.Running)
                {
                    SetShogunsBladeFailureMessage($"Close Bannerlord before building {name}. It loads its modules once, when it starts.");
                    return;
                }
                // Replace puts the built module into Modules, with the Aside folder used for the
                // one already there.
                ShogunsBladeInstall.Replace(result.Module, ShogunsBladeInstall.Aside(bannerlord.Root), bannerlord.Root);
                _shogunsBladeBuildStatus = ScreenText.F(
                    $"{name} — forged from Shokuho {shokuho.Version}: {result.Troops:N0} troops and {result.Maps:N0} maps.");
                HostLog.Message(
                    $"{name} forged from Shokuho {shokuho.Version}: {result.Troops:N0} troops, {result.Maps:N0} maps and {result.ArtResources:N0} pieces of art, in {clock.Elapsed.TotalSeconds:F0} s.");
                HostLog.Debug($"{name} took {string.Join(", ", stages)}; from {shokuho.Folder}.");
            }
            catch (ShokuhoChangedException changed)
            {
                // The message gives how many of Shokuho's files differ from the ones the stamp was
                // made from.
                HostLog.Debug($"ShōgunsBlade: {changed.Message}");
                SetShogunsBladeFailureMessage(
                    $"{name} was not made: this Shokuho is not the one it is forged from ({changed.Differences.Count:N0} of its files differ). Steam has updated it. A JalleDex update will check the new version before {name} is forged from it.");
            }
            catch (NativeSetChangedException changed)
            {
                HostLog.Debug($"ShōgunsBlade: {changed.Message}");
                // Only tournament_jousting_set gets the jousting message; any other changed set is
                // reported as the archery range.
                if (changed.Set == "tournament_jousting_set")
                {
                    SetShogunsBladeFailureMessage(
                        $"{name} was not made: Bannerlord's jousting track ({changed.File}) is not the one JalleDex checked. Have Steam verify Bannerlord's files.");
                }
                else
                {
                    SetShogunsBladeFailureMessage(
                        $"{name} was not made: Bannerlord's archery range ({changed.File}) is not the one JalleDex checked. Have Steam verify Bannerlord's files.");
                }
            }
            catch (ShogunsBladeBuildException failed)
            {
                SetShogunsBladeFailureMessage($"{name} was not made: {failed.Message}");
            }
            catch (Exception e)
            {
                // For an unexpected failure, the full exception goes to the debug log and only its
                // message goes to the screen.
                HostLog.Debug($"building {name}: {e}");
                SetShogunsBladeFailureMessage($"{name} was not made: {e.Message}");
            }
            finally
            {
                // A build that fails after the pull-aside leaves the module that was in Modules in
                // the staging folder. Put it straight back.
                if (made is not null)
                {
                    // Only IO and permission errors are caught here. The log then says whether the
                    // old module still sits aside (both folders exist) or only the staging folder
                    // could not be removed.
                    try
                    {
                        if (ShogunsBladeInstall.ClearStaging(made))
                        {
                            HostLog.Debug("ShōgunsBlade: the one a replacement left aside was put back in Modules.");
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        HostLog.Debug(
                            Directory.Exists(ShogunsBladeInstall.ModuleFolder(made))
                            && Directory.Exists(ShogunsBladeInstall.Aside(made))
                                ? $"{name}: the one that was in Modules could not be put back ({e.Message}); it is kept at {ShogunsBladeInstall.Aside(made)}, and the next build puts it back."
                                : $"{name}: could not remove {ShogunsBladeInstall.StagingFolder(made)}: {e.Message}");
                    }
                }
                // This runs on every path, early returns included, since they are all inside the
                // try. The flag is cleared under the same lock that set it, and the window is then
                // ticked.
                ForgetShownEditionReadiness();
                lock (_realmBannerOperationGate)
                {
                    _buildingShogunsBlade = false;
                }
                OnUi(() => Tick());
            }
        });
    }

    private void SetShogunsBladeFailureMessage(FormattableString english)
    {
        SetShogunsBladeFailure(ScreenText.F(english), english.ToString(CultureInfo.CurrentCulture));
    }

    private void SetShogunsBladeFailureText(string english)
    {
        SetShogunsBladeFailure(ScreenText.L(english), english);
    }

    private void SetShogunsBladeFailure(string message, string? english = null)
    {
        // Unlike the realm-banner failure, nothing is checked again: the build is simply marked
        // failed and the message shown.
        _shogunsBladeBuildFailed = true;
        _shogunsBladeBuildStatus = message;
        HostLog.Localized(message, english ?? message);
    }

    /// <summary>
    /// Any stage not named here falls through to the art-cutting text.
    /// </summary>
    private static string Describe(ShogunsBladeBuildStage stage) => stage switch
    {
        ShogunsBladeBuildStage.CheckingOrigin => ScreenText.L("checking your Shokuho against the one it is forged from"),
        ShogunsBladeBuildStage.Troops => ScreenText.L("making Japan's troops from Shokuho's armour and weapons"),
        ShogunsBladeBuildStage.Maps => ScreenText.L("readying the battle maps and castles"),
        ShogunsBladeBuildStage.Module => ScreenText.L("writing the module and copying its maps"),
        _ => ScreenText.L("cutting its art from Shokuho's packages"),
    };

    internal void OpenShokuhoWorkshopFromWindow()
    {
        // The Steam client URL and the web URL point to the same workshop item.
        OpenWorkshopPage("steam://url/CommunityFilePage/3496296180",
            "https://steamcommunity.com/sharedfiles/filedetails/?id=3496296180");
    }

    internal void OpenDreamsOfLegendsWorkshopFromWindow()
    {
        OpenWorkshopPage(ShogunsBladeInstall.DreamsOfLegendsWorkshopPage, ShogunsBladeInstall.DreamsOfLegendsWebPage);
    }

    internal void OpenShogunateWorkshopFromWindow()
    {
        OpenWorkshopPage("steam://url/CommunityFilePage/2253278582",
            "https://steamcommunity.com/sharedfiles/filedetails/?id=2253278582");
    }

    /// <summary>
    /// Open a workshop page: Steam's own client first, through its steam:// URL scheme, then the
    /// web page if that cannot be opened.
    ///
    /// Launched with <see cref="ProcessStartInfo.UseShellExecute"/> so Windows hands the request to
    /// the registered handler — the Steam client for steam://, the default browser for https://.
    /// </summary>
    private static void OpenWorkshopPage(string inSteam, string onTheWeb)
    {
        // The Steam URL is tried first and the method returns after the first start that does not
        // throw. Process.Start may return null when the shell handles the request; that still
        // counts as handed over. If both URLs throw, the only result is the two log lines.
        foreach (string url in new[] { inSteam, onTheWeb })
        {
            try
            {
                using (Process? handed = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
                {
                    return;
                }
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                HostLog.Debug($"opening {url}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Looks for Bannerlord and CK3 in the places a Steam library can hide them, then calls
    /// <paramref name="done"/> on the UI thread.
    /// </summary>
    internal void FindGamesFromWindow(Action? done = null)
    {
        // The search runs off the UI thread. A failure is logged, and done is still called on the
        // UI thread from finally.
        _ = Task.Run(() =>
        {
            try
            {
                _locations.LocateBoth(true);
            }
            catch (Exception e)
            {
                HostLog.Write(e, "while looking for the games");
            }
            finally
            {
                if (done is not null)
                {
                    OnUi(done);
                }
            }
        });
    }

    /// <summary>
    /// Point Bannerlord or CK3 at the folder the player names — the same answer the Locate
    /// buttons get after a failed search.
    /// </summary>
    internal bool ChooseGameFolder(InstalledGame game, string folder) => _locations.Choose(game, folder);

    internal void ThawFromWindow() => ThawCk3();
}
