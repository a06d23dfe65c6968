/*
 * Writes, reads and checks a small text receipt recording which source fingerprint and
 * package-generation fingerprint a private package file came from, plus that file's SHA-256 and
 * byte length. TryPublish validates a receipt and writes it as five newline-joined lines starting
 * with a format version. TryRead reverses this, rejecting files with the wrong size, line count,
 * version or number, then reruns the same validation. TryVerifyPackage builds on TryRead: it
 * matches the expected fingerprints, then compares the installed file's length and hash against
 * the receipt. For the exception types listed in IsExpectedFailure, every public method returns
 * false with a problem message instead of throwing.
 */
namespace JalleDex.Core.Contract;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

/// <summary>Compact authenticity receipt tying a private package file to its source and package fingerprints.</summary>
public sealed record Ck3HeraldryPrivatePackageReceipt(
    string  SourceFingerprint,
    string  PackageGenerationFingerprint,
    string  PackageSha256,
    long    PackageBytes);

/// <summary>Private package receipt persistence and verification.</summary>
public static class Ck3HeraldryPrivatePackageReceiptStatus
{
    /// <summary>
    /// Written as the first line and compared ordinally on read, so a receipt with any other first
    /// line is rejected as an invalid format.
    /// </summary>
    private const string FormatVersion = "1";
    /// <summary>
    /// A SHA-256 digest is 32 bytes, so its hex form is 32 × 2 = 64 characters; both hash fields
    /// must be exactly this long.
    /// </summary>
    private const int Sha256Characters = 64;
    /// <summary>
    /// Upper bound on the receipt file's length, checked before its lines are read.
    /// </summary>
    private const int MaximumReceiptBytes = 4096;
    private const int MaximumSourceFingerprintCharacters = 256;
    /// <summary>
    /// 1_048_576 is 1024 × 1024 bytes, used as the FileStream buffer while hashing the package.
    /// </summary>
    private const int CopyBufferBytes = 1_048_576;

    /// <summary>
    /// Validation runs before any file access, so an invalid receipt never replaces the one already
    /// on disk.
    /// </summary>
    public static bool TryPublish(string directory, Ck3HeraldryPrivatePackageReceipt receipt, out string problem)
    {
        if (!TryValidate(receipt, out problem))
            return false;
        try
        {
            string payload = string.Join("\n",
                FormatVersion,
                receipt.SourceFingerprint,
                receipt.PackageGenerationFingerprint,
                receipt.PackageSha256.ToUpperInvariant(),
                receipt.PackageBytes.ToString(CultureInfo.InvariantCulture));
            AtomicFile.WriteAllText(Ck3HeraldryPackPath.PrivatePackageReceiptFile(directory), payload);
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            problem = "the private CK3 heraldry package receipt could not be written (" + ex.Message + ")";
            return false;
        }
    }

    public static bool TryRead(string directory, out Ck3HeraldryPrivatePackageReceipt? receipt, out string problem)
    {
        receipt = null;
        try
        {
            string file = Ck3HeraldryPackPath.PrivatePackageReceiptFile(directory);
            // FileInfo.Length throws FileNotFoundException, an IOException, when the receipt is
            // missing, so a missing file yields the "could not be read" problem rather than the
            // size problem.
            long length = new FileInfo(file).Length;
            if (length <= 0 || length > MaximumReceiptBytes)
            {
                problem = "the private CK3 heraldry package receipt has an unreasonable size";
                return false;
            }
            // ReadAllLines splits on both \n and \r\n and ignores one trailing line break, so the
            // payload written by TryPublish yields exactly five entries.
            string[] lines = File.ReadAllLines(file);
            // NumberStyles.None accepts only digits, so a sign, spaces or separators in the byte
            // count fail here; a count of 0 parses but is then rejected by TryValidate.
            if (lines.Length != 5 ||
                !string.Equals(lines[0], FormatVersion, StringComparison.Ordinal) ||
                !long.TryParse(lines[4], NumberStyles.None, CultureInfo.InvariantCulture, out long bytes))
            {
                problem = "the private CK3 heraldry package receipt has an invalid format";
                return false;
            }
            var candidate = new Ck3HeraldryPrivatePackageReceipt(lines[1], lines[2], lines[3], bytes);
            if (!TryValidate(candidate, out problem))
                return false;
            receipt = candidate;
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            problem = "the private CK3 heraldry package receipt could not be read (" + ex.Message + ")";
            return false;
        }
    }

