/*
 * Describes the requested scene as an immutable record. Terrain and SceneId are required, Naval
 * defaults to false, and all other options default to null.
 */
using System.Collections.Generic;

namespace JalleDex.Core.Contract
{
    /// <summary>
    /// Record equality compares DefenderMachines with the list's own Equals, which for ordinary
    /// lists means by reference, so two requests holding equal but separate lists are unequal.
    /// </summary>
    public sealed record RequestScene(
        string Terrain,
        string SceneId,
        string Season = null,
        float? TimeOfDay = null,
        bool Naval = false,
        int? SceneUpgradeLevel = null,
        int? BreachedWalls = null,
        int? TowerLanes = null,
        string KeepSceneId = null,
        string Kind = null,
        string Layout = null,
        string CrowdCulture = null,
        float? Rain = null,
        float? Snow = null,
        string Atmosphere = null,
        bool? RandomTimeOfDay = null,
        IReadOnlyList<string> DefenderMachines = null,
        string Shogun2Ground = null)
    {
    }
}
