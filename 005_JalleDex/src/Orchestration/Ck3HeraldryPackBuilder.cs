/*
 * Builds or reuses a cached heraldry pack from a CK3 installation or supplied sources. The pack is
 * a set of DDS texture atlases, a BannerIcons XML overlay and a manifest.json, all in one output
 * directory. A SHA-256 fingerprint covers the catalog definitions, every source asset's size,
 * timestamp and content, and the mask layout. That fingerprint names the output files and decides
 * whether the existing cache can be kept. A rebuild renders the atlases, writes them, the XML and
 * finally the manifest through temp-file replaces, validates the result exactly as a cached pack
 * is validated, and only then deletes generated files the new manifest no longer names. Every
 * failure except a few fatal runtime exceptions becomes a Critical issue in the returned result
 * instead of an exception.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

public static partial class Ck3HeraldryPackBuilder
{
    /// <summary>
    /// Guards the whole build in EnsureGenerated. It is static, so it serializes builds only within
    /// this process, not across processes that share an output directory.
    /// </summary>
    private static readonly object BuildLock = new();
    /// <summary>
    /// Fed first into every fingerprint. Changing this string changes every fingerprint and file
    /// token, so every existing cache fails validation and is rebuilt.
    /// </summary>
    private const string GeneratorFingerprintVersion = "JalleDex.CK3Heraldry/5";
    /// <summary>
    /// Number of leading characters of the lowercase hex fingerprint used as the file-name token in
    /// CreateManifest.
    /// </summary>
    private const int FingerprintFileNameCharacters = 16;
    /// <summary>
    /// DDS magic value expected in the first four bytes of every atlas, read little-endian by
    /// TryValidateAtlas.
    /// </summary>
    private const uint DdsMagic = 0x20534444U;

    /// <summary>
    /// Public entry point. It holds BuildLock for the whole check-or-build, so two callers in one
    /// process never write the same directory at once.
    /// </summary>
    public static Ck3HeraldryPackBuildResult EnsureGenerated(
        string ck3ExePath,
        string? outputDirectory = null,
        bool force = false,
        int atlasSize = 512,
        Func<Ck3CoatOfArmsLoadResult>? loadCatalog = null,
        IProgress<Ck3HeraldryProgress>? progress = null,
        Ck3HeraldrySources? sources = null)
    {
        // The builder commits multiple artefacts in sequence into one output
        // directory, so the complete build is serialized within the process.
        lock (BuildLock)
        {
            return EnsureGeneratedCore(ck3ExePath, outputDirectory, force, atlasSize, loadCatalog, progress, sources);
        }
    }

    /// <summary>
    /// Works in stages: validate inputs, load the catalog and plan, fingerprint, try the cache,
    /// else render, write, revalidate and clean up. The counters and fingerprint are kept outside
    /// the try so that every early Failed return reports whatever had been computed so far.
    /// </summary>
    private static Ck3HeraldryPackBuildResult EnsureGeneratedCore(
        string? ck3ExePath,
        string? outputDirectory,
        bool force,
        int atlasSize,
        Func<Ck3CoatOfArmsLoadResult>? loadCatalog,
        IProgress<Ck3HeraldryProgress>? progress,
        Ck3HeraldrySources? sources)
    {
        var root = outputDirectory ?? Ck3HeraldryPackPath.DefaultDirectory;
        var definitionCount = 0;
        var assetCount = 0;
        var iconCount = 0;
        var atlasCount = 0;
        string? fingerprint = null;
        var issues = new List<Issue>();

        try
        {
            // Rejects sizes that are zero, negative or not a multiple of 4. For example, 512
            // passes, while 510 fails because 510 % 4 is 2.
            if (atlasSize <= 0 || atlasSize % 4 != 0)
            {
                return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                    $"CK3 heraldry atlas size {atlasSize} must be positive and divisible by " +
                    4);
            }
            // Validate builder-owned inputs before touching the filesystem. The caller may
            // not have supplied an existing CK3 executable (e.g. a server-only environment),
            // so that must never transform the cache path into an exception.
            if (string.IsNullOrWhiteSpace(ck3ExePath))
            {
                return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                    "no CK3 executable path was supplied for heraldry generation");
            }
            if (string.IsNullOrWhiteSpace(root))
            {
                return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                    "no output directory was supplied for heraldry generation");
            }
            // The root is normalized to a full path without a trailing separator.
            // CleanupStaleGeneratedFiles compares it with Path.GetDirectoryName of each file,
            // which has no trailing separator. Failed returns before this line report the root
            // exactly as supplied.
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var fullExePath = Path.GetFullPath(ck3ExePath);
            if (!File.Exists(fullExePath))
            {
                return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                    $"CK3 executable '{fullExePath}' does not exist");
            }

            // A loadCatalog delegate takes precedence over both loaders. If the delegate returns
            // null, the ?? falls back to the installation or source-file loader as if no delegate
            // had been given.
            var catalogResult = loadCatalog?.Invoke() ??
                                (sources is null
                                    ? Ck3CoatOfArmsCatalog.LoadFromInstallation(fullExePath)
                                    : Ck3CoatOfArmsCatalog.LoadFromFiles(sources.Files));
            issues.AddRange(catalogResult.Issues);
            var plan = sources is null
                ? Ck3HeraldryAssetPackPlanner.PlanFromInstallation(catalogResult.Catalog, fullExePath)
                : Ck3HeraldryAssetPackPlanner.PlanFromSources(catalogResult.Catalog, sources);
            issues.AddRange(plan.Issues);
            definitionCount = plan.Coverage.SelectedDefinitionCount;
            assetCount = plan.Coverage.UniqueAssetCount;
            iconCount = plan.Coverage.PlannedMaskCount;
            atlasCount = plan.Coverage.AtlasCount;

            // A plan missing any of the four counts has nothing to publish, so it fails before any
            // fingerprinting or file work.
            if (definitionCount == 0 || assetCount == 0 || iconCount == 0 || atlasCount == 0)
            {
                return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                    "CK3 supplied no county, duchy, kingdom, or empire heraldry assets to generate");
            }
            // Any unresolved source texture fails the whole build instead of publishing a pack
            // with gaps.
            if (plan.Coverage.MissingAssetCount != 0)
            {
                return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                    $"CK3 heraldry generation is missing {plan.Coverage.MissingAssetCount:N0} " +
                    "referenced source asset(s)");
            }

            // This notice is added on both the cached and rebuilt paths, so callers always see the
            // coverage summary.
            issues.Add(new Issue(IssueSeverity.Notice, 0,
                $"CK3 heraldry atlas: {assetCount:N0} textures in {atlasCount:N0} atlases, " +
                $"{iconCount:N0} of {8192:N0} icons; " +
                $"{plan.Coverage.WantedOnlyAssetCount:N0} of the textures are named only by " +
                $"CK3's {plan.Coverage.TemplateListCount:N0} template lists and its non-realm " +
                "definitions, which is what a coat of arms CK3 generates is drawn from"));
            // The fingerprint is taken before rendering and compared again afterwards. The
            // expected manifest and the XML bytes are derived from the plan so that the cache
            // check can compare them exactly.
            fingerprint = ComputeFingerprint(catalogResult.Catalog, plan, atlasSize);
            var expected = CreateManifest(plan, fingerprint, atlasSize);
            var bannerIconsXml = CreateBannerIconsXml(plan);
            var cacheReplacementReason = string.Empty;
            // With force set, the cache is never consulted and the pack is always rebuilt. When
            // the cache is valid, cleanup still runs and a completed Atlas progress report is
            // sent, so callers see the same end state as after a build.
            if (!force && TryValidateCache(root, expected, bannerIconsXml, atlasSize, out var existingBytes,
                    out cacheReplacementReason))
            {
                CleanupStaleGeneratedFiles(root, expected, issues);
                progress?.Report(new Ck3HeraldryProgress(Ck3HeraldryStage.Atlas, atlasCount, atlasCount));
                return new Ck3HeraldryPackBuildResult(root, Rebuilt: false, Cached: true,
                    definitionCount, assetCount, iconCount, atlasCount, existingBytes, fingerprint, issues.ToArray());
            }
            // Only reports a rebuild when a manifest was present. A first build with no
            // manifest.json adds no notice.
            if (!force && File.Exists(Path.Combine(root, "manifest.json")))
            {
                issues.Add(new Issue(IssueSeverity.Notice, 0,
                    $"the existing CK3 heraldry cache did not match and was rebuilt ({cacheReplacementReason})"));
            }

            var atlases = Ck3HeraldryAtlasRenderer.Render(plan, atlasSize, progress);
            // Fingerprint all bytes again after rendering; a source changed mid-render
            // must not be published under its stale fingerprint.
            var freshFingerprint = ComputeFingerprint(catalogResult.Catalog, plan, atlasSize);
            // A mismatch aborts before anything is written, so the directory keeps its previous
            // pack.
            if (!string.Equals(fingerprint, freshFingerprint, StringComparison.Ordinal))
            {
                return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                    "a CK3 heraldry source changed while its atlas was being rendered; " +
                    "generation will retry on the next launch");
            }
            Directory.CreateDirectory(root);
            var materialsByName = expected.Materials.ToDictionary(material => material.Name, StringComparer.Ordinal);
            // Materials are matched by name to decide each atlas's file. A rendered atlas whose
            // material the manifest lacks throws. The fail-soft handler below turns that into a
            // Failed result, after earlier atlases may already be written.
            foreach (var rendered in atlases.OrderBy(value => value.AtlasIndex))
            {
                if (!materialsByName.TryGetValue(rendered.MaterialName, out var material))
                {
                    throw new InvalidDataException(
                        $"rendered CK3 atlas {rendered.AtlasIndex} has no manifest material");
                }
                WriteAllBytesAtomic(Path.Combine(root, material.File), DdsCodec.EncodeRgba32(rendered.Image));
            }

            // Hashes are taken from the files as written on disk, not from the in-memory
            // encodings. The manifest therefore records exactly what TryValidateAtlas will later
            // hash.
            expected = expected with
            {
                Materials = expected.Materials.Select(material => material with
                {
                    Sha256 = HashFile(Path.Combine(root, material.File))
                }).ToArray()
            };
            // The BannerIcons overlay goes through the same atomic replace as the
            // atlases, so a process that dies mid-write leaves no truncated file behind.
            WriteAllBytesAtomic(Path.Combine(root, expected.BannerIconsFile), bannerIconsXml);
            // The manifest is written after all atlases and the XML. An interrupted build leaves
            // either the old manifest or none, and the next cache check then fails and rebuilds.
            AtomicFile.WriteAllText(Path.Combine(root, "manifest.json"),
                Ck3HeraldryPackCatalog.SerializeManifest(expected));
            // The freshly written pack goes through the same TryValidateCache path as a cached
            // one. This checks that the manifest loads back and that every atlas header and hash
            // agrees, and it yields the byte total for the result.
            if (!TryValidateCache(root, expected, bannerIconsXml, atlasSize,
                    out var generatedBytes, out var validationProblem))
            {
                return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                    $"the generated CK3 heraldry pack did not validate ({validationProblem})");
            }
            // Stale files are deleted only after the new pack validated. A failed build therefore
            // leaves the previous pack's files in place.
            CleanupStaleGeneratedFiles(root, expected, issues);

            return new Ck3HeraldryPackBuildResult(root, Rebuilt: true, Cached: false,
                definitionCount, assetCount, iconCount, atlasCount, generatedBytes, fingerprint, issues.ToArray());
        }
        catch (Exception exception) when (IsFailSoftException(exception))
        {
            return Failed(root, definitionCount, assetCount, iconCount, atlasCount, fingerprint, issues,
                $"CK3 heraldry pack generation failed ({exception.GetType().Name}: {exception.Message})");
        }
    }

    /// <summary>
    /// Adds the message as a Critical issue and returns a result with Rebuilt and Cached both false
    /// and zero output bytes, carrying the partial counts and fingerprint.
    /// </summary>
    private static Ck3HeraldryPackBuildResult Failed(
        string outputDirectory,
        int definitionCount,
        int assetCount,
        int iconCount,
        int atlasCount,
        string? fingerprint,
        List<Issue> issues,
        string message)
    {
        issues.Add(new Issue(IssueSeverity.Critical, 0, message));
        return new Ck3HeraldryPackBuildResult(outputDirectory, Rebuilt: false, Cached: false,
            definitionCount, assetCount, iconCount, atlasCount, 0L, fingerprint, issues.ToArray());
    }

    private static Ck3HeraldryPackManifest CreateManifest(
        Ck3HeraldryAssetPackPlan plan,
        string fingerprint,
        int atlasSize)
    {
        // Uses the first 16 fingerprint characters. Atlas 3 under token T becomes
        // ck3-heraldry-T-003.dds and the overlay becomes banner-icons-T.xml, so different source
        // states never share file names.
        var token = fingerprint[..FingerprintFileNameCharacters];
        var materials = plan.Atlases.OrderBy(atlas => atlas.AtlasIndex).Select(atlas =>
            new Ck3HeraldryPackMaterial(
                atlas.MaterialName,
                $"ck3-heraldry-{token}-{atlas.AtlasIndex:D3}.dds")).ToArray();
        var masks = plan.Masks.Select(mask => new Ck3HeraldryPackMask(
            mask.SourceKind,
            mask.SourceTexture,
            mask.Channel,
            mask.IconId,
            mask.MaterialName,
            mask.TextureIndex)).ToArray();
        // The manifest version is fixed at 1 here. TryValidateCache rejects a manifest whose
        // version differs.
        return new Ck3HeraldryPackManifest(
            1,
            masks.Length,
            $"banner-icons-{token}.xml",
            materials,
            masks,
            fingerprint,
            atlasSize);
    }

    /// <summary>
    /// The output must be byte-identical for the same plan, because TryValidateCache compares the
    /// file on disk byte for byte. So the encoding omits a BOM and newlines are forced to a single
    /// line feed.
    /// </summary>
    private static byte[] CreateBannerIconsXml(Ck3HeraldryAssetPackPlan plan)
    {
        using var stream = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = true,
            NewLineChars = "\n",
            NewLineHandling = NewLineHandling.Replace,
            CloseOutput = false
        };
        // CloseOutput is false and the MemoryStream has its own using. The writer is disposed only
        // when the method ends, after ToArray.
        using var xml = XmlWriter.Create(stream, settings);
        xml.WriteStartDocument();
        xml.WriteStartElement("base");
        xml.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
        xml.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
        xml.WriteAttributeString("type", "string");
        xml.WriteStartElement("BannerIconData");
        xml.WriteStartElement("BannerIconGroup");
        xml.WriteAttributeString("id", 7000.ToString(CultureInfo.InvariantCulture));
        xml.WriteAttributeString("name", "JalleDex CK3 Realm Heraldry");
        xml.WriteAttributeString("is_pattern", "false");
        // Icons are written in plan.Masks order, the same order the manifest masks and the
        // fingerprint use.
        foreach (var mask in plan.Masks)
        {
            xml.WriteStartElement("Icon");
            xml.WriteAttributeString("id", mask.IconId.ToString(CultureInfo.InvariantCulture));
            xml.WriteAttributeString("material_name", mask.MaterialName);
            xml.WriteAttributeString("texture_index", mask.TextureIndex.ToString(CultureInfo.InvariantCulture));
            xml.WriteAttributeString("is_reserved", "true");
            xml.WriteEndElement();
        }
        // These three calls close BannerIconGroup, BannerIconData and base in that order.
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndDocument();
        // Without this flush, buffered XML would still be in the writer when ToArray copies the
        // stream, because the writer is disposed only after the return.
        xml.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Each list is preceded by its count, so items cannot shift between lists without changing the
    /// hash. Each asset contributes its length, last-write ticks and content SHA-256. A planned
    /// definition key missing from the catalog, or a source file that vanished, throws. The caller
    /// turns that into a Failed result.
    /// </summary>
    private static string ComputeFingerprint(
        Ck3CoatOfArmsCatalog catalog,
        Ck3HeraldryAssetPackPlan plan,
        int atlasSize)
    {
        using var fingerprint = new FingerprintAccumulator();
        fingerprint.Add(GeneratorFingerprintVersion);
        fingerprint.Add(atlasSize);
        fingerprint.Add(plan.DefinitionKeys.Count);
        foreach (var key in plan.DefinitionKeys)
        {
            if (!catalog.Definitions.TryGetValue(key, out var definition))
            {
                throw new InvalidDataException($"planned CK3 definition '{key}' disappeared before fingerprinting");
            }
            fingerprint.Add(definition.Key);
            fingerprint.Add(definition.Pattern);
            AddColors(fingerprint, definition.Colors);
            fingerprint.Add(definition.Emblems.Count);
            foreach (var emblem in definition.Emblems)
            {
                fingerprint.Add(emblem.Texture);
                AddColors(fingerprint, emblem.Colors);
                fingerprint.Add(emblem.Instances.Count);
                foreach (var instance in emblem.Instances)
                {
                    fingerprint.Add(instance.X);
                    fingerprint.Add(instance.Y);
                    fingerprint.Add(instance.ScaleX);
                    fingerprint.Add(instance.ScaleY);
                    fingerprint.Add(instance.Rotation);
                }
            }
        }
        fingerprint.Add(plan.Assets.Count);
        foreach (var asset in plan.Assets)
        {
            fingerprint.Add((int)asset.Kind);
            fingerprint.Add(asset.Texture);
            // Assets without a source path contribute a pair of -1 values in place of length and
            // timestamp, and no content hash.
            if (string.IsNullOrWhiteSpace(asset.SourcePath))
            {
                fingerprint.Add(-1L);
                fingerprint.Add(-1L);
                continue;
            }

            // Refresh makes sure Exists, Length and LastWriteTimeUtc are read now. The second
            // fingerprint after rendering therefore sees any change made during the render.
            var info = new FileInfo(asset.SourcePath);
            info.Refresh();
            if (!info.Exists)
            {
                throw new FileNotFoundException(
                    $"CK3 heraldry source '{asset.SourcePath}' disappeared", asset.SourcePath);
            }
            fingerprint.Add(info.Length);
            fingerprint.Add(info.LastWriteTimeUtc.Ticks);
            using var content = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            fingerprint.Add(Convert.ToHexString(SHA256.HashData(content)));
        }
        fingerprint.Add(plan.Masks.Count);
        foreach (var mask in plan.Masks)
        {
            fingerprint.Add((int)mask.SourceKind);
            fingerprint.Add(mask.SourceTexture);
            fingerprint.Add((int)mask.Channel);
            fingerprint.Add(mask.IconId);
            fingerprint.Add(mask.AtlasIndex);
            fingerprint.Add(mask.MaterialName);
            fingerprint.Add(mask.TextureIndex);
            fingerprint.Add(mask.AtlasColumn);
            fingerprint.Add(mask.AtlasRow);
        }
        return fingerprint.Finish();
    }

    private static void AddColors(
        FingerprintAccumulator fingerprint,
        Ck3CoatOfArmsColors colors)
    {
        fingerprint.Add(colors.Color1);
        fingerprint.Add(colors.Color2);
        fingerprint.Add(colors.Color3);
    }

    /// <summary>
    /// Wraps an incremental SHA-256 and feeds it a self-delimiting byte encoding. Strings are
    /// written as a byte-length prefix followed by their UTF-8 bytes, so "ab","c" and "a","bc" hash
    /// differently. Integers are always little-endian, whatever the platform.
    /// </summary>
    private sealed class FingerprintAccumulator : IDisposable
    {
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public void Add(string? value)
        {
            // A null string is encoded as the length -1, which no real UTF-8 length can equal, so
            // null and every actual string hash differently.
            if (value is null)
            {
                Add(-1);
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(value);
            Add(bytes.Length);
            hash.AppendData(bytes);
        }

        /// <summary>
        /// A double is hashed through its exact 64-bit pattern, so values that format alike but
        /// differ in bits give different fingerprints.
        /// </summary>
        public void Add(double value) => Add(BitConverter.DoubleToInt64Bits(value));

        public void Add(int value)
        {
            Span<byte> bytes = stackalloc byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            hash.AppendData(bytes);
        }

        public void Add(long value)
        {
            Span<byte> bytes = stackalloc byte[sizeof(long)];
            BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
            hash.AppendData(bytes);
        }

        /// <summary>
        /// Returns lowercase hex. CreateManifest slices the file-name token from this string, and
        /// it is compared ordinally against the manifest's stored fingerprint.
        /// </summary>
        public string Finish() => Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();

        public void Dispose() => hash.Dispose();
    }

    /// <summary>
    /// Returns true only when the manifest loads, matches the expected manifest, the overlay bytes
    /// are identical, and every atlas passes its header and hash checks. On success, outputBytes is
    /// the total size of the atlases, the overlay and manifest.json. On failure, problem carries
    /// the reason, and the caller includes it in the rebuild notice.
    /// </summary>
    private static bool TryValidateCache(
        string root,
        Ck3HeraldryPackManifest expected,
        byte[] expectedBannerIcons,
        int atlasSize,
        out long outputBytes,
        out string problem)
    {
        outputBytes = 0;
        if (!Ck3HeraldryPackCatalog.TryLoad(root, out var catalog, out problem) || catalog is null)
        {
            return false;
        }

        var actual = catalog.Manifest;
        // Masks are compared element by element in order, using the equality the mask type
        // defines. Reordering masks alone therefore invalidates the cache.
        if (actual.Version != expected.Version ||
            actual.IconCount != expected.IconCount ||
            actual.AtlasSize != expected.AtlasSize ||
            !string.Equals(actual.SourceFingerprint, expected.SourceFingerprint, StringComparison.Ordinal) ||
            !string.Equals(actual.BannerIconsFile, expected.BannerIconsFile, StringComparison.Ordinal) ||
            !MaterialLayoutsMatch(actual.Materials, expected.Materials) ||
            !actual.Masks.SequenceEqual(expected.Masks))
        {
            problem = "the version-1 manifest does not match the current CK3 source plan";
            return false;
        }
        // Reads the overlay named by the expected manifest. If that file is absent,
        // File.ReadAllBytes throws, and the exception reaches the fail-soft handler of
        // EnsureGeneratedCore.
        if (!new ReadOnlySpan<byte>(File.ReadAllBytes(Path.Combine(root, expected.BannerIconsFile)))
                .SequenceEqual(expectedBannerIcons))
        {
            problem = "the generated BannerIcons XML does not match its source plan";
            return false;
        }

        // Atlases are checked against the hashes recorded in the loaded manifest. A material with
        // no recorded hash never matches in TryValidateAtlas.
        foreach (var material in actual.Materials)
        {
            if (!TryValidateAtlas(Path.Combine(root, material.File), atlasSize, material.Sha256, out problem))
            {
                return false;
            }
        }

        // Distinct with the platform path comparer keeps a file that appears twice from being
        // counted twice in the byte total.
        foreach (var name in actual.Materials.Select(material => material.File)
                     .Append(expected.BannerIconsFile)
                     .Append("manifest.json")
                     .Distinct(PathComparer()))
        {
            outputBytes += new FileInfo(Path.Combine(root, name)).Length;
        }
        problem = string.Empty;
        return true;
    }

    private static bool TryValidateAtlas(string path, int atlasSize, string? expectedSha256, out string problem)
    {
        // Expected file length is the 128-byte header plus 4 bytes per pixel. For example, 512
        // gives 512 * 512 * 4 = 1,048,576 pixel bytes and 1,048,704 bytes in all. The long cast
        // keeps large sizes from overflowing int.
        var rgbaBytes = (long)atlasSize * atlasSize * 4;
        var expectedBytes = 128 + rgbaBytes;
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != expectedBytes)
        {
            problem = $"generated atlas '{info.Name}' is absent or is not {expectedBytes:N0} bytes";
            return false;
        }

        Span<byte> header = stackalloc byte[128];
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            stream.ReadExactly(header);
        }
        // Compares the fixed header fields against the layout the encoder produces: magic, a 124
        // header size, both dimensions, a row pitch of atlasSize * 4, one mip level, 32-bit pixels
        // and fixed channel masks. The size and header checks run first, so the full-file hash is
        // computed only for files that could match.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != DdsMagic ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) != 124U ||
            (BinaryPrimitives.ReadUInt32LittleEndian(header[8..]) & 0x00020000U) == 0U ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[12..]) != atlasSize ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[16..]) != atlasSize ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[20..]) !=
            atlasSize * 4 ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[28..]) !=
            1U ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[76..]) !=
            32U ||
            (BinaryPrimitives.ReadUInt32LittleEndian(header[80..]) &
             0x41U) !=
            0x41U ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[88..]) != 32 ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[92..]) != 0x00FF0000U ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[96..]) != 0x0000FF00U ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[100..]) != 0x000000FFU ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[104..]) != 0xFF000000U)
        {
            problem = $"generated atlas '{info.Name}' does not have the expected A8R8G8B8 DDS header";
            return false;
        }
        if (!string.Equals(HashFile(path), expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            problem = $"generated atlas '{info.Name}' does not match its SHA-256 identity";
            return false;
        }

        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Compares name and file in order, ordinally. A null expected hash skips the hash comparison;
    /// otherwise hashes are compared case-insensitively, since HashFile returns uppercase hex.
    /// </summary>
    private static bool MaterialLayoutsMatch(
        IReadOnlyList<Ck3HeraldryPackMaterial> actual,
        IReadOnlyList<Ck3HeraldryPackMaterial> expected)
    {
        if (actual.Count != expected.Count)
        {
            return false;
        }
        for (var index = 0; index < actual.Count; index++)
        {
            if (!string.Equals(actual[index].Name, expected[index].Name, StringComparison.Ordinal) ||
                !string.Equals(actual[index].File, expected[index].File, StringComparison.Ordinal) ||
                (expected[index].Sha256 is not null &&
                 !string.Equals(actual[index].Sha256, expected[index].Sha256, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Uses a 1 MiB buffer with sequential-scan hinting, because atlases are hashed in full on
    /// every cache check.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Deletes only top-level files matching the two generated-name patterns that the current
    /// manifest does not name. Failing to list or delete a file only adds a Notice, so cleanup
    /// never fails a build.
    /// </summary>
    private static void CleanupStaleGeneratedFiles(
        string root,
        Ck3HeraldryPackManifest current,
        List<Issue> issues)
    {
        var keep = current.Materials.Select(material => material.File)
            .Append(current.BannerIconsFile)
            .ToHashSet(PathComparer());
        foreach (var pattern in new[] { "ck3-heraldry-*.dds", "banner-icons-*.xml" })
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(root, pattern, SearchOption.TopDirectoryOnly);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                issues.Add(new Issue(IssueSeverity.Notice, 0,
                    $"could not inspect stale CK3 heraldry files in '{root}' ({exception.Message})"));
                continue;
            }
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                if (keep.Contains(name))
                {
                    continue;
                }
                try
                {
                    var fullPath = Path.GetFullPath(file);
                    // Skips any matched file whose resolved parent differs from the normalized
                    // root. Deletion is limited to the output directory itself.
                    if (!string.Equals(Path.GetDirectoryName(fullPath), root, PathComparison()))
                    {
                        continue;
                    }
                    File.Delete(fullPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                 ArgumentException or NotSupportedException)
                {
                    issues.Add(new Issue(IssueSeverity.Notice, 0,
                        $"could not remove stale generated heraldry file '{name}' " +
                        $"({exception.Message})"));
                }
            }
        }
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, such as path.1a2b3c4d.tmp.
    /// FileMode.CreateNew refuses to reuse an existing file, and the data is flushed to disk before
    /// ReplaceAtomic moves it into place.
    /// </summary>
    private static void WriteAllBytesAtomic(string path, byte[] contents)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
        var temp = path + "." + Guid.NewGuid().ToString("n")[..8] + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(contents);
                stream.Flush(flushToDisk: true);
            }
            ReplaceAtomic(temp, path);
        }
        finally
        {
            // Removes any temp file left behind when the write or replace throws. Errors deleting
            // it are ignored, so they never hide the original exception or a successful replace.
            try
            {
                File.Delete(temp);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Every exception except these three is turned into a Failed result by EnsureGeneratedCore.
    /// Those three propagate to the caller.
    /// </summary>
    private static bool IsFailSoftException(Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException);

    /// <summary>
    /// Windows paths are compared case-insensitively, and all other platforms case-sensitively.
    /// Both keep-set lookups and directory checks follow this rule.
    /// </summary>
    private static StringComparer PathComparer() => OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    private static StringComparison PathComparison() => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;
}
