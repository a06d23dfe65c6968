/*
 * Immutable snapshot of one formation group: position, facing, width, headcount, form.
 */
namespace JalleDex.Core.Battlefield;

public readonly record struct ArrayGroup(
    int Id,
    Spot Place,
    Spot Facing,
    float Width,
    int Men,
    int Form);
