/*
 * Immutable record reporting a heraldry pack build: output directory, item counts, byte size,
 * source fingerprint and issues.
 */
using System.Collections.Generic;
using JalleDex.Core;

namespace JalleDex.Orchestration;

public sealed record Ck3HeraldryPackBuildResult(
    string OutputDirectory,
    bool Rebuilt,
    bool Cached,
    int DefinitionCount,
    int AssetCount,
    int IconCount,
    int AtlasCount,
    long OutputBytes,
    string SourceFingerprint,
    IReadOnlyList<Issue> Issues)
{
    /// <summary>
    /// True when either flag is set, whatever the issue list holds.
    /// </summary>
    public bool Succeeded => Rebuilt || Cached;
}
