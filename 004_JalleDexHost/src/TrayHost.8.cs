using System.Diagnostics;
using System.Runtime.InteropServices;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Ck3;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Whose painting the cover in front of the game takes: the campaign's loading-cover book is asked
    /// for the battle's province, read from the mounted CK3 stack. A cover that cannot be decided is
    /// JalleDex's.
    /// </summary>
    private LoadingWindow.Look CoverLook(Func<Ck3Session, int?> provinceOf)
    {
        try
        {
            string exePath;
            int? province;
            // The session is borrowed only to read the exe path and the province. The CK3 files
            // are loaded after it is given back, so it is not held during disk reads.
            using (_battles.BorrowSession(out var session))
            {
                // A missing or dead session decides nothing, so the cover is JalleDex's.
                if (session?.IsAlive is not true) return LoadingWindow.Look.JalleDex;
                exePath = session.ExePath;
                province = provinceOf(session);
            }

            var mounted = Ck3Files.Mounted(exePath);
            var titles = Ck3Titles.Load(mounted);
            // When the titles cannot be loaded, a null lookup is passed and the book decides
            // without de jure titles.
            Func<int, IReadOnlyList<string>> deJure = titles == null ? null : titles.DeJureOfProvince;
            // Only the answer "ShogunsBlade" changes the look. Every other answer, null included,
            // gives JalleDex.
            return LoadingCoverBook.Of(
                province,
                Ck3Regions.Load(mounted),
                deJure)
                == "ShogunsBlade"
                    ? LoadingWindow.Look.ShogunsBlade : LoadingWindow.Look.JalleDex;
        }
        /*
         * The host's cover, not the game's: an exception escaping it spins the whole app down,
         * which is not what a picture that could not be decided is worth.
         */
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            HostLog.Debug("  Could not tell whose cover this battle takes (" + e.Message
                + "); JalleDex's it is.");
            return LoadingWindow.Look.JalleDex;
        }
    }

    /// <summary>
    /// How many levies the battle's AI side fields, as the settings ask it. When the setting follows
    /// the module, whether RBM is loaded in the running Bannerlord decides it.
    /// </summary>
    private LevyStrength LevyStrengthFor(BannerlordReady signal, int runningPid, ProcessInstanceIdentity running)
    {
        // An explicit setting is returned as it stands, without asking Bannerlord which modules it
        // runs.
        if (_settings.LevyStrength != LevyStrength.FollowModule)
            return _settings.LevyStrength;

        var answer = RunningModules.Has("RBM", signal, runningPid, running, LauncherModuleIds);
        var fought = LevyArming.Resolve(_settings.LevyStrength, answer.Loaded);

        var note = answer.Said + (fought == LevyStrength.Full
            ? " The levies fight as CK3 declares them."
            : " The levies are armed from 1050, as \"follow RBM\" asks.");

        // Only evidence read from the module folder goes to the ordinary log. Other answers stay
        // in the debug log.
        if (answer.From == ModuleEvidence.Folder) HostLog.Write(note);
        else HostLog.Debug("  " + note);

        return fought;
    }

    private ProcessInstanceIdentity RunningBannerlord()
        => !_watcher.State.BannerlordUp.Running ? null
            : ProcessInstanceIdentity.Of(_watcher.State.BannerlordUp.Pid, null);

    /// <summary>
    /// The ceiling the settings put on Bannerlord's agent budget, resolved against the Bannerlord that
    /// is running now.
    /// </summary>
    internal BattleCapacityLimits CapacityLimits
    {
        get
        {
            var bannerlord = _watcher.State.BannerlordUp;
            return JalleDex.Core.Battlefield.BattleCapacityLimits.Resolve(
                bannerlord.Running, _settings.EngineCapacityEnabled,
                _settings.EngineAgentCapacity,
                ready: BannerlordReadySignal.Read(ApplyService.ExchangeDirectory),
                running: bannerlord.Running
                    ? ProcessInstanceIdentity.Of(bannerlord.Pid, null) : null);
        }
    }

    /// <summary>
    /// The module ids of the launcher's list; null when the order does not come from the launcher.
    /// </summary>
    private static IReadOnlyList<string> LauncherModuleIds()
    {
        try
        {
            var order = BannerlordModules.Order();
            // The ids are copied into a new list. A module order that does not come from the
            // launcher yields null.
            return order.FromLauncher ? [.. order.Ids] : null;
        }
        catch (Exception ex)
        {
            HostLog.Debug("Could not read the launcher's module list: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Freezes CK3 and holds the battle for a manual enactment. Idempotent: the settings switch, the
    /// files shown and ordinary work all call this.
    /// </summary>
    private bool FreezeCk3()
    {
        lock (_freezeGate)
        {
            var ck3 = _watcher.State.Ck3;
            // A freeze that belongs to an earlier CK3 pid is let go before anything is opened, so
            // the hold never lands on a process that is no longer the game.
            if (_freeze != null && ck3.Running && _freeze.Pid != ck3.Pid)
            {
                HostLog.Debug($"CK3 has restarted (pid {_freeze.Pid} -> {ck3.Pid}). "
                    + "Opening the new one for holding.");
                _freeze.Dispose();
                // After Dispose a failed thaw leaves the old process suspended, so the old freeze
                // is kept rather than replaced. It is retried from here and from
                // RetryThawIfStranded, and the new CK3 is adopted only once the old one has been
                // let go.
                if (_freeze.ThawFailed)
                {
                    HostLog.Message($"""
                        The CK3 that was running before is still frozen and could not be woken. JalleDex keeps trying; close it from Task Manager if it does not come back.
                        """);
                    HostLog.Debug($"The previous CK3 (pid {_freeze.Pid}) is STILL SUSPENDED and "
                        + "could not be released. Holding on to it and retrying; the new CK3 will be "
                        + "adopted once it lets go.");
                    return false;
                }
                _freeze = null;
            }
            // This opens a freeze only when none is held. Repeated calls reuse the same handle,
            // which is what makes this method idempotent.
            _freeze ??= GameFreeze.OpenRunning("ck3", GameFreeze.Ck3Marker);
        }

        // This is read outside the lock. A null here means the running CK3 could not be opened,
        // most often because of a privilege gap between the two processes.
        if (_freeze == null)
        {
            HostLog.Message($"""
                CK3 could not be paused. If CK3 was started as administrator, JalleDex has to be as well.
                """);
            return false;
        }

        if (_freeze.IsFrozen) return true;

        /*
         * CK3 is marked as held before the suspend runs, and the mark is taken back if the suspend
         * fails.
         */
        _battles.Ck3Held = true;
        var held = _freeze.Freeze();
        if (held) HostLog.Debug("CK3 HELD. It cannot resolve the battle now - and its window will not respond until it is let go.");
        else HostLog.Text("CK3 could not be paused.");
        if (!held) _battles.Ck3Held = false;
        return held;
    }

    /// <summary>
    /// Lets CK3 run again. Safe to call at any time: with nothing frozen it does nothing.
    /// </summary>
    private ThawOutcome ThawCk3()
    {
        /*
         * The Bannerlord start that holds CK3 is let go first; while it cannot be cancelled, CK3 stays
         * frozen and is reported as such.
         */
        if (!ReleaseHostLease(default))
        {
            HostLog.Debug("CK3 remains frozen because the active Bannerlord start could not yet be cancelled.");
            ReportMessage($"""
                CK3 is still frozen while Bannerlord finishes or cancels the battle it is starting. Try Un-freeze CK3 again in a moment.
                """);
            return ThawOutcome.Failed;
        }

        // The field is read once into a local, so every step below works on the same freeze
        // object.
        var freeze = _freeze;
        if (freeze == null) return ThawOutcome.NothingToDo;

        var outcome = freeze.Thaw();
        // The held mark is cleared whatever the outcome, including Failed. A still-suspended
        // CK3 is followed through ThawFailed and the retries, not through Ck3Held.
        _battles.Ck3Held = false;

        switch (outcome)
        {
            case ThawOutcome.Resumed:
                HostLog.Text("CK3 is running again.");
                break;
            case ThawOutcome.GameGone:
                HostLog.Debug("CK3 had already closed, so there was nothing to let go.");
                break;
            case ThawOutcome.Failed:
                HostLog.Debug("CK3 COULD NOT BE THAWED AND IS STILL SUSPENDED "
                    + $"(status 0x{freeze.LastStatus:X8}). It will be retried automatically every "
                    + "few seconds.");
                ReportMessage($"""
                    CK3 is still frozen: JalleDex could not wake it. It keeps trying, and Un-freeze CK3 on the window or the tray menu tries again now.
                    """);
                break;
        }

        return outcome;
    }

    /// <summary>
    /// Releases the games a previous run left frozen, and says what was released and what was not.
    /// </summary>
    private static void ReleaseStrandedGames()
    {
        ReleaseStranded("CK3", GameFreeze.Ck3Marker,
            "Save your game — the battle it was holding was never written back.");
        ReleaseStranded("Bannerlord", GameFreeze.BannerlordMarker,
            "It was parked rather than fighting, so nothing was lost.");
    }

    /// <summary>
    /// One game's marker: the release, and what is said about it.
    /// </summary>
    private static void ReleaseStranded(string game, string markerPath, string consequence)
    {
        ThawOutcome outcome;
        // A failure here is logged and ends this game's check only. ReleaseStrandedGames still
        // goes on to the other game.
        try { outcome = GameFreeze.ReleaseStranded(markerPath); }
        catch (Exception ex)
        {
            HostLog.Write(ex, "while checking whether " + game + " was left frozen");
            return;
        }

        switch (outcome)
        {
            case ThawOutcome.Resumed:
                HostLog.Message(
                    $"JalleDex closed last time with {game} frozen. It has been woken up. {consequence}");
                break;
            case ThawOutcome.Failed:
                HostLog.Message(
                    $"JalleDex closed last time with {game} frozen, and it could not be woken. Use Un-freeze {game} on the tray menu; if that fails too, close {game} from Task Manager.");
                break;
            case ThawOutcome.GameGone:
                HostLog.Debug($"A previous run left {game} suspended, but that {game} is gone. "
                    + "Nothing to release.");
                break;

            // When nothing was stranded, nothing is said.
            case ThawOutcome.NothingToDo:
            default:
                return;
        }
    }

    private void RetryThawIfStranded()
    {
        // This thaws only after an earlier attempt failed, so it is cheap to call on every poll.
        if (_freeze != null && _freeze.ThawFailed) ThawCk3();
    }

    /// <summary>Whether a freeze taken while waiting holds Bannerlord right now.</summary>
    internal bool BannerlordHeld { get { lock (_bannerlordFreezeGate) return _bannerlordFreeze?.IsFrozen == true; } }

    /// <summary>Whether the setting wants Bannerlord held whenever CK3 is the game being played. The
    /// overlay's switch reads it.</summary>
    internal bool BannerlordHoldWanted => _settings.HoldBannerlordWhileInCk3;

    /// <summary>
    /// Turns freezing Bannerlord while CK3 is played on or off, from the overlay's switch.
    /// </summary>
    internal void ToggleBannerlordHoldFromWindow() => SetBannerlordHold(!_settings.HoldBannerlordWhileInCk3);

    private void SetBannerlordHold(bool wanted)
    {
        _settings.HoldBannerlordWhileInCk3 = wanted;
        _settings.Save();
        RefreshBannerlordHoldSetting();
    }

    /// <summary>
    /// Applies the setting right away, from the overlay.
    /// </summary>
    internal void RefreshBannerlordHoldSetting()
    {
        var wanted = _settings.HoldBannerlordWhileInCk3;
        HostLog.Message($"Setting changed — Freeze Bannerlord while you play CK3: {(wanted ? ScreenText.A("on") : ScreenText.A("off"))}");

        // This only informs the player. Tick does not hold Bannerlord while _working.
        if (wanted && _working)
            ReportMessage($"""
                Bannerlord is fighting a battle, so it is not being held yet. It will be held as soon as you are back in Crusader Kings.
                """);

        /*
         * The Tick is the whole of applying it: held when it has to be, released the moment it stops
         * having to be.
         */
        Tick();
    }

    /// <summary>
    /// Holds Bannerlord while CK3 is the game being played: held once it has settled and is neither
    /// fighting nor starting, released when it has something to do, and left alone otherwise.
    /// </summary>
    private void ApplyBannerlordHold(GamesState state)
    {
        var bannerlord = state.BannerlordUp;
        // The stale freeze is dropped before deciding, so a hold below opens against the current
        // pid, or keeps retrying an old one that would not thaw.
        DropBannerlordFreezeIfStale(bannerlord);

        // Thanks to short-circuiting, the ready signal file is only read when every cheaper
        // condition already allows a hold.
        var settled = _settings.HoldBannerlordWhileInCk3 && bannerlord.Running
            && !_working && !_startingBannerlord && BannerlordHold.HasSettled(
                BannerlordReadySignal.Read(ApplyService.ExchangeDirectory),
                ProcessInstanceIdentity.Of(bannerlord.Pid, null));
        var decision = BannerlordHold.Decide(_settings.HoldBannerlordWhileInCk3,
            bannerlord.Running, _working, _startingBannerlord, settled);

        switch (decision)
        {
            case BannerlordHoldVerdict.Hold:
                // The released message is reset on Hold and Leave, so it is said once for each
                // stretch in which Bannerlord is running rather than held.
                _saidBannerlordReleased = false;
                FreezeBannerlord(bannerlord);
                break;
            case BannerlordHoldVerdict.Release:
                if (_settings.HoldBannerlordWhileInCk3 && !_saidBannerlordReleased)
                {
                    _saidBannerlordReleased = true;
                    HostLog.Debug(_working ? "Bannerlord is running rather than held: it has a battle to fight."
                        : _startingBannerlord ? "Bannerlord is running rather than held: it is still starting."
                            : "Bannerlord is running rather than held: it has not said it has finished loading (its menu or the custom battle screen).");
                }

                ThawBannerlord();
                break;
            case BannerlordHoldVerdict.NothingToDo:
            default:
                _saidBannerlordReleased = false;
                break;
        }
    }

    /// <summary>
    /// A freeze over a process that is no longer the one running is let go. A failed release is kept
    /// and retried on the next poll.
    /// </summary>
    private void DropBannerlordFreezeIfStale(GamePresence bannerlord)
    {
        lock (_bannerlordFreezeGate)
        {
            // Nothing is done while the freeze belongs to the Bannerlord still running under the
            // same pid.
            if (_bannerlordFreeze == null || (bannerlord.Running && _bannerlordFreeze.Pid == bannerlord.Pid))
                return;

            _bannerlordFreeze.Dispose();

            if (_bannerlordFreeze.ThawFailed)
            {
                HostLog.Message($"""
                    The Bannerlord that was running before is still frozen and could not be woken. JalleDex keeps trying.
                    """);
                HostLog.Debug($"Bannerlord (pid {_bannerlordFreeze.Pid}) is STILL SUSPENDED and "
                    + "could not be released. Holding on to it and retrying.");
                // The freeze stays in the field so the next poll retries the release, and
                // FreezeBannerlord reuses it instead of opening the new process.
                return;
            }

            _bannerlordFreeze = null;
            // The failure flag is reset, so a failure with the next Bannerlord is said again.
            _saidBannerlordHoldFailed = false;
        }
    }

    /// <summary>
    /// Opens Bannerlord's freeze once, and says the one thing that needed saying.
    /// </summary>
    private bool FreezeBannerlord(GamePresence bannerlord)
    {
        if (!bannerlord.Running) return false;

        /*
         * Under the lock only the handle is opened, never the freeze itself, so nothing that asks
         * about Bannerlord waits on the suspend.
         */
        GameFreeze freeze;
        lock (_bannerlordFreezeGate)
        {
            // An existing freeze is reused. Only a null field opens a new handle, and
            // DropBannerlordFreezeIfStale clears the field once its process is gone.
            _bannerlordFreeze ??= GameFreeze.Open(bannerlord.Pid, GameFreeze.BannerlordMarker);
            freeze = _bannerlordFreeze;
        }

        if (freeze == null)
        {
            SayBannerlordHoldFailed("""
                Bannerlord could not be frozen while you play CK3. If Bannerlord was started as administrator, JalleDex has to be as well.
                """,
                $"Bannerlord (pid {bannerlord.Pid}) could not be opened to freeze it.");
            return false;
        }

        if (freeze.IsFrozen)
        {
            _bannerlordMinimiseAsked = null;
            return true;
        }

        /*
         * ONLY ONCE IT STANDS MINIMISED, or once the wait for that has run out.
         *
         * Where Bannerlord is already minimised the freeze can simply be taken: it opens no
         * transition and moves no focus.
         */
        var handle = bannerlord.Pid == freeze.Pid ? bannerlord.Handle : (nint)0;
        var minimised = NativeWindows.IsMinimised(handle);
        // Before the first minimise request the wait counts as zero, so the first poll always asks
        // to minimise whenever a handle is known and the window is not already minimised.
        var waited = _bannerlordMinimiseAsked is { } asked ? DateTime.UtcNow - asked : TimeSpan.Zero;

        if (BannerlordHold.FreezeStep(hasWindow: handle != IntPtr.Zero,
                minimised, waited) is BannerlordFreezeStep.MinimiseFirst)
        {
            // The timestamp is set only on the first request, so the wait is measured from then.
            // Minimise is asked again on every poll until FreezeStep allows the freeze.
            if (_bannerlordMinimiseAsked == null)
            {
                _bannerlordMinimiseAsked = DateTime.UtcNow;
                HostLog.Debug($"Bannerlord (pid {freeze.Pid}) is minimised before it is held.");
            }
            NativeWindows.Minimise(handle);
            // The caller sees false, and the next poll comes back here to check whether the window
            // has minimised or the wait has run out.
            return false;
        }

        if (handle != IntPtr.Zero && !minimised)
        {
            HostLog.Debug("Bannerlord's window did not minimise within "
                + $"{BannerlordHold.MinimiseWait.TotalSeconds:0} s; it is held as it is.");
        }

        // The stamp is cleared once the freeze is attempted, so a later hold starts a fresh
        // minimise wait.
        _bannerlordMinimiseAsked = null;

        if (freeze.Freeze())
        {
            // The failure flag is reset on success, so a later failure is reported once more.
            _saidBannerlordHoldFailed = false;
            HostLog.Text("Bannerlord is frozen while you play CK3, and wakes when a battle needs it.");
            HostLog.Debug($"Bannerlord HELD (pid {freeze.Pid}).");
            return true;
        }

        SayBannerlordHoldFailed(
            "Bannerlord could not be frozen while you play CK3.",
            $"Bannerlord (pid {freeze.Pid}) could not be held (status 0x{freeze.LastStatus:X8}).");
        return false;
    }

    /// <summary>
    /// Says once that Bannerlord could not be held: the message for the player, the detail for the
    /// record.
    /// </summary>
    private void SayBannerlordHoldFailed(string message, string detail)
    {
        if (_saidBannerlordHoldFailed) return;

        _saidBannerlordHoldFailed = true;
        HostLog.Write(message);
        HostLog.Debug(detail);
    }

    /// <summary>
    /// Lets Bannerlord run again. Safe with nothing frozen.
    /// </summary>
    private ThawOutcome ThawBannerlord()
    {
        GameFreeze freeze;
        // The field is copied under the lock and the thaw runs outside it. Callers asking
        // BannerlordHeld then never wait on the resume.
        lock (_bannerlordFreezeGate) freeze = _bannerlordFreeze;
        if (freeze == null || !freeze.IsFrozen) return ThawOutcome.NothingToDo;

        /*
         * Bannerlord's window is NOT shown here: it is left in the state the player put it in.
         */
        var outcome = freeze.Thaw();

        switch (outcome)
        {
            case ThawOutcome.Resumed:
                HostLog.Debug($"Bannerlord released (pid {freeze.Pid}).");
                break;
            case ThawOutcome.GameGone:
                HostLog.Debug("Bannerlord had already closed, so there was nothing to let go.");
                break;
            case ThawOutcome.Failed:
                HostLog.Debug($"BANNERLORD COULD NOT BE RESUMED and is still suspended (pid {freeze.Pid}, "
                    + $"status 0x{freeze.LastStatus:X8}). It is retried on every poll.");
                ReportMessage($"""
                    Bannerlord is still frozen: JalleDex could not wake it. It keeps trying, and Un-freeze Bannerlord tries again now.
                    """);
                break;
        }

        return outcome;
    }

    /// <summary>
    /// Lets Bannerlord go for the fight: false only while it is still frozen.
    /// </summary>
    private bool ReleaseBannerlordForTheFight()
    {
        // Done, Gone and NotNeeded all let the fight go ahead. Only a Bannerlord that is still
        // suspended holds it back.
        var mayProceed = ThawBannerlord() is not ThawOutcome.Failed;

        return mayProceed;
    }

    /// <summary>
    /// Keeps the cover up until Bannerlord says its battle scene is rendering, the load ends or is
    /// cancelled, or five minutes pass.
    /// </summary>
    private void WaitForBattleScene(BattleRequest request, string hostLeaseId)
    {
        var directory = ApplyService.ExchangeDirectory;

        /*
         * The ready signal counts only when it came from the Bannerlord that is running now.
         */
        var running = RunningBannerlord();
        var covered = BannerlordReadySignal.Read(directory);

        // Without a ready signal from the Bannerlord running now that declares cover version 1,
        // this returns at once and the cover does not wait for the scene.
        if (covered?.IsFrom(running) != true || covered.LoadingCoverVersion != 1) return;
        var wait = Stopwatch.StartNew();

        HostLog.Debug($"BATTLE COVER ({request.BattleId}): waiting for scene rendering before uncovering Bannerlord.");

        BattleResult result = null;
        string error = null;
        // Polling every 50 ms for five minutes is at most about 6000 checks of the exchange
        // folder.
        while (wait.Elapsed < TimeSpan.FromMinutes(5))
        {
            // A result file counts as finished only when its BattleId is this battle's, so a
            // leftover result from an earlier battle does not end the wait.
            var finished = File.Exists(ApplyService.DefaultResultPath)
                && ContractJson.TryRead(ApplyService.DefaultResultPath, ref result, ref error)
                && result?.BattleId == request.BattleId;
            if (finished)
            {
                // The return cover is shown before leaving, so the screen stays covered between
                // the finished battle and the way back to CK3.
                _returnCover?.Show();
                _returnCover?.CoverIfRequested();
            }

            // The end conditions are checked before the ready signal: a load that ended, was
            // refused, went stale or lost its lease or process closes the cover, and is never
            // reported as scene rendering.
            if (!IsHostLeaseActive(hostLeaseId)
                || !_watcher.State.BannerlordUp.Running
                || _watcher.State.BannerlordUp.Pid != running.Pid
                || !BattleLoadingCoverSignal.IsCovered(directory, hostLeaseId, DateTime.UtcNow)
                || File.Exists(BattleRequestFiles.CanonicalArchivePath(directory, "refused", request.BattleId))
                || File.Exists(BattleRequestFiles.CanonicalArchivePath(directory, "stale", request.BattleId))
                || finished)
            {
                HostLog.Debug($"BATTLE COVER ({request.BattleId}): load ended or was cancelled; closing the cover.");
                return;
            }

            if (BattleLoadingCoverSignal.IsReady(directory, hostLeaseId, request.BattleId))
            {
                HostLog.Debug($"BATTLE COVER ({request.BattleId}): scene rendering after "
                    + $"{wait.Elapsed.TotalSeconds:0.00} s; uncovering before the intro starts.");
                return;
            }

            Thread.Sleep(50);
        }

        HostLog.Debug($"BATTLE COVER ({request.BattleId}): no scene signal within five minutes; "
            + "returning the screen to Bannerlord.");
    }

    /// <summary>
    /// Arms the way back to CK3 for a battle that is not yet finished, so it can be put up before the
    /// finish.
    /// </summary>
    private void ArmReturnCover(string battleId, string hostLeaseId)
    {
        // Any cover armed for an earlier battle is closed first, so at most one armed cover
        // exists.
        CloseReturnCover();
        _returnCover = new BattleReturnCover(
            ApplyService.ExchangeDirectory, hostLeaseId, battleId,
            () => LoadingWindow.Show(OnUiWait, ScreenText.L("Back to Crusader Kings..."),
                _returnLook, _settings));
    }

    /// <summary>
    /// Puts the cover up for the way back, for the player and for the finish.
    /// </summary>
    private IDisposable BeginReturnCover()
    {
        if (_returnCover is { } early)
        {
            early.Show();
            // The armed cover's ownership passes to the caller. The field is cleared so
            // CloseReturnCover does not dispose it a second time.
            _returnCover = null;
            return early;
        }

        return LoadingWindow.Show(OnUiWait, ScreenText.L("Back to Crusader Kings..."),
            _returnLook, _settings);
    }

    /// <summary>
    /// Closes the way back armed before the battle is finished, if it is still there.
    /// </summary>
    private void CloseReturnCover()
    {
        var early = _returnCover;
        // The field is cleared before Dispose, so a second call disposes nothing.
        _returnCover = null;
        early?.Dispose();
    }

    /// <summary>
    /// Brings Bannerlord up from CK3. With no Bannerlord window there is nowhere to switch to, and CK3
    /// is only minimised.
    /// </summary>
    private bool GoToBannerlord()
    {
        var bannerlord = _watcher.State.BannerlordUp;
        if (!bannerlord.HasWindow)
        {
            HostLog.Debug("Bannerlord is not running, so there is nowhere to switch to. CK3 is left "
                + "minimised and held; starting Bannerlord will pick the battle up.");
            NativeWindows.Minimise(_watcher.State.Ck3.Handle);
            return false;
        }

        NativeWindows.SwitchTo(_watcher.State.Ck3.Handle, bannerlord.Handle);
        HostLog.Text("Over to Bannerlord. CK3 is paused until the battle is done.");
        return true;
    }

    /// <summary>
    /// Hands the battle back to CK3: thaws it and brings its window forward behind the return cover.
    /// </summary>
    /// <param name="alreadyCovered">true when the caller already holds the cover up, so none is put up
    /// here.</param>
    private ThawOutcome GoToCk3(bool alreadyCovered = false)
    {
        // A using over null is allowed. A cover put up here stays up until the method returns,
        // which is after the thaw, the window switch and the pause below.
        using var _ = alreadyCovered ? null : BeginReturnCover();

        // CK3 is thawed before its window is brought forward, since a suspended process cannot
        // respond to the switch.
        var outcome = ThawCk3();
        var ck3 = _watcher.State.Ck3;
        if (ck3.HasWindow) NativeWindows.SwitchTo(_watcher.State.BannerlordUp.Handle, ck3.Handle);

        // This pause keeps the return cover in front while CK3's window comes up, before the cover
        // is disposed.
        Thread.Sleep(1500);
        return outcome;
    }

    /// <summary>
    /// Says an English line in the player's language, keeping the English for the log.
    /// </summary>
    private void ReportText(string english)
        => Report(ScreenText.L(english), english);

    /// <summary>
    /// Says a formatted line in the player's language through <see cref="ScreenText.F"/>, keeping the
    /// English for the log.
    /// </summary>
    private void ReportMessage(FormattableString english)
        => Report(ScreenText.F(english),
            english.ToString(System.Globalization.CultureInfo.CurrentCulture));

    private void Report(string message)
        => Report(message, message);

    private void Report(string message, string english)
    {
        HostLog.Localized(message, english);
        // This goes through OnUi, so it can be called from any thread. The balloon asks for seven
        // seconds.
        OnUi(() => _tray.ShowBalloonTip(7000, "JalleDex", message, ToolTipIcon.Warning));
    }

    /// <summary>
    /// A line that is not something the player has to act on: said where they can look, but not
    /// as a warning.
    /// </summary>
    private void Tell(string message)
        => OnUi(() => _tray.ShowBalloonTip(7000, "JalleDex", message, ToolTipIcon.Info));

    /// <summary>
    /// The folder the battles' stories are kept in.
    /// </summary>
    private static string BattlesFolder => JalleDexPaths.Folder("battles");

    /// <summary>
    /// Keeps a battle's story, if there is one.
    /// </summary>
    private static void KeepStory(BattleStory story)
    {
        if (story != null) SaveStory(story);
    }

    /// <summary>
    /// Saves the story in the battles folder and keeps its pictures beside it.
    /// </summary>
    private static void SaveStory(BattleStory story)
    {
        var kept = story.Save(BattlesFolder);
        if (kept == null)
        {
            HostLog.Debug($"The story of {story.BattleId} could not be kept in {BattlesFolder}.");
            return;
        }

        KeepPicture(story, kept);
    }

    /// <summary>
    /// <p>The pictures of a battle that was fought are kept beside its story, with the same name: the
    /// intro and each of its cards.</p>
    ///
    /// <p>A battle that never was a fight keeps its story but not its pictures: what was taken is
    /// removed.</p></summary>
    private static void KeepPicture(BattleStory story, string kept)
    {
        var result = story.Result;
        if (result == null) return;

        // Only "victory" and "defeat" count as fought. Any other outcome, or a missing one, has
        // its pictures deleted.
        var fought = result.Outcome is "victory" or "defeat";

        void Keep(string taken, string picture, string what)
        {
            try
            {
                // A picture that was never taken is skipped without a word.
                if (!File.Exists(taken)) return;

                if (fought)
                {
                    // An existing picture of the same name is overwritten.
                    File.Move(taken, picture, true);
                    HostLog.Debug($"The picture of {story.BattleId}'s {what} is kept beside its story: {Path.GetFileName(picture)}.");
                    return;
                }

                File.Delete(taken);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                or ExternalException or OutOfMemoryException)
            {
                HostLog.Debug($"The picture of {story.BattleId}'s {what} could not be kept: {e.Message}");
            }
        }

        // The banner painting is done before the snips are moved, and only for a fought battle.
        if (fought) ChronicleBannerPainting.After(kept, story);

        Keep(BattleSnip.Taken(ApplyService.ExchangeDirectory, story.BattleId),
            BattleSnip.KeptBeside(kept), "intro");

        foreach (var card in BattleSnip.Cards)
        {
            var taken = BattleSnip.Taken(ApplyService.ExchangeDirectory, story.BattleId, card);
            var picture = BattleSnip.KeptBeside(kept, card);
            var what = card switch
            {
                "scoreboard" => "scoreboard",
                "keep-scoreboard" => "keep's scoreboard",
                _ => "intro's " + card + " card",
            };
            Keep(taken, picture, what);
        }
    }

    /// <summary>
    /// Writes the end of a battle's story to the log, in the player's language and in English, and
    /// keeps it.
    /// </summary>
    private static void FinishStory(BattleStory story)
    {
        if (story == null) return;

        // After(null) gives the player's language and After("english") the English line, both
        // written as one block.
        HostLog.WriteBlock(story.After(null), story.After("english"));
        SaveStory(story);
    }

    /// <summary>
    /// Counts the war a battle belonged to, away from the calling thread.
    /// </summary>
    private void CountInTheWar(BattleStory told, WarToCount count)
        => _ = Task.Run(() => RunRecordedWarCount(count, told));

    /// <summary>Marshals <paramref name="action"/> onto the UI thread: the overlay's once it has a
    /// handle, the host's synchronization context otherwise.</summary>
    private void OnUi(Action action)
    {
        // BeginInvoke does not wait. Before the overlay has a handle the action is posted to the
        // host's context, and if there is none either, the action is dropped.
        if (_button.IsHandleCreated) { _button.BeginInvoke(action); return; }

        _ui?.Post(_ => action(), null);
    }

    /// <summary>
    /// Brings the overlay button up to date with the games and the battle watcher, once watching
    /// has begun.
    /// </summary>
    private void FollowTheScreens()
    {
        if (!_watchBegun) return;
        UpdateButton(_watcher.State, _battles.Status);
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the overlay's thread and waits for it; nothing runs before
    /// the overlay has a handle.
    /// </summary>
    private void OnUiWait(Action action)
    {
        // Without a handle the action is never run, and the call returns at once.
        if (_button.IsHandleCreated) _button.Invoke(action);
    }

    /// <summary>
    /// Whether the host is watching for battle requests: begun, and not paused.
    /// </summary>
    internal bool Watching => _watchBegun && !_battles.Paused;

    /// <summary>
    /// Pauses or resumes watching for battle requests, from the overlay's button.
    /// </summary>
    internal void SetWatching(bool watching)
    {
        _battles.Paused = !watching;
        // Resuming also makes sure watching has begun. Tick then applies the new state either way.
        if (watching) BeginWatching();
        Tick();
    }
}
