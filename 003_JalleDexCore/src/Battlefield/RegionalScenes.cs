using System;
using System.Linq;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

// Japanese duel scenes placed by CK3 location. Each named ground is a scene
// bundle with its own layouts, an optional map-shape requirement and, for
// arenas, a crowd culture.

/// <summary>One named ground: a scene bundle with its duel layouts.</summary>
/// <param name="Needs">A map-shape feature the place must have ("coast",
/// "island", "river"); null when the scene needs none.</param>
public sealed record RegionalEncounter(string Id, string Name, string Kind, string Qualification, IReadOnlyList<EncounterLayout> Layouts, string? Needs = null, string? CrowdCulture = null);

/// <summary>The chooser's verdict: the chosen scene and layout (both null when
/// nothing is chosen), and why.</summary>
public sealed record EncounterChoice(RegionalEncounter? Scene, EncounterLayout? Layout, string Why);

public static class RegionalEncounters
{
    /// <summary>Choose the encounter scene and layout for this fight from those
    /// approved for the place, its features and the era; the pick is deterministic
    /// in the kind and the fight ID, so it survives retry and carries no history.</summary>
    public static EncounterChoice Choose(string kind, string region, bool? inRegion, bool enabled, bool currentBuild, bool loaded, int? year, IReadOnlyCollection<string>? features, IReadOnlyList<RegionalEncounter> scenes, string fightId, bool groupMelee = false, bool allowPendingRuntime = false, bool archery = false, bool joust = false)
    {
        // When several flags are set, the message follows group melee, then archery, then joust.
        EncounterChoice None(string reason)
            => new(null, null, "No ShōgunsBlade " + kind + " layout is chosen: " + reason + "; " + (groupMelee ? "the group melee remains unavailable." : archery ? "the archery range remains unavailable." : joust ? "the jousting track remains unavailable." : "the existing ground chooser continues."));
        // The checks run in order and the first failure gives the reason.
        if (!enabled) return None("the add-on is off or unavailable");
        if (inRegion is null) return None("the CK3 location in " + region + " could not be established");
        if (inRegion == false) return None("the CK3 location is outside " + region);
        if (!loaded) return None("the running game's add-on module was not confirmed loaded");
        if (!currentBuild) return None("the installed add-on was not verified against this build's inputs");
        if (groupMelee && kind != "arena") return None("a group melee requires an arena layout");
        // Together with the check above, these let at most one mode flag through.
        if (archery && (kind != "arena" | groupMelee)) return None("archery requires its own arena layout");
        if (joust && (kind != "arena" | groupMelee | archery)) return None("jousting requires its own arena layout");

        // A null year fails both bounds, and so does a layout missing either bound, leaving the
        // pool empty. Null features count as none, so scenes that need a feature drop out.
        var pool = scenes
            .Where(s => s.Kind == kind
                && (s.Qualification == "qualified" || s.Qualification == "owner_accepted")
                && (kind != "arena" || s.CrowdCulture == "japanese")
                && (s.Needs is null || (features ?? Array.Empty<string>()).Contains(s.Needs, StringComparer.Ordinal)))
            .SelectMany(s => s.Layouts.Where(l =>
                    (joust ? l.Joust && !l.TwoFighters && !l.Archery && !l.GroupMelee
                        : archery ? l.Archery && !l.TwoFighters && !l.GroupMelee && !l.Joust
                        : groupMelee ? l.GroupMelee && !l.TwoFighters && !l.Archery && !l.Joust
                        : l.TwoFighters && !l.Archery && !l.Joust)
                    && ((l.Qualification == "qualified" && l.Era == "reviewed")
                        || (l.Qualification == "owner_accepted" && l.Era == "owner_accepted")
                        || ((groupMelee || archery || joust) && allowPendingRuntime && l.Qualification == "pending_runtime" && l.Era == "unreviewed"))
                    && l.MinYear is not null && l.MaxYear is not null && year >= l.MinYear && year <= l.MaxYear)
                .Select(l => ((Scene: s, Layout: l))))
            .OrderBy(p => p.Scene.Id, StringComparer.Ordinal)
            .ThenBy(p => p.Layout.Id, StringComparer.Ordinal)
            .ToArray();
        if (pool.Length == 0) return None("no installed scene and complete layout is approved for this place and era");
        // The multiply must wrap modulo 2^32 even when the build checks arithmetic overflow.
        unchecked
        {
            // The key is the mode plus the fight ID, hashed with 32-bit FNV-1a, so one fight gets
            // an independent pick per mode and the same pick on every retry.
            var h = 2166136261u; var keyText = (groupMelee ? kind + ":group_melee" : archery ? kind + ":archery" : joust ? kind + ":joust" : kind) + ":" + fightId;
            foreach (var c in keyText) h = (h ^ c) * 16777619u;
            // The index is unsigned, so it is never negative. With 3 entries, a hash of 10 picks
            // index 1. Any change to the pool's contents or sort order moves the pick.
            var pick = pool[h % (uint)pool.Length];
            return new(pick.Scene, pick.Layout,
                "The CK3 location is in " + region + ": " + pick.Scene.Name + " (" + pick.Scene.Id + "), layout " + pick.Layout.Id + " (" + pick.Layout.Qualification + "); this fight retains the same deterministic choice on retry."
                + ((groupMelee || archery || joust) && pick.Layout.Qualification == "pending_runtime" ? " This " + (archery ? "archery" : joust ? "jousting" : "group") + " layout is selected for development preview only; runtime and era qualification remain outstanding." : string.Empty));
        }
    }
}

/// <summary>A province map fit for a place's terrain.</summary>
/// <param name="Needs">"coast"/"island" (map-shape portability).</param>
/// <param name="TowerLanes">The number of tower lanes on a siege map, if any.</param>
public sealed record RegionalMap(string Id, IReadOnlyList<string> Terrains, string? Needs = null,
    bool Siege = false, int? TowerLanes = null)
{
    /// <summary>Local designation used to prevent overlays on distinct styled maps
    /// from inheriting geometry from one another merely because it is adjacent.</summary>
    public string? Family { get; init; }
}

/// <summary>Map-shape features a placement needs, derived from a province's own
/// geometry.</summary>
public static class ProvinceFeatures
{
    public const string Coast = "coast", Island = "island", River = "river";
    /// <summary>A land mass of at most this many provinces is an island.</summary>
    public const int IslandMaxProvinces = 6;
    /// <summary>The dominant river must cover at least this many pixels;
    /// anything thinner is not a river.</summary>
    public const int RiverMinPixels = 10;

    public static IReadOnlyList<string> Of(bool coastal, int landmass, int riverPixels)
    {
        var f = new List<string>();
        if (coastal) f.Add(Coast);
        // A land mass of 0 is never an island. 6 provinces is an island and 7 is not, and a coast
        // can also be an island.
        if (landmass > 0 && landmass <= IslandMaxProvinces) f.Add(Island);
        // 10 pixels makes a river and 9 does not.
        if (riverPixels >= RiverMinPixels) f.Add(River);
        return f;
    }
}

/// <summary>The mapping verdict: the place's scene, why, and its map if any.</summary>
public sealed record RegionalChoice(string SceneId, string Why, RegionalMap? Map = null);
