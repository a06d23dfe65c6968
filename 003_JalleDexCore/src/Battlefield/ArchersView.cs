/*
 * Holds a forward distance chosen by ArchersSight.Forward and two visible shares.
 */
namespace JalleDex.Core.Battlefield
{
	public readonly record struct ArchersView(float Forward, float? SeenThere, float? SeenHere);
}
