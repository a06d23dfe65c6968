using System.Collections.Concurrent;
using JalleDex.Core;
using JalleDex.Orchestration.Engine.Shaders;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// Prepares and installs shaders for culture flavour packs with the Shogunate edition's
/// implementation, including those their item materials need.
/// </summary>
public static class FlavourShaders
{
    /// <summary>
    /// This is folded into every pack's identity. Raising it makes every earlier prepared store
    /// count as stale.
    /// </summary>
    private const int Version = 1;

    /// <summary>
    /// Where this pack's prepared shaders are recorded, apart from other packs'.
    /// </summary>
    internal static PreparedShaderStore StoreOf(string moduleId)
    {
        if (!BannerlordModuleFolder.IsCultureFlavour(moduleId))
        {
            throw new ArgumentException("Unknown culture flavour pack.", nameof(moduleId));
        }

        // The list file and folder are named after the pack, so packs never share a store.
        return new PreparedShaderStore(
            $"culture-flavour-shaders-{moduleId}.txt",
            $"culture-flavour-shaders-{moduleId}");
    }

    /// <summary>
    /// What identifies this pack's prepared shaders: the pack's art and data, Bannerlord's
    /// build, the item materials and the quality level. <c>null</c> when the pack is not
    /// ready, or Bannerlord's build cannot be read.
    /// </summary>
    public static string? Identity(string bannerlord, string moduleId, string? engineConfig = null)
    {
        // Only these exceptions mean the pack is unreadable. Any other exception still propagates.
        try
        {
            return ReadInputs(
                bannerlord,
                moduleId,
                engineConfig ?? GameShaderCache.EngineConfig)?.Identity;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or InvalidDataException or FlavourBuildException
            or System.Xml.XmlException)
        {
            // The pack is not readable, and nothing can be compiled against what is not
            // read. The caller takes that to be that there is nothing to do.
            return null;
        }
    }

