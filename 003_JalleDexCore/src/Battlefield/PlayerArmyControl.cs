/*
 * Reads the player's delegation flags on each call and reports when the player's array should be
 * re-read, with Why giving the reason. KeepsArray only ever latches on.
 */
namespace JalleDex.Core.Battlefield
{
    public enum ReadAfresh
    {
        Nothing,
        ControlTaken,
        ChangeDelegated,
    }

    public sealed class PlayerArmyControl
    {
        private bool _delegatedLine;
        private bool _theyHadIt;

        public bool KeepsArray { get; private set; }

        public ReadAfresh Why { get; private set; }

        /// <summary>
        /// In V3, taken needs the line delegated on the previous call and manual now. Delegated
        /// needs the reverse transition. KeepsArray latches only while no brain has been seen, on
        /// changes before delegation or on mixed orders.
        /// </summary>
        public bool Observe(bool hasBrain, bool delegatedLine, bool delegatedAny, bool manualAny,
                            bool changedBeforeDelegation)
        {
            if (!BattleAi.ThisBattleIsV3)
                return ObserveV2(hasBrain, delegatedLine, delegatedAny, manualAny, changedBeforeDelegation);

            bool beforeBrain = !hasBrain && !_theyHadIt;
            bool mixedBefore = beforeBrain && delegatedAny && manualAny;
            bool taken = hasBrain && manualAny && !delegatedLine && _delegatedLine && !KeepsArray;
            bool delegated = hasBrain && delegatedLine && !_delegatedLine;

            KeepsArray |= beforeBrain && (changedBeforeDelegation || mixedBefore);
            _theyHadIt |= hasBrain;
            _delegatedLine = delegatedLine;
            Why = taken ? ReadAfresh.ControlTaken : delegated ? ReadAfresh.ChangeDelegated : ReadAfresh.Nothing;
            return taken || delegated;
        }

        /// <summary>
        /// Here taken needs no transition and latches KeepsArray itself, so it fires at most once.
        /// Why is not updated on this path.
        /// </summary>
        public bool ObserveV2(bool hasBrain, bool delegatedLine, bool delegatedAny, bool manualAny,
                              bool changedBeforeDelegation)
        {
            bool mixedBefore = !hasBrain && delegatedAny && manualAny;
            bool taken = hasBrain && manualAny && !delegatedLine && !KeepsArray;
            bool delegated = hasBrain && delegatedLine && !_delegatedLine;

            KeepsArray |= changedBeforeDelegation || mixedBefore || taken;
            _delegatedLine = delegatedLine;
            return taken || delegated;
        }
    }
}
