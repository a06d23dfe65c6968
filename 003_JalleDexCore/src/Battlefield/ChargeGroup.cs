/*
 * Describes one team's group in a charge or assault: its slot, its men and its position flags.
 * Every flag after AtTheInnerGate defaults to false.
 */
namespace JalleDex.Core.Battlefield
{
    public sealed record ChargeGroup(int Team, int Slot, int Men, bool Melee, bool Charging, bool AtTheInnerGate,
        bool InsideCastle = false, bool Engaged = false, bool Climbing = false,
        bool CanReachTheInnerGate = false, bool KeepsItsLadder = false, bool GotNowhereAtItsLadder = false,
        bool OnTheGatewayMove = false, bool AtTheGateMouth = false, bool ThroughTheGate = false);
}
