using JalleDex.Core.Ck3;

namespace JalleDex.Core.Writeback;

/// <summary>
/// One ended troop tier: which side, which realm, which army and regiment, what it was made of,
/// what it started with, and how many of those men were lost or routed.
/// </summary>
public sealed record RegimentCasualty(
    SideRole Side, int RealmIndex, int ArmyIndex, int RegimentIndex,
    string BaseType, int Before, int Max, int Losses, int Routed = 0, string? FormationId = null)
{
    /// <summary>What is left of the starting strength once the losses are taken off.</summary>
    public int After => Before - Losses;

    /// <summary>What is left after the losses, less those that routed.</summary>
    public int Standing => After - Routed;

    /// <summary>
    /// True once losses reach or pass the starting strength; the comparison is &lt;= because
    /// nothing keeps Losses from exceeding Before, which makes After negative. Routed men do not
    /// count here: with Before 100, Losses 60 and Routed 40, Standing is 0 but After is 40, so the
    /// regiment is not wiped.
    /// </summary>
    public bool Wiped => After <= 0;

    /// <summary>
    /// This regiment's path: the lowercased side, then realm, army and regiment index.
    /// </summary>
    public string Path => $"{Side.ToString().ToLowerInvariant()}/realm {RealmIndex}/army {ArmyIndex}/regiment {RegimentIndex}";
}

/// <summary>
/// One levy tier's end: indexed by realm only, with no army or regiment level.
/// </summary>
public sealed record LevyCasualty(
    SideRole Side, int RealmIndex, int Before, int Losses, int Routed = 0, string? FormationId = null);

/// <summary>
/// One character's fate together with what was done about it and why.
/// </summary>
public sealed record AppliedFate(CharacterFate Fate, FateApplication Status, string Reason)
{
    /// <summary>
    /// The fate's own line, followed by what was applied.
    /// </summary>
    public string Line => Fate.Line + " → " + Applied;

    /// <summary>
    /// The second half of <see cref="Line"/>: what was actually done, with the reason.
    /// </summary>
    private string Applied => Status switch
    {
        FateApplication.AppliedVerified => "CK3 applied and verified — " + Reason,
        FateApplication.RecordedNotApplied => "recorded, not applied — " + Reason,
        FateApplication.Unrepresentable => "unrepresentable — " + Reason,
        FateApplication.Failed => "FAILED — " + Reason,
        _ => "status never set — " + Reason,
    };
}
