using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core;

namespace JalleDex.Core.Ck3;

public sealed record Ck3WarParticipant(
    int Handle,
    int ContributionBattles,
    int ContributionSieges,
    int ContributionOccupation,
    int BattleLosses
) {
    /// <summary>
    /// Sums the three contribution counts and clamps the total at zero, so negative parts can
    /// cancel positive ones but never yield a negative result; for example, 5 battles, -8 sieges
    /// and 0 occupation gives 0.
    /// </summary>
    public int Contribution => Math.Max(0, ContributionBattles + ContributionSieges + ContributionOccupation);
}

public sealed record Ck3WarSideLedger(
    IReadOnlyList<Ck3WarParticipant> Participants,
    int Attrition,
    int KnightsLost,
    int CommandersLost,
    int DiedInSieges,
    long TickingScore,
    bool ControlsAll
) {
    /// <summary>
    /// Recomputed on each access by summing every participant's losses; an empty participant list
    /// gives 0.
    /// </summary>
    public int BattleLosses => Participants.Sum(p => p.BattleLosses);
}

public sealed record Ck3WarBattle(bool AttackersWon, int AttackerMen, int AttackerLosses, int DefenderMen, int DefenderLosses, long WarScore);

public sealed record Ck3WarResult(
    int? Province,
    bool AttackersWon,
    int AttackerMen,
    int AttackerLosses,
    int DefenderMen,
    int DefenderLosses,
    long WarScore
);

/// <summary>
/// FirstHeirHeld is -1 unless a value is passed.
/// </summary>
public sealed record Ck3WarCaptives(bool HoldsTheirLeader, int FirstHeirHeld = -1);
