using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Ck3;

/// <summary>
/// A side's occupation in a CK3 war, scored in whole points.
/// </summary>
/// <param name="Occupied">Baronies the side occupies.</param>
/// <param name="Baronies">Baronies at stake in the war.</param>
/// <param name="CapitalHeld">Whether the side holds the enemy's capital.</param>
/// <param name="Scale">Fixed-point multiplier applied to the raw occupation.</param>
/// <param name="Cap">The most the occupation can score, in points.</param>
/// <param name="FullOccupationWins">Whether occupying every barony settles the war.</param>
/// <param name="PerBarony">Fixed-point value of each occupied barony.</param>
/// <param name="CapitalScore">Points added for holding the capital.</param>
public sealed record Ck3WarOccupation(
    int Occupied,
    int Baronies,
    bool CapitalHeld,
    long Scale,
    int Cap,
    bool FullOccupationWins,
    long PerBarony,
    int CapitalScore)
{
    private const long Fixed = 100_000;

    /// <summary>
    /// Whether every barony is occupied and full occupation wins the war.
    /// </summary>
    public bool Settled => Occupied > 0 && Occupied == Baronies && FullOccupationWins;

    public int Score()
    {
        // Settled requires Occupied > 0, so zero baronies never settle.
        if (Settled)
        {
            return 100;
        }

        long raw = 0;

        // Skipping zero occupation keeps raw at 0 when Baronies is also 0, so Ratio's large
        // zero-denominator result never enters.
        if (Occupied != 0)
        {
            // Each barony adds PerBarony, plus the occupied share as a fraction. With PerBarony
            // 1_000_000, 3 of 4 baronies give 3_075_000, or 30.75 points before Scale.
            raw = Occupied * PerBarony + Ratio(Occupied, Baronies);
        }

        long band = Multiply(raw, Scale);

        long cap = Cap * Fixed;
        // Clamps to 0..Cap in fixed point, so with Cap 25, 3_075_000 becomes 2_500_000. The
        // capital is added afterwards and the division truncates, so a CapitalScore of 10 makes
        // 35.
        band = band < 0 ? 0 : band > cap ? cap : band;

        // The capital counts once, on top of the capped occupation.
        return (int)(((CapitalHeld ? CapitalScore * Fixed : 0) + band) / Fixed);
    }

    /// <summary>
    /// `occupied / baronies` in fixed point, scaled by <see cref="Fixed"/>.
    /// </summary>
    private static long Ratio(long occupied, long baronies)
    {
        long numerator = occupied * Fixed;
        long denominator = baronies * Fixed;

        if (denominator == 0)
        {
            // Zero baronies yields uint.MaxValue rather than throwing. Score's clamp to Cap then
            // limits what it contributes.
            return uint.MaxValue;
        }

        // The unsigned compare tests a two-sided range in one step. Inside that range, occupied *
        // 10_000_000_000 (numerator * Fixed) fits in a long. For 3 of 4 baronies this returns
        // 75_000, or 0.75.
        if ((ulong)(numerator + 92_233_720_368_547L) < 184_467_440_737_095UL)
        {
            return occupied * 10_000_000_000L / denominator;
        }

        // A large numerator is divided in parts so the scaling does not overflow.
        if (Math.Abs(denominator) < 10_000_000_000L)
        {
            long whole = numerator / Fixed * Fixed;

            // Computes numerator * Fixed / denominator as a remainder part plus a whole part, so
            // no intermediate holds the fully scaled numerator.
            return numerator % Fixed * Fixed / denominator
                + whole % denominator * Fixed / denominator
                + whole / denominator * Fixed;
        }

        // Dividing the denominator by Fixed gives the same fixed-point ratio without multiplying
        // the numerator.
        return numerator / (denominator / Fixed);
    }

    private static long Multiply(long a, long b)
    {
        // Both factors within this range keep a * b inside a long.
        bool Small(long x) => (ulong)(x + 3_037_000_499L) < 6_074_000_999UL;

        if (Small(a) && Small(b))
        {
            // This is a fixed-point product: 75_000 (0.75) times 200_000 (2.0) gives 150_000
            // (1.5).
            return a * b / Fixed;
        }

        // Splits the larger factor so the product does not overflow.
        long hi = Math.Max(a, b);
        long lo = Math.Min(a, b);

        // The larger factor is split into hi / Fixed and hi % Fixed, so each partial product stays
        // below a * b.
        return hi % Fixed * lo / Fixed + lo * (hi / Fixed);
    }
}

