using System.Diagnostics;
using System.Text;
using JalleDex.Core;
using JalleDex.Orchestration.Engine.Shaders;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// Builds and keeps the shaders the "Shogunate Edition" needs: the Sengoku culture packs and
/// ShōgunsBlade, both on Bannerlord. With these in place, <i>Play</i> never has to compile one.
/// It has its own store beside ShōgunsBlade's, with its own record and folder. Its inputs are
/// both modules' build records, Bannerlord's build, the preparation's version and the engine's
/// quality level, all hashed into one identity. The shaders are installed into Bannerlord's
/// shader cache.
/// </summary>
public static class ShogunateEditionShaders
{
    /// <summary>The record of what this edition has prepared, sitting with the others.</summary>
    public const string RecordFile = "shogunate-edition-shaders.txt";

    /// <summary>The folder the prepared shaders live in, as compiled blobs the store then indexes.</summary>
    public const string StoreFolder = "shogunate-edition-shaders";

    /// <summary>The store's own index, listing what it holds and which blob serves which.</summary>
    public const string StoreIndex = "shaders.txt";

    /// <summary>
    /// Grows when the preparation changes, so that a store prepared by an older version is rebuilt
    /// rather than handed back. A store is valid only for this version and for the exact inputs it
    /// was prepared from.
    /// </summary>
    public const int Version = 2;

    /// <summary>How far preparing has come: the fraction done, the step, and the count within it.</summary>
    public readonly record struct Progress(double Fraction, ShaderPreparationStep Step, int Done, int Of);

