/*
 * Builds and checks a private TPAC package that carries a generated heraldry pack's atlases as raw
 * RGBA texture resources. Work starts with a plan. The plan validates the pack manifest and every
 * atlas DDS, and scans the Native core package for one texture template and one material template.
 * It patches a copy of the template metadata for each atlas, assigns hash-derived GUIDs, and ends
 * with a marker material named from a SHA-256 fingerprint of everything planned. The writer
 * streams a plan into a staged temporary file, and the validator compares any package file against
 * a plan byte for byte. A build re-plans after writing and publishes only when both plans agree,
 * all under one static lock.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>Builds JalleDex's native, uncompressed TPAC atlas package.</summary>
public static partial class Ck3HeraldryPrivatePackageBuilder
{
    /// <summary>
    /// Resource type GUIDs are written into every item and checked on read. The template scan
    /// matches Native resources by this type plus an exact name.
    /// </summary>
    private static readonly Guid TextureType = new("c974cbcb-5f1c-49f6-9a32-2b5b6c92c2e8");
    private static readonly Guid MaterialType = new("1db01393-6902-4f19-83ba-b37a39830717");
    /// <summary>
    /// Data type written into every pixel-segment descriptor, and required by the validator.
    /// </summary>
    private static readonly Guid TexturePixelDataType = new("70ee4e2c-79e4-4b2d-8d54-d53ecd2a559c");

    private const uint TpacMagic = 0x43415054; // "TPAC", little-endian
    /// <summary>
    /// Only this version is read or written. Both the template scan and the validator reject any
    /// other.
    /// </summary>
    private const uint TpacVersion = 2;
    /// <summary>
    /// 36 = magic 4 + version 4 + package GUID 16 + resource count 4 + table size 4 + reserved 4.
    /// The resource table starts immediately after these bytes.
    /// </summary>
    private const int HeaderBytes = 36;
    /// <summary>
    /// 69 = offset 8 + actual size 8 + storage size 8 + owner GUID 16 + data type GUID 16 +
    /// checksum 8 + a 4-byte field + a 1-byte storage format. This matches what WritePackage emits
    /// for each segment.
    /// </summary>
    private const int SegmentDescriptorBytes = 69;
    private const int CopyBufferBytes = 1024 * 1024;
    /// <summary>
    /// Applies only to the two template resources, because theirs is the only metadata read into
    /// memory during the core scan.
    /// </summary>
    private const int MaximumTemplateMetadataBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Upper bound on any length-prefixed string in a TPAC table or metadata blob. It is checked
    /// before the string's bytes are read.
    /// </summary>
    private const int MaximumResourceNameBytes = 1024 * 1024;
    private const int MaximumManifestBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The texture and material templates must carry exactly these metadata versions. The field
    /// walks below follow those layouts.
    /// </summary>
    private const uint SupportedTextureMetadataVersion = 3;
    private const uint SupportedMaterialMetadataVersion = 0;
    /// <summary>
    /// Length of the fixed DDS prefix that TryInspectAtlasFile reads before any decode: a 4-byte
    /// magic followed by a 124-byte header.
    /// </summary>
    private const int DdsHeaderBytes = 128;
    /// <summary>
    /// With 2048 the limits work out to 4,194,304 pixels, 16,777,216 RGBA bytes per atlas, and a
    /// DDS file of at most 33,554,432 bytes (twice the RGBA size).
    /// </summary>
    private const int MaximumAtlasDimension = 2048;
    private const long MaximumAtlasPixelCount = 2048L * 2048;
    private const long MaximumAtlasRgbaBytes = MaximumAtlasPixelCount * 4;
    private const long MaximumAtlasDdsFileBytes = MaximumAtlasRgbaBytes * 2;
    /// <summary>
    /// 512 MiB is 536,870,912 bytes, so at most 32 full 2048x2048 atlases fit in one package.
    /// </summary>
    private const long MaximumTotalRgbaBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Exact Native resource names whose metadata is cloned as byte templates. Matching is ordinal
    /// and also requires the right resource type.
    /// </summary>
    private const string TextureTemplateName = "material_error";
    private const string MaterialTemplateName = "custom_banner_icons_01";
    /// <summary>
    /// The texture template must declare this format, because the segments hold raw 4-byte pixels.
    /// </summary>
    private const string TextureFormat = "R8G8B8A8_UNORM";
    /// <summary>
    /// Prefix hashed into every StableGuid and into the generation fingerprint. Changing it changes
    /// every GUID and every marker name.
    /// </summary>
    private const string StableGuidNamespace = "JalleDex.CK3HeraldryPrivate/1";
    /// <summary>
    /// First value hashed into the generation fingerprint. Changing it renames the marker material,
    /// so every existing package then fails validation and gets rebuilt.
    /// </summary>
    private const string PackageWriterFingerprintVersion = "JalleDex.CK3HeraldryPrivateWriter/2";
    /// <summary>
    /// The five XXH64 prime constants used by ComputeXxHash64 and its helper rounds.
    /// </summary>
    private const ulong XxHash64Prime1 = 0x9E3779B185EBCA87;
    private const ulong XxHash64Prime2 = 0xC2B2AE3D27D4EB4F;
    private const ulong XxHash64Prime3 = 0x165667B19E3779F9;
    private const ulong XxHash64Prime4 = 0x85EBCA77C2B2AE63;
    private const ulong XxHash64Prime5 = 0x27D4EB2F165667C5;
    /// <summary>
    /// Static, so it serializes every EnsureGenerated call in the process. Two builds therefore
    /// never stage, validate and publish the same output at the same time. TryValidate does not
    /// take this lock.
    /// </summary>
    private static readonly object BuildLock = new();

    /// <summary>
    /// Generates the physically separate, read-first CK3 heraldry TPAC.
    /// It uses the Native <c>material_error</c> texture and <c>custom_banner_icons_01</c> material
    /// as byte templates, while the atlas pixels are uncompressed little-endian R8G8B8A8 texture segments.
    /// </summary>
    public static Ck3HeraldryPrivatePackageBuildResult EnsureGenerated(
        string heraldryDirectory,
        string nativeCorePackagePath,
        string? outputPath = null,
        bool force = false,
        IProgress<Ck3HeraldryProgress>? progress = null)
    {
        // The lock covers the entire build, including hashing and every validation pass.
        // Concurrent callers wait rather than race on the staged and published files.
        lock (BuildLock)
        {
            return EnsureGeneratedCore(
                heraldryDirectory, nativeCorePackagePath, outputPath, force, progress);
        }
    }

    /// <summary>
    /// Expected I/O and data errors become a failed result instead of an exception. issues gathers
    /// the single Error entry that Failed appends.
    /// </summary>
    private static Ck3HeraldryPrivatePackageBuildResult EnsureGeneratedCore(
        string heraldryDirectory,
        string nativeCorePackagePath,
        string? outputPath,
        bool force,
        IProgress<Ck3HeraldryProgress>? progress)
    {
        // Until the full path is resolved, a failure reports the caller's raw output path, or an
        // empty string when none was given.
        var resolvedOutput = outputPath ?? string.Empty;
        string? temporaryPath = null;
        var issues = new List<Issue>();
        try
        {
            if (string.IsNullOrWhiteSpace(heraldryDirectory))
            {
                return Failed(resolvedOutput, 0, issues,
                    "no generated CK3 heraldry directory was supplied");
            }

            // Normalized once, so the default output location and the plan are built from the same
            // directory form.
            var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(heraldryDirectory));
            resolvedOutput = Path.GetFullPath(outputPath
                                              ?? Ck3HeraldryPackPath.PrivateAssetPackageFile(directory));
            // The first plan reads, hashes and decodes every atlas and the template metadata.
            // Everything after this point is checked against it.
            if (!TryPreparePlan(directory, nativeCorePackagePath, out var plan, out var planProblem,
                    progress) || plan is null)
            {
                return Failed(resolvedOutput, 0, issues, planProblem);
            }

            // If the output is the Core snapshot, the manifest, the banner icons file or an atlas,
            // or a link to one, publishing would overwrite an input. The build stops here instead.
            var conflictingInput = plan.InputPaths.FirstOrDefault(
                inputPath => PathsAlias(resolvedOutput, inputPath));
            if (conflictingInput is not null)
            {
                return Failed(resolvedOutput, plan.AtlasCount, issues,
                    "the private TPAC output path aliases a required input and cannot be used (" +
                    conflictingInput + ")");
            }

            // The full path is captured now and passed to the second plan, so both passes read
            // templates from the same Core location.
            var coreSnapshot = Path.GetFullPath(nativeCorePackagePath);
            // Cache hit: an existing package that already matches the plan byte for byte is kept
            // and reported with cached = true. force skips this check and always rebuilds.
            if (!force && File.Exists(resolvedOutput) &&
                TryValidatePackage(resolvedOutput, plan, out _))
            {
                // The total is two units per atlas, because a full build runs two planning passes
                // that each report one unit per atlas. A cache hit reports that total as already
                // complete.
                progress?.Report(new Ck3HeraldryProgress(
                    Ck3HeraldryStage.Package, plan.AtlasCount * 2, plan.AtlasCount * 2));
                return Successful(resolvedOutput, false, true, plan.AtlasCount,
                    plan.GenerationFingerprint, issues);
            }

            // GetDirectoryName returns null or empty for a root path, and a root path has nowhere
            // to hold a staged sibling file.
            var outputDirectory = Path.GetDirectoryName(resolvedOutput);
            if (string.IsNullOrEmpty(outputDirectory))
            {
                return Failed(resolvedOutput, plan.AtlasCount, issues,
                    "the private TPAC output directory could not be resolved");
            }
            Directory.CreateDirectory(outputDirectory);

            // Staged in the output's own directory under a dot-prefixed name with a random
            // 32-hex-digit GUID, so concurrent or leftover staged files never share a name. For
            // example, heraldry.tpac becomes .heraldry.tpac.<guid>.tmp.
            temporaryPath = Path.Combine(outputDirectory, "." + Path.GetFileName(resolvedOutput) +
                "." + Guid.NewGuid().ToString("n") + ".tmp");

            // Stream atlases directly into the package. The output is a staged temporary file that is
            // published over the previous package only after it validates.
            WritePackage(temporaryPath, plan);
            // Validating the staged file catches a write that differs from the plan before
            // anything is published.
            if (!TryValidatePackage(temporaryPath, plan, out var temporaryProblem))
            {
                return Failed(resolvedOutput, plan.AtlasCount, issues,
                    "the generated private TPAC did not validate (" + temporaryProblem + ")");
            }

            // Re-plan from the same inputs; a swap during writing or validation blocks publication.
            if (!TryPreparePlan(directory, coreSnapshot, out var finalPlan,
                    out var finalPlanProblem, progress, 1) || finalPlan is null)
            {
                // The inputs are read again after writing. A missing or changed input at this
                // point means the staged bytes may no longer describe the current pack.
                return Failed(resolvedOutput, plan.AtlasCount, issues,
                    "the heraldry atlases or Native metadata changed while the private TPAC was " +
                    "being built (" + finalPlanProblem + ")");
            }
            // PlansMatch compares GUIDs, versions, names, metadata, pixels and ordered input
            // paths. Any difference means an input changed between the two reads.
            if (!PlansMatch(plan, finalPlan))
            {
                return Failed(resolvedOutput, plan.AtlasCount, issues,
                    "the heraldry atlases or Native metadata changed while the private TPAC was " +
                    "being built");
            }
            // Checked again with the second plan's paths, because a link to an input could have
            // appeared while the package was being written.
            var outputAlias = finalPlan.InputPaths.FirstOrDefault(
                inputPath => PathsAlias(resolvedOutput, inputPath));
            if (outputAlias is not null)
            {
                return Failed(resolvedOutput, plan.AtlasCount, issues,
                    "the private TPAC output path began aliasing a required input while the package " +
                    "was being built (" + outputAlias + ")");
            }
            // Validate the staged package against the second plan as well.
            if (!TryValidatePackage(
                    temporaryPath, finalPlan, out var closureProblem))
            {
                // The staged file must match the second plan as well as the first before it is
                // allowed to replace the published package.
                return Failed(resolvedOutput, plan.AtlasCount, issues,
                    "the heraldry inputs changed while the private TPAC was being built (" +
                    closureProblem + ")");
            }

            // Publication happens only after both plans agree and the staged file matches both.
            Publish(temporaryPath, resolvedOutput);
            // Cleared immediately, so the finally block does not try to delete the path once it
            // has been handed to Publish.
            temporaryPath = null;
            // The published path is read again to confirm it now holds exactly the planned bytes.
            if (!TryValidatePackage(resolvedOutput, finalPlan, out var publishedProblem))
            {
                return Failed(resolvedOutput, finalPlan.AtlasCount, issues,
                    "the published private TPAC did not validate (" + publishedProblem + ")");
            }

            // A fresh build reports rebuilt = true and cached = false. The count and fingerprint
            // come from the second plan, which PlansMatch showed to be equal to the first.
            return Successful(resolvedOutput, true, false, finalPlan.AtlasCount,
                finalPlan.GenerationFingerprint, issues);
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            // An expected exception, from file access through malformed data to overflow in a
            // checked size, becomes a failed result with atlas count 0. Anything outside
            // IsExpectedFailure propagates.
            return Failed(resolvedOutput, 0, issues,
                "the private CK3 heraldry TPAC could not be built " +
                $"({ex.GetType().Name}: {ex.Message})");
        }
        finally
        {
            // Never leave a partial build in the pack directory.
            if (temporaryPath is not null)
                TryDeleteTemporary(temporaryPath);
        }
    }

    /// <summary>
    /// Verifies a private TPAC's exact bytes against a fresh generated-pack and Native-template plan.
    /// Use <see cref="TryValidate(string,string,string,out string,out string)"/> when the caller
    /// also needs the generation fingerprint.
    /// </summary>
    public static bool TryValidate(
        string heraldryDirectory, string nativeCorePackagePath, string packagePath, out string problem)
        => TryValidate(heraldryDirectory, nativeCorePackagePath, packagePath,
            out _, out problem);

    /// <summary>
    /// Verifies a private TPAC against a fixed Core.tpac snapshot and returns its generation
    /// fingerprint on success. The caller must keep <paramref name="nativeCorePackagePath"/>
    /// stable (for example a private download snapshot).
    /// </summary>
    public static bool TryValidate(
        string heraldryDirectory,
        string nativeCorePackagePath,
        string packagePath,
        out string? generationFingerprint,
        out string problem)
    {
        // Set to null first, so every failure path leaves the fingerprint null.
        generationFingerprint = null;
        try
        {
            // A fresh plan is built from the inputs on every call, without progress reporting. The
            // package path is checked only after the plan succeeds.
            if (!TryPreparePlan(heraldryDirectory, nativeCorePackagePath, out var plan, out problem) ||
                plan is null)
                return false;
            if (string.IsNullOrWhiteSpace(packagePath))
            {
                problem = "the private TPAC path is empty";
                return false;
            }
            if (!TryValidatePackage(Path.GetFullPath(packagePath), plan, out problem))
                return false;
            // Assigned only after the package bytes match the plan, so a non-null fingerprint
            // always belongs to a validated package.
            generationFingerprint = plan.GenerationFingerprint;
            return true;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            problem = "the private TPAC could not be validated " +
                      $"({ex.GetType().Name}: {ex.Message})";
            return false;
        }
    }

    /// <summary>
    /// Builds the full in-memory description of a package: each item's type, GUID, version, name,
    /// patched metadata and decoded pixels, plus the ordered input paths. Invalid input returns
    /// false with a reason. Decode failures are caught here, while hashing and template I/O
    /// exceptions propagate to the caller's catch. pass offsets progress so the second planning run
    /// reports the upper half of the total.
    /// </summary>
    private static bool TryPreparePlan(
        string heraldryDirectory,
        string nativeCorePackagePath,
        out PackagePlan? plan,
        out string problem,
        IProgress<Ck3HeraldryProgress>? progress = null,
        int pass = 0)
    {
        plan = null;
        if (string.IsNullOrWhiteSpace(nativeCorePackagePath))
        {
            problem = "the Bannerlord Native core.tpac path is empty";
            return false;
        }
        if (string.IsNullOrWhiteSpace(heraldryDirectory))
        {
            problem = "the generated CK3 heraldry directory is empty";
            return false;
        }

        // The same normalization as the build, so the manifest and atlas paths match the output
        // alias checks.
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(heraldryDirectory));
        var manifestPath = Path.Combine(directory, "manifest.json");
        if (File.Exists(manifestPath) &&
            new FileInfo(manifestPath).Length > MaximumAtlasRgbaBytes)
        {
            problem = "the CK3 heraldry manifest exceeds the " +
                      $"{MaximumManifestBytes:N0}-byte safe input limit";
            return false;
        }
        // Existence alone is not authority to merge art into Bannerlord's private pack: a directory
        // of stray or hostile DDS/JSON is not a complete, bounded CK3 pack. Validation rejects
        // missing/incomplete material closures and oversize declarations before rasterizing.
        if (!Ck3HeraldryPackCatalog.TryLoad(directory, out var pack, out var packProblem) ||
            pack is null)
        {
            problem = "the generated CK3 heraldry pack is not valid (" + packProblem + ")";
            return false;
        }
        // Without a declared atlas size there is nothing to compare the DDS headers against and no
        // way to size the segments.
        if (pack.Manifest.AtlasSize is not { } atlasSize)
        {
            problem = "the CK3 heraldry manifest does not declare its atlas size";
            return false;
        }
        // Rejects oversized declarations before any multiplication. For example, 4096 fails here.
        if (atlasSize > MaximumAtlasDimension)
        {
            problem = $"the CK3 heraldry manifest declares {atlasSize}x{atlasSize} atlases; " +
                      $"private TPAC atlases are limited to {MaximumAtlasDimension}x" +
                      $"{MaximumAtlasDimension} ({MaximumAtlasRgbaBytes:N0} RGBA bytes)";
            return false;
        }
        // Re-check after both values are proven positive: they came from declarative JSON and later
        // drive reads, template patching, exact segment sizes, and progress totals.
        var pixelCount = (long)atlasSize * atlasSize;
        var atlasRgbaBytes = pixelCount * 4L;
        if (pixelCount > MaximumAtlasPixelCount || atlasRgbaBytes > MaximumAtlasRgbaBytes)
        {
            problem = $"the CK3 heraldry manifest declares {pixelCount:N0} pixels and " +
                      $"{atlasRgbaBytes:N0} RGBA bytes per atlas; the safety limits are " +
                      $"{MaximumAtlasPixelCount:N0} pixels and {MaximumAtlasRgbaBytes:N0} bytes";
            return false;
        }
        // checked throws OverflowException, which callers treat as an expected failure. For
        // example, 32 atlases at 2048 need exactly 536,870,912 bytes and pass, while 33 fail.
        var totalRgbaBytes = checked(atlasRgbaBytes *
                                     pack.Manifest.Materials.Count);
        if (totalRgbaBytes > MaximumTotalRgbaBytes)
        {
            problem = $"the CK3 heraldry manifest requires {totalRgbaBytes:N0} decoded atlas " +
                      $"bytes; the private TPAC safety limit is {MaximumTotalRgbaBytes:N0}";
            return false;
        }
        // A missing Core snapshot is reported with its full path before any template scan starts.
        var coreSnapshotPath = Path.GetFullPath(nativeCorePackagePath);
        if (!File.Exists(coreSnapshotPath))
        {
            problem = "Bannerlord's Native core.tpac does not exist (" + coreSnapshotPath + ")";
            return false;
        }

        // Always read templates from the stable snapshot so identity tracks the exact bytes staged
        // for this publish.
        if (!TryReadTemplates(coreSnapshotPath, out var templates, out problem))
            return false;
        // Defensive only: TryReadTemplates sets templates whenever it returns true.
        if (templates is null)
            return false;
        // Records the byte offsets of width, height, mip count and array count inside the texture
        // template, so each atlas copy can be patched at those positions.
        if (!TryDescribeTextureMetadata(templates.TextureMetadata,
                out var textureDescriptor, out problem))
        {
            problem = $"Native texture template '{TextureTemplateName}' is not usable ({problem})";
            return false;
        }
        // Finds where slot 0's texture GUID sits in the material template. Each material copy gets
        // its atlas texture's GUID written there.
        if (!TryLocateMaterialTextureSlot(templates.MaterialMetadata,
                out var materialTextureOffset, out problem))
        {
            problem = $"Native material template '{MaterialTemplateName}' is not usable ({problem})";
            return false;
        }

        // The package GUID depends only on the manifest's source fingerprint, so rebuilding the
        // same pack yields the same GUID.
        var packageGuid = StableGuid("package/" + pack.Manifest.SourceFingerprint);
        // Capacity covers two items per atlas, a texture and a material, plus the single marker
        // material.
        var items = new List<PackageItem>(pack.Manifest.Materials.Count * 2 + 1);
        // Holds every GUID in the package, the package GUID included, so a hash collision is
        // reported instead of producing duplicate resources.
        var usedGuids = new HashSet<Guid> { packageGuid };
        // Set to the first atlas's texture GUID. The marker material points its slot 0 at that
        // texture.
        Guid? generationTextureGuid = null;
        // Ordered input paths: the Core snapshot, the manifest, the banner icons file and every atlas.
        var inputPaths = new List<string>(pack.Manifest.Materials.Count + 3)
        {
            coreSnapshotPath,
            manifestPath,
            Path.Combine(pack.Directory, pack.Manifest.BannerIconsFile)
        };
        foreach (var material in pack.Manifest.Materials)
        {
            var atlasPath = Path.Combine(pack.Directory, material.File);
            // Added before any check, so the atlas paths follow the manifest's material order,
            // which PlansMatch compares index by index.
            inputPaths.Add(atlasPath);
            // Validate each atlas's exact fixed header and safe declared extent before decoding its
            // body. This rejects oversize rasters before RGBA buffers allocate.
            if (!TryInspectAtlasFile(atlasPath, atlasSize, out problem))
            {
                problem = $"generated atlas '{material.File}' is not safe to decode ({problem})";
                return false;
            }

            // The file's bytes must hash to the manifest's SHA-256 before decoding; hex case is
            // ignored. This ensures the pixels packaged are the ones the manifest names.
            if (!string.Equals(FileSha256(atlasPath), material.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                problem = "generated atlas '" + material.File + "' does not match its manifest SHA-256 identity";
                return false;
            }
            DdsImage image;
            try
            {
                // Runs only after the header inspection and hash check. The decoded RgbaPixels
                // become the texture's raw segment unchanged.
                image = DdsCodec.ReadFile(atlasPath);
            }
            catch (Exception ex) when (IsExpectedFailure(ex))
            {
                problem = $"generated atlas '{material.File}' could not be decoded " +
                          $"({ex.GetType().Name}: {ex.Message})";
                return false;
            }
            // Checked again after decoding, because the header inspection saw only the declared
            // size, not the decoded result.
            if (image.Width != atlasSize || image.Height != atlasSize)
            {
                problem = $"generated atlas '{material.File}' is {image.Width}x{image.Height}; " +
                          $"the manifest declares {atlasSize}x{atlasSize}";
                return false;
            }

            // The texture name is the material name plus "_d". For example, material "coa_a"
            // yields texture "coa_a_d", with GUIDs derived from "texture/coa_a_d" and
            // "material/coa_a".
            var textureName = material.Name + "_d";
            var textureGuid = StableGuid("texture/" + textureName);
            var materialGuid = StableGuid("material/" + material.Name);
            // Two manifest materials with the same name produce identical GUIDs and are rejected
            // here. If the texture GUID is already taken, the material GUID is never added.
            if (!usedGuids.Add(textureGuid) || !usedGuids.Add(materialGuid))
            {
                problem = "deterministic TPAC resource GUIDs collided at '" + material.Name + "'";
                return false;
            }
            generationTextureGuid ??= textureGuid;

            // Each atlas gets its own clone of the template. Width and height are both atlasSize
            // because atlases are square.
            var textureMetadata = PatchTextureMetadata(templates.TextureMetadata,
                textureDescriptor, atlasSize, atlasSize);
            var materialMetadata = PatchMaterialMetadata(templates.MaterialMetadata,
                materialTextureOffset, textureGuid);
            // The texture carries the item's only segment: the decoded RGBA buffer and its XXH64
            // checksum. The checksum is computed once here and reused by the writer, the validator
            // and the fingerprint.
            items.Add(new PackageItem(TextureType, textureGuid, templates.TextureItemVersion,
                textureName, textureMetadata,
                new PackageSegment(textureGuid, image.RgbaPixels,
                    ComputeXxHash64(image.RgbaPixels))));
            // Materials carry no segment. Their patched metadata references the texture GUID just
            // added.
            items.Add(new PackageItem(MaterialType, materialGuid, templates.MaterialItemVersion,
                material.Name, materialMetadata, null));
            // items.Count / 2 counts the atlases finished so far. With 3 atlases, pass 0 reports
            // 1, 2 and 3 of 6, and pass 1 reports 4, 5 and 6 of 6.
            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.Package, pass * pack.Manifest.Materials.Count + items.Count / 2,
                2 * pack.Manifest.Materials.Count));
        }

        // Reached only when the manifest lists no materials. A package with no atlases is refused.
        if (generationTextureGuid is null)
        {
            problem = "the private CK3 heraldry package has no atlas texture for its generation marker";
            return false;
        }

        // Bind the complete generated package, not merely the source pack or Native DLC. Compute
        // every atlas/GUID/metadata byte first, then add a fixed-length generation-marker material.
        // Its slot-0 texture GUID is that deterministic closure, so the published package has a
        // nontrivial fingerprint while no fixed-size id ever needs patching from its own digest.
        var generationFingerprint = ComputeGenerationFingerprint(
            packageGuid, pack.Manifest.Materials.Count, items);
        // The marker name derives from the fingerprint, so a change to any planned byte renames
        // this material. A stale package then fails validation on that name.
        var generationMaterialName = Ck3HeraldryPackLimits.PackageMarkerMaterialName(
            generationFingerprint);
        var generationMaterialGuid = StableGuid("material/" + generationMaterialName);
        // The marker GUID joins the same collision set as the package, texture and material GUIDs.
        if (!usedGuids.Add(generationMaterialGuid))
        {
            problem = "the deterministic TPAC marker GUID collided at '" + generationMaterialName + "'";
            return false;
        }
        // Appended last, so the marker is the final table entry. Its metadata is another patched
        // material template whose slot 0 references the first atlas texture.
        items.Add(new PackageItem(MaterialType, generationMaterialGuid,
            templates.MaterialItemVersion, generationMaterialName,
            PatchMaterialMetadata(templates.MaterialMetadata, materialTextureOffset,
                generationTextureGuid.Value), null));

        // AtlasCount is the manifest's material count, not the item count, which is 2n + 1.
        plan = new PackagePlan(packageGuid, pack.Manifest.Materials.Count, generationFingerprint, items, inputPaths);
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// A cheap pre-decode check that reads only the file length and the first 128 bytes. It returns
    /// a reason instead of throwing for a bad header.
    /// </summary>
    private static bool TryInspectAtlasFile(string path, int expectedSize, out string problem)
    {
        // The length bounds come first, so a tiny file fails with a clear message and an oversize
        // file is never read further.
        var fileBytes = new FileInfo(path).Length;
        if (fileBytes < DdsHeaderBytes)
        {
            problem = $"the DDS is only {fileBytes:N0} bytes and has no complete header";
            return false;
        }
        if (fileBytes > MaximumAtlasDdsFileBytes)
        {
            problem = $"the DDS is {fileBytes:N0} bytes; the safe input limit is " +
                      $"{MaximumAtlasDdsFileBytes:N0} bytes";
            return false;
        }
        Span<byte> header = stackalloc byte[DdsHeaderBytes];
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                   FileShare.Read, DdsHeaderBytes, FileOptions.SequentialScan))
            stream.ReadExactly(header);
        // Requires the magic value, the header size 124 at offset 4 and the value 32 at offset 76.
        // Any other layout is refused before its dimensions are trusted.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x20534444u ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) != 124 ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[76..]) != 32)
        {
            problem = "the DDS magic or fixed header sizes are invalid";
            return false;
        }

        // Height is stored before width, at offsets 12 and 16.
        var height = BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
        var width = BinaryPrimitives.ReadUInt32LittleEndian(header[16..]);
        // For example, 2048x2048 passes, while 0x512 or 4096x1 fail. The pixel product is computed
        // as long so it cannot overflow.
        if (height == 0 || width == 0 || height > MaximumAtlasDimension ||
            width > MaximumAtlasDimension || (long)height * width > MaximumAtlasPixelCount)
        {
            problem = $"the DDS declares unsafe {height}x{width} dimensions";
            return false;
        }
        // Header-only inspection runs before DdsCodec.ReadFile. Manifest grid/DDS sizes are only
        // provisional until this fixed-offset check proves they cannot force an oversized
        // allocation or stream an entire stale file.
        if (height != expectedSize || width != expectedSize)
        {
            problem = $"the DDS declares {height}x{width}; the manifest declares " +
                      $"{expectedSize}x{expectedSize}";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Scans the Native package's resource table once, reading only enough to find the two named
    /// templates. Other resources' metadata, segments and dependencies are skipped by seeking. It
    /// returns each template's item version and metadata bytes. A missing or repeated template
    /// fails, and a malformed table throws InvalidDataException from the helpers.
    /// </summary>
    private static bool TryReadTemplates(
        string corePackagePath, out TemplateSet? templates, out string problem)
    {
        templates = null;
        uint? textureItemVersion = null;
        byte[]? textureMetadata = null;
        uint? materialItemVersion = null;
        byte[]? materialMetadata = null;

        // Read only declared header/table bytes; resource pixels remain file-backed and are never
        // allocated by the template scan.
        using (var stream = new FileStream(corePackagePath, FileMode.Open, FileAccess.Read,
                   FileShare.Read, CopyBufferBytes, FileOptions.RandomAccess))
        using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
        {
            if (ReadUInt32(reader, "TPAC magic") != TpacMagic)
            {
                problem = "the file does not begin with the TPAC magic value";
                return false;
            }
            var version = ReadUInt32(reader, "TPAC version");
            if (version != TpacVersion)
            {
                problem = $"the Native package is not TPAC version {TpacVersion}";
                return false;
            }
            // The package GUID is read only to move past it.
            ReadGuid(reader, "package GUID");
            var resourceCount = ReadUInt32(reader, "resource count");
            var resourceTableSize = ReadUInt32(reader, "resource-table size");
            ReadUInt32(reader, "reserved header field");
            // This is only a sanity guard for the seek loop; metadata/data remains file-backed.
            if (resourceCount > 1_000_000)
            {
                problem = $"the Native package declares an unreasonable {resourceCount:N0} resources";
                return false;
            }
            // checked keeps the end offset from overflowing. Every later bounds check in the loop
            // measures against this value.
            var tableEnd = checked(HeaderBytes + (long)resourceTableSize);
            // A table declared longer than the file is refused before the loop starts seeking.
            if (tableEnd < HeaderBytes || tableEnd > stream.Length)
            {
                problem = "the Native package resource table leaves the file";
                return false;
            }

            for (uint resourceIndex = 0; resourceIndex < resourceCount; resourceIndex++)
            {
                // 36 = type GUID 16 + resource GUID 16 + version 4. These bytes are confirmed to
                // lie inside the table before they are read.
                EnsureTableBytes(stream, tableEnd, 36, "resource header");
                var type = ReadGuid(reader, "resource type");
                ReadGuid(reader, "resource GUID");
                var itemVersion = ReadUInt32(reader, "resource version");
                // The name is bounded both by MaximumResourceNameBytes and by the bytes left in
                // the table.
                var name = ReadString(reader, tableEnd, "resource name");
                var metadataLength = ReadUInt64(reader, "metadata size");
                // Metadata must fit in the rest of the table, so a huge declared size fails before
                // any read or seek.
                if (metadataLength > (ulong)(tableEnd - stream.Position))
                {
                    problem = $"Native resource '{name}' has invalid metadata size {metadataLength:N0}";
                    return false;
                }
                // Only the two fixed sample resources are read while scanning. A hostile
                // texture/material can declare a huge metadata field; reading the table must not
                // allocate that field before mandatory validation.
                var isTexture = type == TextureType &&
                                string.Equals(name, TextureTemplateName, StringComparison.Ordinal);
                var isMaterial = type == MaterialType &&
                                 string.Equals(name, MaterialTemplateName, StringComparison.Ordinal);
                if ((isTexture || isMaterial) && metadataLength > MaximumTemplateMetadataBytes)
                {
                    problem = $"Native template '{name}' metadata exceeds the " +
                              $"{MaximumTemplateMetadataBytes:N0}-byte safety limit";
                    return false;
                }
                byte[]? metadata = null;
                if (isTexture || isMaterial)
                {
                    // The limit checked above guarantees this length fits in an int.
                    metadata = ReadBytes(reader, checked((int)metadataLength), "resource metadata");
                }
                else
                    stream.Position += checked((long)metadataLength);
                // The checksum is read only to advance. It is not verified.
                ReadUInt64(reader, "metadata checksum");

                var segmentCount = ReadUInt32(reader, "segment count");
                // Segment descriptors are skipped as a block of 69 bytes each, after checking that
                // the block stays inside the table.
                var segmentBytes = checked((long)segmentCount * SegmentDescriptorBytes);
                EnsureTableBytes(stream, tableEnd, segmentBytes, "segment descriptors");
                stream.Position += segmentBytes;

                var dependencyCount = ReadUInt32(reader, "dependency count");
                // Dependency descriptors are skipped as 48 bytes each, after the same bounds
                // check.
                var dependencyBytes = checked((long)dependencyCount * 48);
                EnsureTableBytes(stream, tableEnd, dependencyBytes, "dependency descriptors");
                stream.Position += dependencyBytes;

                if (isTexture)
                {
                    // A second resource with the same type and name is refused, so the chosen
                    // template is unambiguous.
                    if (textureMetadata is not null)
                    {
                        problem = "Native core.tpac repeats texture template '" + TextureTemplateName + "'";
                        return false;
                    }
                    textureItemVersion = itemVersion;
                    textureMetadata = metadata;
                }
                if (isMaterial)
                {
                    if (materialMetadata is not null)
                    {
                        problem = "Native core.tpac repeats material template '" + MaterialTemplateName + "'";
                        return false;
                    }
                    materialItemVersion = itemVersion;
                    materialMetadata = metadata;
                }
            }

            // The loop must consume exactly the declared table size. A table with slack or with
            // entries running past its end is refused.
            if (stream.Position != tableEnd)
            {
                problem = $"the Native package resource table ends at {stream.Position:N0}, not " +
                          $"its declared offset {tableEnd:N0}";
                return false;
            }
        }

        if (textureMetadata is null)
        {
            problem = "Native core.tpac does not contain texture template '" + TextureTemplateName + "'";
            return false;
        }
        if (materialMetadata is null)
        {
            problem = "Native core.tpac does not contain material template '" + MaterialTemplateName + "'";
            return false;
        }
        // The null-forgiving operators hold because each version is assigned in the same step as
        // its metadata.
        templates = new TemplateSet(textureItemVersion!.Value, textureMetadata,
            materialItemVersion!.Value, materialMetadata);

        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Walks the texture template field by field with bounds-checked reads. It remembers only the
    /// offsets of the four fields PatchTextureMetadata rewrites; every other field is read and
    /// discarded. Truncation throws InvalidDataException inside MetadataCursor, which becomes the
    /// problem string.
    /// </summary>
    private static bool TryDescribeTextureMetadata(
        byte[] metadata, out TextureMetadataDescriptor descriptor, out string problem)
    {
        descriptor = default;
        var cursor = new MetadataCursor(metadata);
        try
        {
            var metadataVersion = cursor.ReadUInt32("metadata version");
            if (metadataVersion != SupportedTextureMetadataVersion)
            {
                problem = $"metadata version {metadataVersion} is unsupported; version " +
                          $"{SupportedTextureMetadataVersion} is required";
                return false;
            }
            cursor.Skip(16, "billboard material GUID");
            cursor.ReadUInt32("texture metadata field 1");
            cursor.ReadString("source path");
            cursor.ReadUInt64("texture metadata field 2");
            cursor.ReadByte("texture metadata boolean");
            cursor.ReadUInt32("texture metadata field 3");
            cursor.ReadStringList("texture flags");
            // The marker is read here and decides later whether two more uint fields follow the
            // system flags.
            var extendedFieldMarker = cursor.ReadUInt32("texture extended-field marker");
            cursor.ReadByte("texture metadata field 4");
            // Each offset is taken just before its read, so it points at the field's first byte.
            var widthOffset = cursor.Position;
            var width = cursor.ReadUInt32("texture width");
            var heightOffset = cursor.Position;
            var height = cursor.ReadUInt32("texture height");
            cursor.ReadUInt32("texture metadata field 5");
            var mipCountOffset = cursor.Position;
            var mipCount = cursor.ReadByte("mip count");
            var arrayCountOffset = cursor.Position;
            var arrayCount = cursor.ReadUInt16("array count");
            var format = cursor.ReadString("texture format");
            cursor.ReadUInt32("texture metadata field 6");
            cursor.ReadStringList("texture system flags");
            if (extendedFieldMarker > 0)
            {
                cursor.ReadUInt32("texture metadata field 7");
                cursor.ReadUInt32("texture metadata field 8");
            }
            // The version must equal 3 at this point, so this block and the next always run.
            if (metadataVersion >= 1)
            {
                var generatedGuidPairCount = cursor.ReadUInt32("generated GUID-pair count");
                cursor.Skip(checked(generatedGuidPairCount * 32L), "generated GUID pairs");
            }
            if (metadataVersion >= 2)
                cursor.ReadUInt64("texture metadata field 9");
            // At least 32 bytes must remain after the walked fields. They are left unread.
            if (metadataVersion >= 3 && cursor.Remaining < 32)
            {
                problem = "version-3 texture metadata has a truncated opaque tail";
                return false;
            }
            // The template must be a single 512x512 slice with one mip in the expected format.
            // Only after that are its size fields patched to the atlas size.
            if (width != 512 || height != 512)
            {
                problem = $"the template is {width}x{height}, not 512x512";
                return false;
            }
            if (mipCount != 1 || arrayCount != 1)
            {
                problem = $"the template declares {mipCount} mip(s) and {arrayCount} array slice(s)";
                return false;
            }
            if (!string.Equals(format, TextureFormat, StringComparison.Ordinal))
            {
                problem = $"the template format is '{format}', not '{TextureFormat}'";
                return false;
            }
            descriptor = new TextureMetadataDescriptor(
                widthOffset, heightOffset, mipCountOffset, arrayCountOffset);
            problem = string.Empty;
            return true;
        }
        catch (InvalidDataException ex)
        {
            problem = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Walks the material template to find the byte offset of the GUID bound to texture slot 0.
    /// Every slot and the trailing fields are still read, so a truncated or misread layout fails. A
    /// second slot 0 is refused so the patch target is unambiguous.
    /// </summary>
    private static bool TryLocateMaterialTextureSlot(
        byte[] metadata, out int textureGuidOffset, out string problem)
    {
        textureGuidOffset = -1;
        var cursor = new MetadataCursor(metadata);
        try
        {
            var metadataVersion = cursor.ReadUInt32("metadata version");
            if (metadataVersion != SupportedMaterialMetadataVersion)
            {
                problem = $"metadata version {metadataVersion} is unsupported; version " +
                          $"{SupportedMaterialMetadataVersion} is required";
                return false;
            }
            cursor.Skip(16, "billboard material GUID");
            cursor.ReadUInt32("material sub-version");
            cursor.ReadUInt32("material metadata field 1");
            cursor.ReadStringList("material flags");
            cursor.ReadUInt32("material metadata field 2");
            cursor.ReadStringList("vertex-layout flags");
            cursor.ReadString("blend mode");
            cursor.Skip(16, "shader GUID");
            var textureCount = cursor.ReadUInt32("material texture count");
            // Caps the slot loop before any slot is read.
            if (textureCount > 1024)
            {
                problem = $"the material declares an unreasonable {textureCount:N0} texture slots";
                return false;
            }
            for (uint index = 0; index < textureCount; index++)
            {
                var slot = cursor.ReadInt32("material texture slot");
                // Taken before the GUID is skipped, so the offset points at the GUID's first byte.
                var guidOffset = cursor.Position;
                cursor.Skip(16, "material texture GUID");
                if (slot == 0)
                {
                    if (textureGuidOffset >= 0)
                    {
                        problem = "the material repeats texture slot 0";
                        return false;
                    }
                    textureGuidOffset = guidOffset;
                }
            }
            // The trailing fields must still parse. If they do not, the layout walk above was
            // wrong.
            cursor.ReadUInt32("alpha-test value");
            cursor.ReadStringList("shader material flags");
            if (textureGuidOffset < 0)
            {
                problem = "the material has no diffuse texture in slot 0";
                return false;
            }
            problem = string.Empty;
            return true;
        }
        catch (InvalidDataException ex)
        {
            problem = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Clones the template, so the shared bytes are never modified. It then writes width and height
    /// as little-endian uint32, mip count 1 and array count 1 at the recorded offsets. The patched
    /// copy keeps the template's length.
    /// </summary>
    private static byte[] PatchTextureMetadata(
        byte[] template, TextureMetadataDescriptor descriptor, int width, int height)
    {
        var patched = (byte[])template.Clone();
        BinaryPrimitives.WriteUInt32LittleEndian(
            patched.AsSpan(descriptor.WidthOffset, 4), checked((uint)width));
        BinaryPrimitives.WriteUInt32LittleEndian(
            patched.AsSpan(descriptor.HeightOffset, 4), checked((uint)height));
        patched[descriptor.MipCountOffset] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(
            patched.AsSpan(descriptor.ArrayCountOffset, 2), 1);
        return patched;
    }

    /// <summary>
    /// Clones the template and writes the texture GUID into the 16 bytes at the slot-0 offset. The
    /// byte order is the one WriteGuid and ReadGuid use.
    /// </summary>
    private static byte[] PatchMaterialMetadata(
        byte[] template, int textureGuidOffset, Guid textureGuid)
    {
        var patched = (byte[])template.Clone();
        if (!textureGuid.TryWriteBytes(patched.AsSpan(textureGuidOffset, 16)))
            throw new InvalidOperationException("The texture GUID could not be written to material metadata.");
        return patched;
    }

    /// <summary>
    /// Writes the header, the full table and then the pixel segments in item order, in one
    /// sequential pass. Segment offsets are known in advance because the table size is computed
    /// first. The first segment starts at 36 + tableSize and each later one follows immediately;
    /// with two 2048 atlases the second starts 16,777,216 bytes after the first.
    /// </summary>
    private static void WritePackage(string path, PackagePlan plan)
    {
        var tableSize = CalculateTableSize(plan.Items);
        var nextPixelOffset = checked((long)HeaderBytes + tableSize);
        // CreateNew fails if the path already exists, so an existing file is never overwritten
        // here.
        using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferBytes,
            FileOptions.SequentialScan);
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);

        writer.Write(TpacMagic);
        writer.Write(TpacVersion);
        WriteGuid(writer, plan.PackageGuid);
        writer.Write(checked((uint)plan.Items.Count));
        // tableSize is a uint, so exactly 4 bytes are written.
        writer.Write(tableSize);
        // Reserved field. The validator requires it to be zero.
        writer.Write(0u);

        foreach (var item in plan.Items)
        {
            WriteGuid(writer, item.Type);
            WriteGuid(writer, item.Guid);
            writer.Write(item.Version);
            WriteString(writer, item.Name);
            writer.Write(checked((ulong)item.Metadata.Length));
            writer.Write(item.Metadata); // metadata checksums are written as zero
            writer.Write(0UL);
            if (item.Segment is null)
            {
                // A material item: zero segments.
                writer.Write(0u);
            }
            else
            {
                var segment = item.Segment;
                // A texture item: one segment whose pixels sit at nextPixelOffset.
                writer.Write(1u);
                writer.Write(checked((ulong)nextPixelOffset));
                // Actual size and storage size are both the pixel length, because the data is
                // stored raw and uncompressed.
                writer.Write(checked((ulong)segment.Pixels.Length));
                writer.Write(checked((ulong)segment.Pixels.Length));
                WriteGuid(writer, segment.OwnerGuid);
                WriteGuid(writer, TexturePixelDataType);
                // The segment checksum is the XXH64 of the pixels. It is followed by a zero uint
                // and the raw storage-format byte.
                writer.Write(segment.Checksum);
                writer.Write(0u);
                writer.Write((byte)0); // StorageFormat.Raw
                nextPixelOffset = checked(nextPixelOffset + segment.Pixels.Length);
            }
            // Every item declares zero dependencies.
            writer.Write(0u);
        }
        // Catches CalculateTableSize and this loop disagreeing, which would misplace every segment
        // offset already written.
        if (stream.Position != HeaderBytes + tableSize)
        {
            throw new InvalidDataException(
                $"The TPAC writer produced a {stream.Position - HeaderBytes:N0}-byte table; " +
                $"{tableSize:N0} bytes were planned.");
        }

        // Same item order as the offsets recorded in the table, so each segment lands where its
        // descriptor says.
        foreach (var item in plan.Items)
        {
            if (item.Segment is not null)
                writer.Write(item.Segment.Pixels);
        }
        writer.Flush();
        // Flush(true) asks the OS to write through to disk before the file is validated and
        // published.
        stream.Flush(true);
    }

    /// <summary>
    /// Compares a package file with a plan: the header, then each table entry in plan order, each
    /// segment descriptor, then the pixel data, with no trailing bytes allowed. It returns false
    /// with a reason at the first mismatch. Truncation surfaces as InvalidDataException from the
    /// read helpers, which callers catch.
    /// </summary>
    private static bool TryValidatePackage(
        string path, PackagePlan plan, out string problem)
    {
        if (!File.Exists(path))
        {
            problem = "the private TPAC does not exist (" + path + ")";
            return false;
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            CopyBufferBytes, FileOptions.RandomAccess);
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        if (ReadUInt32(reader, "TPAC magic") != TpacMagic)
        {
            problem = "the package does not begin with the TPAC magic value";
            return false;
        }
        if (ReadUInt32(reader, "TPAC version") != TpacVersion)
        {
            problem = $"the package is not TPAC version {TpacVersion}";
            return false;
        }
        if (ReadGuid(reader, "package GUID") != plan.PackageGuid)
        {
            problem = "the package GUID is not JalleDex's deterministic private-pack GUID";
            return false;
        }
        var resourceCount = ReadUInt32(reader, "resource count");
        if (resourceCount != plan.Items.Count)
        {
            problem = $"the package declares {resourceCount:N0} resources; {plan.Items.Count:N0} are expected";
            return false;
        }
        var tableSize = ReadUInt32(reader, "resource-table size");
        // The expected size is recomputed from the plan, so any change in names or metadata shows
        // up here first.
        var expectedTableSize = CalculateTableSize(plan.Items);
        if (tableSize != expectedTableSize)
        {
            problem = $"the package declares a {tableSize:N0}-byte table; " +
                      $"{expectedTableSize:N0} bytes are expected";
            return false;
        }
        if (ReadUInt32(reader, "reserved header field") != 0)
        {
            problem = "the package reserved header field is not zero";
            return false;
        }
        var tableEnd = checked(HeaderBytes + (long)tableSize);
        var nextPixelOffset = tableEnd;
        // Offsets and expected pixels are collected during the table walk and compared afterwards,
        // because the pixel data starts after the whole table.
        var pendingSegments = new List<(long Offset, byte[] Pixels)>();

        foreach (var item in plan.Items)
        {
            // The checks short-circuit, so a type mismatch stops before the GUID and version are
            // read.
            if (ReadGuid(reader, "resource type") != item.Type ||
                ReadGuid(reader, "resource GUID") != item.Guid ||
                ReadUInt32(reader, "resource version") != item.Version)
            {
                problem = "resource '" + item.Name + "' has an unexpected type, GUID, or version";
                return false;
            }
            var name = ReadString(reader, tableEnd, "resource name");
            if (!string.Equals(name, item.Name, StringComparison.Ordinal))
            {
                problem = $"resource '{item.Name}' was written as '{name}'";
                return false;
            }
            if (ReadUInt64(reader, "metadata size") != (ulong)item.Metadata.Length)
            {
                problem = "resource '" + item.Name + "' has the wrong metadata size";
                return false;
            }
            // The size was just confirmed, so this reads exactly the planned metadata length.
            var metadata = ReadBytes(reader, item.Metadata.Length, "resource metadata");
            if (!metadata.AsSpan().SequenceEqual(item.Metadata))
            {
                problem = "resource '" + item.Name + "' metadata does not match its Native template";
                return false;
            }
            if (ReadUInt64(reader, "metadata checksum") != 0)
            {
                problem = "resource '" + item.Name + "' has an unexpected metadata checksum";
                return false;
            }

            var segmentCount = ReadUInt32(reader, "segment count");
            if (segmentCount != (item.Segment is null ? 0u : 1u))
            {
                problem = $"resource '{item.Name}' has {segmentCount} pixel segments; " +
                          $"{(item.Segment is null ? 0u : 1u)} are expected";
                return false;
            }
            if (item.Segment is not null)
            {
                var offset = ReadUInt64(reader, "segment offset");
                var actualSize = ReadUInt64(reader, "segment actual size");
                var storageSize = ReadUInt64(reader, "segment storage size");
                var ownerGuid = ReadGuid(reader, "segment owner GUID");
                var dataType = ReadGuid(reader, "segment type");
                var field1 = ReadUInt64(reader, "segment field 1");
                var field2 = ReadUInt32(reader, "segment field 2");
                var storageFormat = ReadByte(reader, "segment storage format");
                // Every descriptor field must equal what WritePackage writes. field1 must be the
                // plan's XXH64 checksum, and field2 must be zero.
                if (offset != (ulong)nextPixelOffset ||
                    actualSize != (ulong)item.Segment.Pixels.Length ||
                    storageSize != (ulong)item.Segment.Pixels.Length ||
                    ownerGuid != item.Guid || dataType != TexturePixelDataType ||
                    field1 != item.Segment.Checksum ||
                    field2 != 0 || storageFormat != (byte)StorageFormat.Raw)
                {
                    problem = "resource '" + item.Name + "' has an invalid raw pixel segment descriptor";
                    return false;
                }
                pendingSegments.Add((nextPixelOffset, item.Segment.Pixels));
                nextPixelOffset = checked(nextPixelOffset + item.Segment.Pixels.Length);
            }
            if (ReadUInt32(reader, "dependency count") != 0)
            {
                problem = "resource '" + item.Name + "' unexpectedly declares package dependencies";
                return false;
            }
        }
        if (stream.Position != tableEnd)
        {
            problem = $"the package table ends at {stream.Position:N0}, not {tableEnd:N0}";
            return false;
        }
        foreach (var segment in pendingSegments)
        {
            // Reads are sequential, so the position equals the expected offset only when the
            // segments are packed back to back.
            if (stream.Position != segment.Offset)
            {
                problem = "the package pixel segments are not tightly and deterministically packed";
                return false;
            }
            // Allocates a buffer the size of each atlas, up to 16,777,216 bytes for a 2048 atlas.
            var pixels = ReadBytes(reader, segment.Pixels.Length, "texture pixels");
            if (!pixels.AsSpan().SequenceEqual(segment.Pixels))
            {
                problem = "a package texture segment does not match its decoded DDS RGBA pixels";
                return false;
            }
        }
        // The length check catches appended bytes. The offset check confirms the last segment
        // ended where the plan put it.
        if (stream.Position != stream.Length || stream.Position != nextPixelOffset)
        {
            problem = "the package has missing or trailing bytes after its pixel segments";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Mirrors WritePackage's table layout item by item. For example, a 3-byte name with 100
    /// metadata bytes and one segment gives 16+16+4+4+3+8+100+8+4+69+4 = 236 bytes.
    /// </summary>
    private static uint CalculateTableSize(IReadOnlyList<PackageItem> items)
    {
        long size = 0;
        foreach (var item in items)
        {
            var nameLength = Encoding.UTF8.GetByteCount(item.Name);
            size = checked(size + 16 + 16 + 4 + 4 + nameLength + 8 +
                           item.Metadata.Length + 8 + 4 +
                           (item.Segment is null ? 0 : SegmentDescriptorBytes) + 4);
        }
        // The checked cast throws OverflowException if the table exceeds the 4-byte size field.
        return checked((uint)size);
    }

    /// <summary>
    /// Decides whether two plans would write identical packages. It compares counts, the package
    /// GUID and fingerprint, then the input paths in order using SamePath, then each item's fields,
    /// metadata and pixels.
    /// </summary>
    private static bool PlansMatch(PackagePlan left, PackagePlan right)
    {
        if (left.PackageGuid != right.PackageGuid || left.AtlasCount != right.AtlasCount ||
            !string.Equals(left.GenerationFingerprint, right.GenerationFingerprint, StringComparison.Ordinal) ||
            left.Items.Count != right.Items.Count || left.InputPaths.Count != right.InputPaths.Count)
            return false;
        for (var index = 0; index < left.InputPaths.Count; index++)
        {
            if (!SamePath(left.InputPaths[index], right.InputPaths[index]))
                return false;
        }
        for (var index = 0; index < left.Items.Count; index++)
        {
            var first = left.Items[index];
            var second = right.Items[index];
            if (first.Type != second.Type || first.Guid != second.Guid || first.Version != second.Version ||
                !string.Equals(first.Name, second.Name, StringComparison.Ordinal) ||
                !first.Metadata.AsSpan().SequenceEqual(second.Metadata) ||
                (first.Segment is null) != (second.Segment is null) ||
                (first.Segment is not null && second.Segment is not null &&
                 !first.Segment.Pixels.AsSpan().SequenceEqual(second.Segment.Pixels)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Snapshots the complete formula used for the stable generation marker. Each variable field is
    /// length-prefixed; the magic, constants, and final length/type shape are part of the formula.
    /// </summary>
    private static string ComputeGenerationFingerprint(
        Guid packageGuid, int atlasCount, IReadOnlyList<PackageItem> items)
    {
        // Hashed incrementally, so atlas pixels are fed in directly without building one combined
        // buffer.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // Each variable-length value gets a 4-byte little-endian length prefix. For example, "ab"
        // then "c" hashes differently from "a" then "bc".
        void AppendBytes(ReadOnlySpan<byte> bytes)
        {
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
        void AppendString(string value) => AppendBytes(Encoding.UTF8.GetBytes(value));
        // Fixed-width values need no prefix, since their length is constant.
        void AppendGuid(Guid value)
        {
            Span<byte> buffer = stackalloc byte[16];
            value.TryWriteBytes(buffer);
            hash.AppendData(buffer);
        }
        void AppendUInt32(uint value)
        {
            Span<byte> buffer = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
            hash.AppendData(buffer);
        }
        void AppendUInt64(ulong value)
        {
            Span<byte> buffer = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(buffer, value);
            hash.AppendData(buffer);
        }

        // The order is fixed: constants, package GUID, counts, then each item in plan order. The
        // marker material is not yet in items when this runs, so it does not feed into its own
        // name.
        AppendString(PackageWriterFingerprintVersion);
        AppendString(StableGuidNamespace);
        AppendUInt32(TpacMagic);
        AppendUInt32(TpacVersion);
        AppendUInt32(HeaderBytes);
        AppendUInt32(SegmentDescriptorBytes);
        AppendGuid(packageGuid);
        AppendUInt32(checked((uint)atlasCount));
        AppendUInt32(checked((uint)items.Count));
        foreach (var item in items)
        {
            AppendGuid(item.Type);
            AppendGuid(item.Guid);
            AppendUInt32(item.Version);
            AppendString(item.Name);
            AppendBytes(item.Metadata);
            AppendUInt32(item.Segment is null ? 0u : 1u);
            if (item.Segment is { } segment)
            {
                AppendGuid(segment.OwnerGuid);
                AppendUInt64(segment.Checksum);
                AppendBytes(segment.Pixels);
            }
        }
        // 32 digest bytes become 64 lowercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Generates a deterministic, valid v5-shaped GUID from JalleDex's stable input. Namespacing
    /// avoids collisions with Bannerlord's Native resource GUIDs and both generated ids.
    /// </summary>
    private static Guid StableGuid(string value)
    {
        // For example, "texture/x_d" hashes the namespace, a slash and that text. Only the first
        // 16 of the 32 digest bytes become the GUID.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(StableGuidNamespace + "/" + value));
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50); // version 5
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80); // RFC 4122 variant
        return new Guid(bytes.AsSpan(0, 16).ToArray());
    }

    /// <summary>XXHash64 with seed 0, required by TPAC v2 atlas-segment checksums.</summary>
    private static ulong ComputeXxHash64(ReadOnlySpan<byte> source)
    {
        // One offset is shared by the stripe loop and every tail loop.
        int offset = 0;
        ulong hash;

        // Inputs of at least 32 bytes are consumed in 32-byte stripes across four accumulators;
        // the do-while always runs at least once. Shorter inputs start from Prime5 instead.
        if (source.Length >= 32)
        {
            ulong accumulator1 = unchecked(XxHash64Prime1 + XxHash64Prime2);
            ulong accumulator2 = XxHash64Prime2;
            ulong accumulator3 = 0;
            ulong accumulator4 = unchecked(0UL - XxHash64Prime1);
            // The loop continues while a full stripe remains. A 70-byte input takes stripes at
            // offsets 0 and 32 and stops at 64. The tail then takes one 4-byte lane and two single
            // bytes.
            var limit = source.Length - 32;
            do
            {
                accumulator1 = XxHash64Round(accumulator1,
                    BinaryPrimitives.ReadUInt64LittleEndian(source[offset..])); offset += 8;
                accumulator2 = XxHash64Round(accumulator2,
                    BinaryPrimitives.ReadUInt64LittleEndian(source[offset..])); offset += 8;
                accumulator3 = XxHash64Round(accumulator3,
                    BinaryPrimitives.ReadUInt64LittleEndian(source[offset..])); offset += 8;
                accumulator4 = XxHash64Round(accumulator4,
                    BinaryPrimitives.ReadUInt64LittleEndian(source[offset..])); offset += 8;
            } while (offset <= limit);

            hash = RotateLeft(accumulator1, 1) + RotateLeft(accumulator2, 7) +
                   RotateLeft(accumulator3, 12) + RotateLeft(accumulator4, 18);
            hash = XxHash64MergeRound(hash, accumulator1);
            hash = XxHash64MergeRound(hash, accumulator2);
            hash = XxHash64MergeRound(hash, accumulator3);
            hash = XxHash64MergeRound(hash, accumulator4);
        }
        else
        {
            hash = XxHash64Prime5;
        }
        // The total input length is mixed in after the stripes and before the tail.
        hash += (ulong)source.Length;

        // The tail is consumed as 8-byte lanes, then at most one 4-byte lane, then single bytes. A
        // 10-byte input takes one 8-byte lane and two single bytes. For inputs shorter than 8 the
        // bound is negative and the loop is skipped.
        while (offset <= source.Length - 8)
        {
            hash ^= XxHash64Round(0, BinaryPrimitives.ReadUInt64LittleEndian(source[offset..]));
            hash = RotateLeft(hash, 27) * XxHash64Prime1 + XxHash64Prime4;
            offset += 8;
        }
        if (offset <= source.Length - 4)
        {
            hash ^= BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]) * XxHash64Prime1;
            hash = RotateLeft(hash, 23) * XxHash64Prime2 + XxHash64Prime3;
            offset += 4;
        }
        while (offset < source.Length)
        {
            hash ^= source[offset] * XxHash64Prime5;
            hash = RotateLeft(hash, 11) * XxHash64Prime1;
            offset++;
        }

        // The final avalanche spreads every input bit across the 64-bit result.
        hash ^= hash >> 33;
        hash *= XxHash64Prime2;
        hash ^= hash >> 29;
        hash *= XxHash64Prime3;
        hash ^= hash >> 32;
        return hash;
    }

    /// <summary>
    /// A single accumulator round, also used for tail lanes and merges with a zero accumulator.
    /// </summary>
    private static ulong XxHash64Round(ulong accumulator, ulong lane)
        => RotateLeft(accumulator + lane * XxHash64Prime2, 31) * XxHash64Prime1;

    /// <summary>
    /// Folds one stripe accumulator into the combined hash after the stripe loop.
    /// </summary>
    private static ulong XxHash64MergeRound(ulong hash, ulong lane)
        => (hash ^ XxHash64Round(0, lane)) * XxHash64Prime1 + XxHash64Prime4;

    /// <summary>
    /// Every caller passes a count between 1 and 31, where this shift pair forms a rotation.
    /// </summary>
    private static ulong RotateLeft(ulong value, int count)
        => (value << count) | (value >> (64 - count));

    private static Ck3HeraldryPrivatePackageBuildResult Successful(
        string outputPath, bool rebuilt, bool cached, int atlasCount,
        string generationFingerprint,
        IReadOnlyList<Issue> issues)
    {
        // Size and SHA-256 are taken from the file at outputPath, whether it was freshly published
        // or a cache hit.
        var bytes = new FileInfo(outputPath).Length;
        // Stream the published package; ReadAllBytes would hold a >512 MiB artifact in managed memory.
        using var stream = new FileStream(outputPath, FileMode.Open, FileAccess.Read,
            FileShare.Read, CopyBufferBytes, FileOptions.SequentialScan);
        // Uppercase hex, unlike the lowercase generation fingerprint.
        var packageSha256 = Convert.ToHexString(SHA256.HashData(stream));
        return new Ck3HeraldryPrivatePackageBuildResult(
            outputPath, rebuilt, cached, atlasCount, bytes, generationFingerprint, packageSha256, issues.ToArray());
    }

    // DDS bytes are the published atlas identity; bind Core generation to them (not mere manifest SHA).
    private static string FileSha256(string path)
    {
        // Returns uppercase hex. The comparison against the manifest ignores case.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, CopyBufferBytes, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Appends the problem as an Error with code 0. The result has size 0 and a null fingerprint
    /// and SHA-256.
    /// </summary>
    private static Ck3HeraldryPrivatePackageBuildResult Failed(
        string outputPath, int atlasCount, ICollection<Issue> issues, string problem)
    {
        issues.Add(new Issue(IssueSeverity.Error, 0, problem));
        return new Ck3HeraldryPrivatePackageBuildResult(
            outputPath, false, false, atlasCount, 0, null, null, issues.ToArray());
    }

    /// <summary>
    /// Case-insensitive only on Windows. Trailing separators are trimmed, so "a/b/" equals "a/b".
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>Covers links, not only identical textual paths.</summary>
    private static bool PathsAlias(string left, string right)
    {
        if (SamePath(left, right))
            return true;
        // Link resolution is attempted only when both files exist, so an output that does not
        // exist yet can match an input only textually.
        if (!File.Exists(left) || !File.Exists(right))
            return false;
        // ResolveLinkTarget returns null for a path that is not a link. The original path is
        // compared in that case.
        var leftTarget = new FileInfo(left).ResolveLinkTarget(returnFinalTarget: true);
        var rightTarget = new FileInfo(right).ResolveLinkTarget(returnFinalTarget: true);
        return SamePath(leftTarget?.FullName ?? left, rightTarget?.FullName ?? right);
    }

    /// <summary>
    /// The exception types that build and validation turn into a problem string. Anything else
    /// propagates to the caller.
    /// </summary>
    private static bool IsExpectedFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException or
                 NotSupportedException or System.Security.SecurityException or
                 CryptographicException or InvalidDataException or OverflowException;

    private static void TryDeleteTemporary(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked temporary does not prevent the generated read-first package from working.
        }
    }

    /// <summary>
    /// Writing the test as byteCount &gt; tableEnd - Position avoids overflow in Position +
    /// byteCount.
    /// </summary>
    private static void EnsureTableBytes(Stream stream, long tableEnd, long byteCount,
        string description)
    {
        if (byteCount < 0 || stream.Position < 0 || stream.Position > tableEnd ||
            byteCount > tableEnd - stream.Position)
        {
            throw new InvalidDataException("The TPAC table is truncated in its " + description + ".");
        }
    }

    /// <summary>
    /// Converts EndOfStreamException into InvalidDataException, so callers only need to handle one
    /// data-error type.
    /// </summary>
    private static byte ReadByte(BinaryReader reader, string description)
    {
        try { return reader.ReadByte(); }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("The TPAC is truncated before its " + description + ".", ex);
        }
    }

    private static uint ReadUInt32(BinaryReader reader, string description)
    {
        try { return reader.ReadUInt32(); }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("The TPAC is truncated before its " + description + ".", ex);
        }
    }

    private static ulong ReadUInt64(BinaryReader reader, string description)
    {
        try { return reader.ReadUInt64(); }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("The TPAC is truncated before its " + description + ".", ex);
        }
    }

    /// <summary>
    /// Reads 16 bytes through ReadBytes, so a short read throws InvalidDataException rather than
    /// building a partial GUID.
    /// </summary>
    private static Guid ReadGuid(BinaryReader reader, string description)
        => new(ReadBytes(reader, 16, description));

    /// <summary>
    /// BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so the
    /// length is checked here.
    /// </summary>
    private static byte[] ReadBytes(BinaryReader reader, int count, string description)
    {
        var bytes = reader.ReadBytes(count);
        if (bytes.Length != count)
            throw new InvalidDataException("The TPAC is truncated before its " + description + ".");
        return bytes;
    }

    private static string ReadString(BinaryReader reader, long tableEnd, string description)
    {
        // The 4-byte length is checked against the table end before it is read.
        EnsureTableBytes(reader.BaseStream, tableEnd, 4, description + " length");
        var byteCount = reader.ReadInt32();
        if (byteCount < 0 || byteCount > MaximumResourceNameBytes)
            throw new InvalidDataException($"The TPAC {description} has invalid UTF-8 byte length {byteCount:N0}.");
        EnsureTableBytes(reader.BaseStream, tableEnd, byteCount, description);
        var bytes = ReadBytes(reader, byteCount, description);
        try
        {
            // The strict decoder throws on invalid bytes instead of substituting replacement
            // characters.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException("The TPAC " + description + " is not valid UTF-8.", ex);
        }
    }

    /// <summary>
    /// Writes the same 16-byte order that ReadGuid's Guid(byte[]) constructor reads back.
    /// </summary>
    private static void WriteGuid(BinaryWriter writer, Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        if (!value.TryWriteBytes(bytes))
            throw new InvalidOperationException("A TPAC GUID could not be serialized.");
        writer.Write(bytes);
    }

    /// <summary>
    /// The little-endian int32 byte-length prefix matches what ReadString expects.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// The two template item versions and their metadata bytes, found by one scan of the Core
    /// package.
    /// </summary>
    private sealed record TemplateSet(
        uint TextureItemVersion,
        byte[] TextureMetadata,
        uint MaterialItemVersion,
        byte[] MaterialMetadata);

    /// <summary>
    /// Byte offsets inside the texture template of the four fields patched for each atlas.
    /// </summary>
    private readonly record struct TextureMetadataDescriptor(
        int WidthOffset,
        int HeightOffset,
        int MipCountOffset,
        int ArrayCountOffset);

    /// <summary>
    /// Pixels is the decoded RGBA buffer, and Checksum is its XXH64 value.
    /// </summary>
    private sealed record PackageSegment(Guid OwnerGuid, byte[] Pixels, ulong Checksum);

    /// <summary>
    /// One resource table entry. Segment is null for materials and set for textures.
    /// </summary>
    private sealed record PackageItem(
        Guid Type,
        Guid Guid,
        uint Version,
        string Name,
        byte[] Metadata,
        PackageSegment? Segment);

    /// <summary>
    /// Everything needed to write a package, validate one, or tell whether inputs changed between
    /// two reads.
    /// </summary>
    private sealed record PackagePlan(
        Guid PackageGuid,
        int AtlasCount,
        string GenerationFingerprint,
        IReadOnlyList<PackageItem> Items,
        IReadOnlyList<string> InputPaths);

    /// <summary>
    /// A forward-only, bounds-checked reader over a metadata array. Any read past the end throws
    /// InvalidDataException, and Position always points at the next unread byte.
    /// </summary>
    private sealed class MetadataCursor
    {
        private readonly byte[] _bytes;
        public MetadataCursor(byte[] bytes) => _bytes = bytes;
        public int Position { get; private set; }
        public int Remaining => _bytes.Length - Position;

        public byte ReadByte(string description)
        {
            Ensure(1, description);
            return _bytes[Position++];
        }

        public ushort ReadUInt16(string description)
        {
            Ensure(2, description);
            var value = BinaryPrimitives.ReadUInt16LittleEndian(_bytes.AsSpan(Position, 2));
            Position += 2;
            return value;
        }

        public int ReadInt32(string description)
        {
            Ensure(4, description);
            var value = BinaryPrimitives.ReadInt32LittleEndian(_bytes.AsSpan(Position, 4));
            Position += 4;
            return value;
        }

        public uint ReadUInt32(string description)
        {
            Ensure(4, description);
            var value = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(Position, 4));
            Position += 4;
            return value;
        }

        public ulong ReadUInt64(string description)
        {
            Ensure(8, description);
            var value = BinaryPrimitives.ReadUInt64LittleEndian(_bytes.AsSpan(Position, 8));
            Position += 8;
            return value;
        }

        public string ReadString(string description)
        {
            var byteCount = ReadInt32(description + " length");
            if (byteCount < 0 || byteCount > MaximumResourceNameBytes)
                throw new InvalidDataException($"The {description} has invalid UTF-8 byte length {byteCount:N0}.");
            Ensure(byteCount, description);
            string value;
            // Decodes in place from the array without copying the string's bytes first.
            try { value = new UTF8Encoding(false, true).GetString(_bytes, Position, byteCount); }
            catch (DecoderFallbackException ex)
            {
                throw new InvalidDataException("The " + description + " is not valid UTF-8.", ex);
            }
            Position += byteCount;
            return value;
        }

        /// <summary>
        /// Reads and discards each entry. Counts above 65,536 are refused before any entry is read.
        /// </summary>
        public void ReadStringList(string description)
        {
            var count = ReadUInt32(description + " count");
            if (count > 65536)
                throw new InvalidDataException($"The {description} declares an unreasonable {count:N0} entries.");
            for (uint index = 0; index < count; index++)
                ReadString(description + " entry");
        }

        /// <summary>
        /// Takes a long so checked count products can be passed directly. Values above int.MaxValue
        /// are refused, and Ensure rejects negative ones.
        /// </summary>
        public void Skip(long byteCount, string description)
        {
            if (byteCount > int.MaxValue)
                throw new InvalidDataException("The " + description + " is too large.");
            Ensure((int)byteCount, description);
            Position += (int)byteCount;
        }

        private void Ensure(int byteCount, string description)
        {
            // Writing the test as Position > length - byteCount avoids int overflow in Position +
            // byteCount.
            if (byteCount < 0 || Position > _bytes.Length - byteCount)
                throw new InvalidDataException("The metadata is truncated before its " + description + ".");
        }
    }
}
