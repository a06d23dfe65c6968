/*
 * Records for an infantry approach: a bounded lane, a contact span on a target face, and the
 * planned place, facing and stage.
 */
using System;

namespace JalleDex.Core.Battlefield;

public readonly record struct InfantryApproachLane(
    Spot Origin,
    Spot Across,
    float Minimum,
    float Maximum);

public readonly record struct InfantryContactSpan(
    int Target,
    InfantryContactFace Face,
    float Minimum,
    float Maximum);

/// <summary>
/// Not readonly, so its properties can be reassigned.
/// </summary>
public record struct InfantryApproachPlan(
    Spot Place,
    Spot Facing,
    InfantryApproachStage Stage,
    InfantryContactSpan Span)
{
    /// True in the stages from which a capture may be made.
    public bool AllowsCapture
        => Stage is InfantryApproachStage.Ready or InfantryApproachStage.Clashing;
}
