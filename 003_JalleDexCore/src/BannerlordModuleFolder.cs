namespace JalleDex.Core;

/// <summary>
/// Module ids and folder names, with the names shown in mod lists. The Is… checks ignore case, but
/// DisplayName mostly compares exactly.
/// </summary>
public static class BannerlordModuleFolder
{
    /// <summary>
    /// This one is also listed in All below.
    /// </summary>
    public const string JalleDex = "JalleDex";
    /// <summary>
    /// The id keeps the plain "o". Only the display name carries the macron.
    /// </summary>
    public const string ShogunsBlade = "ShogunsBlade";
    /// <summary>The name of the module as shown in every mod list. The module
    /// id is <see cref="ShogunsBlade"/>.</summary>
    public const string ShogunsBladeDisplayName = "ShōgunsBlade";
    /// <summary>
    /// Used as both folder and module id.
    /// </summary>
    public const string ShogunateEdition = "ShogunsBladeShogunate";
    /// <summary>The name of the module as shown in every mod list. The folder
    /// and module id are <see cref="ShogunateEdition"/>.</summary>
    public const string ShogunateEditionDisplayName = "ShōgunsBlade: Shogunate Edition";

    /// <summary>
    /// The prefix of every module id the Shogunate Edition claims.
    /// </summary>
    public const string ShogunateEditionIdPrefix = "sbse_";

    /// <summary>
    /// Folder and id stay as they are; only the name shown changes.
    /// </summary>
    public const string KingsArms = "KingsArms";
    /// <summary>The name of the module as shown in every mod list. The module
    /// id remains <see cref="KingsArms"/>.</summary>
    public const string KingsArmsDisplayName = "Royal weapons";
    public const string LateCultures = "JalleDexLateCultures";
    /// <summary>The name of the module as shown in every mod list.
    /// The module id remains <see cref="LateCultures"/>.</summary>
    public const string LateCulturesDisplayName = "Late culture packs";
    /// <summary>
    /// These and WarElephants make up CultureFlavourAddOns.
    /// </summary>
    public const string CultureFlavourEoe = "JalleDexFlavourEOE";
    public const string CultureFlavourSwadian = "JalleDexFlavourSwadian";
    public const string CultureFlavourBurningEmpires = "JalleDexFlavourBurningEmpires";
    /// <summary>The war elephants flavour.</summary>
    public const string WarElephants = "JalleDexWarElephants";
    /// <summary>The Burning Empires module itself.</summary>
    public const string BurningEmpires = "BurningEmpires";
    /// <summary>The Burning Empires Elephants add-on.</summary>
    public const string BurningEmpiresElephants = "BurningEmpires_Elephants";

    /// <summary>RBM's culture packs, which only re-value other modules.</summary>
    public const string RbmCulturePacks = "JalleDexRBM";
    /// <summary>The name of the module as shown in every mod list.
    /// The module id remains <see cref="RbmCulturePacks"/>.</summary>
    public const string RbmCulturePacksDisplayName = "RBM culture packs";

    /// <summary>
    /// Source folders the late-cultures pack needs.
    /// </summary>
    public static readonly string[] LateCultureSources = { "XIIIc Armory", "Ben's Armory" };

    /// <summary>
    /// Every culture flavour add-on.
    /// </summary>
    public static readonly string[] CultureFlavourAddOns =
    {
        CultureFlavourEoe,
        CultureFlavourSwadian,
        CultureFlavourBurningEmpires,
        WarElephants,
    };

    /// <summary>
    /// The order within each array is file priority, highest first, as FlavourDonors returns them.
    /// </summary>
    private static readonly string[] CultureFlavourEoeSources = { "EOE_Armoury", "EOE_Weaponry" };
    private static readonly string[] CultureFlavourSwadianSources = { "swadian armoury" };
    private static readonly string[] CultureFlavourBurningEmpiresSources = { "BurningEmpires" };
    private static readonly string[] WarElephantsSources = { "BurningEmpires_Elephants" };

    /// <summary>
    /// True for the third-party Burning Empires modules themselves, not for the flavours built on
    /// them.
    /// </summary>
    public static bool IsBurningEmpiresSource(string id) => Same(id, BurningEmpires) || Same(id, BurningEmpiresElephants);

    /// <summary>
    /// The two flavours whose donors are the Burning Empires modules.
    /// </summary>
    public static bool IsBurningEmpiresFlavour(string id) => Same(id, CultureFlavourBurningEmpires) || Same(id, WarElephants);

    /// <summary>
    /// Covers all four flavours, WarElephants included.
    /// </summary>
    public static bool IsCultureFlavour(string id) => Array.Exists(CultureFlavourAddOns, module => Same(id, module));

