/*
 * Turns a CK3 coat-of-arms catalog into a plan for a private icon texture pack. The plan lists
 * which pattern and colored-emblem textures go in, which files supply them, and where each of
 * their masks sits in numbered 16-slot atlases. The three public entry points differ only in where
 * source textures come from: a given artwork directory, a directory derived from the executable,
 * or files from save sources. All three hand a shared issue list to PlanCore. PlanCore gathers
 * deduplicated texture references, resolves each against a TextureSourceIndex, keeps or drops
 * assets against an 8192-icon cap, then assigns two consecutive icon ids per asset.
 */
namespace JalleDex.Ck3;

using JalleDex.Core;

/// <summary>
/// Plans JalleDex's private texture pack for the CK3 coat-of-arms inventory.
/// </summary>
public static class Ck3HeraldryAssetPackPlanner
{
    /// <summary>Pattern texture directory below the coat-of-arms artwork root.</summary>
    private const string PatternsDirectoryName = "patterns";

    /// <summary>Colored-emblem texture directory below the coat-of-arms artwork root.</summary>
    private const string ColoredEmblemsDirectoryName = "colored_emblems";

    /// <summary>Mask channels taken from a CK3 pattern texture.</summary>
    private static readonly Ck3HeraldryMaskChannel[] PatternChannels =
    [
        Ck3HeraldryMaskChannel.PatternGreenChannelColor2,
        Ck3HeraldryMaskChannel.PatternBlueChannelColor3
    ];

    /// <summary>Mask channels taken from a CK3 colored-emblem texture.</summary>
    private static readonly Ck3HeraldryMaskChannel[] ColoredEmblemChannels =
    [
        Ck3HeraldryMaskChannel.ColoredEmblemColor1And2,
        Ck3HeraldryMaskChannel.ColoredEmblemRedChannelColor3
    ];

    /// <summary>Plans once, using the CK3 installation's live coat-of-arms artwork directory.</summary>
    public static Ck3HeraldryAssetPackPlan Plan(
        Ck3CoatOfArmsCatalog catalog,
        string coatOfArmsGfxDirectory,
        Ck3HeraldryAssetPackOptions? options = null)
    {
        // Only a null catalog throws; a blank or invalid directory becomes a warning and planning
        // continues with no artwork root.
        if (catalog is null)
            throw new ArgumentNullException(nameof(catalog));

        // The default options use first icon id 700000, the lowest value ValidateOptions accepts,
        // and the stock material-name prefix.
        options ??= new Ck3HeraldryAssetPackOptions(700000, "jalledex_ck3_coa_");
        ValidateOptions(options);
        var issues = new List<Issue>();
        string? root = null;
        if (string.IsNullOrWhiteSpace(coatOfArmsGfxDirectory))
        {
            issues.Add(Warning("no CK3 coat-of-arms artwork directory was supplied"));
        }
        else
        {
            try
            {
                // This only builds the full path; existence is checked later by
                // TextureSourceIndex.Create, which warns when the directory is absent.
                root = Path.GetFullPath(coatOfArmsGfxDirectory);
            }
            catch (Exception exception)
                when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // root stays null, so both indexes come out empty and every texture resolves as
                // Missing.
                issues.Add(Warning(
                    $"CK3 coat-of-arms artwork path '{coatOfArmsGfxDirectory}' is invalid: {exception.Message}"));
            }
        }

