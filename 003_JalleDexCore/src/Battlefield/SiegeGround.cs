using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The shape of a siege ground, and the refusal of a request that has not named one.
/// </summary>
public static class SiegeGround
{
    /// <summary>The lowest upgrade level the game itself authors any siege scene at.</summary>
    public const int MinimumUpgradeLevel = 1;

    /// <summary>The highest upgrade level the game itself authors any siege scene at.</summary>
    public const int MaximumUpgradeLevel = 3;

    /// <summary>How many walls an assault may breach on a stock siege scene.</summary>
    public const int BreachableWalls = 2;

    /// <summary>
    /// What is wrong with a request for a siege, or null where it is fine. A siege that names no scene
    /// at all is refused rather than given whatever ground happens to be loaded.
    /// </summary>
    public static string? Refusal(RequestScene? scene)
    {
        // A blank or whitespace-only scene id counts as no scene, so it is refused here rather
        // than left to run on whatever ground is already loaded.
        if (scene is null || string.IsNullOrWhiteSpace(scene.SceneId)) return "a siege needs a scene named in the request, and this one names none";
        if (scene.SceneUpgradeLevel is null) return "a siege needs the holding's level (scene.sceneUpgradeLevel, 1 to 3) and the request does not say";
        // This runs only once a level is known to be present, so a level of 0 or 4 is refused
        // instead of being quietly clamped by SceneLevels.
        if (scene.SceneUpgradeLevel < MinimumUpgradeLevel || scene.SceneUpgradeLevel > MaximumUpgradeLevel)
            return $"scene.sceneUpgradeLevel is {scene.SceneUpgradeLevel}; the game ships levels " +
                $"{MinimumUpgradeLevel} to {MaximumUpgradeLevel}, and 0 would silently mean {MaximumUpgradeLevel}";
        // A missing breachedWalls is allowed. Only a value that is given and falls outside 0 to
        // BreachableWalls is refused.
        if (scene.BreachedWalls is { } breached && (breached < 0 || breached > BreachableWalls))
            return $"scene.breachedWalls is {breached}; every stock siege scene has {BreachableWalls} breachable walls";
        return null;
    }

    /// <summary>
    /// The scene level a fortification level is presented at: 1 below 4, 2 from 4, 3 from 11.
    /// </summary>
    public static int UpgradeLevelFor(int fortLevel) =>
        fortLevel >= 11 ? 3 : fortLevel >= 4 ? 2 : 1;

    /// <summary>
    /// The scene folder the request's level points at, with the level held to the levels the game ships.
    /// </summary>
    public static string SceneLevels(int upgradeLevel)
    {
        // The level is clamped, so SceneLevels works even when called without Refusal: 0 gives
        // "level_1 siege" and 7 gives "level_3 siege".
        var level = upgradeLevel < MinimumUpgradeLevel ? MinimumUpgradeLevel
            : upgradeLevel > MaximumUpgradeLevel ? MaximumUpgradeLevel
            : upgradeLevel;
        return $"level_{level} siege";
    }

    /// <summary>
    /// The hit points for each of the breachable walls, given how many of them are already open:
    /// a breached wall has 0, a standing one 1.
    /// </summary>
    public static float[] WallHitPoints(int? breachedWalls)
    {
        // A missing count means no walls are breached. With 1 breached this returns {0, 1}. A
        // negative count leaves every wall standing, and more than 2 breaches every wall; neither
        // throws.
        var breached = breachedWalls ?? 0;
        var points = new float[BreachableWalls];
        for (var i = 0; i < points.Length; i++) points[i] = i < breached ? 0f : 1f;
        return points;
    }
}