    /// <summary>The third-party folders each culture flavour clones its look from, in file priority order.</summary>
    public static IReadOnlyList<string> FlavourDonors(string id) => Same(id, CultureFlavourEoe) ? CultureFlavourEoeSources
        : Same(id, CultureFlavourSwadian) ? CultureFlavourSwadianSources
        : Same(id, CultureFlavourBurningEmpires) ? CultureFlavourBurningEmpiresSources
        : Same(id, WarElephants) ? WarElephantsSources
        : Array.Empty<string>();

    /// <summary>The third-party folders a pack clones its culture assets from, in file priority order.
    /// Late cultures and the single-source flavours; the Burning Empires two are in
    /// <see cref="FlavourDonors"/>.</summary>
    public static IReadOnlyList<string> CulturePackSources(string id) => Same(id, LateCultures) ? LateCultureSources
        : Same(id, CultureFlavourEoe) ? CultureFlavourEoeSources
        : Same(id, CultureFlavourSwadian) ? CultureFlavourSwadianSources
        : Array.Empty<string>();

    private static bool Same(string id, string module) => string.Equals(id, module, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Ignores case, unlike the exact match DisplayName uses for the same id.
    /// </summary>
    public static bool OnlyReValuesOthers(string id) => string.Equals(id, RbmCulturePacks, StringComparison.OrdinalIgnoreCase);
    public static readonly string[] ShokuhoModules = { "Shokuho", "ShokuhoLegends" };
    public static readonly string[] RoyalWeaponSourceModules = { "3DArt_Ramsay2710", "FourCornersOfEarth", "MRM_RoyalArmoury_Pack" };

    /// <summary>
    /// Most ids must match exactly, but the four flavours match ignoring case. For example
    /// "shogunsblade" comes back unchanged, while "jalledexflavoureoe" gives "EOE Armoury and
    /// Weaponry". Any unknown id is returned as given.
    /// </summary>
    public static string DisplayName(string id) => string.Equals(id, ShogunsBlade, StringComparison.Ordinal)
        ? ShogunsBladeDisplayName
        : string.Equals(id, ShogunateEdition, StringComparison.Ordinal)
            ? ShogunateEditionDisplayName
            : string.Equals(id, KingsArms, StringComparison.Ordinal)
                ? KingsArmsDisplayName
                : string.Equals(id, LateCultures, StringComparison.Ordinal)
                    ? LateCulturesDisplayName
                    : Same(id, CultureFlavourEoe) ? "EOE Armoury and Weaponry"
                    : Same(id, CultureFlavourSwadian) ? "Swadian Armoury"
                    : Same(id, CultureFlavourBurningEmpires) ? "Burning Empires Equipment and Maps"
                    : Same(id, WarElephants) ? "War Elephants"
                    : string.Equals(id, RbmCulturePacks, StringComparison.Ordinal)
                        ? RbmCulturePacksDisplayName
                        : string.Equals(id, BannerlordModuleFolder.Editor, StringComparison.Ordinal)
                            ? EditorDisplayName
                            : string.Equals(id, ShogunsEditor, StringComparison.Ordinal)
                                ? ShogunsEditorDisplayName
                                : string.Equals(id, ShogunateEditor, StringComparison.Ordinal) ? ShogunateEditorDisplayName : id;

    /// <summary>
    /// Ignores case, so an id can count as an editor yet still get no editor display name.
    /// </summary>
    public static bool IsEditor(string id) => string.Equals(id, BannerlordModuleFolder.Editor, StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, ShogunsEditor, StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, ShogunateEditor, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every add-on folder.</summary>
    public static readonly string[] AddOns =
    {
        LateCultures, CultureFlavourEoe, CultureFlavourSwadian, CultureFlavourBurningEmpires, WarElephants,
        ShogunsBlade, ShogunateEdition, KingsArms, Editor, ShogunsEditor, ShogunateEditor,
    };

    // The editor is its own module, with one module id for each blade it serves.
    public const string Editor = "JalleDexEditor";
    /// <summary>
    /// One editor id for each blade, alongside Editor above.
    /// </summary>
    public const string ShogunsEditor = "ShogunsBladeEditor";
    public const string ShogunateEditor = "ShogunsBladeShogunateEditor";
    public const string EditorDisplayName = "JalleDex Editor";
    public const string ShogunsEditorDisplayName = "ShōgunsBlade Editor";
    public const string ShogunateEditorDisplayName = "Shogunate Editor";

    public const string WorkshopBattleSounds = "RealisticBattleSounds";
    public const string OkanosBlade = "OkanosBlade";
    /// <summary>
    /// "CrusaderBlade" here is a different entry from "CrusaderBladePlus" in All.
    /// </summary>
    public const string Legacy = "CrusaderBlade";
    public static readonly string[] All =
    {
        JalleDex,
        OkanosBlade,
        "CrusaderBladePlus",
        Legacy,
    };
}
