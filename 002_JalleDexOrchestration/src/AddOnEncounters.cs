/*
 * Chooses a ShōgunsBlade add-on scene and layout for arena events (general, melee preview, archery
 * and joust), and words the refusals for Japanese venues. Every public chooser calls ChooseCore
 * with its own flag set. ChooseCore stops early when Shokuho is loaded. Otherwise it hands
 * RegionalEncounters.Choose either an empty list or the add-on catalogue, filtered to scenes owned
 * by the ShogunsBlade module, and appends load and build problems to the reason. The refusal
 * helpers use Request to turn a choice into a typed scene request, and the catalogue and build
 * stamp are read again on each call.
 */
using System.Xml;
using System.Text.Json;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Contract;
using JalleDex.Ck3;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Orchestration;

public static class AddOnEncounters
{
    /// <summary>
    /// Passes the caller's kind through with the melee, pending-runtime and archery flags all
    /// false, and joust left at its default of false.
    /// </summary>
    public static EncounterChoice Choose(
        string kind, string bannerlord, IReadOnlyList<string>? addOns,
        IReadOnlyCollection<string>? loadedModules,
        int? province, int? year, Ck3Regions? regions, Ck3Titles? titles,
        IReadOnlyCollection<string>? features, string? fightId) =>
        ChooseCore(kind, bannerlord, addOns, loadedModules, province, year, regions, titles, features, fightId, false, false, false);

    /// <summary>Chooses an arena ground for the large group melee preview.</summary>
    public static EncounterChoice ChooseMeleePreview(
        string bannerlord, IReadOnlyList<string>? addOns,
        IReadOnlyCollection<string>? loadedModules,
        int? province, int? year, Ck3Regions? regions, Ck3Titles? titles,
        IReadOnlyCollection<string>? features, string? fightId) =>
        ChooseCore("arena", bannerlord, addOns, loadedModules, province, year,
            regions, titles, features, fightId, true, true, false);

    /// <summary>Chooses an arena ground for an archery contest.</summary>
    public static EncounterChoice ChooseArchery(
        string bannerlord, IReadOnlyList<string>? addOns,
        IReadOnlyCollection<string>? loadedModules,
        int? province, int? year, Ck3Regions? regions, Ck3Titles? titles,
        IReadOnlyCollection<string>? features, string? fightId) =>
        ChooseCore("arena", bannerlord, addOns, loadedModules, province, year,
            regions, titles, features, fightId, false, true, true);

    public static string? ArcheryRefusal(EncounterChoice choice, bool? japaneseVenue)
    {
        // Only a known Japanese venue refuses; null (cannot be told) and false both return null.
        if (japaneseVenue != true) return null;
        // With no scene chosen, the refusal repeats the chooser's reason; otherwise the archery
        // ground judges the typed request.
        return choice.Scene is null
            ? "The Japanese tournament needs ShōgunsBlade's explicit archery range. " + choice.Why
            : ArcheryGround.Refusal(Request(choice));
    }

    /// <summary>
    /// Uses the same flags as ChooseArchery except that archery is false and joust is true.
    /// </summary>
    public static EncounterChoice ChooseJoust(
        string bannerlord, IReadOnlyList<string>? addOns,
        IReadOnlyCollection<string>? loadedModules,
        int? province, int? year, Ck3Regions? regions, Ck3Titles? titles,
        IReadOnlyCollection<string>? features, string? fightId) =>
        ChooseCore("arena", bannerlord, addOns, loadedModules, province, year,
            regions, titles, features, fightId, false, true, false, true);

    /// <summary>
    /// Mirrors ArcheryRefusal for the jousting track.
    /// </summary>
    public static string? JoustRefusal(EncounterChoice choice, bool? japaneseVenue)
    {
        if (japaneseVenue != true) return null;
        return choice.Scene is null
            ? "The Japanese tournament needs ShōgunsBlade's explicit jousting track. " + choice.Why
            : JoustGround.Refusal(Request(choice));
    }

    /// <summary>Whether the province, with its de jure title, lies inside the
    /// world_asia_japan region; null when that cannot be told.</summary>
    public static bool? IsJapaneseVenue(int? province, Ck3Regions? regions, Ck3Titles? titles)
    {
        // The pattern `is not > 0` rejects a null, zero or negative province. A region set that
        // does not know world_asia_japan, or missing titles, also leaves the answer unknown.
        if (province is not > 0 || regions?.Knows("world_asia_japan") != true || titles is null)
            return null;
        // The de jure title is passed so that Contains can place the province through its title as
        // well as directly.
        return regions.Contains("world_asia_japan", province.Value,
            titles.DeJureOfProvince(province.Value));
    }

    /// <summary>Explains why a Japanese venue cannot stage the large melee preview.</summary>
    public static string? MeleePreviewRefusal(
        EncounterChoice choice, bool? japaneseVenue, IReadOnlyList<string>? addOns) =>
        japaneseVenue == true && addOns?.Contains("ShogunsBlade", StringComparer.OrdinalIgnoreCase) == true
            ? choice.Scene is null
                ? "The Japanese tournament needs ShōgunsBlade's large melee arena. " + choice.Why
                : MeleeArenaLayout.Refusal(Request(choice))
            : null;

