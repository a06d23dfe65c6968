namespace JalleDex.Core;

/// <summary>
/// Whether the CK3 being watched is still the CK3 this process learned of, and what
/// is said when no campaign is running.
/// </summary>
public static class Ck3Presence
{
    /// <summary>
    /// Whether the learned CK3 has been lost: there was one, and the process running right
    /// now is not it - it has no process any more, or a different one's.
    /// </summary>
    public static bool HasGone(int learnedPid, int runningPid)
        => learnedPid != 0 && runningPid != learnedPid;

    /// <summary>
    /// What is said when CK3 has no campaign: either it was lost, or CK3 was found at
    /// its opening menu. Phrased for the person.
    /// </summary>
    public static string NoCampaign(bool lostThePlayer)
        => lostThePlayer
            ? "CK3 has no campaign now - it went back to its main menu, or it is closing. Nothing is read until a game is started or a save is loaded."
            : "CK3 is at the main menu - nothing is read until a game is started or a save is loaded.";
}
