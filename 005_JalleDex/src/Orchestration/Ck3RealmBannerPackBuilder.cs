/*
 * Builds a realm-banner catalogue that maps each supported CK3 realm title and each banner context
 * (era and culture) to a canonical Bannerlord banner code. Before it does so, it ensures the
 * private heraldry pack and the private Bannerlord asset package exist, and when no package path
 * is given it installs that package in the module. EnsureGenerated runs everything behind one
 * process-wide lock. The core step loads CK3 coat-of-arms sources once through a memoized
 * delegate, translates every title/context pair, then re-checks the heraldry pack, the
 * realm-banner sources and the private package, and fails if any changed during the run. A SHA-256
 * source fingerprint, built from ordered file names, file hashes and the heraldry fingerprint,
 * decides whether an existing catalogue on disk is reused or rewritten; MadeFor recomputes it
 * later to tell whether a stored catalogue still matches base-game or mod-inclusive sources.
 */
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// Translates CK3 realm coats of arms against Bannerlord's current native
/// banner catalogue into a private realm-banner catalogue.
/// </summary>
public static class Ck3RealmBannerPackBuilder
{
    /// <summary>
    /// Mixed first into every source fingerprint, so changing this string makes every stored
    /// fingerprint differ and forces regeneration on the next non-forced run.
    /// </summary>
    private const string GeneratorFingerprintVersion = "JalleDex.CK3RealmBanners/4";
    /// <summary>
    /// Number of Checking-stage progress steps: revalidation reports 0, 1, 2 and 3, then this value
    /// once the catalogue is written or found cached.
    /// </summary>
    private const int CheckingSteps = 4;
    /// <summary>
    /// Resolve date used only for the AncientMedieval era; every other era resolves with a null
    /// date.
    /// </summary>
    private static readonly Ck3CoatOfArmsDate EarlyStartDate = new(867, 1, 1);
    /// <summary>
    /// Shared by all callers, so only one generation in this process writes the output directory,
    /// the private package and the module at a time.
    /// </summary>
    private static readonly object BuildLock = new();

    /// <summary>
    /// Generates a verified private CK3 pack and the realm-banner catalogue.
    /// The heraldry pack's existing SHA-256 generation fingerprint binds
    /// the shared CK3 files; this layer adds realm rules and Bannerlord's native
    /// banner catalogue so every dependency is checked on the same cheap path.
    /// </summary>
    public static Ck3RealmBannerPackBuildResult EnsureGenerated(
        string ck3ExePath,
        string bannerlordInstallRoot,
        bool force = false,
        string? outputDirectory = null,
        string? privatePackageOutputPath = null,
        IProgress<Ck3HeraldryProgress>? progress = null,
        Ck3HeraldrySources? sources = null)
    {
        // The lock spans the whole build, including the revalidation checks and the final write,
        // so two calls cannot interleave between translation and publishing.
        lock (BuildLock)
            return EnsureGeneratedCore(ck3ExePath, bannerlordInstallRoot, force, outputDirectory, privatePackageOutputPath, progress, sources);
    }

