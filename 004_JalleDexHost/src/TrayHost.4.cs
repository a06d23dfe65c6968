/*
 * Hands one CK3 duel to Bannerlord and brings the winner back. It reads the duel's context,
 * decides whether the running Bannerlord can be used or must be readied, pauses CK3, stages the
 * duel through StageService, waits for Bannerlord's result and posts the winner into CK3's duel
 * window through DuelReturn. Each failure after CK3 is frozen calls ThawCk3 and reports a message
 * instead of throwing. A host lease on the exchange directory ties the staged request, the covers
 * and the result wait together. The finally block closes the covers, restores the JalleDex look,
 * releases the lease, clears _working under _realmBannerOperationGate and queues a Tick on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Hands a CK3 duel to Bannerlord: pauses CK3, stages the duel, waits for Bannerlord's
    /// winner and posts it back to CK3's duel window.
    /// </summary>
    private void FightDuel(DuelSnapshot duel)
    {
        // rotatedLedger is filled only by StageDuel's out parameter, and it is saved only once
        // staging has succeeded.
        DuelTerrainLedger rotatedLedger = default;
        // The language is chosen once and used twice: here for the screen text and later for
        // StageDuel, so the cover and the staged duel use the same language.
        string language = JalleDexLanguageForNextBattle();
        SetPresentationLanguage(language);
        // The ready signal and the running process are read before anything is paused. If the plan
        // is Use, the add-ons are announced now. Otherwise they are worked out again and announced
        // after Bannerlord has been readied inside the session block.
        BannerlordReady ready = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
        ProcessInstanceIdentity bannerlord = RunningBannerlord();
        AddOnDecision addOns = AddOnsForStaging(ready, bannerlord, false);
        BannerlordForTheFightPlan plan = PlanBannerlordForTheFight(ready, bannerlord, addOns, false);
        if (plan.Action == BannerlordForTheFightAction.Use)
        {
            SayAddOns(addOns);
        }

        // The opponent is the side that is not the recipient. If Recipient equals the attacker's
        // handle, the defender's name is used, otherwise the attacker's. A null name becomes "your
        // opponent".
        string opponent = (duel.Recipient == duel.Attacker.Handle ? duel.Defender : duel.Attacker).Name ?? "your opponent";
        bool toTheDeath = DuelEligibility.ToTheDeath(duel);
        // This one ledger feeds both the cover's terrain choice and StageDuel. ledgerNote is only
        // logged later.
        DuelTerrainLedger ledger = DuelTerrainLedgerFile.Load(out string ledgerNote, null);
        // The loading cover shows the duel's chosen ground. The finally block puts the JalleDex
        // look back.
        _returnLook = CoverLook(session => DuelTerrain.Choose(
            DuelTerrain.KeyOf(duel.Attacker.Handle, duel.Defender.Handle, duel.InstanceId),
            session.Reader.CapitalProvinceOf(duel.Attacker.Handle, out _),
            session.Reader.CapitalProvinceOf(duel.Defender.Handle, out _),
            ledger,
            duel.Province).Province);

        // loading is disposed before each early report so the message is not hidden behind it, and
        // it is disposed again in finally.
        IDisposable loading = LoadingWindow.Show(OnUiWait, ScreenText.L("Reading the duel out of Crusader Kings..."), _returnLook, _settings);
        string? leaseId = null;
        // exchange is the folder of the default request path. The lease and the battle loading
        // cover both use it.
        string exchange = System.IO.Path.GetDirectoryName(StageService.DefaultRequestPath)!;
        try
        {
            // Bannerlord is woken before CK3 is paused. If that fails, CK3 has not been frozen
            // yet, so this exit does not thaw it.
            if (!ReleaseBannerlordForTheFight())
            {
                loading.Dispose();
                ReportMessage($"Bannerlord is frozen and could not be woken, so the duel was not handed over and CK3 was left alone. Use Un-freeze Bannerlord and try again.");
                return;
            }

            string? ck3Exe;
            // The first borrow only reads CK3's exe path and gives the session back before the
            // freeze. A missing or dead session gives Ck3DataTables.None instead of stopping the
            // duel.
            using (_battles.BorrowSession(out var probe))
            {
                ck3Exe = probe?.IsAlive == true ? probe.ExePath : null;
            }

            Ck3DataTables tables = ck3Exe == null ? Ck3DataTables.None : Ck3DataTables.Load(Ck3Files.Mounted(ck3Exe));
            tables = tables.WithHeraldryFiles(RealmBannerFiles.Of(tables.Files));
            HostLog.Debug("  the duel's ground: " + ledgerNote + ".");
            // The order is minimise, wait 400 ms, then freeze. A failed freeze returns without
            // thawing.
            NativeWindows.Minimise(_watcher.State.Ck3.Handle);
            Thread.Sleep(400);
            if (!FreezeCk3())
            {
                loading.Dispose();
                ReportText("CK3 could not be paused, so the duel was not handed to Bannerlord.");
                return;
            }

            // The second borrow keeps the session for staging, waiting and posting, because
            // DuelReturn.PostWinner uses this same ck3Session.
            using (_battles.BorrowSession(out var ck3Session))
            {
                if (ck3Session == null || !ck3Session.IsAlive)
                {
                    loading.Dispose();
                    ReportText("JalleDex has lost its connection to CK3, so the duel could not be read.");
                    ThawCk3();
                    return;
                }

                // When the plan is not Use, Bannerlord is started only now, with CK3 already
                // paused. The ready signal and the process are then read again so the add-ons
                // match the instance that is actually running, and readied.Started is passed
                // through.
                if (plan.Action != BannerlordForTheFightAction.Use)
                {
                    var readied = ReadyBannerlordForTheFight(plan);
                    string? startRefusal = readied.Refusal;
                    if (startRefusal != null)
                    {
                        loading.Dispose();
                        ReportMessage($"Bannerlord could not be started for the fight, so CK3 keeps it: {startRefusal}");
                        ThawCk3();
                        return;
                    }

                    ready = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
                    bannerlord = RunningBannerlord();
                    addOns = AddOnsForStaging(ready, bannerlord, readied.Started);
                    SayAddOns(addOns);
                }

                // The lease id goes to the cover, StageDuel, ArmReturnCover and both waits.
                // finally releases it on every path.
                if (!TryBeginHostLease(exchange, out leaseId, out string? leaseRefusal))
                {
                    loading.Dispose();
                    ReportMessage($"The duel could not be handed to Bannerlord, so CK3 fights it itself ({leaseRefusal}).");
                    ThawCk3();
                    return;
                }

                // A known install is preferred and a located one is the fallback. A null install
                // passes a null root to StageDuel.
                GameInstall? install = _locations.Known(InstalledGame.Bannerlord) ?? _locations.Locate(InstalledGame.Bannerlord, false);
                using (var cover = new BattleLoadingCover(exchange, leaseId, loading))
                {
                    BattleHourTurn hour = DealHour(out BattleHourRound round);
                    var sittingOut = addOns.SittingOut;
                    bool japaneseWeapons = UseJapaneseRoyalWeapons(ready, bannerlord);
                    bool shogunate = UseShogunateEdition(ready, bannerlord);
                    int? fieldShare = _settings.ShokuhoFieldShare;
                    // Ready's module list is used only when the signal came from the Bannerlord
                    // process found above. Otherwise null is passed.
                    IReadOnlyList<string>? readyModules = ready != null && ready.IsFrom(bannerlord) ? ready.Modules : null;
                    StageOutcome outcome = StageService.StageDuel(
                        ck3Session, tables, duel, ledger, out rotatedLedger, true, null, leaseId, install?.Root,
                        addOns.AddOns, _settings.BattleIntros, _settings.BattleIntroGameMusic, _settings.CommanderSpeeches,
                        _settings.RoyalWeaponsEnabled, RoyalWeaponGate.Default, _settings.RoyalWeaponThresholds(),
                        japaneseWeapons, readyModules, _settings.ProwessScaling, _settings.TimeAndWeatherAt(hour),
                        language, BannerlordLanguageForNextBattle(), shogunate, fieldShare, sittingOut);

                    string? stageRefusal = outcome.Refusal;
                    if (stageRefusal != null)
                    {
                        loading.Dispose();
                        ReportMessage($"The duel could not be set up for Bannerlord, so it stays in CK3: {stageRefusal}");
                        foreach (string gap in outcome.Gaps)
                        {
                            HostLog.Debug("    - " + gap);
                        }
                        ThawCk3();
                        return;
                    }

                    // From here the duel counts as handed over. The return cover is armed for this
                    // battle id, _foughtDuel is kept, and the rotated ledger and the dealt hour
                    // are stored. A failed ledger save is only logged.
                    ArmReturnCover(outcome.Request.BattleId, leaseId);
                    _foughtDuel = duel;
                    if (!DuelTerrainLedgerFile.Save(rotatedLedger, out string ledgerError, null))
                    {
                        HostLog.Debug("  the duel ground's rotation could not be kept: " + ledgerError);
                    }
                    KeepHour(round, hour);
                    // Info issues go to the debug log only, and every other severity is shown to
                    // the player as a note.
                    foreach (Issue issue in outcome.Issues)
                    {
                        if (issue.Severity == IssueSeverity.Info)
                        {
                            HostLog.Debug($"  {issue}");
                        }
                        else
                        {
                            HostLog.Message($"Note: {issue.Message}");
                        }
                    }

                    HostLog.Debug($"Staged duel {outcome.Request.BattleId}: {duel.Attacker.Name ?? "?"} (attacker) "
                        + $"against {duel.Defender.Name ?? "?"} (defender), death rule {duel.Fatality}. "
                        + $"Written to {outcome.WrittenTo}.");

                    RequestDuel? stagedDuel = outcome.Request.Duel;
                    // stripped counts the stripped sides, from 0 to 2. For example, only the
                    // defender stripped gives 1 and picks the "one of you" wording, both stripped
                    // gives 2, and 0 adds nothing.
                    int stripped = (stagedDuel?.AttackerStripped == true ? 1 : 0) + (stagedDuel?.DefenderStripped == true ? 1 : 0);
                    HostLog.Message($"Your duel with {opponent} is going to Bannerlord{(stripped == 2 ? ScreenText.A(", fought stripped to the waist as CK3 has you.") : stripped == 1 ? ScreenText.A(", one of you stripped to the waist as CK3 has him.") : ".")}{(toTheDeath ? ScreenText.A(" It is to the death: whoever loses dies.") : string.Empty)}");

                    BattleStory? story = outcome.Story;
                    KeepStory(story);
                    // The scene wait runs only if switching to Bannerlord worked. The loading
                    // cover is closed either way before the result wait, so the "not running"
                    // message can be seen.
                    bool inBannerlord = GoToBannerlord();
                    if (inBannerlord)
                    {
                        WaitForBattleScene(outcome.Request, leaseId);
                    }
                    cover.Dispose();
                    if (!inBannerlord)
                    {
                        ReportMessage($"The duel is ready, but Bannerlord is not running. Start it and it will load straight into the duel.");
                    }

                    // When result comes back null, missing holds the explanation that is reused in
                    // the story and in the message.
                    BattleResult? result = WaitForResult(outcome.Request.BattleId, leaseId, out string missing, false);
                    SideRole winner = default;
                    bool recipientWon;
                    DuelReturnOutcome posted;
                    // Thawing, switching windows and posting all happen under the return cover and
                    // a CoversOnScreen hold. This keeps CK3's duel window out of sight until the
                    // winner is in.
                    using (BeginReturnCover())
                    using (CoversOnScreen.Hold("the duel's winner is on its way to CK3"))
                    {
                        ThawOutcome thawed = ThawCk3();
                        var ck3Window = _watcher.State.Ck3;
                        if (ck3Window.HasWindow)
                        {
                            NativeWindows.SwitchTo(_watcher.State.BannerlordUp.Handle, ck3Window.Handle);
                        }

                        // LetCk3Draw tops up the time since this point to 1500 ms. For example,
                        // after 600 ms it sleeps 900 ms, and after 1500 ms or more it does not
                        // sleep.
                        Stopwatch shown = Stopwatch.StartNew();
                        void LetCk3Draw()
                        {
                            int remaining = 1500 - (int)shown.ElapsedMilliseconds;
                            if (remaining > 0)
                            {
                                Thread.Sleep(remaining);
                            }
                        }

                        // If the thaw fails, nothing is posted and the story is kept as
                        // unfinished. This path returns without waiting in LetCk3Draw.
                        if (thawed == ThawOutcome.Failed)
                        {
                            AfterTheFight(null, false);
                            KeepStory(story?.UnfinishedNarrated(StoryText.Literal("unfinished.duel.resume", "CK3 could not be resumed, so nothing was sent to its duel."), null));
                            ReportMessage($"CK3 could not be resumed and is still paused, so nothing was sent to its duel. Use Un-freeze CK3, then press Fight to fight it again, or pick a move and CK3 fights the duel itself.");
                            return;
                        }

                        if (result == null)
                        {
                            LetCk3Draw();
                            AfterTheFight(null, false);
                            KeepStory(story?.UnfinishedNarrated(StoryText.Interpolated("unfinished.result_missing", $"{missing} Nothing was sent to CK3."), null));
                            ReportMessage($"{missing} Nothing was sent to CK3: press Fight to fight the duel again, or pick a move and CK3 fights it itself.");
                            return;
                        }

                        // A result with no winner means the duel was left before anyone went down,
                        // so nothing is posted.
                        SideRole? decided = DuelResult.WinnerOf(result);
                        if (!decided.HasValue)
                        {
                            LetCk3Draw();
                            AfterTheFight(null, false);
                            KeepStory(story?.UnfinishedNarrated(StoryText.Literal("unfinished.duel.left", "The duel was left before either of you went down."), null));
                            ReportMessage($"The duel was left before either of you went down. Nothing was sent to CK3: press Fight to fight it again, or pick a move and CK3 fights it itself.");
                            return;
                        }

                        winner = decided.Value;
                        // recipientWon compares the winning side's handle with Recipient. For
                        // example, if the defender wins and Recipient is the defender's handle, it
                        // is true and "You" is used.
                        recipientWon = (winner == SideRole.Attacker ? duel.Attacker.Handle : duel.Defender.Handle) == duel.Recipient;
                        HostLog.Debug($"Duel {result.BattleId}: {result.Outcome}. Posting the winner to CK3, " + "with the duel's window behind the cover until it is in.");
                        // The 20 s limit matches the wait named in the NotSeen log line.
                        posted = DuelReturn.PostWinner(ck3Session, winner, duel, line => HostLog.Debug(line), TimeSpan.FromSeconds(20));
                        LetCk3Draw();
                    }

                    // who is the capitalised subject and whom the object form. When the recipient
                    // lost, both are the opponent's name.
                    object who = recipientWon ? ScreenText.A("You") : opponent;
                    object whom = recipientWon ? ScreenText.A("you") : opponent;

                    // Only this path gives AfterTheFight a real status. Every earlier exit passes
                    // null.
                    AfterTheFight(posted.Status, false);
                    StoryText cost = StoryText.Literal("after.duel.cost", "CK3 decides what losing costs, from the winner Bannerlord decided.");
                    // NotSeen counts as sent: the winner went out, and only CK3's uptake could
                    // not be read back.
                    bool sent = posted.Status is DuelReturnStatus.Landed or DuelReturnStatus.NotSeen;
                    KeepStory(sent
                        ? story?.Duelled(result, winner, new[] { cost.English }).WithAfterwardsNarration(new[] { new StoryTextAtLine(0, cost) })
                        : story?.UnfinishedNarrated(StoryText.Literal("unfinished.duel.not_sent", "The duel was won in Bannerlord, but it could not be sent to CK3."), null));

                    // Landed and NotSeen each log, tell the player and advise a move. Any other
                    // status is reported as not sent, with posted.Why included.
                    switch (posted.Status)
                    {
                        case DuelReturnStatus.Landed:
                            HostLog.Debug("  CK3 has it: " + posted.Why + ".");
                            HostLog.Message($"{who} won the duel in Bannerlord. Pick any move in CK3's duel window: the round goes to {whom}, and CK3 decides what losing costs.");
                            Tell(ScreenText.F($"{who} won. Pick any move in CK3's duel window to finish it."));
                            break;
                        case DuelReturnStatus.NotSeen:
                            HostLog.Debug("  not seen within 20 s - unknown whether CK3 ran it, not a no. Last read: " + posted.Why + ".");
                            HostLog.Message($"{who} won the duel in Bannerlord, and it was sent to CK3; whether CK3 has taken it could not be read back. Give it a few seconds before you pick a move in CK3's duel window.");
                            Tell(ScreenText.F($"{who} won. Give CK3 a few seconds, then pick a move in its duel window."));
                            break;
                        default:
                            ReportMessage($"{who} won the duel in Bannerlord, but it could not be sent to CK3: {posted.Why} Press Fight to fight it again, or pick a move and CK3 fights the duel itself.");
                            break;
                    }
                }
            }
        }
        catch (Exception error)
        {
            // An exception is logged in full, its message is reported, and CK3 is thawed. The
            // finally block still runs afterwards.
            HostLog.Debug($"fighting the duel: {error}");
            ReportMessage($"Something went wrong with the duel: {error.Message}");
            ThawCk3();
        }
        finally
        {
            // These cleanups run after every exit, including the early returns that already
            // disposed loading.
            loading.Dispose();
            CloseReturnCover();
            _returnLook = LoadingWindow.Look.JalleDex;
            ReleaseHostLease(null);
            // _working is cleared under the realm banner gate, then Tick is queued on the UI
            // thread so the host picks up its next state.
            lock (_realmBannerOperationGate)
            {
                _working = false;
            }
            OnUi(() => Tick());
        }
    }
}
