namespace JalleDex.Orchestration;

/// <summary>One rendered heraldry-atlas sheet.</summary>
public sealed record Ck3HeraldryRenderedAtlas(int AtlasIndex, string MaterialName, DdsImage Image);
