/*
 * Holds banner pack entries with a version, stored counts, and source and heraldry fingerprints.
 */
namespace JalleDex.Orchestration;

public sealed record Ck3RealmBannerPackManifest(
    int Version,
    int TitleCount,
    int EntryCount,
    string SourceFingerprint,
    string HeraldryFingerprint,
    IReadOnlyList<Ck3RealmBannerPackEntry> Entries);