    /// <summary>
    /// Every early exit goes through Failed, which appends a warning and returns the counts reached
    /// so far. sourceFingerprint stays null until all revalidation has passed, so failures before
    /// the manifest is built report no fingerprint.
    /// </summary>
    private static Ck3RealmBannerPackBuildResult EnsureGeneratedCore(
        string ck3ExePath,
        string bannerlordInstallRoot,
        bool force,
        string? outputDirectory,
        string? privatePackageOutputPath,
        IProgress<Ck3HeraldryProgress>? progress,
        Ck3HeraldrySources? sources)
    {
        // Falls back to the default pack directory; the blank check on the result follows the two
        // argument checks below.
        string outputDirectoryResolved = outputDirectory ?? JalleDex.Core.Contract.Ck3HeraldryPackPath.DefaultDirectory;
        var issues = new List<Issue>();
        int entryCount = 0;
        int titleCount = 0;
        string? sourceFingerprint = null;

        try
        {
            if (string.IsNullOrWhiteSpace(ck3ExePath))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "no CK3 executable path was supplied for realm-banner generation");
            if (string.IsNullOrWhiteSpace(bannerlordInstallRoot))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "no Bannerlord install root was supplied for realm-banner generation");
            if (string.IsNullOrWhiteSpace(outputDirectoryResolved))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "no private realm-banner output directory was supplied");

            // Normalised to a full path with no trailing separator so the same directory string is
            // handed to every builder, loader, receipt and catalogue call below.
            outputDirectoryResolved = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectoryResolved));

            string executable = Path.GetFullPath(ck3ExePath);
            string bannerlordRoot = Path.GetFullPath(bannerlordInstallRoot);
            if (!File.Exists(executable))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    $"CK3 executable '{executable}' does not exist");

            // The native banner catalogue and core.tpac are checked up front because the
            // fingerprint reads the former and the private package is built from the latter.
            string nativePath = Path.Combine(bannerlordRoot, BannerlordBannerCatalog.NativeRelativePath);
            if (!File.Exists(nativePath))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    $"Bannerlord banner catalogue '{nativePath}' does not exist");

            string nativeAsset = Path.Combine(bannerlordRoot, "Modules", "Native",
                "AssetPackages", "core.tpac");
            if (!File.Exists(nativeAsset))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    $"Bannerlord Native package '{nativeAsset}' does not exist");

            // With no explicit package path, the package goes into the installed JalleDex module
            // and must be installed, receipted and cleaned up later; an explicit path skips
            // installation, receipt publishing and legacy-copy removal.
            bool implicitPrivateOutput = privatePackageOutputPath == null;
            string privatePackageOutput = implicitPrivateOutput
                ? Ck3HeraldryPackPath.InstalledPrivateAssetPackageFile(bannerlordRoot)
                : Path.GetFullPath(privatePackageOutputPath!);
            if (implicitPrivateOutput &&
                !Directory.Exists(Ck3HeraldryPackPath.InstalledModuleDirectory(bannerlordRoot)))
            {
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    $"the JalleDex Bannerlord module is not installed ({Ck3HeraldryPackPath.InstalledModuleDirectory(bannerlordRoot)})");
            }

            // Memoized loader: whichever caller invokes it first (the heraldry builder or the
            // translation step) loads CK3 sources, and later calls return the same result. When
            // sources are supplied, their file set is loaded instead of the installation found
            // from the executable.
            Ck3CoatOfArmsLoadResult? sharedLoad = null;
            Func<Ck3CoatOfArmsLoadResult> loadSources = () => sharedLoad ??= sources is null
                ? Ck3CoatOfArmsCatalog.LoadFromInstallation(executable)
                : Ck3CoatOfArmsCatalog.LoadFromFiles(sources.Files);

            // The heraldry pack must exist first because its manifest fingerprint feeds the
            // realm-banner fingerprint; passing loadSources lets the heraldry builder share the
            // single loaded catalogue instead of parsing CK3 twice.
            Ck3HeraldryPackBuildResult heraldry = Ck3HeraldryPackBuilder.EnsureGenerated(
                executable,
                outputDirectoryResolved,
                force,
                512,
                loadSources,
                progress,
                sources);
            // Heraldry issues are kept even when it succeeds, so they reach the caller alongside
            // this layer's own issues.
            issues.AddRange(heraldry.Issues);
            if (!heraldry.Succeeded)
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "the private CK3 heraldry pack could not be generated");

            // Loaded back from disk so translation and fingerprinting use the manifest actually
            // written, not only the in-memory build result.
            if (!Ck3HeraldryPackCatalog.TryLoad(outputDirectoryResolved, out var privateHeraldry, out var privateProblem) ||
                privateHeraldry == null)
            {
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    $"the private CK3 heraldry pack is not ready ({privateProblem})");
            }
            // Builds the Bannerlord asset package from the heraldry pack and Native's core.tpac;
            // its generation fingerprint is compared again during revalidation.
            Ck3HeraldryPrivatePackageBuildResult privatePackage = Ck3HeraldryPrivatePackageBuilder.EnsureGenerated(
                outputDirectoryResolved,
                nativeAsset,
                privatePackageOutput,
                force,
                progress);
            issues.AddRange(privatePackage.Issues);
            if (!privatePackage.Succeeded)
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "the private Bannerlord CK3 heraldry package could not be generated");

            string? installedPackageSha256 = null;
            if (implicitPrivateOutput)
            {
                // Installs or verifies the package in the module; the SHA-256 it returns is kept
                // for the receipt published after revalidation.
                Ck3HeraldryPackageInstallResult install = Ck3HeraldryPackageInstaller.EnsureInstalled(
                    privatePackage.OutputPath, bannerlordRoot);
                if (!install.Succeeded)
                    return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                        $"the generated private Bannerlord CK3 heraldry package could not be verified in JalleDex's module ({install.Problem})");
                installedPackageSha256 = install.Sha256;
                if (install.LegacyPackageRemoved)
                {
                    issues.Add(new Issue(IssueSeverity.Info, 0,
                        "removed the obsolete CK3 heraldry material-shell package"));
                }
            }

            // Computed before translation so a second computation afterwards can prove the sources
            // did not change during it; with supplied sources, the mod-inclusive variant is used.
            if (!TryComputeSourceFingerprint(executable, bannerlordRoot, privateHeraldry.Manifest.SourceFingerprint, out var catalogSourceFingerprint, out var sourceProblem, sources?.Files))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    $"realm-banner sources cannot be fingerprinted ({sourceProblem})");
            // Returns the memoized catalogue if the heraldry builder already invoked the loader;
            // otherwise CK3 sources are loaded here.
            Ck3CoatOfArmsLoadResult load = loadSources();
            if (!BannerlordBannerCatalog.TryLoadFromInstall(bannerlordRoot, out BannerlordBannerCatalog? banners, out var bannerProblem) ||
                banners == null)
            {
                return Failed(
                    outputDirectoryResolved,
                    entryCount,
                    titleCount,
                    sourceFingerprint,
                    issues,
                    $"Bannerlord's banner catalogue cannot be used ({bannerProblem})");
            }
            // Title keys from static definitions, dynamic rules and startup rules are merged,
            // filtered to supported realm tiers, deduplicated and sorted ordinally. The fixed
            // order keeps the entry list, and therefore the serialized manifest and the
            // ManifestMatches comparison, identical across runs over the same sources.
            string[] titleKeys = load.Catalog.Definitions.Keys
                .Concat(load.Catalog.DynamicRules.Keys)
                .Concat(load.Catalog.StartupRules.Keys)
                .Where(Ck3RealmBannerPackCatalog.IsSupportedRealmTitle)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToArray();
            titleCount = titleKeys.Length;
            if (titleCount == 0)
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "CK3 supplied no county, duchy, kingdom, or empire coat-of-arms definitions");

            // Capacity is the maximum possible size, one entry for each title in each context.
            var entries = new List<Ck3RealmBannerPackEntry>(titleKeys.Length * Ck3RealmBannerContext.All.Count);
            var samples = new List<string>();
            int skippedEntries = 0;
            int completedTitles = 0;

            // Each title/context pair passes three stages in order: stable resolution, translation
            // to a banner code, and canonicalization. The first failing stage counts the pair as
            // skipped and records a sample; the rest of the pair's work is not attempted.
            foreach (string titleKey in titleKeys)
            {
                // Reported before each title with the post-incremented count, so the value is the
                // number of titles already finished.
                progress?.Report(new Ck3HeraldryProgress(
                    Ck3HeraldryStage.Translation, completedTitles++, titleKeys.Length));
                foreach (Ck3RealmBannerContext context in Ck3RealmBannerContext.All)
                {
                    if (!TryResolveStableContext(load.Catalog, titleKey, context, out Ck3CoatOfArmsResolution resolution,
                            out string? selectionProblem))
                    {
                        skippedEntries++;
                        AddSample(samples, $"{titleKey} {context.Era}/{context.Culture}: {selectionProblem}");
                    }
                    else if (!Ck3RealmBannerTranslator.TryTranslate(resolution.CoatOfArms, load.Catalog, banners, privateHeraldry,
                            out string bannerCode, out string translationProblem, out bool allowsPatternOffset, out string translationDetail))
                    {
                        skippedEntries++;
                        AddSample(samples, $"{titleKey} {context.Era}/{context.Culture}: {translationProblem}");
                    }
                    else if (!BannerCode.TryCanonicalize(bannerCode, out string canonicalCode, out string codeProblem))
                    {
                        skippedEntries++;
                        AddSample(samples, $"{titleKey} {context.Era}/{context.Culture}: {codeProblem}");
                    }
                    else
                    {
                        // Stores the canonical code rather than the translator's raw code, so
                        // equivalent banners serialize and compare equally.
                        entries.Add(new Ck3RealmBannerPackEntry(
                            titleKey,
                            context.Era,
                            context.Culture,
                            canonicalCode,
                            resolution.CoatOfArms.DefinitionKey,
                            Selection(resolution.CoatOfArms),
                            translationDetail,
                            allowsPatternOffset));
                    }
                }
            }
            // Final report so progress reaches the full count, since the loop reports only before
            // each title.
            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.Translation, titleKeys.Length, titleKeys.Length));

            entryCount = entries.Count;
            if (entryCount == 0)
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "none of CK3's supported realm coats of arms could be translated");
            // Skipped pairs are informational only. For example, with 100 titles and a context
            // list of 4, three skips read "3 of 400 realm/context combinations…", followed by up
            // to eight samples.
            if (skippedEntries > 0)
            {
                issues.Add(new Issue(IssueSeverity.Info, 0,
                    $"{skippedEntries:N0} of {titleCount * Ck3RealmBannerContext.All.Count:N0} " +
                    "realm/context combinations retained their culture fallback" +
                    (samples.Count == 0 ? string.Empty : " (" + string.Join("; ", samples) + ")")));
            }

            // Four checks follow. Each confirms that an input used during translation is
            // unchanged, so the written catalogue cannot mix data from before and after a game or
            // mod update.
            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.Checking, 0, CheckingSteps));

            // Runs with force off, no loader and no progress, so it checks the existing pack.
            // Success with the same fingerprint shows the pack on disk still matches the one
            // translation used.
            Ck3HeraldryPackBuildResult heraldryRevalidation = Ck3HeraldryPackBuilder.EnsureGenerated(
                executable, outputDirectoryResolved, false, 512, null, null, sources);
            if (!heraldryRevalidation.Succeeded ||
                !string.Equals(heraldryRevalidation.SourceFingerprint, privateHeraldry.Manifest.SourceFingerprint, StringComparison.Ordinal))
            {
                issues.AddRange(heraldryRevalidation.Issues);
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "CK3 heraldry changed while its realm-banner catalogue was being prepared; generate it again after the game/mod update finishes");
            }

            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.Checking, 1, CheckingSteps));

            // Recomputes the realm-banner fingerprint exactly as before translation; an ordinal
            // mismatch with the first value fails the build.
            if (!TryComputeSourceFingerprint(executable, bannerlordRoot, privateHeraldry.Manifest.SourceFingerprint, out var catalogSourceRevalidation, out var catalogRevalidationProblem, sources?.Files))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    $"realm-banner sources cannot be revalidated ({catalogRevalidationProblem})");
            if (!string.Equals(catalogSourceFingerprint, catalogSourceRevalidation, StringComparison.Ordinal))
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "CK3 realm-banner definitions/rules or Bannerlord's native banner catalogue changed while the private catalogue was being prepared; generate it again after the game/mod update finishes");

            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.Checking, 2, CheckingSteps));

            string? revalidatedPackageFingerprint = null;
            // Re-reads the package and returns its generation fingerprint, which must equal the
            // one produced at build time. An empty fingerprint from the build also fails the check
            // below.
            if (!Ck3HeraldryPrivatePackageBuilder.TryValidate(outputDirectoryResolved, nativeAsset, privatePackage.OutputPath,
                    out revalidatedPackageFingerprint, out string packageRevalidationProblem))
            {
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    $"the private Bannerlord CK3 heraldry package changed while the catalogue was being prepared ({packageRevalidationProblem})");
            }
            if (string.IsNullOrWhiteSpace(privatePackage.GenerationFingerprint) ||
                !string.Equals(privatePackage.GenerationFingerprint, revalidatedPackageFingerprint, StringComparison.Ordinal))
            {
                return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                    "the private Bannerlord CK3 heraldry package generation identity changed while the catalogue was being prepared");
            }

            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.Checking, 3, CheckingSteps));

            if (implicitPrivateOutput)
            {
                // The receipt needs the hash returned by installation; without it no package
                // identity can be published.
                if (string.IsNullOrWhiteSpace(installedPackageSha256))
                    return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                        "the installed private Bannerlord CK3 heraldry package has no verified SHA-256 identity");
                // The receipt binds the heraldry fingerprint, the package generation fingerprint,
                // the installed SHA-256 and the package file's length in bytes.
                var receipt = new Ck3HeraldryPrivatePackageReceipt(
                    privateHeraldry.Manifest.SourceFingerprint,
                    privatePackage.GenerationFingerprint,
                    installedPackageSha256,
                    new FileInfo(privatePackage.OutputPath).Length);
                // Publishes and then immediately verifies the receipt against the package file;
                // either step failing fails the build.
                if (!Ck3HeraldryPrivatePackageReceiptStatus.TryPublish(outputDirectoryResolved, receipt, out string? receiptProblem) ||
                    !Ck3HeraldryPrivatePackageReceiptStatus.TryVerifyPackage(outputDirectoryResolved,
                        privateHeraldry.Manifest.SourceFingerprint,
                        privatePackage.GenerationFingerprint,
                        privatePackage.OutputPath,
                        out _,
                        out receiptProblem))
                {
                    return Failed(
                        outputDirectoryResolved,
                        entryCount,
                        titleCount,
                        sourceFingerprint,
                        issues,
                        $"the private Bannerlord CK3 heraldry package identity could not be published ({receiptProblem})");
                }
                // A failed removal of the old cached copy only adds a warning, and the build
                // continues.
                if (!Ck3HeraldryPackageInstaller.TryRemoveLegacyCachedCopy(outputDirectoryResolved, privatePackage.OutputPath,
                        installedPackageSha256, out bool legacyRemoved, out string legacyProblem))
                {
                    issues.Add(new Issue(IssueSeverity.Warning, 0, legacyProblem));
                }
                else if (legacyRemoved)
                {
                    issues.Add(new Issue(IssueSeverity.Info, 0,
                        "removed the obsolete duplicate private TPAC from LocalAppData"));
                }
            }

            // The revalidated value is stored; the preceding check proved it equal to the
            // pre-translation value.
            sourceFingerprint = catalogSourceRevalidation;
            // The title count is recomputed from entries, so titles whose every context was
            // skipped are excluded, and it can be lower than titleCount. The version number is
            // part of ManifestMatches, so a stored catalogue with another version is rewritten.
            var manifest = new Ck3RealmBannerPackManifest(
                4,
                entries.Select(entry => entry.TitleKey).Distinct(StringComparer.Ordinal).Count(),
                entries.Count,
                sourceFingerprint,
                privateHeraldry.Manifest.SourceFingerprint,
                entries);

            // A cache hit needs a loadable existing catalogue whose version, counts, both
            // fingerprints and full ordered entry list equal the new manifest. Nothing is written
            // in that case, and Cached is reported.
            if (!force &&
                Ck3RealmBannerPackCatalog.TryLoad(outputDirectoryResolved, out var existing, out _) &&
                existing != null &&
                ManifestMatches(existing.Manifest, manifest))
            {
                progress?.Report(new Ck3HeraldryProgress(
                    Ck3HeraldryStage.Checking, CheckingSteps, CheckingSteps));
                return new Ck3RealmBannerPackBuildResult(
                    outputDirectoryResolved,
                    Rebuilt: false,
                    Cached: true,
                    entryCount,
                    manifest.TitleCount,
                    sourceFingerprint,
                    issues.ToArray());
            }

            // The output directory is created in case it is missing; the catalogue file is written
            // through AtomicFile.
            Directory.CreateDirectory(outputDirectoryResolved);
            AtomicFile.WriteAllText(
                Path.Combine(outputDirectoryResolved, "realm-banners-v4.json"),
                Ck3RealmBannerPackCatalog.SerializeManifest(manifest));
            // Reloading and comparing confirms that what is on disk is what was built before
            // success is reported.
            if (!Ck3RealmBannerPackCatalog.TryLoad(outputDirectoryResolved, out var written, out var writtenProblem) ||
                written == null ||
                !ManifestMatches(written.Manifest, manifest))
            {
                return Failed(outputDirectoryResolved, entryCount, manifest.TitleCount, sourceFingerprint, issues,
                    $"the generated realm-banner catalogue did not validate ({writtenProblem})");
            }

            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.Checking, CheckingSteps, CheckingSteps));
            return new Ck3RealmBannerPackBuildResult(
                outputDirectoryResolved,
                Rebuilt: true,
                Cached: false,
                entryCount,
                manifest.TitleCount,
                sourceFingerprint,
                issues.ToArray());
        }
        catch (Exception exception) when (IsFailSoftException(exception))
        {
            // Any exception other than the three fatal types becomes a failed result carrying the
            // issues gathered so far.
            return Failed(outputDirectoryResolved, entryCount, titleCount, sourceFingerprint, issues,
                $"realm-banner catalogue generation failed ({exception.GetType().Name}: {exception.Message})");
        }
    }

    /// <summary>
    /// Maps a banner context to resolver input. The Norse and Norman cultures each activate one
    /// switch trigger, and other cultures activate none. Only AncientMedieval gets the fixed early
    /// date, while other eras pass a null date.
    /// </summary>
    private static JalleDex.Ck3.Ck3CoatOfArmsResolveContext ResolveContext(Ck3RealmBannerContext context)
    {
        string[] triggers = context.Culture switch
        {
            Ck3RealmBannerCulture.Norse => new[] { "coa_switch_to_norse_trigger" },
            Ck3RealmBannerCulture.Norman => new[] { "coa_switch_to_norman_trigger" },
            _ => Array.Empty<string>(),
        };
        JalleDex.Ck3.Ck3CoatOfArmsDate? date = context.Era != Ck3RealmBannerEra.AncientMedieval
            ? null
            : EarlyStartDate;
        return new JalleDex.Ck3.Ck3CoatOfArmsResolveContext(date, triggers, null);
    }

    /// <summary>
    /// CK3 startup rules inspect date buckets, but coa_base_dates explicitly
    /// discards day-of-month precision. Sample every local year in the broad
    /// early bucket; accept only when its selected shield is year-independent.
    /// </summary>
    public static bool TryResolveStableContext(
        JalleDex.Ck3.Ck3CoatOfArmsCatalog catalog,
        string titleKey,
        Ck3RealmBannerContext context,
        out JalleDex.Ck3.Ck3CoatOfArmsResolution resolution,
        out string? problem)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // The context's own date and triggers are resolved first; this resolution is what the
        // caller receives on success.
        resolution = catalog.Resolve(titleKey, ResolveContext(context));
        if (!resolution.Resolved)
        {
            problem = "no CK3 definition resolved";
            return false;
        }
        // Eras other than AncientMedieval resolve with no date, so there is nothing year-dependent
        // to sample.
        if (context.Era != Ck3RealmBannerEra.AncientMedieval)
        {
            problem = string.Empty;
            return true;
        }
        var first = resolution.CoatOfArms;
        var activeTriggers = ResolveContext(context).ActiveTriggers;
        // Probes 1 January of each year from 1 to 1000 with the same triggers, comparing only the
        // definition key. For example, a startup rule choosing another definition from some year
        // in that range onward makes that year's key differ from the first, so the pair is
        // rejected.
        for (int year = 1; year <= 1000; year++)
        {
            var varied = catalog.Resolve(titleKey, new JalleDex.Ck3.Ck3CoatOfArmsResolveContext(
                new JalleDex.Ck3.Ck3CoatOfArmsDate(year, 1, 1),
                activeTriggers,
                null));
            if (!varied.Resolved || varied.CoatOfArms.DefinitionKey != first.DefinitionKey)
            {
                problem = "CK3 startup rules vary inside the supported early-year bucket";
                return false;
            }
        }
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// A human-readable selection label stored with each entry; any selection kind not listed falls
    /// back to the static title definition label.
    /// </summary>
    private static string Selection(JalleDex.Ck3.Ck3ResolvedCoatOfArms coat)
        => coat.SelectionKind switch
        {
            JalleDex.Ck3.Ck3CoatOfArmsSelectionKind.StartupOverride => "CK3 startup override",
            JalleDex.Ck3.Ck3CoatOfArmsSelectionKind.DynamicRule => "CK3 dynamic rule",
            JalleDex.Ck3.Ck3CoatOfArmsSelectionKind.ExplicitDefinition => "CK3 current selection",
            _ => "static CK3 title definition",
        };

    /// <summary>
    /// Produces a lowercase hex SHA-256 over the generator version, the heraldry fingerprint, the
    /// source count, each source's relative name and content hash in order, and the native banner
    /// catalogue's path and hash. When files is given, it delegates to the mod-inclusive variant
    /// after the path checks.
    /// </summary>
    public static bool TryComputeSourceFingerprint(
        string ck3ExePath,
        string bannerlordInstallRoot,
        string heraldryFingerprint,
        out string? fingerprint,
        out string problem,
        Ck3Files? files = null)
    {
        fingerprint = null;
        try
        {
            // The heraldry fingerprint must be exactly 64 hex digits, the size of a SHA-256 hex
            // string.
            if (string.IsNullOrWhiteSpace(ck3ExePath) ||
                string.IsNullOrWhiteSpace(bannerlordInstallRoot) ||
                !IsSha256(heraldryFingerprint))
            {
                problem = "the CK3 path, Bannerlord path, and heraldry fingerprint are required";
                return false;
            }
            string exe = Path.GetFullPath(ck3ExePath);
            string bannerlord = Path.GetFullPath(bannerlordInstallRoot);
            if (!File.Exists(exe))
            {
                problem = $"CK3 executable '{exe}' does not exist";
                return false;
            }
            // The CK3 root is taken as the parent of the executable's directory; if either parent
            // is missing, fingerprinting fails.
            string? binDir = Path.GetDirectoryName(exe);
            string? ck3Root = binDir is null ? null : Path.GetDirectoryName(binDir);
            if (ck3Root is null)
            {
                problem = $"CK3's install root cannot be found from '{exe}'";
                return false;
            }
            if (files is not null)
                return TryComputeModFingerprint(files, bannerlord, heraldryFingerprint, out fingerprint, out problem);

            string common = Path.Combine(ck3Root, "game", "common");
            // The base-game variant hashes these three folders plus game_start.txt. The mod
            // variant also includes template_lists and mixes in "mods" and the file-set key, so
            // the two fingerprints differ even for identical files.
            string[] sourceDirectories =
            {
                Path.Combine(common, "coat_of_arms", "coat_of_arms"),
                Path.Combine(common, "coat_of_arms", "dynamic_definitions"),
                Path.Combine(common, "named_colors"),
            };
            var paths = new List<string>();
            foreach (string directory in sourceDirectories)
            {
                if (!Directory.Exists(directory))
                {
                    problem = $"CK3 realm-banner source directory '{directory}' does not exist";
                    return false;
                }
                paths.AddRange(Directory.GetFiles(directory, "*.txt", SearchOption.AllDirectories));
            }
            string startupRules = Path.Combine(common, "on_action", "game_start.txt");
            if (!File.Exists(startupRules))
            {
                problem = $"CK3 startup coat-of-arms rules '{startupRules}' do not exist";
                return false;
            }
            paths.Add(startupRules);
            string nativePath = Path.Combine(bannerlord, BannerlordBannerCatalog.NativeRelativePath);
            if (!File.Exists(nativePath))
            {
                problem = $"Bannerlord banner catalogue '{nativePath}' does not exist";
                return false;
            }
            // Deduplicated with the platform path comparer, then sorted by forward-slash relative
            // path. The hash therefore does not depend on directory enumeration order or separator
            // style.
            var sourceFiles = paths
                .Distinct(PathComparer())
                .Select(path => (Path: Path.GetFullPath(path), Relative: Path.GetRelativePath(ck3Root, path).Replace('\\', '/')))
                .OrderBy(source => source.Relative, StringComparer.Ordinal)
                .ToArray();
            // Every string is length-prefixed before hashing, so adjacent fields cannot run
            // together; for example, "ab" followed by "c" hashes differently from "a" followed by
            // "bc".
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Add(hash, GeneratorFingerprintVersion);
            Add(hash, heraldryFingerprint);
            Add(hash, sourceFiles.Length);
            foreach (var source in sourceFiles)
            {
                Add(hash, source.Relative);
                // Each file contributes its own SHA-256 digest rather than its raw bytes.
                AppendFileHash(hash, source.Path);
            }
            Add(hash, BannerlordBannerCatalog.NativeRelativePath.Replace('\\', '/'));
            AppendFileHash(hash, nativePath);
            fingerprint = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            problem = string.Empty;
            return true;
        }
        catch (Exception exception) when (IsFailSoftException(exception))
        {
            problem = $"the installed realm-banner sources could not be fingerprinted " +
                $"({exception.GetType().Name}: {exception.Message})";
            return false;
        }
    }

    /// <summary>
    /// Uses the same layout as the base-game fingerprint, but names each file by its mod or game
    /// root and adds the marker and file-set key.
    /// </summary>
    private static bool TryComputeModFingerprint(Ck3Files files, string bannerlordRoot, string heraldryFingerprint, out string? fingerprint, out string problem)
    {
        fingerprint = null;
        string nativePath = Path.Combine(bannerlordRoot, BannerlordBannerCatalog.NativeRelativePath);
        if (!File.Exists(nativePath))
        {
            problem = $"Bannerlord banner catalogue '{nativePath}' does not exist";
            return false;
        }
        // A null result means no file in the set provides the startup rules, which fails the
        // fingerprint.
        string? startupRules = files.File("common/on_action/game_start.txt");
        if (startupRules is null)
        {
            problem = "CK3 startup coat-of-arms rules 'common/on_action/game_start.txt' do not exist";
            return false;
        }
        var sourceFiles = new[]
            {
                "common/coat_of_arms/coat_of_arms",
                "common/coat_of_arms/dynamic_definitions",
                "common/coat_of_arms/template_lists",
                "common/named_colors",
            }
            .SelectMany(folder => files.Files(folder, "*.txt", true))
            .Append(startupRules)
            .Distinct(PathComparer())
            .Select(path => (Path: Path.GetFullPath(path), Name: SourceName(files, path)))
            .OrderBy(source => source.Name, StringComparer.Ordinal)
            .ToArray();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Add(hash, GeneratorFingerprintVersion);
        Add(hash, "mods");
        Add(hash, files.Key);
        Add(hash, heraldryFingerprint);
        Add(hash, sourceFiles.Length);
        foreach (var source in sourceFiles)
        {
            Add(hash, source.Name);
            AppendFileHash(hash, source.Path);
        }
        Add(hash, BannerlordBannerCatalog.NativeRelativePath.Replace('\\', '/'));
        AppendFileHash(hash, nativePath);
        fingerprint = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Labels a path by the first root that contains it, checking mods in reverse of the Mods order
    /// and the base game last. For example, a file under a mod with RemoteId "123" becomes "mod
    /// 123/common/…"; a path under no root keeps its full path with forward slashes.
    /// </summary>
    private static string SourceName(Ck3Files files, string path)
    {
        foreach ((string root, string label) in files.Mods
                     .Select(mod => (mod.Root, "mod " + (mod.RemoteId ?? mod.Name)))
                     .Reverse()
                     .Append((files.Game, "game")))
        {
            string relative = Path.GetRelativePath(root, path);
            // A relative path that begins with ".." or is still rooted lies outside this root, so
            // the next root is tried.
            if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
                return label + "/" + relative.Replace('\\', '/');
        }
        return path.Replace('\\', '/');
    }

    /// <summary>
    /// Succeeds when the stored fingerprint matches either the mod-inclusive or the base-game
    /// sources.
    /// </summary>
    public static bool TryValidateCurrentSources(
        Ck3RealmBannerPackCatalog catalog,
        string ck3ExePath,
        string bannerlordInstallRoot,
        out string problem,
        Ck3Files? files = null)
        => MadeFor(catalog, ck3ExePath, bannerlordInstallRoot, out problem, files) != Ck3RealmBannerPackSources.Neither;

    /// <summary>
    /// Tells a caller which sources (base game alone vs. base game + installed
    /// mods) the catalogue's own fingerprint matches.
    /// </summary>
    public static Ck3RealmBannerPackSources MadeFor(
        Ck3RealmBannerPackCatalog catalog,
        string ck3ExePath,
        string bannerlordInstallRoot,
        out string problem,
        Ck3Files? files = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // The mod-inclusive fingerprint is tried only when the file set has mods; any failure or
        // mismatch there is ignored, and the base-game fingerprint is checked next.
        if (files is not null && files.HasMods &&
            TryComputeSourceFingerprint(
                ck3ExePath,
                bannerlordInstallRoot,
                catalog.Manifest.HeraldryFingerprint,
                out string? withModFingerprint,
                out _,
                files) &&
            string.Equals(withModFingerprint, catalog.Manifest.SourceFingerprint, StringComparison.Ordinal))
        {
            problem = string.Empty;
            return Ck3RealmBannerPackSources.Files;
        }

        // A base-game fingerprint that cannot be computed reports its own problem rather than the
        // generic changed-sources message.
        if (!TryComputeSourceFingerprint(
            ck3ExePath,
            bannerlordInstallRoot,
            catalog.Manifest.HeraldryFingerprint,
            out string? baseFingerprint,
            out string? baseProblem))
        {
            problem = baseProblem;
            return Ck3RealmBannerPackSources.Neither;
        }
        if (string.Equals(baseFingerprint, catalog.Manifest.SourceFingerprint, StringComparison.Ordinal))
        {
            problem = string.Empty;
            return Ck3RealmBannerPackSources.BaseGame;
        }
        problem = "CK3's realm definitions/rules or Bannerlord's native banner catalogue changed after this private pack was generated; generate realm banners again before starting Bannerlord";
        return Ck3RealmBannerPackSources.Neither;
    }

    /// <summary>
    /// Reads the file sequentially with a 1 MiB buffer and appends only its 32-byte digest to the
    /// running hash.
    /// </summary>
    private static void AppendFileHash(IncrementalHash target, string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        target.AppendData(SHA256.HashData(stream));
    }

    /// <summary>
    /// Uri.IsHexDigit accepts upper- and lower-case hex digits, so either case passes.
    /// </summary>
    private static bool IsSha256(string value)
        => value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Windows paths compare case-insensitively, so the same file reached through differently cased
    /// paths is counted once.
    /// </summary>
    private static StringComparer PathComparer()
        => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// A null string is encoded as length -1, which keeps it distinct from an empty string, whose
    /// length prefix is 0.
    /// </summary>
    private static void Add(IncrementalHash hash, string? value)
    {
        if (value is null)
        {
            Add(hash, -1);
            return;
        }
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
        Add(hash, bytes.Length);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Written as four little-endian bytes, so the hash input is the same on every platform.
    /// </summary>
    private static void Add(IncrementalHash hash, int value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Entries are compared in order with SequenceEqual, so reordering the same entries counts as a
    /// mismatch.
    /// </summary>
    private static bool ManifestMatches(Ck3RealmBannerPackManifest actual, Ck3RealmBannerPackManifest expected)
    {
        return actual.Version == expected.Version &&
               actual.TitleCount == expected.TitleCount &&
               actual.EntryCount == expected.EntryCount &&
               string.Equals(actual.SourceFingerprint, expected.SourceFingerprint, StringComparison.Ordinal) &&
               string.Equals(actual.HeraldryFingerprint, expected.HeraldryFingerprint, StringComparison.Ordinal) &&
               actual.Entries.SequenceEqual(expected.Entries);
    }

    /// <summary>
    /// Passes on at most eight warnings, then one summary warning for the rest; for example, eleven
    /// warnings yield eight plus "3 more warning(s)".
    /// </summary>
    private static IEnumerable<Issue> RelevantLoadIssues(IReadOnlyList<Issue> issues)
    {
        var warnings = issues.Where(issue => issue.Severity == IssueSeverity.Warning).ToArray();
        foreach (var issue in warnings.Take(8))
            yield return issue;
        if (warnings.Length > 8)
            yield return new Issue(IssueSeverity.Warning, 0, $"CK3 coat-of-arms loading reported {warnings.Length - 8} more warning(s)");
    }

    /// <summary>
    /// Caps the samples at eight, so the skipped-pairs message stays short however many pairs fail.
    /// </summary>
    private static void AddSample(List<string> samples, string sample)
    {
        if (samples.Count < 8)
            samples.Add(sample);
    }

    /// <summary>
    /// Appends the message to the caller's issue list and reports both Rebuilt and Cached as false,
    /// which is how a failed build is distinguished from the two success results.
    /// </summary>
    private static Ck3RealmBannerPackBuildResult Failed(
        string outputDirectory,
        int entryCount,
        int titleCount,
        string? sourceFingerprint,
        List<Issue> issues,
        string message)
    {
        issues.Add(new Issue(IssueSeverity.Warning, 0, message));
        return new Ck3RealmBannerPackBuildResult(
            outputDirectory,
            Rebuilt: false,
            Cached: false,
            entryCount,
            titleCount,
            sourceFingerprint,
            issues.ToArray());
    }

    /// <summary>
    /// Out-of-memory, stack-overflow and access-violation exceptions are left to propagate; every
    /// other exception becomes a failed result.
    /// </summary>
    private static bool IsFailSoftException(Exception exception)
        => exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException);
}
