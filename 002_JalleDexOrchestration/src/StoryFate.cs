using System.Text.Json.Serialization;

namespace JalleDex.Orchestration;

/// <summary>
/// What became of a given named combatant in the battle, in terms the combat renderer can use.
/// </summary>
public sealed record StoryFate(string Name, bool IsYours, bool IsYou, string Line,
    bool? Died = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool TakenPrisoner = false)
{
    /// <summary>
    /// CK3's own record of how this combatant came out; may be null.
    /// </summary>
    public StoryFateDetails Details { get; init; }
}

/// <summary>
/// The engine's own account of the combatant's outcome, written as flat scalar leaves.
/// </summary>
public sealed record StoryFateDetails(string Outcome, int? WoundRank, string Maim,
    string DownedBy, bool DownedByYou, bool DownedByYourTroops,
    string Captor, string Prison);
