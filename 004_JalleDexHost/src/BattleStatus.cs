/*
 * An immutable snapshot of the host's CK3 connection and of what the last read found: battle,
 * siege, duel and tournament states, plus read timing. Its derived flags choose which single
 * action button to offer. A battle outranks a siege, which outranks a duel, then a bout, melee and
 * archery. Each later kind counts only while every earlier one is absent or Idle.
 */
using System;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Ck3.Agent;
using JalleDex.Core.Ck3;
using JalleDex.Core.Localization;

namespace JalleDex.Host;

public sealed record BattleStatus(
    bool Connecting,
    bool Connected,
    TextArgument? Problem,
    int? LiveBattles,
    int MyBattles,
    LiveBattle? Battle,
    LivePlayer? Player,
    int? PlayerSideIndex,
    Ck3ScanProgress? Scan = null,
    DateTime? LastRead = null,
    double LastReadMillis = 0,
    long Reads = 0,
    PanelState Panel = PanelState.Unknown,
    LiveSiege? Siege = null,
    int MySieges = 0,
    PanelState SiegePanel = PanelState.Unknown,
    DuelSnapshot? Duel = null,
    DuelButtonState DuelState = DuelButtonState.Idle,
    string? DuelRefusal = null,
    Ck3TournamentBout? Bout = null,
    DuelButtonState BoutState = DuelButtonState.Idle,
    string? BoutRefusal = null,
    Ck3TournamentMelee? Melee = null,
    DuelButtonState MeleeState = DuelButtonState.Idle,
    string? MeleeRefusal = null,
    Ck3TournamentArchery? Archery = null,
    DuelButtonState ArcheryState = DuelButtonState.Idle,
    string? ArcheryRefusal = null,
    PanelState EventWindowPanel = PanelState.Unknown,
    PanelState EventShownPanel = PanelState.Unknown,
    PanelState ActivityPanel = PanelState.Unknown,
    SiegeWait SiegeWait = SiegeWait.None)
{
    /// <summary>
    /// Trouble and Idle differ only in the problem text. Both report zero live battles rather than
    /// null.
    /// </summary>
    public static BattleStatus Trouble(TextArgument problem)
        => new(false, false, problem, 0, 0, null, null, null, Reads: 0, Siege: null, MySieges: 0, SiegePanel: PanelState.Unknown);

    public static readonly BattleStatus Idle = new(false, false, null, 0, 0, null, null, null, Reads: 0, Siege: null, MySieges: 0, SiegePanel: PanelState.Unknown);

    public bool Ready => Connected && Player is not null;

    /// <summary>The player's battle is on its side and CK3 has started it.</summary>
    public bool BattleWaiting => Ready && Battle is { IsReadyToFight: true } && PlayerSideIndex is not null;

    /// <summary>
    /// With no read yet this is TimeSpan.MaxValue, so any age check sees the snapshot as the oldest
    /// possible. The subtraction assumes LastRead is in UTC.
    /// </summary>
    public TimeSpan Since => LastRead is { } at ? DateTime.UtcNow - at : TimeSpan.MaxValue;

    /// <summary>
    /// Set when more than one battle counts as the player's.
    /// </summary>
    public bool Ambiguous => MyBattles > 1;

    public bool PanelAllowsButton => PanelStates.AllowsButton(Panel);

    /// <summary>
    /// A siege button needs no battle, a siege read, and a panel state that allows buttons.
    /// </summary>
    public bool SiegeAllowsButton => Battle is null && Siege is not null
        && PanelStates.AllowsButton(SiegePanel);

    /// <summary>
    /// The panel allows a button but no siege was read, so the siege button shows greyed instead.
    /// </summary>
    public bool SiegeWindowGreys => Battle is null && Siege is null
        && PanelStates.AllowsButton(SiegePanel);

    public bool DuelAllowsButton => Battle is null && Siege is null && DuelState == DuelButtonState.Enabled;
    public bool DuelGreys => Battle is null && Siege is null && DuelState == DuelButtonState.Greyed;

    /// <summary>
    /// For example, DuelState Greyed with BoutState Enabled makes this false and DuelGreys true, so
    /// the duel outranks the bout.
    /// </summary>
    public bool BoutAllowsButton => Battle is null && Siege is null && DuelState == DuelButtonState.Idle && BoutState == DuelButtonState.Enabled;
    public bool BoutGreys => Battle is null && Siege is null && DuelState == DuelButtonState.Idle && BoutState == DuelButtonState.Greyed;

    public bool MeleeGreys => Battle is null && Siege is null && DuelState == DuelButtonState.Idle && BoutState == DuelButtonState.Idle && MeleeState == DuelButtonState.Greyed;
    public bool MeleeAllowsButton => Battle is null && Siege is null && DuelState == DuelButtonState.Idle && BoutState == DuelButtonState.Idle && MeleeState == DuelButtonState.Enabled;

    /// <summary>
    /// Archery comes last: it needs the battle and siege absent and the duel, bout and melee states
    /// all Idle.
    /// </summary>
    public bool ArcheryAllowsButton => Battle is null && Siege is null && DuelState == DuelButtonState.Idle && BoutState == DuelButtonState.Idle && MeleeState == DuelButtonState.Idle && ArcheryState == DuelButtonState.Enabled;
    public bool ArcheryGreys => Battle is null && Siege is null && DuelState == DuelButtonState.Idle && BoutState == DuelButtonState.Idle && MeleeState == DuelButtonState.Idle && ArcheryState == DuelButtonState.Greyed;
}
