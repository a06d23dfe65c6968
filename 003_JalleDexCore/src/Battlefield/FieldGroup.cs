/*
 * Plain record of a group's place, facing, size, men, power, kind and speed.
 */
namespace JalleDex.Core.Battlefield
{
	public readonly record struct FieldGroup(Spot Middle, Spot Facing, float Width, float Depth, int Men, float Power, FieldGroupKind Kind, bool Enemy, float TopSpeed, int MenInMelee);
}
