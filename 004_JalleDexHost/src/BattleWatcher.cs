/*
 * Runs a background thread that repeatedly attaches to a running CK3 process. It reads the player,
 * their battles, sieges, duels and tournament contests, and publishes the result as a BattleStatus
 * snapshot, with events for changes. Loop calls Once, which takes _sessionGate and runs Poll. With
 * no session, Poll goes through Connect, which waits for CK3's memory to settle, prepares the
 * agent and player catch through Prepare, and opens a Ck3Session. Between polls,
 * WaitAndWatchThePanel reads the agent's panel state every 80 ms and can ask for an early poll.
 * CK3 reads in this class run under _sessionGate, which BorrowSession also lends out, and Drop and
 * DropSession tear the state back down.
 */
using System.Diagnostics;
using System.Globalization;
using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Localization;
using JalleDex.Orchestration;

namespace JalleDex.Host;

/// <summary>
/// Watches the CK3 process and raises an event whenever a battle involving the
/// player is waiting, and follows CK3's battle panel, siege window, duels and
/// tournament contests for the Fight button.
/// </summary>
public sealed partial class BattleWatcher : IDisposable
{
    /// <summary>
    /// How often the player's own siege is re-read while the same one is shown.
    /// </summary>
    static readonly TimeSpan SiegeReadInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How often CK3's duel windows are looked at when nothing has changed.
    /// </summary>
    static readonly TimeSpan DuelLookEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// How long after a screen has changed the watch keeps looking at the duels.
    /// </summary>
    static readonly TimeSpan LookSettle = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How often a contest's return is checked again for the same candidate.
    /// </summary>
    static readonly TimeSpan ReturnCheckEvery = TimeSpan.FromSeconds(1);

    /// <summary>How often the panel is watched between two polls, in milliseconds.</summary>
    const int PollAnswerEveryMs = 80;

    /// <summary>
    /// Written in ArmTheWindowCatch both when CSiegeWindow cannot be asked for and when arming the
    /// catch book fails, so the player hears the same sentence either way.
    /// </summary>
    const string SiegeWindowUnwatched = "CK3's siege window cannot be watched this time, so the Fight button stays grey over it.";

    /// <summary>The databases a campaign holds: whether they are present says
    /// whether CK3 has a campaign loaded.</summary>
    static readonly string[] CampaignDatabases =
    {
        "CCombat", "CArmy", "CArmyRegiment", "CCharacter", "CCulture", "CLandedTitle",
    };

    /// <summary>
    /// The interval between polls, never below 250 ms because the constructor clamps it.
    /// </summary>
    readonly int _pollMilliseconds;
    /// <summary>
    /// Cancelled by Dispose. Its wait handle is also the sleep between polls, so a stop wakes the
    /// thread at once instead of after a full interval.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// A background thread, so it does not keep the process alive on exit; it runs Loop.
    /// </summary>
    readonly Thread _thread;
    /// <summary>
    /// Serialises access to CK3 and to the session fields. Once and WatchThePanelOnce take it with
    /// TryEnter and skip their work when it is held; Paused, Reset and BorrowSession block on it.
    /// </summary>
    readonly object _sessionGate = new();
    /// <summary>
    /// Null until Connect opens a session and again after DropSession. IsCurrentSession reads it
    /// with Volatile.Read because callers on other threads compare against it.
    /// </summary>
    Ck3Session? _session;
    /// <summary>
    /// Replaced whole on each change, never edited in place, so a reader on another thread always
    /// sees one complete snapshot.
    /// </summary>
    volatile BattleStatus _status = BattleStatus.Idle;
    /// <summary>
    /// The id of the battle last raised through Detected, or -1 for none; RaiseTransitions compares
    /// the current waiting battle against it.
    /// </summary>
    int _announcedBattleId = -1;
    /// <summary>
    /// The last line Announce or Tell wrote, so a message repeated poll after poll is logged once.
    /// DropSession clears it, so the first message after a reattach is written again.
    /// </summary>
    string? _lastLogged;
    volatile bool _paused;
    /// <summary>True while CK3 is held by another process, so nothing is read from it.</summary>
    public volatile bool Ck3Held;
    /// <summary>
    /// Consecutive panel readings that came back Unknown; PollPanels restarts the detector when
    /// this reaches 3 and sets it back to 0 on any good reading.
    /// </summary>
    int _panelFailures;
    /// <summary>
    /// Completed polls, reported as Status.Reads.
    /// </summary>
    long _reads;
    /// <summary>
    /// The handle ReadTheSiege last read; together with _siegesReadAt it keeps the same siege from
    /// being reread more often than SiegeReadInterval.
    /// </summary>
    int? _siegeRead;
    /// <summary>
    /// CK3's date in hours when the session was opened, or null when it could not be read;
    /// SiegeDay.Wait uses it to tell whether a day has passed since the attach.
    /// </summary>
    uint? _hoursAtTheAttach;
    /// <summary>
    /// Set by WallsFell, possibly from another thread, hence volatile. WaitFor honours it only for
    /// the same siege handle and the same session object.
    /// </summary>
    volatile FellSiege? _fell;
    /// <summary>
    /// The wait ChooseSiege last worked out for the chosen siege; it is reported only while a siege
    /// is held.
    /// </summary>
    SiegeWait _siegeWait;
    (int, SiegeWait)? _siegeWaitSaid;
    /// <summary>
    /// Set by WatchThePanelOnce when the battle panel newly opens; it ends the paced wait early and
    /// is cleared at the start of every wait.
    /// </summary>
    bool _pollNow;
    /// <summary>
    /// Makes Ready fire once. Only Reset clears it, so reconnecting after CK3 restarts does not
    /// raise Ready again.
    /// </summary>
    bool _announcedReady;
    /// <summary>
    /// CK3's own panels' state, from the agent. Null with no agent, or when the
    /// panels cannot be watched.
    /// </summary>
    Ck3PanelDetector? _panel;
    /// <summary>
    /// Backs OlderAgentInCk3; StartPanelDetector sets it when the detector cannot start.
    /// </summary>
    bool _olderAgent;
    /// <summary>
    /// True when this watcher's own EnsureLoaded call reported Loaded; handed to
    /// AgentBlockLayout.OlderAgentToRestart to judge an agent found already inside CK3.
    /// </summary>
    bool _agentPutInHere;
    /// <summary>
    /// Whether the timing of the first duel look has been logged; nothing here sets it back, so it
    /// is written once per watcher.
    /// </summary>
    bool _saidDuelCost;
    /// <summary>
    /// Signature of the duel answer last logged by SayTheDuel; null while nothing worth saying is
    /// on offer.
    /// </summary>
    string? _duelSaid;
    /// <summary>
    /// Same as _saidDuelCost, for the first bout look.
    /// </summary>
    bool _saidBoutCost;
    /// <summary>
    /// Signature of the bout or joust answer last logged; SayTheBout and the joust branch of
    /// ReadTheBout share it.
    /// </summary>
    string? _boutSaid;
    /// <summary>
    /// Address of CK3's CCombatWindow as handed over by the catch book, 0 until then. Poll passes
    /// "is it known" to DisplayedBattle.Decide.
    /// </summary>
    long _combatWindow;
    /// <summary>True while the battle panel is up and the window's reading is the
    /// thing being obeyed.</summary>
    bool _battleIsThePanels;
    /// <summary>
    /// Address of CK3's CSiegeWindow, 0 until the catch book hands it over; SiegeOnScreen and
    /// ChooseSiege read the displayed siege through it.
    /// </summary>
    long _siegeWindow;
    /// <summary>The reason the last siege choice was made, so it is said once
    /// rather than on every poll.</summary>
    string? _siegeChoiceSaid;
    /// <summary>
    /// The siege handle last announced as lit, so DisplayedSiege.OnTheWindow's line is written once
    /// per siege.
    /// </summary>
    int? _siegeHandleSaid;
    /// <summary>
    /// True only after the catch book armed for the window objects; CollectTheWindow does nothing
    /// until then.
    /// </summary>
    bool _windowArmed;
    /// <summary>Finds the game's player object. Null when nothing has been found
    /// or handed over yet.</summary>
    ICk3SingletonLocator? _locator;
    /// <summary>
    /// The pid Prepare has learnt, 0 for none. A different pid makes Prepare forget the old process
    /// and run Learn again.
    /// </summary>
    int _preparedPid;
    /// <summary>
    /// When polls first found no player, or null while a player is read; RecoverIfBlind measures
    /// _reattachAfter from it.
    /// </summary>
    DateTime? _playerlessSince;
    /// <summary>
    /// The latest scan progress from ReportScan, copied into the connecting status so a slow open
    /// shows how far it has got.
    /// </summary>
    Ck3ScanProgress? _scan;
    /// <summary>
    /// When Connect last tried to open a session; ReadyToTry holds further tries back by
    /// _retryAfter from it.
    /// </summary>
    DateTime? _lastAttempt;
    /// <summary>
    /// Last held melee return raised through MeleeReturnChanged, used to detect the next change.
    /// </summary>
    MeleeReturnReading? _lastMeleeReturn;
    /// <summary>
    /// Last archery return raised through ArcheryReturnChanged.
    /// </summary>
    ArcheryReturnReading? _lastArcheryReturn;
    /// <summary>
    /// The last archery return that carried a Native part. It is kept apart so the detach log can
    /// prefer it over a later reading without one.
    /// </summary>
    ArcheryReturnReading? _lastArcheryNativeReturn;
    /// <summary>
    /// Stopwatch timestamp of the last duel look; DueToLook compares the time since then with
    /// DuelLookEvery.
    /// </summary>
    long _duelsLookedAt;
    /// <summary>
    /// Stopwatch timestamp up to which the duels keep being looked at after a screen change.
    /// </summary>
    long _settleUntil;
    /// <summary>
    /// The session of the last duel look; a different session counts as a screen change in
    /// DueToLook.
    /// </summary>
    Ck3Session? _lookedSession;
    /// <summary>
    /// Whether the last duel look had a battle or siege held; a flip counts as a change.
    /// </summary>
    bool _lookedOfHis;
    /// <summary>
    /// Signature of the archery answer last logged, so each distinct answer is logged once.
    /// </summary>
    string? _archerySaid;
    /// <summary>
    /// Signature of the pending-but-hidden archery invitation last logged by SayHidden.
    /// </summary>
    string? _archeryHiddenSaid;
    /// <summary>
    /// Signature of the melee answer last logged.
    /// </summary>
    string? _meleeSaid;
    /// <summary>
    /// Signature of the pending-but-hidden melee invitation last logged.
    /// </summary>
    string? _meleeHiddenSaid;
    /// <summary>
    /// Instance and reason of the Full Tilt refusal last told to the player.
    /// </summary>
    string? _joustRefusalSaid;
    /// <summary>
    /// Signature of the joust that was pending while its button stayed hidden, as last logged.
    /// </summary>
    string? _joustHiddenSaid;
    /// <summary>
    /// Key of the game file set the map was last warmed for. It is set before the background load,
    /// so the same files are never loaded twice.
    /// </summary>
    string? _mapWarmedFor;
    /// <summary>
    /// The last reason CK3's player list gave no player, so each distinct reason is logged once.
    /// </summary>
    string? _playerListSaid;
    /// <summary>
    /// The executable image learnt by Learn. Prepare and ReadThePlayerList need it together with
    /// _preparedBuild, and StartHunting clears it when the build cannot be hunted.
    /// </summary>
    Ck3Image? _preparedImage;
    /// <summary>
    /// The layout of the running build from the write-authority verdict; needed with
    /// _preparedImage.
    /// </summary>
    Ck3Layout? _preparedBuild;
    /// <summary>
    /// The game's player object, caught from inside CK3 as it loads a save.
    /// Null with no agent, or when the catch could not be armed.
    /// </summary>
    Ck3PlayerCatch? _catch;
    /// <summary>True when CK3 was caught with no campaign in it.</summary>
    bool _armedBeforeCampaign;
    /// <summary>When the watcher last let go of CK3 for finding it with no campaign in it.</summary>
    DateTime? _lostPlayerAt;
    /// <summary>
    /// One catch book per CK3 pid, made by BookFor and shared by the player catch and the window
    /// catch.
    /// </summary>
    Ck3CatchBook? _book;
    /// <summary>
    /// The pid _book was made for.
    /// </summary>
    int _bookPid;
    /// <summary>
    /// The panel states last logged by Said, with EventPut masked out.
    /// </summary>
    Panels? _panelsSaid;
    /// <summary>
    /// The last siege-day debug line, so WaitFor writes each distinct one once.
    /// </summary>
    string? _siegeDaySaid;
    /// <summary>
    /// The player's sieges as last read. ReadTheSiege only ever puts zero or one entry here, for
    /// the siege on screen.
    /// </summary>
    IReadOnlyList<PlayerSiege> _mySieges = Array.Empty<PlayerSiege>();
    /// <summary>
    /// MinValue makes the next ReadTheSiege read at once whatever handle it is given.
    /// </summary>
    DateTime _siegesReadAt = DateTime.MinValue;
    /// <summary>
    /// Id of the battle RecordIfNew last recorded, or -1.
    /// </summary>
    int _recordedBattleId = -1;
    /// <summary>
    /// How long no player is tolerated before RecoverIfBlind lets go of CK3. It doubles on each
    /// drop up to 30 s (5, 10, 20, 30) and returns to 5 s once a player is read.
    /// </summary>
    TimeSpan _reattachAfter = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Judges from successive memory-size samples whether CK3 has finished loading; reset on each
    /// session drop.
    /// </summary>
    readonly LoadWatch _load = new();
    /// <summary>
    /// Delay before the next open attempt after a failed one. It doubles per failure up to 30 s (2,
    /// 4, 8, 16, 30) and returns to 2 s on success or Reset.
    /// </summary>
    TimeSpan _retryAfter = TimeSpan.FromSeconds(2);
    /// <summary>
    /// When each contest's return was last checked, so it is asked at most once
    /// a second for one candidate.
    /// </summary>
    readonly Dictionary<string, (long At, bool Returns, string Why)> _returnChecked = new(StringComparer.Ordinal);
    /// <summary>
    /// Screen-site signatures already logged; a failed Add means the set was written before.
    /// </summary>
    readonly HashSet<string> _screenSitesSaid = new(StringComparer.Ordinal);
    /// <summary>
    /// Siege-window site signatures already logged; a failed Add skips the line.
    /// </summary>
    readonly HashSet<string> _siegeSitesSaid = new(StringComparer.Ordinal);

