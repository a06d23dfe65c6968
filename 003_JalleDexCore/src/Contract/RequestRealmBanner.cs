/*
 * Describes a realm banner by code, source and optional heraldry fingerprint.
 */
namespace JalleDex.Core.Contract;

public sealed record RequestRealmBanner(
    string? Code,
    RealmBannerSource Source,
    string? HeraldryFingerprint = null);
