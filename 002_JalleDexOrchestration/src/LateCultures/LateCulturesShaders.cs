/*
 * Works out a content identity for the late culture packs' item shaders and uses it to decide
 * whether those shaders must be prepared. ReadInputs builds a cheap stamp from the game build, the
 * packs' art packages, the quality bits and the ModuleData XML files, and reuses the last inputs
 * while that stamp holds. Otherwise it reads the item shader sources and hashes them with the
 * signature. Identity, Prepared, Prepare and Install all build on that identity and pass this
 * class's Store on to ShogunateEditionShaders.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.Engine.Shaders;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Orchestration.LateCultures;

/// <summary>
/// The item shaders of the late culture packs, prepared against Bannerlord's build and the current graphics
/// quality. The identity covers the packs' art and item data, so a change to either re-prepares.
/// </summary>
public static class LateCulturesShaders
{
    /// <summary>
    /// Part of the signature, so raising it changes every identity and forces re-preparation.
    /// </summary>
    private const int Version = 1;

    internal static readonly PreparedShaderStore Store = new("late-culture-shaders.txt", "late-culture-shaders");

    // A settled read is reused while the stamp of the packs' art, the build, the quality bits and the
    // modules' data files is unchanged.
    private static ShaderInputs? _known;

    /// <summary>
    /// Unlike Prepare, read failures of the listed kinds give null instead of throwing, and omitted
    /// sources or engine config fall back to the detected ones.
    /// </summary>
    public static string? Identity(string bannerlord, IReadOnlyList<LateCulturesSource>? sources = null, string? engineConfig = null)
    {
        try
        {
            return ReadInputs(bannerlord, sources ?? LateCulturesInstall.FindSources(bannerlord), engineConfig
                ?? GameShaderCache.EngineConfig)?.Identity;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                     or ArgumentException or NotSupportedException or InvalidDataException
                                                     or LateCulturesBuildException or System.Xml.XmlException)
        {
            return null;
        }
    }

    private static ShaderInputs? ReadInputs(string bannerlord, IReadOnlyList<LateCulturesSource> sources, string engineConfig)
    {
        // With no readable build or no pack sources there is nothing to identify.
        string? assets = GameShaderCache.Build(bannerlord);
        if (assets is null || sources.Count == 0)
        {
            return null;
        }

        string bannerlordModuleData = Path.Combine(LateCulturesInstall.ModuleDirectory(bannerlord), "ModuleData");
        if (!Directory.Exists(bannerlordModuleData))
        {
            return null;
        }

        // Deduplicated ignoring case, then sorted ordinally, so the order in which sources list
        // their packages does not change the signature.
        List<string> art = sources
            .SelectMany(source => FlavourPackInstall.ArtPackages(source.Directory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.Ordinal)
            .ToList();
        // Packs without a ModuleData folder add no XML files and no items.
        List<string> moduleDataFolders = sources
            .Select(source => Path.Combine(source.Directory, "ModuleData"))
            .Where(Directory.Exists)
            .ToList();
        uint quality = GameShaderCache.QualityBits(engineConfig);
        // Goes into both the stamp and the hashed identity, so art, build, version or quality
        // changes alter both.
        List<string> signature =
        [
            .. art.Select(path => $"{path} {FlavourPackInstall.Stamp(path)}"),
            assets,
            Version.ToString(CultureInfo.InvariantCulture),
            quality.ToString(CultureInfo.InvariantCulture),
        ];
        IEnumerable<string> modules = Directory.GetFiles(bannerlordModuleData, "*.xml");
        foreach (string folder in moduleDataFolders)
        {
            modules = modules.Concat(Directory.GetFiles(folder, "*.xml"));
        }
        // Joins the signature with every XML path and its stamp, sorted, without parsing any item
        // data.
        string stamp = string.Join("\n", signature.Concat(modules.Order(StringComparer.Ordinal)
            .Select(path => $"{path} {FlavourPackInstall.Stamp(path)}")));
        // Only the latest result is kept, so a different stamp always leads to a full read.
        if (_known is { } settled && settled.Stamp == stamp)
        {
            return settled;
        }
        // Items with the same description collapse to the first one read.
        ItemShaderSource[] items = ItemShaderSources
            .Read([bannerlordModuleData], moduleDataFolders)
            .DistinctBy(Described, StringComparer.Ordinal)
            .ToArray();
        // The hash covers the sorted item descriptions and the signature, not the XML stamps. An
        // XML edit that leaves every description unchanged changes the stamp but keeps the
        // identity, so nothing is re-prepared.
        IEnumerable<string> lines = items.Select(Described).Order(StringComparer.Ordinal).Concat(signature);
        // Lowercase hex of a SHA-256 digest, 64 characters long.
        string identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))))
            .ToLowerInvariant();
        return _known = new ShaderInputs(
            Stamp: stamp, Identity: identity,
            Art: art, Items: items, Quality: quality);
    }

    /// <summary>
    /// Identity may be null here when the inputs cannot be read.
    /// </summary>
    public static bool Prepared(string dataRoot, string bannerlord, IReadOnlyList<LateCulturesSource>? sources = null,
        string? engineConfig = null)
        => ShogunateEditionShaders.Prepared(dataRoot, Identity(bannerlord, sources, engineConfig), Store);

    /// <summary>Prepares the late culture pack's items' shaders (null once prepared); throws when the pack is
    /// not prepared, or Bannerlord's build cannot be read.</summary>
    public static ShaderPreparationOutcome? Prepare(string dataRoot, string bannerlord,
        Action<ShogunateEditionShaders.Progress>? progress = null, CancellationToken cancel = default,
        string? engineConfig = null)
    {
        // Started before the status and input reads, so the timing passed on covers them too.
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        LateCulturesStatus status = LateCulturesInstall.Status(bannerlord);
        // Not guarded like Identity, so read exceptions propagate to the caller.
        ShaderInputs? inputs = status.Ready
            ? ReadInputs(bannerlord, status.SourceModules, engineConfig ?? GameShaderCache.EngineConfig)
            : null;
        if (inputs is null)
        {
            throw new InvalidOperationException("the late culture packs are not prepared, or Bannerlord's build cannot be read, so their shaders cannot be prepared");
        }

        // An identity already in the store means the work is done, signalled by null.
        if (ShogunateEditionShaders.Prepared(dataRoot, inputs.Identity, Store))
        {
            return null;
        }

        // Reported before key discovery, which reads every package and can take a while.
        progress?.Invoke(new ShogunateEditionShaders.Progress(0, ShaderPreparationStep.Reading, 0, 0));
        IReadOnlyList<ShaderKey> keys = Needed(bannerlord, inputs);
        cancel.ThrowIfCancellationRequested();
        // Leaves one core free: 8 processors give 7 workers, and one processor still gives 1.
        return ShogunateEditionShaders.Prepare(dataRoot, bannerlord, inputs.Identity, keys, clock, progress, cancel,
            Math.Max(1, Environment.ProcessorCount - 1), Store);
    }

    public static GameShaderCache.InstallOutcome? Install(string dataRoot, string bannerlord, IEnumerable<string> moduleIds,
        string? cacheFolder = null, string? engineConfig = null)
    {
        // Materialised once because it is searched and then passed on.
        List<string> modules = moduleIds.ToList();
        // Returns null unless the module list contains JalleDexLateCultures, compared ignoring
        // case.
        return !modules.Contains("JalleDexLateCultures", StringComparer.OrdinalIgnoreCase)
            ? null
            : ShogunateEditionShaders.Install(dataRoot, bannerlord, modules,
                Prepared(dataRoot, bannerlord, engineConfig: engineConfig), Store, cacheFolder, engineConfig);
    }

    /// <summary>The keys the late cultures' items need: their own art packages on top of Bannerlord's
    /// native packages.</summary>
    private static IReadOnlyList<ShaderKey> Needed(string bannerlord, ShaderInputs inputs)
    {
        // core.tpac is read from this folder even when the folder listing comes back empty.
        string packageFolder = Path.Combine(bannerlord, "Modules", "Native", "AssetPackages");
        string[] bannerlordPackages = Directory.Exists(packageFolder)
            ? Directory.GetFiles(packageFolder, "*.tpac")
            : [];
        IOrderedEnumerable<string> packages = bannerlordPackages.OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
        // The packs' own art comes first, then the native packages sorted ignoring case.
        List<string> data = inputs.Art.Concat(packages).ToList();
        // Combines the shader assets, the items, the keys already in the game's cache and the
        // quality bits into the keys to prepare.
        return ShogunateEditionShaders.Needed(
            ShaderAssets.Read(Path.Combine(packageFolder, "core.tpac"), data,
                ShaderAssets.Sources(bannerlord), inputs.Art),
            inputs.Items, GameShaderCache.ReadSack(GameShaderCache.Sack(bannerlord), true).Keys,
            inputs.Quality);
    }

    /// <summary>
    /// Formatted with the invariant culture, so the dedupe key and the hashed line do not vary with
    /// locale.
    /// </summary>
    private static string Described(ItemShaderSource item)
        => FormattableString.Invariant($"{string.Join(",", item.Meshes)} {item.TeamColor} {item.Tableau} {string.Join(",", item.MaterialOverrides)}");

    /// <summary>
    /// Stamp decides reuse, and Identity is what the store records as prepared.
    /// </summary>
    private sealed record ShaderInputs(string Stamp, string Identity, IReadOnlyList<string> Art,
        IReadOnlyList<ItemShaderSource> Items, uint Quality);
}
