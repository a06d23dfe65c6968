/*
 * Runs three operations started from the window, all reporting through shared status fields:
 * installing the XIIIc Armory download, importing the Medieval II speeches, and handing a CK3
 * tournament melee to Bannerlord and arming its team result back in CK3. The install and the
 * import check and set their busy flags under _realmBannerOperationGate and refuse while other
 * listed operations are active. They then work on a thread-pool task that publishes progress
 * through Volatile writes and a status string, and in a finally they clear the flag and call Tick
 * on the UI thread. FightMelee follows a fixed order: prepare the return in CK3, freeze CK3,
 * stage, wait for Bannerlord's result, validate it and arm it, and its finally undoes whatever was
 * taken. An armed melee leaves a pending ticket that OnMeleeReturnChanged settles when CK3 reports
 * back with that ticket's token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.MedievalSpeeches;

namespace JalleDex.Host
{
    internal sealed partial class TrayHost : ApplicationContext
    {
        /// <summary>Installs the finished XIIIc Armory download from its own window.</summary>
        internal void InstallXiiicArmoryFromWindow(string download)
        {
            // Looked up before the gate is taken; a null root becomes the refusal below rather
            // than a failure inside the background task.
            var bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
            string? refusal = null;
            string? refusalEnglish = null;
            lock (_realmBannerOperationGate)
            {
                // A second request while an install runs returns silently, with no refusal
                // message, so the first install keeps its progress state.
                if (_buildingLateCultures) { return; }
                // Any of these flags being set means another operation is in progress, so this one
                // is refused instead of queued.
                if (_generatingRealmBanners || EquipmentPreparationActive || _startingBannerlord || _working)
                {
                    refusal = ScreenText.L("Finish the current operation before preparing the late culture packs.", out refusalEnglish!);
                }
                else if (_watcher.State.BannerlordUp.Running)
                {
                    refusal = ScreenText.L("Close Bannerlord before preparing the late culture packs.", out refusalEnglish!);
                }
                else if (bannerlord == null)
                {
                    refusal = ScreenText.L("Choose Bannerlord's folder first.", out refusalEnglish!);
                }
                else
                {
                    // The flag is set inside the same lock as the checks, so two callers cannot
                    // both pass them and start parallel installs. The failure flag and progress
                    // are reset so the window does not show the previous run's outcome.
                    _buildingLateCultures = true;
                    _lateCulturesBuildFailed = false;
                    Volatile.Write(ref _lateCulturesProgress, 0);
                    // The starting message formats 0.0 as a percentage, so it reads as zero
                    // percent before the first progress callback arrives.
                    _lateCulturesBuildMessage = ScreenText.F(
                        $"XIIIc Armory — installing from your download: {0.0:P0}…");
                }
            }
            // Refusals are reported only after the lock is released, so Report never runs while
            // the gate is held.
            if (refusal != null)
            {
                Report(refusal, refusalEnglish ?? refusal);
                return;
            }
            // Tick is queued on the UI thread so the window shows the new busy state and starting
            // message straight away.
            OnUi(() => Tick());

            _ = Task.Run(() =>
            {
                try
                {
                    // Each fraction is clamped to 0..1 before it is stored as progress, while the
                    // message formats the raw value. For example, 0.37 is stored as 0.37 and shown
                    // as 37%, and 1.02 is stored as 1.
                    var measured = new StraightProgress<double>(fraction =>
                    {
                        Volatile.Write(ref _lateCulturesProgress, Math.Clamp(fraction, 0, 1));
                        _lateCulturesBuildMessage = ScreenText.F(
                            $"XIIIc Armory — installing from your download: {fraction:P0}…");
                    });
                    // The Bannerlord root captured before the lock is non-null here because a null
                    // root was refused. The returned destination is used only in the debug line
                    // below.
                    var installed = ModuleDownloadInstall.Install(
                        bannerlord, download, ModuleDownloadInstall.XiiicArmory(), measured);
                    _lateCulturesBuildMessage = ScreenText.L(
                        "XIIIc Armory is installed. Prepare the late culture packs next.",
                        out var doneEnglish);
                    HostLog.Localized(_lateCulturesBuildMessage, doneEnglish);
                    HostLog.Debug($"XIIIc Armory installed from {download} into {installed}.");
                }
                catch (Exception exception)
                {
                    // Any exception type marks the build as failed and puts its message in the
                    // status the window shows; the full exception goes only to the debug log.
                    _lateCulturesBuildFailed = true;
                    _lateCulturesBuildMessage = ScreenText.F(
                        $"XIIIc Armory was not installed: {exception.Message}", out var failEnglish);
                    HostLog.Debug($"Installing XIIIc Armory: {exception}");
                    HostLog.Localized(_lateCulturesBuildMessage, failEnglish);
                }
                finally
                {
                    _lateCulturesChecked = DateTime.MinValue;
                    // The busy flag is cleared in the finally under the same gate the checks use,
                    // so a failed install still lets the next one start.
                    lock (_realmBannerOperationGate) { _buildingLateCultures = false; }
                    // This UI callback runs after both success and failure.
                    OnUi(() =>
                    {
                        CulturePacksWorkedOn("XIIIc Armory was installed");
                        Tick();
                    });
                }
            });
        }

        /// <summary>Whether the Medieval II speeches are being imported right now.</summary>
        internal bool ImportingMedievalSpeeches => _importingMedievalSpeeches;

        /// <summary>Whether the last import failed outright.</summary>
        internal bool MedievalSpeechImportFailed => _medievalSpeechImportFailed;

        /// <summary>What the last import reported.</summary>
        internal string? MedievalSpeechImportStatus => _medievalSpeechImportStatus;

        /// <summary>How far the running import has got, between 0 and 1.</summary>
        internal double MedievalSpeechImportProgress =>
            Volatile.Read(ref _medievalSpeechImportProgress);

        /// <summary>
        /// Medieval II, looked up again at most every ten seconds, or at once when the chosen
        /// source has changed, rather than every time the window asks.
        /// </summary>
        internal MedievalIIInstall? MedievalIINow()
        {
            var source = _settings.MedievalIISource;
            // The cached answer is reused only when the source setting is unchanged and the last
            // look was under ten seconds ago. For example, a look 4 s ago with the same folder
            // returns the cached install, while a new folder or a look 11 s ago calls Find. A null
            // result is cached just the same.
            if (_medievalIICheckedSource == source && DateTime.UtcNow - _medievalIIChecked < TimeSpan.FromSeconds(10))
            {
                return _medievalII;
            }
            // Only IO and access errors are caught and treated as not found. Any other exception
            // leaves the cache fields untouched and reaches the caller.
            try { _medievalII = MedievalIIInstalls.Find(source, null); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                HostLog.Debug("Looking for Medieval II: " + exception.Message);
                _medievalII = null;
            }
            // Source and time are recorded after success or a caught failure, so a failing folder
            // is not scanned again until the ten seconds pass.
            _medievalIICheckedSource = source;
            _medievalIIChecked = DateTime.UtcNow;
            return _medievalII;
        }

        /// <summary>
        /// The imported speech pack, re-read from the saved file at most every half-minute.
        /// </summary>
        internal M2twSpeechPack? MedievalSpeechPackNow()
        {
            // Setting _medievalSpeechPackChecked to DateTime.MinValue, as a successful import
            // does, makes this difference huge and forces a re-read on the next call.
            if (DateTime.UtcNow - _medievalSpeechPackChecked < TimeSpan.FromSeconds(30))
            {
                return _medievalSpeechPack;
            }
            // Whatever Read returns, including null, is kept for the next thirty seconds.
            _medievalSpeechPack = M2twSpeechPack.Read(JalleDexPaths.DataRoot);
            _medievalSpeechPackChecked = DateTime.UtcNow;
            return _medievalSpeechPack;
        }

        /// <summary>Imports the Medieval II speeches from the window: from the copy chosen
        /// there if a choice was made, saving that choice first. Returns at once; the import
        /// runs in the background.</summary>
        internal void ImportMedievalSpeechesFromWindow(string? chosenFolder)
        {
            string? refusal = null;
            string? refusalEnglish = null;
            MedievalIIInstall? install = null;
            lock (_realmBannerOperationGate)
            {
                // A running import makes a second call return with no message and no change; in
                // particular, a newly chosen folder is not saved then.
                if (_importingMedievalSpeeches) { return; }
                // A chosen folder is saved, and the cached lookup invalidated, before the busy and
                // install checks run, so the choice persists even when the import is refused
                // below.
                if (chosenFolder != null)
                {
                    _settings.MedievalIISource = chosenFolder;
                    _settings.Save();
                    _medievalIIChecked = DateTime.MinValue;
                }
                // With the time stamp reset, MedievalIINow looks the folder up again at once, and
                // it does so while the gate is held.
                install = MedievalIINow();
                // Any of the listed operations in progress refuses the import; this list is longer
                // than the one the armory install checks.
                if (_generatingRealmBanners || _buildingKingsArms || _buildingShogunsBlade || _buildingShogunateEdition
                    || PreparingCulturePacks || _preparingVlandianLances || _preparingRbmCulturePacks
                    || _startingBannerlord || _working)
                {
                    refusal = ScreenText.L("Finish the current operation before importing the Medieval II speeches.", out refusalEnglish!);
                }
                else if (install == null)
                {
                    refusal = ScreenText.L("Medieval II was not found. Choose the folder holding medieval2.exe.", out refusalEnglish!);
                }
                else if (!install.CanImport)
                {
                    refusal = ScreenText.F(
                        $"The Medieval II speeches cannot be imported: {install.Missing}", out refusalEnglish!);
                }
                else
                {
                    // The import claims the busy flag inside the lock and clears the failure,
                    // status and progress left by the last run.
                    _importingMedievalSpeeches = true;
                    _medievalSpeechImportFailed = false;
                    _medievalSpeechImportStatus = ScreenText.L("Medieval II speeches — reading its subtitles…");
                    Volatile.Write(ref _medievalSpeechImportProgress, 0);
                }
            }
            if (refusal != null)
            {
                Report(refusal, refusalEnglish ?? refusal);
                return;
            }
            OnUi(() => Tick());

            // The screen does not wait for a file to be read.
            _ = Task.Run(() =>
            {
                try
                {
                    // The import writes under the data root and sends its log lines to the debug
                    // log. Each progress fraction is clamped before it is stored as progress,
                    // while the status shows the raw percentage.
                    var result = MedievalIISpeechImport.Import(
                        install!, JalleDexPaths.DataRoot,
                        line => HostLog.Debug("Medieval II speeches: " + line),
                        fraction =>
                        {
                            Volatile.Write(ref _medievalSpeechImportProgress, Math.Clamp(fraction, 0, 1));
                            _medievalSpeechImportStatus = ScreenText.F(
                                $"Medieval II speeches — {fraction:P0}: reading its words and voices…");
                        });
                    // A complete import reports only the voiced count. Otherwise it reports words
                    // found against lines wanted, for example "imported 1,200 of 1,500 lines, 900
                    // with voices".
                    _medievalSpeechImportStatus = result.Complete
                        ? ScreenText.F(
                            $"Medieval II speeches — imported: {result.Voiced:N0} lines with words and voices.",
                            out var done)
                        : ScreenText.F(
                            $"Medieval II speeches — imported {result.Words:N0} of {result.Wanted:N0} lines, {result.Voiced:N0} with voices.", out done);
                    HostLog.Localized(_medievalSpeechImportStatus, done);
                    // Invalidating the pack cache, on success only, makes the next
                    // MedievalSpeechPackNow read the newly written file instead of returning the
                    // cached pack.
                    _medievalSpeechPackChecked = DateTime.MinValue;
                }
                catch (Exception exception)
                {
                    // Any exception type marks the import as failed; the window gets the message
                    // and the debug log gets the full exception.
                    _medievalSpeechImportFailed = true;
                    _medievalSpeechImportStatus = ScreenText.F(
                        $"The Medieval II speeches were not imported: {exception.Message}", out var failEnglish);
                    HostLog.Debug($"Importing the Medieval II speeches: {exception}");
                    HostLog.Localized(_medievalSpeechImportStatus, failEnglish);
                }
                finally
                {
                    // The flag is cleared under the gate in the finally, so a failed import still
                    // allows a new one.
                    lock (_realmBannerOperationGate) { _importingMedievalSpeeches = false; }
                    OnUi(() => Tick());
                }
            });
        }

        /// <summary>
        /// Blocks its caller for the whole fight: it sleeps, waits for the battle scene and waits
        /// for Bannerlord's result before returning.
        /// </summary>
        private void FightMelee(JalleDex.Ck3.Ck3TournamentMelee wanted)
        {
            // The melee is fought in Bannerlord; its team result is armed in CK3, which uses it
            // at its own phase end while JalleDex waits to hear that it did.
            string closeOut = JalleDexLanguageForNextBattle();
            // The presentation language is switched before any cover or message appears, so they
            // use the language chosen for this battle.
            SetPresentationLanguage(closeOut);
            var readyNow = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
            var runningNow = RunningBannerlord();
            var ownJalleDex = AddOnsForStaging(readyNow, runningNow, false);
            // The plan is made from the state before anything is woken; a plan other than Use is
            // carried out only later, after CK3 is frozen.
            var bannerlordPlan = PlanBannerlordForTheFight(readyNow, runningNow, ownJalleDex, false);
            // With a Use plan the add-ons are announced now; otherwise they are announced after
            // Bannerlord is readied below.
            if (bannerlordPlan.Action == BannerlordForTheFightAction.Use) { SayAddOns(ownJalleDex); }

            // The culture packs Bannerlord reported, when its ready signal comes from the running game.
            IReadOnlyCollection<string>? modules =
                readyNow != null && readyNow.IsFrom(runningNow) && readyNow.Modules.Count > 0 ? readyNow.Modules : null;
            // _returnLook is set for this melee's covers and is put back to the JalleDex look in
            // the finally.
            _returnLook = CoverLook(session => CountDown(session));
            var cover = LoadingWindow.Show(OnUiWait, ScreenText.L("Reading the melee out of Crusader Kings..."), _returnLook, _settings);
            // The return-cover scope is disposed in the finally on every path out of the method.
            var returning = new BattleReturnCoverScope(BeginReturnCover);
            string scratch = System.IO.Path.GetDirectoryName(StageService.DefaultRequestPath)!;
            string? lease = null, why = null;
            Ck3Session? preparedSession = null;
            // These flags drive the finally. prepared with melee still false means a prepared CK3
            // return must be settled, and frozen means CK3 must be thawed.
            bool prepared = false, melee = false, commitUncertain = false, frozen = false;
            BattleStory? story = null;
            try
            {
                // Every early return below still passes through the finally, which cancels a
                // prepared return and thaws CK3 once those steps have been reached.
                if (!ReleaseBannerlordForTheFight())
                {
                    ReportText("Bannerlord could not be woken, so the melee stays in CK3.");
                    return;
                }
                // A hold on CK3 that already exists makes the melee refuse instead of taking a
                // second one.
                if (_battles.Ck3Held)
                {
                    ReportText("CK3 is already held. Un-freeze CK3 before preparing this melee.");
                    return;
                }

                Ck3TournamentMeleeReading meleeReading;
                string? refusal;
                string exePath;
                // This first borrow covers only reading, checking and preparing; it is released
                // before the tables are loaded.
                using (_battles.BorrowSession(out var session))
                {
                    if (session?.IsAlive != true)
                    {
                        ReportText("JalleDex lost its connection to CK3, so the melee stays there.");
                        return;
                    }

                    meleeReading = session.Reader.ReadMelee();
                    // The melee is read again and compared with the one the caller asked for; a
                    // non-null refusal means it changed in the meantime.
                    refusal = StageService.WhyNotTheMeleeToStage(wanted, meleeReading);
                    if (refusal != null)
                    {
                        ReportMessage($"The melee changed before it could be prepared: {refusal}");
                        return;
                    }
                    if (!JalleDex.Orchestration.MeleeReturn.CanReturn(session, wanted, out var cannotReturn))
                    {
                        ReportMessage($"The melee cannot be returned to CK3: {cannotReturn}");
                        return;
                    }
                    // Prepare is the first step that changes CK3. prepared is set only after it
                    // succeeds, so from then on any failure makes the finally settle it with
                    // Rearm.
                    if (!JalleDex.Orchestration.MeleeReturn.Prepare(session, wanted, line => HostLog.Debug(line), out var prepareWhy))
                    {
                        ReportMessage($"The melee's return could not be prepared: {prepareWhy}");
                        return;
                    }
                    prepared = true;
                    // The session object is kept so the later borrow can be compared by reference
                    // and the finally settles the return on this same session.
                    preparedSession = session;
                    exePath = session.ExePath;
                }

                // Tables are loaded from the game files of the executable the session reported,
                // outside the session borrow, with heraldry files taken from the loaded files.
                var tables = Ck3DataTables.Load(Ck3Files.Mounted(exePath));
                tables = tables.WithHeraldryFiles(RealmBannerFiles.Of(tables.Files));
                var meleeTables = Ck3TournamentTables.Load(Ck3Files.Mounted(exePath));
                // A known Bannerlord location is preferred, otherwise one is located; the root
                // passed to staging can still be null.
                var bannerlord = _locations.Known(InstalledGame.Bannerlord)
                    ?? _locations.Locate(InstalledGame.Bannerlord, false);

                // Minimise CK3, then hold it while the melee is fought.
                NativeWindows.Minimise(_watcher.State.Ck3.Handle);
                Thread.Sleep(TimeSpan.FromMilliseconds(400));
                // frozen is set before FreezeCk3 is tried, so the finally calls ThawCk3 even
                // when the hold failed or was only partly taken.
                frozen = true;
                if (!FreezeCk3())
                {
                    ReportText("CK3 could not be held, so the melee was not handed to Bannerlord.");
                    return;
                }

                // The session must still be the one the melee was prepared in.
                using var leaseScope = _battles.BorrowSession(out var eventsSession);
                // A different session object means CK3 reconnected. The prepared return belongs to
                // the old session, which the finally still settles.
                if (eventsSession?.IsAlive != true || !ReferenceEquals(eventsSession, preparedSession))
                {
                    ReportText("CK3 changed sessions after the melee was prepared. Nothing was handed over.");
                    return;
                }
                if (bannerlordPlan.Action != BannerlordForTheFightAction.Use)
                {
                    // Bannerlord is readied only now that CK3 is held. The ready signal, the
                    // running process, the add-ons and the module list are read again because
                    // readying Bannerlord can change them.
                    var ready = ReadyBannerlordForTheFight(bannerlordPlan);
                    if (ready.Refusal != null)
                    {
                        ReportMessage($"Bannerlord could not be started for the fight, so CK3 keeps it: {ready.Refusal}");
                        return;
                    }
                    readyNow = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
                    runningNow = RunningBannerlord();
                    ownJalleDex = AddOnsForStaging(readyNow, runningNow, ready.Started);
                    modules = readyNow != null && readyNow.IsFrom(runningNow) && readyNow.Modules.Count > 0 ? readyNow.Modules : null;
                    SayAddOns(ownJalleDex);
                }
                // The lease taken here is the one IsHostLeaseActive checks before arming; the
                // finally releases it.
                if (!TryBeginHostLease(scratch, out lease, out var leaseWhy))
                {
                    ReportMessage($"The melee could not be handed over: {leaseWhy}");
                    return;
                }

                BattleLoadingCover? measure = null;
                try
                {
                    measure = new BattleLoadingCover(scratch, lease, cover);
                    // The hour is dealt before staging and kept once the melee is on its way.
                    var battleHour = DealHour(out var heldHour);
                    // sparring is the inverse of the real-weapons setting, so with BoutRealWeapons
                    // off the melee is staged as sparring.
                    var staged = StageService.StageMelee(
                        eventsSession, tables, meleeTables, wanted, true, null, hostLeaseId: lease,
                        bannerlordInstallRoot: bannerlord?.Root, addOns: ownJalleDex.AddOns,
                        sittingOut: ownJalleDex.SittingOut,
                        loadedModules: modules,
                        sparring: !_settings.BoutRealWeapons, timeAndWeather: _settings.TimeAndWeatherAt(battleHour),
                        language: closeOut,
                        royalWeaponsEnabled: _settings.RoyalWeaponsEnabled, royalWeaponThresholds: _settings.RoyalWeaponThresholds(),
                        japaneseRoyalWeaponsEnabled: UseJapaneseRoyalWeapons(readyNow, runningNow),
                        battleIntro: _settings.BattleIntros,
                        battleIntroGameMusic: _settings.BattleIntroGameMusic,
                        prowessScaling: _settings.ProwessScaling,
                        bannerlordLanguage: BannerlordLanguageForNextBattle(),
                        shogunateEdition: UseShogunateEdition(readyNow, runningNow));
                    // A missing request counts as a refusal even without refusal text; staging
                    // gaps go only to the debug log.
                    if (staged.Refusal != null || staged.Request == null)
                    {
                        ReportMessage($"The melee could not be set up, so it stays in CK3: {staged.Refusal ?? "no request was produced"}");
                        foreach (var gap in staged.Gaps) { HostLog.Debug($"  {gap}"); }
                        return;
                    }
                    var request = staged.Request;
                    // From here the melee counts as fought: the return cover is armed for this
                    // battle id and lease, and the melee and its session are recorded.
                    ArmReturnCover(request.BattleId, lease);
                    _foughtMelee = wanted;
                    _foughtMeleeSession = eventsSession;
                    KeepHour(heldHour, battleHour);

                    foreach (var issue in staged.Issues)
                    {
                        // Info issues go only to the debug log; any other severity is shown as a
                        // note.
                        if (issue.Severity == IssueSeverity.Info) { HostLog.Debug($"  {issue}"); }
                        else { HostLog.Message($"Note: {issue.Message}"); }
                    }

                    // Each team is shown as its name and entrant count, for example "Red (4)", and
                    // the message names the first two teams.
                    var teams = request.Melee!.Teams.Select(t => $"{t.Name} ({t.Entrants.Count})").ToArray();
                    HostLog.Message($"Your group melee is going to Bannerlord: {teams[0]} against {teams[1]}. CK3 keeps its tournament rewards and consequences.");

                    story = staged.Story;
                    KeepStory(story);
                    // When Bannerlord could not be raised, the scene wait is skipped and the
                    // player is told to start it; the result wait below runs either way.
                    var raised = GoToBannerlord();
                    if (raised)
                    {
                        WaitForBattleScene(request, lease);
                    }
                    // The loading measurement ends before the result wait; the finally disposes it
                    // on the paths that leave earlier.
                    measure.Dispose();
                    if (!raised)
                    {
                        Tell(ScreenText.L("The melee is ready. Start Bannerlord to load it."));
                    }

                    // retainHostLease keeps the lease after the result arrives, because arming
                    // below checks that it is still active.
                    var result = WaitForResult(request.BattleId, lease, out var noResultWhy, retainHostLease: true);

                    // The fight is over; the return cover goes up before CK3 is shown again.
                    returning.Show();
                    if (result == null)
                    {
                        KeepStory(story?.UnfinishedNarrated(StoryText.Interpolated("unfinished.melee.no_result", $"{noResultWhy} No melee result was armed in CK3."), null));
                        // The melee stayed open, so CK3 is left to decide it.
                        ReportMessage($"{noResultWhy} No result was armed. CK3 can decide the melee itself, or you can fight it again.");
                        return;
                    }

                    // The result is checked against the request's exact teams and entrants before
                    // anything is written to CK3.
                    var problems = ContractValidator.Problems(request, result);
                    if (problems.Count > 0)
                    {
                        KeepStory(story?.UnfinishedNarrated(StoryText.Literal("unfinished.melee.mismatch", "The melee result did not match its exact teams and entrants."), null));
                        ReportMessage($"The melee result was refused before it reached CK3: {string.Join("; ", problems)}");
                        return;
                    }

                    // A melee left before either team won arms nothing in CK3.
                    if (result.Outcome == BattleOutcome.Fled || result.Melee?.WinnerTeamId == null)
                    {
                        KeepStory(story?.UnfinishedNarrated(StoryText.Literal("unfinished.melee.left", "The melee was left before either team won."), null));
                        ReportText("The melee was left before either team won. Nothing was armed in CK3.");
                        return;
                    }

                    // Single expects exactly one team with the winning id. Otherwise it throws,
                    // the catch reports it, and the finally cancels the prepared return.
                    var winner = request.Melee!.Teams.Single(t => t.Id == result.Melee.WinnerTeamId);
                    MeleeReturnTicket? ticket;
                    // The lease check, the arming and the storing of the pending ticket all happen
                    // together under _hostLeaseGate. An inactive lease means the operation was
                    // cancelled, so nothing is armed.
                    lock (_hostLeaseGate)
                    {
                        if (!IsHostLeaseActive(lease))
                        {
                            ticket = null;
                            why = "the operation was cancelled before the melee result could be armed";
                        }
                        else
                        {
                            ticket = JalleDex.Orchestration.MeleeReturn.Arm(
                                eventsSession, wanted, request, result, line => HostLog.Debug(line), out why);
                        }
                        if (ticket is not null)
                        {
                            // Setting melee stops the finally from cancelling the prepared return.
                            // The pending fields are what OnMeleeReturnChanged reads when CK3
                            // answers with this ticket's token.
                            melee = true;
                            commitUncertain = ticket.CommitUncertain;
                            _pendingMeleeTicket = ticket;
                            _pendingMeleeStory = story;
                            _pendingMeleeResult = result;
                            _pendingMeleeWinnerName = winner.Name;
                        }
                    }
                    if (ticket is null)
                    {
                        KeepStory(story?.UnfinishedNarrated(StoryText.Interpolated("unfinished.melee.not_armed", $"Bannerlord decided the melee, but CK3's team result could not be armed: {why}"), null));
                        ReportMessage($"{winner.Name} won in Bannerlord, but the result could not be armed in CK3: {why}");
                        return;
                    }
                    // Both branches keep the duelled story; they differ only in the message, and
                    // an uncertain commit leaves the melee reserved.
                    if (commitUncertain)
                    {
                        KeepStory(story?.Duelled(result, winner.Role));
                        HostLog.Message($"{winner.Name} won in Bannerlord, but JalleDex could not confirm that CK3 received the team result: {why}. This melee stays reserved while JalleDex checks CK3's response.");
                    }
                    else
                    {
                        KeepStory(story?.Duelled(result, winner.Role));
                        HostLog.Message($"{winner.Name} won in Bannerlord. The result is ready for CK3's contest ending. Pick an approach and let the tournament continue; JalleDex will confirm when CK3 uses the team result.");
                    }
                    HostLog.Debug($"MELEE RETURN PENDING: token {ticket.Token}, {winner.Id}, activity {ticket.Activity}, phase {ticket.PhaseIndex}, commit uncertain {commitUncertain}; waiting for CK3's own phase-end callback.");

                    // CK3 is resumed only behind the return cover.
                    var resumed = returning.Handover(GoToCk3);
                    // frozen stays true only when the covered handover failed, so the finally
                    // tries ThawCk3 once more. After a good handover it is false and CK3 is not
                    // resumed a second time.
                    frozen = resumed == ThawOutcome.Failed;
                    // Here the handover did not resume CK3. The message depends on whether the
                    // commit was confirmed, and the finally tries ThawCk3 again.
                    if (resumed == ThawOutcome.Failed)
                    {
                        ReportText(commitUncertain
                            ? "The melee return is unconfirmed, and CK3 could not be resumed. Use Un-freeze CK3 so JalleDex can check its response."
                            : "The melee result is armed, but CK3 could not be resumed. Use Un-freeze CK3 to continue the tournament.");
                    }
                }
                finally { measure?.Dispose(); }
            }
            catch (Exception exception)
            {
                // An exception after arming leaves the armed result and its story alone; one
                // before arming marks the story unfinished.
                HostLog.Debug($"fighting the melee: {exception}");
                ReportMessage($"Something went wrong with the melee: {exception.Message}");
                if (!melee)
                {
                    KeepStory(story?.UnfinishedNarrated(StoryText.Literal("unfinished.melee.failed", "The melee ended without a team result being armed in CK3."), null));
                }
            }
            finally
            {
                // A prepared return with no armed result is settled with Rearm. The fought melee
                // is forgotten only when the settle is confirmed; otherwise it stays recorded.
                if (prepared && !melee)
                {
                    var cancellationConfirmed = false;
                    FinishMeleeStep(() => cancellationConfirmed = JalleDex.Orchestration.MeleeReturn.Settle(preparedSession!, wanted, JalleDex.Orchestration.MeleeReturn.Rearm, out var settleWhy), "cancelling the prepared return");
                    if (cancellationConfirmed)
                    {
                        _foughtMelee = null;
                        _foughtMeleeSession = null;
                    }
                }
                // Each cleanup step runs through FinishMeleeStep, so a throwing step does not skip
                // the rest: the thaw first, then the covers, then the lease.
                if (frozen) { FinishMeleeStep(() => ThawCk3(), "resuming CK3"); }
                FinishMeleeStep(returning.Dispose, "closing the melee return cover");
                FinishMeleeStep(cover.Dispose, "closing the melee cover");
                FinishMeleeStep(CloseReturnCover, "closing the return cover");
                _returnLook = LoadingWindow.Look.JalleDex;
                // This runs even when no lease was taken, and then releases nothing.
                FinishMeleeStep(() => ReleaseHostLease(), "releasing the melee lease");
                // _working is cleared under the gate, so the operations in this file that refuse
                // while it is set can start again.
                lock (_realmBannerOperationGate) { _working = false; }
                FinishMeleeStep(() => OnUi(() => RefreshButton(false)), "refreshing the melee button");
            }
        }

        // One failing cleanup step must not keep the others from running.
        private static void FinishMeleeStep(Action action, string description)
        {
            // Failures in the action and in the logging are both swallowed, so this method never
            // throws.
            try
            {
                action();
            }
            catch (Exception exception)
            {
                try
                {
                    HostLog.Debug($"MELEE cleanup while {description}: {exception}");
                }
                catch
                {
                }
            }
        }

        private void OnMeleeReturnChanged(MeleeReturnReading reading)
        {
            var current = _pendingMeleeTicket;
            // A reading for any other token, or one that arrives when nothing is pending, is
            // ignored, so a callback for an earlier melee changes nothing.
            if (current is null || current.Token != reading.Token)
            {
                return;
            }

            // Pending values are copied before they may be cleared, so the messages below can
            // still use them; a missing winner name falls back to a generic phrase.
            var story = _pendingMeleeStory;
            var result = _pendingMeleeResult;
            var winnerName = _pendingMeleeWinnerName ?? "The winning team";

            // Acknowledged, Refused and Cancelled end the ticket; any other state leaves it
            // pending and is only logged.
            if (reading.State is MeleeReturnState.Acknowledged or MeleeReturnState.Refused or MeleeReturnState.Cancelled)
            {
                _pendingMeleeTicket = null;
                _pendingMeleeStory = null;
                _pendingMeleeResult = null;
                _pendingMeleeWinnerName = null;
            }
            // Refused and Cancelled also forget the fought melee, while Acknowledged keeps it
            // recorded.
            if (reading.State is MeleeReturnState.Refused or MeleeReturnState.Cancelled)
            {
                _foughtMelee = null;
                _foughtMeleeSession = null;
            }

            HostLog.Debug($"MELEE RETURN: {reading.Token}: {reading.State}: {reading.Why}");
            switch (reading.State)
            {
                case MeleeReturnState.Acknowledged:
                    HostLog.Message($"CK3 has used the team result for {winnerName}. CK3 continues its rewards and tournament consequences.");
                    Tell(ScreenText.F($"CK3 has used the melee result for {winnerName}."));
                    // The story is kept again only when a winning role can be worked out from the
                    // stored result.
                    if (result is not null && DuelResult.WinnerOf(result) is SideRole acknowledgedRole)
                    {
                        KeepStory(story?.Duelled(result, acknowledgedRole));
                    }
                    break;
                case MeleeReturnState.Refused:
                case MeleeReturnState.Cancelled:
                    if (reading.State == MeleeReturnState.Refused)
                    {
                        HostLog.Message($"The melee return was refused: {reading.Why}");
                    }
                    else
                    {
                        HostLog.Message($"The melee return was cancelled: {reading.Why}");
                    }
                    // Refused and Cancelled share the same unfinished narration, which carries
                    // CK3's reason.
                    KeepStory(story?.UnfinishedNarrated(StoryText.Interpolated("unfinished.melee.not_acknowledged", $"CK3 did not acknowledge the external team selection: {reading.Why}"), null));
                    break;
            }
        }
    }
}
