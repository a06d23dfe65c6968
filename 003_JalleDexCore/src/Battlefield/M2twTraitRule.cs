using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
///     A trait rule: when its Sense matches and every stated threshold holds, it sets its traits.
/// </summary>
/// <param name="Variant">The Variant registry key the rule belongs to.</param>
/// <param name="Sense"><c>helpful</c> or <c>harmful</c>.</param>
/// <param name="Priority">Relative weight of the rule within its pool.</param>
/// <param name="Traits">The traits this rule sets.</param>
/// <param name="Coarse">Whether <see cref="Traits"/> is a coarse set rather than a narrowed one.</param>
/// <param name="MartialAtLeast">Holds at this level and above, when present.</param>
/// <param name="MartialBelow">Holds below this level, when present.</param>
/// <param name="DiplomacyAtLeast">Holds at this level and above, when present.</param>
/// <param name="DiplomacyBelow">Holds below this level, when present.</param>
/// <param name="WoundRankAtLeast">Holds at this wound rank and above, when present.</param>
/// <param name="AnyMaiming">Whether the rule applies to any maiming wound.</param>
public sealed record M2twTraitRule(
    string Variant,
    string Sense,
    int Priority,
    IReadOnlyList<string> Traits,
    bool Coarse,
    int? MartialAtLeast,
    int? MartialBelow,
    int? DiplomacyAtLeast,
    int? DiplomacyBelow,
    int? WoundRankAtLeast,
    bool AnyMaiming)
{
    /// <summary>Whether <see cref="Sense"/> is exactly "helpful".</summary>
    public bool Helpful => string.Equals(Sense, "helpful", StringComparison.Ordinal);

    /// <summary>Whether <see cref="Sense"/> is exactly "harmful".</summary>
    public bool Harmful => string.Equals(Sense, "harmful", StringComparison.Ordinal);
}
