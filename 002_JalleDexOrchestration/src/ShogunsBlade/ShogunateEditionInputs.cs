using System.Linq;
using System.Text;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// What Shokuho builds from: an addon's inputs, wherever they lie. A repository checkout and
/// the shipped folder share one builder. The Dreams of Legends expansion's files are named
/// alongside the kit's own and are used only where the expansion is asked for.
/// </summary>
/// <param name="Roster"><c>roster.json</c> without the expansion.</param>
/// <param name="SubModule">the module's <c>SubModule.xml</c>.</param>
/// <param name="Policy"><c>selection.json</c>.</param>
/// <param name="SoundsLock">the lock of the addon's sounds.</param>
/// <param name="Lock">the source lock of the Shogunate's own kits (sizes, hashes).</param>
/// <param name="Credits">and what is said of them: written into the credits of what is built.</param>
/// <param name="JalleDexModuleData">the addon builds here, against this kit's own tpac and BXML code.</param>
/// <param name="JalleDexVersion">the version of this kit.</param>
public sealed record ShogunateEditionInputs(string Roster, string SubModule, string Policy,
    string SoundsLock, string Lock, string Credits, string JalleDexModuleData, string JalleDexVersion) {

    /// <summary>The addon's folder in the repository.</summary>
    public const string RepositoryFolder = "addons/ShogunateEdition";

    /// <summary>Where the shipped copy keeps the kit.</summary>
    public const string ShippedFolder = "shogunate-edition";

    /// <summary>The roster with Dreams of Legends' kits joined.</summary>
    public string? DreamsOfLegendsRoster { get; init; }

    /// <summary>The lock of Dreams of Legends, naming its version.</summary>
    public string? DreamsOfLegendsLock { get; init; }

    /// <summary>The credits of Dreams of Legends.</summary>
    public string? DreamsOfLegendsCredits { get; init; }

    /// <summary>Whether the expansion is asked for.</summary>
    public bool WithDreamsOfLegends { get; init; }

    /// <summary>Whether a full build is asked for.</summary>
    public bool Full { get; init; }

    /// <summary>The addon inside a repository checkout: its own kit, its credits, its kind.</summary>
    public static ShogunateEditionInputs FromRepository(string repository) {
        // These segments must stay in step with RepositoryFolder.
        var folder = Path.Combine(repository, "addons", "ShogunateEdition");
        // Directory.Build.props is read now and must exist. The other paths are only named here
        // and are checked when they are used.
        return new ShogunateEditionInputs(
            Path.Combine(folder, "roster.json"),
            Path.Combine(folder, "SubModule.xml"),
            Path.Combine(folder, "selection.json"),
            Path.Combine(folder, "sounds-lock.json"),
            Path.Combine(repository, "docs", "content", "shokuho", "audit-2026-09-26", "source-lock.json"),
            Path.Combine(repository, "docs", "content", "shokuho", "CREDITS.md"),
            Path.Combine(repository, "src", "JalleDex.Module", "ModuleData"),
            ShogunsBladeRoster.JalleDexVersion(File.ReadAllText(Path.Combine(repository, "Directory.Build.props")))) {
            // Both factories set all three expansion paths. They are null only for inputs built
            // straight from the constructor.
            DreamsOfLegendsRoster = Path.Combine(folder, "roster-dreams-of-legends.json"),
            DreamsOfLegendsLock = Path.Combine(folder, "dreams-of-legends-lock.json"),
            DreamsOfLegendsCredits = Path.Combine(repository, "docs", "content", "dreams-of-legends", "CREDITS.md"),
        };
    }

    /// <summary>The kit as the shipped copy keeps it beside its executable.</summary>
    /// <remarks>
    /// The expansion's files ride in the kit's own folder; the Shogunate's lock and credits lie in
    /// the <c>shogunsblade</c> folder.
    /// </remarks>
    public static ShogunateEditionInputs Shipped(string appFolder, string jalleDexModuleData, string jalleDexVersion) {
        // The shipped kit folder is ShippedFolder, but the Shogunate's lock and credits sit in a
        // separate folder beside it.
        var kit = Path.Combine(appFolder, ShippedFolder);
        var shogunsBlade = Path.Combine(appFolder, "shogunsblade");
        // A shipped copy has no Directory.Build.props, so the caller supplies the module data and
        // version.
        return new ShogunateEditionInputs(
            Path.Combine(kit, "roster.json"), Path.Combine(kit, "SubModule.xml"),
            Path.Combine(kit, "selection.json"), Path.Combine(kit, "sounds-lock.json"),
            Path.Combine(shogunsBlade, "source-lock.json"), Path.Combine(shogunsBlade, "CREDITS.md"),
            jalleDexModuleData, jalleDexVersion) {
            DreamsOfLegendsRoster = Path.Combine(kit, "roster-dreams-of-legends.json"),
            DreamsOfLegendsLock = Path.Combine(kit, "dreams-of-legends-lock.json"),
            DreamsOfLegendsCredits = Path.Combine(kit, "dreams-of-legends-credits.md"),
        };
    }

    /// <summary>The roster built against: kit alone unless the expansion is asked for.</summary>
    public string RosterUsed => !WithDreamsOfLegends ? Roster
        : DreamsOfLegendsRoster ?? throw ShogunateEditionBuilder.Refuse("These inputs have no roster with Dreams of Legends' kits.");

    /// <summary>The credits built: the Shogunate's, and the expansion's where it is asked for.</summary>
    /// <remarks>
    /// The expansion's credits follow the Shogunate's after a line feed.
    /// </remarks>
    public byte[] CreditsUsed() {
        // The Shogunate's credits are read in every case, so this file must exist even when the
        // expansion is asked for.
        var kit = File.ReadAllBytes(Credits);
        // Without the expansion, the Shogunate's bytes are returned as read. The expansion's
        // credits are never opened, so a missing file there does no harm.
        if (!WithDreamsOfLegends) return kit;
        var expansion = File.ReadAllBytes(DreamsOfLegendsCredits
            ?? throw ShogunateEditionBuilder.Refuse("These inputs have no credit for Dreams of Legends."));
        // The expansion's bytes follow the Shogunate's after one line feed, with no re-encoding.
        // If the kit's file already ends in a line feed, a blank line separates the two.
        return [.. kit, (byte)'\n', .. expansion];
    }

    private bool PrintMembers(StringBuilder builder) {
        // This replaces the record's generated member list, so ToString shows only what is named
        // here. A new property must be added by hand.
        builder.Append($"{nameof(Roster)} = {Roster}, {nameof(SubModule)} = {SubModule}, " +
            $"{nameof(Policy)} = {Policy}, {nameof(SoundsLock)} = {SoundsLock}, " +
            $"{nameof(Lock)} = {Lock}, {nameof(Credits)} = {Credits}, " +
            $"{nameof(JalleDexModuleData)} = {JalleDexModuleData}, " +
            $"{nameof(JalleDexVersion)} = {JalleDexVersion}, " +
            $"{nameof(DreamsOfLegendsRoster)} = {DreamsOfLegendsRoster}, " +
            $"{nameof(DreamsOfLegendsLock)} = {DreamsOfLegendsLock}, " +
            $"{nameof(DreamsOfLegendsCredits)} = {DreamsOfLegendsCredits}, " +
            $"{nameof(WithDreamsOfLegends)} = {WithDreamsOfLegends}, {nameof(Full)} = {Full}, " +
            $"{nameof(RosterUsed)} = {RosterUsed}");
        // Returning true tells the record's ToString that members were written.
        return true;
    }
}
