using System;

#nullable enable

namespace JalleDex.Core.Battlefield
{
    /// <summary>What an army is, in fighting terms — how many men at each trade in it.</summary>
    public readonly record struct ArmyMix(int Foot, int Archers, int Horse = 0, int HorseArchers = 0, int Elephants = 0)
    {
        /// <summary>How many men the army has in all.</summary>
        public int Men => Some(Foot) + Some(Archers) + Some(Horse) + Some(HorseArchers) + Some(Elephants);

        /// <summary>The share of the foot and archers together that is archer.</summary>
        public float ArcherShare => Share(Some(Archers), Some(Archers) + Some(Foot));

        /// <summary>The share of the army that is foot.</summary>
        public float FootShare => Share(Some(Foot), Men);

        /// <summary>The share of the army that is horse.</summary>
        public float HorseShare => Share(Some(Horse), Men);

        /// <summary>The share of the army that is horse-archer.</summary>
        public float HorseArcherShare => Share(Some(HorseArchers), Men);

        /// <summary>The share of the army that rides.</summary>
        public float RiderShare => Share(Some(Horse) + Some(HorseArchers), Men);

        /// <summary>Whether the army is heavy on archers — at least a quarter of its foot and archers.</summary>
        public bool ArcherHeavy => ArcherShare >= 0.25f;

        /// <summary>
        /// A negative count counts as no men, so it never lowers a total or makes a share negative.
        /// </summary>
        static int Some(int men) => Math.Max(0, men);

        /// <summary>
        /// An empty whole gives 0 rather than NaN. For example, 30 archers and 90 foot give
        /// ArcherShare 30/120 = 0.25, just enough for ArcherHeavy.
        /// </summary>
        static float Share(int part, int whole) => whole <= 0 ? 0 : (float)part / whole;
    }
}
