/*
 * Runs the tray host's background housekeeping and the window's game-folder actions: putting
 * set-aside module copies back, removing an old mod subscription in the background, installing RBM
 * and its culture packs, checking and building the royal weapon pack, caching setup and version
 * checks, and opening web pages. The long operations share one pattern. Under
 * _realmBannerOperationGate they confirm that no other operation flag is set and the game is not
 * running, then set their own flag and first status text. They then run on a pool thread that
 * writes status fields the window reads, and in finally they clear the flag under the same lock
 * and schedule Tick on the UI thread. Readiness and version queries cache their result for a few
 * seconds per game root, so frequent UI refreshes do not read the disk each time.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml;
using JalleDex.Core;
using JalleDex.Core.Localization;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.KingsArms;
using JalleDex.Orchestration.RbmCulturePacks;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Puts set-aside module copies back only when the flag is set, no game start is in progress
    /// and the game is not running. Clearing CopiesSetAside before the put-back means the work is
    /// done once. If the game root is unknown the flag stays set, so a later call can retry. Steam
    /// library folders are looked up once and kept in _steamLibraries.
    /// </summary>
    private void PutBackModuleCopies(bool bannerlordRunning)
    {
        if (_starter.CopiesSetAside && !_startingBannerlord && !bannerlordRunning)
        {
            var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
            if (bannerlord != null)
            {
                _starter.CopiesSetAside = false;
                _steamLibraries ??= SteamLibraries.Folders(GameLocations.SteamRoots());
                GameStarter.SayPutBack(ModuleCopies.PutBack(bannerlord, _steamLibraries));
            }
        }
    }
    /// <summary>
    /// Checks the disk for module copies that are still set aside and, if any exist, sets the flag
    /// so PutBackModuleCopies will act on them. It then reads once, with a fresh GameWatcher,
    /// whether the game runs, and puts the copies back right away when it does not.
    /// </summary>
    private void PutBackModuleCopiesLeftAside()
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        _steamLibraries ??= SteamLibraries.Folders(GameLocations.SteamRoots());
        if (bannerlord == null || !ModuleCopies.AnySetAside(bannerlord, _steamLibraries))
        {
            return;
        }
        _starter.CopiesSetAside = true;
        bool bannerlordUp;
        try
        {
            using var watcher = new GameWatcher();
            bannerlordUp = watcher.Poll().BannerlordUp.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // The flag stays set on this path, so a later PutBackModuleCopies call with a readable
            // game state can still put the copies back.
            HostLog.Debug("MODULE COPIES: whether Bannerlord runs could not be read (" + ex.Message + "); the poll puts them back once it has.");
            return;
        }
        PutBackModuleCopies(bannerlordUp);
    }

    /// <summary>
    /// Starts a fire-and-forget loop that waits OldHarmonyFirstLook, then keeps checking while
    /// OldHarmonyRemoval still finds the old mod, making at most five removal attempts. An attempt
    /// runs only when the game root is known, Steam is running, and neither the game nor its
    /// launcher process is. Otherwise the loop waits OldHarmonyLookAgain without using up an
    /// attempt, so polling goes on for as long as the mod is found.
    /// </summary>
    private void RemoveOldHarmonyLater()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(OldHarmonyFirstLook).ConfigureAwait(false);
                // Library folders are read once for the whole loop, not on every pass.
                var libraries = SteamLibraries.Folders(GameLocations.SteamRoots());
                var runs = 0;
                while (runs < 5 && OldHarmonyRemoval.Found(libraries))
                {
                    var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
                    if (bannerlord != null && Running("steam") && !Running("Bannerlord") && !Running("TaleWorlds.MountAndBlade.Launcher"))
                    {
                        runs++;
                        var outcome = OldHarmonyRemover.RunSeparately(bannerlord, message => HostLog.Debug(message));
                        HostLog.Debug($"Old Harmony: run {runs} ended {outcome}.");
                        // Removed ends the loop; any other outcome goes on to another attempt only
                        // if TryAgain accepts it.
                        if (outcome is OldHarmonyOutcome.Removed)
                        {
                            HostLog.Text("The old Harmony mod has been removed from your Steam subscriptions, because BUTR's replaces it and having both makes Bannerlord crash from its own launcher.");
                            return;
                        }
                        if (!OldHarmonyRemoval.TryAgain(outcome))
                        {
                            return;
                        }
                    }
                    await Task.Delay(OldHarmonyLookAgain).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the background loop and is only logged, so nothing escapes
                // the discarded task.
                HostLog.Debug("Old Harmony: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Takes a process name without extension, as GetProcessesByName expects. Each returned Process
    /// is disposed at once because only the count matters.
    /// </summary>
    private static bool Running(string name) { var processes = System.Diagnostics.Process.GetProcessesByName(name); foreach (var process in processes) { process.Dispose(); } return processes.Length > 0; }

    /// <summary>
    /// These three fields are written by the background RBM tasks and read by the window while they
    /// run.
    /// </summary>
    internal bool PreparingRbmCulturePacks => _preparingRbmCulturePacks;
    internal string? RbmCulturePacksMessage => _rbmCulturePacksMessage;
    internal bool RbmCulturePacksFailed => _rbmCulturePacksFailed;

    /// <summary>
    /// Returns the cached RBM culture pack status, reading it again when the game root changed or
    /// the cache is older than three seconds. The background tasks set _rbmCulturePacksChecked to
    /// DateTime.MinValue, so the next call after a task always reads fresh. With no known root it
    /// returns null and caches nothing.
    /// </summary>
    internal JalleDex.Orchestration.RbmCulturePacks.RbmCulturePacksStatus? RbmCulturePacksNow()
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (bannerlord == null)
        {
            return null;
        }
        if (_rbmCulturePacksCheckedRoot != bannerlord || DateTime.UtcNow - _rbmCulturePacksChecked > TimeSpan.FromSeconds(3))
        {
            _rbmCulturePacksStatus = JalleDex.Orchestration.RbmCulturePacks.RbmCulturePacksInstall.Status(bannerlord);
            _rbmCulturePacksCheckedRoot = bannerlord;
            _rbmCulturePacksChecked = DateTime.UtcNow;
        }
        return _rbmCulturePacksStatus;
    }

    /// <summary>
    /// Installs RBM from a downloaded file and then builds its culture packs. Under the lock it
    /// returns silently if an RBM task is already running. It refuses with a reported message while
    /// any other operation, a game start or other work is active, while the game runs, or when no
    /// root is known. Only when every check passes does it claim _preparingRbmCulturePacks.
    /// </summary>
    internal void InstallRbmFromWindow(string download)
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        string? message = null;
        string? hostMessage = null;
        lock (_realmBannerOperationGate)
        {
            if (_preparingRbmCulturePacks)
            {
                return;
            }
            if (_generatingRealmBanners || _buildingShogunsBlade || _buildingShogunateEdition || _buildingKingsArms
                || PreparingCulturePacks || _preparingVlandianLances || _preparingShaders || _startingBannerlord || _working)
            {
                message = ScreenText.L("Finish the current operation before installing RBM.", out hostMessage);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                message = ScreenText.L("Close Bannerlord before installing RBM.", out hostMessage);
            }
            else if (bannerlord == null)
            {
                message = ScreenText.L("Choose Bannerlord's folder first.", out hostMessage);
            }
            else
            {
                _preparingRbmCulturePacks = true;
                _rbmCulturePacksFailed = false;
                // Status starts at 0 percent, and the progress callback below rewrites it with
                // each reported fraction; for example, 0.42 is shown as 42 percent.
                _rbmCulturePacksMessage = ScreenText.F($"RBM — installing from your download: {0d:P0}…");
            }
        }
        if (message != null)
        {
            // hostMessage falls back to the screen text when none was produced.
            Report(message, hostMessage ?? message);
            return;
        }
        // Tick runs on the UI thread, so the window shows the busy state before the background
        // work begins.
        OnUi(() => Tick());
        _ = Task.Run(() =>
        {
            try
            {
                var progress = new StraightProgress<double>(fraction =>
                    _rbmCulturePacksMessage = ScreenText.F($"RBM — installing from your download: {fraction:P0}…"));
                string name;
                // Installing and preparing are separate steps. An install failure returns before
                // Prepare runs. A Prepare failure leaves RBM installed and reports that partial
                // result with the failed flag set.
                try
                {
                    name = ModuleDownloadInstall.InstallRbm(bannerlord, download, progress);
                    HostLog.Debug($"RBM {name} installed from {download} into Bannerlord's Modules.");
                }
                catch (Exception ex)
                {
                    _rbmCulturePacksFailed = true;
                    _rbmCulturePacksMessage = ScreenText.F($"RBM was not installed: {ex.Message}", out hostMessage);
                    HostLog.Debug($"Installing RBM: {ex}");
                    HostLog.Localized(_rbmCulturePacksMessage, hostMessage);
                    return;
                }
                try
                {
                    RbmCulturePacksInstall.Prepare(bannerlord);
                    _rbmCulturePacksMessage = ScreenText.F($"RBM {name} is installed, and its culture packs are made. Restart Bannerlord to load them.", out hostMessage);
                    HostLog.Localized(_rbmCulturePacksMessage, hostMessage);
                }
                catch (Exception ex)
                {
                    _rbmCulturePacksFailed = true;
                    _rbmCulturePacksMessage = ScreenText.F($"RBM {name} is installed, but its culture packs could not be made: {ex.Message}", out hostMessage);
                    HostLog.Debug($"RBM culture packs after installing RBM: {ex}");
                    HostLog.Localized(_rbmCulturePacksMessage, hostMessage);
                }
                return;
            }
            catch (Exception ex)
            {
                // The outer catch covers anything thrown outside the two inner steps and uses the
                // same text as a failed install.
                _rbmCulturePacksFailed = true;
                _rbmCulturePacksMessage = ScreenText.F($"RBM was not installed: {ex.Message}", out hostMessage);
                HostLog.Debug($"Installing RBM: {ex}");
                HostLog.Localized(_rbmCulturePacksMessage, hostMessage);
                return;
            }
            finally
            {
                // Forces RbmCulturePacksNow to read again on its next call. The busy flag is then
                // cleared under the same lock the starters check, and Tick refreshes the window.
                _rbmCulturePacksChecked = DateTime.MinValue;
                lock (_realmBannerOperationGate)
                {
                    _preparingRbmCulturePacks = false;
                }
                OnUi(() => Tick());
            }
        });
    }

    /// <summary>
    /// Uses the same guard and flag as InstallRbmFromWindow, but only builds culture packs for the
    /// RBM already in the game folder.
    /// </summary>
    internal void PrepareRbmCulturePacksFromWindow()
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        string? message = null;
        string? hostMessage = null;
        lock (_realmBannerOperationGate)
        {
            if (_preparingRbmCulturePacks)
            {
                return;
            }
            if (_generatingRealmBanners || _buildingShogunsBlade || _buildingShogunateEdition || _buildingKingsArms
                || PreparingCulturePacks || _preparingVlandianLances || _preparingShaders || _startingBannerlord || _working)
            {
                message = ScreenText.L("Finish the current operation before preparing the RBM culture packs.", out hostMessage);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                message = ScreenText.L("Close Bannerlord before preparing the RBM culture packs.", out hostMessage);
            }
            else if (bannerlord == null)
            {
                message = ScreenText.L("Choose Bannerlord's folder first.", out hostMessage);
            }
            else
            {
                _preparingRbmCulturePacks = true;
                _rbmCulturePacksFailed = false;
                _rbmCulturePacksMessage = ScreenText.L("Preparing the RBM culture packs…");
            }
        }
        if (message != null)
        {
            Report(message, hostMessage ?? message);
            return;
        }
        OnUi(() => Tick());
        _ = Task.Run(() =>
        {
            try
            {
                RbmCulturePacksInstall.Prepare(bannerlord);
                _rbmCulturePacksMessage = ScreenText.L("RBM culture packs prepared. Restart Bannerlord to load them.", out hostMessage);
                HostLog.Localized(_rbmCulturePacksMessage, hostMessage);
            }
            catch (Exception ex)
            {
                _rbmCulturePacksFailed = true;
                _rbmCulturePacksMessage = ScreenText.F($"The RBM culture packs could not be prepared: {ex.Message}");
                HostLog.Debug($"RBM culture packs: {ex}");
                HostLog.Localized(_rbmCulturePacksMessage, "The RBM culture packs could not be prepared: " + ex.Message);
            }
            finally
            {
                _rbmCulturePacksChecked = DateTime.MinValue;
                lock (_realmBannerOperationGate)
                {
                    _preparingRbmCulturePacks = false;
                }
                OnUi(() => Tick());
            }
        });
    }

    internal bool RemovingCulturePacks => _removingCulturePacks;

    /// <summary>
    /// True when the game is not running and no start or other work is active. With culturePacks
    /// true it also requires that no banners are being generated and no equipment preparation is
    /// active. Because &amp;&amp; binds tighter than ||, the last term reads as !culturePacks ||
    /// (both idle).
    /// </summary>
    internal bool CanChangeBannerlordsFiles(bool culturePacks = false) =>
        !_watcher.State.BannerlordUp.Running && !_startingBannerlord && !_working &&
        (!culturePacks || !_generatingRealmBanners && !EquipmentPreparationActive);

    /// <summary>
    /// Removes the culture packs on a pool thread and answers through done with a message and a
    /// success flag. The one exception is a removal already under way: then it returns without
    /// calling done. The check and the claim of _removingCulturePacks happen inside one lock, so
    /// two clicks cannot both start a removal.
    /// </summary>
    internal void RemoveCulturePacksFromWindow(Action<string, bool> done)
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (bannerlord == null)
        {
            string noBannerlord = ScreenText.L("Choose Bannerlord's folder first.", out string noBannerlordHost);
            HostLog.Localized(noBannerlord, noBannerlordHost);
            done(noBannerlord, false);
            return;
        }
        bool allowed;
        lock (_realmBannerOperationGate)
        {
            if (_removingCulturePacks)
            {
                return;
            }
            allowed = CanChangeBannerlordsFiles(true);
            if (allowed)
            {
                _removingCulturePacks = true;
            }
        }
        if (!allowed)
        {
            string blocked = ScreenText.L("Close Bannerlord, and wait for JalleDex to finish what it is doing, first.", out string blockedHost);
            HostLog.Localized(blocked, blockedHost);
            done(blocked, false);
            return;
        }
        _ = Task.Run(() =>
        {
            bool okNow;
            string message;
            string hostMessage;
            try
            {
                var removed = JalleDex.Orchestration.RbmCulturePacks.RbmCulturePacksInstall.Remove(bannerlord);
                okNow = true;
                // Remove returning false means nothing was installed, which still counts as
                // success.
                message = removed
                    ? ScreenText.L("Culture packs removed and Bannerlord's main battle list restored.", out hostMessage)
                    : ScreenText.L("These culture packs were not installed.", out hostMessage);
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Only these file and data exceptions become a failed report, with okNow false.
                okNow = false;
                message = ScreenText.F($"Culture packs were not removed: {ex.Message}", out hostMessage);
                HostLog.Debug($"Removing culture packs: {ex}");
            }
            // The flag is cleared before done is called, so a callback that starts another removal
            // is not turned away.
            lock (_realmBannerOperationGate)
            {
                _removingCulturePacks = false;
            }

            HostLog.Localized(message, hostMessage);
            done(message, okNow);
        });
    }

    /// <summary>
    /// Japanese royal weapons are used only when both settings are on, the ShogunsBlade module is
    /// confirmed loaded for this signal and process, and its build is Active. Short-circuiting
    /// means ShogunsBladeNow runs only after the other three checks pass.
    /// </summary>
    private bool UseJapaneseRoyalWeapons(JalleDex.Core.BannerlordReady? signal, ProcessInstanceIdentity? running) =>
        _settings.JapaneseRoyalWeaponsEnabled
        && _settings.ShogunsBladeEnabled
        && AddOnModules.IsConfirmedLoaded("ShogunsBlade", signal, running)
        && ShogunsBladeNow().Built == ShogunsBladeBuilt.Active;

    internal bool BuildingRoyalWeapons => _buildingKingsArms;
    internal bool RoyalWeaponsBuildFailed => _royalWeaponsBuildFailed;
    internal string? RoyalWeaponsBuildStatus => _royalWeaponsBuildStatus;
    /// <summary>
    /// The build thread writes this double, so it is read with Volatile.Read to get the latest
    /// value.
    /// </summary>
    internal double RoyalWeaponsProgress => Volatile.Read(ref _royalWeaponsProgress);

    /// <summary>
    /// Reports the royal weapon pack state for the current root, cached for three seconds per root.
    /// With no root it returns Absent without caching. Read errors of the listed kinds are logged
    /// and cached as Damaged, so a broken pack is not re-read on every refresh.
    /// </summary>
    internal JalleDex.Orchestration.KingsArms.KingsArmsBuilt RoyalWeaponsBuilt
    {
        get
        {
            var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
            if (bannerlord is null)
            {
                return JalleDex.Orchestration.KingsArms.KingsArmsBuilt.Absent;
            }
            if (_royalWeaponsCheckedRoot == bannerlord && DateTime.UtcNow - _royalWeaponsChecked < TimeSpan.FromSeconds(3))
            {
                return _royalWeaponsBuilt;
            }
            try
            {
                _royalWeaponsBuilt = JalleDex.Orchestration.KingsArms.KingsArmsInstall.Check(bannerlord, RoyalWeaponsInputs());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JalleDex.Orchestration.KingsArms.KingsArmsBuildException or JsonException or XmlException)
            {
                HostLog.Debug("Royal weapons readiness: " + ex.Message);
                _royalWeaponsBuilt = JalleDex.Orchestration.KingsArms.KingsArmsBuilt.Damaged;
            }
            _royalWeaponsCheckedRoot = bannerlord;
            _royalWeaponsChecked = DateTime.UtcNow;
            return _royalWeaponsBuilt;
        }
    }

    /// <summary>
    /// The build inputs are the files beside the running program plus the host assembly version.
    /// The version string is empty when the assembly carries none.
    /// </summary>
    private static JalleDex.Orchestration.KingsArms.KingsArmsBuildInputs RoyalWeaponsInputs() =>
        JalleDex.Orchestration.KingsArms.KingsArmsBuildInputs.Shipped(
            AppContext.BaseDirectory,
            typeof(TrayHost).Assembly.GetName().Version?.ToString() ?? string.Empty);

    /// <summary>
    /// Opens the download address with the shell's default handler. The using disposes the Process
    /// handle at once and also accepts the null that Process.Start returns when no new process is
    /// started. On failure the address is shown so it can be opened by hand.
    /// </summary>
    internal void OpenRoyalWeaponsDownloadFromWindow()
    {
        const string page = "https://download.taleworlds.com/Bannerlord_Creative_Competition_2_3D_Art_Contest.rar";
        try
        {
            using (Process.Start(new ProcessStartInfo(page) { UseShellExecute = true })!)
            {
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ReportMessage($"The weapon pack download could not be opened: {page}. {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the royal weapon pack from a downloaded archive. The guard follows the RBM pattern
    /// and adds a check that the file exists. Progress is reset to 0 before the background build
    /// starts.
    /// </summary>
    internal void BuildRoyalWeaponsFromWindow(string download)
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        string? message = null;
        string? hostMessage = null;
        lock (_realmBannerOperationGate)
        {
            if (_buildingKingsArms)
            {
                return;
            }
            if (_generatingRealmBanners || _buildingShogunsBlade || _buildingShogunateEdition || PreparingCulturePacks
                || _preparingVlandianLances || _preparingRbmCulturePacks || _startingBannerlord || _working)
            {
                message = ScreenText.L("Finish the current operation before building royal weapons.", out hostMessage);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                message = ScreenText.L("Close Bannerlord before building royal weapons.", out hostMessage);
            }
            else if (bannerlord is null)
            {
                message = ScreenText.L("Choose Bannerlord's folder before building royal weapons.", out hostMessage);
            }
            else if (!File.Exists(download))
            {
                message = ScreenText.L("The downloaded weapon pack could not be found.", out hostMessage);
            }
            else
            {
                _buildingKingsArms = true;
                _royalWeaponsBuildFailed = false;
                _royalWeaponsBuildStatus = ScreenText.L("Royal weapons — checking your source pack…");
                Volatile.Write(ref _royalWeaponsProgress, 0);
            }
        }
        if (message is not null)
        {
            Report(message, hostMessage ?? message);
            return;
        }
        OnUi(() => Tick());
        _ = Task.Run(() =>
        {
            string? drafting = null;
            string? parked = null;
            string? unpacking = null;
            try
            {
                var inputs = RoyalWeaponsInputs();
                // Each build gets its own folder from the staging path plus a new GUID in N format
                // (32 hex digits). The parked and source folders derive from it, so one build's
                // folders never clash with another's leftovers.
                drafting = KingsArmsInstall.StagingFolder(bannerlord) + "-" + Guid.NewGuid().ToString("N");
                parked = drafting + ".old";
                unpacking = drafting + ".source";
                Directory.CreateDirectory(drafting);
                // Unpacking progress can arrive in two rounds. UnpackDownload reports while
                // downloadChecked is false, and the builder may report the same stage after it is
                // set, so each round fills one half of the unpacking range.
                var downloadChecked = false;
                var progress = new StraightProgress<KingsArmsBuildProgress>(step =>
                {
                    if (step.Stage is KingsArmsBuildStage.Unpacking)
                    {
                        // For example, a fraction of 0.4 maps to 0.2 in the first round and 0.7 in
                        // the second. KingsArmsInstall.Overall then turns stage and fraction into
                        // the overall value, which is clamped to 0..1 before storing.
                        step = step with { Fraction = (downloadChecked ? 0.5 : 0) + Math.Clamp(step.Fraction, 0, 1) * 0.5 };
                    }
                    var overall = KingsArmsInstall.Overall(step);
                    Volatile.Write(ref _royalWeaponsProgress, Math.Clamp(overall, 0, 1));
                    // Any stage other than the three named ones shows the finishing text.
                    var stage = step.Stage switch
                    {
                        KingsArmsBuildStage.Unpacking => DomainText.For("Setup", ScreenText.Language).Get("progress.royal.source"),
                        KingsArmsBuildStage.Tables => DomainText.For("Setup", ScreenText.Language).Get("progress.royal.data"),
                        KingsArmsBuildStage.Meshes => DomainText.For("Setup", ScreenText.Language).Get("progress.royal.art"),
                        _ => DomainText.For("Setup", ScreenText.Language).Get("progress.royal.finish")
                    };
                    _royalWeaponsBuildStatus = ScreenText.F($"Royal weapons — {overall:P0}: {stage}…");
                });
                KingsArmsInstall.UnpackDownload(download, unpacking, inputs, fraction => progress.Report(new(KingsArmsBuildStage.Unpacking, fraction)));
                downloadChecked = true;
                var result = KingsArmsBuilder.Build(unpacking, bannerlord, Path.Combine(drafting, "KingsArms"), inputs, progress);
                // The build can take a while, so the running check is repeated just before the
                // installed module is replaced. Throwing here sends the run to the failure report.
                if (_watcher.State.BannerlordUp.Running)
                {
                    throw new InvalidOperationException("Bannerlord started during the build. Close it and build again.");
                }
                // Replace is given the parked path for the module it takes out. The finally block
                // keeps that folder and only logs where it is.
                KingsArmsInstall.Replace(result.Module, parked, bannerlord, moveDirectory: null);
                _royalWeaponsBuildStatus = ScreenText.F($"Royal weapons — built: {result.Items} weapons. Restart Bannerlord to load them.", out var localizedStatus);
                HostLog.Localized(_royalWeaponsBuildStatus, localizedStatus);
                // Makes the next RoyalWeaponsBuilt read the pack state again instead of using its
                // cache.
                _royalWeaponsChecked = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                _royalWeaponsBuildFailed = true;
                _royalWeaponsBuildStatus = ScreenText.F($"Royal weapons were not built: {ex.Message}", out var localizedStatus);
                HostLog.Debug($"Building royal weapons: {ex}");
                HostLog.Localized(_royalWeaponsBuildStatus, localizedStatus);
            }
            finally
            {
                if (parked is not null && Directory.Exists(parked))
                {
                    HostLog.Message($"The previous royal weapon pack is preserved at {parked}.");
                }
                // Only the drafting and source folders are deleted. A deletion failure is logged
                // and does not stop the flag from being cleared.
                foreach (var folder in new[] { drafting, unpacking })
                {
                    try
                    {
                        if (folder is not null && Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        HostLog.Debug("Royal weapons build folder: " + ex.Message);
                    }
                }
                lock (_realmBannerOperationGate)
                {
                    _buildingKingsArms = false;
                }
                OnUi(() => Tick());
            }
        });
    }

    /// <summary>
    /// Returns the setup snapshot, refreshing it when none exists, the root changed or two seconds
    /// have passed. Roots are compared ignoring case, and a null root matches a null cached root.
    /// The module copy and game version are read in the same refresh, which is why
    /// JalleDexModuleNow and BannerlordGameNow call this first and then return those fields.
    /// </summary>
    internal JalleDex.Orchestration.Installs.JalleDexSetupSnapshot? JalleDexSetupNow()
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (_setupSnapshot is not null && string.Equals(bannerlord, _setupBannerlordRoot, StringComparison.OrdinalIgnoreCase) && DateTime.UtcNow - _setupCheckedAt < TimeSpan.FromSeconds(2))
        {
            return _setupSnapshot;
        }

        _steamLibraries ??= SteamLibraries.Folders(GameLocations.SteamRoots());
        _setupSnapshot = JalleDexSetup.Find(bannerlord, _steamLibraries);
        _setupModule = JalleDexSetup.JalleDexModule(bannerlord);
        _setupGame = JalleDexSetup.BannerlordGame(bannerlord);
        _setupBannerlordRoot = bannerlord;
        _setupCheckedAt = DateTime.UtcNow;
        return _setupSnapshot;
    }

    internal JalleDex.Orchestration.Installs.JalleDexModuleCopy? JalleDexModuleNow()
    {
        JalleDexSetupNow();
        return _setupModule;
    }

    internal Version? BannerlordGameNow()
    {
        JalleDexSetupNow();
        return _setupGame;
    }

    /// <summary>
    /// This uses the two-second setup cache, while the version warnings below use the separate
    /// five-second cache in CheckVersions.
    /// </summary>
    internal (string Text, bool Warning) JalleDexModuleLine()
    {
        return JalleDexSetup.ModuleLine(JalleDexModuleNow(), AppVersion, ScreenText.Language);
    }

    internal string? ModuleVersionWarning() =>
        JalleDexSetup.VersionWarning(CheckModuleVersion(), AppVersion, ScreenText.Language);

    internal string? GameVersionWarning() =>
        JalleDexSetup.GameWarning(CheckVersions().Game, ScreenText.Language);

    internal JalleDex.Orchestration.Installs.JalleDexModuleCopy? CheckModuleVersion() =>
        CheckVersions().Module;

    /// <summary>
    /// Reads the module copy and game version for the root with its own five-second cache under
    /// _moduleVersionGate. It then builds the warnings with the overloads that take no language and
    /// compares each with the last one logged. A warning is logged only when its text changed and
    /// is not null, so repeated UI calls log it once. Logging happens outside the lock.
    /// </summary>
    private (JalleDexModuleCopy? Module, Version? Game) CheckVersions()
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        JalleDexModuleCopy? copy;
        Version? game;
        string? moduleWarning;
        string? gameWarning;
        bool moduleChanged;
        bool gameChanged;
        lock (_moduleVersionGate)
        {
            if (!string.Equals(bannerlord, _moduleVersionRoot, StringComparison.OrdinalIgnoreCase) || DateTime.UtcNow - _moduleVersionCheckedAt >= TimeSpan.FromSeconds(5))
            {
                _moduleVersionCopy = JalleDexSetup.JalleDexModule(bannerlord);
                _moduleVersionGame = JalleDexSetup.BannerlordGame(bannerlord);
                _moduleVersionRoot = bannerlord;
                _moduleVersionCheckedAt = DateTime.UtcNow;
            }
            copy = _moduleVersionCopy;
            game = _moduleVersionGame;
            moduleWarning = JalleDexSetup.VersionWarning(copy, AppVersion);
            gameWarning = JalleDexSetup.GameWarning(game);
            // Null warnings are recorded too, so a warning that cleared and later returns is
            // logged again.
            moduleChanged = !string.Equals(moduleWarning, _moduleVersionLogged, StringComparison.Ordinal);
            gameChanged = !string.Equals(gameWarning, _gameVersionLogged, StringComparison.Ordinal);
            _moduleVersionLogged = moduleWarning;
            _gameVersionLogged = gameWarning;
        }
        if (moduleChanged && moduleWarning != null)
        {
            // The log gets the warning in HostLog.Language, falling back to the no-language text,
            // together with that text.
            HostLog.Localized(JalleDexSetup.VersionWarning(copy, AppVersion, HostLog.Language) ?? moduleWarning, moduleWarning);
        }
        if (gameChanged && gameWarning != null)
        {
            HostLog.Localized(JalleDexSetup.GameWarning(game, HostLog.Language) ?? gameWarning, gameWarning);
        }
        return (copy, game);
    }

    internal bool JalleDexModuleInstalled() =>
        JalleDexModuleNow() is not null;

    /// <summary>
    /// On failure the address is both logged and shown so it can be opened by hand.
    /// </summary>
    internal void OpenJalleDexDownloadsFromWindow()
    {
        const string page = "https://github.com/cyrera-softworks/JalleDex/releases";
        try
        {
            using (Process.Start(new ProcessStartInfo(page) { UseShellExecute = true })!)
            {
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            HostLog.Debug("opening JalleDex downloads: " + ex.Message);
            ReportMessage($"Could not open JalleDex's downloads. Their address is {page}");
        }
    }

    internal void OpenDiscordFromWindow(string page)
    {
        if (!OpenWebPage(page))
        {
            ReportMessage($"Could not open Cyrera Softworks' Discord. Its address is {page}");
        }
    }
    internal void OpenPatreonFromWindow(string page)
    {
        if (!OpenWebPage(page))
        {
            ReportMessage($"Could not open Cyrera Softworks' Patreon page. Its address is {page}");
        }
    }

    /// <summary>
    /// Returns false instead of throwing for the two exceptions shell opening raises, so callers
    /// can show the address.
    /// </summary>
    private static bool OpenWebPage(string page)
    {
        try
        {
            using (Process.Start(new ProcessStartInfo(page) { UseShellExecute = true })!)
            {
            }
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            HostLog.Debug("opening " + page + ": " + ex.Message);
            return false;
        }
    }

    internal void OpenSetupModFromWindow(JalleDex.Orchestration.Installs.JalleDexSetupMod mod, Version? game)
    {
        OpenSetupSourceFromWindow(mod.Name, mod.WebPageFor(game), mod.SteamPage);
    }

    /// <summary>
    /// Tries the Steam page first when one is given, then the web page, and stops at the first that
    /// opens; a null steamPage is skipped. Only when every attempt fails is the web address
    /// reported.
    /// </summary>
    internal void OpenSetupSourceFromWindow(string name, string webPage, string? steamPage = null)
    {
        foreach (var page in new[] { steamPage, webPage }.Where(page => page != null))
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(page!) { UseShellExecute = true })!)
                {
                }
                return;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                HostLog.Debug("opening " + page + ": " + ex.Message);
            }
        }
        ReportMessage($"Could not open {name}'s download page. Its address is {webPage}");
    }
}
