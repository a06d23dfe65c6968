namespace JalleDex.Core.Ck3
{
    /// <summary>A champion's drawn fate: death, else a new wound rank (null when unchanged) and a maiming.</summary>
    public sealed record ChampionFateDecision(
        bool Dies, int? WoundRank, string? Maiming, double DeathChance, double WoundChance, double MaimChance);
}
