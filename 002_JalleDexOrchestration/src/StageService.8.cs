/*
 * Holds the staging result, which counts as staged only when a request is present, and a record
 * pairing a live siege with its walls battle and the player's side index.
 */
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

public static partial class StageService
{
}

public sealed record StageOutcome(BattleRequest? Request, string WrittenTo, IReadOnlyList<Issue> Issues,
    IReadOnlyList<string> Gaps, string Refusal, BattleStory? Story = null, Ck3WarSides? War = null)
{
    public bool Staged => Request != null;
    /// <summary>
    /// A refusal has no request, a null WrittenTo and no issues; when gaps is null it becomes an
    /// empty list.
    /// </summary>
    public static StageOutcome Refused(string why, IReadOnlyList<string>? gaps = null) =>
        new(null, null!, new List<Issue>(), gaps ?? new List<string>(), why);
}

public sealed record SiegeToStage(LiveSiege Siege, LiveBattle Walls, int PlayerSideIndex);
