namespace JalleDex.Core.Ck3;

/// <summary>
/// Which confinement regime a prisoner is held under: house arrest or the
/// dungeon.
/// </summary>
public static class PrisonRule
{
    /// <summary>
    /// The wire values. They must match the host's keys exactly.
    /// </summary>
    public const string HouseArrestKey = "house_arrest";
    /// <summary>The wire key for the dungeon.</summary>
    public const string DungeonKey = "dungeon";

    /// <summary>The captivity state to panel, or none when a prisoner with a
    /// liege is not playable.</summary>
    public static PrisonType? Decide(bool hasLiege, bool playable)
    {
        // Null only for a prisoner with a liege who is not playable, which sends the
        // three-argument overload on to the family test. Without a liege the answer is always the
        // dungeon, whatever playable says.
        if (hasLiege) return playable ? PrisonType.HouseArrest : null;
        return PrisonType.Dungeon;
    }

    /// <summary>The full rule: the above, and when it gives none, house
    /// arrest or the dungeon by whether the prisoner's family or spouse is
    /// involved.</summary>
    /// <param name="familyOrSpouseOfLiege">the last arm tested: someone
    /// in the prisoner's family, or their spouse, is under the captor's
    /// house arrest.</param>
    public static PrisonType Decide(bool hasLiege, bool playable,
        bool familyOrSpouseOfLiege)
    {
        var byCaptor = Decide(hasLiege, playable);
        // The captor rule wins whenever it answers, so familyOrSpouseOfLiege decides only the
        // unplayable-with-liege case.
        if (byCaptor is { } type) return type;
        return familyOrSpouseOfLiege ? PrisonType.HouseArrest : PrisonType.Dungeon;
    }

    /// <summary>The wire key for a prison type.</summary>
    public static string KeyOf(PrisonType type) =>
        type == PrisonType.HouseArrest ? HouseArrestKey : DungeonKey;

    public static string Describe(PrisonType type) =>
        type == PrisonType.HouseArrest ? "under house arrest" : "in the dungeon";
}