    /// <summary>
    /// The add-on must be enabled in addOns and also loaded as a module before its own scenes are
    /// offered.
    /// </summary>
    private static EncounterChoice ChooseCore(
        string kind, string bannerlord, IReadOnlyList<string>? addOns,
        IReadOnlyCollection<string>? loadedModules,
        int? province, int? year, Ck3Regions? regions, Ck3Titles? titles,
        IReadOnlyCollection<string>? features, string? fightId,
        bool groupMelee, bool allowPendingRuntime, bool archery, bool joust = false)
    {
        // A null addOns list counts as not enabled; the match ignores case.
        bool enabled = addOns?.Contains("ShogunsBlade", StringComparer.OrdinalIgnoreCase) == true;
        // While Shokuho itself is loaded, no add-on layout is chosen.
        if (enabled && loadedModules?.Contains("Shokuho", StringComparer.OrdinalIgnoreCase) == true)
            return new(null, null, "No ShōgunsBlade encounter layout is chosen while Shokuho itself is loaded; "
                + (archery ? "the archery range remains unavailable."
                : joust ? "the jousting track remains unavailable."
                : "the existing ground chooser continues."));

        // Computed before the gate because both branches pass it on.
        bool? japaneseVenue = IsJapaneseVenue(province, regions, titles);
        bool ordinaryShogunsLoaded = loadedModules?.Contains(
            "ShogunsBlade", StringComparer.OrdinalIgnoreCase) == true;
        // If the add-on is disabled, the venue is not known to be Japanese, or the module is not
        // loaded, the chooser receives no scenes and built=false. For example, addOns lists
        // ShogunsBlade but loadedModules lacks it, so the list is empty.
        if (!enabled || japaneseVenue != true || !ordinaryShogunsLoaded)
            return RegionalEncounters.Choose(kind, "world_asia_japan", japaneseVenue,
                enabled, false, ordinaryShogunsLoaded, year, features,
                Array.Empty<RegionalEncounter>(), fightId, groupMelee,
                allowPendingRuntime, archery, joust);

        // loadProblem is added to the final reason even when a catalogue loads.
        var catalogue = AddOnScenes.Load(bannerlord, "ShogunsBlade", out string loadProblem);
        bool built = CurrentBuild(bannerlord, out string buildProblem);
        // A missing catalogue, or one for another region, gives an empty list.
        IReadOnlyList<RegionalEncounter> all = (catalogue?.Region == "world_asia_japan"
            ? catalogue.Encounters : null) ?? Array.Empty<RegionalEncounter>();
        // Keeps only scenes whose module resolves to ShogunsBlade; scenes from other modules are
        // dropped.
        all = all.Where(s => string.Equals(BannerlordScenes.ModuleOfScene(bannerlord, s.Id),
            "ShogunsBlade", StringComparison.OrdinalIgnoreCase)).ToArray();
        var chosen = RegionalEncounters.Choose(kind, "world_asia_japan", japaneseVenue,
            enabled, built, ordinaryShogunsLoaded, year, features, all, fightId,
            groupMelee, allowPendingRuntime, archery, joust);
        // Empty parts are skipped before joining. For example, a reason "A", an empty loadProblem
        // and the rebuild message give "A Rebuild ShōgunsBlade…".
        return chosen with { Why = string.Join(" ", new[] { chosen.Why, loadProblem, buildProblem }.Where(s => s.Length > 0)) };
    }

    /// <summary>Typed scene request for the chosen encounter and layout; null
    /// when either is missing.</summary>
    public static RequestScene? Request(EncounterChoice choice)
    {
        // A scene without a layout, or a layout without a scene, yields no request.
        if (choice.Scene is not { } scene || choice.Layout is not { } layout) return null;
        // Crowd culture is sent only for arena scenes and is null for other kinds.
        return new(null, scene.Id, null, null, false, null, null, null, null,
            scene.Kind, layout.Id, scene.Kind == "arena" ? scene.CrowdCulture : null);
    }

    /// <summary>
    /// Compares the installed build with a stamp taken from the shipped inputs.
    /// </summary>
    private static bool CurrentBuild(string bannerlord, out string problem)
    {
        try
        {
            // The inputs are read from the application's base directory.
            var inputs = ShogunsBladeBuildInputs.Shipped(AppContext.BaseDirectory, string.Empty, string.Empty);
            var state = ShogunsBladeInstall.Check(bannerlord, ShogunsBladeInstall.Stamp(inputs));
            bool ready = state == ShogunsBladeBuilt.Yes;
            problem = ready ? string.Empty : "Rebuild ShōgunsBlade on its Prologue before using its new layouts.";
            return ready;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ShogunsBladeBuildException or
            XmlException or JsonException)
        {
            // Only the listed exception types become a false result with this message; any other
            // exception propagates to the caller.
            problem = "The current ShōgunsBlade build inputs could not be verified (" + ex.Message + ").";
            return false;
        }
    }
}
