using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Combat;
using JalleDex.Core.Contract;
using JalleDex.Core.Editor;
using JalleDex.Orchestration;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

// The tray's members that its callers use and its pieces did not hold, joined from the pieces that do the work.
internal sealed partial class TrayHost
{
    // Which switched-on add-ons a fight fields, and what is said about the rest; an editor's readiness is its custom troops'.
    private AddOnDecision AddOnsForStaging(BannerlordReady? signal, ProcessInstanceIdentity? running, bool startedForThisFight) =>
        AddOnModules.ForStaging(
            AddOnsABattleMayUse(), signal, running,
            isReady: id => EditorBook.ForModule(id) is { } book ? CustomTroopsReadyFor(book, signal) : AddOnReadyForStaging(id),
            startedForThisFight: startedForThisFight,
            whyNotReady: id => EditorBook.ForModule(id) is { } book ? WhyCustomTroopsWait(book, signal) : NotReadyBecause.Usual(id),
            sittingOut: id => EditorBook.ForModule(id) is { } book && running is not null ? EditorSittingOutIn(book, signal, running) : null);

    // Where the melee on CK3's screen is held, for its cover's look.
    private static int? CountDown(Ck3Session session) => session.Reader.ReadMelee().Melee?.Venue;

    internal bool IsRunning(InstalledGame game) =>
        game == InstalledGame.Ck3 ? _watcher.State.Ck3.Running : _watcher.State.BannerlordUp.Running;

    internal void BuildLateCultures(bool full = false) => BuildLateCulturesFromWindow(full);

