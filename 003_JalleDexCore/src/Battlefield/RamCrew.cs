using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The men who run the siege ram, chosen from the groups in use the way <see cref="SiegeDeployment"/> chooses the rest.
/// </summary>
public static class RamCrew
{
    /// <summary>
    /// How long a man may stand at a ram without laying a hand to it before someone else comes. Five seconds is long enough to be an
    /// intention and short enough that the wall is not lost for it.
    /// </summary>
    public const float RushWatchSeconds = 5f;

    /// <summary>
    /// Which group runs the ram, or null. Never the group you stand in while another group has men; when distances are known, the
    /// nearest levies, then the nearest foot; otherwise the gate group of <see cref="SiegeDeployment"/>, otherwise the first by role,
    /// size and slot.
    /// </summary>
    public static int? Choose(IEnumerable<OpeningGroup> groups, int? youStandIn = null, Func<int, float?>? metresFromTheRam = null)
    {
        if (groups == null)
        {
            throw new ArgumentNullException(nameof(groups));
        }

        // A group with no men never crews the ram. With no such groups, Choose returns null.
        var inUse = groups.Where(g => g.Men > 0).ToList();
        // With youStandIn null every slot differs from it, so no group is set aside.
        var notYourChoice = inUse.Where(g => g.Slot != youStandIn).ToList();
        // If the player's group is the only one with men, it is used after all rather than leaving
        // the ram uncrewed.
        var fit = notYourChoice.Count > 0 ? notYourChoice : inUse;
        if (metresFromTheRam != null)
        {
            // Levies always come before foot, whatever the distance. A slot with no distance sorts
            // last. Ties go to more men, then the lower slot. Other roles are never picked here.
            var alreadyHere = fit
                .Where(g => g.Role is OpeningRole.Levies or OpeningRole.Foot)
                .OrderByDescending(g => g.Role == OpeningRole.Levies)
                .ThenBy(g => metresFromTheRam(g.Slot) ?? float.MaxValue)
                .ThenByDescending(g => g.Men)
                .ThenBy(g => g.Slot)
                .FirstOrDefault();
            if (alreadyHere != null)
            {
                return alreadyHere.Slot;
            }
        }
        // Reached when there are no distances, or no levies or foot. The fallback order is
        // knights, then guard, then every other role.
        var runsIt = SiegeDeployment.GateGroup(fit)
                     ?? fit.OrderBy(g => RankPastTheFoot(g.Role)).ThenByDescending(g => g.Men).ThenBy(g => g.Slot).FirstOrDefault();
        return runsIt?.Slot;
    }

    /// <summary>
    /// Whether a rush took the ram off its crew: only when the use was not forced and came within <see cref="RushWatchSeconds"/>
    /// of the ram being ready.
    /// </summary>
    public static bool RushTookItOff(bool forcedUse, float secondsSinceReady) =>
        !forcedUse && secondsSinceReady <= RushWatchSeconds;

    /// <summary>The diagnostic naming who was given the ram and who was set aside for it.</summary>
    public static string Describe(int team, int slot, int men, string lane, IReadOnlyCollection<int> others) =>
        $"SIEGE RAM CREW: team {team} group {slot + 1} ({men}) works the ram, on the {lane} lane"
        + (others.Count == 0 ? "." : "; it takes over from group(s) " + string.Join(", ", others.OrderBy(s => s).Select(s => s + 1)) + ".");

    /// <summary>
    /// Lower ranks first: knights 0, guard 1, anything else 2.
    /// </summary>
    private static int RankPastTheFoot(OpeningRole role) => role switch
    {
        OpeningRole.Guard => 1,
        OpeningRole.Knights => 0,
        _ => 2,
    };
}
