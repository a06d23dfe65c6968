using System;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Turns a melee <see cref="BattleRequest"/> into the intro's staging:
/// <see cref="IntroMeleeCard"/> for the mugshots and
/// <see cref="IntroFlight"/> for the camera.
/// </summary>
public static class IntroMelee
{
    /// <summary>
    /// The duel's flight plan over the given field, reused for the melee.
    /// </summary>
    public static IntroFlight Flight(IntroDuelField field, Func<double, double, double> ground)
        => DuelIntroShots.Plan(field, ground);

    /// <summary>
    /// Null when there is no melee or no matching team. An entrant counts as the player only when
    /// IsPlayer is true, and several non-player teams make SingleOrDefault throw.
    /// </summary>
    public static string TeamIdOf(BattleRequest request, bool playerTeam)
        => request.Melee?.Teams
            .SingleOrDefault(t => t.Entrants.Any(h => h.IsPlayer == true) == playerTeam)?.Id;

    /// <summary>
    /// The staging of a request's melee, or null when it is not a clean one.
    /// The teams sort by team id, ordinally; each team's captain comes first
    /// among its entrants, which show by their side's heroes.
    /// </summary>
    public static IntroMeleeCard Of(BattleRequest request)
    {
        // The Single lookups below throw on zero or several matches; only requests with no
        // reported problems reach them.
        if (request?.Engagement != EngagementKind.Melee
            || MeleeContest.Problems(request).Count != 0)
            return null;

        var language = request.PresentationLanguage();
        var teams = request.Melee.Teams
            .OrderBy(t => t.Id, System.StringComparer.Ordinal)
            .Select(team =>
            {
                // A team's role must name exactly one side.
                var side = request.Sides.Single(s => s.Role == team.Role);
                // Ordering descending on a bool puts the captain first, and the stable sort keeps
                // the others in request order.
                var entrants = team.Entrants
                    .OrderByDescending(h => h.Id == team.CaptainId)
                    .Select(hero =>
                    {
                        var heroAttributes = side.Heroes.Single(h => h.Id == hero.Id);
                        // The request's presentation language replaces the mugshot's own.
                        var mugshot = IntroDuel
                            .ChampionOf(new Duellist(heroAttributes, side), hero.IsPlayer == true)
                            with
                        { Language = language };
                        return new IntroMeleeEntrant(
                            hero.Id,
                            mugshot,
                            ProwessCombatProfile.FromProwess(
                                    hero.Prowess.Value,
                                    request.Source?.ProwessScaling)
                                .MeleeSkill,
                            hero.Id == team.CaptainId,
                            hero.CombatCulture,
                            side);
                    })
                    .ToArray();
                return new IntroMeleeTeamCard(team.Id, team.Name, team.CaptainId, entrants);
            })
            .ToArray();

        return new IntroMeleeCard(teams);
    }
}
