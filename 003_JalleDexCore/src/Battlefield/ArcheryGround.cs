using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Native field ranges and the authored ShōgunsBlade arena's bow bases.
/// A native range remains native; the Japanese arena contributes the same
/// ordinary tournament-archery source geometry inside its own boundary.
/// </summary>
public static class ArcheryGround
{
    public const string JapaneseArenaId = "sb_arena_a";
    public const string JapaneseLayoutId = "sb_layout_arena_a_archery";
    public const string JapaneseCapabilityTag = "sb_archery";

    /// <summary>
    /// Returns the requested range when it is a known native range and the
    /// host reports it available. Returns null when the host cannot prove a range.
    /// </summary>
    public static string Choose(string preferred, Func<string, bool> available)
    {
        if (available == null) throw new ArgumentNullException(nameof(available));
        // Only ids in the native list reach the host callback; an unknown or unavailable id yields
        // null rather than a fallback range.
        if (preferred == null || Array.IndexOf(Arenas, preferred) < 0
            || !available(preferred)) return null;
        return preferred;
    }

    /// <summary>
    /// Returns null when the scene may host archery, otherwise the refusal text; a null or naval
    /// scene is always refused.
    /// </summary>
    public static string Refusal(RequestScene scene)
    {
        if (scene == null || scene.Naval)
            return "archery requires a named tournament range";
        if (scene.Kind == "arena")
        {
            // Every arena field must match exactly and case-sensitively, so any mismatch refuses
            // even the correct scene id.
            if (scene.SceneId != JapaneseArenaId
                || scene.Layout != JapaneseLayoutId
                || scene.CrowdCulture != "japanese")
                return "Japanese archery requires ShōgunsBlade arena A's scored archery layout and Japanese crowd profile";
            return null;
        }
        // A native range must carry no authored metadata at all: a kind, layout or crowd culture
        // set beside a native id is refused.
        if (scene.Kind == null && scene.Layout == null
            && scene.CrowdCulture == null
            && scene.SceneId != null && Array.IndexOf(Arenas, scene.SceneId) >= 0)
            return null;
        return "archery requires a supported Native range or complete authored Japanese range metadata";
    }

    /// <summary>
    /// Check the scene-instance evidence before a tournament agent exists.
    /// Native range roots need only the range tags, while the Japanese range
    /// also needs its layout and capability tags; neither path may accept
    /// partial archery evidence.
    /// </summary>
    public static string SetRefusal(RequestScene scene,
        IReadOnlyCollection<string> tags, int roots, int spawns, int destructibles)
    {
        string refusal = Refusal(scene);
        // Scene checks run first, so scene is known to be non-null before its kind is read below.
        if (refusal != null) return refusal;
        if (!tags.Contains("arena_set") || !tags.Contains("tournament_archery"))
            return "the selected archery layout has no scored tournament range root";
        if (scene.Kind == "arena")
        {
            // The Japanese arena needs its layout and capability tags on top of the shared range
            // tags.
            if (!tags.Contains(JapaneseLayoutId)
                || !tags.Contains(JapaneseCapabilityTag))
                return "ShōgunsBlade's selected layout has no built scored archery capability";
        }
        return SetRefusal(roots, spawns, destructibles);
    }

    /// <summary>
    /// Counts must match exactly; thirteen targets matches the 1 + 10 + 2 bands.
    /// </summary>
    public static string SetRefusal(int roots, int spawns, int destructibles) =>
        roots == 1 && spawns == 4 && destructibles == 13
            ? null
            : "the archery range requires one tournament_archery set, four sp_arena places and thirteen distinct destructible targets";

    private static readonly string[] Arenas =
    {
        "arena_battania_a",
        "arena_empire_a",
        "arena_vlandia_a",
        "arena_khuzait_a",
        "arena_aserai_a"
    };
}

/// <summary>
/// Ordinary target bands: one close target, ten middle targets and two far
/// targets, thirteen distinct indices in all.
/// </summary>
public sealed record ArcheryRangeBands(
    IReadOnlyList<int> Close,
    IReadOnlyList<int> Middle,
    IReadOnlyList<int> Far)
{
    /// <summary>
    /// Target 0 is close, 1 through 10 are middle, and 11 and 12 are far.
    /// </summary>
    public static ArcheryRangeBands Mixed { get; } = new(
        Array.AsReadOnly(new[] { 0 }),
        Array.AsReadOnly(Enumerable.Range(1, 10).ToArray()),
        Array.AsReadOnly(new[] { 11, 12 }));

    /// <summary>
    /// A model is incomplete if a band has the wrong size, if an index
    /// repeats, or if an index lies outside the target count.
    /// </summary>
    public bool IsComplete(int targetCount = 13)
    {
        // Only a thirteen-target layout is accepted, whatever the argument.
        if (targetCount != 13 || Close == null
            || Middle == null || Far == null || Close.Count != 1
            || Middle.Count != 10 || Far.Count != 2) return false;
        int[] all = Close.Concat(Middle).Concat(Far).ToArray();
        // Thirteen distinct indices all within 0..12 means each target sits in exactly one band.
        return all.Length == targetCount
            && all.Distinct().Count() == targetCount
            && all.All(i => i >= 0 && i < targetCount);
    }
}

/// <summary>Small map position/bounds. Z remains the caller's to supply.</summary>
public readonly struct ArcheryRangePoint
{
    public ArcheryRangePoint(float x, float y)
    {
        X = x;
        Y = y;
    }

    public float X { get; }
    public float Y { get; }
}

public readonly struct ArcheryRangeBounds
{
    public ArcheryRangeBounds(float minX, float minY, float maxX, float maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    public float MinX { get; }
    public float MinY { get; }
    public float MaxX { get; }
    public float MaxY { get; }
}

/// <summary>
/// Shooter and waiting-line placements together with the target positions
/// and range measures. This record stays independent of the game load.
/// </summary>
public sealed record ArcheryRangePlan(
    ArcheryRangePoint Shooter,
    ArcheryRangePoint Waiting,
    ArcheryRangePoint FenceShift,
    IReadOnlyList<ArcheryRangePoint> Targets,
    int ShootOffRound,
    float ExtraBack,
    bool RearLimitReached,
    float NearestTargetRange,
    float MinimumTargetSpacing,
    ArcheryRangeBands Bands = null);
