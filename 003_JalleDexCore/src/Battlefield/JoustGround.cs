/*
 * Decides whether a requested scene may hold a joust, returning a refusal sentence or null when it
 * is allowed. Refusal judges the request alone: it must be on land, and either the one arena with
 * its exact layout and crowd culture, or a listed native arena with no kind, layout or crowd set.
 * SetRefusal runs Refusal first and then checks the built scene's tags and its counted markers and
 * regions.
 */
namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

/// <summary>A joust's lawful venue and the invariant of its authored course: eight named markers on
/// two parallel lanes with two regions that let either horse turn between them.</summary>
public static class JoustGround
{
    public const string JapaneseArenaId = "sb_arena_a";
    public const string JapaneseLayoutId = "sb_layout_arena_a_jousting";
    public const string CapabilityTag = "sb_jousting";
    public const float MinimumTrackLength = 54f;
    /// <summary>
    /// Matched exactly and case-sensitively by Array.IndexOf, and only when the request sets no
    /// kind, layout or crowd culture.
    /// </summary>
    static readonly string[] NativeArenas =
    {
        "arena_battania_a", "arena_empire_a", "arena_vlandia_a", "arena_khuzait_a",
        "arena_aserai_a", "arena_sturgia_a",
    };

    public static string Refusal(RequestScene scene)
    {
        // A null scene is refused rather than throwing, and so is any naval scene, before its kind
        // is looked at.
        if (scene is null || scene.Naval)
            return "a joust requires its named tournament venue on land";
        if (scene.Kind == "arena")
        {
            // Scene id, layout id and crowd culture must all match exactly; the right arena with
            // another layout is still refused.
            return scene.SceneId != JapaneseArenaId || scene.Layout != JapaneseLayoutId
                || scene.CrowdCulture != "japanese"
                ? "Japanese jousting requires ShōgunsBlade arena A's complete mounted layout and Japanese crowd"
                : null;
        }
        // Any other non-null kind falls through to here and is refused, because this branch needs
        // kind to be null.
        return scene.Kind is null && scene.Layout is null && scene.CrowdCulture is null
            && scene.SceneId is not null && Array.IndexOf(NativeArenas, scene.SceneId) >= 0
            ? null : "this venue has no supported mounted joust track";
    }

    public static string SetRefusal(RequestScene scene, IReadOnlyCollection<string> tags,
        int markers, int laneRegions, int exitRegions)
    {
        var general = Refusal(scene);
        if (general is not null) return general;
        // The counts are exact: seven or nine markers, or a single lane region, refuse just as a
        // missing tag does.
        if (!tags.Contains("arena_set") || !tags.Contains("tournament_jousting")
            || markers != 8 || laneRegions != 2 || exitRegions != 2)
        {
            return "a complete joust track needs eight distinct route markers, two lanes and two turn regions";
        }
        // Only the arena kind needs the layout and capability tags; native venues pass once the
        // track checks hold.
        return scene.Kind == "arena" && (!tags.Contains(JapaneseLayoutId) || !tags.Contains(CapabilityTag))
            ? "the selected Japanese layout has no built mounted-joust capability" : null;
    }
}
