namespace JalleDex.Ck3;

using JalleDex.Core.Ck3;

/// <summary>
/// One regiment whose body count is about to change.
///
/// <see cref="Before"/> is the count the game had when it parsed the bag.
/// <see cref="After"/> is what must stand out there.
/// </summary>
public sealed record PlannedWrite(
    LiveRegiment Regiment,
    int Before,
    int After,
    string Reason,
    SideRole Side = SideRole.Attacker,
    int Routed = 0)
{
    /// <summary>
    /// Not clamped, unlike Standing: an After above Before gives negative losses. Before 100, After
    /// 60, Routed 10 gives Losses 40, Standing 50.
    /// </summary>
    public int Losses => Before - After;

    /// <summary>
    /// What this unit still fights with after the routed men are taken off.
    /// Never below zero.
    /// </summary>
    public int Standing => Math.Max(0, After - Routed);

    /// <summary>
    /// The participant index of this write's side: 0 for the attacker, 1 for
    /// the defender.
    /// </summary>
    public int SideIndex => Side == SideRole.Attacker ? 0 : 1;
}

/// <summary>
/// What, where, and why we are about to write.
/// </summary>
public sealed record LiveWritebackPlan(IReadOnlyList<PlannedWrite> Writes, int? WinningSideIndex, IReadOnlyList<string> Refusals)
{
    /// <summary>The side the engine recorded as beaten, if it recorded one.</summary>
    public int? BeatenSideIndex => WinningSideIndex is { } w ? (w == 0 ? 1 : 0) : null;

    /// <summary>Nothing was refused, so the writes may go in.</summary>
    public bool IsSafeToWrite => Refusals.Count == 0;

    /// <summary>
    /// Sums both sides together, so any negative loss lowers the total.
    /// </summary>
    public int MenLost => Writes.Sum(w => w.Losses);
    public int StandingOn(SideRole side) => Writes.Where(w => w.Side == side).Sum(w => w.Standing);
    /// <summary>
    /// Levy-only share of StandingOn, so it never exceeds it for the same side.
    /// </summary>
    public int LevyStandingOn(SideRole side) =>
        Writes.Where(w => w.Side == side && w.Regiment.Kind == RegimentKind.Levy).Sum(w => w.Standing);
}
