/*
 * Plain record pairing a stand-off kind with a target spot and a falling-back flag.
 */
namespace JalleDex.Core.Battlefield
{
	public readonly record struct StandOff(StandOffKind Kind, Spot Target, bool FallingBack);
}
