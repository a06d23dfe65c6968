/*
 * Decides whether the overlay Fight button shows over CK3, where it sits and whether it is greyed,
 * and turns a press into a fight staged on a worker task. UpdateButton works out, from remembered
 * fights, whether the battle, duel, bout, melee or archery on screen has already been fought,
 * hands that to FightButton.Decide with the watcher's BattleStatus, then shows, hides and places
 * the button. The watcher callbacks send their tray and overlay work through OnUi. OnButtonPressed
 * reads the reservation block under _realmBannerOperationGate and picks the first waiting contest
 * in a fixed order: siege, duel, bout, melee, archery, then battle. It reserves through
 * TryReserveFight, which sets _working, and starts the fight with Task.Run. While _working is set,
 * UpdateButton keeps the button hidden and OnBattleCleared does nothing.
 */
using System;
using System.Threading.Tasks;
using JalleDex.Ck3;
using JalleDex.Orchestration;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using System.Windows.Forms;

namespace JalleDex.Host;

/// <summary>
/// The whole host, on the Windows message loop the notify icon and the overlay button are
/// driven by.
/// </summary>
internal sealed partial class TrayHost : ApplicationContext
{
    /// <summary>
    /// Re-judges the overlay button against what the two games are doing, and puts it where
    /// CK3 is - on the battle panel when one is waiting, on the duel window when a duel is
    /// waiting and no battle is.
    /// </summary>
    private void UpdateButton(GamesState state, BattleStatus battle)
    {
        // While a fight is reserved, the button stays hidden whatever CK3 shows, so it cannot be
        // pressed a second time.
        if (_working)
        {
            HideButton("a fight is on");
            return;
        }

        // A battle already fought in Bannerlord greys the button rather than lighting it.
        var alreadyFought = battle.Battle is { } panel && _fought is { } sealed_
                            && sealed_.IsTheSameFightAs(panel);
        if (alreadyFought)
        {
            // The flag makes the message print once while the same fought battle stays on the
            // panel. Clearing it in the else branch lets the message print again when a fought
            // battle comes back.
            if (!_saidAlreadyFought)
            {
                _saidAlreadyFought = true;
                HostLog.Message($"The Fight button is greyed: you have already fought this battle in Bannerlord. Press Fight again to fight it once more, or Clear cache to start over.");
            }
        }
        else
        {
            _saidAlreadyFought = false;
        }

        // The same question for a duel lit over the duel window.
        var duelFought = battle.Duel is { } duel && _foughtDuel is { } fDuel
                         && DuelReturn.WhyNotTheDuelFought(fDuel, duel) is null;
        // WhyNotTheDuelFought returning null means the remembered duel matches the one now on
        // screen.
        if (duelFought)
        {
            if (!_saidDuelFought)
            {
                _saidDuelFought = true;
                HostLog.Debug("The Fight button over the duel window is greyed: this duel has been fought in "
                         + "Bannerlord. Pick a move in CK3 to finish it.");
            }
        }
        else
        {
            _saidDuelFought = false;
        }

        // The same question for a tournament bout over the qualifying window. A solo bout's
        // rematch in a fresh session must not stay fought.
        var boutFought = battle.Bout is { } bout && _foughtBout is { } fBout
            && (bout.Kind != Ck3TournamentBoutKind.SoloLifestyle
                || _battles.IsCurrentSession(_foughtBoutSession))
            && Ck3TournamentBouts.SameBout(fBout, bout);
        // Melee and archery count as fought only within the session they were fought in, as does a
        // SoloLifestyle bout. Other bout kinds stay fought across sessions.
        var meleeFought = battle.Melee is { } melee && _foughtMelee is { } fMelee
            && _battles.IsCurrentSession(_foughtMeleeSession)
            && Ck3TournamentMelees.SameMelee(fMelee, melee);
        var archeryFought = battle.Archery is { } archery && _foughtArchery is { } fArchery
            && _battles.IsCurrentSession(_foughtArcherySession)
            && Ck3TournamentArcheries.SameArchery(fArchery, archery);
        // Only the bout gets a one-time log here. Melee and archery feed BoutFought below but log
        // nothing.
        if (boutFought)
        {
            if (!_saidBoutFought)
            {
                _saidBoutFought = true;
                HostLog.Debug("The Fight button over the tournament bout is greyed: this bout has been fought in "
                         + "Bannerlord. Pick an approach in CK3 to finish it.");
            }
        }
        else
        {
            _saidBoutFought = false;
        }

        // A minimised CK3 window counts as not shown, the same as having no window.
        var ck3Shown = state.Ck3.HasWindow && !NativeWindows.IsMinimised(state.Ck3.Handle);

        // The three tournament kinds are merged into the Bout facts, so bout, melee and archery
        // share one lit, greyed or fought judgement.
        FightButtonView view = FightButton.Decide(new FightButtonFacts
        {
            Ck3Shown = ck3Shown,
            Pinned = _settings.AlwaysShowButton,
            BattlePanelUp = battle.PanelAllowsButton,
            HasBattle = battle.Battle is not null,
            BattleReady = battle.BattleWaiting,
            BattleFought = alreadyFought,
            Ambiguous = battle.Ambiguous,
            SiegeLit = battle.SiegeAllowsButton,
            SiegeGreys = battle.SiegeWindowGreys,
            SiegeWaits = battle.SiegeWait != SiegeWait.None,
            DuelLit = battle.DuelAllowsButton,
            DuelGreys = battle.DuelGreys,
            DuelFought = duelFought,
            BoutLit = battle.BoutAllowsButton || battle.MeleeAllowsButton
                || battle.ArcheryAllowsButton,
            BoutGreys = battle.BoutGreys || battle.MeleeGreys || battle.ArcheryGreys,
            BoutFought = boutFought || meleeFought || archeryFought,
            BannersBusy = _generatingRealmBanners,
            PreparationBusy = EquipmentPreparationActive
        });
        // The hide reason separates a CK3 window that is up but on the wrong screen from one that
        // is minimised or missing.
        if (!view.Shown)
        {
            HideButton(ck3Shown ? "none of CK3's screens it stands on is up" : "CK3 is minimised or has no window");
            return;
        }

        // A greyed face still shows the button and still places it. Only its look changes.
        _button.Dimmed = view.Face == FightButtonFace.Greyed;

        // A button shown again is placed and logged afresh.
        if (!_button.Visible)
        {
            _button.Show();
            // Clearing the logged anchor makes the comparison below differ, so a freshly shown
            // button always gets one placement log.
            _loggedAnchor = null;
        }
        OverlayAnchor anchor = view.Anchor;
        // Follow runs on every update so the button tracks CK3's window. The log only fires when
        // the anchor, the dimming or the window handle changes, not on every sweep.
        _button.Follow(state.Ck3.Handle, anchor);
        if (anchor != _loggedAnchor || _button.Dimmed != _loggedDimmed || state.Ck3.Handle != _loggedWindow)
        {
            _loggedAnchor = anchor;
            _loggedDimmed = _button.Dimmed;
            _loggedWindow = state.Ck3.Handle;
            var where = anchor switch
            {
                // Only the bout screen and duel window anchors report their offsets. Every other
                // anchor adds nothing to the line.
                OverlayAnchor.BoutScreen => $", {_settings.BoutButtonOffsetBelowMiddle} below the screen's middle and {_settings.BoutButtonOffsetFromCentre} from its centre",
                OverlayAnchor.DuelWindow => $", {_settings.DuelButtonOffsetBelowMiddle} below the duel window's middle and {_settings.DuelButtonOffsetFromCentre} from its centre",
                _ => ""
            };
            var size = $" (button size {_settings.ButtonSize} at reference height {_settings.ButtonReferenceHeight}),";
            HostLog.Debug($"BUTTON: {(_button.Dimmed ? "greyed" : "lit")} over the {anchor} of CK3's window "
                      + $"0x{(long)state.Ck3.Handle:X}{where}{size} at {DateTime.Now:HH:mm:ss.fff}.");
        }
    }

