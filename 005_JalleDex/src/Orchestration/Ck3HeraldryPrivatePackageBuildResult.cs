using System.Collections.Generic;
using JalleDex.Core;

namespace JalleDex.Orchestration;

/// <summary>The private heraldry package as built or found cached: where it is, its atlases, size, fingerprints and what was said.</summary>
public sealed record Ck3HeraldryPrivatePackageBuildResult(
    string OutputPath,
    bool Rebuilt,
    bool Cached,
    int AtlasCount,
    long OutputBytes,
    string? GenerationFingerprint,
    string? PackageSha256,
    IReadOnlyList<Issue> Issues)
{
    /// <summary>As with the heraldry pack: only Rebuilt or Cached decides success.</summary>
    public bool Succeeded => Rebuilt || Cached;
}
