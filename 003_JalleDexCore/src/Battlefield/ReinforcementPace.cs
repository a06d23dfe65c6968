namespace JalleDex.Core.Battlefield;


/// <summary>
/// Paces the reinforcements' waves so the two sides take turns: a builder
/// that has built this frame waits for the next, and one that built the
/// last man gives way to the other side while that side has one waiting
/// (<see cref="Next"/>).
/// </summary>
public static class ReinforcementPace
{
    /// <summary>How many of its men a builder takes to the battlefield a frame.</summary>
    public const int MenAFrame = 1;

    /// <summary>What becomes of a man being built this frame.</summary>
    public static ReinforcementTurn Next(bool builtThisFrame, bool builtTheLastMan,
        bool theOtherHasOneWaiting, bool theOtherFailedThisFrame = false)
    {
        // A builder that has already built this frame waits for the next one.
        if (builtThisFrame) return ReinforcementTurn.WaitsForTheNextFrame;
        // A side must never wait on a man the other's builder could not build,
        // or it would be held to nothing for the length of the battle.
        return builtTheLastMan && theOtherHasOneWaiting && !theOtherFailedThisFrame
            ? ReinforcementTurn.GivesWayToTheOther
            : ReinforcementTurn.Builds;
    }

    /// <summary>
    /// Whether the game builds one of a builder's men this frame: he builds
    /// while his wave is not yet all fielded, and after that only while his
    /// priority is at least the other's.
    /// </summary>
    /// <param name="hasOneToBuild">The builder has a man to build.</param>
    /// <param name="builtOfTheWave">The men of the wave the builder has already fielded.</param>
    /// <param name="waveSize">The men the wave has, in all.</param>
    /// <param name="priority">The builder's priority.</param>
    /// <param name="otherPriority">The other builder's priority.</param>
    public static bool TheGameBuildsFor(bool hasOneToBuild, int builtOfTheWave, float waveSize,
        float priority, float otherPriority)
        => hasOneToBuild && (builtOfTheWave < waveSize || priority >= otherPriority);
}
