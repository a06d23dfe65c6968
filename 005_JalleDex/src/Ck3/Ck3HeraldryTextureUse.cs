namespace JalleDex.Ck3;

/// <summary>A heraldry texture a game reads, with the kind of asset it is used as.</summary>
public readonly record struct Ck3HeraldryTextureUse(Ck3HeraldryAssetKind Kind, string Texture);