    private void HideButton(string why)
    {
        // Returning early when the button is already hidden means repeated hides log only once.
        if (!_button.Visible)
        {
            return;
        }
        _button.Hide();
        HostLog.Debug($"BUTTON: hidden, {why}, at {DateTime.Now:HH:mm:ss.fff}.");
    }

    /// <summary>
    /// Fewer than two sides gives "one side only". Otherwise the first two sides' starting totals
    /// are shown with separators, e.g. 12000 and 8500 become "12,000 against 8,500". Any third side
    /// is ignored.
    /// </summary>
    private static string Odds(LiveBattle battle) =>
        battle.Sides.Count < 2
            ? ScreenText.L("one side only")
            : ScreenText.F($"{battle.Sides[0].StartingTotal:N0} against {battle.Sides[1].StartingTotal:N0}");

    private void OnBattleDetected(BattleStatus status)
    {
        var battle = status.Battle;
        // A missing battle is tracked as id -1, so the log fires only when the battle changes. For
        // example, battle 7 logs once, battle 7 on the next sweep stays silent, and the battle
        // leaving logs once more.
        if ((battle?.Id ?? -1) != _loggedBattleId)
        {
            _loggedBattleId = battle?.Id ?? -1;
            // Spoken only when a battle of yours reaches the screen, not on every sweep.
            if (battle is not null)
            {
                HostLog.Message($"Your battle is on CK3's battle panel, {Odds(battle)}. Press Fight to fight it in Bannerlord, or leave it and CK3 fights it.");
            }
            // PlayerSideIndex is zero-based, so one is added. If it is null, the sum is null and
            // prints as empty.
            HostLog.Debug($"Battle {battle?.Id} is yours ({battle?.StateName}, state {battle?.State}). "
                         + $"{status.PlayerSideIndex + 1} "
                         + $"of {battle?.Sides.Count} sides.");
        }

        // The remembered fought battle is dropped only when a different battle shows up. With no
        // battle on the panel it is kept, so the same battle reappearing stays greyed.
        if (battle is not null && _fought is { } retired && !retired.IsTheSameFightAs(battle))
        {
            _fought = null;
        }
        // On our own message pump: the watcher's thread must not touch the tray or the
        // overlay window, which belong to the UI thread that created them.
        OnUi(() => Tick());
    }