    /// <summary>True while CK3's battle panel is being watched.</summary>
    public bool PanelWatched => _panel is not null;
    /// <summary>True when an agent from an earlier version is inside CK3 and
    /// could not be replaced.</summary>
    public bool OlderAgentInCk3 => _olderAgent;

    /// <summary>Whether the Fight button is pinned on.</summary>
    public Func<bool> ButtonPinned { get; set; } = () => false;

    /// <summary>
    /// Raised with the status when a new battle id becomes the one waiting.
    /// </summary>
    public event Action<BattleStatus>? Detected;
    /// <summary>
    /// Raised when the announced battle stops waiting, and when the session is dropped while one
    /// was announced.
    /// </summary>
    public event Action? Cleared;
    /// <summary>
    /// Raised only when a held melee's observation or state differs from the
    /// previous poll.
    /// </summary>
    public event Action<MeleeReturnReading>? MeleeReturnChanged;
    /// <summary>
    /// Raised only when a held archery's observation or state differs from the
    /// previous poll.
    /// </summary>
    public event Action<ArcheryReturnReading>? ArcheryReturnChanged;

    /// <summary>
    /// True when the session the caller holds is still the one being watched.
    /// </summary>
    public bool IsCurrentSession(Ck3Session? session) =>
        session is not null && ReferenceEquals(Volatile.Read(ref _session), session);
    /// <summary>Raised once the game's player object is in hand.</summary>
    public event Action<BattleStatus>? Ready;
    /// <summary>Raised when CK3's panels, the siege or the duels change between polls.</summary>
    public event Action<BattleStatus>? PanelChanged;
    /// <summary>
    /// The latest snapshot; read from any thread because _status is volatile and replaced whole.
    /// </summary>
    public BattleStatus Status => _status;

    /// <summary>
    /// Builds the watcher without starting it; Start must be called once to begin polling.
    /// </summary>
    public BattleWatcher(int pollMilliseconds)
    {
        // For example, a requested 100 ms becomes 250 ms, while 1000 ms is kept.
        _pollMilliseconds = Math.Max(250, pollMilliseconds);
        _thread = new Thread(Loop) { IsBackground = true, Name = "JalleDex battle watcher" };
    }

    /// <summary>
    /// Thread.Start throws if called a second time.
    /// </summary>
    public void Start() => _thread.Start();

