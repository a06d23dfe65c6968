namespace JalleDex.Core.Battlefield;

/// <summary>
/// What was worked out about the ground between the two armies. A fact that could not be worked
/// out is left empty.
/// </summary>
public readonly record struct GroundFacts(
    float? HeightAdvantage,
    float? HeightOverTheWay,
    float? SteepestAhead,
    float? HisApproach,
    float? WetAhead,
    float? DeepestWater,
    float? LongestWade,
    float? WoodedAhead,
    float? NarrowestGap,
    float? OpenLeft,
    float? OpenRight,
    int? OpenFlank);
