namespace JalleDex.Core.Mapping;

/// <summary>
/// Which CK3 people a text is for; anything that does not fit is skipped.
/// A condition left null is not checked. SideCommander marks the one leader
/// of a side, and Government names the government the liege holds.
/// </summary>
public sealed record TraitConditions(
    bool? Female = null, string? Trait = null, bool? Christian = null,
    bool? SideCommander = null, string? Government = null);