    /// <summary>
    /// The identity of what is prepared. It covers the build records of this edition and of
    /// ShōgunsBlade, Bannerlord's build, the version and the quality level. Each input is
    /// length-prefixed, so no two sets of inputs hash alike. Null when any of those cannot be read.
    /// </summary>
    public static string? Identity(string bannerlord, string? engineConfig = null)
    {
        try
        {
            string edition = Path.Combine(ShogunateEditionInstall.ModuleFolder(bannerlord), "ModuleData/sbse-build.json");
            string shogun = Path.Combine(ShogunsBladeInstall.ModuleFolder(bannerlord), "ModuleData/shogunsblade-build.json");
            if (!File.Exists(edition) || !File.Exists(shogun)) return null;
            string? native = GameShaderCache.Build(bannerlord);
            if (native == null) return null;
            using var hasher = System.Security.Cryptography.SHA256.Create();
            byte[][] inputs =
            {
                File.ReadAllBytes(edition),
                File.ReadAllBytes(shogun),
                Encoding.UTF8.GetBytes(native),
                Encoding.UTF8.GetBytes(Version.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                Encoding.UTF8.GetBytes(GameShaderCache.QualityBits(engineConfig ?? GameShaderCache.EngineConfig)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture)),
            };
            foreach (byte[] input in inputs)
            {
                // Each input is preceded by its length in bytes, so that shifting bytes from one
                // input to the next changes the hash. Without it, "ab" then "c" would hash the
                // same as "a" then "bc".
                byte[] length = BitConverter.GetBytes(input.Length);
                hasher.TransformBlock(length, 0, length.Length, null, 0);
                hasher.TransformBlock(input, 0, input.Length, null, 0);
            }
            // The hash is only final, and Hash only set, once this empty final block is passed.
            hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Convert.ToHexString(hasher.Hash).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static readonly PreparedShaderStore Own = new PreparedShaderStore(RecordFile, StoreFolder);

    /// <summary>
    /// The prepared shaders a data folder holds, or null when it holds none that can be read.
    /// </summary>
    public static PreparedShaders? Read(string dataRoot) => Read(dataRoot, Own);

    internal static PreparedShaders? Read(string dataRoot, PreparedShaderStore from)
    {
        try
        {
            string record = Path.Combine(dataRoot, from.RecordFile);
            if (!File.Exists(record)) return null;
            // Lines are split at the first '=' only, lines without one are ignored, and for a
            // repeated key the last line wins.
            var values = File.ReadAllLines(record).Select(line => line.Split('=', 2))
                .Where(pair => pair.Length == 2).GroupBy(pair => pair[0].Trim(), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last()[1].Trim(), StringComparer.Ordinal);
            // A missing or unparsable number reads as 0.
            int Whole(string key) => values.TryGetValue(key, out var text)
                && int.TryParse(text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int number) ? number : 0;
            // Only identity and index are required. Without them the record is treated as absent.
            if (!values.TryGetValue("identity", out string? identity) || identity.Length == 0
                || !values.TryGetValue("index", out string? index) || index.Length == 0) return null;
            // A missing or unreadable time becomes DateTime.MinValue. RoundtripKind keeps the UTC
            // kind written with the "O" format.
            DateTime when = values.TryGetValue("utc", out string? text)
                && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime value) ? value : DateTime.MinValue;
            return new PreparedShaders(identity, index, Whole("shaders"), Whole("compiled"), Whole("seconds"), when);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Whether the store was prepared for exactly these inputs and is still present and unaltered.
    /// This is the test <c>Play</c> uses.
    /// </summary>
    public static bool Prepared(string dataRoot, string bannerlord, string? engineConfig = null)
        => Prepared(dataRoot, Identity(bannerlord, engineConfig), Own);

    internal static bool Prepared(string dataRoot, string? identity, PreparedShaderStore from)
    {
        if (identity is null || Read(dataRoot, from) is not { } record || record.Identity != identity) return false;
        string index = Path.Combine(dataRoot, from.Folder, StoreIndex);
        // The store must be present and its index unchanged since the record was written. The
        // blobs themselves are checked against their names only when installed.
        try { return File.Exists(index) && Digest(File.ReadAllBytes(index)) == record.Index; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Builds the store: the shaders this edition needs, compiled for this configuration, and kept.</summary>
    public static ShaderPreparationOutcome Prepare(
        string dataRoot, string bannerlord, Action<Progress>? progress = null,
        CancellationToken cancel = default, int threads = 0, string? engineConfig = null)
    {
        var clock = Stopwatch.StartNew();
        // The same configuration feeds both the identity and the quality bits, so the store
        // matches what was compiled.
        string configText = engineConfig ?? GameShaderCache.EngineConfig;
        string identity = Identity(bannerlord, configText) ?? throw new InvalidOperationException(
            "the Sengoku culture packs and ShōgunsBlade must both be built, and Bannerlord's build readable, before their shaders are prepared");
        progress?.Invoke(new Progress(0, ShaderPreparationStep.Reading, 0, 0));
        var keys = Needed(bannerlord, GameShaderCache.QualityBits(configText), out _);
        cancel.ThrowIfCancellationRequested();
        // By default one processor is left free, for example 7 workers on 8 processors, and never
        // fewer than 1.
        return Prepare(dataRoot, bannerlord, identity, keys, clock, progress, cancel,
            threads > 0 ? threads : Math.Max(1, Environment.ProcessorCount - 1));
    }

    internal static ShaderPreparationOutcome Prepare(
        string dataRoot, string bannerlord, string identity, IReadOnlyList<ShaderKey> keys,
        Stopwatch clock, Action<Progress>? progress, CancellationToken cancel, int workers, PreparedShaderStore? into = null)
    {
        using var compiler = new GameShaderCompiler(bannerlord);
        return Prepare(dataRoot, identity, keys, compiler.Preprocess, compiler.Compile,
            clock, progress, cancel, workers, into);
    }

    internal static ShaderPreparationOutcome Prepare(
        string dataRoot, string identity, IReadOnlyList<ShaderKey> keys,
        Func<ShaderKey, byte[]> preprocess, Func<ShaderKey, byte[]> compile,
        Stopwatch clock, Action<Progress>? progress, CancellationToken cancel, int workers, PreparedShaderStore? into = null)
    {
        // Render each key's source and group together the keys that render the same source, so
        // that each distinct source is compiled only once.
        var texts = new System.Collections.Concurrent.ConcurrentDictionary<ShaderKey, string>();
        var failures = new System.Collections.Concurrent.ConcurrentBag<string>();
        // Counts keys lost, not sources. failures holds one message per failed key or group.
        int lost = 0;
        // Progress runs 0 to 0.3 while sorting, 0.3 to 0.98 while compiling, and 0.98 to 1 while
        // writing.
        Run(keys, workers, cancel, key =>
        {
            try
            {
                byte[] source = preprocess(key);
                // The stage is part of the text, so the same source used by two stages is never
                // merged into one compile. A key whose preprocessing fails is left out of texts
                // and counted in lost.
                texts[key] = key.Stage.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + Digest(source);
            }
            catch (InvalidOperationException ex) { failures.Add(ex.Message); Interlocked.Increment(ref lost); }
        }, done => progress?.Invoke(new Progress(0.3 * done / Math.Max(1, keys.Count), ShaderPreparationStep.Sorting, done, keys.Count)));
        var groups = texts.GroupBy(pair => pair.Value, StringComparer.Ordinal)
            .Select(group => group.Select(pair => pair.Key).ToList()).ToList();
        // One compile per distinct source, in parallel.
        var compiled = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
        Run(groups, workers, cancel, group =>
        {
            // Only the group's first key is compiled, and the blob serves every key in the group.
            // A failure therefore costs the whole group, which is why lost grows by group.Count.
            try { compiled[texts[group[0]]] = compile(group[0]); }
            catch (InvalidOperationException ex) { failures.Add(ex.Message); Interlocked.Add(ref lost, group.Count); }
        }, done => progress?.Invoke(new Progress(0.3 + 0.68 * done / Math.Max(1, groups.Count), ShaderPreparationStep.Compiling, done, groups.Count)));
        cancel.ThrowIfCancellationRequested();
        // A few failures among thousands of shaders are tolerated. Beyond that, the store is not
        // worth keeping.
        if (lost > Math.Max(10, keys.Count / 100))
        {
            throw new InvalidOperationException(
                $"{lost:N0} of the {keys.Count:N0} shaders would not compile, the first: {failures.First()}");
        }
        // Each key is filed under the game's own key and shares the blob of the source it rendered.
        progress?.Invoke(new Progress(0.98, ShaderPreparationStep.Writing, 0, 0));
        var shaders = new List<(GameShaderCache.Key, byte[])>();
        foreach (ShaderKey key in keys)
        {
            // Keys that failed to preprocess or compile have no blob and are left out of the
            // store.
            if (texts.TryGetValue(key, out string? text) && compiled.TryGetValue(text, out byte[]? blob))
                shaders.Add((GameShaderCache.Key.Of(key), blob));
        }
        var (shipped, compiledShaders) = Keep(dataRoot, identity, shaders, (int)Math.Round(clock.Elapsed.TotalSeconds), into ?? Own);
        progress?.Invoke(new Progress(1, ShaderPreparationStep.Writing, 0, 0));
        return new ShaderPreparationOutcome(shipped, compiledShaders, groups.Count, failures.Count,
            (int)Math.Round(clock.Elapsed.TotalSeconds),
            failures.FirstOrDefault())
        { Needed = keys.Count, Lost = lost };
    }

    /// <summary>
    /// Files the compiled shaders as loose blobs named by their content, in a working folder that
    /// then replaces the store. After that it indexes them and writes the record of what they are,
    /// and that record is written last.
    /// </summary>
    public static (int Shaders, int Compiled) Keep(string dataRoot, string identity,
        IEnumerable<(GameShaderCache.Key Key, byte[] Shader)> shaders, int seconds)
        => Keep(dataRoot, identity, shaders, seconds, Own);

    internal static (int Shaders, int Compiled) Keep(string dataRoot, string identity,
        IEnumerable<(GameShaderCache.Key Key, byte[] Shader)> shaders, int seconds, PreparedShaderStore into)
    {
        string destination = Path.Combine(dataRoot, into.Folder);
        // The working folder sits beside the destination with a random eight-character suffix.
        // Separate runs don't share it, and the move below stays within one folder.
        string working = destination + "." + Guid.NewGuid().ToString("n")[..8];
        Directory.CreateDirectory(working);
        var index = new StringBuilder();
        var written = new HashSet<string>(StringComparer.Ordinal);
        int kept = 0;
        // Sorting by every key field makes the index byte-for-byte the same for the same shaders.
        // Its digest in the record is then repeatable.
        foreach (var (key, bytes) in shaders.OrderBy(s => s.Key.Hash).ThenBy(s => s.Key.VertexDeclaration)
                     .ThenBy(s => s.Key.Options).ThenBy(s => s.Key.System).ThenBy(s => s.Key.Stage))
        {
            string digest = Digest(bytes);
            // Blobs are named by the SHA-256 of their content, so identical compiled output is
            // written once however many keys share it.
            if (written.Add(digest)) File.WriteAllBytes(Path.Combine(working, digest + ".dxbc"), bytes);
            // The index has six space-separated fields per line. Install parses exactly this
            // layout back.
            index.Append(FormattableString.Invariant(
                $"{key.Hash:x8} {key.VertexDeclaration} {key.Options:x16} {key.System:x8} {key.Stage} {digest}\n"));
            kept++;
        }
        byte[] manifest = Encoding.UTF8.GetBytes(index.ToString());
        File.WriteAllBytes(Path.Combine(working, StoreIndex), manifest);
        // The order matters. Delete the old store, move the finished one into place, and write the
        // record last. If this is cut short at any point, the old record's index digest no longer
        // matches, so Prepared returns false and nothing half-written is used.
        if (Directory.Exists(destination)) Directory.Delete(destination, recursive: true);
        Directory.Move(working, destination);
        AtomicFile.WriteAllText(Path.Combine(dataRoot, into.RecordFile),
            "identity=" + identity + "\n" +
            "index=" + Digest(manifest) + "\n" +
            "shaders=" + kept.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
            "compiled=" + written.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
            "seconds=" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
            "utc=" + DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "\n");
        // Kept counts index entries. The second value counts distinct blobs written.
        return (kept, written.Count);
    }

    /// <summary>
    /// Every shader the two modules' items may need that Bannerlord's shipped cache lacks. These
    /// are the materials of their item meshes, found in both modules' packages, which are read
    /// together with Bannerlord's native packages, and in both modules' <c>ModuleData/</c> folders.
    /// </summary>
    public static IReadOnlyList<ShaderKey> Needed(string bannerlord, uint quality, out GameShaderCache.SackIndex sack)
    {
        string[] modules = { ShogunateEditionInstall.ModuleFolder(bannerlord), ShogunsBladeInstall.ModuleFolder(bannerlord) };
        string native = Path.Combine(bannerlord, "Modules", "Native", "AssetPackages");
        var sources = modules.SelectMany(m => Glob(Path.Combine(m, "AssetPackages"))).ToList();
        // Native packages are added only to resolve materials. Shaders are sought in the modules'
        // own packages.
        var all = sources.Concat(Glob(native)).ToList();
        ShaderAssets assets = ShaderAssets.Read(
            Path.Combine(native, "core.tpac"),
            all,
            ShaderAssets.Sources(bannerlord),
            sources);
        var items = ItemShaderSources.Read(modules.Select(m => Path.Combine(m, "ModuleData")));
        sack = GameShaderCache.ReadSack(GameShaderCache.Sack(bannerlord), true);
        return Needed(assets, items, sack.Keys, quality);
    }

    /// <summary>Every shader the given items' meshes and overridden materials need, keyed as the game keys its own.</summary>
    public static IReadOnlyList<ShaderKey> Needed(
        ShaderAssets assets, IEnumerable<ItemShaderSource> items,
        ISet<GameShaderCache.Key> shipped, uint quality)
    {
        // Keys are deduplicated by identity, and the first one found is kept.
        var keys = new Dictionary<(uint, ushort, ulong, uint, byte), ShaderKey>();
        void Add(IEnumerable<ShaderKey> found)
        {
            foreach (var key in found)
            {
                // Shaders the game's cache already ships are never prepared again.
                if (!shipped.Contains(GameShaderCache.Key.Of(key))) keys.TryAdd(key.Identity, key);
            }
        }
        foreach (ItemShaderSource item in items)
        {
            foreach (ShaderMaterial material in item.Meshes.SelectMany(mesh =>
                         assets.MaterialsOf(mesh) ?? Array.Empty<Guid>())
                     .Distinct().Where(assets.IsOwn).Select(assets.Material).OfType<ShaderMaterial>().ToList())
            {
                // The option bits are set only for items that use a team colour or tableau.
                ulong options = (item.TeamColor ? material.Shader.Bit("use_double_colormap_with_mask_texture") : 0UL)
                    | (item.Tableau ? material.Shader.Bit("use_tableau_blending") : 0UL);
                // Skinned materials need both the unskinned and the skinned variant.
                foreach (bool skinned in material.Skinned ? new[] { false, true } : new[] { false })
                {
                    Add(ShaderKeyModel.Preload(material, skinned, quality));
                    Add(ShaderKeyModel.Spawn(material, skinned, quality, options));
                }
            }
            foreach (string name in item.MaterialOverrides)
            {
                if (assets.MaterialNamed(name) is { } stock && assets.IsOwn(stock)
                    && assets.Material(stock) is { } material)
                {
                    // Overridden materials get only the unskinned spawn shader, with no options.
                    Add(ShaderKeyModel.Spawn(material, false, quality, 0));
                }
            }
        }
        return keys.Values.ToList();
    }

    /// <summary>
    /// Merges this edition's prepared shaders into Bannerlord's shader cache, so that Play compiles
    /// none for the packages of either module. Null when they are not prepared for this exact
    /// install.
    /// </summary>
    public static GameShaderCache.InstallOutcome? Install(string dataRoot, string bannerlord, IEnumerable<string> moduleIds,
        string? cacheFolder = null, string? engineConfig = null)
        => Install(dataRoot, bannerlord, moduleIds, Prepared(dataRoot, bannerlord, engineConfig), Own, cacheFolder, engineConfig);

    internal static GameShaderCache.InstallOutcome? Install(string dataRoot, string bannerlord, IEnumerable<string> moduleIds,
        bool prepared, PreparedShaderStore from, string? cacheFolder = null, string? engineConfig = null)
    {
        if (!prepared || GameShaderCache.Build(bannerlord) is not { } build) return null;
        string store = Path.Combine(dataRoot, from.Folder);
        var shipped = new List<(GameShaderCache.Key, Func<byte[]>)>();
        var blobs = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Blobs are loaded lazily and cached by digest, so a blob shared by many keys is read
        // once. A blob whose content no longer matches its name stops the install with
        // InvalidDataException.
        byte[] Read(string digest)
        {
            if (!blobs.TryGetValue(digest, out var bytes))
            {
                bytes = File.ReadAllBytes(Path.Combine(store, digest + ".dxbc"));
                if (!string.Equals(Digest(bytes), digest, StringComparison.Ordinal))
                    throw new InvalidDataException($"the prepared shader {digest}.dxbc is not the one that was prepared");
                blobs[digest] = bytes;
            }
            return bytes;
        }
        foreach (string line in File.ReadLines(Path.Combine(store, StoreIndex)))
        {
            string[] fields = line.Split(' ');
            // Lines without exactly six fields are skipped.
            if (fields.Length != 6) continue;
            var key = new GameShaderCache.Key(
                uint.Parse(fields[0], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture),
                ushort.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture),
                ulong.Parse(fields[2], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture),
                uint.Parse(fields[3], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture),
                byte.Parse(fields[4], System.Globalization.CultureInfo.InvariantCulture));
            string digest = fields[5];
            shipped.Add((key, () => Read(digest)));
        }
        // Reading the sack and installing into the cache are done by the shared cache
        // (see GameShaderCache.Install). This method only supplies the prepared shaders.
        var sack = GameShaderCache.ReadSack(GameShaderCache.Sack(bannerlord), false);
        string config = engineConfig ?? GameShaderCache.EngineConfig;
        return GameShaderCache.Install(cacheFolder ?? GameShaderCache.Folder, sack, build, moduleIds, shipped,
            GameShaderCache.KeepsCacheOnModuleChange(config), GamesOwn(bannerlord));
    }

    /// <summary>
    /// Whether a shader hash belongs to Bannerlord itself, meaning it is in the set defined by the
    /// native core package and Bannerlord's shader sources. Null when that set cannot be read or is
    /// empty, in which case no shader is told apart.
    /// </summary>
    public static Func<uint, bool>? GamesOwn(string bannerlord)
    {
        try
        {
            var owned = ShaderAssets.GameShaderHashes(
                ShaderAssets.CoreTpac(bannerlord), ShaderAssets.Sources(bannerlord));
            // An empty set returns null, as if it could not be read.
            return owned.Count > 0 ? owned.Contains : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or OverflowException) { return null; }
    }

    /// <summary>
    /// Ordinal, case-insensitive sorting keeps the package order the same from run to run.
    /// </summary>
    private static IEnumerable<string> Glob(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder, "*.tpac").OrderBy(p => p, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>();

    /// <summary>
    /// Lowercase hex, matching the blob file names and the record's index value.
    /// </summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Runs the work on a few background threads, one item at a time, and reports progress four times a second.</summary>
    private static void Run<T>(IReadOnlyList<T> items, int threads, CancellationToken cancel, Action<T> work, Action<int> done)
    {
        // Starts at -1 so that the first Increment hands out index 0. Each index is claimed
        // atomically, so each item is worked once.
        int next = -1, finished = 0;
        var errors = new System.Collections.Concurrent.ConcurrentBag<Exception>();
        // There are never more threads than items, and always at least one, even for an empty
        // list.
        var pool = Enumerable.Range(0, Math.Min(threads, Math.Max(1, items.Count))).Select(_ => new Thread(() =>
        {
            try
            {
                // Cancellation is checked before each item is claimed, so an item already started
                // runs to completion.
                for (int index; !cancel.IsCancellationRequested && (index = Interlocked.Increment(ref next)) < items.Count;)
                {
                    work(items[index]);
                    Interlocked.Increment(ref finished);
                }
            }
            catch (Exception ex) { errors.Add(ex); }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }).ToList();
        foreach (var thread in pool) thread.Start();
        while (pool.Any(w => w.IsAlive)) { done(Volatile.Read(ref finished)); Thread.Sleep(250); }
        done(Volatile.Read(ref finished));
        // Worker errors are raised before cancellation.
        if (!errors.IsEmpty) throw new AggregateException(errors);
        cancel.ThrowIfCancellationRequested();
    }
}
