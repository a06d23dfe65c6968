/*
 * Fight moves one CK3 battle, or one siege stage, into Bannerlord and carries the result back. It
 * checks the requested soldier count against engine capacity and reads Bannerlord's readiness
 * signal. While CK3 still runs, it loads CK3's data tables, refreshes the per-process effect-key
 * cache and reads the battle's participation and name. It then freezes CK3, optionally asks for
 * confirmation, starts Bannerlord if the readiness plan calls for it, and takes a host lease on an
 * exchange folder. Next it calls StageService.Stage or StageSiege with the current settings, hands
 * off to Bannerlord, waits for the result and writes it back. After the freeze, failure paths
 * resume CK3 before returning, and the finally block restores the shared fields (_returnLook, the
 * host lease, _working and the threadgrinder setting) on every exit.
 */
using System.Diagnostics;
using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Scaling;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

/// <summary>
/// JalleDex runs from the tray: CK3 battles are copied to Bannerlord.
/// </summary>
internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Stage a battle: CK3 is paused while its armies are read out, then resumed.
    /// </summary>
    /// <param name="siege">The siege the battle stage belongs to, or null for an open battle.</param>
    private void Fight(LiveBattle battle, int side, LiveSiege? siege = null)
    {
        // The language is chosen once, so the loading window here and the language argument passed
        // to staging later agree.
        string language = JalleDexLanguageForNextBattle();
        SetPresentationLanguage(language);
        // Open battles and sieges read separate on-field soldier settings, and ClampRequest is
        // told which kind this is. A result of zero ends the fight before any window is shown or
        // CK3 is frozen.
        int commandedAt = siege == null ? _settings.SoldiersOnField : _settings.SiegeSoldiersOnField;
        if (CapacityLimits.ClampRequest(commandedAt, siege != null) == 0)
        {
            ReportMessage($"Bannerlord's engine capacity cannot fit the minimum {200:N0} soldiers, so the battle was left in CK3.");
            return;
        }

        // This snapshot of the signal, the launcher pid and the running instance drives the
        // readiness plan; if Bannerlord has to be started later, all of them are read again.
        BannerlordReady? existing = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
        // Zero stands for no running launcher.
        int preexistingLauncherPid =
            _watcher.State.BannerlordUp.Running ? _watcher.State.BannerlordUp.Pid : 0;
        ProcessInstanceIdentity? runningBannerlord = RunningBannerlord();
        AddOnDecision readinessDecision = AddOnsForStaging(existing, runningBannerlord, false);
        // Modules are trusted only when the signal came from the Bannerlord instance running now
        // and lists at least one module; otherwise null. Only StageSiege receives them, as
        // loadedModules.
        IReadOnlyList<string>? readyModules = existing?.IsFrom(runningBannerlord) == true
            && existing.Modules.Count > 0
            ? existing.Modules
            : null;
        BannerlordForTheFightPlan readinessPlan = PlanBannerlordForTheFight(
            existing,
            runningBannerlord,
            readinessDecision);
        // Add-ons are announced now only when the running Bannerlord will be used; otherwise they
        // are announced after it has been started.
        if (readinessPlan.Action == BannerlordForTheFightAction.Use)
            SayAddOns(readinessDecision);

        // For a siege, the cover look is built from the siege shown on screen; for an open battle
        // the lambda yields null. The finally block resets _returnLook to the JalleDex look.
        _returnLook = CoverLook(ck3 => siege == null ? null : _battles.SiegeOnScreen(ck3));
        // Early exits dispose this window and the finally block disposes it again, so the same
        // loader can be disposed twice. After a confirmation the variable is replaced, and finally
        // disposes whichever window is current.
        IDisposable loader = LoadingWindow.Show(
            OnUiWait,
            ScreenText.L("Reading the battle out of Crusader Kings..."),
            _returnLook,
            _settings);
        // These are declared outside the try so that catch and finally can reach them. story stays
        // null until staging succeeds, so EndUnfinished in the catch may receive null.
        string? battleFolder = null;
        BattleStory? story = null;
        Ck3CombatNameReading? managedBattle = null;
        // This parent folder may be null or empty, which the lease step below has to deal with.
        string? exchangeParent = Path.GetDirectoryName(StageService.DefaultRequestPath);

        try
        {
            // Bannerlord is woken while CK3 keeps its head start.
            if (!ReleaseBannerlordForTheFight())
            {
                // This exit comes before FreezeCk3, so CK3 was never paused and needs no thaw.
                loader.Dispose();
                ReportMessage($"Bannerlord is frozen and could not be woken, so the battle was not handed over and CK3 was left alone. Use Un-freeze Bannerlord and try again.");
                return;
            }
            // The advisor volume is prepared only when both Shogun-related settings are on.
            if (_settings.ShogunsBladeEnabled && _settings.Shogun2Advisor)
                PrepareShogun2AdvisorVolume();
            // The executable path is read under a short session lease that ends before the data
            // tables load, so the tables are read while CK3 still runs and no session is held.
            string? ck3Exe = null;
            using (IDisposable _ = _battles.BorrowSession(out Ck3Session? session))
                ck3Exe = session?.IsAlive == true ? session.ExePath : null;
            // With no live session the tables are Ck3DataTables.None, but heraldry files are still
            // attached from data.Files, which the log below treats as possibly null.
            Ck3DataTables data = ck3Exe == null
                ? Ck3DataTables.None
                : Ck3DataTables.Load(Ck3Files.Mounted(ck3Exe));
            data = data.WithHeraldryFiles(RealmBannerFiles.Of(data.Files));
            if (ck3Exe != null)
                HostLog.Debug(
                    $"  CK3's data files read in {data.LoadedIn.TotalMilliseconds:F0} ms, " +
                    $"before the freeze: {data.Files?.Describe() ?? "none"}.");

            // CK3's game-effect ids are resolved once per CK3 process and reused.
            using (IDisposable _ = _battles.BorrowSession(out Ck3Session? session))
                if (session?.IsAlive == true)
                {
                    // The cache is reused only when the keys, this instance and the stored
                    // instance are all non-null and match ordinally. For example, keys cached from
                    // instance A are reused while the session still reports A, and resolved again
                    // once it reports B.
                    string ck3Instance = session.Memory.Instance;
                    if (!(_effectKeys != null && ck3Instance != null && _effectKeysFrom != null &&
                        string.Equals(ck3Instance, _effectKeysFrom, StringComparison.Ordinal)))
                    {
                        // The restart note is logged only when an older cache existed; the first
                        // lookup stays silent.
                        if (_effectKeys != null)
                            HostLog.Debug("  CK3 has restarted since the last lookup; the cached champion " +
                                          "effects belong to a process that is gone.");
                        // effectReason comes from the address lookup; when addresses are found,
                        // ResolveKeys overwrites it, so the logged reason belongs to whichever
                        // step failed.
                        Ck3FateAddresses? fateAddresses = Ck3FateAddresses.For(
                            session.Layout,
                            out string effectReason);
                        _effectKeys = fateAddresses is null
                            ? null
                            : Ck3EffectResolver.ResolveKeys(session.Authority, session.Memory, fateAddresses, out effectReason);
                        // The instance is recorded only on success, so a failed lookup is retried
                        // on the next fight instead of caching null for this process.
                        _effectKeysFrom = _effectKeys is null ? null : ck3Instance;
                        // A reason id of 0 marks one that did not resolve; death_battle is listed
                        // whenever the keys exist.
                        HostLog.Debug(_effectKeys is null
                            ? $"  champion effects unavailable: {effectReason}"
                            : $"  champion effects resolved: CK3's death_battle" +
                              (_effectKeys.FightDeathReason != 0 ? ", death_fight" : " (death_fight did not resolve)") +
                              (_effectKeys.HeadRippedOffReason != 0 ? ", death_head_ripped_off" : " (death_head_ripped_off did not resolve)") +
                              " and knight events.");
                    }
                }

            // Participation and the battle name are read only for open battles. Each read has its
            // own try, so one failing does not block the other; failures are only logged, and
            // OutOfMemoryException reaches the outer catch.
            if (battle != null && siege == null)
                using (IDisposable _ = _battles.BorrowSession(out Ck3Session? session))
                    if (session?.IsAlive == true)
                    {
                        try
                        {
                            ParticipationReadied ready = Ck3Participation.Ready(session.Authority, session.Memory,
                                session.Layout, battle);
                            HostLog.Debug($"  war ledger: {ready.Said}.");
                        }
                        catch (Exception ex) when (ex is not OutOfMemoryException)
                        {
                            HostLog.Debug("  war ledger: the battle's participation rows could not be " +
                                          $"readied: {ex.Message}");
                        }
                        try
                        {
                            string? managedReason = null;
                            // managedReason is filled by ref when no name comes back; a null
                            // managedBattle is passed to staging as battleName.
                            managedBattle = Ck3CombatName.Read(session.Authority, session.Memory, battle,
                                ref managedReason);
                            HostLog.Debug(managedBattle != null
                                ? $"  battle name from CK3: {managedBattle.Name}"
                                : $"  CK3's own battle name could not be had: {managedReason}; the title " +
                                  "follows CK3's rule from its files.");
                        }
                        catch (Exception ex) when (ex is not OutOfMemoryException)
                        {
                            HostLog.Debug("  CK3's own battle name could not be had: " +
                                          $"{ex.Message}; the title follows CK3's rule from its files.");
                        }
                    }

            // Strength comes from the snapshot taken before any start; it is recomputed if
            // Bannerlord is started below.
            LevyStrength strength = LevyStrengthFor(existing, preexistingLauncherPid, runningBannerlord);

            // CK3's window is minimised and given a fixed 400 ms before FreezeCk3 is called.
            NativeWindows.Minimise(_watcher.State.Ck3.Handle);
            Thread.Sleep(400);
            // If the freeze fails, CK3 was never paused, so the method returns without a thaw.
            if (!FreezeCk3())
            {
                loader.Dispose();
                ReportMessage($"CK3 could not be paused, so the battle was not handed to Bannerlord: CK3 would have kept fighting it while you did.");
                return;
            }

            using IDisposable ck3Lease = _battles.BorrowSession(out Ck3Session? ck3);
            // The lease declared above stays borrowed until the try block exits, covering staging,
            // the wait and the write-back. CK3 is frozen from here on, so losing the session must
            // thaw it.
            if (ck3 == null || !ck3.IsAlive)
            {
                loader.Dispose();
                ReportText("JalleDex has lost its connection to CK3, so the battle could not be read.");
                ThawCk3();
                return;
            }

            // The siege on screen is read from the live session and passed to the preview and to
            // StageSiege; open battles use BattleOnScreen at staging instead.
            int? siegeOnScreen = siege == null ? null : _battles.SiegeOnScreen(ck3!);
            if (_settings.ConfirmBeforeStaging)
            {
                // A null preview means nothing is shown, and the original loader is kept.
                BattlePreview? twoSided = PreviewBeforeTheFight(ck3!, data, battle!, side, siege, siegeOnScreen);
                if (twoSided != null)
                {
                    loader.Dispose();
                    if (!Confirm(twoSided))
                    {
                        // The message depends on whether GoToCk3 could resume CK3; in that case
                        // Bannerlord is never started because the launch comes later.
                        HostLog.Text(GoToCk3() == ThawOutcome.Failed
                            ? "You chose not to fight it, but CK3 could not be resumed and is still paused. Use Un-freeze CK3."
                            : siege == null
                                ? "You chose not to fight it. CK3 fights the battle itself."
                                : "You chose not to fight it. CK3 carries on the siege.");
                        return;
                    }

                    // The first loader was disposed before the dialog, so a new one is shown;
                    // finally disposes this one.
                    loader = LoadingWindow.Show(
                        OnUiWait,
                        ScreenText.L("Reading the battle out of Crusader Kings..."),
                        _returnLook,
                        _settings);
                }
            }

            // Bring Bannerlord in once CK3 is confirmed frozen and readable.
            if (readinessPlan.Action != BannerlordForTheFightAction.Use)
            {
                // Bannerlord is launched only after CK3 is frozen and the fight is confirmed, so a
                // declined fight never starts it. A refusal resumes CK3.
                BannerlordReadied started = ReadyBannerlordForTheFight(readinessPlan);
                if (started.Refusal is { } launchRefusal)
                {
                    loader.Dispose();
                    ReportMessage($"Bannerlord could not be started for the fight, so CK3 keeps it: {launchRefusal}");
                    ThawCk3();
                    return;
                }

                // After a start, every readiness input is read again, so staging targets the new
                // instance; started.Started is passed on to the add-on decision.
                existing = BannerlordReadySignal.Read(ApplyService.ExchangeDirectory);
                preexistingLauncherPid = _watcher.State.BannerlordUp.Running
                    ? _watcher.State.BannerlordUp.Pid
                    : 0;
                runningBannerlord = RunningBannerlord();
                readinessDecision = AddOnsForStaging(existing, runningBannerlord, started.Started);
                readyModules = existing?.IsFrom(runningBannerlord) == true
                    && existing.Modules.Count > 0
                    ? existing.Modules
                    : null;
                strength = LevyStrengthFor(existing, preexistingLauncherPid, runningBannerlord);
                SayAddOns(readinessDecision);
            }

            string leaseProblem = string.IsNullOrEmpty(exchangeParent)
                ? "the Bannerlord exchange directory is unavailable"
                : string.Empty;
            // battleFolder comes out of the lease and serves as the staging hostLeaseId and as the
            // folder the result is awaited in. On failure CK3 is resumed and the lease's reason is
            // reported.
            if (!TryBeginHostLease(exchangeParent!, out battleFolder, out leaseProblem))
            {
                loader.Dispose();
                ReportMessage($"The battle could not be handed to Bannerlord, so CK3 fights it itself ({leaseProblem}).");
                ThawCk3();
                return;
            }

            // A remembered install is preferred; otherwise a shallow search runs. If neither finds
            // one, the install root passed to staging is null.
            GameInstall? bannerlordInstall =
                _locations.Known(InstalledGame.Bannerlord) ??
                _locations.Locate(InstalledGame.Bannerlord, deep: false);
            // The cover is disposed explicitly once the handoff is done, and again by the using
            // declaration when the try exits.
            using var loadingCover = new BattleLoadingCover(exchangeParent!, battleFolder, loader);
            // The hour is dealt now, but KeepHour runs only after staging succeeds, so a refused
            // staging does not keep it.
            BattleHourTurn hours = DealHour(out BattleHourRound hourRound);
            // Both calls share most options. Open battles use the field settings, and sieges use
            // the Siege* settings plus siege-only options. The sally-out block reuses the
            // open-battle field settings, and both calls pass RoyalWeaponGate.Off.
            StageOutcome outcome = siege == null
                ? StageService.Stage(ck3!, data, side,
                    hostLeaseId: battleFolder!, bannerlordInstallRoot: bannerlordInstall?.Root,
                    curve: CompressionCurve.Default with { Ratio = _settings.BattleSizeRatio,
                        MaxPerSide = _settings.MaxTroopsPerSide },
                    menAtArmsPriority: _settings.MenAtArmsPriority,
                    archerPriority: _settings.ArcherPriority,
                    cavalryPriority: _settings.CavalryPriority,
                    commanderTacticsMultiplier: _settings.CommanderTacticsMultiplier,
                    standInCommander: _settings.StandInCommanderTactics,
                    troopLevel: _settings.TroopLevel, levyStrength: strength, championFate: _settings.FateForBattle(),
                    onFieldTroops: CapacityLimits.ClampRequest(_settings.SoldiersOnField, false),
                    leviesInOneGroup: LevyGroups.ForBattle(_settings.LeviesInOneGroup, _settings.EngineCapacityEnabled),
                    levyInfantryPercent: LevyMix.Clamp(_settings.LevyInfantryPercent),
                    battleAi: _settings.BattleAi,
                    fallBackOnReinforcements: _settings.FallBackOnReinforcements,
                    cavalryReturnLossPercent: CavalryReturn.Clamp(_settings.CavalryReturnLossPercent),
                    rankDepth: RankDepth.Clamp(_settings.RankDepth),
                    holdRanksInTheFight: _settings.HoldRanksInTheFight,
                    performance: _settings.PerformanceToSend(),
                    addOns: readinessDecision.AddOns, sittingOut: readinessDecision.SittingOut,
                    bannermen: _settings.Bannermen,
                    mainStandard: _settings.KingdomBanners,
                    vassalLevyBanners: _settings.VassalLevyBanners,
                    bannerClothDetail: _settings.BannerClothDetail,
                    levyMenPerBanner: _settings.LevyMenPerBanner,
                    menAtArmsMenPerBanner: _settings.MenAtArmsMenPerBanner,
                    secondaryBanners: _settings.SecondaryBanners,
                    dumpCombat: HostLog.DebugEnabled,
                    kingsGuard: _settings.KingsGuard,
                    kingsGuardFollowsKing: _settings.KingsGuardFollowsKing,
                    battleIntro: _settings.BattleIntros,
                    onScreen: siegeOnScreen == null ? _battles.BattleOnScreen(ck3!) : null,
                    wanted: battle?.Id,
                    battleIntroGameMusic: _settings.BattleIntroGameMusic,
                    commanderSpeeches: _settings.CommanderSpeeches,
                    commanderSpeechMoralePercent: _settings.CommanderSpeechMoralePercent,
                    commanderSpeechHealthPercent: _settings.CommanderSpeechHealthPercent,
                    commanderSpeechPositiveMartial: _settings.CommanderSpeechPositiveMartial,
                    commanderSpeechSergeants: _settings.CommanderSpeechSergeants,
                    medievalSpeeches: _settings.MedievalSpeeches,
                    royalWeaponsEnabled: _settings.RoyalWeaponsEnabled,
                    royalWeaponGate: RoyalWeaponGate.Off,
                    royalWeaponThresholds: _settings.RoyalWeaponThresholds(),
                    japaneseRoyalWeaponsEnabled: UseJapaneseRoyalWeapons(existing, runningBannerlord),
                    prowessScaling: _settings.ProwessScaling,
                    mountedChampions: _settings.MountedChampions,
                    mountedKingsGuard: _settings.MountedKingsGuard,
                    timeAndWeather: _settings.TimeAndWeatherAt(hours),
                    language: language,
                    bannerlordLanguage: BannerlordLanguageForNextBattle(),
                    battleName: managedBattle,
                    shogunateEdition: UseShogunateEdition(existing, runningBannerlord),
                    regionalShare: _settings.ShokuhoFieldShare,
                    sashimono: _settings.Sashimono,
                    shogun2CommanderSpeeches: _settings.Shogun2CommanderSpeeches,
                    shogun2Advisor: _settings.Shogun2Advisor)
                : StageService.StageSiege(ck3!, data, siege, onScreen: siegeOnScreen,
                    hostLeaseId: battleFolder!, bannerlordInstallRoot: bannerlordInstall?.Root,
                    curve: CompressionCurve.Default with { Ratio = _settings.BattleSizeRatio,
                        MaxPerSide = _settings.MaxTroopsPerSide },
                    menAtArmsPriority: _settings.MenAtArmsPriority,
                    archerPriority: _settings.ArcherPriority,
                    cavalryPriority: _settings.CavalryPriority,
                    commanderTacticsMultiplier: _settings.CommanderTacticsMultiplier,
                    standInCommander: _settings.StandInCommanderTactics,
                    troopLevel: _settings.TroopLevel, levyStrength: strength, championFate: _settings.FateForBattle(),
                    onFieldTroops: CapacityLimits.ClampRequest(_settings.SiegeSoldiersOnField, true),
                    leviesInOneGroup: LevyGroups.ForBattle(_settings.SiegeLeviesInOneGroup, _settings.EngineCapacityEnabled),
                    battleAi: _settings.BattleAi,
                    performance: _settings.PerformanceToSend(),
                    keepCaptureChance: _settings.SiegeKeepCaptureChance,
                    loadedModules: readyModules,
                    addOns: readinessDecision.AddOns, sittingOut: readinessDecision.SittingOut,
                    bannermen: _settings.Bannermen,
                    mainStandard: _settings.KingdomBanners,
                    vassalLevyBanners: _settings.VassalLevyBanners,
                    bannerClothDetail: _settings.BannerClothDetail,
                    defensiveSiegeEquipment: _settings.DefensiveSiegeEquipment,
                    levyInfantryPercent: LevyMix.Clamp(_settings.SiegeLevyInfantryPercent),
                    garrisonAmount: GarrisonSize.Clamp(_settings.GarrisonAmount),
                    extraGarrisonMen: _settings.ExtraGarrisonMen,
                    sallyOut: _settings.DefensiveSiegeSallyOut
                        ? new SallyOutSettings(
                            CapacityLimits.ClampRequest(_settings.SoldiersOnField, false),
                            LevyGroups.ForBattle(_settings.LeviesInOneGroup, _settings.EngineCapacityEnabled),
                            LevyMix.Clamp(_settings.LevyInfantryPercent),
                            _settings.FallBackOnReinforcements,
                            CavalryReturn.Clamp(_settings.CavalryReturnLossPercent),
                            RankDepth.Clamp(_settings.RankDepth),
                            _settings.HoldRanksInTheFight,
                            _settings.ShokuhoFieldShare)
                        : null,
                    levyMenPerBanner: _settings.LevyMenPerBanner,
                    menAtArmsMenPerBanner: _settings.MenAtArmsMenPerBanner,
                    secondaryBanners: _settings.SecondaryBanners,
                    dumpCombat: HostLog.DebugEnabled,
                    kingsGuard: _settings.KingsGuard,
                    kingsGuardFollowsKing: _settings.KingsGuardFollowsKing,
                    battleIntro: _settings.BattleIntros,
                    battleIntroGameMusic: _settings.BattleIntroGameMusic,
                    commanderSpeeches: _settings.CommanderSpeeches,
                    commanderSpeechMoralePercent: _settings.CommanderSpeechMoralePercent,
                    commanderSpeechHealthPercent: _settings.CommanderSpeechHealthPercent,
                    commanderSpeechPositiveMartial: _settings.CommanderSpeechPositiveMartial,
                    commanderSpeechSergeants: _settings.CommanderSpeechSergeants,
                    medievalSpeeches: _settings.MedievalSpeeches,
                    japaneseRoyalWeaponsEnabled: UseJapaneseRoyalWeapons(existing, runningBannerlord),
                    royalWeaponsEnabled: _settings.RoyalWeaponsEnabled,
                    royalWeaponGate: RoyalWeaponGate.Off,
                    royalWeaponThresholds: _settings.RoyalWeaponThresholds(),
                    prowessScaling: _settings.ProwessScaling,
                    mountedChampions: _settings.MountedChampions,
                    mountedKingsGuard: _settings.MountedKingsGuard,
                    timeAndWeather: _settings.TimeAndWeatherAt(hours),
                    language: language,
                    bannerlordLanguage: BannerlordLanguageForNextBattle(),
                    shogunateEdition: UseShogunateEdition(existing, runningBannerlord),
                    regionalShare: _settings.ShokuhoSiegeShare,
                    sashimono: _settings.Sashimono,
                    shogun2CommanderSpeeches: _settings.Shogun2CommanderSpeeches,
                    shogun2Advisor: _settings.Shogun2Advisor);
            // On a refusal, staging gaps go only to the debug log, and CK3 is resumed.
            if (outcome.Refusal is { } reason)
            {
                loader.Dispose();
                ReportMessage($"The battle could not be set up for Bannerlord, so it stays in CK3: {reason}");
                if (outcome.Gaps.Count > 0)
                {
                    HostLog.Debug($"  {outcome.Gaps.Count} staging gap(s):");
                    foreach (string line in outcome.Gaps) HostLog.Debug($"    - {line}");
                }

                ThawCk3();
                return;
            }

            // Request is dereferenced with ! here, since this path is reached only when staging
            // gave no refusal.
            KeepHour(hourRound, hours);
            ArmReturnCover(outcome.Request!.BattleId, battleFolder!);
            // Info-level issues go to the debug log; any other severity is shown as a note.
            foreach (Issue issue in outcome.Issues)
                if (issue.Severity == IssueSeverity.Info) HostLog.Debug($"  {issue}");
                else HostLog.Message($"Note: {issue.Message}");

            // The staged side is the index of the first player side, falling back to the requested
            // side when none is marked. For example, with sides [AI, player] it is 1, logged as
            // side 2.
            int stagedSide = outcome.Request.Sides
                .Select((s, i) => s.IsPlayerSide ? i : -1)
                .FirstOrDefault(i => i >= 0, side);
            // Each side's total is the sum of its formation counts.
            HostLog.Debug($"Staged {outcome.Request.BattleId} as side {stagedSide + 1}: " +
                          $"{string.Join(" against ", outcome.Request.Sides.Select(s =>
                              $"{s.Formations.Sum(f => f.Count):N0} {RequestSideName.Of(s)}"))}. " +
                          $"Written to {outcome.WrittenTo}.");
            foreach (RequestSide armySide in outcome.Request.Sides)
            {
                // Sides without a diagnostic name are skipped.
                string diagnosticName = RequestSideName.Diagnostic(armySide);
                if (diagnosticName != null)
                    HostLog.Debug($"  {armySide.Role.ToString().ToLowerInvariant()}: {diagnosticName}");
            }

            // From here on, a failure can close the staged story as unfinished.
            story = outcome.Story;
            if (story != null)
            {
                // The story's opening is logged in the chosen language and again in English.
                HostLog.WriteBlock(story.Before(), story.Before("english"));
                SaveStory(story);
            }

            // Even when Bannerlord is not running, the method still waits for a result, because
            // the staged battle loads once Bannerlord is started. The scene wait happens only
            // after a successful handoff.
            bool wentToBannerlord = GoToBannerlord();
            if (wentToBannerlord) WaitForBattleScene(outcome.Request, battleFolder!);
            loadingCover.Dispose();
            if (!wentToBannerlord)
                ReportMessage($"The battle is ready, but Bannerlord is not running. Start it and it will load straight into the battle.");

            // A null result means no battle came back. ThawCk3 runs while the message is built,
            // and its outcome picks between the still-frozen text and the resumed text.
            BattleResult? back = WaitForResult(outcome.Request.BattleId, battleFolder!, out string? gap,
                retainHostLease: false);
            if (back == null)
            {
                EndUnfinished(story, ThawCk3() == ThawOutcome.Failed
                    ? StoryText.Interpolated("unfinished.no_result_frozen",
                        $"{gap} Nothing was written, and CK3 could not be resumed: it is still frozen. Use Un-freeze CK3.")
                    : StoryText.Interpolated("unfinished.no_result_resumed",
                        $"{gap} Nothing was written; CK3 fights the battle itself."));
                return;
            }

            // heldTheWall is true when a player side is the defender. It is passed to WriteBack as
            // the defended flag, and open battles pass false.
            if (siege != null)
            {
                bool heldTheWall = outcome.Request.Sides.Any(s => s.IsPlayerSide && s.Role == SideRole.Defender);
                HostLog.Debug(
                    $"Siege {outcome.Request.BattleId} fought: {back.Outcome}. " +
                    (heldTheWall
                        ? "Writing the besiegers' losses and fates back, and on your walls your own and " +
                          "your champions' fates and your stationed regiment's losses, and the garrison's " +
                          "dead if it beat the assault back."
                        : "Writing the besieger's losses and fates back, and the fates of the lord on the " +
                          "walls and his champions, and the garrison's dead if it beat the assault back."));
                WriteBack(ck3!, back, data, story, siege: true, heldTheWall, outcome.War);
            }
            else WriteBack(ck3!, back, data, story, siege: false, defended: false, outcome.War);
        }
        catch (Exception ex)
        {
            // The full exception goes to the debug log, and the story, which may still be null, is
            // ended as unfinished. CK3 is then resumed.
            HostLog.Debug($"setting up the battle: {ex}");
            EndUnfinished(story,
                StoryText.Interpolated("unfinished.exception",
                    $"Something went wrong with the battle: {ex.Message}"));
            ThawCk3();
        }
        finally
        {
            // This runs on every exit, including early returns. It disposes the current loader,
            // closes the return cover, resets the look and releases the host lease.
            loader.Dispose();
            CloseReturnCover();
            _returnLook = LoadingWindow.Look.JalleDex;
            ReleaseHostLease();
            // _working is cleared while holding _realmBannerOperationGate.
            lock (_realmBannerOperationGate)
                _working = false;
            // The threadgrinder setting is set back to StagingBoost on the UI thread through OnUi.
            OnUi(() => _settings.BattleThreadgrinderEnabled = _settings.StagingBoost);
        }
    }
}