    // JalleDex's combat settings in Bannerlord back to the module's defaults: the player's file is set aside.
    internal (string Said, bool Done) RestoreCombatSettingsFromWindow()
    {
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        try
        {
            string? kept = ModuleCombatSettingsFile.Restore(documents, DateTime.Now);
            if (kept != null) HostLog.Debug("RESET: Bannerlord's combat settings as they were are kept as " + kept + ".");
            string said = ScreenText.L("JalleDex's combat settings in Bannerlord are back to their defaults.", out string english);
            HostLog.Localized(said, english);
            return (said, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            string said = ScreenText.F($"JalleDex's combat settings in Bannerlord could not be reset: {ex.Message}", out string english);
            HostLog.Localized(said, english);
            return (said, false);
        }
    }

    // Waits for CK3 to count the battle in its war, then writes what the war credited into the story.
    private void RunRecordedWarCount(WarToCount count, BattleStory told)
    {
        var stop = DateTime.UtcNow + TimeSpan.FromMinutes(2);
        while (DateTime.UtcNow < stop)
        {
            IReadOnlyList<Ck3WarResult>? since;
            Ck3WarSides? after = null;
            string why;
            using (_battles.BorrowSession(out var session))
            {
                if (session?.IsAlive != true)
                {
                    HostLog.Debug("WAR COUNT: CK3 went away before it counted the battle in its war.");
                    return;
                }
                since = session.Reader.ReadWarResults(count.SideA, count.SideB, count.Since, out why);
                if (since is { Count: > 0 }) after = session.Reader.ReadWar(count.SideA, count.SideB, out _);
            }
            if (since is null)
            {
                HostLog.Debug("WAR COUNT: " + why + ".");
                return;
            }
            if (WarCount.Ours(since, count.Province) is { } ours && told.War is { } war)
            {
                SaveStory(told with { War = war with { Battle = WarCount.OfBattle(war, ours, since.Count, count.War.Ledger, after?.Ledger) } });
                HostLog.Debug($"WAR COUNT: CK3 counted the battle in its war ({ours.WarScore / 100_000.0:0.#} war score).");
                return;
            }
            Thread.Sleep(1000);
        }
        HostLog.Debug("WAR COUNT: CK3 did not count the battle in its war within two minutes.");
    }

    // Looks at a Bannerlord's culture flavour packs away from the UI thread; a look begun before the packs were
    // worked on again is dropped.
    private void CheckCultureFlavour(string root, int revision, string language, bool sizeIt)
    {
        try
        {
            var packs = BannerlordModuleFolder.CultureFlavourAddOns.ToDictionary(
                id => id, id => FlavourPackInstall.Status(root, id, language), StringComparer.OrdinalIgnoreCase);
            var shaders = packs.Where(pack => pack.Value.Ready).Select(pack => pack.Key)
                .Where(id => FlavourShaders.Prepared(JalleDexPaths.DataRoot, root, id, null))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var space = new Dictionary<string, (long Files, long Bytes)>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in sizeIt ? packs.Keys.ToList() : new List<string>())
            {
                try
                {
                    var (more, onDisk, _) = FlavourPackInstall.Space(root, id);
                    space[id] = (more, onDisk);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
                {
                    HostLog.Debug($"Culture Pack Flavour: the room {id} needs could not be measured: {ex.Message}");
                }
            }
            if (revision != Volatile.Read(ref _cultureFlavourRevision)) return;
            _cultureFlavourState = new CultureFlavourState(root, packs, shaders);
            _cultureFlavourChecked = DateTime.UtcNow;
            if (sizeIt)
            {
                _cultureFlavourSpace = space;
                _cultureFlavourSpaceRoot = root;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            HostLog.Debug("Culture Pack Flavour: the packs could not be looked at: " + ex.Message);
        }
        finally
        {
            _checkingCultureFlavour = false;
            OnUi(() => Tick());
        }
    }

    // An archery contest fought in Bannerlord: its earned podium is armed in CK3, which uses it at its own
    // contest end while JalleDex waits to hear that it did. The melee's way, with archery's staging and return.
    private void FightArchery(Ck3TournamentArchery wanted)
    {
        string closeOut = JalleDexLanguageForNextBattle();
        SetPresentationLanguage(closeOut);
        var readyNow = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
        var runningNow = RunningBannerlord();
        var ownJalleDex = AddOnsForStaging(readyNow, runningNow, false);
        var bannerlordPlan = PlanBannerlordForTheFight(readyNow, runningNow, ownJalleDex, false);
        if (bannerlordPlan.Action == BannerlordForTheFightAction.Use) SayAddOns(ownJalleDex);
        IReadOnlyCollection<string>? modules =
            readyNow != null && readyNow.IsFrom(runningNow) && readyNow.Modules.Count > 0 ? readyNow.Modules : null;
        _returnLook = CoverLook(_ => wanted.Venue);
        var cover = LoadingWindow.Show(OnUiWait, ScreenText.L("Reading the archery out of Crusader Kings..."), _returnLook, _settings);
        var returning = new BattleReturnCoverScope(BeginReturnCover);
        string scratch = Path.GetDirectoryName(StageService.DefaultRequestPath)!;
        string? lease = null, why = null;
        Ck3Session? preparedSession = null;
        bool prepared = false, armed = false, frozen = false;
        ArcheryReturnTicket? ticket = null;
        BattleStory? story = null;
        try
        {
            if (!ReleaseBannerlordForTheFight())
            {
                ReportText("Bannerlord could not be woken, so the archery stays in CK3.");
                return;
            }
            if (_battles.Ck3Held)
            {
                ReportText("CK3 is already held. Un-freeze CK3 before preparing this archery.");
                return;
            }

            string exePath;
            using (_battles.BorrowSession(out var session))
            {
                if (session?.IsAlive != true)
                {
                    ReportText("JalleDex lost its connection to CK3, so the archery stays there.");
                    return;
                }
                string? refusal = StageService.WhyNotTheArcheryToStage(wanted, session.Reader.ReadArchery());
                if (refusal != null)
                {
                    ReportMessage($"The archery changed before it could be prepared: {refusal}");
                    return;
                }
                if (!ArcheryReturn.CanReturn(session, wanted, out var cannotReturn))
                {
                    ReportMessage($"The archery cannot be returned to CK3: {cannotReturn}");
                    return;
                }
                if (!ArcheryReturn.Prepare(session, wanted, line => HostLog.Debug(line), out var prepareWhy))
                {
                    ReportMessage($"The archery's return could not be prepared: {prepareWhy}");
                    return;
                }
                prepared = true;
                preparedSession = session;
                exePath = session.ExePath;
            }

            var tables = Ck3DataTables.Load(Ck3Files.Mounted(exePath));
            tables = tables.WithHeraldryFiles(RealmBannerFiles.Of(tables.Files));
            var tournamentTables = Ck3TournamentTables.Load(Ck3Files.Mounted(exePath));
            var bannerlord = _locations.Known(InstalledGame.Bannerlord) ?? _locations.Locate(InstalledGame.Bannerlord, false);

            NativeWindows.Minimise(_watcher.State.Ck3.Handle);
            Thread.Sleep(TimeSpan.FromMilliseconds(400));
            frozen = true;
            if (!FreezeCk3())
            {
                ReportText("CK3 could not be held, so the archery was not handed to Bannerlord.");
                return;
            }

            using var leaseScope = _battles.BorrowSession(out var eventsSession);
            if (eventsSession?.IsAlive != true || !ReferenceEquals(eventsSession, preparedSession))
            {
                ReportText("CK3 changed sessions after the archery was prepared. Nothing was handed over.");
                return;
            }
            if (bannerlordPlan.Action != BannerlordForTheFightAction.Use)
            {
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
            if (!TryBeginHostLease(scratch, out lease, out var leaseWhy))
            {
                ReportMessage($"The archery could not be handed over: {leaseWhy}");
                return;
            }

            using var measure = new BattleLoadingCover(scratch, lease, cover);
            var battleHour = DealHour(out var heldHour);
            var staged = StageService.StageArchery(
                eventsSession, tables, tournamentTables, wanted, hostLeaseId: lease,
                bannerlordInstallRoot: bannerlord?.Root, addOns: ownJalleDex.AddOns, loadedModules: modules,
                timeAndWeather: _settings.TimeAndWeatherAt(battleHour), language: closeOut,
                battleIntro: _settings.BattleIntros, battleIntroGameMusic: _settings.BattleIntroGameMusic,
                prowessScaling: _settings.ProwessScaling, bannerlordLanguage: BannerlordLanguageForNextBattle(),
                shogunateEdition: UseShogunateEdition(readyNow, runningNow), sittingOut: ownJalleDex.SittingOut);
            if (staged.Refusal != null || staged.Request == null)
            {
                ReportMessage($"The archery could not be set up, so it stays in CK3: {staged.Refusal ?? "no request was produced"}");
                return;
            }
            var request = staged.Request;
            ArmReturnCover(request.BattleId, lease);
            _foughtArchery = wanted;
            _foughtArcherySession = eventsSession;
            KeepHour(heldHour, battleHour);
            HostLog.Message($"Your archery contest is going to Bannerlord: {request.Archery!.Entrants.Count} archers. CK3 keeps its tournament rewards and consequences.");

            story = staged.Story;
            KeepStory(story);
            var raised = GoToBannerlord();
            if (raised) WaitForBattleScene(request, lease);
            measure.Dispose();
            if (!raised) Tell(ScreenText.L("The archery is ready. Start Bannerlord to load it."));

            var result = WaitForResult(request.BattleId, lease, out var noResultWhy, retainHostLease: true);
            returning.Show();
            if (result == null)
            {
                KeepStory(story?.UnfinishedNarrated(StoryText.Interpolated("unfinished.archery.no_result", $"{noResultWhy} No archery result was armed in CK3."), null));
                ReportMessage($"{noResultWhy} No result was armed. CK3 can decide the archery itself, or you can fight it again.");
                return;
            }

            string? winnerName = ArcheryContest.Podium(result.Archery?.Scores ?? []) is { Count: > 0 } podium
                ? request.Archery.Entrants.FirstOrDefault(entrant => entrant.Id == podium[0])?.Name
                : null;
            lock (_hostLeaseGate)
            {
                ticket = IsHostLeaseActive(lease)
                    ? ArcheryReturn.Arm(eventsSession, wanted, request, result, line => HostLog.Debug(line), out why)
                    : null;
                why ??= "the operation was cancelled before the archery result could be armed";
                if (ticket is not null)
                {
                    armed = true;
                    _pendingArcheryTicket = ticket;
                    _pendingArcheryStory = story;
                    _pendingArcheryResult = result;
                    _pendingArcheryWinnerName = winnerName;
                }
            }
            if (ticket is null)
            {
                KeepStory(story?.UnfinishedNarrated(StoryText.Interpolated("unfinished.archery.not_armed", $"Bannerlord decided the archery, but CK3's podium could not be armed: {why}"), null));
                ReportMessage($"The archery was decided in Bannerlord, but its podium could not be armed in CK3: {why}");
                return;
            }
            HostLog.Message($"{winnerName ?? "The winner"} leads the podium in Bannerlord. Let the tournament continue; JalleDex will confirm when CK3 uses it.");
            var resumed = returning.Handover(GoToCk3);
            frozen = resumed == ThawOutcome.Failed;
            if (frozen) ReportText("The archery podium is armed, but CK3 could not be resumed. Use Un-freeze CK3 to continue the tournament.");
        }
        catch (Exception exception)
        {
            HostLog.Debug($"fighting the archery: {exception}");
            ReportMessage($"Something went wrong with the archery: {exception.Message}");
            if (!armed)
                KeepStory(story?.UnfinishedNarrated(StoryText.Literal("unfinished.archery.failed", "The archery ended without a podium being armed in CK3."), null));
        }
        finally
        {
            // A prepared return that was never armed is cancelled; the fought contest is forgotten once that is confirmed.
            if (prepared && !armed)
            {
                bool cancelled = false;
                FinishArcheryStep(() => cancelled = ArcheryReturn.Cancel(preparedSession!, null, out _), "cancelling the prepared return");
                if (cancelled)
                {
                    _foughtArchery = null;
                    _foughtArcherySession = null;
                }
            }
            if (frozen) FinishArcheryStep(() => ThawCk3(), "resuming CK3");
            FinishArcheryStep(returning.Dispose, "closing the archery return cover");
            FinishArcheryStep(cover.Dispose, "closing the archery cover");
            FinishArcheryStep(CloseReturnCover, "closing the return cover");
            _returnLook = LoadingWindow.Look.JalleDex;
            FinishArcheryStep(() => ReleaseHostLease(), "releasing the archery lease");
            lock (_realmBannerOperationGate) { _working = false; }
            FinishArcheryStep(() => OnUi(() => RefreshButton(false)), "refreshing the archery button");
        }
    }
}