        return PlanCore(catalog, root, options, issues);
    }

    /// <summary>
    /// Resolves the artwork directory from a chosen CK3 executable: two levels
    /// above it, under <c>game/gfx/coat_of_arms</c>.
    /// </summary>
    public static Ck3HeraldryAssetPackPlan PlanFromInstallation(
        Ck3CoatOfArmsCatalog catalog,
        string? ck3ExePath,
        Ck3HeraldryAssetPackOptions? options = null)
    {
        if (catalog is null)
            throw new ArgumentNullException(nameof(catalog));

        options ??= new Ck3HeraldryAssetPackOptions(700000, "jalledex_ck3_coa_");
        ValidateOptions(options);
        var issues = new List<Issue>();
        string? root = null;
        if (string.IsNullOrWhiteSpace(ck3ExePath))
        {
            issues.Add(Warning("no CK3 executable path was supplied for asset-pack planning"));
        }
        else
        {
            try
            {
                string explicitExe = Path.GetFullPath(ck3ExePath);
                // A missing executable is only a warning; the artwork root is still derived from
                // its path, so a planning run can proceed on the directory layout alone.
                if (!File.Exists(explicitExe))
                    issues.Add(Warning($"CK3 executable '{explicitExe}' does not exist"));

                // Example: '<install>/<launcher>/ck3.exe' gives launcher '<install>/<launcher>',
                // install '<install>' and root '<install>/game/gfx/coat_of_arms'. An executable
                // directly under a filesystem root has no grandparent, so installDirectory is null
                // and a warning is raised instead.
                string? launcherDirectory = Path.GetDirectoryName(explicitExe);
                string? installDirectory = launcherDirectory is null
                    ? null : Path.GetDirectoryName(launcherDirectory);
                if (installDirectory is null)
                    issues.Add(Warning($"cannot find CK3's install directory from '{explicitExe}'"));
                else
                    root = Path.Combine(installDirectory, "game", "gfx", "coat_of_arms");
            }
            catch (Exception exception)
                when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                issues.Add(Warning(
                    $"CK3 executable path '{ck3ExePath}' is invalid: {exception.Message}"));
            }
        }

        return PlanCore(catalog, root, options, issues);
    }

    /// <summary>
    /// Plans from the textures supplied by a running CK3 save's sources. Textures
    /// the campaign uses directly are always kept in the atlas.
    /// </summary>
    public static Ck3HeraldryAssetPackPlan PlanFromSources(
        Ck3CoatOfArmsCatalog catalog,
        Ck3HeraldrySources sources,
        Ck3HeraldryAssetPackOptions? options = null)
    {
        if (catalog is null)
            throw new ArgumentNullException(nameof(catalog));
        if (sources is null)
            throw new ArgumentNullException(nameof(sources));

        options ??= new Ck3HeraldryAssetPackOptions(700000, "jalledex_ck3_coa_");
        ValidateOptions(options);
        // No root and a fresh empty issue list are passed; with sources present, PlanCore indexes
        // textures from the sources instead of scanning a directory, so no directory warnings can
        // arise.
        return PlanCore(catalog, null, options, [], sources);
    }

    /// <summary>Deterministic planning core shared by every supported entry point.</summary>
    private static Ck3HeraldryAssetPackPlan PlanCore(
        Ck3CoatOfArmsCatalog catalog,
        string? root,
        Ck3HeraldryAssetPackOptions options,
        List<Issue> issues,
        Ck3HeraldrySources? sources = null)
    {
        // The planned definitions are realm-titled keys plus every definition key that a realm
        // title's dynamic or startup rules point to. They are deduplicated ordinally, restricted
        // to keys the catalog actually defines, and sorted so output is identical on every run.
        KeyValuePair<string, Ck3CoatOfArmsDefinition>[] definitions = catalog.Definitions.Keys
            .Where(IsSupportedRealmDefinition)
            .Concat(catalog.DynamicRules
                .Where(pair => IsSupportedRealmDefinition(pair.Key))
                .SelectMany(pair => pair.Value.Select(rule => rule.DefinitionKey)))
            .Concat(catalog.StartupRules
                .Where(pair => IsSupportedRealmDefinition(pair.Key))
                .SelectMany(pair => pair.Value.Select(rule => rule.DefinitionKey)))
            .Distinct(StringComparer.Ordinal)
            .Where(catalog.Definitions.ContainsKey)
            .Select(key => new KeyValuePair<string, Ck3CoatOfArmsDefinition>(
                key, catalog.Definitions[key]))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToArray();

        // references merges every texture mention by kind and canonical name; definitionKeys
        // records, per planned definition, the assets it needs for the coverage count at the end.
        var references = new Dictionary<AssetKey, ReferenceAccumulator>();
        var definitionKeys = new Dictionary<string, HashSet<AssetKey>>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, Ck3CoatOfArmsDefinition> definition in definitions)
        {
            var keys = new HashSet<AssetKey>();
            definitionKeys.Add(definition.Key, keys);
            AddDefinitionReferences(references, keys, definition.Key, definition.Value);
        }
        // This snapshot is taken before any other source adds references, so only textures of
        // planned definitions are required and can never be dropped; everything added below is
        // optional.
        var required = new HashSet<AssetKey>(references.Keys);
        // Remaining definitions contribute optional references under their own keys but get no
        // per-definition set, so they do not count toward coverage.
        foreach (KeyValuePair<string, Ck3CoatOfArmsDefinition> definition in catalog.Definitions)
        {
            if (!definitionKeys.ContainsKey(definition.Key))
                AddDefinitionReferences(references, null, definition.Key, definition.Value);
        }

        foreach (KeyValuePair<string, IReadOnlyList<string>> list in catalog.PatternLists)
        {
            // Named lists are labelled by their encoded list reference, so warnings and the plan
            // show which list wanted the texture.
            string listReference = Ck3CoatOfArmsListReference.Encode(list.Key);
            foreach (string texture in list.Value)
                AddReference(references, null, listReference,
                    Ck3HeraldryAssetKind.Pattern, texture);
        }

        foreach (KeyValuePair<string, IReadOnlyList<string>> list in catalog.ColoredEmblemLists)
        {
            string listReference = Ck3CoatOfArmsListReference.Encode(list.Key);
            foreach (string texture in list.Value)
                AddReference(references, null, listReference,
                    Ck3HeraldryAssetKind.ColoredEmblem, texture);
        }

        IEnumerable<(
            Ck3HeraldryAssetKind Kind,
            IReadOnlyDictionary<string, IReadOnlyList<string>> Lists)> templateLists =
        [
            (Ck3HeraldryAssetKind.Pattern, catalog.TemplatePatterns),
            (Ck3HeraldryAssetKind.ColoredEmblem, catalog.TemplateColoredEmblems)
        ];
        foreach (var (kind, lists) in templateLists)
        {
            foreach (KeyValuePair<string, IReadOnlyList<string>> list in lists)
            {
                foreach (string texture in list.Value)
                    AddReference(references, null, $"template {list.Key}", kind, texture);
            }
        }

        // Textures the running campaign names directly are preferred when the
        // atlas is over capacity; named-list references are skipped.
        var effectiveRequired = new HashSet<AssetKey>();
        // effectiveRequired is never merged into required: campaign textures stay optional and
        // only win priority when the atlas must be trimmed. List-name textures are skipped because
        // they name a list, not a file.
        foreach (Ck3HeraldryTextureUse use in sources?.InUse ?? Array.Empty<Ck3HeraldryTextureUse>())
        {
            if (!string.IsNullOrWhiteSpace(use.Texture) &&
                !Ck3CoatOfArmsListReference.TryGetListName(use.Texture, out _))
            {
                effectiveRequired.Add(
                    new AssetKey(use.Kind, CanonicalTexture(use.Kind, use.Texture)));
                AddReference(references, null, "the running campaign",
                    use.Kind, use.Texture);
            }
        }

        // When sources is null, the live artwork subdirectories are scanned, giving empty indexes
        // if root is null. Otherwise the indexes come only from the sources' .dds files.
        TextureSourceIndex patternIndex = sources is null
            ? TextureSourceIndex.Create(
                root is null ? null : Path.Combine(root, PatternsDirectoryName),
                "pattern", issues)
            : TextureSourceIndex.FromFiles(sources.TexturesIn("gfx/coat_of_arms/patterns", "*.dds"));
        TextureSourceIndex emblemIndex = sources is null
            ? TextureSourceIndex.Create(
                root is null ? null : Path.Combine(root, ColoredEmblemsDirectoryName),
                "colored-emblem", issues)
            : TextureSourceIndex.FromFiles(sources.TexturesIn("gfx/coat_of_arms/colored_emblems", "*.dds"));

        // Sorting by kind then ordinal texture fixes asset order, and with it every icon id and
        // atlas slot, independent of dictionary insertion order.
        ReferenceAccumulator[] orderedReferences = references.Values
            .OrderBy(reference => reference.Kind)
            .ThenBy(reference => reference.Texture, StringComparer.Ordinal)
            .ToArray();

        var assets = new List<Ck3HeraldryAssetPlan>(orderedReferences.Length);
        int assetsDroppedWithoutSource = 0;
        foreach (ReferenceAccumulator reference in orderedReferences)
        {
            SourceResolution resolution = reference.Kind == Ck3HeraldryAssetKind.Pattern
                ? patternIndex.Resolve(reference.Texture)
                : emblemIndex.Resolve(reference.Texture);
            bool optional = !required.Contains(
                new AssetKey(reference.Kind, reference.Texture));
            // An optional texture that is missing or ambiguous is dropped and counted. A required
            // one falls through and is kept even without a file, so its icon slots stay reserved.
            if (resolution.Status is not SourceResolutionStatus.Resolved && optional)
            {
                assetsDroppedWithoutSource++;
                issues.Add(Warning(
                    $"CK3 {KindLabel(reference.Kind)} texture '{reference.Texture}', named by " +
                    $"{DescribeDefinitions(reference.DefinitionKeys)}, " +
                    (resolution.Status == SourceResolutionStatus.Missing
                        ? "was not found"
                        : $"is ambiguous: {string.Join(", ", resolution.Candidates)}") +
                    "; left out of the atlas"));
                continue;
            }
            // Required assets reaching here unresolved are warned about and planned with a null
            // path.
            if (resolution.Status == SourceResolutionStatus.Missing)
            {
                issues.Add(Warning(
                    $"CK3 {KindLabel(reference.Kind)} texture '{reference.Texture}', referenced " +
                    $"by {DescribeDefinitions(reference.DefinitionKeys)}, was not found"));
            }
            else if (resolution.Status == SourceResolutionStatus.Ambiguous)
            {
                issues.Add(Warning(
                    $"CK3 {KindLabel(reference.Kind)} texture '{reference.Texture}', referenced " +
                    $"by {DescribeDefinitions(reference.DefinitionKeys)}, is ambiguous: " +
                    string.Join(", ", resolution.Candidates)));
            }

            // Size stays null when there is no resolved path or measurement fails; the coverage
            // byte total treats null as zero.
            long? byteSize = null;
            if (resolution.Path is not null)
            {
                try { byteSize = new FileInfo(resolution.Path).Length; }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    issues.Add(Warning(
                        $"could not measure CK3 texture '{resolution.Path}': {exception.Message}"));
                }
            }

            assets.Add(new Ck3HeraldryAssetPlan(
                reference.Kind,
                reference.Texture,
                resolution.Path,
                byteSize,
                reference.DefinitionKeys.ToArray()));
        }

        // Each asset takes two icons, one per mask channel. Every required asset survives the loop
        // above, so this is the floor the pack must hold; anything beyond 8192 icons (512 atlases
        // of 16) stops planning.
        long definitionInventory = assets.LongCount(asset =>
            required.Contains(new AssetKey(asset.Kind, asset.Texture))) * 2L;
        if (definitionInventory > 8192L)
        {
            throw new InvalidOperationException(
                $"the CK3 asset inventory needs {definitionInventory:N0} Bannerlord icon slots " +
                $"for its realm definitions alone, but JalleDex's private TPAC supports " +
                $"{512:N0} atlases and at most {8192:N0} icons");
        }
        // Trimming happens only when the whole inventory exceeds 8192 icons; otherwise every
        // surviving asset is kept.
        if (assets.Count * 2L > 8192L)
        {
            // A private third-party TPAC has one 4x4 grid per atlas and only 8192
            // icons. Keep the complete set of static-definition textures and fill
            // the rest with optional assets in sorted order, those the running
            // campaign uses first.
            int optionalCapacity = (int)((8192L - definitionInventory) / 2L);
            // Example: 3000 required assets use 6000 icons, leaving room for (8192 - 6000) / 2 =
            // 1096 optional assets.
            int optionalKept = 0;
            var keep = new HashSet<AssetKey>();
            // The first pass keeps campaign-used optional assets and the second keeps the rest,
            // both in sorted asset order until capacity is reached. Required keys are added on
            // both passes. Because keep.Add returns false for a key already kept, an asset is
            // never counted twice.
            foreach (bool preferCampaign in new[] { true, false })
            {
                foreach (Ck3HeraldryAssetPlan asset in assets)
                {
                    var key = new AssetKey(asset.Kind, asset.Texture);
                    if (required.Contains(key))
                        keep.Add(key);
                    else if (effectiveRequired.Contains(key) == preferCampaign &&
                        optionalKept < optionalCapacity &&
                        keep.Add(key))
                    {
                        ++optionalKept;
                    }
                }
            }

            // Filtering the sorted list keeps asset order, so trimming never reorders the
            // remaining ids.
            List<Ck3HeraldryAssetPlan> bounded = assets
                .Where(asset => keep.Contains(new AssetKey(asset.Kind, asset.Texture)))
                .ToList();
            // Trimmed assets are added to the same counter as unresolved drops, so the coverage
            // figure is the total of both.
            int textureDropped = assets.Count - bounded.Count;
            assetsDroppedWithoutSource += textureDropped;
            issues.Add(Warning(
                $"{textureDropped:N0} texture(s) named only by CK3's template lists and non-realm " +
                $"definitions were left out of the atlas: it holds {8192:N0} icons and the whole " +
                $"inventory needed {assets.Count * 2L:N0}; a coat of arms drawn from one of them " +
                $"keeps its culture banner"));
            assets = bounded;
        }

        long plannedIcons = assets.Count * 2L;
        // The last id is FirstIconId + plannedIcons - 1 and must not pass int.MaxValue; with
        // FirstIconId 700000, up to int.MaxValue - 699999 icons fit.
        if (plannedIcons > int.MaxValue - options.FirstIconId + 1L)
            throw new InvalidOperationException(
                "the CK3 asset inventory does not fit in Bannerlord's integer icon-id range");

        // The checked cast makes an oversized count throw rather than wrap.
        var masks = new List<Ck3HeraldryMaskPlan>(checked((int)plannedIcons));
        foreach (Ck3HeraldryAssetPlan asset in assets)
        {
            foreach (Ck3HeraldryMaskChannel channel in ChannelsFor(asset.Kind))
            {
                // Example: sequence 37 gives icon id FirstIconId + 37, atlas 2 and offset 5, then
                // 5 % 4 = 1 and 5 / 4 = 1 as the two grid coordinates. Because 16 is even, both
                // masks of one asset always fall in the same atlas.
                int sequence = masks.Count;
                int atlasIndex = sequence / 16;
                int offset = sequence % 16;
                // Mask identities are positional across two icons per asset.
                masks.Add(new Ck3HeraldryMaskPlan(
                    asset.Kind,
                    asset.Texture,
                    channel,
                    options.FirstIconId + sequence,
                    atlasIndex,
                    MaterialName(options, atlasIndex),
                    offset,
                    offset % 4,
                    offset / 4));
            }
        }

        // GroupBy keeps first-seen order and masks are added by rising atlas index, so atlases
        // come out in index order with no gaps.
        Ck3HeraldryAtlasPlan[] atlases = masks
            .GroupBy(mask => mask.AtlasIndex)
            .Select(group => new Ck3HeraldryAtlasPlan(
                group.Key,
                MaterialName(options, group.Key),
                group.ToArray()))
            .ToArray();

        // Keys are unique because assets were built from the deduplicated references dictionary.
        Dictionary<AssetKey, Ck3HeraldryAssetPlan> assetByKey = assets.ToDictionary(
            asset => new AssetKey(asset.Kind, asset.Texture));
        // A definition counts as resolvable only if it needs at least one asset and all of them
        // are sourced. One whose textures are all list references has an empty set and counts as
        // unresolvable. Every key in these sets is required, so the lookup cannot miss after
        // trimming.
        int resolvableDefinitions = definitionKeys.Count(pair =>
            pair.Value.Count > 0 &&
            pair.Value.All(key => assetByKey[key].SourceResolved));
        int assetsWithSource = assets.Count(asset => asset.SourceResolved);
        // Among the derived values are planned definitions minus resolvable ones, and unused slots
        // in the last atlas (atlases times 16 minus masks). Others are source bytes with unknown
        // sizes counted as zero, the number of named lists, kept optional assets, and total drops.
        var coverage = new Ck3HeraldryAssetPackCoverage(
            catalog.Definitions.Count,
            definitions.Length,
            resolvableDefinitions,
            definitions.Length - resolvableDefinitions,
            assets.Count(asset => asset.Kind == Ck3HeraldryAssetKind.Pattern),
            assets.Count(asset => asset.Kind == Ck3HeraldryAssetKind.ColoredEmblem),
            assets.Count,
            assetsWithSource,
            assets.Count - assetsWithSource,
            masks.Count(mask => mask.SourceKind == Ck3HeraldryAssetKind.Pattern),
            masks.Count(mask => mask.SourceKind == Ck3HeraldryAssetKind.ColoredEmblem),
            masks.Count,
            atlases.Length,
            masks.Count,
            atlases.Length * 16 - masks.Count,
            assets.Sum(asset => asset.SourceBytes ?? 0),
            catalog.PatternLists.Count + catalog.ColoredEmblemLists.Count,
            assets.Count(asset => !required.Contains(
                new AssetKey(asset.Kind, asset.Texture))),
            assetsDroppedWithoutSource);

        return new Ck3HeraldryAssetPackPlan(
            definitions.Select(pair => pair.Key).ToArray(),
            assets.ToArray(),
            masks.ToArray(),
            atlases,
            coverage,
            issues.ToArray());
    }

    /// <summary>Adds every resolvable pattern and emblem reference from one definition.</summary>
    private static void AddDefinitionReferences(
        Dictionary<AssetKey, ReferenceAccumulator> references,
        HashSet<AssetKey>? perDefinition,
        string definitionKey,
        Ck3CoatOfArmsDefinition definition)
    {
        // A list reference in the pattern or emblem slot names a list rather than a file and is
        // skipped here; the list's own textures are added by PlanCore.
        if (!Ck3CoatOfArmsListReference.TryGetListName(definition.Pattern, out _))
        {
            AddReference(
                references,
                perDefinition,
                definitionKey,
                Ck3HeraldryAssetKind.Pattern,
                definition.Pattern);
        }

        foreach (Ck3CoatOfArmsEmblem emblem in definition.Emblems)
        {
            if (!Ck3CoatOfArmsListReference.TryGetListName(emblem.Texture, out _))
            {
                AddReference(
                    references,
                    perDefinition,
                    definitionKey,
                    Ck3HeraldryAssetKind.ColoredEmblem,
                    emblem.Texture);
            }
        }
    }

    /// <summary>Merges one texture reference, keeping each related definition key.</summary>
    private static void AddReference(
        Dictionary<AssetKey, ReferenceAccumulator> references,
        HashSet<AssetKey>? perDefinition,
        string definitionKey,
        Ck3HeraldryAssetKind kind,
        string texture)
    {
        // The dedup key is kind plus canonical name under ordinal string equality, so names
        // differing only in case become separate assets even though resolution ignores case.
        string normalized = CanonicalTexture(kind, texture);
        var key = new AssetKey(kind, normalized);
        // The per-definition set gets the key even when the reference already exists from another
        // definition.
        perDefinition?.Add(key);
        if (!references.TryGetValue(key, out ReferenceAccumulator? reference))
        {
            reference = new ReferenceAccumulator(kind, normalized);
            references.Add(key, reference);
        }
        reference.DefinitionKeys.Add(definitionKey);
    }

    /// <summary>Canonicalizes CK3's optional paths while preserving author-supplied filenames.</summary>
    private static string CanonicalTexture(Ck3HeraldryAssetKind kind, string texture)
    {
        // Example: ' ./gfx\coat_of_arms\patterns\x.dds ' as a pattern becomes 'x.dds', while
        // 'sub/x.dds' is unchanged. Only these prefixes are removed, and the remaining case is
        // kept.
        string trimmed = texture.Trim().Replace('\\', '/');
        // The loop repeats, so './././x.dds' reduces to 'x.dds'.
        while (trimmed.StartsWith("./", StringComparison.Ordinal))
            trimmed = trimmed[2..];

        const string root = "gfx/coat_of_arms/";
        if (trimmed.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[root.Length..];

        // Only the prefix matching the kind is stripped; a pattern given as
        // 'colored_emblems/x.dds' keeps that prefix and is looked up under the pattern directory.
        string prefix = kind == Ck3HeraldryAssetKind.Pattern
            ? "patterns/"
            : "colored_emblems/";
        if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[prefix.Length..];
        return trimmed;
    }

    /// <summary>
    /// CK3's realm titles are a tier letter followed by an underscore
    /// (<c>c_</c>, <c>d_</c>, <c>e_</c>, <c>k_</c>); only these keys make up the
    /// required inventory.
    /// </summary>
    private static bool IsSupportedRealmDefinition(string key) =>
        key.Length > 2 && key[1] == '_' && key[0] is 'c' or 'd' or 'e' or 'k';

    /// <summary>
    /// Both kinds yield exactly two channels, which is why every icon count in PlanCore is the
    /// asset count times two.
    /// </summary>
    private static IReadOnlyList<Ck3HeraldryMaskChannel> ChannelsFor(Ck3HeraldryAssetKind kind) =>
        kind == Ck3HeraldryAssetKind.Pattern ? PatternChannels : ColoredEmblemChannels;

    /// <summary>Formats `jalledex_ck3_coa_000` with stable three-digit atlas numbering.</summary>
    private static string MaterialName(
        Ck3HeraldryAssetPackOptions options,
        int atlasIndex)
    {
        // D3 pads to at least three digits, so atlas 7 gives the prefix plus '007'. The 8192-icon
        // cap keeps indexes at 511 or below, so no name needs a fourth digit.
        return
            $"{options.MaterialNamePrefix}{atlasIndex:D3}";
    }

    /// <summary>User-facing kind label shared by warnings; manifests retain machine enum names.</summary>
    private static string KindLabel(Ck3HeraldryAssetKind kind)
    {
        // Any kind other than Pattern is labelled colored-emblem.
        return kind == Ck3HeraldryAssetKind.Pattern ? "pattern" : "colored-emblem";
    }

    /// <summary>Small deterministic warning summary of the definitions using a reference.</summary>
    private static string DescribeDefinitions(IReadOnlyCollection<string> definitions)
    {
        // DefinitionKeys is an ordinal SortedSet, so the single name shown is stable. A reference
        // always has at least one key because AddReference adds one on every call.
        return definitions.Count == 1
            ? $"'{definitions.First()}'"
            : $"{definitions.Count} definitions";
    }

    /// <summary>The pack may only describe icons in user space; never replace native ids.</summary>
    private static void ValidateOptions(Ck3HeraldryAssetPackOptions options)
    {
        // The 700000 floor is shared with the default options, so defaults always pass this check.
        if (options.FirstIconId < 700000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                options.FirstIconId,
                $"custom CK3 icon ids must start at or above {700000}");
        }

        if (string.IsNullOrWhiteSpace(options.MaterialNamePrefix))
            throw new ArgumentException("the material-name prefix cannot be blank", nameof(options));
    }

    private static Issue Warning(string message)
    {
        // Every issue the planner records is a warning; conditions that stop planning throw
        // instead.
        return new Issue(IssueSeverity.Warning, 0, message);
    }

    /// <summary>Identity of one canonical texture of one kind.</summary>
    private readonly record struct AssetKey(Ck3HeraldryAssetKind Kind, string Texture);

    /// <summary>Mutable deduplication state for one texture reference.</summary>
    private sealed class ReferenceAccumulator(Ck3HeraldryAssetKind kind, string texture)
    {
        /// <summary>Texture kind being accumulated.</summary>
        public Ck3HeraldryAssetKind Kind { get; } = kind;

        /// <summary>Canonical texture being accumulated.</summary>
        public string Texture { get; } = texture;

        /// <summary>Sorted for deterministic output.</summary>
        public SortedSet<string> DefinitionKeys { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Missing also covers texture names rejected as unsafe before any lookup.
    /// </summary>
    private enum SourceResolutionStatus
    {
        Resolved,
        Missing,
        Ambiguous
    }

    /// <summary>
    /// Path is set only when Resolved; Candidates lists every matching file so Ambiguous warnings
    /// can name them.
    /// </summary>
    private sealed record SourceResolution(
        SourceResolutionStatus Status,
        string? Path,
        IReadOnlyList<string> Candidates);

    /// <summary>Conservative lookup over every `.dds` below one optional CK3 artwork directory.</summary>
    private sealed class TextureSourceIndex
    {
        /// <summary>Exact canonical relative-path lookup.</summary>
        private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _relativePaths;

        /// <summary>Unqualified-filename lookup; ambiguity is reported rather than guessed.</summary>
        private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _fileNames;

        /// <summary>
        /// Both lookups compare keys case-insensitively, and each candidate list is in ordinal path
        /// order.
        /// </summary>
        private TextureSourceIndex(
            IReadOnlyDictionary<string, IReadOnlyList<string>> relativePaths,
            IReadOnlyDictionary<string, IReadOnlyList<string>> fileNames)
        {
            _relativePaths = relativePaths;
            _fileNames = fileNames;
        }

        /// <summary>Scans one side once, ordering candidates independently of filesystem enumeration.</summary>
        public static TextureSourceIndex Create(
            string? directory,
            string purpose,
            List<Issue> issues)
        {
            // A null directory means there is no root, which the caller already warned about, so
            // this returns an empty index silently.
            if (directory is null)
                return Empty();
            if (!Directory.Exists(directory))
            {
                issues.Add(Warning(
                    $"CK3 {purpose} directory '{directory}' does not exist"));
                return Empty();
            }

            string[] files;
            try
            {
                // The scan is recursive; sorting ordinally fixes candidate order regardless of how
                // the filesystem enumerates.
                files = Directory.GetFiles(directory, "*.dds", SearchOption.AllDirectories)
                    .OrderBy(path => path, StringComparer.Ordinal)
                    .ToArray();
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                issues.Add(Warning(
                    $"could not enumerate CK3 {purpose} directory '{directory}': {exception.Message}"));
                return Empty();
            }

            var relative = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var names = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                // Keys use forward slashes to match CanonicalTexture output. 'sub/x.dds' is
                // reached by its exact relative path, and also by its bare name 'x.dds' through
                // the name lookup.
                string relativePath = Path.GetRelativePath(directory, file).Replace('\\', '/');
                Add(relative, relativePath, file);
                Add(names, Path.GetFileName(file), file);
            }

            return new TextureSourceIndex(ToReadOnly(relative), ToReadOnly(names));
        }

        /// <summary>Indexes a pre-resolved file list under each texture name and under
        /// its file name, ordering candidates by path.</summary>
        public static TextureSourceIndex FromFiles(
            IReadOnlyList<(string Texture, string Path)> files)
        {
            var relative = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var names = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Texture names are taken from the sources as given and are not canonicalized here.
            foreach ((string texture, string path) in files.OrderBy(
                file => file.Path, StringComparer.Ordinal))
            {
                Add(relative, texture, path);
                Add(names, Path.GetFileName(path), path);
            }
            return new TextureSourceIndex(ToReadOnly(relative), ToReadOnly(names));
        }

        /// <summary>Resolves an exact relative path first, then this implementation's unique filename fallback.</summary>
        public SourceResolution Resolve(string texture)
        {
            // Unsafe names resolve as Missing without any lookup, so no absolute or upward path
            // can be matched.
            if (!IsSafeRelativeTexture(texture))
                return new SourceResolution(SourceResolutionStatus.Missing, null, Array.Empty<string>());
            if (_relativePaths.TryGetValue(texture, out IReadOnlyList<string>? candidates))
                return Result(candidates);
            // The filename fallback applies only to bare names; a name with a directory must match
            // exactly. Two files named 'x.dds' in different subfolders make a bare 'x.dds'
            // Ambiguous.
            if (!texture.Contains('/', StringComparison.Ordinal) && _fileNames.TryGetValue(
                texture, out candidates))
            {
                return Result(candidates);
            }
            return new SourceResolution(SourceResolutionStatus.Missing, null, Array.Empty<string>());
        }

        private static SourceResolution Result(IReadOnlyList<string> candidates)
        {
            // Candidate lists are never empty because Add creates a list only while adding a path,
            // so any count other than one means several files.
            return candidates.Count == 1
                ? new SourceResolution(SourceResolutionStatus.Resolved, candidates[0], candidates)
                : new SourceResolution(SourceResolutionStatus.Ambiguous, null, candidates);
        }

        /// <summary>Rejects absolute and upward path components before they enter a manifest.</summary>
        private static bool IsSafeRelativeTexture(string texture)
        {
            // Empty segments reject a leading '/', doubled slashes and a trailing '/'.
            // CanonicalTexture already strips a leading './', so a '.' caught here is an inner
            // segment.
            if (string.IsNullOrWhiteSpace(texture) ||
                Path.IsPathRooted(texture) ||
                texture.Split('/').Any(part => part is ".." or "." or ""))
            {
                return false;
            }
            return true;
        }

        /// <summary>Appends one candidate under a case-insensitive lookup key.</summary>
        private static void Add(
            Dictionary<string, List<string>> index,
            string key,
            string path)
        {
            if (!index.TryGetValue(key, out List<string>? paths))
            {
                paths = [];
                index.Add(key, paths);
            }
            paths.Add(path);
        }

        /// <summary>Freezes deterministic dictionaries for a completed source indexing pass.</summary>
        private static IReadOnlyDictionary<string, IReadOnlyList<string>> ToReadOnly(
            Dictionary<string, List<string>> source)
        {
            // Lists are copied to arrays so the index cannot change after construction.
            return source.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<string>)pair.Value.ToArray(),
                StringComparer.OrdinalIgnoreCase);
        }

        private static TextureSourceIndex Empty()
        {
            // These use the same case-insensitive comparers as a real index, and Resolve on this
            // empty index always reports Missing.
            return new TextureSourceIndex(
                new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase));
        }
    }
}
