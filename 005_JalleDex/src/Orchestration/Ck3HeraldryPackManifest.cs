/*
 * Immutable records that describe a CK3 heraldry pack: the manifest lists material files and
 * masks, each placing one channel of a source texture at an icon id, material name and texture
 * index.
 */
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// On-disk CK3 heraldry pack manifest.
/// </summary>
public sealed record Ck3HeraldryPackManifest(
    int Version,
    int IconCount,
    string BannerIconsFile,
    IReadOnlyList<Ck3HeraldryPackMaterial> Materials,
    IReadOnlyList<Ck3HeraldryPackMask> Masks,
    string? SourceFingerprint = null,
    int? AtlasSize = null);

public sealed record Ck3HeraldryPackMaterial(
    string Name,
    string File,
    string? Sha256 = null);

public sealed record Ck3HeraldryPackMask(
    Ck3HeraldryAssetKind SourceKind,
    string SourceTexture,
    Ck3HeraldryMaskChannel Channel,
    int IconId,
    string MaterialName,
    int TextureIndex);

/// <summary>
/// Holds the same three fields that open a mask, and as a record struct it has value equality, so
/// two keys with equal kind, texture and channel compare equal.
/// </summary>
public readonly record struct Ck3HeraldryMaskKey(
    Ck3HeraldryAssetKind SourceKind,
    string SourceTexture,
    Ck3HeraldryMaskChannel Channel);
