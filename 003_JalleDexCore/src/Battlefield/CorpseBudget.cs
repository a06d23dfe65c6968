using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How many dead a battle leaves lying.
///
/// Count, not distance. What the battle has lost already says nothing the player would believe
/// about what they can see, and where they stand and where the dead are is not the same fact.
/// </summary>
public static class CorpseBudget
{
    /// <summary>The cap's own reach.</summary>
    public const int MaximumBattleSoldiers = 20_000;

    /// <summary>How many things a skeleton is built out of.</summary>
    public const int MaximumBonesPerSkeleton = 127;

    /// <summary>
    /// How long a corpse takes to fade: a whole day, so within a battle the dead do not fade.
    /// </summary>
    public const float MissionLongFadeSeconds = 86_400;

    /// <summary>
    /// How many corpses may be left lying: two for every soldier in the battle, to the cap.
    ///
    /// Two per soldier, and no more. There is not two per soldier every time: a corpse is laid where
    /// its own soldier died, so the formations only they mattered to leave fewer. The rule asks to be
    /// able to raise a corpse for every one there is, and asking is not what every battle does.
    ///
    /// Until the expanded image is verified the count stays at a fixed 1,021.
    ///
    /// The ceiling follows the size so a bigger battle is not held back by a number chosen for a
    /// smaller one.
    /// </summary>
    public static int RetentionCount(int wholeBattleSoldiers, bool expandedImageVerified)
    {
        // While unverified, the soldier count is ignored entirely.
        if (!expandedImageVerified)
        {
            return 1_021;
        }
        // Negative counts read as 0, and counts over 20,000 read as 20,000.
        var people = Math.Min(MaximumBattleSoldiers, Math.Max(0, wholeBattleSoldiers));
        // Never below 1. For example, 0 soldiers give 1, 300 give 600, and 25,000 give 40,000. The
        // top of 40,000 is far from int overflow.
        return Math.Max(1, people * 2);
    }
}