    /// <summary>
    /// What this pack's shaders follow from: its art packages, Bannerlord's build, the
    /// quality level, its data files and its item materials. <c>null</c> when the pack is
    /// not ready, or Bannerlord's build cannot be read.
    /// </summary>
    private static ShaderInputs? ReadInputs(string bannerlord, string moduleId, string engineConfig)
    {
        var matched = GameShaderCache.Build(bannerlord);
        if (matched is null)
        {
            return null;
        }
        if (Pack(bannerlord, moduleId) is not (var pack, var art))
        {
            return null;
        }

        var modules = Path.Combine(pack, "ModuleData");
        var quality = GameShaderCache.QualityBits(engineConfig);

        // Art paths differing only in case count once, and are sorted ordinally, so reordering
        // packages leaves the identity unchanged. A changed build, Version or quality level
        // changes it.
        var stamps = art.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.Ordinal)
            .Select(path => $"{path} {FlavourPackInstall.Stamp(path)}")
            .Append(matched)
            .Append(Version.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(quality.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToList();
        // This stamp covers the art packages, the build, Version, quality and every data file, and
        // is cheap to build. It only decides whether the cached inputs can be reused. It is not
        // the identity.
        var definition = string.Join("\n",
            stamps.Concat(Directory.GetFiles(modules, "*.xml")
                .Order(StringComparer.Ordinal)
                .Select(path => $"{path} {FlavourPackInstall.Stamp(path)}")));
        // The item materials are only read again when some stamped file, the build or the quality
        // level has changed.
        if (Known.TryGetValue(moduleId, out var remembered) && remembered.Stamp == definition)
        {
            return remembered;
        }

        // Item materials, read from source.
        var items = ItemShaderSources
            .Read(new[] { modules })
            .DistinctBy(Described, StringComparer.Ordinal)
            .ToArray();
        // Only item descriptions and the art stamps reach the identity. A data file edit that
        // leaves every item's description unchanged therefore keeps the same identity, although
        // the items are read again. Items are sorted, so their order in the files does not matter.
        var description = string.Join(
            "\n",
            items.Select(Described)
                .Order(StringComparer.Ordinal)
                .Concat(stamps));
        // The result is a 64-character lowercase hex SHA-256 of the description.
        var identity = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(description)))
            .ToLowerInvariant();
        // When two threads read the same pack at once, the later write wins. Art here keeps the
        // pack's own packages first, then its donors'.
        return Known[moduleId] = new ShaderInputs(
            definition,
            identity,
            art.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            items,
            quality);
    }

    /// <summary>
    /// Whether this pack's shaders are prepared for this game, now.
    /// </summary>
    public static bool Prepared(string dataRoot, string bannerlord, string moduleId, string? engineConfig = null)
        => ShogunateEditionShaders.Prepared(
            dataRoot,
            Identity(bannerlord, moduleId, engineConfig),
            StoreOf(moduleId));

    /// <summary>
    /// Compiles the shaders this pack's art and item materials need that the game's own
    /// shaders do not hold. <c>null</c> when they are already prepared.
    /// </summary>
    public static ShaderPreparationOutcome? Prepare(
        string dataRoot,
        string bannerlord,
        string moduleId,
        Action<ShogunateEditionShaders.Progress>? progress = null,
        CancellationToken cancel = default,
        string? engineConfig = null)
    {
        // Started before the inputs are read, so their reading is counted.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var store = StoreOf(moduleId);
        // Unlike Identity, an unready pack is an error here, and read failures are not caught.
        var inputs = ReadInputs(bannerlord, moduleId, engineConfig ?? GameShaderCache.EngineConfig)
            ?? throw new InvalidOperationException(
                "the pack is not prepared, or Bannerlord's build cannot be read, so its shaders cannot be prepared");
        if (ShogunateEditionShaders.Prepared(dataRoot, inputs.Identity, store))
        {
            // This exact set was already compiled by an earlier pass. Reading the game's
            // item meshes first would do work the shader store already holds.
            return null;
        }

        // This is reported before Needed, which reads every game art package and may take a while.
        progress?.Invoke(new ShogunateEditionShaders.Progress(
            0, ShaderPreparationStep.Reading, 0, 0));
        var keys = Needed(bannerlord, inputs);
        // Needed does not observe the token, so cancellation is only seen after it returns.
        cancel.ThrowIfCancellationRequested();
        // One core is left free when there is more than one. With 8 cores this gives 7 workers,
        // and with 1 core it gives 1.
        return ShogunateEditionShaders.Prepare(
            dataRoot,
            bannerlord,
            inputs.Identity,
            keys,
            clock,
            progress,
            cancel,
            Math.Max(1, Environment.ProcessorCount - 1),
            store);
    }

    /// <summary>
    /// Installs the prepared shaders of each culture flavour pack being loaded, each from
    /// its own store.
    /// </summary>
    public static IReadOnlyList<(string Module, GameShaderCache.InstallOutcome Shaders)> Install(
        string dataRoot,
        string bannerlord,
        IEnumerable<string> moduleIds,
        string? cacheFolder = null,
        string? engineConfig = null)
    {
        var loading = moduleIds.ToList();
        var installed = new List<(string, GameShaderCache.InstallOutcome)>();
        // Packs are visited in CultureFlavourAddOns order, not the caller's. Ids are matched
        // ignoring case, and ids that are not flavour packs are skipped.
        foreach (var module in BannerlordModuleFolder.CultureFlavourAddOns.Where(id =>
            loading.Contains(id, StringComparer.OrdinalIgnoreCase)))
        {
            var remembered = Prepared(dataRoot, bannerlord, module, engineConfig);
            var outcome = ShogunateEditionShaders.Install(
                dataRoot,
                bannerlord,
                loading,
                remembered,
                StoreOf(module),
                cacheFolder,
                engineConfig);
            // Packs with no outcome are left out, so the list may be shorter than the packs
            // loaded.
            if (outcome is not null)
            {
                installed.Add((module, outcome));
            }
        }
        return installed;
    }

    /// <summary>
    /// The shaders the pack's art and item materials need, compared with those the game's
    /// published shader sack already holds.
    /// </summary>
    private static IReadOnlyList<ShaderKey> Needed(string bannerlord, ShaderInputs inputs)
    {
        string game = Path.Combine(bannerlord, "Modules", "Native", "AssetPackages");
        // Without the game's folder only the pack's own art is listed, but core.tpac is still
        // passed by path.
        var packs = Directory.Exists(game) ? Directory.GetFiles(game, "*.tpac") : [];
        // The pack's art comes before the game's packages, which are sorted ignoring case.
        var art = ShaderAssets.Read(
            Path.Combine(game, "core.tpac"),
            inputs.Art.Concat(packs.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)).ToList(),
            ShaderAssets.Sources(bannerlord),
            inputs.Art);
        // Only published sack entries count as already held by the game.
        var installed = GameShaderCache.ReadSack(GameShaderCache.Sack(bannerlord), true);
        return ShogunateEditionShaders.Needed(art, inputs.Items, installed.Keys, inputs.Quality);
    }

    /// <summary>
    /// What an item's shaders follow from: its meshes, team colour, tableau and material
    /// overrides.
    /// </summary>
    private static string Described(ItemShaderSource item)
        => FormattableString.Invariant(
            $"{string.Join(",", item.Meshes)} {item.TeamColor} {item.Tableau} {string.Join(",", item.MaterialOverrides)}");

    /// <summary>
    /// The pack's folder and its art packages, followed by those of the packs its play
    /// copies come from. <c>null</c> when the pack is not installed or not ready.
    /// </summary>
    private static (string Pack, IReadOnlyList<string> Art)? Pack(string bannerlord, string moduleId)
    {
        string pack = FlavourPackInstall.ModuleDirectory(bannerlord, moduleId);
        // A folder without SubModule.xml, or a pack not yet ready, yields nothing to compile.
        if (!File.Exists(Path.Combine(pack, "SubModule.xml"))
            || !FlavourPackInstall.Status(bannerlord, moduleId).Ready)
        {
            return null;
        }

        // With no source packs, Donors is not called at all.
        var donors = BannerlordModuleFolder.CulturePackSources(moduleId);
        var art = FlavourPackInstall.ArtPackages(pack)
            .Concat(donors.Count == 0
                ? []
                : FlavourPackInstall.Donors(bannerlord, donors).Values.SelectMany(FlavourPackInstall.ArtPackages))
            .ToList();
        return (pack, art);
    }

    /// <summary>
    /// Each pack's last read inputs, reused while its stamp is unchanged.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ShaderInputs> Known
        = new(StringComparer.OrdinalIgnoreCase);

    private sealed record ShaderInputs(
        string Stamp,
        string Identity,
        IReadOnlyList<string> Art,
        IReadOnlyList<ItemShaderSource> Items,
        uint Quality);
}
