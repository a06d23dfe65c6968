/*
 * Builds the tray's status snapshot from the game watcher and battle reader, and runs the window's
 * long operations off the UI thread: starting a game, generating the realm-banner pack and looking
 * at that pack again. Two locks coordinate them. _realmBannerOperationGate guards the busy flags
 * that keep a Bannerlord start, banner generation and add-on builds from overlapping.
 * _realmBannerFilesGate serializes work on the pack files, so a status look cannot run during a
 * launch or a generation. Each operation claims its flag under the gate, works on a task, clears
 * the flag in a finally block and calls Tick on the UI, while _realmBannerStatusVersion lets a
 * status refresh that is older than a new generation drop its result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;
using JalleDex.Ck3;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Reads the watcher state and the battle status once each into locals, and builds the game and
    /// battle lines from those copies, so one snapshot stays consistent if the sources change while
    /// it is built.
    /// </summary>
    internal HostStatus Snapshot()
    {
        GamesState games = _watcher.State;
        BattleStatus battle = _battles.Status;
        // Arms are tried top to bottom, so while connecting a running scan wins over a problem,
        // which wins over the plain attaching text. A problem outside connecting comes before
        // readiness. A null status matches none of the property patterns and falls to "Not reading
        // CK3 yet". When AgentPresence.Board returns null for a ready player, the generic ready
        // line is used instead.
        string reading =
            Watching
                ? battle switch
                {
                    { Connecting: true, Scan: { } scan } =>
                        ScreenText.F($"Reading Crusader Kings — {scan}"),
                    { Connecting: true, Problem: { } problem } =>
                        problem.InLanguage(ScreenText.Language),
                    { Connecting: true } =>
                        ScreenText.L("Attaching to CK3. The first read searches the heap and is slow."),
                    { Problem: { } problem } =>
                        problem.InLanguage(ScreenText.Language),
                    { Ready: true, Player: { } player } =>
                        AgentPresence.Board(
                            AgentPresence.Decide(_battles.PanelWatched, _settings.AlwaysShowButton, _battles.OlderAgentInCk3),
                            player.Name)
                        ?? ScreenText.F($"Ready — reading {player.Name}'s campaign."),
                    { Connected: true } => ScreenText.L("Reading CK3."),
                    _ => ScreenText.L("Not reading CK3 yet.")
                }
                : ScreenText.L("Not watching — CK3 is being left alone.");
        // Same order as above for the second line. A scan shows regions and megabytes, with
        // BytesRead divided by 1024 twice in integer math, so 52,428,800 bytes shows 50 MB and
        // anything under 1 MB shows 0. With a null status, battle?.Connecting == true is false and
        // battle?.LastRead is null is true, so a watching host with no status yet reads "no read
        // yet".
        string timing =
            Watching && battle?.Connecting == true && battle.Scan is { } scanning
                ? ScreenText.F($"first read: {scanning.Regions:N0} regions, {scanning.BytesRead / 1024 / 1024:N0} MB")
                : Watching
                    ? battle?.Connecting == true
                        ? battle.Problem is null
                            ? ScreenText.L("attaching...")
                            : ScreenText.L("waiting for CK3 to finish loading")
                        : battle?.LastRead is null
                            ? ScreenText.L("no read yet")
                            : ScreenText.F($"read #{battle.Reads:N0} — {Ago(battle.Since)}, took {battle.LastReadMillis:N0} ms{(battle.Battle is { } l ? $"  ·  combat {l.Id} {l.StateName}" : string.Empty)}")
                    : ScreenText.L("not watching");
        // Ambiguity is tested before a waiting battle, so no single battle is offered while the
        // player fights in several at once. Battle! relies on Battle being set whenever
        // BattleWaiting is true. Other sides' battles are mentioned only while connected and only
        // when at least one is live.
        string battleLine =
            battle is null
                ? string.Empty
                : battle.Ambiguous
                    ? ScreenText.F($"You have armies in {battle.MyBattles} battles at once, and nothing says which one is meant.")
                    : battle.BattleWaiting
                        ? ScreenText.F($"A battle of yours is waiting — {Odds(battle.Battle!)}. Click the button over CK3 to fight it.")
                        : battle.Connected && battle.LiveBattles > 0
                            ? ScreenText.F($"{battle.LiveBattles} battle(s) are being fought on the map, none of them yours.")
                            : string.Empty;
        string ck3Line =
            games.Ck3.Running
                ? ScreenText.F($"Crusader Kings III — running (pid {games.Ck3.Pid})")
                : ScreenText.L("Crusader Kings III — not running");
        bool ck3Running = games.Ck3.Running;
        // The ", held" suffix is appended only while Bannerlord is running and BannerlordHeld is
        // true.
        string bannerLine =
            games.BannerlordUp.Running
                ? ScreenText.F($"Bannerlord — running (pid {games.BannerlordUp.Pid}){(BannerlordHeld ? ScreenText.A(", held") : string.Empty)}")
                : ScreenText.L("Bannerlord — not running");
        bool bannerRunning = games.BannerlordUp.Running;
        // The fraction is non-null only during a scan while connecting, so "no scan" stays
        // distinct from a scan at 0.
        double? scanFraction = battle is { Connecting: true, Scan: { } scanNow } ? scanNow.Fraction : null;
        // Both busy and the final ready argument also require Watching, so a reader that is still
        // connected reports neither once watching stops.
        bool busy = battle is { Connected: true } && Watching;
        return new HostStatus(
            ck3Line,
            ck3Running,
            bannerLine,
            bannerRunning,
            reading,
            busy,
            battleLine,
            timing,
            scanFraction,
            battle is { Ready: true } && Watching);
    }

    /// <summary>
    /// Picks the unit from the elapsed seconds. For example, 0.35 s gives "350 ms ago", 12.44 s
    /// gives "12.4s ago" and 130 s gives "2 min ago". 59.97 s stays in the seconds arm and prints
    /// "60.0s ago".
    /// </summary>
    private static string Ago(TimeSpan since) =>
        since.TotalSeconds switch
        {
            < 1 => ScreenText.F($"{since.TotalMilliseconds:N0} ms ago"),
            < 60 => ScreenText.F($"{since.TotalSeconds:N1}s ago"),
            _ => ScreenText.F($"{since.TotalMinutes:N0} min ago")
        };

    /// <summary>Where the game was found, or <see langword="null"/> while it has not been.</summary>
    internal GameInstall? Located(InstalledGame game) => _locations.Known(game);

    /// <summary>Whether <paramref name="game"/> is being started right now, so the button can say so.</summary>
    internal bool Starting(InstalledGame game) =>
        game == InstalledGame.Ck3 ? _startingCk3 : _startingBannerlord;

    /// <summary>
    /// The window reads these while the generation task writes them. Only the progress double goes
    /// through Volatile, matching its writers.
    /// </summary>
    internal bool GeneratingRealmBanners => _generatingRealmBanners;
    internal bool RealmBannersReady => _realmBannersReady;
    internal bool RealmBannersStale => _realmBannersStale;
    internal string RealmBannerStatus => _realmBannerStatus;
    internal double RealmBannerProgress => Volatile.Read(ref _realmBannerProgress);
    internal bool BattleOperationActive => _working;

    /// <summary>
    /// For Bannerlord, the busy checks and the claim of _startingBannerlord happen together under
    /// _realmBannerOperationGate. Generation tests that same flag under that lock, so a start and a
    /// generation cannot both begin. The CK3 flag is tested and set without a lock. forAnEditor is
    /// passed inverted as parks.
    /// </summary>
    internal void StartGameFromWindow(InstalledGame game, bool forAnEditor = false)
    {
        if (game == InstalledGame.Bannerlord)
        {
            // The hold is released before the checks below, so it stays released even when they
            // refuse the start.
            if (BannerlordHeld)
                SetBannerlordHold(false);

            bool preparingRealmBanners = false;
            bool preparingAddOn = false;
            bool steamUpdating = false;
            // Inside the lock the outcome is only recorded in locals, and the messages are
            // reported after the lock is released. The order is banner generation, then any add-on
            // or pack build, then shader preparation. Only when none is active is the starting
            // flag claimed.
            lock (_realmBannerOperationGate)
            {
                if (_generatingRealmBanners)
                {
                    preparingRealmBanners = true;
                }
                else if (_buildingShogunsBlade || _buildingShogunateEdition || _buildingKingsArms ||
                         PreparingCulturePacks || _preparingVlandianLances || _preparingRbmCulturePacks)
                {
                    preparingAddOn = true;
                }
                else if (_preparingShaders)
                {
                    steamUpdating = true;
                }
                else
                {
                    // A repeat click while Bannerlord is already starting returns without any
                    // message.
                    if (_startingBannerlord) return;
                    _startingBannerlord = true;
                }
            }
            if (preparingRealmBanners)
            {
                ReportText("Wait for the realm banners to be made before starting Bannerlord.");
                return;
            }

            if (preparingAddOn)
            {
                ReportText("Finish building the add-on before starting Bannerlord.");
                return;
            }

            if (steamUpdating)
            {
                ReportText("Wait for the shaders to be prepared before starting Bannerlord.");
                return;
            }
        }
        else
        {
            if (_startingCk3) return;
            _startingCk3 = true;
        }
        // Ticks before the task so the button can read Starting as true right away.
        OnUi(() => Tick());
        Task.Run(() =>
        {
            try
            {
                StartOutcome result;
                if (game == InstalledGame.Ck3)
                {
                    result = _starter.StartCk3();
                }
                else
                {
                    // When Bannerlord is not yet running, the pack status is looked at again with
                    // the current version before launch, and the reason is logged.
                    if (!_watcher.State.BannerlordUp.Running)
                        RefreshRealmBannerStatus(Volatile.Read(ref _realmBannerStatusVersion), "Bannerlord is starting");
                    // Goes through the files gate, so no pack look can overlap the launch itself.
                    result = StartBannerlordBetweenBannerLooks(parks: !forAnEditor);
                    // Culture packs are rechecked after every launch attempt, whether or not it
                    // started.
                    RecheckCulturePacks("Bannerlord started");
                }
                if (result.Started)
                    HostLog.Write(result.Message);
                else
                {
                    // A failed start, whether reported or thrown, drops the editor cover before
                    // the message. A success is only logged.
                    DropEditorCoverAfterFailedStart(game);
                    Report(result.Message);
                }
            }
            catch (Exception e)
            {
                DropEditorCoverAfterFailedStart(game);
                HostLog.Debug($"starting {GameInstalls.NameOf(game)}: {e}");
                ReportMessage($"Could not start {GameInstalls.NameOf(game)}: {e.Message}");
            }
            finally
            {
                // Clearing in finally keeps a thrown start from leaving the button stuck. The
                // Bannerlord flag is cleared under the same gate that set it.
                if (game == InstalledGame.Ck3) _startingCk3 = false;
                else lock (_realmBannerOperationGate) _startingBannerlord = false;
                OnUi(() => Tick());
            }
        });
    }

    /// <summary>
    /// Equipment-pack work returns at once with a message reported inside the lock. A generation
    /// already under way returns silently. Any other blocker records a localized message and its
    /// log form for after the lock. Otherwise the flag is claimed, ready is cleared, progress
    /// resets to 0 and the version is bumped, so a refresh that captured the old version discards
    /// its result.
    /// </summary>
    internal void GenerateRealmBannersFromWindow()
    {
        string? unavailable = null;
        string? unavailableLog = null;
        lock (_realmBannerOperationGate)
        {
            if (_buildingKingsArms || PreparingCulturePacks || _preparingVlandianLances || _preparingRbmCulturePacks)
            {
                ReportText("Finish preparing the equipment pack before refreshing realm banners.");
                return;
            }
            if (_generatingRealmBanners) return;
            if (_buildingShogunsBlade)
            {
                unavailable = ScreenText.F(
                    $"Wait for {ShogunsBladeName} to be built before refreshing realm banners.",
                    out unavailableLog);
            }
            else if (_buildingShogunateEdition)
            {
                unavailable = ScreenText.F(
                    $"Wait for {ShogunateEditionName} to be built before refreshing realm banners.",
                    out unavailableLog);
            }
            else if (_startingBannerlord)
            {
                unavailable = ScreenText.F(
                    $"Wait for Bannerlord to finish starting before refreshing realm banners.",
                    out unavailableLog);
            }
            else if (_working)
            {
                unavailable = ScreenText.F(
                    $"Finish the current JalleDex battle before refreshing realm banners.",
                    out unavailableLog);
            }
            else if (_watcher.State.BannerlordUp.Running)
            {
                unavailable = ScreenText.F(
                    $"Close Bannerlord before generating realm banners. It loads the finished pack once when it starts.",
                    out unavailableLog);
            }
            else
            {
                _generatingRealmBanners = true;
                _realmBannersReady = false;
                _realmBannerStatus = ScreenText.L("Realm banners — generating from your CK3 files…");
                Volatile.Write(ref _realmBannerProgress, 0);
                _realmBannerStatusVersion++;
            }
        }
        if (unavailable is not null)
        {
            Report(unavailable, unavailableLog ?? unavailable);
            return;
        }

        // liveExpected fixes whether CK3 was running at the click. liveFirst is set later on the
        // task, and the progress lambda captures it, so the bar's fractions shift once it is known
        // that live heraldry goes first.
        bool liveExpected = _watcher.State.Ck3.Running;
        bool liveFirst = false;
        Stopwatch clock = Stopwatch.StartNew();
        var times = new Ck3HeraldryStageTimes();
        var progress = new StraightProgress<Ck3HeraldryProgress>(step =>
        {
            // Each step is timed for the summary logged at the end. The fraction is published
            // through Volatile for RealmBannerProgress.
            times.Observe(step.Stage, clock.Elapsed);
            double fraction = Ck3HeraldryProgressBar.Fraction(step, liveExpected, liveFirst);
            Volatile.Write(ref _realmBannerProgress, fraction);
            _realmBannerStatus = ScreenText.F($"Realm banners — {fraction:P0}: {Describe(step)}");
        });
        OnUi(() => Tick());
        Task.Run(() =>
        {
            using RealmBannerFilesTurn turn = new(_realmBannerFilesGate);
            try
            {
                // Each install comes from what is already known, then a shallow search, then a
                // deep one, stopping at the first non-null result.
                GameInstall? writeTarget =
                    _locations.Known(InstalledGame.Ck3)
                    ?? _locations.Locate(InstalledGame.Ck3, deep: false)
                    ?? _locations.Locate(InstalledGame.Ck3, deep: true);
                GameInstall? bannerlord =
                    _locations.Known(InstalledGame.Bannerlord)
                    ?? _locations.Locate(InstalledGame.Bannerlord, deep: false)
                    ?? _locations.Locate(InstalledGame.Bannerlord, deep: true);
                if (writeTarget is null || bannerlord is null)
                {
                    // Names whichever games are missing, or both together.
                    object missing = writeTarget is null && bannerlord is null
                        ? ScreenText.A("CK3 and Bannerlord")
                        : writeTarget is null ? "CK3" : "Bannerlord";
                    SetRealmBannerFailureMessage(
                        $"JalleDex could not find {missing}. Set the game folder on the Options tab, then try again.");
                    return;
                }
                // Checked again on the task, since Bannerlord may have started after the check
                // under the gate.
                if (_watcher.State.BannerlordUp.Running)
                {
                    SetRealmBannerFailureMessage(
                        $"Close Bannerlord before generating realm banners. It loads the finished pack once when it starts.");
                    return;
                }
                // Taken before the game is read, so an update that is already rewriting what
                // would be read is not read.
                string? updating = SteamUpdatingGame(writeTarget, bannerlord);
                // CK3 is asked about first, so when both games are updating, CK3 is the one named.
                if (updating is not null)
                {
                    SetRealmBannerFailureMessage(
                        $"Steam is updating {updating}. Let it finish, then refresh realm banners.");
                    return;
                }

                // CK3's mounted files are read only when CK3 was running at the click.
                Ck3Files? liveMounted = liveExpected ? Ck3Files.Mounted(writeTarget.Executable) : null;
                // A live game's heraldry only goes before Bannerlord when CK3's own files say a
                // chosen mod brings heraldry of its own.
                Ck3Files? liveBrought = RealmBannerFiles.MakesModded(liveExpected, liveMounted) ? liveMounted : null;
                // Logs, for debugging, that CK3 loads mods but none of them brings heraldry, so
                // the pack is made from unmodded files.
                if (liveBrought is null && liveMounted is not null && liveMounted.HasMods)
                    HostLog.Debug("Realm banners: no mod CK3 loads brings heraldry of its own (" +
                        liveMounted.Describe() + "), so they are made for CK3 without mods.");
                liveFirst = liveBrought is not null;
                LiveRealmArms? live = null;
                // When modded heraldry is read, live arms come back through live. Otherwise both
                // modded and live stay null.
                Ck3HeraldrySources? modded = liveBrought is null ? null : ModdedHeraldry(liveBrought, progress, out live);
                // On failure, the last error issue's message goes to the log and the user sees
                // only the generic text.
                Ck3RealmBannerPackBuildResult result = Ck3RealmBannerPackBuilder.EnsureGenerated(
                    writeTarget.Executable, bannerlord.Root, false, null, null, progress, modded);
                if (!result.Succeeded)
                {
                    string reason = result.Issues.LastOrDefault(issue => issue.Severity == IssueSeverity.Error)?.Message
                        ?? "the private realm-banner pack could not be generated";
                    HostLog.Debug("Realm banners were not generated: " + reason);
                    SetRealmBannerFailureText("Realm banners could not be generated this time.");
                    return;
                }
                // Live realms are added on top of the pack. Arms already read with the modded
                // sources are packed directly. Without liveFirst, a session is opened to read the
                // running game. When liveFirst is set but no live arms came back, nothing is
                // added.
                int recorded = 0;
                if (live is not null)
                    recorded = LogLiveRealmBanners(LiveRealmBannerPackBuilder.Build(live, bannerlord.Root, null, progress));
                else if (!liveFirst)
                {
                    // Reports the reading stage at 0 of 1 before opening the session, so the bar
                    // moves while CK3 is attached.
                    progress.Report(new Ck3HeraldryProgress(Ck3HeraldryStage.ReadingGame, 0, 1));
                    using Ck3Session? session = OpenSession(out string description);
                    if (session is null)
                    {
                        HostLog.Message(
                            $"CK3 is not running with a game loaded, so each battle reads its realms' arms from your game when it is set up.");
                        HostLog.Debug("Realm banners: CK3 is not readable (" + description + ").");
                    }
                    else
                        recorded = LogLiveRealmBanners(LiveRealmBannerPackBuilder.Build(
                            session.Reader, bannerlord.Root, null, progress));
                }
                // Sampled after the build, so a Bannerlord started during generation is caught,
                // and the status then asks the user to restart it.
                bool bannerlordStartedWhileBanned = _watcher.State.BannerlordUp.Running;
                // The finished pack is looked at again. Anything but Ready goes through
                // ShowRealmBannerLook with a null catalog, which that method dereferences only for
                // Ready, and the ready state is not set.
                RealmBannerPackLook look = LookAtRealmBannerPack(out _, out _, out string updating2);
                if (look != RealmBannerPackLook.Ready)
                {
                    (string Title, string Message)? notice = ShowRealmBannerLook(look, null, updating2);
                    if (notice is { } petition) HostLog.Localized(petition.Title, petition.Message);
                    HostLog.Debug($"Realm banners refreshed ({result.TitleCount:N0} realms, in " +
                                  $"{clock.Elapsed.TotalSeconds:F1} s), but the pack looked at as it was finished is {look}.");
                    return;
                }
                // Written without the gate. _generatingRealmBanners stays true until the finally
                // block, which keeps a concurrent RefreshRealmBannerStatus from overwriting these.
                _realmBannersReady = true;
                _realmBannersStale = false;
                string status = RealmBannerReadyStatus(result.TitleCount, result.EntryCount);
                if (recorded > 0)
                    status = ScreenText.F($"{status} {recorded:N0} more read from your running game.");
                _realmBannerStatus = bannerlordStartedWhileBanned
                    ? ScreenText.F($"{status} Close it, then start Bannerlord from JalleDex to load this refresh.")
                    : status;
                if (recorded > 0)
                    HostLog.Message(
                        $"Realm banners refreshed: {result.TitleCount:N0} realms, {recorded:N0} more read from your running game, in {clock.Elapsed.TotalSeconds:F1} s.");
                else
                    HostLog.Message(
                        $"Realm banners refreshed: {result.TitleCount:N0} realms, in {clock.Elapsed.TotalSeconds:F1} s.");
                HostLog.Debug(
                    $"Generated the private CK3 realm-banner pack before Bannerlord launch: {result.TitleCount:N0} realm titles, {result.EntryCount:N0} " +
                    "prepared variants.");
                HostLog.Debug("Realm banners took " + times.Summary(clock.Elapsed) + ".");
                // The atlas summary is logged only when the pack catalog loads from the default
                // directory.
                if (Ck3HeraldryPackCatalog.TryLoad(Ck3HeraldryPackPath.DefaultDirectory, out Ck3HeraldryPackCatalog? inventory, out _)
                    && inventory is not null)
                    HostLog.Debug(
                        $"Heraldry atlas: {inventory.Manifest.IconCount:N0} of {8192:N0} icons in " +
                        $"{inventory.Manifest.Materials.Count:N0} atlases — every emblem and " +
                        "pattern CK3's coat-of-arms data can name, the template lists a generated coat of arms draws from included.");
                // Started outside JalleDex while the pack was being made.
                if (bannerlordStartedWhileBanned)
                    HostLog.Message(
                        $"Bannerlord was started outside JalleDex while the realm banners were being made. They are ready, but close Bannerlord and start it from JalleDex to load them.");
                // At most 12 issues are logged, either errors or those whose message mentions a
                // retained culture fallback.
                foreach (Issue notice in result.Issues.Where(
                             issue => issue.Severity == IssueSeverity.Error
                                      || issue.Message.Contains("retained their culture fallback", StringComparison.OrdinalIgnoreCase))
                                  .Take(12))
                    HostLog.Debug("Realm banners: " + notice.Message);
            }
            catch (Exception e)
            {
                HostLog.Debug($"generating the private CK3 realm-banner pack: {e}");
                SetRealmBannerFailureText("Realm banners could not be generated this time.");
            }
            finally
            {
                // Cleared in finally under the gate, so starts and rechecks are allowed again
                // after a failure or an early return.
                lock (_realmBannerOperationGate) _generatingRealmBanners = false;
                OnUi(() => Tick());
            }
        });
    }

    /// <summary>
    /// The files gate is held for the whole look, so it waits out a launch or a generation. The
    /// operation gate is nested inside it. The result is applied only if the version still matches
    /// and no generation is running. The notice is logged after both locks are released.
    /// </summary>
    private void RefreshRealmBannerStatus(int expectedVersion, string? why = null)
    {
        RealmBannerPackLook look;
        (string Title, string Message)? notice;
        lock (_realmBannerFilesGate)
        {
            look = LookAtRealmBannerPack(out Ck3RealmBannerPackCatalog? catalog, out _, out string updating);
            lock (_realmBannerOperationGate)
            {
                if (_realmBannerStatusVersion != expectedVersion || _generatingRealmBanners) return;
                notice = ShowRealmBannerLook(look, catalog, updating);
            }
        }
        if (notice is { } petition) HostLog.Localized(petition.Title, petition.Message);
        if (why is not null) HostLog.Debug($"Realm banners looked at again as {why}: {look}.");
    }

    /// <summary>
    /// Coalesces requests. Each sets the asked flag, and only the caller that wins the
    /// compare-exchange on the running flag starts a task. The reason goes into a plain field, so
    /// the last request's reason is the one logged.
    /// </summary>
    private void RecheckRealmBanners(string why)
    {
        if (_generatingRealmBanners) return; // it ends by looking at its own result
        _realmBannerRecheckWhy = why;
        Volatile.Write(ref _realmBannerRecheckAsked, 1);
        if (Interlocked.CompareExchange(ref _realmBannerRecheckRunning, 1, 0) != 0)
        {
            // A check is running; it looks again once it is done, so a burst of
            // requests is handled once rather than several times on top of each other.
            return;
        }
        Task.Run(() =>
        {
            // After the running flag is cleared, the outer condition catches a request that set
            // asked after the inner loop ended but failed its own compare-exchange. Without it,
            // that request would be lost until the next one.
            do
            {
                try
                {
                    // Asked is cleared before each refresh, so a request arriving mid-refresh
                    // causes exactly one more pass. Each pass reads the current version, so only a
                    // generation starting meanwhile makes it discard its result.
                    while (Interlocked.Exchange(ref _realmBannerRecheckAsked, 0) == 1 && !_generatingRealmBanners)
                        RefreshRealmBannerStatus(Volatile.Read(ref _realmBannerStatusVersion), _realmBannerRecheckWhy);
                }
                catch (Exception e)
                {
                    HostLog.Debug($"looking at the realm banners again: {e}");
                }
                finally
                {
                    Interlocked.Exchange(ref _realmBannerRecheckRunning, 0);
                }
            } while (Volatile.Read(ref _realmBannerRecheckAsked) == 1 &&
                     !_generatingRealmBanners &&
                     Interlocked.CompareExchange(ref _realmBannerRecheckRunning, 1, 0) == 0);
            // Ticks once after all passes rather than once per refresh.
            OnUi(() => Tick());
        });
    }

    /// <summary>
    /// Holding the files gate for the launch keeps any pack look from reading files that Bannerlord
    /// is loading as it starts.
    /// </summary>
    private StartOutcome StartBannerlordBetweenBannerLooks(bool parks = true)
    {
        lock (_realmBannerFilesGate)
            return _starter.StartBannerlord(parks);
    }

    /// <summary>
    /// Returns a notice only when the pack is out of date or being updated and the status text has
    /// changed, so repeated looks at the same stale pack notify once. A pack that is not prepared
    /// is never stale and gives no notice.
    /// </summary>
    private (string Title, string Message)? ShowRealmBannerLook(
        RealmBannerPackLook look, Ck3RealmBannerPackCatalog? catalog, string? updating)
    {
        // The ordinary case: the pack is ready and already shown as ready.
        if (look == RealmBannerPackLook.Ready && _realmBannersReady)
        {
            _realmBannersStale = false;
            return null;
        }
        string status;
        string notice = string.Empty;
        switch (look)
        {
            case RealmBannerPackLook.Ready:
                // catalog! relies on callers passing a catalog whenever the look is Ready. The
                // refresh path always supplies it from LookAtRealmBannerPack.
                status = RealmBannerReadyStatus(catalog!.TitleCount, catalog.EntryCount);
                break;
            case RealmBannerPackLook.OutOfDate:
                status = ScreenText.L(
                    "Realm banners — out of date: they no longer match CK3's or Bannerlord's files. Refresh them before your next fight.",
                    out notice);
                break;
            case RealmBannerPackLook.SteamUpdating:
                status = ScreenText.F(
                    $"Realm banners — Steam is updating {updating}. Refresh them once it has finished.",
                    out notice);
                break;
            default:
                status = ScreenText.L(
                    "Realm banners — not prepared yet. Generate them before starting Bannerlord.");
                break;
        }
        bool stale = look is RealmBannerPackLook.OutOfDate
            or RealmBannerPackLook.SteamUpdating;
        // Compared with the previous text before it is overwritten below, so the change test sees
        // the old status.
        bool demand = !string.Equals(status, _realmBannerStatus, StringComparison.Ordinal);
        _realmBannersReady = look == RealmBannerPackLook.Ready;
        _realmBannersStale = stale;
        _realmBannerStatus = status;
        return stale && demand ? (status, notice) : null;
    }

    /// <summary>
    /// The game currently taking an update from Steam, or <see langword="null"/>.
    /// </summary>
    private static string? SteamUpdatingGame(GameInstall ck3, GameInstall bannerlord)
    {
        // A fresh, disposed GameWatcher is polled for which games run. On those two exception
        // types it returns null, so generation goes ahead as if nothing were updating. Other
        // exceptions propagate to generation's catch.
        GamesState games;
        try
        {
            using var watcher = new GameWatcher();
            games = watcher.Poll();
        }
        catch (Exception failure) when (failure is InvalidOperationException or Win32Exception)
        {
            // Which games run could not be read, so Steam is not asked about them.
            HostLog.Debug("Realm banners: which games run could not be read (" +
                          failure.Message + "), so Steam's word on them is not asked.");
            return null;
        }
        // Each check gets the install root, a fixed number per game and whether that game is
        // running. CK3 is checked first.
        if (SteamAppUpdate.Updating(ck3.Root, 1158310, games.Ck3.Running))
            return "CK3";
        if (SteamAppUpdate.Updating(bannerlord.Root, 261550, games.BannerlordUp.Running))
            return "Bannerlord";
        return null;
    }
}
