using System.Linq;

#nullable enable

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// What a man makes of the ground around him — but only of the ground he can read. Every
    /// field is <c>null</c> until it has been read. Leaving a field null is how "we don't know"
    /// stays distinct from "leaning into flat ground".
    /// </summary>
    public sealed record GroundLeaning(
        float? HigherByMetres = null,
        float? SteepestAhead = null,
        float? WetAhead = null,
        float? WoodedAhead = null,
        float? NarrowestGapMetres = null,
        float? OpenLeftMetres = null,
        float? OpenRightMetres = null
    )
    {
        /// <summary>A leaning that is entirely unread.</summary>
        public static GroundLeaning Unread { get; } = new();
    }

    /// <summary>
    /// Everything an army plan is chosen from for the day it is asked — a fixed value, so that
    /// one question yields one answer. Optional members default to null, zero or false.
    /// </summary>
    public sealed record ArmyPlanQuestion(
        ArmyMix Ours,
        ArmyMix His,
        int OurMen,
        int HisMen,
        int Tactics,
        CommanderProfile Commander,
        GroundLeaning Ground,
        int Seed,
        ArmyPlanKind? OtherSideDrew = null,
        int Reserves = 0,
        int Wings = 0,
        bool HisHorseAreOut = false,
        int? SupportSlot = null,
        int ReadyHorseArchers = 0,
        bool DrawnUpAlready = false
    );
}
