/*
 * Clamps a requested opening troop count to what is available and compares it with fixed
 * thresholds: frame recording may start from 1000 humans, large-battle relief from 2000.
 */
namespace JalleDex.Core.Battlefield;

/// <summary>
/// The optional body-relief arrangements are a fallback for large battles.
/// </summary>
public static class BattleReliefActivationPolicy
{
    public const int RecordFromSoldiers = 1000;

    /// <summary>
    /// Negative inputs count as zero, so the bound is never below 0; for example, 1500 requested
    /// with 900 available gives 900.
    /// </summary>
    public static int OpeningHumanUpperBound(int requestedOpeningHumans, int totalAvailableHumans) =>
        Math.Min(Math.Max(0, requestedOpeningHumans), Math.Max(0, totalAvailableHumans));

    public static bool MayNeedLargeBattleRelief(int requestedOpeningHumans, int totalAvailableHumans) =>
        OpeningHumanUpperBound(requestedOpeningHumans, totalAvailableHumans) >= 2 * RecordFromSoldiers;

    public static bool MayRecordFrames(int requestedOpeningHumans, int totalAvailableHumans) =>
        OpeningHumanUpperBound(requestedOpeningHumans, totalAvailableHumans) >= RecordFromSoldiers;
}
