/*
 * Holds a title's banner code for one era and culture, optionally requiring a heraldry
 * fingerprint.
 */
namespace JalleDex.Orchestration;

public sealed record Ck3RealmBannerPackEntry(
    string TitleKey,
    Ck3RealmBannerEra Era,
    Ck3RealmBannerCulture Culture,
    string Code,
    string DefinitionKey,
    string Selection,
    string? RequiredHeraldryFingerprint = null,
    bool Approximated = false);
