using System.Security.Cryptography;
using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>
/// Pre-calibrated function fingerprints for known CK3 builds. Match before falling back to
/// content signatures, so a normal call costs one file hash instead of AOB churn.
/// </summary>
internal static partial class Ck3Fingerprints
{
    /// <summary>
    /// Compares Length bytes at Rva; only a prefix of their SHA-256 is stored.
    /// </summary>
    internal sealed record Function(long Rva, int Length, string Sha256Prefix, string Why);

}
