/*
 * Copies a generated private TPAC package into a Bannerlord install and removes stale or invalid
 * copies, reporting expected I/O, access, path and hashing failures as problems instead of
 * throwing. EnsureInstalled checks its inputs and hashes the source with SHA-256. It skips copying
 * when the destination already matches; otherwise it stages a copy in the asset directory,
 * verifies it, and passes it to Publish before a final hash check. Its Sha256 value is in the hex
 * form that TryRemoveLegacyCachedCopy parses. The removal helpers treat an absent file as success
 * and confirm each deletion by checking that the file is gone.
 */
using System.Security.Cryptography;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>
/// Installs and validates the private CK3 heraldry TPAC and removes obsolete or invalid copies.
/// </summary>
public static partial class Ck3HeraldryPackageInstaller
{
    /// <summary>
    /// A 1 MiB buffer used for both copying and hashing streams.
    /// </summary>
    private const int CopyBufferBytes = 1 << 20;

    /// <summary>
    /// Streams the private TPAC to its installed location. The copy is hashed after staging
    /// and again after publication, and the retired public material pack is removed.
    /// </summary>
    public static Ck3HeraldryPackageInstallResult EnsureInstalled(
        string sourcePackagePath,
        string bannerlordInstallRoot)
    {
        // These are declared outside the try so every failure result, including the one from the
        // catch, carries whatever was resolved before the failure.
        string sourcePath = string.Empty;
        string destinationPath = string.Empty;
        long packageBytes = 0;
        string? sha256 = null;
        bool updated = false;
        bool legacyRemoved = false;
        // Non-null only while a staged file exists that the finally block must delete.
        string? temporaryPath = null;
        try
        {
            if (string.IsNullOrWhiteSpace(sourcePackagePath))
            {
                return Failed(sourcePath, destinationPath, packageBytes, sha256,
                    "the private CK3 heraldry package path is empty");
            }
            if (string.IsNullOrWhiteSpace(bannerlordInstallRoot))
            {
                return Failed(sourcePath, destinationPath, packageBytes, sha256,
                    "the Bannerlord install directory is empty");
            }

            // Normalized to an absolute path without a trailing separator before the module and
            // asset paths are derived from it.
            string installRoot = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(bannerlordInstallRoot));
            sourcePath = Path.GetFullPath(sourcePackagePath);
            if (!File.Exists(sourcePath))
            {
                return Failed(sourcePath, destinationPath, packageBytes, sha256,
                    $"the generated private CK3 heraldry package is missing ({sourcePath})");
            }

            packageBytes = new FileInfo(sourcePath).Length;
            // A zero-length source is refused rather than installed.
            if (packageBytes <= 0)
            {
                return Failed(sourcePath, destinationPath, packageBytes, sha256,
                    "the generated private CK3 heraldry package is empty");
            }
            string expectedModuleDirectory = Ck3HeraldryPackPath.InstalledModuleDirectory(installRoot);
            // The module directory must already exist and is never created here; only the asset
            // package directory is created.
            if (!Directory.Exists(expectedModuleDirectory))
            {
                return Failed(sourcePath, destinationPath, packageBytes, sha256,
                    $"the JalleDex Bannerlord module is not installed ({expectedModuleDirectory})");
            }

            string assetDirectory = Ck3HeraldryPackPath.InstalledAssetPackagesDirectory(installRoot);
            Directory.CreateDirectory(assetDirectory);
            destinationPath = Ck3HeraldryPackPath.InstalledPrivateAssetPackageFile(installRoot);
            byte[] expectedHash = HashFile(sourcePath);
            sha256 = Convert.ToHexString(expectedHash);
            // Copying is skipped when source and destination are the same file, or when the
            // destination already has the same length and hash. Comparing length first avoids
            // hashing a file of a different size.
            bool destinationMatches = SamePath(sourcePath, destinationPath)
                || (File.Exists(destinationPath)
                    && new FileInfo(destinationPath).Length == packageBytes
                    && HashesMatch(expectedHash, HashFile(destinationPath)));
            if (!destinationMatches)
            {
                // Staged in the asset directory under a dot-prefixed name that includes the first
                // eight hex digits of a new GUID, so concurrent runs use different names.
                temporaryPath = Path.Combine(
                    assetDirectory,
                    ".jalledex_ck3_heraldry_private.tpac." +
                    $"{Guid.NewGuid():n}"[..8] + ".tmp");
                // CreateNew fails with IOException instead of overwriting an existing file, and
                // the catch reports that as a problem.
                using (var source = new FileStream(
                    sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    CopyBufferBytes, FileOptions.SequentialScan))
                using (var target = new FileStream(
                    temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    CopyBufferBytes, FileOptions.SequentialScan))
                {
                    source.CopyTo(target, CopyBufferBytes);
                    // Forces the data to disk before the staged file is measured and hashed.
                    target.Flush(flushToDisk: true);
                }
                // A mismatch here returns early, and the finally block then deletes the staged
                // file.
                if (new FileInfo(temporaryPath).Length != packageBytes
                    || !HashesMatch(expectedHash, HashFile(temporaryPath)))
                {
                    return Failed(sourcePath, destinationPath, packageBytes, sha256,
                        "the staged private CK3 heraldry package did not match its generated source");
                }
                Publish(temporaryPath, destinationPath);
                // Cleared right after Publish so the finally block leaves that path alone.
                temporaryPath = null;
                updated = true;
            }

            // Runs on every path, including when no copy was needed, so the result is confirmed
            // against the file as it now stands.
            if (!File.Exists(destinationPath)
                || new FileInfo(destinationPath).Length != packageBytes
                || !HashesMatch(expectedHash, HashFile(destinationPath)))
            {
                return Failed(sourcePath, destinationPath, packageBytes, sha256,
                    "the installed private CK3 heraldry package failed its final hash check");
            }

            // Remove the retired generated public material pack so an existing install
            // converges to the private package alone.
            string legacyPath = Path.Combine(
                assetDirectory, "jalledex_ck3_heraldry_materials.tpac");
            // Skipped when the legacy name equals the destination, so the freshly verified package
            // is never deleted.
            if (!SamePath(legacyPath, destinationPath) && File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
                // File.Delete does not throw when the file is already absent, so existence is
                // rechecked to confirm the removal.
                if (File.Exists(legacyPath))
                {
                    return Failed(sourcePath, destinationPath, packageBytes, sha256,
                        $"the obsolete CK3 heraldry material package could not be removed ({legacyPath})");
                }
                legacyRemoved = true;
            }

            // Only this return can report Updated or LegacyPackageRemoved as true; Failed always
            // reports both as false, even after a successful publish earlier in the same call.
            return new Ck3HeraldryPackageInstallResult(
                sourcePath, destinationPath, updated, legacyRemoved,
                packageBytes, sha256, Problem: null);
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            // Exceptions outside IsExpectedFailure propagate, and the finally block still cleans
            // up any staged file.
            return Failed(sourcePath, destinationPath, packageBytes, sha256,
                $"the private CK3 heraldry package could not be installed " +
                $"({ex.GetType().Name}: {ex.Message})");
        }
        finally
        {
            if (temporaryPath is not null) TryDeleteTemporary(temporaryPath);
        }
    }

    /// <summary>
    /// Removes a retired LocalAppData copy only after the canonical package is confirmed to
    /// match the expected hash. A missing old copy counts as success, but a canonical package
    /// that differs from the expected hash fails without deleting anything.
    /// </summary>
    public static bool TryRemoveLegacyCachedCopy(
        string cacheDirectory,
        string canonicalPackagePath,
        string expectedSha256,
        out bool removed,
        out string problem)
    {
        // removed starts false, so every early return reports that nothing was deleted.
        removed = false;
        try
        {
            if (string.IsNullOrWhiteSpace(cacheDirectory))
            {
                problem = "the CK3 heraldry cache directory is empty";
                return false;
            }
            if (string.IsNullOrWhiteSpace(canonicalPackagePath))
            {
                problem = "the canonical private CK3 heraldry package path is empty";
                return false;
            }
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                problem = "the verified private CK3 heraldry package hash is empty";
                return false;
            }

            string legacyPath = Ck3HeraldryPackPath.LegacyCachedPrivateAssetPackageFile(
                Path.GetFullPath(cacheDirectory));
            string canonicalPath = Path.GetFullPath(canonicalPackagePath);
            if (!File.Exists(canonicalPath))
            {
                problem = "the canonical private CK3 heraldry package is missing " +
                    $"({canonicalPath})";
                return false;
            }

            byte[] expectedHash;
            try
            {
                // FromHexString accepts upper- or lowercase digits and throws FormatException for
                // an odd length or non-hex characters.
                expectedHash = Convert.FromHexString(expectedSha256);
            }
            catch (FormatException)
            {
                problem = "the verified private CK3 heraldry package hash is not valid SHA-256";
                return false;
            }
            // A SHA-256 digest is 32 bytes, that is 64 hex digits; any other decoded length is
            // treated the same as a mismatching file.
            if (expectedHash.Length != 32
                || !HashesMatch(expectedHash, HashFile(canonicalPath)))
            {
                problem = "the canonical private CK3 heraldry package changed after its final " +
                    "installation check";
                return false;
            }
            // Nothing to delete: the call succeeds with removed false when the legacy copy is the
            // canonical file itself or is already gone.
            if (SamePath(legacyPath, canonicalPath) || !File.Exists(legacyPath))
            {
                problem = string.Empty;
                return true;
            }

            File.Delete(legacyPath);
            if (File.Exists(legacyPath))
            {
                problem = "the obsolete LocalAppData private TPAC could not be removed " +
                    $"({legacyPath})";
                return false;
            }
            removed = true;
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            problem = "the obsolete LocalAppData private TPAC could not be removed " +
                $"({ex.GetType().Name}: {ex.Message})";
            return false;
        }
    }

    /// <summary>
    /// Removes an installed private pack that failed validation.
    /// </summary>
    public static bool TryRemoveInvalidInstalledPackage(
        string bannerlordInstallRoot, out bool removed, out string problem)
    {
        // No hash is checked, so whatever file sits at the private package path is deleted; an
        // absent file counts as success with removed false.
        removed = false;
        try
        {
            if (string.IsNullOrWhiteSpace(bannerlordInstallRoot))
            {
                problem = "the Bannerlord install directory is empty";
                return false;
            }
            string installRoot = Path.GetFullPath(bannerlordInstallRoot);
            string path = Ck3HeraldryPackPath.InstalledPrivateAssetPackageFile(installRoot);
            if (!File.Exists(path))
            {
                problem = string.Empty;
                return true;
            }
            File.Delete(path);
            if (File.Exists(path))
            {
                problem = $"the invalid private CK3 heraldry package could not be removed ({path})";
                return false;
            }
            removed = true;
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            problem = $"the invalid private CK3 heraldry package could not be removed " +
                $"({ex.GetType().Name}: {ex.Message})";
            return false;
        }
    }

    /// <summary>
    /// Removes an invalid private package from the LocalAppData cache directory.
    /// </summary>
    public static bool TryRemoveInvalidLegacyCachedPackage(
        string cacheDirectory, out bool removed, out string problem)
    {
        // Same contract as TryRemoveInvalidInstalledPackage, applied to the LocalAppData cache
        // path.
        removed = false;
        try
        {
            if (string.IsNullOrWhiteSpace(cacheDirectory))
            {
                problem = "the CK3 heraldry cache directory is empty";
                return false;
            }
            string path = Ck3HeraldryPackPath.LegacyCachedPrivateAssetPackageFile(
                Path.GetFullPath(cacheDirectory));
            if (!File.Exists(path))
            {
                problem = string.Empty;
                return true;
            }
            File.Delete(path);
            if (File.Exists(path))
            {
                problem = "the invalid LocalAppData private CK3 heraldry package could not be " +
                    $"removed ({path})";
                return false;
            }
            removed = true;
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            problem = "the invalid LocalAppData private CK3 heraldry package could not be " +
                $"removed ({ex.GetType().Name}: {ex.Message})";
            return false;
        }
    }

    /// <summary>
    /// Builds a failure result with both flags false, keeping whatever paths, size and hash were
    /// already known.
    /// </summary>
    private static Ck3HeraldryPackageInstallResult Failed(
        string sourcePath,
        string destinationPath,
        long packageBytes,
        string? sha256,
        string problem)
        => new(sourcePath, destinationPath, Updated: false, LegacyPackageRemoved: false,
            packageBytes, sha256, problem);

    /// <summary>
    /// Reads the whole file through SHA256.HashData and returns a 32-byte digest. Because of
    /// FileShare.Read, a file open for writing elsewhere raises IOException.
    /// </summary>
    private static byte[] HashFile(string path)
    {
        using var source = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferBytes,
            FileOptions.SequentialScan);
        return SHA256.HashData(source);
    }

    /// <summary>
    /// The comparison takes the same time wherever the bytes first differ.
    /// </summary>
    private static bool HashesMatch(byte[] expected, byte[] actual)
        => expected.Length == actual.Length
            && CryptographicOperations.FixedTimeEquals(expected, actual);

    /// <summary>
    /// Paths are equal after full-path normalization and trailing-separator trimming. On Windows
    /// case is ignored, so C:\Game\Pack and c:\game\pack\ match.
    /// </summary>
    private static bool SamePath(string left, string right)
        => string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// These failures become problem results; ArgumentException also covers its subclasses, such as
    /// ArgumentNullException and path argument errors. Anything else propagates.
    /// </summary>
    private static bool IsExpectedFailure(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException
            or CryptographicException;

    /// <summary>
    /// Best-effort cleanup: I/O and access errors are swallowed so they cannot replace the result
    /// or exception already in flight.
    /// </summary>
    private static void TryDeleteTemporary(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
