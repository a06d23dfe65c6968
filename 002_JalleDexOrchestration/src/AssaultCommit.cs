using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Writeback;
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// What a fought siege assault puts into its war: the pending record of the battle, the credits the
/// taking part earns, and the lines that say what was done.
/// </summary>
/// <param name="Record">The battle to record on the war. Null when no war was found, when the besieged
/// province did not read, or when this result is already the war's last battle.</param>
/// <param name="Credits">The participation credits for the war, by the game's own shares.</param>
/// <param name="Lines">What the commit reports: what went into the war, or why nothing did.</param>
public sealed record AssaultCommit(
    PendingAssaultRecord? Record,
    IReadOnlyList<AssaultCredit> Credits,
    IReadOnlyList<string> Lines)
{
    /// <summary>
    /// Reads a siege walk's commit from a session.
    /// </summary>
    public static AssaultCommit? Take(Ck3Session session, ApplyOutcome outcome)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        return Take(session.Reader, session.Memory, session.Layout, outcome);
    }

    /// <summary>
    /// Reads a siege walk's commit: the war and who is credited, or the reason none goes in. Null when
    /// the outcome was not a siege walk. Nothing is written here.
    /// </summary>
    public static AssaultCommit? Take(BattleReader reader, ICk3Memory memory, Ck3Layout layout, ApplyOutcome outcome)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        if (memory is null) throw new ArgumentNullException(nameof(memory));
        if (layout is null) throw new ArgumentNullException(nameof(layout));
        if (outcome is null) throw new ArgumentNullException(nameof(outcome));

        // Returns null before anything is reported, so a caller cannot tell a non-siege outcome
        // from one missing its plan, memory conclusion or siege.
        if (!outcome.Siege) return null;
        if (outcome.Plan is not { } plan || outcome.Memory is not { } conclusion || outcome.Conclusion?.Siege is not { } siege) return null;

        var lines = new List<string>();
        // Shares the one list of lines, so whatever was already reported stays ahead of the
        // reason.
        AssaultCommit None(string why)
        {
            lines.Add("war ledger: the assault goes into no war - " + why + ".");
            return new AssaultCommit(null, System.Array.Empty<AssaultCredit>(), lines);
        }

        try
        {
            // What went in, as this plan counted it.
            if (SideOf(plan, SideRole.Attacker) is not { } besieger || SideOf(plan, SideRole.Defender, outcome.Index) is not { } garrison)
                return None("the plan has no besieging side or no garrison");

            var besiegers = siege.Besieger;
            if (besiegers is null) return None("the besieging army did not read");
            var defender = reader.SiegeDefender(siege);
            if (!defender.Known) return None("whom the siege is held against did not read (" + defender.Why + ")");

            // The war, found through the besieging army's owner and the siege's defender.
            if (reader.ReadAssaultWar(besiegers.OwnerHandle, defender.Handle, out string why) is not { } war)
                return None(why + ". Its dead reach no war window, as with an assault CK3 makes itself");

            // The result reads as a win only when SiegeConclusion.Applies accepts the winning side
            // index; any other index counts as repulsed.
            bool won = SiegeConclusion.Applies(conclusion.WinningSideIndex);
            lines.Add($"war ledger: the assault goes into {war.Said} as a battle ({why}): "
                + $"the besiegers brought {besieger.Brought:N0} and lost {besieger.Dead:N0}, the garrison brought {garrison.Brought:N0} "
                + $"and lost {garrison.Dead:N0}, and the assault was {(won ? "WON" : "REPULSED")}.");

            // The battle's place is the besieged province, read off the siege.
            PendingAssaultRecord? stake = null;
            // A province of zero counts as unread. Then stake stays null, the applied-once check
            // below is skipped, and credits are still returned without a record.
            if (memory.ReadInt64(siege.Address + layout.SiegeProvince) is { } site && site != 0)
                stake = new PendingAssaultRecord(
                    war,
                    new AssaultStandInSpec(war.Besieger, war.Defender, won, site, besieger, garrison),
                    Ck3AssaultWar.AttackerWon(won, war.BesiegerAttacks),
                    war.BesiegerAttacks);
            else
                lines.Add("war ledger: the besieged province did not read, so the assault cannot go on the war's battles - a battle result's place is read through.");

            // Applied once: a war whose last battle is already this one gets no second battle and no credits.
            if (stake is not null && Ck3AssaultWar.AlreadyOnTheWar(memory, layout, stake) is { } already)
            {
                // Returns no credits here, so a result applied before is not credited twice.
                lines.Add($"war ledger: the assault is already {war.Said}'s last battle ({Ck3AssaultWar.Describe(already)}): "
                    + "this result was applied before, so nobody is credited again and no second battle is made.");
                return new AssaultCommit(null, System.Array.Empty<AssaultCredit>(), lines);
            }

            // If the battle-contribution cap does not read, waged stays null. The reason is only
            // reported, and credits are still worked out.
            long? waged = null;
            if (Ck3WarDefines.TryReadBattleContribution(memory, layout.Tables, out long stakeMax, out string stakeWhy))
                waged = stakeMax;
            else
                lines.Add("war ledger: " + stakeWhy + ".");

            // The shares by the game's own rules, first side only.
            var defenderShares = outcome.Battle is null ? new List<ParticipationShare>()
                : Ck3Participation.Shares(outcome.Battle, conclusion.Writes).Where(s => s.SideIndex == 0).ToList();
            // Shares are only the first side's (index 0). With no battle on the outcome they are
            // empty.
            var credits = Ck3AssaultWar.Credits(war, defenderShares, besieger, garrison, waged, lines);

            return new AssaultCommit(stake, credits, lines);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Lines already reported, such as the war line, stay ahead of this reason.
            return None("its war could not be read: " + error.Message);
        }
    }

    // A plan side as the war counts it: what it brought (every regiment and levy before the fight) and
    // what it lost, the player's own garrison share included.
    static AssaultSide? SideOf(WritebackPlan plan, SideRole role, JalleDex.Ck3.BattleIndex? index = null)
    {
        if (plan.Sides.FirstOrDefault(s => s.Role == role) is not { } side) return null;

        // Negative counts are clamped to zero so they cannot lower the total. Regiments at 500 and
        // -1 plus a levy at 300 bring 800.
        int brought = side.Regiments.Sum(r => System.Math.Max(0, r.Before))
            + side.Levies.Sum(l => System.Math.Max(0, l.Before));
        // Losses are the side's own plus any extra garrison dead.
        return new AssaultSide(brought, side.Lost + GarrisonShareOfTheMenBeside(plan, side, index));
    }

    /// <summary>
    /// The dead the player's own garrison adds to a side beyond its own: zero where the side has no
    /// extra garrison, no index is known, or the garrison's count did not read.
    /// </summary>
    static int GarrisonShareOfTheMenBeside(WritebackPlan plan, SideWriteback side, JalleDex.Ck3.BattleIndex? index)
    {
        // No garrison share without extra garrison men, or without an index.
        if (side.GarrisonExtraBefore <= 0 || index is null) return 0;
        var count = LiveWriteback.GarrisonOf(plan, index, side.Role);
        // Only the dead beyond the garrison's own count. Dead 120 with own dead 80 adds 40; a
        // count with a problem adds nothing.
        return count.Problem is null ? count.Dead - count.OwnDead : 0;
    }
}
