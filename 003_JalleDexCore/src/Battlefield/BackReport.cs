/*
 * Defines immutable value records for a back line's position, facing, width and depth, plus a
 * reference record pairing a move with an optional target, reason text, place, facing and count.
 */
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// 背线显示的条件参数;
/// </summary>
public readonly record struct BackSeen(Spot Middle, Spot Facing, float Width, float Depth, int HeldByOurs);

/// <summary>
/// Same geometry as BackSeen, but instead of a count it can nest other BackLine values; Blocks
/// defaults to null rather than an empty list.
/// </summary>
public readonly record struct BackLine(Spot Middle, Spot Facing, float Width, float Depth, IReadOnlyList<BackLine>? Blocks = null);

/// <summary>
/// 战报基本格式;
/// </summary>
/// <param name="TooMany">顿号连接的数量, 怕26个字母不够,
/// 也可以理解为<see cref="Move"/>的上限</param>
public sealed record BackCall(BackMove Move, int? Target, string Why,
    Spot? Place = default, Spot? Facing = default,
    int? TooMany = default) {

}
