namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>Where every file the build reads comes from.</summary>
/// <remarks>
/// The build used to read both sides of the bridge out of a *source checkout* — the roster out
/// of `addons/ShogunsBlade`, the wrapper out of `docs/content/shokuho` — while the catalogue in
/// the same pass came out of the *game's* ModuleData. So the two could disagree on what this
/// machine's game contains.
/// <para>
/// A user build reads one place: what the payload staged at `<app>/shogunsblade`. A source
/// checkout reads the repository layout instead.
/// </para>
/// <para>
/// The content layout (`content/<nation>/<entity>/…`) is identical in both, which is why the
/// *same* resolver reads either.
/// </para>
/// </remarks>
public sealed record ShogunsBladeBuildInputs(
    string Roster,
    string SubModule,
    string Scenes,
    string Policy,
    string Lock,
    string Credits,
    string JalleDexModuleData,
    string JalleDexVersion,
    string? RoyalWeapons = null)
{
    /// <summary>Where every build reads the Shogun's Blade payload from.</summary>
    /// <remarks>
    /// Not the beside-the-assembly folder the verifier uses, and not the repository's
    /// `addons/ShogunsBlade`. Inside a published app the payload sits in this folder beside
    /// the app, so the same tree serves every build.
    /// </remarks>
    public const string ShippedFolder = "shogunsblade";

    /// <summary>
    /// Only Directory.Build.props is read now, so a missing props file throws here. No other path
    /// is checked, so missing inputs surface later. Policy, Lock and Credits come from
    /// docs/content/shokuho, and Lock comes from an audit subfolder inside it.
    /// </summary>
    public static ShogunsBladeBuildInputs FromRepository(string repository) =>
        new(
            Roster: Path.Combine(repository, "addons", "ShogunsBlade", "roster.json"),
            SubModule: Path.Combine(repository, "addons", "ShogunsBlade", "SubModule.xml"),
            Scenes: Path.Combine(repository, "addons", "ShogunsBlade", "scenes.json"),
            // Gold selection only. The candidate manifest is evidence, not a build input.
            Policy: Path.Combine(repository, "docs", "content", "shokuho", "selection.json"),
            Lock: Path.Combine(repository, "docs", "content", "shokuho", "audit-2026-09-26", "source-lock.json"),
            Credits: Path.Combine(repository, "docs", "content", "shokuho", "CREDITS.md"),
            JalleDexModuleData: Path.Combine(repository, "src", "JalleDex.Module", "ModuleData"),
            JalleDexVersion: ShogunsBladeRoster.JalleDexVersion(
                File.ReadAllText(Path.Combine(repository, "Directory.Build.props"))),
            RoyalWeapons: Path.Combine(repository, "addons", "ShogunsBlade", "royal-weapons.xml"));

    /// <summary>The payload as published — every file under one roof.</summary>
    /// <remarks>
    /// What the shipped `shogunsblade` folder holds: the roster, the SubModule, the scenes,
    /// the selection policy, the audit's source lock and credits, and the royal weapons.
    /// </remarks>
    public static ShogunsBladeBuildInputs Shipped(
        string appFolder, string jalleDexModuleData, string jalleDexVersion)
    {
        // Every payload file sits flat in <app>/shogunsblade, unlike the repository's split
        // between addons and docs.
        var folder = Path.Combine(appFolder, ShippedFolder);
        // Module data and version come from the caller, and nothing is read from disk here.
        // RoyalWeapons is always set on this path, even though the record allows null.
        return new ShogunsBladeBuildInputs(
            Roster: Path.Combine(folder, "roster.json"),
            SubModule: Path.Combine(folder, "SubModule.xml"),
            Scenes: Path.Combine(folder, "scenes.json"),
            Policy: Path.Combine(folder, "selection.json"),
            Lock: Path.Combine(folder, "source-lock.json"),
            Credits: Path.Combine(folder, "CREDITS.md"),
            JalleDexModuleData: jalleDexModuleData,
            JalleDexVersion: jalleDexVersion,
            RoyalWeapons: Path.Combine(folder, "royal-weapons.xml"));
    }
}

/// <summary>Where the build is, for somebody watching it.</summary>
/// <remarks>
/// The stage the build is in, and how far through it the build has come, so a bar can
/// start at zero and finish at one.
/// </remarks>
public sealed record ShogunsBladeBuildProgress(ShogunsBladeBuildStage Stage, double Fraction);

/// <summary>What the build produced.</summary>
public sealed record ShogunsBladeBuildResult(
    string Module,
    int Troops,
    int Maps,
    int ArtResources);
