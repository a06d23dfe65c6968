using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Editor;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;
using JalleDex.Orchestration;

namespace JalleDex.Host;

/// <summary>
/// The tray application: watches CK3 and Bannerlord, shows what each is doing, and readies Bannerlord for the fights CK3 hands over.
/// </summary>
internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Runs one archery cleanup step. Any exception it throws is logged at debug level with the
    /// description and then swallowed, so later cleanup steps still run.
    /// </summary>
    private static void FinishArcheryStep(Action action, string description)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Cleanup must never throw out of here, not even through its own log line.
            try
            {
                HostLog.Debug($"ARCHERY cleanup while {description}: {ex}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Readings whose token is not the pending ticket's are ignored, so a stale or foreign return
    /// cannot settle the current podium. Only Acknowledged, Refused and Cancelled end the wait; any
    /// other state is logged and leaves everything pending.
    /// </summary>
    private void OnArcheryReturnChanged(ArcheryReturnReading reading)
    {
        var ticket = _pendingArcheryTicket;
        if (ticket is null || ticket.Token != reading.Token)
            return;

        // Taken into locals first, because the block below clears the pending fields while the
        // messages and the story still need them.
        var story = _pendingArcheryStory;
        var result = _pendingArcheryResult;
        var winner = _pendingArcheryWinnerName ?? "The winner";

        if (reading.State is ArcheryReturnState.Acknowledged or ArcheryReturnState.Refused or ArcheryReturnState.Cancelled)
        {
            _pendingArcheryTicket = null;
            _pendingArcheryStory = null;
            _pendingArcheryResult = null;
            _pendingArcheryWinnerName = null;
        }
        if (reading.State is ArcheryReturnState.Refused or ArcheryReturnState.Cancelled)
        {
            // Only a refused or cancelled return drops the fought archery and its session. An
            // acknowledged one leaves them set.
            _foughtArchery = null;
            _foughtArcherySession = null;
        }

        HostLog.Debug($"ARCHERY RETURN: {reading.Token}: {reading.State}: {reading.Why}; {ArcheryReturn.Diagnostics(reading)}");
        if (reading.State == ArcheryReturnState.Acknowledged)
        {
            HostLog.Message($"CK3 has used the scored archery podium, led by {winner}. CK3 continues its rewards and tournament consequences.");
            Tell(ScreenText.F($"CK3 has used the archery podium, led by {winner}."));
            // The story is only carried on when the result names a winning side. A result without
            // one is logged and told, but adds nothing to the story.
            if (result is not null && DuelResult.WinnerOf(result) is { } side)
                KeepStory(story?.Duelled(result, side, null));
        }
        else if (reading.State is ArcheryReturnState.Refused or ArcheryReturnState.Cancelled)
        {
            if (reading.State == ArcheryReturnState.Refused)
                HostLog.Message($"The archery return was refused: {reading.Why}");
            else
                HostLog.Message($"The archery return was cancelled: {reading.Why}");
            KeepStory(story?.UnfinishedNarrated(StoryText.Interpolated(
                "unfinished.archery.not_acknowledged",
                $"CK3 did not acknowledge the earned archery podium: {reading.Why}"), null));
        }
    }

    private BannerlordForTheFightPlan PlanBannerlordForTheFight(
        BannerlordReady? signal, ProcessInstanceIdentity? running, AddOnDecision addOns, bool byTheBattleAi = false)
    {
        // While the app's own start is under way, the plan is Start (which waits for that start) with no missing modules, and
        // nothing is weighed, so nothing is said about the Battle AI.
        if (_startingBannerlord)
        {
            // The app is already starting Bannerlord; whatever it loads is what this fight waits for.
            HostLog.Debug("BANNERLORD FOR THE FIGHT: Bannerlord is being started from the app; the fight waits for it.");
            return new BannerlordForTheFightPlan(BannerlordForTheFightAction.Start, Array.Empty<string>(), BannerlordKept.LacksNothing, RbmDifference.None);
        }
        // The Battle AI is weighed only where it is what is being set up, so a fight that does not need it never asks after it.
        var rbm = byTheBattleAi ? RbmDiffersFor(signal, running) : RbmDifference.None;
        var plan = BannerlordForTheFight.Plan(
            _watcher.State.BannerlordUp.Running, signal, running,
            addOns.NotLoaded, _starter.WeighedBy(running),
            rbm);
        HostLog.Debug($"BANNERLORD FOR THE FIGHT: {plan.Action}"
            + (plan.Missing.Count > 0 ? "; it did not load " + string.Join(", ", plan.Missing) : string.Empty)
            + (plan.Rbm != RbmDifference.None ? $"; its RBM differs: {plan.Rbm}" : string.Empty)
            + (plan.Kept != BannerlordKept.LacksNothing ? $"; kept as it is: {plan.Kept}" : string.Empty) + ".");
        // The mismatch is only said when there is a sentence for it. A null from Said keeps the
        // log silent.
        if (plan.Kept == BannerlordKept.InAGame)
        {
            // Kept, but said: what is running is not set up for the Battle AI that was chosen.
            var said = BattleAiStops.Said(plan.Rbm);
            if (said is not null)
            {
                HostLog.Message(said);
                HostLog.Message(BattleAiStops.CloseToChangeIt);
            }
        }
        return plan;
    }

    /// <summary>
    /// Whether the running Bannerlord differs from what the chosen Battle AI needs: first from the modules it said it loaded, when that
    /// signal is from this very process, otherwise from how the app's own start weighed it.
    /// </summary>
    private RbmDifference RbmDiffersFor(BannerlordReady? signal, ProcessInstanceIdentity? running)
    {
        var floor = BattleAiStops.StartFor(_settings.BattleAi);
        // An empty module list counts as no word at all (null), not as "RBM not loaded". A signal
        // from another process is ignored, and the weighing falls back to how the app's own start
        // was made.
        bool? said = signal is not null && signal.IsFrom(running) && signal.Modules.Count > 0
            ? signal.Modules.Contains("RBM", StringComparer.OrdinalIgnoreCase)
            : null;
        return BattleAiStops.Differs(floor, said, _starter.RbmMadeFor(running));
    }

    private static void SayAddOns(AddOnDecision addOns)
    {
        foreach (var line in addOns.Lines)
            HostLog.Message(line);
    }

    /// <summary>
    /// Brings the Bannerlord the fight will actually be had in, and waits until it has said what it loaded.
    /// </summary>
    /// <remarks>
    /// A Bannerlord that is up but missing what the fight needs is asked to close first, then started again; one that is not running is started.
    /// </remarks>
    private TrayHost.BannerlordReadied ReadyBannerlordForTheFight(BannerlordForTheFightPlan plan)
    {
        if (plan.Action == BannerlordForTheFightAction.Use)
            return new BannerlordReadied(null, false);

        // Only one start runs at a time; a second waits for the first.
        bool alreadyStarting;
        // Test and set under the lock, so exactly one caller sees false and owns the start. The
        // others only wait, and they never reset the flag, because the owner's finally does that.
        lock (_realmBannerOperationGate)
        {
            alreadyStarting = _startingBannerlord;
            _startingBannerlord = true;
        }
        if (alreadyStarting)
        {
            // Another start is under way: this fight waits for it and for what it says.
            WaitForTheAppsOwnStart();
            // The wait counts as app-started because the other caller is the app's own start.
            return WhenItHasSaid(true, AFinishedStartShowsItsWordWithin);
        }

        // The tray catches up before the start begins.
        OnUi(() => Tick());
        try
        {
            var up = _watcher.State.BannerlordUp;
            if (BannerlordForTheFight.AtTheHold(plan.Action, up.Running) == BannerlordForTheFightAction.Use)
            {
                // Bannerlord came up since the plan was made: wait for it to say what it loaded.
                HostLog.Debug($"BANNERLORD FOR THE FIGHT: Bannerlord came up meanwhile (pid {up.Pid}); the fight waits for it to say what it loaded.");
                // Counts as app-started only when the starter has weighed this very pid, meaning
                // the process that came up is the one the app launched.
                return WhenItHasSaid(!(_starter.WeighedBy(ProcessInstanceIdentity.Of(up.Pid)) is null), BannerlordStartsWithin);
            }

            if (plan.Action == BannerlordForTheFightAction.Restart)
            {
                foreach (var module in plan.Missing)
                    HostLog.Message($"Bannerlord was started without {AddOnModules.NamePart(module)}, which this fight would field.");
                var said = BattleAiStops.Said(plan.Rbm);
                if (said is not null)
                    HostLog.Message(said);
                // If the running game will not close, the fight goes ahead in it as it is, with no
                // message and not app-started, instead of starting a second copy.
                if (!CloseIdleBannerlord())
                {
                    HostLog.Text("Bannerlord did not close, so the fight is set up for it as it is.");
                    return new BannerlordReadied(null, false);
                }
                HostLog.Text("Bannerlord has closed. JalleDex starts it again, with what this fight needs.");
            }
            else
            {
                // Nothing running: it starts here, so the fight has the AI and the modules it asked for.
                HostLog.Text("Bannerlord is not running, so JalleDex starts it for this fight. CK3 waits under the loading screen.");
            }

            var started = StartBannerlordBetweenBannerLooks(true);
            RecheckCulturePacks("Bannerlord started for a fight");
            HostLog.Debug("BANNERLORD FOR THE FIGHT: " + started.Message);
            // A start that did not happen hands back its own message, so the caller can show why.
            return started.Started ? WhenItHasSaid(true, AFinishedStartShowsItsWordWithin) : new BannerlordReadied(started.Message, false);
        }
        finally
        {
            // Reset even when the start throws, or every later fight would take the waiting path
            // and never start Bannerlord again.
            lock (_realmBannerOperationGate) _startingBannerlord = false;
            // The tray is brought up to date again once the start is over.
            OnUi(() => Tick());
        }
    }

    /// <summary>
    /// Waits, within the given time, for the running Bannerlord to say what it loaded. Gives up if it closes, or stays silent past the time.
    /// </summary>
    private BannerlordReadied WhenItHasSaid(bool startedByTheApp, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (true)
        {
            // Whether it is running is checked before the signal, so a game that has closed wins
            // over a ready file it left behind.
            var up = _watcher.State.BannerlordUp;
            if (!up.Running)
                return new BannerlordReadied(ScreenText.L("Bannerlord closed as it started."), false);

            // The signal must come from the current pid. A ready file written by an earlier
            // process does not count.
            if (BannerlordForTheFight.HasSaidWhatItLoaded(BannerlordReadySignal.Read(ApplyService.ExchangeDirectory),
                ProcessInstanceIdentity.Of(up.Pid)))
            {
                return new BannerlordReadied(null, startedByTheApp);
            }
            // The deadline is checked only after a look, so even a zero wait reads the signal
            // once. At 500 ms a look, a 30 s wait gives about 60 looks.
            if (DateTime.UtcNow >= deadline)
            {
                HostLog.Debug($"BANNERLORD FOR THE FIGHT: Bannerlord (pid {up.Pid}) did not say what it loaded within {within.TotalSeconds:0} s.");
                return new BannerlordReadied(ScreenText.L("Bannerlord did not say it was ready."), false);
            }
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Waits out a start the app is already making elsewhere, rather than making a second one.
    /// </summary>
    private void WaitForTheAppsOwnStart()
    {
        // Gives up at the deadline even if the other start is still under way. The caller's own
        // wait then decides.
        var deadline = DateTime.UtcNow + BannerlordStartsWithin;
        while (_startingBannerlord && DateTime.UtcNow < deadline)
            Thread.Sleep(500);
    }

    /// <summary>
    /// Asks the running Bannerlord, known by its pid, to close, then waits for that process to be gone.
    /// </summary>
    /// <remarks>
    /// The request is a file in the exchange folder, stamped with the process it is meant for. The wait is capped; past it the app says so
    /// and gives up. The request is cleared either way.
    /// </remarks>
    private bool CloseIdleBannerlord()
    {
        var up = _watcher.State.BannerlordUp;
        // Nothing running counts as already closed.
        if (!up.Running)
            return true;
        var asked = ProcessInstanceIdentity.Of(up.Pid);
        // A pid with no identity, or a request that could not be written, fails at once. Nothing
        // is written, yet the finally below does not run for it.
        if (asked is null || !BannerlordQuitRequest.Ask(ApplyService.ExchangeDirectory, asked, DateTime.UtcNow))
        {
            HostLog.Debug("BANNERLORD FOR THE FIGHT: the request to close could not be written.");
            return false;
        }

        try
        {
            var deadline = DateTime.UtcNow + BannerlordCloses;
            while (DateTime.UtcNow < deadline)
            {
                var running = _watcher.State.BannerlordUp;
                // Gone, or replaced by another process.
                if (!running.Running || running.Pid != asked.Pid)
                {
                    HostLog.Debug($"BANNERLORD FOR THE FIGHT: Bannerlord (pid {asked.Pid}) closed at the app's request.");
                    return true;
                }
                Thread.Sleep(500);
            }
            HostLog.Debug($"BANNERLORD FOR THE FIGHT: Bannerlord (pid {asked.Pid}) did not close within {BannerlordCloses.TotalSeconds:0} s.");
            return false;
        }
        finally
        {
            // Told once: a request left behind would tell a later start to close.
            BannerlordQuitRequest.Clear(ApplyService.ExchangeDirectory);
        }
    }

    // Whether the language preference file for Bannerlord could be written with JalleDex's language.
    private bool _languagePreferenceSynced = true;

    internal bool LanguagePreferenceSynced => _languagePreferenceSynced;

    internal void SetPresentationLanguage(string language)
    {
        var resolved = JalleDex.Core.Localization.JalleDexLanguages.Resolve(language);
        ScreenText.Language = resolved;
        HostLog.Language = resolved;
        var wasSynced = _languagePreferenceSynced;
        // A language file that cannot be written is not worth failing the app's own language over; it is said once.
        _languagePreferenceSynced = JalleDex.Core.Localization.LanguagePreferenceFile.Write(ApplyService.ExchangeDirectory, resolved);
        // Said only when syncing turns from working to failing, so repeated failures log once. A
        // later success re-arms the message. The field starts true, so the first failure is said.
        if (!_languagePreferenceSynced && wasSynced)
            HostLog.Text("JalleDex's language is selected, but its language for Bannerlord menus could not be saved. Battle requests still carry the selected language.");
    }

    private string JalleDexLanguageForNextBattle()
    {
        var ck3 = GameLanguageSettings.ReadCk3(GameLanguageSettings.Ck3Path(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));
        return _settings.LanguageFor(ck3);
    }

    private static string? BannerlordLanguageForNextBattle()
        => GameLanguageSettings.ReadBannerlord(GameLanguageSettings.BannerlordPath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));

    /// <summary>
    /// One link's gate on a fight the session has ended: left fought while CK3 may still take its result, cleared otherwise so its Fight button
    /// comes back.
    /// </summary>
    private void AfterTheFight(DuelReturnStatus? posted, bool bout)
    {
        // A status that CK3 may still take leaves the fight marked as fought. Otherwise it is
        // cleared below.
        if (DuelReturn.StaysFought(posted))
            return;
        if (bout)
        {
            _foughtBout = null;
            _foughtBoutSession = null;
        }
        else
        {
            _foughtDuel = null;
        }
        HostLog.Debug("Nothing of that " + (bout ? "bout" : "duel") + " reached CK3, so its Fight button comes back.");
    }

    private readonly GameWatcher _watcher = new GameWatcher();
    // Guards the app's own start of Bannerlord, so only one runs at a time.
    private readonly object _realmBannerOperationGate = new object();
    // What the realm banners are doing, in one sentence.
    private volatile string _realmBannerStatus = string.Empty;
    private readonly object _realmBannerFilesGate = new object();
    // Why the next reconciliation was asked for.
    private volatile string _realmBannerRecheckWhy = string.Empty;
    // What the Shōgun 2 blade build is doing, in one sentence.
    private volatile string _shogunsBladeBuildStatus = string.Empty;
    private string _lastTip = string.Empty;
    private int _balloonedBattleId = -1;
    // The battle a graph has been read for.
    private int _loggedBattleId = -1;

    private readonly object _bannerlordFreezeGate = new object();

    private readonly object _freezeGate = new object();
    private readonly object _hostLeaseGate = new object();
    private volatile string _cultureFlavourMessage = string.Empty;
    private volatile string _culturePacksWhy = string.Empty;
    private readonly Dictionary<EditorBook, (bool, bool, bool, DateTime)> _editorChecks = new Dictionary<EditorBook, (bool, bool, bool, DateTime)>();
    // What the Medieval II import is doing, in one sentence.
    private string _medievalSpeechImportStatus = "Medieval II speeches — not imported.";
    private string _rbmCulturePacksMessage = string.Empty;
    private string _royalWeaponsBuildStatus = "Royal weapons — not built.";
    private readonly object _moduleVersionGate = new object();
    // What was done to make Bannerlord's shaders ready, in one sentence.
    private volatile string _shaderPreparationStatus = string.Empty;
    private volatile TrayHost.Shogun2ImportState _shogun2Import = new(null, false, 0, null);
    private readonly Dictionary<JalleDex.Orchestration.Shogun2Speeches.Shogun2PackKind, (DateTime, JalleDex.Orchestration.Shogun2Speeches.Shogun2ImportedPack)> _shogun2Packs = new();
    private readonly object _shogun2AdvisorVolumeGate = new object();
    // What the Shogunate edition's building is doing, in one sentence.
    private volatile string _shogunateEditionBuildStatus = string.Empty;
    private readonly object _editionReadinessGate = new object();
    private string _vlandianLancesMessage = string.Empty;

    public TrayHost(HostSettings settings)
    {
        _settings = settings;
        // The language first, before anything else is shown or logged.
        SetPresentationLanguage(JalleDexLanguageForNextBattle());
        // Said until the first check confirms or ends it.
        _realmBannerStatus = ScreenText.L("Realm banners — checking for a prebuilt pack…");
        _battles = new BattleWatcher(settings.BattlePollMilliseconds)
        {
            ButtonPinned = () => _settings.AlwaysShowButton
        };
        _button = new OverlayButton(settings);
        // Captured on the constructing thread. Work later posted to it runs there.
        _ui = SynchronizationContext.Current;
        _locations = new GameLocations(settings);
        _starter = new GameStarter(settings, _locations, _watcher);
        // The chronicle's renderer is handed where Bannerlord lives.
        ChronicleBannerPainting.BannerlordRoot = BannerlordRoot;
        _tray = new NotifyIcon { Icon = MakeIcon(), Text = "JalleDex", Visible = true, ContextMenuStrip = BuildMenu() };
        _button.Pressed += OnButtonPressed;
        _tray.DoubleClick += (_, _) => OpenWindow();
        _battles.Detected += OnBattleDetected;
        _battles.Cleared += OnBattleCleared;
        _battles.MeleeReturnChanged += OnMeleeReturnChanged;
        _battles.ArcheryReturnChanged += OnArcheryReturnChanged;
        _battles.Ready += OnReady;
        // Only to follow which panels are open, on the UI thread.
        _battles.PanelChanged += _ => OnUi(FollowTheScreens);
        StartWithWindows.Reconcile(_settings);
        ReleaseStrandedGames();
        // Never faster than 250 ms: a setting of 100 still polls every 250 ms.
        _poll = new System.Windows.Forms.Timer { Interval = Math.Max(250, _settings.PollMilliseconds) };
        _poll.Tick += (_, _) => Tick();
        // Read here, before the background work starts, so the refresh below is tied to the status
        // version as it stood at construction.
        var realmBannerStatusVersion = Volatile.Read(ref _realmBannerStatusVersion);
        // Done once at start-up, off the UI thread, so the first looks later are quick.
        _ = Task.Run(() => {
            PrepareShogun2AdvisorVolume();
            _locations.LocateBoth(deep: false);
            RefreshRealmBannerStatus(realmBannerStatusVersion);
            PutBackModuleCopiesLeftAside();
            CheckModuleVersion();
        });
        RemoveOldHarmonyLater();
        // Started minimised, the app watches at once. Otherwise watching waits for BeginWatching.
        if (_settings.StartMinimised) { HostLog.Text("JalleDex started, in the tray."); BeginWatching(); }
        else
        {
            HostLog.Text(
                _settings.OpenJalleDexBookOnStart
                    ? "JalleDex started, opening its book."
                    : "JalleDex started, its book shut: nothing is watched until it is opened.");
            OpenWindow();
        }
    }

    /// <summary>Starts watching for the games, once, however the app was started.</summary>
    internal void BeginWatching()
    {
        // Guarded so that opening the window again, or a second caller, does not restart the poll
        // timer or the battle watcher.
        if (_watchBegun) return;
        _watchBegun = true;
        HostLog.Text("Watching: waiting for CK3 and Bannerlord.");
        // A missing CK3 agent is said once, before the games.
        var fpmgrMissing = JalleDex.Core.AgentPresence.Missing(Ck3Agent.IsAvailable, Path.GetDirectoryName(Ck3Agent.DefaultPath) ?? Ck3Agent.DefaultPath);
        if (fpmgrMissing is not null) HostLog.Write(fpmgrMissing);
        _poll.Start();
        WatchEditorCover();
        _battles.Start();
        Tick();
    }

    private void Tick()
    {
        // Ticks before watching has begun do nothing, including those posted from elsewhere.
        if (!_watchBegun) return;
        GamesState state;
        // A failed poll is logged and ends this tick. The status, hold and button keep their last
        // values until the next one.
        try { state = _watcher.Poll(); }
        catch (Exception ex) { HostLog.Write(ex, "while checking on the games"); return; }
        RetryThawIfStranded();
        // CK3 came up since the last tick: recheck what it will use.
        if (state.Ck3.Running && !_ck3WasRunning) { RecheckRealmBanners("CK3 started"); RecheckCulturePacks("CK3 started"); }
        // Stored after the check above, so the recheck fires once per CK3 start, not on every tick
        // it stays up.
        _ck3WasRunning = state.Ck3.Running;
        ApplyBannerlordHold(state);
        PutBackModuleCopies(state.BannerlordUp.Running);
        var battle = _battles.Status;
        UpdateStatus(state);
        UpdateBattleStatus(battle);
        UpdateButton(state, battle);
    }

    /// <summary>
    /// Publishes the battle's state at the poll's own speed, in words in the tray menu.
    /// </summary>
    private void UpdateBattleStatus(BattleStatus battle)
    {
        _removeLoadingScreen.Enabled = CoversOnScreen.CanTakeDown;
        _thaw.Enabled = _freeze?.IsFrozen == true;
        _thaw.Text = _freeze?.ThawFailed == true
            ? ScreenText.L("CK3 IS STILL FROZEN - un-freeze it")
            : ScreenText.L("Un-freeze CK3");
        _thawBannerlord.Enabled = BannerlordHeld || _settings.HoldBannerlordWhileInCk3;
        // The order sets precedence: no reader, then attaching, then a problem, then a waiting
        // battle, and only then the live count.
        _battleStatus.Text = battle is null
            ? ScreenText.L("CK3: not being read")
            : battle.Connecting
                ? ScreenText.L("CK3: attaching (first read scans the heap)")
                : battle.Problem is not null
                    ? ScreenText.F($"CK3: {battle.Problem}")
                    : battle.BattleWaiting
                        ? ScreenText.F($"Your battle {battle.Battle!.Id} is waiting (you are side {battle.PlayerSideIndex + 1})")
                        : battle.Connected switch
                        {
                            true when battle.LiveBattles is > 0 => ScreenText.F($"CK3: {battle.LiveBattles} battle(s) live, none of them yours"),
                            true when battle.LiveBattles is null => ScreenText.L("CK3: watching its battle and siege panels"),
                            true => ScreenText.L("CK3: nothing is being fought"),
                            _ => ScreenText.L("CK3: not being read")
                        };

        // Not connected: the next battle's balloon and log are released.
        if (battle is null || (!battle.Connected && !battle.Connecting)) { _announcedReady = false; _balloonedBattleId = -1; _loggedBattleId = -1; }

        // A waiting battle is shown once per battle.
        if (battle is not null && battle.BattleWaiting && battle.Battle is { } waiting && waiting.Id != _balloonedBattleId)
        {
            // Marked before the balloon is shown, so each battle id gets one balloon. -1 means
            // none has been shown.
            _balloonedBattleId = waiting.Id;
            _tray.ShowBalloonTip(5000, "JalleDex", ScreenText.L("A battle of yours has started."), ToolTipIcon.Info);
        }
    }

    private void UpdateStatus(GamesState state)
    {
        _ck3Status.Text = state.Ck3.Running
            ? ScreenText.F($"CK3: running (pid {state.Ck3.Pid})")
            : ScreenText.L("CK3: not running");
        _bannerlordStatus.Text = state.BannerlordUp.Running
            ? ScreenText.F($"Bannerlord: running (pid {state.BannerlordUp.Pid}){(BannerlordHeld ? ScreenText.A(" - HELD") : string.Empty)}")
            : ScreenText.L("Bannerlord: not running");

        var tip = state switch
        {
            { BothRunning: true } => "JalleDex - both games up",
            { Ck3.Running: true } => "JalleDex - CK3 up, Bannerlord not",
            { BannerlordUp.Running: true } => "JalleDex - Bannerlord up, CK3 not",
            _ => "JalleDex - waiting for the games",
        };
        // The tray text is only assigned when it changes, not on every poll.
        if (tip != _lastTip) { _tray.Text = tip; _lastTip = tip; }
    }
}
