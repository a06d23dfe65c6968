/*
 * Outcome of a realm banner pack build: output directory, counts, source fingerprint and collected
 * issues.
 */
using System.Collections.Generic;
using JalleDex.Core;

namespace JalleDex.Orchestration;

public sealed record Ck3RealmBannerPackBuildResult(
    string OutputDirectory,
    bool Rebuilt,
    bool Cached,
    int EntryCount,
    int TitleCount,
    string SourceFingerprint,
    IReadOnlyList<Issue> Issues)
{
    /// <summary>
    /// True when either flag is set, whatever Issues holds.
    /// </summary>
    public bool Succeeded => Rebuilt || Cached;
}
