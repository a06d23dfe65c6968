using System.Security.Cryptography;
using System.Text.Json;
using JalleDex.Ck3;

namespace JalleDex.Orchestration.KingsArms;

/// <summary>
/// What the build is built from — the inputs the built output verifies against.
/// </summary>
public sealed record KingsArmsBuildInputs(
    string Lock,
    string SubModule,
    string Credits,
    string Catalog,
    string JalleDexVersion)
{
    public const string ShippedFolder = "kingsarms";

    /// <summary>
    /// Reads the JalleDex version from Directory.Build.props at the repository root. The input
    /// files themselves come from addons/KingsArms.
    /// </summary>
    public static KingsArmsBuildInputs FromRepository(string repository)
    {
        string addon = Path.Combine(repository, "addons", "KingsArms");
        return At(addon, JalleDex.Orchestration.ShogunsBlade.ShogunsBladeRoster.JalleDexVersion(File.ReadAllText(Path.Combine(repository, "Directory.Build.props"))));
    }

    /// <summary>
    /// Shipped inputs sit in the kingsarms folder beside the app, and the version is passed in
    /// rather than read from a file.
    /// </summary>
    public static KingsArmsBuildInputs Shipped(string appFolder, string jalleDexVersion) =>
        At(Path.Combine(appFolder, ShippedFolder), jalleDexVersion);

    /// <summary>
    /// All four input files must share one folder.
    /// </summary>
    private static KingsArmsBuildInputs At(string folder, string version) => new(
        Path.Combine(folder, "source-lock.json"),
        Path.Combine(folder, "SubModule.xml"),
        Path.Combine(folder, "CREDITS.md"),
        Path.Combine(folder, "catalog.xml"),
        version);
}

public sealed record KingsArmsBuildProgress(KingsArmsBuildStage Stage, double Fraction);

public sealed record KingsArmsBuildResult(string Module, int Items, int ArtResources);

public sealed class KingsArmsBuildException : Exception
{
    public KingsArmsBuildException(string message) : base(message)
    {
    }
}
