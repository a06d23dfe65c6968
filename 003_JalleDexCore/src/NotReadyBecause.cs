using System.Collections.Generic;

namespace JalleDex.Core;

/// <summary>
/// What it is that a pack is not ready for: what games blade has no record in its own right,
/// and what that costs to put things right.
///
/// That is a fact about one game, and it has no business being up where a screen is
/// deciding how to show it: <see cref="Why"/> says what is wrong, <see cref="Needs"/> what
/// it needs to be right. What is put about it is the screen's, because every box here is
/// spoken by the one module that draws.
/// </summary>
public sealed record NotReadyBecause(
    AddOnNotReady Why,
    IReadOnlyList<string> Needs = null)
{
    /// <summary>
    /// What a pack that is not here, or not ready, is counted as while the list is shown,
    /// which is the late pack until troops stops being a Bannerlord 1 game, and is to be
    /// aimed at rather than built on then.
    /// </summary>
    public static NotReadyBecause Usual(string id) => new(
        // Said here and not left to BannerlordVersion, because naming the version is what
        // says why it is the only pack that is not ready by then, and BannerlordVersion is
        // JalleDex.Main, which this is not.
        string.Equals(id, "JalleDexLateCultures", System.StringComparison.OrdinalIgnoreCase)
            ? AddOnNotReady.LateNeedsOlderTroops
            : AddOnNotReady.NotInThisVersion);
}
