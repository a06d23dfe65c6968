/*
 * Maps order names to firing intents, case-sensitively. Holding fire reverts when the hold was not
 * his order, or army-wide under AI command in a field battle.
 */
namespace JalleDex.Core.Battlefield
{
    public static class PlayerFiring
    {
        public static FiringIntent IntentOf(string orderType) => orderType switch
        {
            "HoldFire" => FiringIntent.HoldFire,
            "FireAtWill" => FiringIntent.FireAtWill,
            _ => FiringIntent.None,
        };

        public static bool BackToFireAtWill(bool holdingFire, bool heOrderedTheHold)
            => holdingFire && !heOrderedTheHold;

        public static bool ArmyBackToFireAtWill(bool holdingFire, bool aiCommanded, bool fieldBattle)
            => holdingFire && aiCommanded && fieldBattle;
    }
}
