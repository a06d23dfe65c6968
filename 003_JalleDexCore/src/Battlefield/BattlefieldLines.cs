/*
 * Declares immutable record structs for battlefield positions, facings and sizes; as readonly
 * record structs they compare by value and are copied on assignment.
 */
namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Pairs two spots with three float offsets; no ordering or range is checked between the edge
    /// values.
    /// </summary>
    public readonly record struct WingLine
        (Spot Reference, Spot Forward, float FrontAhead, float LeftEdge, float RightEdge);

    /// <summary>
    /// 軍勢の横幅、及び位置と姿勢を把握するための型。
    /// </summary>
    public readonly record struct WingBody(Spot Middle, Spot Facing, float Width, float Depth, int Men);

    /// <summary>
    /// 味方の横線から見た敵軍勢。
    /// </summary>
    public readonly record struct WingEnemy(int Id, WingBody Body, WingTargetKind Kind, Spot Velocity = default, bool? Spears = null);

    /// <summary>
    /// Comes is optional and takes the default Spot value when omitted.
    /// </summary>
    public readonly record struct FoeLine(Spot Near, Spot Far, int Id, Spot Comes = default);
}
