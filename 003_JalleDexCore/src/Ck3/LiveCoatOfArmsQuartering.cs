namespace JalleDex.Core.Ck3;

/// <summary>
/// Quartering, which CK3 has and a banner cannot. This is the choice the
/// panel makes over a quartered coat, as a pure function so the rule can be
/// tested.
/// </summary>
public static class LiveCoatOfArmsQuartering
{
    /// <summary>What a banner is drawn with: the coat's own field and emblems
    /// (0) when its own layer has emblems, otherwise its first quarter (1).</summary>
    public static int ElementToDraw(LiveCoatOfArms? ownLayer) =>
        ownLayer != null && ownLayer.Emblems != null && ownLayer.Emblems.Count > 0 ? 0 : 1;

    /// <summary>
    /// What the panel should say when the file's quarters would have drawn
    /// differently.
    /// </summary>
    public static string Note(int renderDescriptions, int drawn) =>
        $"CK3 quarters these arms {renderDescriptions - 1} way(s) and a banner cannot, " +
        "so it is " + (drawn == 0
            ? "drawn as the coat's own field and emblems"
            : "drawn as its first quarter");
}