    /// <summary>
    /// Checks run from cheapest to most expensive: argument checks, the receipt read, fingerprint
    /// matches, the size check, and only then a full hash of the package.
    /// </summary>
    public static bool TryVerifyPackage(
        string directory,
        string expectedSourceFingerprint,
        string? expectedPackageGenerationFingerprint,
        string packagePath,
        out Ck3HeraldryPrivatePackageReceipt? receipt,
        out string problem)
    {
        receipt = null;
        if (string.IsNullOrWhiteSpace(expectedSourceFingerprint))
        {
            problem = "the expected CK3 heraldry source fingerprint is empty";
            return false;
        }
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            problem = "the installed private CK3 heraldry package path is empty";
            return false;
        }
        // On failure, TryRead has already set problem, so it is passed through unchanged.
        if (!TryRead(directory, out Ck3HeraldryPrivatePackageReceipt? candidate, out problem) || candidate is null)
            return false;
        // A null expected generation fingerprint skips this check. The generation fingerprint is
        // compared ignoring case, while the source fingerprint below must match exactly.
        if (expectedPackageGenerationFingerprint is not null &&
            !string.Equals(candidate.PackageGenerationFingerprint, expectedPackageGenerationFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            problem = "the private CK3 heraldry package receipt belongs to a different compiled package generation";
            return false;
        }
        if (!string.Equals(candidate.SourceFingerprint, expectedSourceFingerprint, StringComparison.Ordinal))
        {
            problem = "the private CK3 heraldry package receipt belongs to a different atlas generation";
            return false;
        }
        try
        {
            string full = Path.GetFullPath(packagePath);
            var info = new FileInfo(full);
            // A missing file or a length mismatch returns before hashing, so the whole file is
            // read only when its size already matches.
            if (!info.Exists || info.Length != candidate.PackageBytes)
            {
                problem = "the installed private CK3 heraldry package size does not match its receipt";
                return false;
            }
            string actual;
            using (var input = new FileStream(full, FileMode.Open, FileAccess.Read,
                FileShare.Read, CopyBufferBytes, FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
            {
                // Hex produces upper-case digits, the same form TryPublish stores.
                actual = Hex(sha.ComputeHash(input));
            }
            if (!string.Equals(candidate.PackageSha256, actual, StringComparison.OrdinalIgnoreCase))
            {
                problem = "the installed private CK3 heraldry package hash does not match its receipt";
                return false;
            }
            receipt = candidate;
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            problem = "the installed private CK3 heraldry package could not be verified (" + ex.Message + ")";
            return false;
        }
    }

    /// <summary>
    /// Returns true when the receipt is already absent, so clearing can be repeated.
    /// </summary>
    public static bool TryClear(string directory, out string problem)
    {
        try
        {
            string file = Ck3HeraldryPackPath.PrivatePackageReceiptFile(directory);
            if (File.Exists(file))
                File.Delete(file);
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            problem = "the stale private CK3 heraldry package receipt could not be removed (" + ex.Message + ")";
            return false;
        }
    }

    private static bool TryValidate(
        Ck3HeraldryPrivatePackageReceipt? receipt,
        out string problem)
    {
        // The source fingerprint must be non-blank, at most 256 characters, free of surrounding
        // whitespace and free of line breaks, since a line break would add lines and make TryRead
        // reject the file. Both hash fields must be exactly 64 hex digits, and the byte count must
        // be positive.
        if (receipt is null ||
            string.IsNullOrWhiteSpace(receipt.SourceFingerprint) ||
            receipt.SourceFingerprint.Length > MaximumSourceFingerprintCharacters ||
            !string.Equals(receipt.SourceFingerprint, receipt.SourceFingerprint.Trim(), StringComparison.Ordinal) ||
            receipt.SourceFingerprint.IndexOfAny(new[] { '\r', '\n' }) >= 0 ||
            string.IsNullOrWhiteSpace(receipt.PackageGenerationFingerprint) ||
            receipt.PackageGenerationFingerprint.Length != Sha256Characters ||
            !receipt.PackageGenerationFingerprint.All(IsHex) ||
            string.IsNullOrWhiteSpace(receipt.PackageSha256) ||
            receipt.PackageSha256.Length != Sha256Characters ||
            !receipt.PackageSha256.All(IsHex) ||
            receipt.PackageBytes <= 0)
        {
            problem = "the private CK3 heraldry package receipt values are invalid";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    private static bool IsHex(char value) =>
        value is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    private static string Hex(byte[] bytes) =>
        string.Concat(bytes.Select(value => value.ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Only these exception types become a problem message, and any other exception reaches the
    /// caller; CryptographicException covers failures from SHA-256 hashing.
    /// </summary>
    private static bool IsExpectedFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException or
        NotSupportedException or System.Security.SecurityException or CryptographicException;
}
