/*
 * Holds one weapon usage as an immutable value: its grip, length, thrust damage and four flags,
 * which LongSpearBrace.UsageToCopy reads.
 */
namespace JalleDex.Core.Combat
{
    // One usage of a weapon, by its own name.
    public readonly struct SpearUsage
    {
        public PolearmGrip Grip { get; }
        public int LengthCentimetres { get; }
        public int ThrustDamage { get; }
        public bool Braces { get; }
        public bool Passive { get; }
        public bool Thrown { get; }
        public bool Swings { get; }

        /// <summary>
        /// Each argument is stored unchanged, with no range check, so a negative length or damage
        /// can be stored.
        /// </summary>
        public SpearUsage(PolearmGrip grip, int lengthCentimetres, int thrustDamage, bool braces, bool passive, bool thrown, bool swings)
        {
            Grip = grip;
            LengthCentimetres = lengthCentimetres;
            ThrustDamage = thrustDamage;
            Braces = braces;
            Passive = passive;
            Thrown = thrown;
            Swings = swings;
        }
    }
}
