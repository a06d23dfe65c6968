using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The melee's mugshot panel, gathered from the request's
/// <see cref="RequestSide"/> rosters by id. Each entrant shows as an
/// <see cref="IntroChampion"/> with its melee skill.
/// </summary>
public sealed record IntroMeleeCard(IReadOnlyList<IntroMeleeTeamCard> Teams);

public sealed record IntroMeleeTeamCard(
    string TeamId,
    string Name,
    string CaptainId,
    IReadOnlyList<IntroMeleeEntrant> Entrants);

/// <summary>
/// The trailing fields default to null; IntroMelee.Of always fills AttackSide with the team's
/// request side and copies CombatCulture from the entrant.
/// </summary>
public sealed record IntroMeleeEntrant(
    string HeroId,
    IntroChampion Mugshot,
    double MeleeSkill,
    bool IsCaptain,
    string CombatCulture = null,
    RequestSide AttackSide = null);
