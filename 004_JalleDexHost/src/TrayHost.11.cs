/*
 * Part of the tray host that handles what the main window and the tray menu ask for: fighting a
 * battle again, clearing the cache, opening the log, quitting and shutting down, and preparing
 * Culture Pack Flavour and culture packs in the background. Busy flags are checked and set under
 * _realmBannerOperationGate so that two operations cannot start over each other. The heavy work
 * runs on Task.Run and comes back to the UI thread through OnUi, which ends with Tick to redraw
 * the menu and button. Culture pack checks are merged by interlocked flags, so at most one
 * background look runs at a time and a request made during a look causes one more look.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Orchestration;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Refuses while a battle, an add-on preparation or the realm banners are under way, then
    /// checks that a battle is live and waiting. It clears the memory of the battle already fought
    /// and runs the same path as the on-screen button.
    /// </summary>
    internal void FightAgainFromWindow()
    {
        // The lock covers only the busy checks. The battle status is read after it is released.
        lock (_realmBannerOperationGate)
        {
            FightOperationBlock block = FightReservationBlock();
            if (block == FightOperationBlock.Fighting)
            {
                ReportText("Fight again: a battle is being fought right now.");
                return;
            }
            if (block == FightOperationBlock.PreparingEquipment)
            {
                ReportText("Fight again: finish preparing the add-on first.");
                return;
            }
            if (block == FightOperationBlock.RealmBanners)
            {
                ReportMessage($"Fight again: the realm banners are being made. A battle set up now could pick up the old ones.");
                return;
            }
        }
        BattleStatus status = _battles.Status;
        LiveBattle battle = status.Battle;
        if (battle == null)
        {
            // When no battle is live, the status's own Problem text is shown if it has one, and a
            // general sentence otherwise.
            ReportMessage($"Fight again: {status.Problem ?? ScreenText.A("no battle of yours is live in CK3.")}");
            return;
        }
        // A battle can be known without CK3 having started it yet. Staging it then is refused, and
        // the player is asked to un-pause.
        if (!status.BattleWaiting)
        {
            ReportMessage($"Fight again: CK3 has not started that battle yet. Un-pause it and press this again.");
            return;
        }
        // Without these two resets, the press would meet the battle as already fought and already
        // reported.
        _fought = null;
        _saidAlreadyFought = false;
        HostLog.Text("Fight again: fighting this battle in Bannerlord once more.");
        HostLog.Debug($"Fight again: staging battle {battle.Id} for Bannerlord.");
        OnButtonPressed(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refuses while a battle, realm banner generation or either game's start is under way.
    /// Otherwise it resets all per-battle memory and both watchers, turns watching back on and
    /// ticks at once, so the cleared state shows without waiting for the next poll.
    /// </summary>
    internal void ClearCacheFromWindow()
    {
        lock (_realmBannerOperationGate)
        {
            if (_working)
            {
                ReportText("Clear cache: a battle is being fought right now. Nothing was reset.");
                return;
            }
            if (_generatingRealmBanners)
            {
                ReportText("Clear cache: the realm banners are being made. Nothing was reset.");
                return;
            }
            if (_startingCk3 || _startingBannerlord)
            {
                ReportText("Clear cache: a game is still starting. Nothing was reset.");
                return;
            }
        }
        _fought = null;
        _saidAlreadyFought = false;
        _announcedReady = false;
        // Both remembered battle ids go back to -1, as do the cached effect keys below, so the
        // next battle seen is treated as new.
        _balloonedBattleId = -1;
        _loggedBattleId = -1;
        _effectKeys = null;
        _effectKeysFrom = null;
        _watcher.Reset();
        _battles.Reset();
        // Watching may have been switched off. Reconnecting needs it on.
        if (!Watching)
        {
            SetWatching(true);
        }
        HostLog.Message($"Clear cache: JalleDex has forgotten the battle already fought and reconnects to both games from scratch.");
        Tick();
    }

    internal void OpenLogFromWindow()
    {
        OpenLog();
    }

    /// <summary>
    /// Saves the settings by default before redrawing. Callers that have nothing new to save pass
    /// false.
    /// </summary>
    internal void RefreshButton(bool saveSettings = true)
    {
        if (saveSettings)
        {
            _settings.Save();
        }
        Tick();
    }

    /// <summary>
    /// Builds the window on first use and reuses the same instance afterwards.
    /// </summary>
    private void OpenWindow()
    {
        if (_window == null)
        {
            _window = new MainWindow(this, _settings, null);
        }
        _window.ShowWindow();
    }

    /// <summary>
    /// Builds the tray menu and keeps the status and un-freeze items in fields so other code can
    /// change their text and enabled state later.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        ToolStripMenuItem open = new ToolStripMenuItem(ScreenText.L("Open JalleDex"), null, (_, _) => OpenWindow());
        // The open item is bold as the menu's main action. MenuFont can be null, so DefaultFont is
        // the fallback.
        open.Font = new Font(SystemFonts.MenuFont ?? SystemFonts.DefaultFont, FontStyle.Bold);
        menu.Items.Add(open);
        menu.Items.Add(new ToolStripSeparator());

        // These three items are disabled on purpose. They serve only as status lines.
        _ck3Status = new ToolStripMenuItem(ScreenText.L("CK3: not running")) { Enabled = false };
        _bannerlordStatus = new ToolStripMenuItem(ScreenText.L("Bannerlord: not running")) { Enabled = false };
        _battleStatus = new ToolStripMenuItem(ScreenText.L("CK3: not being read")) { Enabled = false };
        menu.Items.Add(_ck3Status);
        menu.Items.Add(_bannerlordStatus);
        menu.Items.Add(_battleStatus);
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add(Toggle(ScreenText.L("Show what CK3 gave me, before the battle"),
            () => _settings.ConfirmBeforeStaging,
            value => _settings.ConfirmBeforeStaging = value));
        menu.Items.Add(Toggle(ScreenText.L("Show what I will write back, after the battle"),
            () => _settings.ConfirmBeforeWriting,
            value => _settings.ConfirmBeforeWriting = value));
        menu.Items.Add(new ToolStripSeparator());

        // Unlike the other toggles, this one also ticks, so the button appears or hides at once.
        menu.Items.Add(Toggle(ScreenText.L("Keep the button on screen"),
            () => _settings.AlwaysShowButton,
            value =>
            {
                _settings.AlwaysShowButton = value;
                Tick();
            }));
        menu.Items.Add(new ToolStripSeparator());

        _removeLoadingScreen = new ToolStripMenuItem(ScreenText.L("Remove the loading screen"), null, (_, _) => RemoveLoadingScreen()) { Enabled = false };
        menu.Items.Add(_removeLoadingScreen);
        // Enabled is worked out each time the menu opens, because whether a cover can be taken
        // down changes between openings.
        menu.Opening += (_, _) => _removeLoadingScreen.Enabled = CoversOnScreen.CanTakeDown;

        _thaw = new ToolStripMenuItem(ScreenText.L("Un-freeze CK3"), null, (_, _) => ThawCk3()) { Enabled = false };
        menu.Items.Add(_thaw);
        _thawBannerlord = new ToolStripMenuItem(ScreenText.L("Un-freeze Bannerlord"), null, (_, _) => SetBannerlordHold(false)) { Enabled = false };
        menu.Items.Add(_thawBannerlord);

        menu.Items.Add(new ToolStripMenuItem(ScreenText.L("Open the log"), null, (_, _) => OpenLog()));
        menu.Items.Add(new ToolStripMenuItem(ScreenText.L("Quit"), null, (_, _) => Quit()));
        return menu;
    }

    /// <summary>
    /// Asks to take down every cover on screen and logs one of three results. If heldBy is set, the
    /// cover stays for that reason and wins over the list. An empty list means none was up.
    /// </summary>
    private void RemoveLoadingScreen()
    {
        IReadOnlyList<string> taken = CoversOnScreen.TakeDown(out string heldBy);
        HostLog.Debug(heldBy != null
            ? $"LOADING SCREEN: not taken down from the tray menu at {DateTime.Now:HH:mm:ss.fff}: it stays while {heldBy}."
            : taken.Count == 0
                ? $"LOADING SCREEN: the tray menu found none up to take down at {DateTime.Now:HH:mm:ss.fff}."
                : $"LOADING SCREEN: taken down from the tray menu at {DateTime.Now:HH:mm:ss.fff}: {string.Join("; ", taken)}.");
        Tick();
    }

    /// <summary>
    /// Checked is set in the initializer before the handler is attached, so building the menu
    /// writes nothing. Each click after that writes the new value, saves the settings and logs the
    /// change.
    /// </summary>
    private ToolStripMenuItem Toggle(string text, Func<bool> read, Action<bool> write)
    {
        ToolStripMenuItem item = new ToolStripMenuItem(text) { CheckOnClick = true, Checked = read() };
        item.CheckedChanged += (_, _) =>
        {
            write(item.Checked);
            _settings.Save();
            HostLog.Message($"Setting changed — {text}: {(item.Checked ? ScreenText.A("on") : ScreenText.A("off"))}");
        };
        return item;
    }

    /// <summary>
    /// The host flag is set first, so the "switched on" line is itself recorded. The Bannerlord
    /// side is then switched through the exchange directory, where a null result means success.
    /// </summary>
    internal void SetDebugLog(bool on)
    {
        HostLog.DebugEnabled = on;
        if (on)
        {
            HostLog.Debug("Debug log switched on.");
        }
        string failed = DebugLogSwitch.Set(ApplyService.ExchangeDirectory, on);
        if (failed != null)
        {
            HostLog.Message($"Bannerlord's debug log could not be switched {(on ? ScreenText.A("on") : ScreenText.A("off"))}: {failed}");
        }
    }

    /// <summary>
    /// Same pattern as the debug log: a non-null result is the reason for the failure, and it is
    /// logged.
    /// </summary>
    internal void SetIntroCameraDebug(bool on)
    {
        string failed = IntroCameraDebugSwitch.Set(ApplyService.ExchangeDirectory, on);
        if (failed != null)
        {
            HostLog.Message($"The intro camera debug could not be switched {(on ? ScreenText.A("on") : ScreenText.A("off"))}: {failed}");
        }
    }

    private static void OpenLog()
    {
        try
        {
            string path = HostLog.ShownPath;
            // When the log file is missing, a line is written first, before the path is handed to
            // the shell.
            if (!File.Exists(path))
            {
                HostLog.Text("Log opened.");
            }
            // Shell execute opens the path with its associated program. The returned Process is
            // disposed at once because nothing waits on it.
            ProcessStartInfo start = new ProcessStartInfo(path) { UseShellExecute = true };
            using (Process.Start(start))
            {
            }
        }
        catch (Exception e)
        {
            // Failures are logged and go no further, so a bad log path cannot break the menu.
            HostLog.Write(e, "while opening the log");
        }
    }

    /// <summary>
    /// Refuses to quit while realm banners or any add-on are being built. Otherwise it stops
    /// polling and the editor cover watch, hides the tray icon and ends the message loop.
    /// </summary>
    private void Quit()
    {
        lock (_realmBannerOperationGate)
        {
            if (_generatingRealmBanners)
            {
                ReportText("Wait for the realm banners to be made before quitting JalleDex.");
                return;
            }
            if (_buildingShogunsBlade || _buildingShogunateEdition || _buildingKingsArms || PreparingCulturePacks || _preparingVlandianLances || _preparingRbmCulturePacks)
            {
                ReportText("Finish building the add-on before quitting JalleDex.");
                return;
            }
        }
        HostLog.Text("JalleDex closed.");
        _poll.Stop();
        StopWatchingEditorCover();
        // Hiding the icon first keeps it from lingering in the notification area after exit.
        _tray.Visible = false;
        ExitThread();
    }

    /// <summary>
    /// Loads the icon at the system small-icon size. If the file is missing, or loading it throws
    /// an IO or argument error, a drawn icon is used instead. Other exceptions pass through.
    /// </summary>
    private static Icon MakeIcon()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "assets", "jalledex.ico");
            if (File.Exists(path))
            {
                return new Icon(path, SystemInformation.SmallIconSize);
            }
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            HostLog.Debug($"loading the application icon: {e}");
        }
        return DrawIcon();
    }

    /// <summary>
    /// Draws a 32×32 dark disc with a gold rim and two crossed pale lines.
    /// </summary>
    private static Icon DrawIcon()
    {
        using Bitmap bitmap = new Bitmap(32, 32);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(28, 30, 36)))
        using (Pen rim = new Pen(Color.FromArgb(198, 160, 84), 3f))
        using (Pen blades = new Pen(Color.FromArgb(232, 226, 212), 2.5f))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A transparent background lets the corners outside the circle show through.
            graphics.Clear(Color.Transparent);
            // The 27-pixel circle, offset by 2, ends at 29 and leaves room inside the 32-pixel
            // bitmap for the 3-pixel rim pen.
            graphics.FillEllipse(fill, 2, 2, 27, 27);
            graphics.DrawEllipse(rim, 2, 2, 27, 27);
            graphics.DrawLine(blades, 10, 21, 21, 10);
            graphics.DrawLine(blades, 10, 10, 21, 21);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// Releases the host lease, waiting up to 30 seconds, and disposes the timer, tray, button and
    /// both watchers. Then it tries to thaw each frozen game within 3 seconds. A failed thaw is
    /// told to the player and logged with the pid and the last status in hex.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseHostLease(TimeSpan.FromSeconds(30));
            _poll.Dispose();
            _tray.Dispose();
            _button.Dispose();
            _watcher.Dispose();
            _battles.Dispose();
            if (_freeze != null && _freeze.ThawWithin(TimeSpan.FromSeconds(3)) == ThawOutcome.Failed)
            {
                HostLog.Message($"JalleDex closed with CK3 still frozen. Close CK3 from Task Manager and start it again.");
                HostLog.Debug($"SHUTTING DOWN WITH CK3 STILL SUSPENDED (pid {_freeze.Pid}, " + $"status 0x{_freeze.LastStatus:X8}).");
            }
            _freeze?.Dispose();
            GameFreeze bannerlordFreeze;
            // The Bannerlord freeze is read under its gate, but the thaw runs outside the lock so
            // the 3-second wait does not hold the gate.
            lock (_bannerlordFreezeGate)
            {
                bannerlordFreeze = _bannerlordFreeze;
            }
            if (bannerlordFreeze != null && bannerlordFreeze.ThawWithin(TimeSpan.FromSeconds(3)) == ThawOutcome.Failed)
            {
                HostLog.Message($"JalleDex closed with Bannerlord still frozen. Close Bannerlord from Task Manager and start it again.");
                HostLog.Debug($"SHUTTING DOWN WITH BANNERLORD STILL SUSPENDED (pid {bannerlordFreeze.Pid}, status 0x{bannerlordFreeze.LastStatus:X8}).");
            }
            bannerlordFreeze?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Collects every fate's handle and its DownedByHandle, drops the nulls and duplicates, and
    /// maps each handle the reader can find to its address. For example, fates (5, downed by 7) and
    /// (7, none) ask for 5 and 7 once each. Any handle without an address is left out.
    /// </summary>
    private static Dictionary<int, long> CharacterAddresses(Ck3Session session, ApplyOutcome outcome)
    {
        Dictionary<int, long> addresses = new Dictionary<int, long>();
        foreach (int handle in outcome.Fates.SelectMany(f => new int?[] { f.Handle, f.DownedByHandle }).OfType<int>().Distinct())
        {
            if (session.Reader.AddressOfCharacter(handle) is long address)
            {
                addresses[handle] = address;
            }
        }
        return addresses;
    }

    internal bool BuildingCultureFlavour => _buildingCultureFlavour;

    /// <summary>
    /// True while late cultures or Culture Pack Flavour are being built, or culture packs are being
    /// removed.
    /// </summary>
    internal bool PreparingCulturePacks => BuildingLateCultures || BuildingCultureFlavour || _removingCulturePacks;

    internal string CultureFlavourMessage => _cultureFlavourMessage;

    internal bool CultureFlavourFailed => _cultureFlavourFailed;

    /// <summary>
    /// Read with Volatile because the background work writes it.
    /// </summary>
    internal double CultureFlavourProgress => Volatile.Read(ref _cultureFlavourProgress);

    /// <summary>
    /// Turns a step and the fraction within it into overall progress. Step 1 of 4 at half done
    /// gives (1 + 0.5) / 4 = 0.375. Zero steps divide by 1, and the fraction and result are both
    /// clamped to 0–1.
    /// </summary>
    private void CultureFlavourAt(int step, int steps, double fraction)
    {
        Volatile.Write(ref _cultureFlavourProgress, Math.Clamp((step + Math.Clamp(fraction, 0d, 1d)) / Math.Max(1, steps), 0d, 1d));
    }

    /// <summary>
    /// Returns the cached state only if it belongs to the current Bannerlord folder, and null
    /// otherwise. If there is none, or it is over 15 seconds old, and no check or build is running,
    /// a background check starts with the revision and language as they stand now. Space is
    /// measured only when it has not been measured for this folder yet.
    /// </summary>
    internal CultureFlavourState CultureFlavourNow()
    {
        string root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (root == null)
        {
            return null;
        }
        CultureFlavourState cached = _cultureFlavourState;
        CultureFlavourState state = cached != null && string.Equals(cached.Root, root, StringComparison.OrdinalIgnoreCase) ? cached : null;
        if (!_checkingCultureFlavour && !_buildingCultureFlavour)
        {
            if (state == null || DateTime.UtcNow - _cultureFlavourChecked > TimeSpan.FromSeconds(15))
            {
                _checkingCultureFlavour = true;
                int revision = _cultureFlavourRevision;
                var language = ScreenText.Language;
                bool sizeIt = !string.Equals(_cultureFlavourSpaceRoot, root, StringComparison.OrdinalIgnoreCase);
                Task.Run(() => CheckCultureFlavour(root, revision, language, sizeIt));
            }
        }
        return state;
    }

    /// <summary>
    /// Reads the dictionary reference once, so a swap by the background check cannot happen between
    /// the null test and the lookup. Null means it has not been measured or the id is unknown.
    /// </summary>
    internal (long, long)? CultureFlavourSpace(string id)
    {
        IReadOnlyDictionary<string, (long, long)> space = _cultureFlavourSpace;
        if (space == null || !space.TryGetValue(id, out (long, long) found))
        {
            return null;
        }
        return found;
    }

    internal void BuildCultureFlavourFromWindow(bool full = false)
    {
        WorkOnCultureFlavour(ScreenText.L("Preparing Culture Pack Flavour…"), root => PrepareCultureFlavours(root, full));
    }

    /// <summary>
    /// Progress from the install is mapped onto a single step, and the percentage shown is updated
    /// with it. The work returns the text to show and its English form for the log.
    /// </summary>
    internal void InstallCultureFlavourSourcesFromWindow(IReadOnlyList<string> downloads)
    {
        WorkOnCultureFlavour(ScreenText.F($"Installing from your downloads: {0d:P0}…"), root =>
        {
            StraightProgress<double> progress = new StraightProgress<double>(fraction =>
            {
                CultureFlavourAt(0, 1, fraction);
                _cultureFlavourMessage = ScreenText.F($"Installing from your downloads: {fraction:P0}…");
            });
            (IReadOnlyList<string> installed, IReadOnlyList<string> leftOut) =
                ModuleDownloadInstall.InstallFlavourSources(root, downloads, progress, default(CancellationToken));
            HostLog.Debug("Culture Pack Flavour: " + string.Join(", ", installed) + " installed from " + string.Join(", ", downloads.Select(Path.GetFileName))
                + (leftOut.Count == 0 ? "." : "; left out, as they hold none of the mods: " + string.Join(", ", leftOut) + "."));
            string names = string.Join(", ", installed);
            string english;
            if (leftOut.Count != 0)
            {
                return (ScreenText.F($"{names} installed. Left out, holding none of the mods the packs are made from: {string.Join(", ", leftOut)}. Prepare Culture Pack Flavour next.", out english), english);
            }
            return (ScreenText.F($"{names} installed. Prepare Culture Pack Flavour next.", out english), english);
        });
    }

    /// <summary>
    /// Shared runner for Culture Pack Flavour work. Checking the state and setting the busy flag
    /// under one lock keeps two callers from both starting. A second call while building returns
    /// with no message. Otherwise the refusals come in this order: another operation, Bannerlord
    /// running, no folder chosen.
    /// </summary>
    private void WorkOnCultureFlavour(string starting, Func<string, (string, string)> work)
    {
        string root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        string refusal = null;
        string refusalEnglish = null;
        lock (_realmBannerOperationGate)
        {
            if (_buildingCultureFlavour)
            {
                return;
            }
            if (_generatingRealmBanners || EquipmentPreparationActive || _startingBannerlord || _working)
            {
                refusal = ScreenText.L("Finish the current operation before preparing Culture Pack Flavour.", out refusalEnglish);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                refusal = ScreenText.L("Close Bannerlord before preparing Culture Pack Flavour.", out refusalEnglish);
            }
            else if (root == null)
            {
                refusal = ScreenText.L("Choose Bannerlord's folder first.", out refusalEnglish);
            }
            else
            {
                _buildingCultureFlavour = true;
                _cultureFlavourFailed = false;
                Volatile.Write(ref _cultureFlavourProgress, 0d);
                _cultureFlavourMessage = starting;
                // The revision changes here, and it is the one CultureFlavourNow hands to each
                // check.
                _cultureFlavourRevision++;
            }
        }
        if (refusal != null)
        {
            // When no English form came back, the shown text is logged as it is.
            Report(refusal, refusalEnglish ?? refusal);
            return;
        }
        // Ticks before the work starts, so the busy state is on screen at once.
        OnUi(() => Tick());
        Task.Run(() =>
        {
            try
            {
                (string shown, string english) = work(root);
                _cultureFlavourMessage = shown;
                HostLog.Localized(shown, english);
            }
            catch (Exception e)
            {
                // A CultureFlavourProblem already carries its text for the screen. Other errors
                // are described in the current language, while the log gets the English exception
                // message.
                string said = e is CultureFlavourProblem problem ? problem.Shown : FlavourBuildException.Said(e, ScreenText.Language);
                _cultureFlavourFailed = true;
                _cultureFlavourMessage = ScreenText.F($"Culture Pack Flavour could not be prepared: {said}");
                HostLog.Debug($"Culture Pack Flavour: {e}");
                HostLog.Localized(_cultureFlavourMessage, "Culture Pack Flavour could not be prepared: " + e.Message);
            }
            finally
            {
                // Back on the UI thread, the cached state and the measured folder are dropped, so
                // the next CultureFlavourNow checks again and measures again. The busy flag is
                // cleared under the lock, and a culture pack recheck follows.
                OnUi(() =>
                {
                    _cultureFlavourState = null;
                    _cultureFlavourSpaceRoot = null;
                    lock (_realmBannerOperationGate)
                    {
                        _buildingCultureFlavour = false;
                    }
                    CulturePacksWorkedOn("Culture Pack Flavour's work ended");
                    Tick();
                });
            }
        });
    }

    private bool CulturePacksBusy => PreparingCulturePacks || _preparingRbmCulturePacks || _startingBannerlord || _working || _generatingRealmBanners;

    /// <summary>
    /// Returns empty when no folder is known or packs are being prepared. A new folder forces a
    /// recheck, and otherwise a recheck that was put off runs once nothing is busy. The list comes
    /// from the cached look only when it matches this folder, so it stays empty until a look
    /// arrives.
    /// </summary>
    internal IReadOnlyList<string> CulturePacksToPrepareNow()
    {
        string root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (root == null)
        {
            return Array.Empty<string>();
        }
        if (PreparingCulturePacks || _preparingRbmCulturePacks)
        {
            return Array.Empty<string>();
        }
        bool newRoot = !string.Equals(root, _culturePacksRoot, StringComparison.OrdinalIgnoreCase);
        _culturePacksRoot = root;
        if (newRoot)
        {
            RecheckCulturePacks("HOME has Bannerlord's folder");
        }
        else if (_culturePacksWaiting && !CulturePacksBusy)
        {
            RecheckCulturePacks(_culturePacksWhy);
        }
        CulturePacksLook cached = _culturePacksLook;
        CulturePacksLook look = cached != null && string.Equals(cached.Root, root, StringComparison.OrdinalIgnoreCase) ? cached : null;
        if (look != null)
        {
            return CulturePacksToPrepare.Of(_settings.LateCulturesEnabled, look.Late, look.LateShaders, _settings.CultureFlavourEnabled, look.Flavour, look.FlavourShaders);
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Bumps the revision and drops the cached look before rechecking, so a stale look is never
    /// returned after packs change.
    /// </summary>
    private void CulturePacksWorkedOn(string why)
    {
        Interlocked.Increment(ref _culturePacksRevision);
        _culturePacksLook = null;
        RecheckCulturePacks(why);
    }

    /// <summary>
    /// When something is busy, it only remembers the reason and marks the recheck as waiting, for
    /// CulturePacksToPrepareNow to retry later. Otherwise it raises the asked flag and starts a
    /// worker, unless one is already running.
    /// </summary>
    private void RecheckCulturePacks(string why)
    {
        _culturePacksWhy = why;
        if (CulturePacksBusy)
        {
            _culturePacksWaiting = true;
            return;
        }
        _culturePacksWaiting = false;
        Volatile.Write(ref _culturePacksAsked, 1);
        // Only the caller that moves running from 0 to 1 starts a worker. Later callers rely on
        // the asked flag they just set.
        if (Interlocked.CompareExchange(ref _culturePacksRunning, 1, 0) != 0)
        {
            return;
        }
        Task.Run(() =>
        {
            do
            {
                try
                {
                    // Exchange clears the flag as it reads it. If a second request arrives during
                    // a look, the flag is 1 again and the loop looks once more.
                    while (Interlocked.Exchange(ref _culturePacksAsked, 0) == 1)
                    {
                        // Reads the reason as it stands, so the latest one is used.
                        LookAtCulturePacks(_culturePacksWhy);
                    }
                }
                catch (Exception e)
                {
                    HostLog.Debug($"HOME could not look at the culture packs: {e}");
                }
                finally
                {
                    // Running is cleared even when a look throws.
                    Interlocked.Exchange(ref _culturePacksRunning, 0);
                }
            }
            while (Volatile.Read(ref _culturePacksAsked) == 1 && Interlocked.CompareExchange(ref _culturePacksRunning, 1, 0) == 0);
        });
    }
}
