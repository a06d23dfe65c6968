namespace JalleDex.Core.Compat;

/// <summary>
/// The whole record from which the startup screen is written: whether a
/// battlefield may be staged at all, and what changed underneath it since the
/// mod was built.
///
/// A blocking change names its consequence in words a player is meant to read,
/// because the alternative — an opaque crash inside some other author's mod —
/// is exactly what the screen exists to replace. Anything that changed but
/// whose consequence is already accounted for arrives in <see cref="Degraded"/>
/// and is worth a line, not a refusal. An <c>init</c>-only record, so a checked
/// build cannot change its verdict under the screen that is already describing
/// it.
/// </summary>
public sealed record CompatibilityVerdict(
    string? Refusal,
    System.Collections.Generic.IReadOnlyList<BannerlordMember> Blocking,
    System.Collections.Generic.IReadOnlyList<BannerlordMember> Degraded,
    string BannerlordVersion)
{
    /// <summary>Whether a battlefield may be staged at all.</summary>
    public bool CanStage => Refusal is null;

    /// <summary>
    /// One line for each degraded member, worth a player's reading once the
    /// check has passed.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> Warnings =>
        System.Linq.Enumerable.Select(
            Degraded,
            member => $"  {member.DeclaringType}.{member.Member} is not in this build of Bannerlord ({BannerlordVersion}), so {member.Consequence}.");
}
