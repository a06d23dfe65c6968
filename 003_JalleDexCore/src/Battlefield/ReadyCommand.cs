namespace JalleDex.Core.Battlefield;

/// <summary>
/// Decides whether the ready-up order applies to a battle and which order each
/// fielded group is given.
/// </summary>
public static class ReadyCommand
{
    /// <summary>
    /// The order applies only to the siege we are assaulting ourselves, and only
    /// when we are the general.
    /// </summary>
    /// <param name="siege">The current encounter is a siege.</param>
    /// <param name="youAssault">We chose the assault.</param>
    /// <param name="youAreTheGeneral">We are the general the sergeants report to.</param>
    public static bool Applies(bool siege, bool youAssault, bool youAreTheGeneral)
        => siege && youAssault && youAreTheGeneral;

    /// <summary>
    /// The order that group should be given. Null means the group sits outside
    /// the regular slots, and the caller falls back to whatever the battle had.
    /// </summary>
    /// <remarks>
    /// A group that is ours to command, that we delegated to the sergeants, or
    /// that holds the player gets its own answer before its kind is looked at:
    /// archers go to cover, engine crews to their engines, everyone else to the walls.
    /// </remarks>
    public static ReadyHand? For(ReadyGroup group)
    {
        // Any slot outside 0 to LastRegularSlot, such as -1 or 8, gets null, so the caller keeps
        // the order the battle already had.
        if (group.Slot is < 0 or > LastRegularSlot)
            return null;

        // The checks run in priority order. A group the player leads answers AlreadyYours even
        // when its delegation, archer or engine flags are also set.
        if (!group.AiControlled)
            return ReadyHand.AlreadyYours;

        if (group.DelegatedByYou)
            return ReadyHand.YouGaveItToTheSergeants;

        // This comes after delegation, so a delegated group holding the player still answers
        // YouGaveItToTheSergeants.
        if (group.HoldsYou)
            return ReadyHand.Yours;

        if (group.Archers)
            return ReadyHand.ArchersToTheCover;

        // Archers are checked first, so an archer group that also works an engine goes to cover.
        return group.WorksAnEngine ? ReadyHand.ForEngines : ReadyHand.ForTheWalls;
    }

    /// <summary>
    /// The highest slot a regular group can sit in.
    /// </summary>
    public const int LastRegularSlot = 7;
}
