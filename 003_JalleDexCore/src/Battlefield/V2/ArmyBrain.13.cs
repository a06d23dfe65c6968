/*
 * Declares three private enums nested in the partial ArmyBrain, so only that class can use them:
 * the states of a block, the kinds of a lord's task and the kinds of a reserve task.
 */
namespace JalleDex.Core.Battlefield.V2
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        private enum BlockState
        {
            InLine,
            Charging,
            Fought,
            Free
        }

        private enum LordsTaskKind
        {
            Flank,
            Archers
        }

        private enum ReserveTaskKind
        {
            BackUp,
            CoverHorse,
            Opening,
            Archers,
            Riders,
            MenAtArms,
            Foot,
            Flank,
            HoldsTheFlank,
            CutsOff,
            Gap
        }
    }
}
