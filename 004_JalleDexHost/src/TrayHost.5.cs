/*
 * Takes a CK3 tournament bout (a joust or a foot bout) that the player paused on, has it fought in
 * Bannerlord, and posts the loser back to CK3. FightBout first plans which Bannerlord to use and
 * reads CK3's data tables through a briefly borrowed session. It then freezes CK3, takes a host
 * lease, stages the bout, launches Bannerlord and waits for the result. Last, it thaws CK3, checks
 * the result and posts the loser. After CK3 is frozen, each early exit thaws it again. The finally
 * block resets the shared state every time: `_returnLook`, the host lease, the return cover and
 * `_working`.
 */
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;
using JalleDex.Ck3;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using System.Diagnostics;
using System.Windows.Forms;
using JalleDex.Core.Ck3;
namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Fights the tournament bout the player paused on in CK3 in Bannerlord, then posts
    /// the loser back to CK3. Called on a worker thread.
    /// </summary>
    private void FightBout(Ck3TournamentBout bout)
    {
        // The language is chosen once and is used both for what the host shows and for the staged
        // bout, so the two cannot disagree.
        var language = JalleDexLanguageForNextBattle();
        SetPresentationLanguage(language);
        var ready = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
        var runningBannerlord = RunningBannerlord();
        // The last argument is false here; after Bannerlord has been prepared, the add-ons are
        // worked out again with `prepared.Started` instead.
        var addOns = AddOnsForStaging(ready, runningBannerlord, false);
        var bannerlordPlan = PlanBannerlordForTheFight(ready, runningBannerlord, addOns, byTheBattleAi: false);
        // Add-ons are announced now only when the running Bannerlord will be used as it is;
        // otherwise they are announced after preparation.
        if (bannerlordPlan.Action == BannerlordForTheFightAction.Use)
            SayAddOns(addOns);
        // Loaded modules are passed on only when the ready signal comes from the running
        // Bannerlord and lists at least one module; otherwise null.
        var addIns = ready?.IsFrom(runningBannerlord) == true && ready.Modules.Count > 0 ? ready.Modules : null;
        var opponent = Ck3TournamentBouts.Who(bout.Opponent);
        // The look is a venue number when `Ck3Duel.For` finds a route in CK3's tables, and null
        // otherwise; the loading window gets it below.
        _returnLook = CoverLook(ck3 => Ck3Duel.For(ck3.Layout.Tables, out _) is { } route
            ? Ck3TournamentBouts.Venue(bout, route) : default(int?));
        var showingLoading = LoadingWindow.Show(OnUiWait, ScreenText.L(
            bout.Kind == Ck3TournamentBoutKind.Joust
                ? "Reading the joust out of Crusader Kings..."
                : "Reading the bout out of Crusader Kings..."),
            _returnLook, _settings);
        // Holds the host lease id. It stays null until `TryBeginHostLease` succeeds, and
        // `ReleaseHostLease` in finally runs either way.
        string? battlefieldBarrier = null;
        var exchangeDirectory = Path.GetDirectoryName(StageService.DefaultRequestPath);
        try
        {
            // Nothing has been frozen or leased yet, so a refusal only closes the loading window
            // and returns.
            if (!ReleaseBannerlordForTheFight())
            {
                showingLoading.Dispose();
                ReportMessage($"Bannerlord is frozen and could not be woken, so the bout was not handed over and CK3 was left alone. Use Un-freeze Bannerlord and try again.");
                return;
            }

            string? readingPath;
            // This session is borrowed only long enough to read the executable path, and is given
            // back before CK3 is frozen.
            using (_battles.BorrowSession(out var borrowedSession))
                readingPath = borrowedSession?.IsAlive == true ? borrowedSession.ExePath : null;
            // Without a live session the bout is staged from empty tables; heraldry files are
            // still attached to whichever tables result.
            var ck3 = readingPath is null ? Ck3DataTables.None
                : Ck3DataTables.Load(Ck3Files.Mounted(readingPath));
            ck3 = ck3.WithHeraldryFiles(RealmBannerFiles.Of(ck3.Files));
            var venue = readingPath is null ? Ck3TournamentTables.None
                : Ck3TournamentTables.Load(Ck3Files.Mounted(readingPath));
            // Counts show as "no" when a venue table was not loaded.
            HostLog.Debug($"  the bout's venue tables: history of {venue.History?.Count.ToString() ?? "no"} " +
                           $"province(s), {venue.CultureNames?.Count.ToString() ?? "no"} culture name(s).");
            NativeWindows.Minimise(_watcher.State.Ck3.Handle);
            Thread.Sleep(400);
            // When freezing fails, CK3 was never paused, so there is no thaw on this path.
            if (!FreezeCk3())
            {
                showingLoading.Dispose();
                ReportText("CK3 could not be paused, so the bout was not handed to Bannerlord.");
                return;
            }

            // The session is borrowed again and held to the end of the method, through staging and
            // posting. It is checked again because it may have died since the first borrow.
            using var claimed = _battles.BorrowSession(out var session);
            if (session is null || !session.IsAlive)
            {
                showingLoading.Dispose();
                ReportText("JalleDex has lost its connection to CK3, so the bout could not be read.");
                ThawCk3();
                return;
            }

            // When the plan is not to use the running Bannerlord, one is readied first. The ready
            // signal, running instance, add-ons and loaded modules are then all read again, so
            // staging matches the instance that will actually fight.
            if (bannerlordPlan.Action != BannerlordForTheFightAction.Use)
            {
                var prepared = ReadyBannerlordForTheFight(bannerlordPlan);
                if (prepared.Refusal is { } preparationProblem)
                {
                    showingLoading.Dispose();
                    ReportMessage($"Bannerlord could not be started for the fight, so CK3 keeps it: {preparationProblem}");
                    ThawCk3();
                    return;
                }

                ready = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
                runningBannerlord = RunningBannerlord();
                addOns = AddOnsForStaging(ready, runningBannerlord, prepared.Started);
                addIns = ready?.IsFrom(runningBannerlord) == true && ready.Modules.Count > 0 ? ready.Modules : null;
                SayAddOns(addOns);
            }

            // The lease id becomes the battlefield barrier shared by the cover, staging and the
            // waits that follow. Without it, the bout is left to CK3.
            if (!TryBeginHostLease(exchangeDirectory, out battlefieldBarrier, out var placingProblem))
            {
                showingLoading.Dispose();
                ReportMessage($"The bout could not be handed to Bannerlord, so CK3 decides it itself ({placingProblem}).");
                ThawCk3();
                return;
            }

            // A Bannerlord location already known is preferred over a shallow search; if neither
            // finds one, the install root is staged as null.
            var bannerlord = (_locations.Known(InstalledGame.Bannerlord) ?? _locations.Locate(InstalledGame.Bannerlord, deep: false));
            // The cover is disposed explicitly once the scene is up or the launch has failed. Its
            // using declaration only covers paths that leave before that point.
            using var battleCover = new BattleLoadingCover(exchangeDirectory, battlefieldBarrier, showingLoading);
            // The hour is dealt before staging but kept by `KeepHour` only after staging succeeds,
            // so a refused bout does not record it.
            var hour = DealHour(out var hourRounds);
            var stage = StageService.StageBout(
                session, ck3, venue, bout,
                write: true,
                requestPath: null,
                hostLeaseId: battlefieldBarrier,
                bannerlordInstallRoot: bannerlord?.Root,
                addOns: addOns.AddOns,
                loadedModules: addIns,
                sparring: !_settings.BoutRealWeapons,
                battleIntro: _settings.BattleIntros,
                battleIntroGameMusic: _settings.BattleIntroGameMusic,
                commanderSpeeches: _settings.CommanderSpeeches,
                royalWeaponsEnabled: _settings.RoyalWeaponsEnabled,
                royalWeaponGate: RoyalWeaponGate.CurrentAndGenealogical,
                royalWeaponThresholds: _settings.RoyalWeaponThresholds(),
                japaneseRoyalWeaponsEnabled: UseJapaneseRoyalWeapons(ready, runningBannerlord),
                prowessScaling: _settings.ProwessScaling,
                timeAndWeather: _settings.TimeAndWeatherAt(hour),
                language: language,
                bannerlordLanguage: BannerlordLanguageForNextBattle(),
                joustAiTraining: _settings.JoustAiTraining,
                battleAi: _settings.BattleAi,
                shogunateEdition: UseShogunateEdition(ready, runningBannerlord),
                sittingOut: addOns.SittingOut);

            // A refused staging logs each gap found and thaws CK3 before returning.
            if (stage.Refusal is { } problem)
            {
                showingLoading.Dispose();
                ReportMessage($"The bout could not be set up for Bannerlord, so it stays in CK3: {problem}");
                foreach (var gap in stage.Gaps) HostLog.Debug($"    - {gap}");
                ThawCk3();
                return;
            }
            // The return cover, the fought bout and its session are recorded only once the bout
            // has really been staged.
            ArmReturnCover(stage.Request.BattleId, battlefieldBarrier);
            _foughtBout = bout;
            // This session is the one the whole flow reads off.
            _foughtBoutSession = session;
            KeepHour(hourRounds, hour);

            // Informational issues go only to the debug log; anything more severe is shown to the
            // player as a note.
            foreach (var issue in stage.Issues)
            {
                if (issue.Severity == IssueSeverity.Info) HostLog.Debug($"  {issue}");
                else HostLog.Message($"Note: {issue.Message}");
            }
            HostLog.Debug($"Staged bout {stage.Request.BattleId}: " +
                           $"{Ck3TournamentBouts.Who(bout.You)} against {opponent}. Written to {stage.WrittenTo}.");
            if (bout.Kind == Ck3TournamentBoutKind.Joust)
                HostLog.Message(
                    $"Your joust with {opponent} is going to the tournament venue in Bannerlord. Mounted passes decide the winner; CK3 keeps its bracket, rewards and consequences.");
            else
            {
                // The field name is added only when the staged story has one.
                HostLog.Message(
                    $"Your tournament bout with {opponent} is going to Bannerlord{(stage.Story?.Field is { } field ? $", in {field}" : string.Empty)}, {StageService.BoutWeapons(stage.Request.Duel)}, to a knockout. CK3 decides what losing costs.");
            }
            var story = stage.Story;
            KeepStory(story);
            // If Bannerlord cannot be launched, there is no wait for the battle scene, but the
            // method still waits for a result below, because starting Bannerlord later loads
            // straight into the bout.
            var launched = GoToBannerlord();
            if (launched) WaitForBattleScene(stage.Request, battlefieldBarrier);
            battleCover.Dispose();
            if (!launched)
                ReportMessage(
                    $"The bout is ready, but Bannerlord is not running. Start it and it will load straight into the bout.");

            // A null result comes with the reason in `problemWithResult`, which is passed on to
            // the player below.
            var result = WaitForResult(stage.Request.BattleId, battlefieldBarrier, out var problemWithResult);
            var returnSide = default(SideRole);
            bool playerWon;
            BoutReturnOutcome returned;
            // Both covers stay up from the thaw until the loser has been posted and CK3 has had
            // time to draw.
            using (BeginReturnCover())
            using (CoversOnScreen.Hold("the bout's result is on its way to CK3"))
            {
            // CK3 is thawed first, because the result can only be posted to a running CK3.
            var outcome = ThawCk3();
            var ck3Window = _watcher.State.Ck3;
            if (ck3Window.HasWindow)
                NativeWindows.SwitchTo(_watcher.State.BannerlordUp.Handle, ck3Window.Handle);
            var shown = Stopwatch.StartNew();
            // Sleeps out whatever remains of 1500 ms since CK3 was switched to. For example, if
            // 600 ms have passed it sleeps 900 ms; past 1500 ms it does not sleep.
            void LetCk3Draw()
            {
                int remaining = 1500 - (int)shown.ElapsedMilliseconds;
                if (remaining > 0) Thread.Sleep(remaining);
            };
            // A failed thaw returns at once, without waiting for CK3 to draw, since CK3 is still
            // paused.
            if (outcome == ThawOutcome.Failed)
            {
                // Every post-fight path passes bout: true.
                AfterTheFight(null, bout: true);
                KeepStory(story?.UnfinishedNarrated(StoryText.Literal(
                    "unfinished.bout.resume",
                    "CK3 could not be resumed, so nothing was sent to its bout.")));
                ReportMessage(
                    $"CK3 could not be resumed and is still paused, so nothing was sent to its bout. Use Un-freeze CK3, then press Fight to fight it again, or pick an approach and CK3 decides the bout itself.");
                return;
            }
            if (result is null)
            {
                LetCk3Draw();
                AfterTheFight(null, bout: true);
                KeepStory(story?.UnfinishedNarrated(
                    StoryText.Interpolated(
                        "unfinished.result_missing",
                        $"{problemWithResult} Nothing was sent to CK3.")));
                ReportMessage(
                    $"{problemWithResult} Nothing was sent to CK3: press Fight to fight the bout again, or pick an approach and CK3 decides it itself.");
                return;
            }

            // Only jousts are checked against the staged request before their winner is read.
            if (bout.Kind == Ck3TournamentBoutKind.Joust && ContractValidator.Problems(stage.Request, result) is { Count: > 0 } problems)
            {
                LetCk3Draw();
                AfterTheFight(null, bout: true);
                KeepStory(story?.UnfinishedNarrated(StoryText.Literal(
                    "unfinished.joust.mismatch",
                    "The joust result did not match its two riders or observed contest.")));
                ReportMessage($"The joust result was refused before it reached CK3: {string.Join("; ", problems)}");
                return;
            }

            // The result is read by the rules of the bout's kind; null means neither side finished
            // as winner.
            var winner = bout.Kind == Ck3TournamentBoutKind.Joust
                ? JoustContest.WinnerOf(result)
                : DuelResult.WinnerOf(result);
            if (winner is null)
            {
                LetCk3Draw();
                AfterTheFight(null, bout: true);
                KeepStory(story?.UnfinishedNarrated(bout.Kind == Ck3TournamentBoutKind.Joust
                    ? StoryText.Literal("unfinished.joust.left", "The joust was left without a completed result.")
                    : StoryText.Literal(
                        "unfinished.bout.left",
                        "The bout was left before either of you went down.")));
                if (bout.Kind == Ck3TournamentBoutKind.Joust)
                    ReportMessage($"The joust ended without a completed result. Nothing was sent to CK3: press Fight to fight it again, or pick an approach and CK3 decides it itself.");
                else
                    ReportMessage($"The bout was left before either of you went down. Nothing was sent to CK3: press Fight to fight it again, or pick an approach and CK3 decides it itself.");
                return;
            }
            returnSide = winner.Value;
            // The player is the attacker side, so an attacker win is a player win.
            playerWon = winner == SideRole.Attacker;
            HostLog.Debug($"Bout {result.BattleId}: {result.Outcome}. Posting the loser to CK3, " +
                           "with the bout's screen behind the cover until it is in.");
            // The 20 second delivery timeout matches the "not seen within 20 s" wording logged for
            // NotSeen.
            returned = BoutReturn.PostLoser(session, youLose: !playerWon, bout, line => HostLog.Debug(line),
                within: TimeSpan.FromSeconds(20));
            // CK3 gets its remaining draw time after posting as well, before the covers drop.
            LetCk3Draw();
            }
            // The player is "You" at the start of a sentence and "you" inside one; the opponent's
            // name is used unchanged in both.
            object playerPhrase = playerWon ? ScreenText.A("You") : opponent;
            object winnerPhrase = playerWon ? ScreenText.A("you") : opponent;
            AfterTheFight(returned.Status, bout: true);
            // NotSeen is treated like Landed here, because the bout was sent and only its receipt
            // could not be read back.
            KeepStory(returned.Status is DuelReturnStatus.Landed or DuelReturnStatus.NotSeen
                ? story?.Duelled(result, returnSide)
                : story?.UnfinishedNarrated(StoryText.Literal(
                    "unfinished.bout.not_sent",
                    "The bout was won in Bannerlord, but it could not be sent to CK3.")));
            // Any status other than Landed or NotSeen counts as not sent, and the player is
            // offered a refight.
            switch (returned.Status)
            {
                case DuelReturnStatus.Landed:
                    HostLog.Debug($"  CK3 has it: {returned.Why}.");
                    HostLog.Message(
                        $"{playerPhrase} won the bout in Bannerlord. Pick any approach in CK3: the bout goes to {winnerPhrase} when CK3 rolls it a day later, and CK3 decides what losing costs.");
                    Tell(ScreenText.F($"{playerPhrase} won. Pick any approach in CK3 to finish the bout."));
                    break;
                case DuelReturnStatus.NotSeen:
                    HostLog.Debug($"  not seen within 20 s - unknown whether CK3 ran it, not a no. Last read: {returned.Why}.");
                    HostLog.Message(
                        $"{playerPhrase} won the bout in Bannerlord, and it was sent to CK3; whether CK3 has taken it could not be read back. Give it a few seconds before you pick an approach.");
                    Tell(ScreenText.F($"{playerPhrase} won. Give CK3 a few seconds, then pick an approach."));
                    break;
                default:
                    ReportMessage(
                        $"{playerPhrase} won the bout in Bannerlord, but it could not be sent to CK3: {returned.Why} Press Fight to fight it again, or pick an approach and CK3 decides the bout itself.");
                    break;
            }
        }
        catch (Exception exception)
        {
            // An exception at any step thaws CK3, so it is not left paused; the finally block
            // still runs afterwards.
            HostLog.Debug($"fighting the bout: {exception}");
            ReportMessage($"Something went wrong with the bout: {exception.Message}");
            ThawCk3();
        }
        finally
        {
            // Runs on every exit, including each early return. It releases the lease, restores the
            // default look and closes the return cover.
            showingLoading.Dispose();
            CloseReturnCover();
            _returnLook = LoadingWindow.Look.JalleDex;
            ReleaseHostLease();
            // `_working` is cleared under the same gate lock as the realm banner operations, and
            // then a Tick is queued on the UI thread.
            lock (_realmBannerOperationGate) _working = false;
            OnUi(() => { Tick(); });
        }
    }
}