    private void OnReady(BattleStatus status)
    {
        // The ready announcement and the banner and culture-pack rechecks run once. Nothing here
        // resets _announcedReady.
        if (_announcedReady)
        {
            return;
        }

        _announcedReady = true;
        RecheckRealmBanners("a save was loaded");
        RecheckCulturePacks("a save was loaded");
        var who = status.Player?.Name ?? "the player";
        // AgentPresence.Board may give null, in which case the plain ready message is used.
        var eyeOnTheClock = AgentPresence.Decide(_battles.PanelWatched, _settings.AlwaysShowButton,
            _battles.OlderAgentInCk3);
        var said = AgentPresence.Board(eyeOnTheClock, who)
                   ?? "Ready for " + who + "'s battles: open one in CK3 and the Fight button appears on its battle panel.";
        OnUi(() =>
        {
            _tray.ShowBalloonTip(5000, "JalleDex", said, ToolTipIcon.Info);
            Tick();
        });
    }

    private void OnBattleCleared()
    {
        // During a fight, a battle leaving the panel does not thaw CK3 from here.
        if (_working)
        {
            return;
        }

        // Comparing with true covers both a null _freeze and a CK3 that is not held.
        if (_freeze?.IsFrozen == true)
        {
            HostLog.Debug("The battle has gone with CK3 still held. Letting it go.");
            ThawCk3();
        }
    }

    /// <summary>
    /// This is true while any add-on preparation is running. It greys the button through Decide and
    /// blocks reservation.
    /// </summary>
    private bool EquipmentPreparationActive =>
        _buildingShogunsBlade || _buildingShogunateEdition || _buildingKingsArms
        || PreparingCulturePacks || _preparingVlandianLances || _preparingShaders
        || _preparingRbmCulturePacks;

    private FightOperationBlock FightReservationBlock() =>
        FightButton.ReservationBlock(_working, _generatingRealmBanners, EquipmentPreparationActive);

    private bool TryReserveFight()
    {
        // Checking the block and setting _working under one lock means two callers cannot both see
        // None and both reserve.
        lock (_realmBannerOperationGate)
        {
            if (FightReservationBlock() != FightOperationBlock.None)
            {
                return false;
            }

            _working = true;
            return true;
        }
    }

