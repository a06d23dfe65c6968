using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;
using JalleDex.Orchestration.CultureFlavour;

namespace JalleDex.Orchestration;

/// <summary>Where a tournament is fought, and the line that says why.</summary>
/// <param name="SceneId">The arena scene, or null to fight on the open field.</param>
/// <param name="Name">The arena's name, as a player reads it.</param>
/// <param name="Why">The line that says how the culture was read and which arena it picked.</param>
/// <param name="Authored">An add-on's own scene request for the bout, when one was chosen.</param>
public record TournamentArena(string? SceneId, string? Name, string Why, RequestScene? Authored = null);

/// <summary>
/// The bout's ground: an add-on's arena when one is chosen, else an extra
/// scene for the venue, else the arena of the culture the venue's CK3 history
/// names, read through the troop mapping - or one of the arena variants that
/// share that culture's ring.
/// </summary>
public static class TournamentGround
{
    /// <summary>The culture's own arena scene.</summary>
    public static string ArenaOf(string bannerlordCulture)
        => "arena_" + bannerlordCulture + "_a";

    /// <summary>What the ground is called, as a player reads it.</summary>
    public static string NameOf(string bannerlordCulture) => bannerlordCulture switch
    {
        "battania" => "the Battanian arena",
        "sturgia" => "the Sturgian arena",
        "vlandia" => "the Vlandian arena",
        "empire" => "the Imperial arena",
        "aserai" => "the Aserai arena",
        "khuzait" => "the Khuzait arena",
        _ => $"the {bannerlordCulture} arena",
    };

    /// <summary>
    /// A venue's culture and its own arena; whether an installed module holds
    /// the arena is the caller's to answer, through <paramref name="moduleOfScene"/>.
    /// </summary>
    public static TournamentArena Choose(int? venue, int? year, Ck3Titles titles,
        Ck3ProvinceHistory history, Ck3Names cultureNames, Ck3CultureHeritage cultures,
        TroopMapping mapping, Func<string, string?> moduleOfScene,
        IReadOnlyCollection<string>? loadedModules,
        ExtraSceneCatalogue? extraScenes = null,
        Ck3Regions? regions = null, string? terrain = null, string? battleId = null,
        IReadOnlyCollection<string>? features = null,
        EncounterChoice? shogunsBlade = null,
        FlavourMaps? maps = null)
    {
        // Only these two are required. Every other source may be null, and each stage then falls
        // through to the next.
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(moduleOfScene);

        // An add-on's choice wins only when it is an arena and yields a request; anything else
        // falls through to the extra scenes.
        if (shogunsBlade?.Scene is { Kind: "arena" } encounter &&
            AddOnEncounters.Request(shogunsBlade) is { } authored)
            return new TournamentArena(encounter.Id, encounter.Name, shogunsBlade.Why, authored);

        if (extraScenes?.ChooseArena(
                venue, terrain, regions, titles, moduleOfScene,
                loadedModules, battleId ?? $"tournament:{venue}", features) is { } sampled &&
            sampled.Scene is { } sampledScene)
        {
            return new TournamentArena(sampledScene.Id, sampledScene.Name, sampled.Why);
        }

        var (culture, cultureReason, heldCulture, heritage) = CultureOfVenue(
            venue, year, titles, history, cultureNames, cultures, mapping);

        // A county converted in play still holds the culture its history says, and
        // the arena reads that - so that is the line that names it.
        var id = ArenaOf(culture!);
        // A null module means the scene is nowhere installed, so SceneId stays null and the bout
        // is fought on the open field.
        var module = moduleOfScene(id);
        if (module is null)
            return new TournamentArena(null, null,
                $"{cultureReason}; but no installed module holds {id}, so the bout is fought on the open field. " +
                "A county converted in play still reads as its history's culture.");
        // A null or empty list means the loaded modules are unknown, so being installed is enough.
        if (loadedModules is { Count: > 0 } && !loadedModules.Contains(module, StringComparer.OrdinalIgnoreCase))
            return new TournamentArena(null, null,
                $"{cultureReason}; but {id} is in {module}, which the running Bannerlord did not load, so the bout is " +
                "fought on the open field. A county converted in play still reads as its history's culture.");
        var arenas = maps?.Arenas(heldCulture, heritage, venue, regions, titles) ?? [];
        if (arenas.Count > 0)
        {
            // Taking count + 1 keeps the culture's own arena in the draw. A share of 0 keeps it,
            // and 1 to n picks a variant. With 2 variants, each venue lands on one of 3 arenas.
            var share = Share(venue, arenas.Count + 1);
            if (share > 0)
            {
                var variant = arenas[share - 1];
                return new TournamentArena(variant.Id, variant.Name,
                    $"{cultureReason}: {variant.Id}, one of Burning Empires' {arenas.Count} that share the venue's ring with {id}. " +
                    "A county converted in play still reads as its history's culture.");
            }
        }

        return new TournamentArena(id, NameOf(culture!),
            $"{cultureReason}: {id} ({module}" +
            (loadedModules is { Count: > 0 } ? ", loaded" : ", installed; whether it is loaded was not said") +
            (arenas.Count > 0 ? $", of which {arenas.Count} more are Burning Empires'" : string.Empty) +
            "). A county converted in play still reads as its history's culture.");
    }

