/*
 * Turns successive army mixes into one-off plan events. Each Look compares new counts with the
 * stored ones, queues events not already waiting, then stores the new counts. Happened hands out
 * at most one event per call, oldest first. The constructor's Look cannot queue anything, since
 * the stored state starts at zero or false.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public sealed class PlanWatch
    {
        public const float GoneShare = 0.25f, BackShare = 0.50f;

        public const int WorthAPlan = 30, CameMen = 50;

        public const float CameShare = 0.10f;

        private Kind _hisArchers, _ourHorse, _ourArchers;
        private bool _hisHorseAreOut;
        private int _ours, _his;

        private readonly Queue<PlanEvent> _told = new Queue<PlanEvent>();

        public PlanWatch(ArmyMix ours, ArmyMix his, bool hisHorseAreOut) => Look(ours, his, hisHorseAreOut);

        public PlanEvent Happened(ArmyMix ours, ArmyMix his, bool hisHorseAreOut)
        {
            Look(ours, his, hisHorseAreOut);
            return _told.Count > 0 ? _told.Dequeue() : PlanEvent.None;
        }

        private void Look(ArmyMix ours, ArmyMix his, bool hisHorseAreOut)
        {
            Tell(_hisHorseAreOut && !hisHorseAreOut, PlanEvent.HisHorseAreGone);
            Tell(_hisArchers.Goes(his.Archers), PlanEvent.HisArchersAreGone);
            Tell(_ourHorse.Goes(ours.Horse), PlanEvent.OurHorseAreGone);
            Tell(_ourArchers.Goes(ours.Archers), PlanEvent.OurArchersAreGone);
            Tell(HaveCome(_his, his.Men), PlanEvent.MoreOfHimCame);
            Tell(HaveCome(_ours, ours.Men), PlanEvent.MoreOfOursCame);

            _hisHorseAreOut = hisHorseAreOut;
            _his = his.Men;
            _ours = ours.Men;
        }

        /// <summary>
        /// A rise of at least max(50, 10% of the old count): 800 to 880 qualifies, 200 to 240 does
        /// not. An old count of 0 never qualifies.
        /// </summary>
        private static bool HaveCome(int were, int are)
            => were > 0 && are - were >= Math.Max(CameMen, were * CameShare);

        private void Tell(bool happened, PlanEvent what)
        {
            if (happened && !_told.Contains(what)) _told.Enqueue(what);
        }

        /// <summary>
        /// This mutable struct is called in place on its fields; a copy would lose the peak and
        /// gone state.
        /// </summary>
        private struct Kind
        {
            private int _most;
            private bool _gone;

            /// <summary>
            /// Fires once when men fall to a quarter of a peak of at least 30, then stays quiet
            /// until half the peak returns. With a peak of 100, 25 fires, 49 keeps it quiet and 50
            /// re-arms it.
            /// </summary>
            public bool Goes(int men)
            {
                _most = Math.Max(_most, men);
                bool gone = !_gone && _most >= WorthAPlan && men <= _most * GoneShare;
                _gone = gone || (_gone && men < _most * BackShare);
                return gone;
            }
        }
    }
}
