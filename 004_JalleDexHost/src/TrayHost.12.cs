using System.Diagnostics;
using System.IO;
using System.Xml;
using JalleDex.Core;
using JalleDex.Core.Editor;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.LateCultures;
using JalleDex.Orchestration.ShogunsBlade;
using File = System.IO.File;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>The build's message field: the line while it runs, and the message behind the
    /// error once it could not finish; null when the field has nothing to show.</summary>
    private string? _lateCulturesBuildMessage;

    /// <summary>
    /// Looks at the late culture packs and the culture flavour packs under the Bannerlord folder,
    /// with their shaders, and hands the result to the UI thread. A look while the packs are being
    /// worked on is only marked as waiting; a look that comes back after the revision moved is dropped.
    /// </summary>
    private void LookAtCulturePacks(string why)
    {
        CulturePacksLook looked;
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (root == null)
            return;
        // The revision is read before the look so a look that began before the packs were worked
        // on can be recognised on the UI thread and dropped, rather than overwriting a newer look.
        int revision = Volatile.Read(ref _culturePacksRevision);
        lock (_realmBannerFilesGate)
        {
            // While the packs are being worked on the files may be half written, so the look is
            // only marked as waiting and nothing is read.
            if (CulturePacksBusy)
            {
                _culturePacksWaiting = true;
                return;
            }
            var late = LateCulturesInstall.Status(root, false, null);
            // Shaders are only checked for ready packs; a pack that is not ready always shows its
            // shaders as not prepared.
            bool late_shaders = late.Ready && LateCulturesShaders.Prepared(JalleDexPaths.DataRoot, root, late.SourceModules, null);
            Dictionary<string, FlavourPackStatus> flavour = BannerlordModuleFolder.CultureFlavourAddOns.ToDictionary(
                id => id,
                id => FlavourPackInstall.Status(root, id, null),
                StringComparer.OrdinalIgnoreCase);
            // Only ready flavour packs are checked for shaders, and ids compare
            // case-insensitively, as the dictionary does.
            HashSet<string> flavour_shaders = flavour
                .Where(pack => pack.Value.Ready)
                .Select(pack => pack.Key)
                .Where(id => FlavourShaders.Prepared(JalleDexPaths.DataRoot, root, id, null))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            looked = new CulturePacksLook(root, late, late_shaders, flavour, flavour_shaders);
        }
        // The log line is built outside the lock so the gate is held only while the files are
        // read.
        HostLog.Debug("CULTURE PACKS looked at as " + why + ": late culture packs "
            + (looked.Late.Ready ? "ready" : "not ready")
            + (looked.Late.Ready && !looked.LateShaders ? ", shaders not prepared" : string.Empty) + "; "
            + string.Join("; ", looked.Flavour.Select(pack =>
                $"{BannerlordModuleFolder.DisplayName(pack.Key)} {pack.Value.State}"
                + (pack.Value.Ready && !looked.FlavourShaders.Contains(pack.Key) ? ", shaders not prepared" : string.Empty)))
            + ".");
        OnUi(() =>
        {
            // This runs later on the UI thread; a revision that moved meanwhile means this look is
            // stale.
            if (revision != _culturePacksRevision)
                return;
            _culturePacksLook = looked;
            Tick();
        });
    }

    /// <summary>The editor's module folder under the Bannerlord folder; null while that folder is unknown.</summary>
    private string? EditorFolder(EditorBook book)
    {
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (root != null)
            return EditorModule.Folder(root, book);
        return null;
    }

    /// <summary>Whether the editor is installed, whether its custom pack exists and whether it is
    /// chosen — read again at most every three seconds.</summary>
    private (bool Installed, bool CustomExists, bool CustomChosen, DateTime Checked) EditorCheck(EditorBook book)
    {
        (bool Installed, bool CustomExists, bool CustomChosen, DateTime Checked) check;
        // A cached check is reused for three seconds: read at 10:00:00, it serves calls until
        // 10:00:03 and the first call after that reads the folder again.
        if (!_editorChecks.TryGetValue(book, out check) || DateTime.UtcNow - check.Checked > TimeSpan.FromSeconds(3))
        {
            string? folder = EditorFolder(book);
            bool installed = folder != null && EditorModule.IsInstalled(book, folder);
            // The null-forgiving uses are sound because installed is false whenever folder is
            // null.
            check = (installed,
                installed && EditorModule.CustomExists(folder!),
                installed && EditorModule.UsesCustom(folder!),
                DateTime.UtcNow);
            _editorChecks[book] = check;
        }
        return check;
    }

    /// <summary>
    /// The three answers below share one cached check, so they always agree with each other.
    /// </summary>
    internal bool EditorInstalled(EditorBook book) => EditorCheck(book).Installed;

    internal bool CustomPackExists(EditorBook book) => EditorCheck(book).CustomExists;

    internal bool CustomPackChosen(EditorBook book) => EditorCheck(book).CustomChosen;

    /// <summary>Chooses the custom or the official culture pack for an installed editor.</summary>
    internal void ChooseCulturePackFromWindow(EditorBook book, bool custom)
    {
        string? folder = EditorFolder(book);
        if (folder == null || !EditorModule.IsInstalled(book, folder))
            return;
        try
        {
            EditorModule.ChoosePack(folder, custom);
            // Dropping the cached check makes the next read show the new choice at once instead of
            // up to three seconds later.
            _editorChecks.Remove(book);
            HostLog.Debug("Culture pack: " + (custom ? "Custom" : book.AppliesTo + " Official") + ". It takes the field from the next battle.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            HostLog.Debug($"Choosing the culture pack: {exception}");
            ReportMessage($"The culture pack could not be changed: {exception.Message}");
        }
    }

    /// <summary>
    /// Returns 0 while the Bannerlord folder is unknown; it does not check that the editor is
    /// installed.
    /// </summary>
    internal int AppliedCustomTroops(EditorBook book)
    {
        string? folder = EditorFolder(book);
        if (folder == null)
            return 0;
        return EditorModule.AppliedTroops(folder);
    }

    /// <summary>Installs an editor's module into the Bannerlord folder, once Bannerlord is closed
    /// and the edition it belongs to is built.</summary>
    internal void InstallEditorFromWindow(EditorBook book)
    {
        string? folder = EditorFolder(book);
        if (folder == null)
        {
            ReportText("Choose Bannerlord's folder first.");
            return;
        }
        string name = book.DisplayName;
        // The module files are not written while Bannerlord runs.
        if (_watcher.State.BannerlordUp.Running)
        {
            ReportMessage($"Close Bannerlord before installing the {name}.");
            return;
        }
        if (book == EditorBook.ShogunsBlade && ShogunsBladeNow().Built != ShogunsBladeBuilt.UpToDate)
        {
            ReportMessage($"Build {ShogunsBladeName} before installing the {name}.");
            return;
        }
        if (book == EditorBook.Shogunate && ShogunateEditionBuiltNow() != ShogunateEditionBuilt.UpToDate)
        {
            ReportMessage($"Prepare the Sengoku culture packs before installing the {name}.");
            return;
        }
        try
        {
            // The other editors are brought up to date, and the cached check dropped, only after
            // the install succeeded.
            EditorModule.Install(book, folder);
            KeepEditorsCurrent();
            _editorChecks.Remove(book);
            HostLog.Message($"The {name} is installed.");
            HostLog.Debug(name + ": module written to " + folder + ".");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            HostLog.Debug($"Installing the {name}: {exception}");
            ReportMessage($"The {name} could not be installed: {exception.Message}");
        }
        // The UI is refreshed whether or not the install failed.
        OnUi(() => Tick());
    }

    /// <summary>Asks for an editor to open: writes the open request and the cover's signal, then
    /// raises the running Bannerlord or starts it.</summary>
    internal void OpenEditorFromWindow(EditorBook book)
    {
        string name = book.DisplayName;
        if (!EditorInstalled(book))
        {
            ReportMessage($"Install the {name} in its Prologue first.");
            return;
        }
        // The request is not written at all while a battle operation is active.
        if (BattleOperationActive)
        {
            ReportMessage($"Finish the current battle to open the {name}.");
            return;
        }
        if (book == EditorBook.ShogunsBlade && !_settings.ShogunsBladeEnabled)
        {
            ReportMessage($"Enable {ShogunsBladeName} on OPTIONS first: its editor loads with it.");
            return;
        }
        if (book == EditorBook.Shogunate)
        {
            var switched_in = GameStarter.AddOnsSwitchedIn(_settings,
                _locations.Known(InstalledGame.Bannerlord)?.Root,
                _locations.Known(InstalledGame.Ck3)?.Executable);
            // The editor needs the Shogunate add-on actually switched in, not just built.
            if (!switched_in.Contains("ShogunsBladeShogunate", StringComparer.OrdinalIgnoreCase))
            {
                ReportMessage($"The {name} opens with {ShogunateEditionName} in use: {ShogunsBladeName} on, Use Sengoku culture packs on in Battle Settings, and Shogunate in CK3's playset.");
                return;
            }
            if (!AddOnReadyForStaging("ShogunsBladeShogunate", null))
            {
                ReportMessage($"The {name} opens once {ShogunateEditionName} is ready: prepare the Sengoku culture packs and their shaders on ShōgunsBlade's Prologue.");
                return;
            }
        }
        try
        {
            // The open request and the cover signal are written before the game is raised or
            // started, so the game finds them when it looks. If writing fails, the game is neither
            // raised nor started.
            EditorModule.WriteOpenRequest(book, ApplyService.ExchangeDirectory, DateTime.UtcNow);
            EditorCoverSignal.Ask(ApplyService.ExchangeDirectory, book.ModuleId, EditorCoverWay.Open, DateTime.UtcNow);
            // Ticking at once puts the cover up now instead of waiting for the next 100 ms poll.
            EditorCoverTick();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            HostLog.Debug($"Asking for the {name}: {exception}");
            ReportMessage($"The {name} could not be asked for: {exception.Message}");
            return;
        }
        GamePresence bannerlord = _watcher.State.BannerlordUp;
        if (bannerlord.Running)
        {
            // A held Bannerlord is released before it is raised.
            if (BannerlordHeld)
                SetBannerlordHold(false);
            NativeWindows.Raise(bannerlord.Handle);
            return;
        }
        StartGameFromWindow(InstalledGame.Bannerlord, true);
    }

    /// <summary>The add-ons switched in, and with a known Bannerlord folder the editors' modules they use.</summary>
    private IEnumerable<string> AddOnsABattleMayUse()
    {
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        IReadOnlyList<string> switched_in = GameStarter.AddOnsSwitchedIn(_settings, root, _locations.Known(InstalledGame.Ck3)?.Executable);
        // Without a known folder the editors' modules cannot be found, so only the switched-in
        // add-ons are given.
        if (root != null)
            return switched_in.Concat(EditorModule.InUse(root, switched_in));
        return switched_in;
    }

    /// <summary>True when the editor is installed, the add-on it stands on is ready, and the running
    /// game's modules leave none of its needs missing.</summary>
    private bool CustomTroopsReadyFor(EditorBook book, BannerlordReady? signal, Func<string, bool>? readyOf = null, bool itemsKnown = false)
    {
        string? folder = EditorFolder(book);
        if (folder == null || !EditorModule.IsInstalled(book, folder))
            return false;
        string? stands_on = book.StandsOn;
        if (stands_on != null)
        {
            // Without readyOf, readiness comes from AddOnReadyForStaging.
            if (!(readyOf ?? (id => AddOnReadyForStaging(id, null)))(stands_on))
                return false;
        }
        // When the needs cannot be checked (items known already, no signal, or an empty module
        // list), the editor counts as ready rather than blocking.
        return itemsKnown || signal is null || signal.Modules.Count == 0
            || EditorModule.MissingNeeds(folder, signal.Modules).Count == 0;
    }

    /// <summary>Which of the editor's custom troops the running Bannerlord cannot field; null when
    /// that cannot be worked out.</summary>
    private EditorSittingOut? EditorSittingOutIn(EditorBook book, BannerlordReady? signal, ProcessInstanceIdentity running)
    {
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        // A signal from another game instance describes other modules, so it gives no answer.
        if (root == null || signal is null || !signal.IsFrom(running) || signal.Modules.Count == 0)
            return null;
        try
        {
            // The Steam library folders are looked up once and kept; later calls reuse them
            // without looking again.
            if (_steamLibraries == null)
                _steamLibraries = SteamLibraries.Folders(GameLocations.SteamRoots());
            return EditorFielding.SittingOut(root, _steamLibraries, book, signal.Modules);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or XmlException or InvalidDataException)
        {
            HostLog.Debug(book.DisplayName + ": which custom troops this Bannerlord can field could not be worked out: " + exception.Message);
            return null;
        }
    }

    private NotReadyBecause WhyCustomTroopsWait(EditorBook book, BannerlordReady? signal)
    {
        string? folder = EditorFolder(book);
        // Missing needs are only reported for an installed editor with a non-empty module list;
        // every other case gets the usual reason.
        if (folder != null && EditorModule.IsInstalled(book, folder) && signal is not null)
        {
            IReadOnlyList<string>? modules = signal.Modules;
            if (modules != null && modules.Count > 0)
            {
                IReadOnlyList<string>? missing = EditorModule.MissingNeeds(folder, signal.Modules);
                if (missing != null && missing.Count > 0)
                    return new NotReadyBecause(AddOnNotReady.MissingNeeds, missing);
            }
        }
        return NotReadyBecause.Usual(book.ModuleId);
    }

    private void KeepEditorsCurrent()
    {
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (root == null)
            return;
        foreach (string line in GameStarter.KeepEditorsCurrent(root, _locations.Known(InstalledGame.Ck3)?.Root))
            HostLog.Debug(line);
    }

    /// <summary>Clears any old cover signal and polls for a new one ten times a second.</summary>
    private void WatchEditorCover()
    {
        // Clearing first keeps a signal left from an earlier run from putting the cover up on the
        // first tick.
        EditorCoverSignal.Clear(ApplyService.ExchangeDirectory);
        // 100 ms between ticks, so two absent reads take the cover down after about 0.2 s.
        _editorCoverPoll = new System.Windows.Forms.Timer { Interval = 100 };
        _editorCoverPoll.Tick += (_, _) => EditorCoverTick();
        _editorCoverPoll.Start();
    }

    private void StopWatchingEditorCover()
    {
        _editorCoverPoll?.Stop();
        CloseEditorCover();
    }

    /// <summary>
    /// Puts the loading cover up for the editor the signal asks for, takes it down once the signal
    /// has been gone for two ticks or nobody is left to end it, and marks the signal as covered.
    /// </summary>
    private void EditorCoverTick()
    {
        string directory = ApplyService.ExchangeDirectory;
        EditorCoverRequest? wanted = EditorCoverSignal.Read(directory);
        if (wanted is null)
        {
            if (_editorCover != null)
            {
                // One missed read does not take the cover down; the signal has to be gone on two
                // ticks in a row.
                _editorCoverAbsent++;
                if (_editorCoverAbsent >= 2)
                    CloseEditorCover();
            }
            return;
        }
        _editorCoverAbsent = 0;
        bool running = _watcher.State.BannerlordUp.Running;
        EditorBook? book = EditorBook.ForModule(wanted.ModuleId);
        bool changed = _editorCovering is null
            || _editorCovering.ModuleId != wanted.ModuleId
            || _editorCovering.Way != wanted.Way;
        // A new module or way starts a new request, so what was known about Bannerlord is taken
        // afresh from this tick.
        if (changed)
        {
            _editorCoverUpWhenAsked = running;
            _editorCoverSawBannerlord = running;
        }
        // Once Bannerlord has been seen running for this request, that stays true even after it
        // closes.
        _editorCoverSawBannerlord |= running;
        // A module id with no editor cannot be opened by anyone, so it is treated as abandoned.
        if (book is null || EditorCoverSignal.Abandoned(wanted, DateTime.UtcNow, running, _editorCoverSawBannerlord,
                EditorModule.OpenRequestWaiting(book, directory), _editorCoverUpWhenAsked))
        {
            HostLog.Debug($"EDITOR COVER: {wanted.ModuleId}, {wanted.Way}: nobody is coming to end it; taking it down.");
            // The signal is cleared as well as the cover, or the next tick would read it and put
            // the cover up again.
            EditorCoverSignal.Clear(directory);
            CloseEditorCover();
            return;
        }
        if (changed)
        {
            // A cover for an earlier request is taken down before the new one is shown, so only
            // one is ever up.
            CloseEditorCover();
            LoadingWindow.Look look = book == EditorBook.ShogunsBlade || book == EditorBook.Shogunate
                ? LoadingWindow.Look.Shogun
                : LoadingWindow.Look.Standard;
            string name = book.DisplayName;
            string text = wanted.Way == EditorCoverWay.Open
                ? ScreenText.F($"Opening the {name}...")
                : ScreenText.L("Back to the main menu...");
            HostLog.Debug($"EDITOR COVER: {wanted.ModuleId}, {wanted.Way}: up.");
            _editorCover = LoadingWindow.Show(action => action(), text, look, _settings);
            _editorCovering = wanted;
            CoversOnScreen.WhenTakenDown(_editorCover, () =>
            {
                HostLog.Debug($"EDITOR COVER: {wanted.ModuleId}, {wanted.Way}: taken down from the tray menu.");
                // Clearing the signal here keeps the next tick from raising the cover the player
                // just took down.
                EditorCoverSignal.Clear(directory);
                CloseEditorCover();
            });
        }
        // The covered mark is written only when it is missing, not on every tick.
        if (!EditorCoverSignal.IsCovered(directory))
            EditorCoverSignal.Covered(directory);
    }

    private void CloseEditorCover()
    {
        // The fields are reset before Dispose, so a second call finds nothing to close and the
        // cover is forgotten even if Dispose throws.
        IDisposable? cover = _editorCover;
        _editorCover = null;
        _editorCovering = null;
        _editorCoverAbsent = 0;
        if (cover != null)
        {
            HostLog.Debug("EDITOR COVER: down.");
            cover.Dispose();
        }
    }

    private static void DropEditorCoverAfterFailedStart(InstalledGame game)
    {
        // Only Bannerlord opens editors, so only its failed start leaves a cover signal to drop.
        if (game == InstalledGame.Bannerlord)
            EditorCoverSignal.Clear(ApplyService.ExchangeDirectory);
    }

    /// <summary>True while the late culture packs are being built or installed.</summary>
    internal bool BuildingLateCultures => _buildingLateCultures;

    /// <summary>The build's message field; null when the field has nothing to show.</summary>
    internal string? LateCulturesBuildMessage => _lateCulturesBuildMessage;

    /// <summary>True once the build's last step failed — the window shows the message as the error.</summary>
    internal bool LateCulturesBuildFailed => _lateCulturesBuildFailed;

    /// <summary>The build's progress along its current phase (0–1).</summary>
    internal double LateCulturesProgress => Interlocked.CompareExchange(ref _lateCulturesProgress, 0, 0);

    /// <summary>True when the late culture packs are ready and their shaders prepared.</summary>
    internal bool LateCultureShadersPrepared => _lateCultureShadersPrepared;

    /// <summary>
    /// The late culture packs' status for the settings window — read again at most every three
    /// seconds, or when the Bannerlord folder changed.
    /// </summary>
    internal LateCulturesStatus? LateCulturesNow()
    {
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (root == null)
            return null;
        // The status is read again when the folder changed or three seconds passed since the last
        // read.
        if (_lateCulturesCheckedRoot != root || DateTime.UtcNow - _lateCulturesChecked > TimeSpan.FromSeconds(3))
        {
            var status = LateCulturesInstall.Status(root, false,ScreenText.Language);
            _lateCultureShadersPrepared = status.Ready && LateCulturesShaders.Prepared(JalleDexPaths.DataRoot, root, status.SourceModules);
            _lateCulturesStatus = status;
            // A space that cannot be read leaves it null while the status read just before is
            // still kept.
            try { _lateCulturesSpace = LateCulturesInstall.Space(root); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidOperationException or LateCulturesBuildException)
            {
                _lateCulturesSpace = null;
            }
            _lateCulturesCheckedRoot = root;
            _lateCulturesChecked = DateTime.UtcNow;
        }
        return _lateCulturesStatus;
    }

    /// <summary>The late culture packs' space (<see cref="LateCulturesInstall.Space"/>); null when it
    /// could not be read.</summary>
    internal LateCulturesSpace? LateCulturesSpaceNow()
    {
        LateCulturesNow();
        return _lateCulturesSpace;
    }

    /// <summary>
    /// Builds the late culture packs off the UI thread, unless another operation is under way,
    /// Bannerlord is running or its folder is unknown — those are reported instead.
    /// </summary>
    internal void BuildLateCulturesFromWindow(bool full = false)
    {
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        string? hand;
        string? hand_den = null;
        // The checks and the raising of the flag happen under one lock, so two builds or installs
        // can never both start.
        lock (_realmBannerOperationGate)
        {
            // A build already running is not reported again; the call just returns.
            if (_buildingLateCultures)
                return;
            if (_generatingRealmBanners || EquipmentPreparationActive || _startingBannerlord || _working)
            {
                hand = ScreenText.L("Finish the current operation before preparing the late culture packs.", out hand_den);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                hand = ScreenText.L("Close Bannerlord before preparing the late culture packs.", out hand_den);
            }
            else if (root == null)
            {
                hand = ScreenText.L("Choose Bannerlord's folder first.", out hand_den);
            }
            else
            {
                // The flag is raised before the task starts, so an immediate second call sees it.
                _buildingLateCultures = true;
                _lateCulturesBuildFailed = false;
                Interlocked.Exchange(ref _lateCulturesProgress, 0);
                _lateCulturesBuildMessage = ScreenText.L("Late culture packs — checking XIIIc and Ben's Armory…");
                hand = null;
            }
        }
        if (hand != null)
        {
            // The report is made outside the lock; without a second text the first one is used for
            // both.
            Report(hand, hand_den ?? hand);
            return;
        }
        OnUi(Tick);
        // root cannot be null here: the null case was reported and returned above.
        Task.Run(() => BuildLateCulturesAsync(root!, full));
    }

    /// <summary>
    /// Prepares the late culture packs' shaders for the game at <paramref name="root"/>, feeding
    /// the build's progress field as it goes.
    /// </summary>
    private void PrepareLateCultureShaders(string root)
    {
        int last_mark = -1;
        var run = LateCulturesShaders.Prepare(JalleDexPaths.DataRoot, root,
            progress =>
            {
                // The fraction is clamped to 0–1 before it reaches the field.
                Interlocked.Exchange(ref _lateCulturesProgress, Math.Clamp(progress.Fraction, 0, 1));
                _lateCulturesBuildMessage = progress.Step switch
                {
                    ShaderPreparationStep.Sorting => ScreenText.F($"Shaders — sorting {progress.Done:N0} of {progress.Of:N0}…"),
                    ShaderPreparationStep.Compiling => ScreenText.F($"Shaders — building {progress.Done:N0} of {progress.Of:N0}…"),
                    ShaderPreparationStep.Keeping => ScreenText.L("Shaders — keeping them…"),
                    _ => ScreenText.L("Shaders — reading the packs' materials…"),
                };
                // The UI is refreshed only when the whole percent changes: 0.427 and 0.429 both
                // give 42, so at most 101 refreshes.
                int mark = (int)(progress.Fraction * 100);
                if (mark != last_mark)
                {
                    last_mark = mark;
                    OnUi(() => Tick());
                }
            });
        // The field ends at 1 even when nothing had to be prepared and no progress came.
        Interlocked.Exchange(ref _lateCulturesProgress, 1);
        // A null run means the shaders were prepared already.
        HostLog.Debug(run == null
            ? "SHADERS: the late culture packs' are prepared already."
            : $"SHADERS: {run.Shaders:N0} of the late culture packs' {run.Needed:N0} prepared in {run.Files:N0} files from {run.Compiles:N0} compiles, in {run.Seconds:N0} s" +
              (run.Failed > 0 ? $"; {run.Failed:N0} compiles failed, {run.Lost:N0} shaders left to the game, the first: {run.FirstFailure}" : string.Empty) + ".");
    }

    /// <summary>
    /// Installs Ben's Armory from a download the player brought into the Bannerlord folder, off the
    /// UI thread, under the late culture packs' busy flag.
    /// </summary>
    internal void InstallBensArmoryFromWindow(string download, string name)
    {
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        // The starting text shows 0 as a percentage, so the field reads 0% before any progress
        // arrives.
        if (!CanInstallLateCultureSource(
            root,
            ScreenText.F($"{name} — installing from your download: {0d:P0}…")))
            return;
        Task.Run(() =>
        {
            try
            {
                // The install's progress is fed to the build's field.
                var beginning = new StraightProgress<double>(fraction =>
                {
                    Interlocked.Exchange(ref _lateCulturesProgress, Math.Clamp(fraction, 0, 1));
                    _lateCulturesBuildMessage = ScreenText.F($"{name} — installing from your download: {fraction:P0}…");
                });
                var folder = ModuleDownloadInstall.Install(root!, download, ModuleDownloadInstall.BensArmory(), beginning);
                _lateCulturesBuildMessage = ScreenText.F($"{name} is installed. Prepare the late culture packs next.", out string done);
                HostLog.Localized(_lateCulturesBuildMessage, done);
                HostLog.Debug($"{name} installed from {download} into {folder}.");
            }
            catch (Exception exception)
            {
                // Any failure marks the build failed and puts its message in the field for the
                // window to show as the error.
                _lateCulturesBuildFailed = true;
                _lateCulturesBuildMessage = ScreenText.F($"{name} was not installed: {exception.Message}", out string problem);
                HostLog.Debug($"Installing {name}: {exception}");
                HostLog.Localized(_lateCulturesBuildMessage, problem);
            }
            finally
            {
                // MinValue forces the next LateCulturesNow to read the status again instead of
                // serving the cached one.
                _lateCulturesChecked = DateTime.MinValue;
                // The flag is lowered under the same lock that raised it, whether the install
                // succeeded or failed.
                lock (_realmBannerOperationGate)
                    _buildingLateCultures = false;
                OnUi(() =>
                {
                    // The packs are treated as worked on even after a failed install, since files
                    // may have been written.
                    CulturePacksWorkedOn(name + " was installed");
                    Tick();
                });
            }
        });
    }

    /// <summary>Raises the late culture packs' busy flag for an install, unless another operation is
    /// under way, Bannerlord is running or its folder is unknown — those are reported instead.</summary>
    /// <returns>True once the flag is raised.</returns>
    private bool CanInstallLateCultureSource(string? root, string starting)
    {
        string? hand;
        string? hand_den = null;
        lock (_realmBannerOperationGate)
        {
            // A build or install already running is not reported again; false is returned quietly.
            if (_buildingLateCultures)
                return false;
            if (_generatingRealmBanners || EquipmentPreparationActive || _startingBannerlord || _working)
            {
                hand = ScreenText.L("Finish the current operation before preparing the late culture packs.", out hand_den);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                hand = ScreenText.L("Close Bannerlord before preparing the late culture packs.", out hand_den);
            }
            else if (root == null)
            {
                hand = ScreenText.L("Choose Bannerlord's folder first.", out hand_den);
            }
            else
            {
                _buildingLateCultures = true;
                _lateCulturesBuildFailed = false;
                Interlocked.Exchange(ref _lateCulturesProgress, 0);
                _lateCulturesBuildMessage = starting;
                hand = null;
            }
        }
        if (hand != null)
        {
            Report(hand, hand_den ?? hand);
            return false;
        }
        OnUi(() => Tick());
        return true;
    }
}
