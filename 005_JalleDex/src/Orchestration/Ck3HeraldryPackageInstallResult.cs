/*
 * Outcome of one package install: paths, size, hash and flags, where success means no problem was
 * recorded.
 */
namespace JalleDex.Orchestration;

public sealed record Ck3HeraldryPackageInstallResult(
    string SourcePath,
    string DestinationPath,
    bool Updated,
    bool LegacyPackageRemoved,
    long PackageBytes,
    string? Sha256,
    string? Problem)
{
    public bool Succeeded => Problem is null;
}
