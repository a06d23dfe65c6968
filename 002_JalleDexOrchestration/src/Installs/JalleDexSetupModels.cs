using JalleDex.Core.Localization;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.Installs;

/// <summary>A catalogued presentation mod of King's Blade's setup, with the pages where it can be obtained.</summary>
public sealed record JalleDexSetupMod(
    string Id,
    string Name, string Description,
    IReadOnlyList<string> ModuleIds,
    string? WorkshopId,                        // Steam Workshop file id
    string? SteamPage, string WebPage,
    bool Required,                             // part of the baseline setup
    EquipmentEra? Era = null,
    string? MinimumVersion = null,             // older installs remain detectable but incompatible
    IReadOnlyDictionary<Version, string>? GamePages = null, // hosted page by game build
    string? FlavourPack = null)
{
    public string DescriptionInLanguage(string language) => DomainText.For("Setup", language).Literal(Description);

    /// <summary>An armoury that Late Cultures is made from.</summary>
    public bool RequiredForLateCultures => ModuleIds.Any(id => id is "XIIIc Armory" or "Ben's Armory");

    /// <summary>The page catalogued for the detected game build; otherwise the general web page.</summary>
    public string WebPageFor(Version? game) => game is not null && GamePages?.TryGetValue(
        new Version(game.Major, game.Minor, Math.Max(game.Build, 0)), out var page) == true ? page : WebPage;
}

/// <summary>What the player actually has for a catalogue entry, read from their mod root.</summary>
public sealed record JalleDexSetupInstall(
    string Folder,
    string ModuleId,
    string Version,               // e.g. "v1.10.2"
    bool FromWorkshop,
    string? WorkshopItem = null);

/// <summary>One catalogue mod against one player install (null = absent) plus duplicate copies that must be resolved.</summary>
public sealed record JalleDexSetupModStatus(
    JalleDexSetupMod Mod,
    JalleDexSetupInstall? Install,
    IReadOnlyList<JalleDexSetupInstall>? DuplicateInstalls = null)
{
    public bool IsInstalled => Install is not null;
    /// <summary>
    /// A null list counts as no duplicates.
    /// </summary>
    public bool HasDuplicateInstalls => DuplicateInstalls?.Count > 0;

    /// <summary>Installed, and at least the catalogued minimum version when one is set.</summary>
    public bool IsCompatible => Install is not null && (Mod.MinimumVersion is null || AtLeast(Install.Version, Mod.MinimumVersion));

    static bool AtLeast(string installed, string minimum)
    {
        // The prefix check is case-sensitive, so "V1.2.0" or a bare "1.2.0" never passes.
        if (!installed.StartsWith('v')) return false;
        // The installed version needs at least three parts, so "v1.10" (Build -1) is rejected. An
        // unparseable install or minimum counts as incompatible rather than throwing.
        if (!Version.TryParse(installed[1..], out var value) || value.Build < 0 || !Version.TryParse(minimum, out var required)) return false;
        // Parts compare as numbers: "v1.10.2" meets "1.9", though a string compare would say it
        // doesn't. A minimum of "1.10" is met by 1.10.0, because missing parts count as lower.
        return value >= required;
    }
}

/// <summary>One copy of a module in the mods folder.</summary>
public sealed record JalleDexModuleCopy(
    string Folder,
    bool FromWorkshop,
    IReadOnlyList<string> Unused,
    string? Version);

/// <summary>A point-in-time read of the catalogued mods against the player's installs.</summary>
public sealed record JalleDexSetupSnapshot(IReadOnlyList<JalleDexSetupModStatus> Mods)
{
    /// <summary>
    /// Optional mods never block readiness, and an empty catalogue counts as ready.
    /// </summary>
    public bool RequiredReady => Mods.All(mod => !mod.Mod.Required || mod.IsCompatible);
    /// <summary>
    /// Each read builds a new list from the current statuses.
    /// </summary>
    public IReadOnlyList<JalleDexSetupModStatus> MissingRequired =>
        Mods.Where(mod => mod.Mod.Required && !mod.IsCompatible).ToList().AsReadOnly();
}