    private void OnButtonPressed(object? sender, EventArgs e)
    {
        FightOperationBlock reservationBlock;
        lock (_realmBannerOperationGate)
        {
            // The block is read here to choose a message or a path. TryReserveFight checks it
            // again, because it can change before a reservation is made.
            reservationBlock = FightReservationBlock();
        }
        switch (reservationBlock)
        {
            // A press during a fight does nothing.
            case FightOperationBlock.Fighting:
                break;
            case FightOperationBlock.None:
                // The status is read once, so every check below judges the same snapshot.
                var status = _battles.Status;
                // A siege is taken only when no battle is on the panel. While it waits on CK3's
                // day, the press is logged and nothing is staged.
                if (status.Battle is null
                    && status.SiegeAllowsButton
                    && status.Siege is { } waitingSiege)
                {
                    if (status.SiegeWait != SiegeWait.None)
                    {
                        HostLog.Debug($"Fight pressed over siege 0x{waitingSiege.Handle:X8} while it waits for "
                                 + $"CK3's day ({status.SiegeWait}): nothing staged.");
                        break;
                    }

                    if (!TryReserveFight())
                    {
                        break;
                    }

                    // The button is hidden on the UI thread before the worker starts. UpdateButton
                    // then keeps it hidden while _working is set.
                    _button.Hide();
                    Task.Run(() => FightSiege(waitingSiege));
                    break;
                }

                // A duel that matches the one already fought is skipped, so the press falls
                // through to the later checks.
                if (status.Battle is null
                    && status.DuelAllowsButton
                    && status.Duel is { } waitingDuel
                    && (_foughtDuel is null
                        || DuelReturn.WhyNotTheDuelFought(_foughtDuel, waitingDuel) is not null))
                {
                    if (!TryReserveFight())
                    {
                        break;
                    }

                    _button.Hide();
                    Task.Run(() => FightDuel(waitingDuel));
                    break;
                }
                // A SoloLifestyle bout remembered from an older session counts as new, which lets
                // its rematch be fought.
                if (status.Battle is null
                    && status.BoutAllowsButton
                    && status.Bout is { } waitingBout
                    && (_foughtBout is null
                        || (waitingBout.Kind == Ck3TournamentBoutKind.SoloLifestyle
                            && !_battles.IsCurrentSession(_foughtBoutSession))
                        || !Ck3TournamentBouts.SameBout(_foughtBout, waitingBout)))
                {
                    if (!TryReserveFight())
                    {
                        break;
                    }

                    _button.Hide();
                    Task.Run(() => FightBout(waitingBout));
                    break;
                }
                // Unlike siege, duel and bout, the melee and archery checks do not require the
                // battle panel to be empty.
                if (status.MeleeAllowsButton
                    && status.Melee is { } waitingMelee
                    && (_foughtMelee is null
                        || !_battles.IsCurrentSession(_foughtMeleeSession)
                        || !Ck3TournamentMelees.SameMelee(_foughtMelee, waitingMelee)))
                {
                    if (!TryReserveFight())
                    {
                        break;
                    }

                    _button.Hide();
                    Task.Run(() => FightMelee(waitingMelee));
                    break;
                }
                if (status.ArcheryAllowsButton
                    && status.Archery is { } waitingArchery
                    && (_foughtArchery is null
                        || !_battles.IsCurrentSession(_foughtArcherySession)
                        || !Ck3TournamentArcheries.SameArchery(_foughtArchery, waitingArchery)))
                {
                    if (!TryReserveFight())
                    {
                        break;
                    }

                    _button.Hide();
                    Task.Run(() => FightArchery(waitingArchery));
                    break;
                }

                var battle = status.Battle;
                // With nothing else waiting, the watcher's Problem is shown in the screen
                // language, or the default text if there is none.
                if (battle is null)
                {
                    _tray.ShowBalloonTip(4000, "JalleDex",
                        status.Problem?.InLanguage(ScreenText.Language)
                        ?? ScreenText.L("No battle of yours is waiting."),
                        ToolTipIcon.Info);
                    break;
                }
                // A battle with no known player side is refused rather than fought from a guessed
                // side.
                if (!status.PlayerSideIndex.HasValue)
                {
                    _tray.ShowBalloonTip(4000, "JalleDex",
                        ScreenText.L("Which side of that battle is yours could not be worked out, "
                               + "so it has been left alone."),
                        ToolTipIcon.Warning);
                    break;
                }

                var side = status.PlayerSideIndex.Value;
                if (!TryReserveFight())
                {
                    break;
                }

                _button.Hide();
                Task.Run(() => Fight(battle, side, null));
                break;
            // Any other block is shown as equipment preparation when it is PreparingEquipment, and
            // as the realm-banner pack otherwise.
            default:
                _tray.ShowBalloonTip(5000, "JalleDex",
                    reservationBlock == FightOperationBlock.PreparingEquipment
                        ? ScreenText.L("Finish preparing the add-on before staging this battle.")
                        : ScreenText.L("Wait for the realm-banner pack to finish before staging this battle."),
                    ToolTipIcon.Info);
                break;
        }
    }

    /// <summary>
    /// A siege is fought through Fight with no battle and side 0.
    /// </summary>
    private void FightSiege(LiveSiege siege) => Fight(null, 0, siege);
}
