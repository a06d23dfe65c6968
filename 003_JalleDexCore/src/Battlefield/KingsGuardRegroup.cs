namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>A snapshot of one man: who he is and which group he stands with.
/// </summary>
/// <param name="Key">The man's identity.</param>
/// <param name="OfTheGuard">True on a man of the KingsGuard rather than of another group.</param>
/// <param name="Group">The group he stands with, or null standing with none.</param>
/// <param name="Planned">The group his own plan put him in.</param>
/// <param name="IsPlayer">True on the player.</param>
/// <param name="CarriesBanner">True on a man carrying a group's banner.</param>
public sealed record RegroupMan(
    int Key,
    bool OfTheGuard,
    int? Group,
    int? Planned,
    bool IsPlayer,
    bool CarriesBanner = false);

/// <summary>One man set moving to assemble at group {To}.
/// </summary>
/// <param name="Key">The man's identity.</param>
/// <param name="To">The group he assembles at.</param>
public sealed record RegroupMove(int Key, int To);

/// <summary>Where men mass while the KingsGuard holds the point for a group: every man of the guard
/// joins the guard's group, and every other non-player man of that group returns to his planned group
/// when that group is on a regular layout.
/// </summary>
public static class KingsGuardRegroup
{
    /// <summary>Returns the moves for a guard holding the point, or an empty list when guardGroup is not
    /// on one of the regular layouts.
    /// </summary>
    /// <param name="bannersUp">True while banners are up; a man carrying a banner is then left where
    /// he is.</param>
    public static IReadOnlyList<RegroupMove> Moves(
        int guardGroup,
        IReadOnlyList<RegroupMan> men,
        bool bannersUp = false,
        int slotCount = 8)
    {
        FormationIndexLayout.ValidateCount(slotCount);
        if (men == null)
        {
            throw new ArgumentNullException(nameof(men));
        }

        // When the guard's group is not on a regular layout, nobody moves, not even men of the
        // guard.
        if (!FormationIndexLayout.IsRegular(guardGroup, slotCount))
        {
            return Array.Empty<RegroupMove>();
        }

        var list = new List<RegroupMove>();
        // Null entries are skipped rather than rejected.
        foreach (RegroupMan m in men.Where(man => man != null))
        {
            // This check comes before the guard check, so while banners are up even a man of the
            // guard who carries a banner stays where he is.
            if (bannersUp && m.CarriesBanner)
            {
                continue;
            }

            // A man of the guard is moved even when he is the player, and a null Group counts as
            // standing elsewhere, so he joins the guard's group.
            if (m.OfTheGuard)
            {
                // A man of the guard standing anywhere but with the guard's group joins it.
                if (m.Group != guardGroup)
                {
                    list.Add(new RegroupMove(m.Key, guardGroup));
                }
            }
            else if (m.Group == guardGroup && !m.IsPlayer)
            {
                // A man of the guard's group who is not of the guard goes back to his planned group,
                // when that group is another one on a regular layout.
                int? planned = m.Planned;
                // When the planned group is null, is the guard's own group, or is not on a regular
                // layout, the man stays put.
                if (planned.HasValue && (planned.Value != guardGroup) && FormationIndexLayout.IsRegular(
                        planned.Value,
                        slotCount))
                {
                    list.Add(new RegroupMove(m.Key, planned.Value));
                }
            }
        }

        // Moves follow the order of men, so a key listed twice gets two moves.
        return list;
    }
}