    /// <summary>Which of <paramref name="count"/> arenas a venue is fought in: the
    /// same venue picks the same one, run to run. FNV over the venue, not
    /// string.GetHashCode, which is randomised per process.</summary>
    static int Share(int? venue, int count)
    {
        // These are the 32-bit FNV offset basis and prime. The uint product wraps, and each UTF-16
        // char is mixed in whole.
        uint hash = 2166136261;
        foreach (var c in FormattableString.Invariant($"arena:{venue}"))
        { hash = (hash ^ c) * 16777619; }

        // count is at least 2 here, so the result runs from 0 to count - 1.
        return (int)(hash % (uint)count);
    }

    static (string? Culture, string Reason, string? HeldCulture, string? Heritage) CultureOfVenue(
        int? venue, int? year, Ck3Titles? titles, Ck3ProvinceHistory? history,
        Ck3Names? cultureNames, Ck3CultureHeritage? cultures, TroopMapping mapping)
    {
        string Default(string why) => why + ", so the default culture's ring (" + mapping.DefaultCulture + ")";

        if (venue is not { } province)
            return (mapping.DefaultCulture, Default("the bout's event names no venue"), null, null);

        var place = titles?.PlaceOfProvince(province) is { } p ? $"{p} (province {province})" : $"province {province}";
        if (titles is null || history is null)
            return (mapping.DefaultCulture, Default($"the venue is {place}, and CK3's " +
                $"{(titles is null ? "titles" : "province history")} would not read"), null, null);

        var county = titles.CountyOf(province);
        // The culture can come from another province of the same county, and endowed.Province then
        // says which one.
        var endowed = history.CountyCultureOf(province, titles.CountyProvincesOf(province), year);
        if (endowed is null)
            return (mapping.DefaultCulture, Default($"the venue is {place}" +
                (county is null ? ", in no county CK3's titles place" : $", in {county}") +
                ", and CK3's history gives it no culture"), null, null);

        var display = cultureNames?.Display(endowed.Culture);
        var heritage = cultures?.HeritageOf(endowed.Culture);
        var mapped = mapping.TryResolveCulture(display, heritage, out var team);

        var theirs = endowed.Province != province
            ? $"{county}'s history, on province {endowed.Province}"
            : "its own history";
        var since = endowed.Since is { } date ? $" since {date}" : string.Empty;
        // Only the text names 867. The lookup above was given the null year itself.
        var recorded = year is { } y ? $", as of {y}" : ", as of 867 (the campaign year did not read)";
        var chain = $"{theirs}{since}{recorded}";

        // This is checked before the mapping result, so a culture listed here goes to its host
        // ring even when the mapping names a team. For example, norse_gael fights in
        // arena_battania_a.
        if (HeldInAnotherRing.TryGetValue(endowed.Culture, out var held))
            return (held, $"the venue is {place}, {endowed.Culture} by {chain} - {display ?? endowed.Culture}" +
                    (heritage is null ? string.Empty : ", " + heritage) +
                    (mapped ? $" - who fight as {team}, but {NameOf(team!)} has no archery range" : null) +
                    " - so " + held,
                endowed.Culture, heritage);

        // The culture and heritage are still returned, so the variant arenas can match on a
        // culture the mapping lacks.
        if (!mapped)
            return (team!, Default($"the venue is {place}, {endowed.Culture} by {chain}, which the troop mapping does not name"), endowed.Culture, heritage);

        return (team, $"the venue is {place}, {endowed.Culture} by {chain} - {display ?? endowed.Culture}" +
                (heritage is null ? string.Empty : ", " + heritage) +
                " - so " + team, endowed.Culture, heritage);
    }

    /// <summary>
    /// The cultures that stand in another culture's ring, and the ring they
    /// stand in.
    /// </summary>
    public static IReadOnlyDictionary<string, string> HeldInAnotherRing { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["norse_gael"] = "battania",
        };
}
