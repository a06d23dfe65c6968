namespace JalleDex.Orchestration
{
    /// <summary>
    /// Settings for a sally out. Every field is optional.
    /// </summary>
    public sealed record SallyOutSettings(
        int? OnFieldTroops = null,
        int? LeviesInOneGroup = null,
        int? LevyInfantryPercent = null,
        bool? FallBackOnReinforcements = null,
        int? CavalryReturnLossPercent = null,
        int? RankDepth = null,
        bool? HoldRanksInTheFight = null,
        int? RegionalShare = null);
}