    /// <summary>
    /// While true the watcher drops its session and reads nothing.
    /// </summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            // Setting the same value again does nothing, so the log is not repeated.
            if (_paused == value) return;
            _paused = value;
            HostLog.Text(value
                ? "Stopped watching CK3. Nothing is being read and no button will appear."
                : "Watching CK3 again.");
            // Taking the gate waits for any poll in progress to finish before the session is torn
            // down.
            if (value) lock (_sessionGate) Drop();
        }
    }

    /// <summary>
    /// Throws away a find that has gone wrong without stopping the watch.
    /// </summary>
    public void Reset()
    {
        // Besides dropping the session, it restores both back-offs to their starting values and
        // clears _announcedReady, so Ready is raised again once a player is next read.
        lock (_sessionGate)
        {
            Drop();
            _playerlessSince = null;
            _reattachAfter = TimeSpan.FromSeconds(5);
            _retryAfter = TimeSpan.FromSeconds(2);
            _announcedBattleId = -1;
            _announcedReady = false;
            _status = BattleStatus.Idle;
        }
    }

    /// <summary>
    /// Runs until Dispose cancels _stop. A throw from a poll drops the process and session and
    /// leaves a Trouble status, and the loop carries on after the usual wait, so the next poll
    /// starts again from Connect.
    /// </summary>
    void Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { Once(); }
            catch (Exception ex)
            {
                Drop();
                _status = BattleStatus.Trouble(HostWords.Sentence($"reading CK3 failed: {ex.Message}"));
                HostLog.Write(ex, "while watching for battles");
            }
            WaitAndWatchThePanel();
        }
    }

    /// <summary>
    /// Waits the poll interval, watching CK3's battle screen at the same time,
    /// so a panel that opens asks for the next poll at once.
    /// </summary>
    void WaitAndWatchThePanel()
    {
        // Cleared first so a request left from the previous wait cannot end this one immediately.
        _pollNow = false;
        // With no detector there is nothing to watch, and an interval no longer than one 80 ms
        // step leaves no room for steps, so a plain sleep is used; WaitOne returns early if _stop
        // is cancelled.
        if (_panel is null || _pollMilliseconds <= PollAnswerEveryMs)
        {
            _stop.Token.WaitHandle.WaitOne(_pollMilliseconds);
            return;
        }
        var clock = Stopwatch.StartNew();
        // The wait callback returns true when a panel has asked for a poll or the stop handle is
        // signalled; WatchThePanelOnce is the step run between waits.
        PacedWait.Run(TimeSpan.FromMilliseconds(_pollMilliseconds), TimeSpan.FromMilliseconds(PollAnswerEveryMs),
            () => clock.Elapsed,
            wait => _pollNow || _stop.Token.WaitHandle.WaitOne(wait),
            WatchThePanelOnce);
    }

    /// <summary>
    /// A light read taken between full polls. It refreshes only the panel, siege and duel parts of
    /// _status and raises PanelChanged when any of them changed; battle fields stay as the last
    /// poll left them.
    /// </summary>
    void WatchThePanelOnce()
    {
        // TryEnter means a poll or a borrowed session simply makes this step skip, rather than
        // stalling the wait.
        if (_paused || Ck3Held || !Monitor.TryEnter(_sessionGate)) return;   // a poll is reading CK3 now
        try
        {
            var panels = PollPanels();
            // Only a change to Open asks for a poll: Closed to Open sets _pollNow, but Open to
            // Open does not.
            if (panels.Battle == PanelState.Open && _status.Panel != PanelState.Open)
                _pollNow = true;
            // The siege is re-chosen only when no battle is held and a player and session exist;
            // otherwise the siege from the last poll is kept.
            LiveSiege? heldSiege = _status.Battle is null && _status.Player is { } player && _session is not null
                ? ChosenSiege(player, panels.Siege)
                : _status.Siege;
            bool switchFlip = panels.ScreensDifferFrom(_status);
            // When a battle or siege is held, LookAtTheDuels hides every duel and contest button.
            bool ofHis = _status.Battle is not null || heldSiege is not null;
            // When no look is due, Duelling.Of carries the status's own duel fields over
            // unchanged.
            Duelling duelling = DueToLook(panels, ofHis) && _session is not null
                ? LookAtTheDuels(_status.Player, ofHis, panels)
                : Duelling.Of(_status);
            var duelDiffers = duelling.DiffersFrom(_status);
            // A wait is reported only while a siege is held, so it cannot linger after the siege
            // goes.
            SiegeWait wait = heldSiege is null ? SiegeWait.None : _siegeWait;
            // The siege is compared by reference, so a fresh read of the same siege from
            // ReadTheSiege also counts as a change.
            if (panels.Battle != _status.Panel || panels.Siege != _status.SiegePanel
                || !ReferenceEquals(heldSiege, _status.Siege) || duelDiffers || switchFlip || wait != _status.SiegeWait)
            {
                _status = _status with
                {
                    Panel = panels.Battle,
                    SiegePanel = panels.Siege,
                    Siege = heldSiege,
                    EventWindowPanel = panels.EventWindow, EventShownPanel = panels.EventShown,
                    ActivityPanel = panels.Activity, SiegeWait = wait
                };
                // The duel fields are replaced only when they differ, leaving identical readings'
                // objects in place.
                if (duelDiffers) _status = _status with
                {
                    Duel = duelling.Duel, DuelState = duelling.DuelState, DuelRefusal = duelling.DuelWhy,
                    Bout = duelling.Bout, BoutState = duelling.BoutState, BoutRefusal = duelling.BoutWhy,
                    Melee = duelling.Melee, MeleeState = duelling.MeleeState, MeleeRefusal = duelling.MeleeWhy,
                    Archery = duelling.Archery, ArcheryState = duelling.ArcheryState,
                    ArcheryRefusal = duelling.ArcheryWhy
                };
                // Raised on the watcher thread while the gate is still held, so a handler that
                // calls BorrowSession from another thread waits until this returns.
                PanelChanged?.Invoke(_status);
            }
        }
        finally { Monitor.Exit(_sessionGate); }
    }

    /// <summary>
    /// Leases the current CK3 session while holding the private poll/attach gate.
    /// The gate is released when the lease is disposed.
    /// </summary>
    public IDisposable BorrowSession(out Ck3Session? session)
    {
        // Blocks until any running poll ends. The caller must dispose the returned lease on the
        // same thread, because Monitor.Exit has to run on the thread that entered. Until it is
        // disposed, every poll and panel step is skipped.
        Monitor.Enter(_sessionGate);
        session = _session;
        // The lease releases the gate exactly once however often it is disposed.
        return new Loan(_sessionGate);
    }

    /// <summary>
    /// While paused the status is set to Idle and CK3 is not touched.
    /// </summary>
    void Once()
    {
        if (_paused)
        {
            _status = BattleStatus.Idle;
            return;
        }
        // Skips this poll entirely when a borrower holds the gate; the next one comes after the
        // usual wait.
        if (!Monitor.TryEnter(_sessionGate)) return;   // a poll is reading CK3 now
        try { Poll(); }
        finally { Monitor.Exit(_sessionGate); }
    }

    /// <summary>
    /// One full read of CK3, in order: drop a dead session or connect, check the player catch for a
    /// new campaign, follow held returns, read the player and panels, decide where the battle comes
    /// from, pick a siege, look at the duels, then publish the status and raise events.
    /// </summary>
    void Poll()
    {
        // A closed CK3 is dropped and Connect is tried on this same poll.
        if (_session is { IsAlive: false })
        {
            HostLog.Text("CK3 closed.");
            Drop();
        }
        // Connect only opens the session; reading starts on the next poll.
        if (_session is null) { Connect(); return; }

        if (_catch is not null)
        {
            // A caught object means a save was loaded, so the current session looks at a stale
            // campaign.
            var caught = _catch.Poll(Ck3Held, out var problem);
            if (caught is not null)
            {
                HostLog.Text("A save was loaded in CK3. Reconnecting to it.");
                HostLog.Debug("CK3 BUILT A NEW CAMPAIGN (a save was loaded) and handed us its " +
                              $"player object at 0x{caught.Address:X}. Attaching to it; nothing " +
                              "is searched for.");
                // DropSession does not clear _locator, so the next Connect hands the caught object
                // straight to TryOpen instead of searching.
                _locator = _catch.Locator;
                DropSession();
                return;
            }
            if (problem.Length > 0) HostLog.Debug("  the player catch: " + problem);
        }

        var stopwatch = Stopwatch.StartNew();
        // Held returns are followed before anything else is read, so their events reflect this
        // poll.
        ObserveTheMeleeReturn();
        ObserveTheArcheryReturn();
        var player = _session.Reader.ReadPlayer(out var why, out var diagnostic);
        var panels = PollPanels();
        var panel = panels.Battle;
        CollectTheWindow();
        // The verdict depends on three facts: whether the battle panel's object is known, whether
        // the panel is watched, and whether it is drawn now.
        var arbitration = JalleDex.Core.DisplayedBattle.Decide(
            haveWindow: _combatWindow != 0L,
            panelWatched: PanelWatched,
            panelDrew: panel == PanelState.Open);
        // Chooses among reading the combat window, reading the timeline of the player's battles,
        // or neither; a pinned button is taken into account.
        var read = JalleDex.Core.BattleWatch.Choose(arbitration, panel == PanelState.Open, ButtonPinned());
        // Remembered so BattleOnScreen reads the window only while the window is the source being
        // obeyed.
        _battleIsThePanels = read == BattleRead.CombatWindow;
        // When the window is chosen but gives nothing, shown stays null and the last branch below
        // refuses the card.
        var shown = read == BattleRead.CombatWindow ? ReadTheDisplayedBattle(player) : null;
        PlayerBattle found;
        int involvingYou;
        int? live;
        if (shown is not null)
        {
            // CK3's own card, read off the window it is drawn on.
            found = Ck3PlayerSide.Shown(shown, player);
            involvingYou = found.Found ? 1 : 0;
            live = null;
        }
        else if (read == BattleRead.Timeline)
        {
            var mine = _session.ReadMyBattles(player);
            found = Ck3PlayerSide.Find(mine.Mine, player, mine.Live);
            // Counts fightable battles where the player's side is decided. A count above one
            // leaves the choice unresolved and produces the problem text below.
            involvingYou = mine.Mine.Where(b => b.IsFightable).Count(b => Ck3PlayerSide.Pick(b, player).Decided);
            live = mine.Live;
        }
        else
        {
            // The panel is open and the window said nothing: refuse the card
            // rather than guess a battle from the whole table.
            found = new PlayerBattle(null, null, BattleWatch.Why(read, arbitration));
            involvingYou = 0;
            live = null;
        }
        LiveSiege? live_siege = null;
        // A battle takes precedence: a siege is looked for only when no battle was found and the
        // player was read.
        if (found.Battle is null && player is not null)
            live_siege = ChosenSiege(player, panels.Siege);
        else ForgetTheSiege();               // no siege waiting: the next one is new
        bool ofHis = found.Battle is not null || live_siege is not null;
        // Deconstructs the twelve positional members of Duelling.
        var (duel, duelState, duelWhy,
             bout, boutState, boutWhy,
             melee, meleeState, meleeWhy,
             archery, archeryState, archeryWhy) = DueToLook(panels, ofHis)
            ? LookAtTheDuels(player, ofHis, panels)
            : Duelling.Of(_status);
        stopwatch.Stop();
        _reads++;
        _status = new BattleStatus(
            false, true,
            Problem: player is null
                ? diagnostic
                : involvingYou > 1
                    ? HostWords.Sentence($"{player.Name} has armies in {involvingYou} live battles at once and nothing says which one you meant.")
                    : null,
            LiveBattles: live,
            MyBattles: involvingYou,
            Battle: found.Battle,
            Player: player,
            PlayerSideIndex: found.SideIndex,
            Scan: null,
            LastRead: DateTime.UtcNow,
            LastReadMillis: stopwatch.Elapsed.TotalMilliseconds,
            Reads: _reads,
            Panel: panel,
            Siege: live_siege,
            MySieges: found.Battle is null ? _mySieges.Count(s => s.Fights) : 0,
            SiegePanel: panels.Siege,
            Duel: duel,
            DuelState: duelState,
            DuelRefusal: duelWhy,
            Bout: bout,
            BoutState: boutState,
            BoutRefusal: boutWhy,
            Melee: melee,
            MeleeState: meleeState,
            MeleeRefusal: meleeWhy,
            Archery: archery,
            ArcheryState: archeryState,
            ArcheryRefusal: archeryWhy,
            EventWindowPanel: panels.EventWindow,
            EventShownPanel: panels.EventShown,
            ActivityPanel: panels.Activity,
            SiegeWait: live_siege is null ? SiegeWait.None : _siegeWait);
        // Ready goes out on the first poll that reads a player after construction or Reset.
        if (player is not null && !_announcedReady)
        {
            _announcedReady = true;
            HostLog.Message(AgentPresence.Ready(AgentPresence.Decide(PanelWatched, ButtonPinned(), OlderAgentInCk3),
                                                player.Name));
            Ready?.Invoke(_status);
        }
        // When RecoverIfBlind drops the session, the rest is skipped; DropSession has already
        // raised Cleared if a battle was announced.
        if (RecoverIfBlind(player)) return;
        RecordIfNew(found.Battle);
        RaiseTransitions(_status);
        // Announce suppresses the line when it repeats the last one, so a steady state is logged
        // once.
        Announce(player is null
            ? "connected, but " + why
            : found.Found
                ? $"YOUR battle {found.Battle!.Id} is live ({found.Battle.StateName}, state {found.Battle.State}) - {found.Why}"
                : "connected: " + found.Why);
    }

    /// <summary>
    /// Whether CK3's duel windows are to be looked at on this poll: when a screen
    /// has changed, for a second after that, and otherwise every tenth of a second.
    /// </summary>
    bool DueToLook(Panels panels, bool ofHis)
    {
        // An event being put on screen, any screen state change, a session change or a flip of
        // ofHis all count as a change.
        long now = Stopwatch.GetTimestamp();
        bool changed = panels.EventPut == PanelState.Open || panels.ScreensDifferFrom(_status)
            || panels.Battle != _status.Panel || panels.Siege != _status.SiegePanel
            || ofHis != _lookedOfHis || !ReferenceEquals(_session, _lookedSession);
        // Pushes the settle deadline one second past now, in Stopwatch ticks; with a Frequency of
        // 10,000,000 that is 10,000,000 ticks ahead.
        if (changed)
            _settleUntil = now + (long)(LookSettle.TotalSeconds * Stopwatch.Frequency);
        // ScreenHooks.LookNow is given four facts: whether the EventPut hook is watched, whether
        // something changed, whether the settle period is still running, and whether DuelLookEvery
        // has passed since the last look.
        return ScreenHooks.LookNow(panels.EventPut != PanelState.Unknown, changed, now < _settleUntil,
                                   Stopwatch.GetElapsedTime(_duelsLookedAt) >= DuelLookEvery);
    }

    /// <summary>
    /// Reads in a fixed order: duel, tournament bout, melee, archery; the first whose button is not
    /// hidden wins and the later ones are left unread. No player, a held battle or siege, or an
    /// open battle panel or siege window hides everything.
    /// </summary>
    Duelling LookAtTheDuels(LivePlayer? player, bool ofHis, Panels panels)
    {
        // The look is stamped before the reads, so the period in DueToLook counts from when this
        // look began.
        _duelsLookedAt = Stopwatch.GetTimestamp();
        _lookedSession = _session;
        _lookedOfHis = ofHis;
        if (player is null || ofHis || panels.Battle == PanelState.Open || panels.Siege == PanelState.Open)
        {
            // Clearing the signatures makes a duel or bout that reappears later be logged afresh.
            _duelSaid = null;
            _boutSaid = null;
            return new Duelling(null, DuelButtonState.Hidden, null, null, DuelButtonState.Hidden, null);
        }
        DuelSnapshot? duel = null;
        var duelState = DuelButtonState.Hidden;
        string? duelWhy = null;
        // The duel is read only when the event window and shown event suit ScreenHooks; otherwise
        // its signature is cleared.
        if (ScreenHooks.LooksAtDuels(panels.EventWindow, panels.EventShown))
            duel = ReadTheDuel(out duelState, out duelWhy);
        else _duelSaid = null;
        // A duel whose button shows hides the contests for this look.
        if (duelState != DuelButtonState.Hidden)
        {
            _boutSaid = null;
            return new Duelling(duel, duelState, duelWhy, null, DuelButtonState.Hidden, null);
        }
        // Contests are read only when the activity screen or shown event suits ScreenHooks;
        // leaving clears their signatures so a return is logged afresh.
        if (!ScreenHooks.LooksAtContests(panels.Activity, panels.EventShown))
        {
            _boutSaid = null;
            _meleeSaid = null;
            _archerySaid = null;
            return new Duelling(duel, duelState, duelWhy, null, DuelButtonState.Hidden, null);
        }
        // Reading the bout also fetches the pending events, which the melee and archery reads
        // reuse, so pending events are read once per look.
        var bout = ReadTheBout(out var boutState, out var boutWhy, out var pending);
        if (boutState != DuelButtonState.Hidden)
            return new Duelling(duel, duelState, duelWhy, bout, boutState, boutWhy);
        var melee = ReadTheMelee(pending, out var meleeState, out var meleeWhy);
        if (meleeState != DuelButtonState.Hidden)
            return new Duelling(duel, duelState, duelWhy, bout, boutState, boutWhy, melee, meleeState, meleeWhy);
        var archery = ReadTheArchery(pending, out var archeryState, out var archeryWhy);
        return new Duelling(duel, duelState, duelWhy, bout, boutState, boutWhy,
                            melee, meleeState, meleeWhy, archery, archeryState, archeryWhy);
    }

    /// <summary>
    /// Asks whether a contest can be returned, at most once a second for the
    /// same contest; the answer in between is the one last given.
    /// </summary>
    bool CanReturnAtMostEachSecond(string contest, Func<(bool, string)> ask, out string why)
    {
        if (_returnChecked.TryGetValue(contest, out var last)
            && Stopwatch.GetElapsedTime(last.At) < ReturnCheckEvery)
        {
            why = last.Why;
            return last.Returns;
        }
        var (returns, reason) = ask();
        // Once 16 keys are held, the whole cache is emptied before the new key goes in, so it
        // never grows past 16 entries.
        if (_returnChecked.Count >= 16) _returnChecked.Clear();
        _returnChecked[contest] = (Stopwatch.GetTimestamp(), returns, reason);
        why = reason;
        return returns;
    }

    /// <summary>
    /// The tournament archery CK3 has on offer, when it has one.
    /// </summary>
    Ck3TournamentArchery? ReadTheArchery(Ck3PendingEventsReading pending, out DuelButtonState state, out string? why)
    {
        var reading = _session!.Reader.ReadArchery(null, pending);
        state = DuelButtonState.Hidden;
        why = null;
        // Logs a pending archery invitation whose screen is not up, before the on-screen test
        // below returns.
        SayHidden("STRIKING TRUE", "archery", "contest_events.0710", pending, reading.OnScreen, reading.Why,
                  ref _archeryHiddenSaid);
        if (!reading.OnScreen)
        {
            _archerySaid = null;
            return reading.Archery;
        }
        state = DuelButtonState.Offered;
        // The first refusal in this order supplies the reason: no field read, read-only CK3,
        // unwatched panel, then the return check.
        if (reading.Archery is null) why = reading.Why;
        else if (_session.ReadOnly is { } stand) why = "CK3 is open read-only: " + stand;
        else if (!PanelWatched) why = "CK3's activity screen cannot be verified by the agent.";
        else if (CanReturnAtMostEachSecond(
                     $"archery:{reading.Event?.Instance}:{string.Join(",", reading.Archery.Entrants.Select(e => e.Handle))}",
                     () => (ArcheryReturn.CanReturn(_session!, reading.Archery, out var returnWhy), returnWhy),
                     out var refused))
            state = DuelButtonState.Ready;
        else why = refused;
        // The signature covers instance, state, reason and entrants, so a message is written once
        // per distinct answer.
        var archery_state = $"{reading.Event?.Instance}:{state}:{why}:" +
                            string.Join(",", reading.Archery?.Entrants.Select(e => e.Handle) ?? Array.Empty<int>());
        if (archery_state != _archerySaid)
        {
            _archerySaid = archery_state;
            if (state == DuelButtonState.Ready) HostLog.Text("Your archery is on Striking True. Fight can send the qualified field to Bannerlord.");
            else HostLog.Message($"Your archery is on Striking True. It stays in CK3: {why}");
            HostLog.Debug($"ARCHERY: {reading.Archery?.Entrants.Count ?? 0} qualified entrants; {reading.Why}");
        }
        return reading.Archery;
    }

    /// <summary>
    /// The tournament melee CK3 has on offer, when it has one.
    /// </summary>
    Ck3TournamentMelee? ReadTheMelee(Ck3PendingEventsReading pending, out DuelButtonState state, out string? why)
    {
        var reading = _session!.Reader.ReadMelee(null, pending);
        state = DuelButtonState.Hidden;
        why = null;
        SayHidden("INTO THE FRAY", "melee", "contest_events.0610", pending, reading.OnScreen, reading.Why,
                  ref _meleeHiddenSaid);
        if (!reading.OnScreen)
        {
            _meleeSaid = null;
            return reading.Melee;
        }
        state = DuelButtonState.Offered;
        if (reading.Melee is null) why = reading.Why;
        else if (_session.ReadOnly is { } stand) why = "CK3 is open read-only: " + stand;
        else if (!PanelWatched) why = "CK3's activity screen cannot be verified by the agent.";
        else if (!CanReturnAtMostEachSecond($"melee:{reading.Event?.Instance}:{reading.Melee.PhaseIndex}",
                                            () => (MeleeReturn.CanReturn(_session!, reading.Melee, out var returnWhy),
                                                   returnWhy),
                                            out var refused))
            why = refused;
        else
        {
            state = DuelButtonState.Ready;
            why = null;
        }
        // Team text is built only for the debug line below.
        var teams = reading.Melee is null
            ? "the teams could not be read"
            : $"{reading.Melee.Alpha.Captain.Name}'s team ({reading.Melee.Alpha.Members.Count}) " +
              $"versus {reading.Melee.Beta.Captain.Name}'s team ({reading.Melee.Beta.Members.Count})";
        // Member handles are sorted so a different order from CK3 does not count as a new
        // composition; each team's key and captain handle are included.
        var composition = reading.Melee is null ? string.Empty : string.Join("|", new[] { reading.Melee.Alpha, reading.Melee.Beta }.Select(team =>
            $"{team.Key}:{team.Captain.Handle}:{string.Join(",", team.Members.Select(m => m.Handle).OrderBy(h => h))}"));
        var melee_state = $"{reading.Event?.Instance}:{composition}:{why}";
        if (melee_state != _meleeSaid)
        {
            _meleeSaid = melee_state;
            if (state == DuelButtonState.Ready) HostLog.Text("Your group melee is on Into the Fray. Fight can send its actual teams to Bannerlord.");
            else HostLog.Message($"Your melee is on Into the Fray. It stays in CK3: {why}");
            HostLog.Debug("MELEE: " + teams + "; " + reading.Why);
            if (reading.Melee is { } melee) foreach (var team in new[] { melee.Alpha, melee.Beta })
                HostLog.Debug($"  {team.Key}, captain {team.Captain.Handle}: " +
                              string.Join(", ", team.Members.Select(m => $"{m.Name ?? "unnamed"} ({m.Handle})")));
        }
        return reading.Melee;
    }

    /// <summary>
    /// Follows CK3's held melee return and raises <see cref="MeleeReturnChanged"/>
    /// when its observation or state changes.
    /// </summary>
    void ObserveTheMeleeReturn()
    {
        if (_session is not { } ck3 || Ck3Held) return;
        var observed = MeleeReturn.Observe(ck3);
        if (observed is null) return;
        bool changed = _lastMeleeReturn is null || _lastMeleeReturn.Token != observed.Token || _lastMeleeReturn.State != observed.State;
        if (!changed) return;
        _lastMeleeReturn = observed;
        try { MeleeReturnChanged?.Invoke(observed); }
        catch (Exception ex) { HostLog.Write(ex, "while following the melee return"); }
    }

    /// <summary>
    /// Follows CK3's held archery return and raises <see cref="ArcheryReturnChanged"/>
    /// when its observation changes.
    /// </summary>
    void ObserveTheArcheryReturn()
    {
        if (_session is not { } ck3 || Ck3Held) return;
        var observed = ArcheryReturn.Observe(ck3);
        if (observed is null) return;
        bool changed = ArcheryReturn.ObservationChanged(_lastArcheryReturn, observed);
        if (!changed) return;
        _lastArcheryReturn = observed;
        if (observed.Native is not null) _lastArcheryNativeReturn = observed;
        try { ArcheryReturnChanged?.Invoke(observed); }
        catch (Exception ex) { HostLog.Write(ex, "while following the archery return"); }
    }

    /// <summary>
    /// Reads the final archery return state before the session is let go of, for
    /// the log only. When no fresh read can be made, the last cached snapshot is
    /// logged and marked as such.
    /// </summary>
    void LogArcheryReturnBeforeDetach()
    {
        try
        {
            ArcheryReturnReading? fresh = null;
            try { if (_session?.IsAlive == true) fresh = ArcheryReturn.Observe(_session); }
            catch (Exception ex) { HostLog.Debug("ARCHERY RETURN BEFORE DETACH: final read failed: " + ex.Message); }
            if (fresh is not null && ArcheryReturn.ObservationChanged(_lastArcheryReturn, fresh))
            {
                _lastArcheryReturn = fresh;
                if (fresh.Native is not null) _lastArcheryNativeReturn = fresh;
                try { ArcheryReturnChanged?.Invoke(fresh); }
                catch (Exception ex) { HostLog.Write(ex, "while recording the final archery return"); }
            }
            // For example, a fresh reading without a Native part and an earlier native one logs
            // the earlier one, labelled "last cached snapshot".
            var chosen = fresh?.Native is not null ? fresh : _lastArcheryNativeReturn ?? _lastArcheryReturn;
            if (chosen is not null)
                HostLog.Debug($"ARCHERY RETURN BEFORE DETACH ({(ReferenceEquals(chosen, fresh) ? "fresh" : "last cached snapshot")}): {chosen.Token}: {chosen.State}: {chosen.Why}; {ArcheryReturn.Diagnostics(chosen)}");
        }
        catch (Exception ex)
        {
            try { HostLog.Debug("ARCHERY RETURN BEFORE DETACH: final read failed: " + ex.Message); }
            catch { }
        }
    }

    /// <summary>
    /// Records that a contest's own invitation is pending while its screen is not
    /// up, once per distinct refusal.
    /// </summary>
    static void SayHidden(string screen, string contest, string pivotal, Ck3PendingEventsReading pending,
                          bool onScreen, string? why, ref string? said)
    {
        // Only a pending event for the player with the contest's own key counts, and only the
        // first such event.
        var hidden = onScreen ? null : pending.Events.FirstOrDefault(e => e.ForYou && e.Key == pivotal);
        var signature = hidden is null ? null : $"{hidden.Instance}:{why}";
        if (signature is not null && signature != said)
            HostLog.Debug($"{screen}: the player's {contest} (instance {hidden!.Instance}) is pending and the " +
                          $"button stays off: {why}.");
        said = signature;
    }

    /// <summary>
    /// The duel CK3 has on offer, when it has one.
    /// </summary>
    DuelSnapshot? ReadTheDuel(out DuelButtonState state, out string? why)
    {
        var stopwatch = Stopwatch.StartNew();
        var reading = _session!.Reader.ReadDuel(null);
        stopwatch.Stop();
        // Times the first look only, as a cost note in the debug log.
        if (!_saidDuelCost)
        {
            _saidDuelCost = true;
            HostLog.Debug("DUEL WATCH: CK3's duel windows are looked at when CK3 puts an event on screen or an " +
                          "event window opens or shuts, while its battle panel and siege window are shut (ten times a " +
                          "second on a CK3 without those hooks); the first look took " +
                          $"{stopwatch.Elapsed.TotalMilliseconds:F1} ms ({reading.Status}: {reading.Why}).");
        }
        var duel = reading.Status == Ck3DuelStatus.Read ? reading.Duel : null;
        state = DuelButton.Decide(duel, PanelWatched, out why);
        SayTheDuel(reading, duel, state, why);
        return duel;
    }

    /// <summary>
    /// Writes down what CK3 says is on offer, once per distinct answer: who is to
    /// fight, the round, what CK3's own settings say about the outcome, and
    /// whether the button is on.
    /// </summary>
    void SayTheDuel(Ck3DuelReading reading, DuelSnapshot? duel, DuelButtonState state, string? why)
    {
        var signature = state != DuelButtonState.Hidden && duel is not null
            ? $"{duel.InstanceId}:{state}:{why}"
            : reading.Status is Ck3DuelStatus.NotReachable or Ck3DuelStatus.Unreadable or Ck3DuelStatus.ReadFailed
                ? $"{reading.Status}:{reading.Why}"
                : null;
        if (signature == _duelSaid) return;
        _duelSaid = signature;
        if (signature is null) return;
        if (duel is null || state == DuelButtonState.Hidden)
        {
            HostLog.Debug($"DUEL WATCH: {reading.Status} - {reading.Why}");
            return;
        }
        // The opponent is the side that is not the recipient: a recipient equal to the attacker's
        // handle gives the defender's name. A null name falls back to the phrase passed through
        // ScreenText.A.
        object opponent = (object?)(duel.Recipient == duel.Attacker.Handle ? duel.Defender : duel.Attacker).Name
                          ?? ScreenText.A("your opponent");
        if (state != DuelButtonState.Ready)
            HostLog.Message($"Your duel with {opponent} stays in CK3: {why}.");
        else if (DuelEligibility.ToTheDeath(duel))
            HostLog.Message($"Your duel with {opponent} is open in CK3. Press Fight to fight it in Bannerlord, or pick a move and CK3 fights it. It is to the death: whoever loses dies.");
        else
            HostLog.Message($"Your duel with {opponent} is open in CK3. Press Fight to fight it in Bannerlord, or pick a move and CK3 fights it.");
        HostLog.Debug($"DUEL: instance {duel.InstanceId}, {FighterText(duel.Attacker)} (attacker) against " +
                      $"{FighterText(duel.Defender)} (defender), round {duel.Round?.ToString() ?? "?"}, death rule " +
                      $"{duel.Fatality ?? "?"}, rigged {duel.Fixed ?? "?"}, setting {duel.Locale ?? "?"}" +
                      $"{(duel.Province is { } province ? $" (province {province})" : string.Empty)}; " +
                      $"dressed by CK3: attacker {DressText(duel.Attacker)}, defender {DressText(duel.Defender)}; " +
                      $"the button is {state.ToString().ToLowerInvariant()}" +
                      $"{(why is null ? "." : ": " + why + ".")}");
    }

    /// <summary>Reads the tournament bout CK3 has on offer, when it has one: a
    /// joust on Full Tilt, or any other bout CK3 has pending for the player.
    /// The pending events read here are handed back for the melee and archery.</summary>
    Ck3TournamentBout? ReadTheBout(out DuelButtonState state, out string? why, out Ck3PendingEventsReading pending)
    {
        var stopwatch = Stopwatch.StartNew();
        // Keeps only four contest keys. The melee and archery reads reuse this reading, as
        // SayHidden's keys 0610 and 0710 show.
        var events = _session!.Reader.ReadPendingEvents(null,
                                                        key => key is "contest_events.0862" or "contest_events.0610"
                                                            or "contest_events.0710" or "contest_events.0860");
        pending = events;
        var shownRoute = Ck3Duel.For(_session.Layout.Tables, out var routeWhy);
        var botched = routeWhy;
        // botched starts as the route's reason and, when a route exists, becomes the reason
        // FindEvent gives.
        var refused = shownRoute is not null
            ? Ck3TournamentJousts.FindEvent(events, shownRoute, out botched) : null;
        // When no joust event matched but the 0860 event is pending for the player, the reason is
        // told once per instance and reason.
        var refused_here = refused is null && events.Status == Ck3PendingEventsStatus.Read
            ? events.Events.FirstOrDefault(e => e.ForYou && e.Key == "contest_events.0860") : null;
        if (refused_here is not null)
        {
            var fullTilt = $"{refused_here.Instance}:{botched}";
            if (fullTilt != _joustRefusalSaid)
            {
                _joustRefusalSaid = fullTilt;
                HostLog.Message($"Your joust is on Full Tilt. It stays in CK3: {botched}");
            }
        }
        else _joustRefusalSaid = null;
        // Joust path: the joust reading decides the state, then read-only CK3 and the bout-return
        // check can only lower it to Offered.
        if (shownRoute is not null && refused is not null)
        {
            var joust = _session.Reader.ReadJoust(null, events);
            why = joust.Why;
            // Not on screen hides the button, on screen without a bout offers it, and with a bout
            // Ck3TournamentJousts.Decide rules.
            state = !joust.OnScreen ? DuelButtonState.Hidden
                : joust.Bout is null ? DuelButtonState.Offered
                : Ck3TournamentJousts.Decide(joust.Bout, joust.View, PanelWatched, out why);
            if (state != DuelButtonState.Hidden && _session.ReadOnly is { } jousts_read_only)
            {
                state = DuelButtonState.Offered;
                why = "CK3 is open read-only: " + jousts_read_only;
            }
            // Unlike melee and archery, this return check is not limited to once a second.
            if (state == DuelButtonState.Ready && joust.Bout is not null
                && !BoutReturn.CanReturn(_session, joust.Bout, out var boutWhy))
            {
                state = DuelButtonState.Offered;
                why = boutWhy;
            }
            // A hidden joust is logged once per instance and reason, with a stock sentence when
            // the reading gave no reason.
            var jousthidden = state != DuelButtonState.Hidden ? null : $"{refused.Instance}:{joust.Why}";
            if (jousthidden is not null && jousthidden != _joustHiddenSaid)
                HostLog.Debug($"FULL TILT: his joust (instance {refused.Instance}) is pending and the button " +
                              $"stays off: {(string.IsNullOrEmpty(joust.Why) ? "its read found nothing to refuse, and nothing to fight" : joust.Why)}.");
            _joustHiddenSaid = jousthidden;
            // A hidden button carries no reason into the status.
            if (state == DuelButtonState.Hidden) why = null;
            if (joust.Bout is not null) SayTheBout(events, joust.Bout, joust.View, shownRoute, state, why, joust.Why);
            else
            {
                // With no bout, the player is told once per instance, state and reason; this
                // shares _boutSaid with SayTheBout.
                var joustSaid = $"joust:{joust.Event?.Instance}:{state}:{why}";
                if (state != DuelButtonState.Hidden && joustSaid != _boutSaid)
                {
                    _boutSaid = joustSaid;
                    HostLog.Message($"Your joust is on Full Tilt. It stays in CK3: {why}");
                }
            }
            return joust.Bout;
        }
        Ck3TournamentBout? bout = null;
        var notFound = routeWhy;
        // Bouts are looked for only with a route and a readable pending list; notFound otherwise
        // keeps the route's reason.
        if (shownRoute is not null && events.Status == Ck3PendingEventsStatus.Read)
            bout = Ck3TournamentBouts.Find(events, shownRoute, out notFound);
        // The activity view is read only once a bout is found.
        var view = bout is null ? null : _session.Reader.ReadActivityView(null);
        stopwatch.Stop();
        if (!_saidBoutCost)
        {
            _saidBoutCost = true;
            HostLog.Debug("BOUT WATCH: CK3's pending events are looked at for a tournament bout when CK3 puts an event " +
                          "on screen or the tourney grounds or an event opens or shuts, while its battle panel and siege " +
                          "window are shut and no duel is offered (ten times a second on a CK3 without those " +
                          $"hooks); the first look took {stopwatch.Elapsed.TotalMilliseconds:F1} ms " +
                          $"({events.Status}: {events.Why}).");
        }
        state = Ck3TournamentBouts.Decide(bout, view, PanelWatched, out why);
        SayTheBout(events, bout, view, shownRoute, state, why, notFound);
        return bout;
    }

    /// <summary>
    /// Writes down the bout CK3 has on offer, once per distinct answer: who is to
    /// fight, their contest aptitude, the venue and the tourney grounds, and
    /// whether the button is on.
    /// </summary>
    void SayTheBout(Ck3PendingEventsReading reading, Ck3TournamentBout? bout, Ck3ActivityViewReading? view,
                    Ck3DuelRoute? route, DuelButtonState state, string? why, string notFound)
    {
        var signature = state == DuelButtonState.Hidden || bout is null
            ? reading.Status != Ck3PendingEventsStatus.Unreadable ? null : $"{reading.Status}:{reading.Why}"
            : $"{bout.Event.Instance}:{state}:{why}";
        if (signature == _boutSaid) return;
        _boutSaid = signature;
        if (signature is null) return;
        if (bout is null || state == DuelButtonState.Hidden)
        {
            HostLog.Debug($"BOUT WATCH: {reading.Status} - {reading.Why}" +
                          (notFound.Length == 0 ? string.Empty : " (" + notFound + ")"));
            return;
        }
        var opponent = Ck3TournamentBouts.Who(bout.Opponent);
        if (state != DuelButtonState.Ready)
            HostLog.Message($"Your tournament bout with {opponent} stays in CK3: {why}.");
        else if (bout.Kind == Ck3TournamentBoutKind.Joust)
            HostLog.Message($"Your joust with {opponent} is on Full Tilt. Press Fight for a mounted joust in Bannerlord, or pick an approach and CK3 decides it.");
        else
            HostLog.Message($"Your tournament bout with {opponent} is on CK3's screen. Press Fight to fight it in Bannerlord, or pick an approach and CK3 decides it.");
        // The venue needs the route; without it the log says "unsaid".
        int? venue = route is not null ? Ck3TournamentBouts.Venue(bout, route) : null;
        var grounds = view?.LocaleWindow;
        HostLog.Debug($"BOUT: {bout.Event.Key}, instance {bout.Event.Instance}, {PersonText(bout.You)} against " +
                      $"{PersonText(bout.Opponent)}; contest aptitude {AptitudeText(bout.You)} against " +
                      $"{AptitudeText(bout.Opponent)}; venue " +
                      (venue is { } province ? $"province {province}" : "unsaid") +
                      "; tourney grounds " +
                      (grounds is null
                          ? "unread (" + view?.Why + ")"
                          : $"{(grounds.Hidden == false ? "shown" : "not shown")}, activity 0x{(uint)grounds.Activity:X8}") +
                      "; the button is " + state.ToString().ToLowerInvariant() +
                      (why is null ? "." : ": " + why + "."));
    }

    /// <summary>
    /// Takes a copy of a battle the first time it is seen, when debug logging is on.
    /// </summary>
    void RecordIfNew(LiveBattle? battle)
    {
        if (_session is null || battle is null || battle.Id == _recordedBattleId) return;
        _recordedBattleId = battle.Id;
        if (!HostLog.DebugEnabled) return;
        try
        {
            // A compact UTC stamp in the file name, so copies of the same battle sort by time.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
            HostLog.Debug("  " + Ck3CombatDump.Write(_session, battle, $"seen-{battle.Id}-{stamp}", null, null, null));
        }
        catch (Exception ex)
        {
            HostLog.Debug($"taking a recon copy of the battle: {ex}");
        }
    }

    /// <summary>
    /// Lets go of CK3 when no campaign has been found for a while, so the next
    /// attach can find the one a newly loaded save has built. True when it did.
    /// </summary>
    bool RecoverIfBlind(LivePlayer? player)
    {
        if (player is not null)
        {
            _playerlessSince = null;
            _lostPlayerAt = null;
            _reattachAfter = TimeSpan.FromSeconds(5);
            return false;
        }
        var now = DateTime.UtcNow;
        if (_playerlessSince is null)
        {
            _playerlessSince = now;
            return false;
        }
        if (now - _playerlessSince.Value < _reattachAfter) return false;
        HostLog.Debug($"Still no campaign after {(now - _playerlessSince.Value).TotalSeconds:N0}s. " +
                      "Looking again — loading a save rebuilds CK3's databases, and the ones found before it cannot see the new campaign." +
                      (_catch is { Armed: true } ? " The player catch is armed, so CK3 will hand over the new player object as it builds it." : string.Empty));
        // The clock restarts so the next doubled delay is measured from this drop.
        _playerlessSince = now;
        _reattachAfter = TimeSpan.FromSeconds(Math.Min(30, _reattachAfter.TotalSeconds * 2));
        // The catch and locator are cleared so the next attach does not reuse a player object from
        // the old campaign.
        _catch?.Forget();
        _locator = null;
        _lostPlayerAt = now;
        _armedBeforeCampaign = false;
        // Only the session goes; the prepared process stays, so Learn is not run again for the
        // same pid.
        DropSession();
        return true;
    }

    /// <summary>
    /// Current is -1 when nothing waits. Each side is raised only when PackedHandle.IsPresent
    /// accepts its id, and Cleared comes before Detected, so a listener lets go of the old battle
    /// before taking the new one.
    /// </summary>
    void RaiseTransitions(BattleStatus status)
    {
        int current = status.BattleWaiting ? status.Battle!.Id : -1;
        if (current == _announcedBattleId) return;
        int previous = _announcedBattleId;
        _announcedBattleId = current;
        try
        {
            if (PackedHandle.IsPresent(previous)) Cleared?.Invoke();
            if (PackedHandle.IsPresent(current)) Detected?.Invoke(status);
        }
        catch (Exception ex)
        {
            HostLog.Write(ex, "while following a battle");
        }
    }

    /// <summary>
    /// Reads CK3's map, snow and faiths in the background, once per set of game files.
    /// </summary>
    void WarmTheMap(string exePath)
    {
        var files = Ck3Files.Mounted(exePath);
        var key = files?.Key ?? exePath;
        if (string.Equals(_mapWarmedFor, key, StringComparison.OrdinalIgnoreCase)) return;
        _mapWarmedFor = key;
        if (files is not null)
        {
            var mods = Ck3Files.ModsInGameLog(Ck3Files.UserFolder());
            HostLog.Debug($"  CK3 reads {files.Describe()} ({files.Source})." +
                          (mods is not null
                              ? " Its own log lists its mods as: " + (mods.Count == 0 ? "none" : string.Join("; ", mods)) + "."
                              : " Its own log does not list its mods."));
        }
        else HostLog.Debug("  CK3's files could not be found above " + exePath + ".");
        foreach (var problem in files?.Problems ?? Array.Empty<string>())
            HostLog.Debug("  CK3's mods: " + problem + ".");
        // The heavy reads run on the thread pool so polling is not held up; only the faiths read
        // is wrapped in its own catch.
        Task.Run(() =>
        {
            var geography = Ck3ProvinceGeography.Load(files);
            HostLog.Debug(geography is not null
                ? $"  CK3's map read in {geography.ReadIn.TotalMilliseconds:N0} ms: {geography.CoastalCount:N0} provinces on " +
                  "the coast, and the islands and rivers, for choosing the ground."
                : "  CK3's map could not be read, so no battle will be put on a coast, island or bridge map.");
            var snow = Ck3MapSnowGround.Load(files, out var snowWhy);
            HostLog.Debug(snow is not null
                ? $"  CK3's map snow read in {snow.ReadIn.TotalMilliseconds:N0} ms: {snow.SpotCount:N0} battle spots, " +
                  "for whether its map is white where a fight is."
                : "  CK3's map snow could not be read (" + snowWhy + "), so a fight's snow follows CK3's winter alone.");
            try
            {
                var faiths = Ck3Faiths.Load(files);
                HostLog.Debug(faiths is not null
                    ? $"  CK3's rites' and faiths' names read in {faiths.NamesReadIn.TotalMilliseconds:N0} ms in {faiths.LanguagesNamed} languages, for a rite named in another language than CK3 is in now."
                    : "  CK3's rites and faiths could not be read, so no ruler's faith is told by them.");
            }
            catch (Exception ex)
            {
                HostLog.Write(ex, "while reading CK3's rites and faiths");
            }
        });
    }

    /// <summary>
    /// Gets CK3 ready to be attached to: learns the build, arms the player catch,
    /// and says whether to attach now, wait at the menu, or wait for the catch.
    /// </summary>
    Gate Prepare(Process ck3)
    {
        if (!OperatingSystem.IsWindows()) return Gate.Attach;
        // Finding CK3 by name can give another instance than the one passed, hence the pid
        // comparison below.
        using var process = Ck3Process.Attach("ck3");
        if (process is null || process.Pid != ck3.Id) return Gate.Attach;
        if (_preparedPid != ck3.Id)
        {
            ForgetTheProcess();
            _preparedPid = ck3.Id;
            Learn(process);
        }
        // Without a learnt image and build there is nothing to check a campaign with, so it
        // attaches directly.
        if (_preparedImage is null || _preparedBuild is null) return Gate.Attach;
        if (_catch is not null)
        {
            var caught = _catch.Poll(Ck3Held, out var problem);
            if (caught is not null)
            {
                HostLog.Debug("CK3 BUILT A CAMPAIGN and handed us the player object at " +
                              $"0x{caught.Address:X} — no scan, no sweep.");
                _locator = _catch.Locator;
            }
            else if (problem.Length > 0) HostLog.Debug("  the player catch: " + problem);
        }
        // A caught player object is enough to attach; the campaign check is skipped.
        if (_catch?.Caught is not null) return Gate.Attach;
        bool campaign = new Ck3RefDatabase(process, _preparedImage, _preparedBuild, null, null)
            .CampaignPresent(CampaignDatabases);
        // Records that the catch was armed while no campaign existed; PlayerRoutes weighs this
        // with the time the player was lost.
        if (!campaign && _catch is { Armed: true }) _armedBeforeCampaign = true;
        switch (PlayerRoutes.Decide(false, campaign, _catch is { Armed: true }, _armedBeforeCampaign,
                                    _lostPlayerAt, DateTime.UtcNow))
        {
            case PlayerRoute.AtMenu:
                return Gate.AtMenu;
            case PlayerRoute.WaitForCatch:
                return Gate.WaitForCatch;
            default:
                // The player list is tried before hunting, and only when no locator is known.
                if (_locator is null && ReadThePlayerList(process)) return Gate.Attach;
                bool hadLocator = _locator is not null;
                StartHunting(process);
                // Written only when hunting began just now, after a player was lost, while the
                // catch was armed.
                if (!hadLocator && _locator is not null && _lostPlayerAt.HasValue && _catch is { Armed: true })
                    HostLog.Debug($"CK3 has not handed over a new player object within {PlayerRoutes.CatchGrace.TotalSeconds:N0}s of losing the last " +
                                  "one, so the agent is searching for it instead.");
                return Gate.Attach;
        }
    }

    /// <summary>
    /// Attaches to a running CK3 once it has settled and is past its menu, and starts watching its
    /// panels. With no CK3 running, the status says nothing is connected.
    /// </summary>
    void Connect()
    {
        var found = Process.GetProcessesByName("ck3");
        // Only the first process found is used; the others are disposed at once.
        foreach (var other in found.Skip(1)) other.Dispose();
        using var ck3 = found.FirstOrDefault();
        if (ck3 is null)
        {
            // CK3 has gone, so everything learnt about the last process is forgotten.
            if (_preparedPid != 0) ForgetTheProcess();
            _status = BattleStatus.Idle;
            Announce("CK3 is not running.");
            return;
        }
        if (!ReadyToTry(ck3)) return;
        switch (Prepare(ck3))
        {
            case Gate.AtMenu:
                _status = BattleStatus.Idle;
                Announce("CK3 is at its main menu. Nothing is read until a game is loaded.");
                return;
            case Gate.WaitForCatch:
                Announce("Waiting for CK3 to hand over the player object as it builds the campaign.");
                return;
        }
        // The attempt time is set only once Prepare allows an attach, so waiting at the menu or
        // for the catch does not start the retry delay.
        _lastAttempt = DateTime.UtcNow;
        _status = BattleStatus.Idle with { Connecting = true, Scan = _scan };
        // The locator may be null, in which case the session finds the player itself; scan
        // progress goes through Straight to ReportScan while this runs.
        var problem = Ck3Session.TryOpen(out var session, new Straight(ReportScan), _locator);
        if (session is null)
        {
            _status = BattleStatus.Trouble(problem!.Said);
            Announce("CK3 could not be read: " + problem.Message);
            // Each failed attempt waits longer before the next, up to 30 s; a reset starts again at 2 s.
            _retryAfter = TimeSpan.FromSeconds(Math.Min(30, _retryAfter.TotalSeconds * 2));
            return;
        }
        _retryAfter = TimeSpan.FromSeconds(2);
        _session = session;
        var date = session.Reader.CurrentDate();
        // Null when the date could not be read, which WaitFor passes on to SiegeDay.Wait.
        _hoursAtTheAttach = date is not null && date.Status == Ck3CurrentDateStatus.Read ? date.Hours : null;
        HostLog.Text("Connected to CK3.");
        HostLog.Debug($"CK3 ATTACHED (pid {session.Pid}) in {session.OpenedIn.TotalSeconds:0.0} s.");
        WarmTheMap(session.ExePath);
        StartPanelDetector(session);
    }

    /// <summary>
    /// Finds a route to CK3's player list in the build's tables, then asks it for the local player
    /// using CJominiPlayer's vtable addresses. On success the address becomes the locator; each
    /// distinct failure reason is logged once.
    /// </summary>
    bool ReadThePlayerList(Ck3Process process)
    {
        if (_preparedImage is null || _preparedBuild is null) return false;
        var route = Ck3PlayerList.For(_preparedBuild.Tables, out var why);
        long? found = route is not null
            ? Ck3PlayerList.LocalPlayer(process, route, _preparedImage.VtableRvas("CJominiPlayer"), out why)
            : null;
        if (found is not { } address)
        {
            if (why != _playerListSaid)
            {
                _playerListSaid = why;
                HostLog.Debug("CK3's player list gave no player object (" + why + "); the agent will search for it instead.");
            }
            return false;
        }
        _playerListSaid = null;
        _locator = new Ck3KnownSingleton("CJominiPlayer", address, "read from CK3's own player list");
        HostLog.Debug("CK3 HAS A CAMPAIGN and its own player list names the player object at " +
                      $"0x{address:X} — no scan, no sweep.");
        return true;
    }

    /// <summary>
    /// Learns the running CK3 build, loads the agent into it and arms the player catch.
    /// </summary>
    void Learn(Ck3Process process)
    {
        var authority = Ck3WriteAuthority.For(process, out var verdict);
        // With nothing learnt, _preparedImage stays null and Prepare goes on to attach directly.
        if (authority is null || !verdict.Allowed) return;
        if (authority.ReadOnly is { } readOnly)
        {
            HostLog.Message($"JalleDex can read this CK3 but not change it, so the Fight button and putting results back into CK3 are off.");
            HostLog.Debug(readOnly + " The battle button, the agent and the write-back are off for this CK3; battles can still be read.");
        }
        var build = verdict.Layout;
        var cache = new Ck3DatabaseCache(null);
        var image = new Ck3Image(process.ExePath);
        // Cached vtables seed the image; the lookups below resolve the player and campaign
        // database vtables, and they are saved back only when the image had to read the file.
        var vtables = cache.LoadVtables(build);
        if (vtables is not null) image.Seed(vtables);
        image.VtableRvas("CJominiPlayer");
        foreach (var database in CampaignDatabases) image.RefDatabaseVtableRvas(database);
        if (image.ReadTheFile) cache.SaveVtables(build, image.Resolved);
        _preparedImage = image;
        _preparedBuild = build;
        // The image and build are kept even without an agent, so the player list can still be
        // read.
        if (!Ck3Agent.IsAvailable) return;
        var attempt = Ck3Agent.EnsureLoaded(authority, Ck3Held);
        _agentPutInHere = attempt.Outcome == InjectOutcome.Loaded;
        if (!attempt.Ok)
        {
            HostLog.Debug("The agent did not load into CK3 (" + attempt.Problem + "). The attach will sweep the heap for the player object as it always has.");
            return;
        }
        _catch = new Ck3PlayerCatch(BookFor(authority), "CJominiPlayer");
        if (!_catch.Available)
        {
            HostLog.Debug("Agent loaded into CK3, but " + _catch.Unavailable);
            HostLog.Debug("  the attach will find the player object the old way.");
            _catch = null;
            return;
        }
        if (!_catch.Arm(out var armProblem))
        {
            HostLog.Debug("Agent loaded into CK3, but the player catch would not arm (" + armProblem + "). The attach will find it the old way.");
            _catch = null;
            return;
        }
        // When no campaign exists yet at arming time, the catch will see the next one being built.
        _armedBeforeCampaign = !new Ck3RefDatabase(process, _preparedImage, _preparedBuild, null, null)
            .CampaignPresent(CampaignDatabases);
        if (_armedBeforeCampaign)
            HostLog.Text("CK3 is at its main menu. Load your game when you are ready.");
        HostLog.Debug(_armedBeforeCampaign
            ? "Agent in CK3 and WAITING for you to load a game. Nothing is read until then — CK3 will hand us the player object as it builds it."
            : "Agent in CK3, but a campaign was already loaded — its player object was built before we could catch it, so it is read from CK3's player list, or searched for if that list will not do. The next save you load is caught.");
    }

    /// <summary>
    /// Makes a new book only when none exists or the pid has changed; otherwise returns the same
    /// one.
    /// </summary>
    Ck3CatchBook BookFor(Ck3WriteAuthority authority)
    {
        if (_book is null || _bookPid != authority.Pid)
        {
            _book = new Ck3CatchBook(authority);
            _bookPid = authority.Pid;
        }
        return _book;
    }

    /// <summary>
    /// Does nothing when a locator is already known, no agent is available, or no image was learnt.
    /// </summary>
    void StartHunting(Ck3Process process)
    {
        if (_locator is not null || !Ck3Agent.IsAvailable || _preparedImage is null) return;
        var hunter = new Ck3AgentLocator(process.Pid, _preparedImage, new[] { "CJominiPlayer" });
        if (!hunter.Available)
        {
            HostLog.Debug("This build's RTTI does not name CJominiPlayer, so the agent cannot hunt for it. The attach will sweep as it always has.");
            // Clearing the image also makes Prepare attach early and ReadThePlayerList give up for
            // this process.
            _preparedImage = null;
            return;
        }
        if (!hunter.Start(out var problem))
        {
            HostLog.Debug("The agent would not start hunting (" + problem + "). The attach will sweep the heap as it always has.");
            return;
        }
        _locator = hunter;
        HostLog.Debug("CK3 has a campaign — the agent is HUNTING for the player object while the rest of the load finishes.");
    }

    /// <summary>
    /// Writes down which drawing sites each screen ran, once per distinct set.
    /// </summary>
    void SayScreenSitesOnce(PanelReading reading)
    {
        if (_panel is null) return;
        foreach (var (screen, addresses) in reading.ScreenFired)
        {
            if (addresses.Count == 0) continue;
            var signature = $"{screen}: " +
                string.Join(", ", addresses.OrderBy(a => a).Select(_panel.ScreenSiteName));
            if (!_screenSitesSaid.Add(signature)) continue;
            HostLog.Debug("Screen drew: " + signature + ". (Said once per distinct set each session. " +
                          "If it is printed while no such screen is up, those sites " +
                          "run elsewhere and belong out of the list.)");
        }
    }

    /// <summary>
    /// Writes down the panels' state when it changes, and every event CK3 puts on screen.
    /// </summary>
    Panels Said(Panels panels, bool early)
    {
        if (panels.EventPut == PanelState.Open)
            HostLog.Debug($"EVENT PUT: CK3 put an event on screen, at {DateTime.Now:HH:mm:ss.fff}.");
        var settled = panels with { EventPut = PanelState.Unknown };
        if (_panelsSaid != settled)
        {
            _panelsSaid = settled;
            HostLog.Debug($"PANEL: battle panel {PanelText(panels.Battle)}, siege window {PanelText(panels.Siege)}, " +
                          $"event window {PanelText(panels.EventWindow)}, event {PanelText(panels.EventShown)}, " +
                          $"activity screen {PanelText(panels.Activity)}" +
                          (early ? ", seen as CK3 drew it" : string.Empty) +
                          $", at {DateTime.Now:HH:mm:ss.fff}.");
        }
        return panels;
    }

    /// <summary>
    /// Gives Unknown without a detector, off Windows, or while CK3 is held. A pending reading keeps
    /// the previous states where it has none; a good reading resets the failure count; three
    /// Unknown readings in a row restart the detector.
    /// </summary>
    Panels PollPanels()
    {
        if (_panel is null || !OperatingSystem.IsWindows()) return Panels.Unknown;
        if (Ck3Held) return Panels.Unknown;
        var reading = _panel.Poll();
        if (reading.Pending)
        {
            // WhileWaiting falls back to the states in the current status.
            var (battle, siege) = reading.WhileWaiting(_status.Panel, _status.SiegePanel);
            var waiting = new Panels(battle, siege,
                reading.WhileWaiting(Ck3Screen.EventWindow, _status.EventWindowPanel),
                reading.WhileWaiting(Ck3Screen.EventShown, _status.EventShownPanel),
                reading.WhileWaiting(Ck3Screen.ActivityScreen, _status.ActivityPanel),
                _panel.Watches(Ck3Screen.EventPut)
                    ? reading.WhileWaiting(Ck3Screen.EventPut, PanelState.Closed)
                    : PanelState.Unknown);
            // Marked early when the pending reading already differs from the current status.
            return Said(waiting, battle != _status.Panel || siege != _status.SiegePanel
                                 || waiting.ScreensDifferFrom(_status));
        }
        if (reading.State != PanelState.Unknown)
        {
            _panelFailures = 0;
            SaySiegeSitesOnce(reading);
            SayScreenSitesOnce(reading);
            return Said(new Panels(reading.State, reading.SiegeState,
                                   reading.Screen(Ck3Screen.EventWindow), reading.Screen(Ck3Screen.EventShown),
                                   reading.Screen(Ck3Screen.ActivityScreen), reading.Screen(Ck3Screen.EventPut)), false);
        }
        // The first and second Unknown readings return quietly; the third tries to restart the
        // detector.
        if (++_panelFailures < 3) return Panels.Unknown;
        if (_panel.Start(out var problem))
        {
            HostLog.Debug("Lost sight of CK3's battle panel and started watching it again. The button may have been missing for a moment.");
            _panelFailures = 0;
            return Panels.Unknown;
        }
        HostLog.Message($"JalleDex has lost track of CK3's battle panel, so the Fight button cannot appear. Clear cache, or restarting CK3, puts it right.");
        HostLog.Debug($"Cannot watch CK3's battle panel: {reading.Problem}; arming it again " +
                      $"also failed ({problem}).");
        // With the detector gone, PanelWatched is false until StartPanelDetector runs on the next
        // attach.
        _panel = null;
        _panelFailures = 0;
        return Panels.Unknown;
    }

    /// <summary>
    /// Writes down which of the siege window's drawing sites ran, once per distinct set.
    /// </summary>
    void SaySiegeSitesOnce(PanelReading reading)
    {
        if (reading.SiegeFired.Count == 0) return;
        var signature = string.Join(" ", reading.SiegeFired.OrderBy(a => a).Select(a => $"0x{a:X8}"));
        if (!_siegeSitesSaid.Add(signature)) return;
        HostLog.Debug($"Siege window drew: {reading.SiegeFired.Count} of its site(s) ran — {signature}. " +
                      "(Said once per distinct set each session. " +
                      "If this is printed while no siege window is open, those sites run on the map and belong out of the list.)");
    }

    /// <summary>
    /// Clears the old detector, loads the agent when none is in CK3 yet, builds and starts a
    /// detector, and only then arms the window catch. Every failure leaves _panel null, which keeps
    /// the button from following the panel.
    /// </summary>
    void StartPanelDetector(Ck3Session session)
    {
        _panel = null;
        _olderAgent = false;
        if (!OperatingSystem.IsWindows()) return;
        // A null reading is taken to mean no agent is in CK3 yet.
        var settled = Ck3Agent.Read(session.Pid, out _);
        if (settled is null)
        {
            // No agent in CK3 yet.
            if (!Ck3Agent.IsAvailable)
            {
                var missing = AgentPresence.Missing(false, Path.GetDirectoryName(Ck3Agent.DefaultPath) ?? Ck3Agent.DefaultPath);
                if (missing is not null) HostLog.Write(missing);
                return;
            }
            var attempt = Ck3Agent.EnsureLoaded(session.Authority, false);
            if (attempt.Outcome == InjectOutcome.Loaded) _agentPutInHere = true;
            if (!attempt.Ok)
            {
                HostLog.Message($"JalleDex's helper did not load into CK3, so the Fight button cannot appear on CK3's battle panel.");
                HostLog.Debug("  the battle-panel agent did not load (" + attempt.Problem + "). "
                              + "The button follows CK3's battle panel, so it cannot appear unless it is pinned on.");
                return;
            }
            HostLog.Debug("  battle-panel agent loaded into CK3.");
        }
        var detector = new Ck3PanelDetector(session.Authority);
        if (!detector.Available)
        {
            HostLog.Text("CK3's battle panel cannot be watched, so the Fight button cannot appear.");
            HostLog.Debug("  the agent is loaded but the battle panel cannot be watched: " + detector.Unavailable);
            return;
        }
        if (!detector.Start(out var problem))
        {
            // Only an agent that was already in CK3 can be judged an older one needing a restart.
            _olderAgent = settled is not null
                && AgentBlockLayout.OlderAgentToRestart(settled.Phase, problem,
                                                        _agentPutInHere, Ck3Agent.IsAvailable);
            HostLog.Text("CK3's battle panel cannot be watched, so the Fight button cannot appear.");
            HostLog.Debug("  could not watch the battle panel: " + problem);
            return;
        }
        _panel = detector;
        // Read again so the log can name the agent's version.
        settled = Ck3Agent.Read(session.Pid, out _);
        HostLog.Debug("  WATCHING THE BATTLE PANEL — the button will show only while CK3's battle screen is up" +
                      (settled is null ? "." : " (agent " + settled.AgentVersion + " in CK3)."));
        ArmTheWindowCatch(session);
    }

    /// <summary>
    /// Asks the agent to hand over CK3's battle panel and siege window objects as
    /// CK3 builds them.
    /// </summary>
    void ArmTheWindowCatch(Ck3Session session)
    {
        _combatWindow = 0L;
        _siegeWindow = 0L;
        _siegeChoiceSaid = null;
        _windowArmed = false;
        var book = BookFor(session.Authority);
        bool combat = book.Want("CCombatWindow", out var combatWhy);
        if (!combat)
            HostLog.Debug("  " + combatWhy + " While CK3's battle panel is up, your battle will be found by reading every combat.");
        bool siege = book.Want("CSiegeWindow", out var siegeWhy);
        if (!siege)
        {
            HostLog.Write(SiegeWindowUnwatched);
            HostLog.Debug("  " + siegeWhy + " Over CK3's siege window the button stays grey.");
        }
        if (!combat && !siege) return;
        if (!book.Arm(out var problem))
        {
            HostLog.Write(SiegeWindowUnwatched);
            HostLog.Debug("  could not ask CK3 for its battle panel and siege window (" + problem + "). While the battle panel is up your battle will be found by reading every combat, and over the siege window the button stays grey.");
            return;
        }
        _windowArmed = true;
    }

    /// <summary>
    /// Each address is taken once, then unwanted in the book; once both are known, or nothing was
    /// armed, it returns at once.
    /// </summary>
    void CollectTheWindow()
    {
        if (!_windowArmed || (_combatWindow != 0L && _siegeWindow != 0L) || _session is null || _book is not { } book)
            return;
        if (_combatWindow == 0L && book.Take("CCombatWindow") is { } combat)
        {
            _combatWindow = combat.Address;
            book.Unwant("CCombatWindow");
            HostLog.Debug($"CK3 HANDED OVER ITS BATTLE PANEL at 0x{_combatWindow:X}. " +
                          "The battle you are looking at is read from it now, instead of being worked out by reading every combat on the map.");
        }
        if (_siegeWindow == 0L && book.Take("CSiegeWindow") is { } siege)
        {
            _siegeWindow = siege.Address;
            book.Unwant("CSiegeWindow");
            HostLog.Debug($"CK3 HANDED OVER ITS SIEGE WINDOW at 0x{_siegeWindow:X}. " +
                          "With the siege window open, the siege it shows is the one the button fights, however many of yours there are.");
        }
    }

    /// <summary>
    /// Returns the chosen siege only when it is one of the player's sieges that fight; any other
    /// choice gives null.
    /// </summary>
    LiveSiege? ChosenSiege(LivePlayer player, PanelState siegePanel)
    {
        if (ChooseSiege(player, siegePanel).Handle is not { } chosen) return null;
        return _mySieges.FirstOrDefault(s => s.Fights && s.Siege.Handle == chosen)?.Siege;
    }

    /// <summary>The siege CK3's siege window shows, when its window is known.</summary>
    public int? SiegeOnScreen(Ck3Session? session) =>
        _siegeWindow != 0L && session is not null ? session.Reader.ReadDisplayedSiege(_siegeWindow) : null;

    /// <summary>The battle CK3's battle panel shows, while the panel is the thing being obeyed.</summary>
    public DisplayedBattleReading? BattleOnScreen(Ck3Session? session) =>
        _battleIsThePanels && _combatWindow != 0L && session is not null
            ? session.Reader.ReadDisplayedBattle(_combatWindow)
            : null;

    /// <summary>
    /// Reads the siege window's siege only when DisplayedBattle.MayRead allows. It refreshes the
    /// player's sieges for that handle and chooses between attacks and defences. Reasons and
    /// greyed-out messages are written only while the siege window is open, once each.
    /// </summary>
    SiegeChoice ChooseSiege(LivePlayer player, PanelState siegePanel)
    {
        var verdict = DisplayedBattle.Decide(_siegeWindow != 0L, PanelWatched, siegePanel == PanelState.Open);
        int? shown = DisplayedBattle.MayRead(verdict) && _session is { } session
            ? session.Reader.ReadDisplayedSiege(_siegeWindow)
            : null;
        SiegeChoice choice;
        if (shown is { } handle)
        {
            // Refreshes _mySieges for this handle, at most every SiegeReadInterval for the same
            // one.
            ReadTheSiege(player, handle);
            choice = DisplayedSiege.Choose(
                _mySieges.Where(s => s.Attacks).Select(s => s.Siege.Handle).ToList(),
                _mySieges.Where(s => s.Defends).Select(s => s.Siege.Handle).ToList(),
                verdict, handle);
        }
        else
        {
            // With no readable siege on screen, the held sieges and any wait are dropped.
            ForgetTheSiege();
            choice = DisplayedSiege.CannotSay(verdict);
        }
        if (siegePanel == PanelState.Open && choice.Why != _siegeChoiceSaid)
        {
            _siegeChoiceSaid = choice.Why;
            HostLog.Debug("  siege: " + choice.Why);
        }
        var fighting = choice.Handle is { } chosen
            ? _mySieges.FirstOrDefault(s => s.Fights && s.Siege.Handle == chosen)
            : null;
        // A wait is worked out only for a siege that fights.
        _siegeWait = fighting is null ? SiegeWait.None : WaitFor(fighting.Siege);
        // Told once per siege and wait pair, and only while the window is open.
        if (siegePanel == PanelState.Open && choice.Handle is { } waiting && _siegeWait != SiegeWait.None
            && _siegeWaitSaid != (waiting, _siegeWait))
        {
            _siegeWaitSaid = (waiting, _siegeWait);
            if (_siegeWait == SiegeWait.TheLoad)
                HostLog.Message($"The Fight button is greyed: this siege was already on when your save loaded, and CK3 works out a holding's walls on its first day after a load. Let the game run a day and the button lights.");
            else
                HostLog.Message($"The Fight button is greyed: the walls of this siege fell in Bannerlord, and CK3 hands the holding over on its next day. Let the game run a day.");
        }
        // Told once per siege handle, only when nothing holds the button.
        if (siegePanel == PanelState.Open && choice.Handle is { } lit && _siegeWait == SiegeWait.None
            && _siegeHandleSaid != lit)
        {
            _siegeHandleSaid = lit;
            HostLog.Write(DisplayedSiege.OnTheWindow(_mySieges.Any(s => s.Siege.Handle == lit && s.Defends)));
        }
        return choice;
    }

    /// <summary>
    /// Whether the button over a siege has to wait for CK3's next day.
    /// </summary>
    SiegeWait WaitFor(LiveSiege siege)
    {
        var date = _session?.Reader.CurrentDate();
        uint? hours = date is null || date.Status != Ck3CurrentDateStatus.Read ? null : date.Hours;
        var fell = _fell is { } f && f.Handle == siege.Handle && ReferenceEquals(f.Session, _session) ? f : null;
        var wait = SiegeDay.Wait(siege.PhaseDays, _hoursAtTheAttach, hours, fell is not null, fell?.Hours);
        var said = $"  siege 0x{siege.Handle:X8} and CK3's day: {wait} (phase length {siege.PhaseDays:F0} days, " +
                   $"CK3's date {HoursText(hours)}, at the attach {HoursText(_hoursAtTheAttach)}" +
                   (fell is null ? string.Empty : ", its walls fell at " + HoursText(fell.Hours)) + ").";
        if (said != _siegeDaySaid)
        {
            _siegeDaySaid = said;
            HostLog.Debug(said);
        }
        return wait;
    }

    /// <summary>
    /// Notes that a siege's walls fell, so the button over it waits for CK3's next day.
    /// </summary>
    public void WallsFell(Ck3Session session, int handle, uint? hours)
    {
        _fell = new FellSiege(session, handle, hours);
        HostLog.Debug($"  siege 0x{handle:X8}: its walls fell and the fall is written" +
                      (hours is { } hour ? $" on CK3's hour {hour}" : ", CK3's date unread, so the button is not held for it") +
                      "; the button over it waits for CK3's next day.");
    }

    /// <summary>
    /// The same handle within 5 s is not reread; a different handle is read at once. A null read
    /// leaves no sieges.
    /// </summary>
    void ReadTheSiege(LivePlayer player, int handle)
    {
        if (_siegeRead == handle && DateTime.UtcNow - _siegesReadAt < SiegeReadInterval) return;
        _siegeRead = handle;
        _siegesReadAt = DateTime.UtcNow;
        var siege = _session?.Reader.ReadSiegeOf(player, handle);
        _mySieges = siege is not null ? new[] { siege } : Array.Empty<PlayerSiege>();
    }

    /// <summary>
    /// MinValue makes the next ReadTheSiege read at once.
    /// </summary>
    void ForgetTheSiege()
    {
        _siegeWait = SiegeWait.None;
        _mySieges = Array.Empty<PlayerSiege>();
        _siegeRead = null;
        _siegesReadAt = DateTime.MinValue;
    }

    /// <summary>
    /// Reads which combat the battle window shows, then reads that combat as a battle for the
    /// player; a window that shows none gives null.
    /// </summary>
    LiveBattle? ReadTheDisplayedBattle(LivePlayer? player)
    {
        if (_session is not { } session) return null;
        var shown = session.Reader.ReadDisplayedBattle(_combatWindow);
        if (!shown.Found) return null;
        return session.Reader.ReadBattleAt(shown.CombatAddress, player);
    }

    /// <summary>
    /// Whether CK3 has settled enough to be read: not too soon after the last try,
    /// and not while its memory is still growing as it loads.
    /// </summary>
    bool ReadyToTry(Process ck3)
    {
        var now = DateTime.UtcNow;
        if (_lastAttempt is { } last && now - last < _retryAfter) return false;
        long bytes;
        try
        {
            ck3.Refresh();
            bytes = ck3.PrivateMemorySize64;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            bytes = 0L;
        }
        if (!_load.Settled(bytes, now))
        {
            Announce("CK3 is up and still loading. Waiting for it to settle before reading it — walking the heap now would only fail, slowly.");
            // A loading status with every panel Unknown and every button Hidden. The size is in
            // whole MB: 3,221,225,472 bytes show as 3,072 MB.
            _status = new BattleStatus(
                true, false,
                HostWords.Sentence($"Crusader Kings is loading — {bytes / 1024L / 1024L:N0} MB so far. Reading it starts when it settles."),
                0, 0, null, null, null, null, null, 0d, 0L,
                PanelState.Unknown, null, 0, PanelState.Unknown,
                null, DuelButtonState.Hidden, null,
                null, DuelButtonState.Hidden, null,
                null, DuelButtonState.Hidden, null,
                null, DuelButtonState.Hidden, null,
                PanelState.Unknown, PanelState.Unknown, PanelState.Unknown, SiegeWait.None);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shares _lastLogged with Tell, so a line from one suppresses the same text from the other.
    /// </summary>
    void Announce(string message)
    {
        if (_lastLogged == message) return;
        _lastLogged = message;
        HostLog.Debug(message);
    }

    /// <summary>
    /// Formats with the current culture only to compare against the last line; returns false when
    /// the text repeats and nothing is written.
    /// </summary>
    bool Tell(FormattableString line)
    {
        var text = line.ToString(CultureInfo.CurrentCulture);
        if (_lastLogged == text) return false;
        _lastLogged = text;
        HostLog.Message(line);
        return true;
    }

    /// <summary>
    /// Forgets the process first, then the session.
    /// </summary>
    void Drop()
    {
        ForgetTheProcess();
        DropSession();
    }

    /// <summary>
    /// Clears everything learnt about one CK3 process, so the next Prepare learns it again from
    /// nothing.
    /// </summary>
    void ForgetTheProcess()
    {
        _locator = null;
        _catch = null;
        _book = null;
        _bookPid = 0;
        _armedBeforeCampaign = false;
        _lostPlayerAt = null;
        _playerListSaid = null;
        _preparedPid = 0;
        _preparedImage = null;
        _preparedBuild = null;
        _agentPutInHere = false;
    }

    /// <summary>
    /// The archery state is logged before held returns are cancelled, and cancelling is tried only
    /// while CK3 lives. The session is then disposed and the per-session state reset, with Cleared
    /// raised if a battle was announced.
    /// </summary>
    void DropSession()
    {
        _panel = null;
        _olderAgent = false;
        // Has to come before the cancellation and before the cached archery readings are cleared,
        // or it would log nothing useful.
        LogArcheryReturnBeforeDetach();
        _panelFailures = 0;
        if (_session?.IsAlive == true)
        {
            try
            {
                var cancelled = MeleeReturn.Cancel(_session, null, out var why);
                if (why.Length > 0) HostLog.Debug($"MELEE: previous-session return cancellation ({cancelled}): {why}");
            }
            catch (Exception ex)
            {
                HostLog.Debug("MELEE: previous-session return cancellation failed: " + ex.Message);
            }
        }
        _lastMeleeReturn = null;
        if (_session?.IsAlive == true)
        {
            try
            {
                var cancelled = ArcheryReturn.Cancel(_session, null, out var why);
                if (why.Length > 0) HostLog.Debug($"ARCHERY: previous-session return cancellation ({cancelled}): {why}");
            }
            catch (Exception ex)
            {
                HostLog.Debug("ARCHERY: previous-session return cancellation failed: " + ex.Message);
            }
        }
        _lastArcheryReturn = null;
        _lastArcheryNativeReturn = null;
        // Any code still holding this session sees IsCurrentSession turn false after this.
        _session?.Dispose();
        _session = null;
        _lastLogged = null;
        _load.Reset();
        _lastAttempt = null;
        _recordedBattleId = -1;
        ForgetTheSiege();
        _hoursAtTheAttach = null;
        _fell = null;
        // Cleared is raised here because RaiseTransitions will not see the battle go once the
        // session is gone.
        if (PackedHandle.IsPresent(_announcedBattleId))
        {
            _announcedBattleId = -1;
            try { Cleared?.Invoke(); }
            catch (Exception ex) { HostLog.Debug($"clearing the battle after CK3 went away: {ex}"); }
        }
    }

    /// <summary>
    /// Cancels the loop, waits up to 5 s for the thread, then drops CK3 and disposes the token.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        if (_thread.IsAlive) _thread.Join(TimeSpan.FromSeconds(5));
        Drop();
        _stop.Dispose();
    }

    static string FighterText(DuelFighter fighter) => $"{fighter.Name ?? "?"} ({fighter.Handle})";

    /// <summary>
    /// A null Stripped means CK3 said nothing, and is logged as the fighter's own armour.
    /// </summary>
    static string DressText(DuelFighter fighter) => fighter.Stripped switch
    {
        true => "stripped to the waist",
        false => "in duel armour",
        null => "unsaid (his own armour)",
    };

    static string PersonText(Ck3EventCharacter person) => $"{Ck3TournamentBouts.Who(person)} ({person.Handle})";

    /// <summary>
    /// Only a variable of type 1 is formatted through Ck3CourtGrandeur.Fixed; a missing variable or
    /// any other type is "unread".
    /// </summary>
    static string AptitudeText(Ck3EventCharacter person)
    {
        var aptitude = Ck3TournamentBouts.Variable(person, "contest_aptitude");
        if (aptitude is null || aptitude.Type != 1) return "unread";
        return Ck3CourtGrandeur.Fixed(aptitude.Payload);
    }

    /// <summary>
    /// Called during Ck3Session.TryOpen on the watcher thread, so the connecting status shows
    /// progress while the open runs.
    /// </summary>
    void ReportScan(Ck3ScanProgress progress)
    {
        _scan = progress;
        _status = _status with { Scan = progress };
    }

    static string PanelText(PanelState state) => state switch
    {
        PanelState.Open => "open",
        PanelState.Closed => "shut",
        _ => "not watched",
    };

    static string HoursText(uint? hours) => hours is { } value ? $"{value} hours" : "unread";

    /// <summary>
    /// Keeps the session so a fall noted in an earlier session is ignored by the reference
    /// comparison in WaitFor.
    /// </summary>
    sealed record FellSiege(Ck3Session Session, int Handle, uint? Hours);

    /// <summary>
    /// Calls the action directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// the captured synchronisation context.
    /// </summary>
    sealed class Straight : IProgress<Ck3ScanProgress>
    {
        readonly Action<Ck3ScanProgress> _report;

        public Straight(Action<Ck3ScanProgress> report) => _report = report;

        public void Report(Ck3ScanProgress value) => _report(value);
    }

    sealed class Loan : IDisposable
    {
        object? _gate;

        public Loan(object gate) => _gate = gate;

        public void Dispose()
        {
            // Interlocked.Exchange makes a second Dispose find null, so the gate is exited once
            // only.
            var gate = Interlocked.Exchange(ref _gate, null);
            if (gate is not null) Monitor.Exit(gate);
        }
    }

    /// <summary>
    /// One look's answer for duel, bout, melee and archery, each as an object, button state and
    /// reason; the contest parts default to hidden and empty.
    /// </summary>
    readonly record struct Duelling(
        DuelSnapshot? Duel, DuelButtonState DuelState, string? DuelWhy,
        Ck3TournamentBout? Bout, DuelButtonState BoutState, string? BoutWhy,
        Ck3TournamentMelee? Melee = null, DuelButtonState MeleeState = DuelButtonState.Hidden, string? MeleeWhy = null,
        Ck3TournamentArchery? Archery = null, DuelButtonState ArcheryState = DuelButtonState.Hidden, string? ArcheryWhy = null)
    {
        public static Duelling Of(BattleStatus status) =>
            new(status.Duel, status.DuelState, status.DuelRefusal,
                status.Bout, status.BoutState, status.BoutRefusal,
                status.Melee, status.MeleeState, status.MeleeRefusal,
                status.Archery, status.ArcheryState, status.ArcheryRefusal);

        /// <summary>
        /// Compares states and reasons, the duel by instance id, and bout, melee and archery
        /// through their Same helpers; one side null and the other not also counts as a change.
        /// </summary>
        public bool DiffersFrom(BattleStatus status) =>
            DuelState != status.DuelState || BoutState != status.BoutState
            || DuelWhy != status.DuelRefusal || BoutWhy != status.BoutRefusal
            || Duel?.InstanceId != status.Duel?.InstanceId
            || (Bout is null
                ? status.Bout is not null
                : status.Bout is null || !Ck3TournamentBouts.SameBout(Bout, status.Bout))
            || MeleeState != status.MeleeState || MeleeWhy != status.MeleeRefusal
            || MeleeChanged(Melee, status.Melee)
            || ArcheryState != status.ArcheryState || ArcheryWhy != status.ArcheryRefusal
            || (Archery is null
                ? status.Archery is not null
                : status.Archery is null || !Ck3TournamentArcheries.SameArchery(Archery, status.Archery));

        static bool MeleeChanged(Ck3TournamentMelee? one, Ck3TournamentMelee? other) =>
            one is null ? other is not null : other is null || !Ck3TournamentMelees.SameMelee(one, other);
    }

    /// <summary>
    /// The agent's reading of each screen, as one value; the screen parts default to Unknown.
    /// </summary>
    readonly record struct Panels(
        PanelState Battle, PanelState Siege,
        PanelState EventWindow = PanelState.Unknown, PanelState EventShown = PanelState.Unknown,
        PanelState Activity = PanelState.Unknown, PanelState EventPut = PanelState.Unknown)
    {
        public static readonly Panels Unknown = new(PanelState.Unknown, PanelState.Unknown, PanelState.Unknown,
                                                     PanelState.Unknown, PanelState.Unknown, PanelState.Unknown);

        /// <summary>
        /// Compares only the event window, shown event and activity screen; callers compare battle
        /// and siege separately, and EventPut never.
        /// </summary>
        public bool ScreensDifferFrom(BattleStatus status) =>
            EventWindow != status.EventWindowPanel || EventShown != status.EventShownPanel
            || Activity != status.ActivityPanel;
    }

    /// <summary>
    /// Prepare's answer: attach now, wait at CK3's menu, or wait for the player catch.
    /// </summary>
    enum Gate
    {
        Attach,
        AtMenu,
        WaitForCatch,
    }
}
