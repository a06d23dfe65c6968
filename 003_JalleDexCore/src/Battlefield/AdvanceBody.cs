namespace JalleDex.Core.Battlefield;

/// <summary>
/// One block of a formation advancing together: the block's front, the way it is turned, how much ground it stands
/// across and how deep it is, how many men it holds, and how quick it can move.
/// </summary>
/// <param name="Front">Where the middle of the block's front stands.</param>
/// <param name="Facing">Which way the block is turned.</param>
/// <param name="Width">How many metres wide the block stands.</param>
/// <param name="Depth">How many metres deep the block is.</param>
/// <param name="Men">How many men the block holds.</param>
/// <param name="Id">The number the block keeps over the battle, when there is more than one to it.</param>
/// <param name="Riders">Whether the men in the block are riding.</param>
/// <param name="Speed">How fast the block can move; <c>0</c> when not given.</param>
public record struct AdvanceBody(Spot Front, Spot Facing, float Width, float Depth, int Men, int Id = 0, bool Riders = false, float Speed = 0);
