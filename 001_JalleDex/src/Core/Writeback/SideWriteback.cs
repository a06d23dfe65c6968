/*
 * Summarizes one side's battle result: loss, rout and death figures are recomputed from the
 * regiment, levy and character lists on every read.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Writeback;

public sealed record SideWriteback(
    SideRole Role,
    bool IsPlayerSide,
    IReadOnlyList<RegimentCasualty> Regiments,
    IReadOnlyList<LevyCasualty> Levies,
    IReadOnlyList<CharacterFate> Characters,
    int GarrisonExtraBefore = 0,
    int GarrisonExtraLost = 0)
{
    public int MenAtArmsLost => Regiments.Sum(r => r.Losses);

    public int LeviesLost => Levies.Sum(l => l.Losses);

    /// <summary>
    /// Only regiment and levy losses are summed; the garrison fields are not included.
    /// </summary>
    public int Lost => MenAtArmsLost + LeviesLost;

    public int Routed =>
        Regiments.Sum(r => r.Routed) + Levies.Sum(l => l.Routed);

    public IEnumerable<CharacterFate> Dead
        => Characters.Where(c => c.Outcome == CharacterOutcome.Died);
}
