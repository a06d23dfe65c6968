using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// One battle as the Chronicle sees it: its story, the file it was read
/// from, its snippet and the war it belongs to.
/// </summary>
public sealed record ChronicleEntry(
    BattleStory Story, string File, string Snip, StoryWar? War = null)
{
    /// <summary>Pictures chosen for this battle, in order. Empty where
    /// none were chosen.</summary>
    public IReadOnlyList<string> Pictures { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Each side's banner rendering, keyed by <see cref="SideRole"/>.
    /// </summary>
    public IReadOnlyDictionary<SideRole, string> Banners { get; init; }
        = new Dictionary<SideRole, string>();

    /// <summary>
    /// Realm banners keyed by side and combatant index.
    /// </summary>
    public IReadOnlyDictionary<(SideRole Side, int Combatant), string> RealmBanners { get; init; }
        = new Dictionary<(SideRole, int), string>();

    /// <summary>The battle's recorded result.</summary>
    public StoryResult Result => Story.Result;

    /// <summary>True when the outcome is victory.</summary>
    public bool Won => Result.Outcome == "victory";

    /// <summary>The first recorded loss on your side, or null.</summary>
    public StoryLoss? Yours => Result.Losses.FirstOrDefault(loss => loss.IsYours);

    /// <summary>The first recorded loss against you, or null (see <see cref="Yours"/>).</summary>
    public StoryLoss? Theirs => Result.Losses.FirstOrDefault(loss => !loss.IsYours);
}
