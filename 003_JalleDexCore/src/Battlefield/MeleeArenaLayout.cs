/*
 * Decides whether a requested scene may host a group melee, returning a refusal message, or null
 * when allowed. SetRefusal runs the scene-only Refusal first, then checks the fight set's tags and
 * its count of separate fight places, and is stricter for the one authored arena.
 */
using JalleDex.Core.Contract;
using System.Linq;
namespace JalleDex.Core.Battlefield {
    /// <summary>
    /// ShōgunsBlade arena B's authored group-melee capability.
    /// </summary>
    public static class MeleeArenaLayout {
        public const string ArenaId = "sb_arena_b", LayoutId = "sb_layout_arena_b_large", CapabilityTag = "sb_group_melee";
        /// <summary>
        /// A scene of kind "arena" passes only with this exact id, layout and crowd culture, while
        /// an arena of any other kind passes only if it claims neither this id nor any layout.
        /// </summary>
        public static string Refusal(RequestScene scene) => scene is null || scene.Naval || DuelGround.IsArena(scene.SceneId, scene.Kind) is false
            ? "a group melee requires a named tournament arena" : scene.Kind is "arena"
                ? scene.SceneId is ArenaId && scene.Layout is LayoutId && scene.CrowdCulture is "japanese"
                    ? null
                    : "an authored group melee requires ShōgunsBlade arena B's explicit large layout and Japanese crowd profile"
                : scene.SceneId is ArenaId || scene.Layout is not null
                    ? "the authored group melee arena requires its complete arena metadata"
                    : null;
        public static string SetRefusal(RequestScene scene, System.Collections.Generic.IReadOnlyCollection<string> tags, int distinctFightPlaces) {
            var arena = Refusal(scene);
            if (arena is not null) return arena;
            // Three tagged places pass this check, but this arena fails below because it needs
            // four.
            if (tags.Contains("tournament_fight") is false || distinctFightPlaces < 2) return "the group arena has no complete tournament fight set with separate places";
            if (scene!.SceneId is ArenaId && (tags.Contains(LayoutId) is false || tags.Contains(CapabilityTag) is false || tags.Contains("large") is false
                || tags.Contains("small") || tags.Contains("medium") || distinctFightPlaces < 4))
                return "ShōgunsBlade arena B's group melee requires the built large set with its explicit group capability";
            return null;
        }
    }
    /// <summary>One agent's authoritative structured group-melee knockout.</summary>
    public sealed record MeleeKnockout(string HeroId, string? ByHeroId = null, double? MissionTime = null);
}