/// <summary>
/// A CK3 war ledger, in whole points, attacker minus defender. <see cref="Total"/> adds up
/// occupation, captives, battles and objectives and clamps the sum to -100 to 100.
/// </summary>
public sealed record Ck3WarLedger(
    Ck3WarSideLedger Attackers,
    Ck3WarSideLedger Defenders,
    IReadOnlyList<Ck3WarBattle> Battles,
    int? AttackerBattlesCap = null,
    int? DefenderBattlesCap = null,
    Ck3WarCaptives? AttackersHold = null,
    Ck3WarCaptives? DefendersHold = null,
    IReadOnlyList<int>? HeirScores = null,
    Ck3WarOccupation? AttackersOccupy = null,
    Ck3WarOccupation? DefendersOccupy = null,
    bool? LandlessAttackerLost = null)
{
    /// <summary>
    /// Added to the total when the landless attacker lost.
    /// </summary>
    public const int LandlessAttackerLoss = -1000;

    /// <summary>
    /// Each side's occupation, in whole points. A settled occupation decides it outright.
    /// <c>null</c> when either side's occupation is unknown.
    /// </summary>
    public int? OccupationScore()
    {
        if (AttackersOccupy is not { } attackers || DefendersOccupy is not { } defenders)
        {
            return null;
        }

        // The attackers are checked first, so they win if both occupations are settled.
        if (attackers.Settled)
        {
            return attackers.Score();
        }

        if (defenders.Settled)
        {
            return -defenders.Score();
        }

        return attackers.Score() - defenders.Score();
    }

    /// <summary>
    /// The whole war score: a captured leader or a settled occupation decides it, otherwise
    /// occupation, heirs, battles, objectives and the landless loss are summed and clamped.
    /// <c>null</c> when a component is unknown.
    /// </summary>
    public int? Total()
    {
        if (AttackersHold is not { } attackers || DefendersHold is not { } defenders || HeirScores is null)
        {
            return null;
        }

        // This is checked before the occupations, so a held leader decides even when they are
        // unknown. If both sides hold a leader, the attackers' 100 wins.
        if (attackers.HoldsTheirLeader)
        {
            return 100;
        }

        if (defenders.HoldsTheirLeader)
        {
            return -100;
        }

        if (AttackersOccupy is not { } attackerOccupy ||
            DefendersOccupy is not { } defenderOccupy)
        {
            return null;
        }

        // A settled occupation returns before the battle caps and landless flag are needed.
        if (attackerOccupy.Settled)
        {
            return attackerOccupy.Score();
        }

        if (defenderOccupy.Settled)
        {
            return -defenderOccupy.Score();
        }

        if (BattlesScore() is not { } battles ||
            LandlessAttackerLost is not { } landlessLost)
        {
            return null;
        }

        int attacker = attackerOccupy.Score() - defenderOccupy.Score() + HeirScore(attackers) - HeirScore(defenders);
        // -1000 lies far outside the clamp, so the total is -100 unless the other parts sum above
        // 900.
        int total = battles + ObjectivesScore()
            + (landlessLost ? LandlessAttackerLoss : 0);

        return Math.Clamp(attacker + total, -100, 100);
    }

    /// <summary>
    /// The battle book on its own: war score won minus war score lost, in whole points,
    /// clamped to the two sides' caps. <c>null</c> when either cap is unknown.
    /// </summary>
    public int? BattlesScore()
    {
        if (AttackerBattlesCap is not { } attackerCap ||
            DefenderBattlesCap is not { } defenderCap)
        {
            return null;
        }

        long won = 0;
        long lost = 0;

        foreach (Ck3WarBattle battle in Battles)
        {
            if (battle.AttackersWon)
            {
                won += battle.WarScore;
            }
            else
            {
                lost += battle.WarScore;
            }
        }

        const int band = 100_000;

        // Each side is truncated to whole points before subtracting: 250_000 won and 180_000 lost
        // give 2 - 1 = 1, not 0.7.
        int score = (int)(won / band) - (int)(lost / band);

        return score < -defenderCap ? -defenderCap : score > attackerCap ? attackerCap : score;
    }

    /// <summary>
    /// The objectives dimension, attacker minus defender.
    /// </summary>
    public int ObjectivesScore() => Held(Attackers) - Held(Defenders);

    /// <summary>
    /// The prisoners dimension: a held enemy leader decides it, otherwise the heirs' scores.
    /// <c>null</c> until the captives and heir scores are known.
    /// </summary>
    public int? PrisonersScore()
    {
        if (AttackersHold is not { } attackers || DefendersHold is not { } defenders || HeirScores is null)
        {
            return null;
        }

        if (attackers.HoldsTheirLeader)
        {
            return 100;
        }

        if (defenders.HoldsTheirLeader)
        {
            return -100;
        }

        return HeirScore(attackers) - HeirScore(defenders);
    }

    /// <summary>
    /// The ledger in its own words and numbers.
    /// </summary>
    public RequestWarLedger InWords() => new(
        Side(Attackers, Battles.Count(b => b.AttackersWon)),
        Side(Defenders, Battles.Count(b => !b.AttackersWon)),
        new RequestWarScore(
            BattlesScore(),
            ObjectivesScore(),
            PrisonersScore(),
            OccupationScore(),
            Total()));

    private static RequestWarSideLedger Side(Ck3WarSideLedger side, int battlesWon)
    {
        return new(side.BattleLosses, side.Attrition, side.KnightsLost, side.CommandersLost, side.DiedInSieges, battlesWon);
    }

    /// <summary>
    /// A side's share of the objectives, counted only when it controls all of them.
    /// </summary>
    private static int Held(Ck3WarSideLedger side)
    {
        if (!side.ControlsAll)
        {
            return 0;
        }

        return (int)(side.TickingScore / 100_000);
    }

    private int HeirScore(Ck3WarCaptives held)
    {
        IReadOnlyList<int>? scores = HeirScores;

        // FirstHeirHeld indexes HeirScores. A negative or out-of-range index counts as 0.
        if (held.FirstHeirHeld < 0 || scores is null || held.FirstHeirHeld >= scores.Count)
        {
            return 0;
        }

        return scores[held.FirstHeirHeld];
    }
}
