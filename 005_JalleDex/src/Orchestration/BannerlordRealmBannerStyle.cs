using System.Buffers.Binary;

namespace JalleDex.Orchestration;

/// <summary>Defines the layer roles of Bannerlord banner textures.</summary>
public enum BannerlordBannerAssetRole
{
    /// <summary>Background</summary>
    Background,
    /// <summary>Emblem</summary>
    Emblem,
}

/// <summary>Realm banner era.</summary>
public enum Ck3RealmBannerEra
{
    /// <summary>Campaign years 1 to 1000, whose arms are resolved at the early start date.</summary>
    AncientMedieval,
    /// <summary>Any later campaign year, or none.</summary>
    LateMedieval,
}

/// <summary>Realm banner culture.</summary>
public enum Ck3RealmBannerCulture
{
    /// <summary>Base culture.</summary>
    Base,
    /// <summary>Norse culture.</summary>
    Norse,
    /// <summary>Norman culture.</summary>
    Norman,
}

/// <summary>Resolves Bannerlord banner colors and icons.</summary>
public interface IBannerlordBannerArt
{
    /// <summary>Resolves color.</summary>
    bool TryColor(int colorId, out BannerlordRgb color);
    /// <summary>Resolves icon.</summary>
    bool TryIcon(int iconId, out DdsImage atlas, out int textureIndex);
}

/// <summary>
/// Where realm banner packs are available.
/// </summary>
public enum Ck3RealmBannerPackSources
{
    /// <summary>No source.</summary>
    Neither = 0,
    /// <summary>The base game.</summary>
    BaseGame = 1,
    /// <summary>Files.</summary>
    Files = 2,
    /// <summary>The pack matches neither install.</summary>
    None = Neither,
    /// <summary>Made for CK3 itself, without mods.</summary>
    Ck3 = BaseGame,
}
