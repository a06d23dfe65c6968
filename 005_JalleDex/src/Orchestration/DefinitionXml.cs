namespace JalleDex.Orchestration;

/// <summary>
/// A <c>&lt;BannerIconBackground&gt;</c> record from <c>BannerIconBackgrounds.xml</c>: a banner
/// face's numeric id and the overlay mesh drawn on it.
/// </summary>
public readonly record struct BannerlordBannerBackground(int Id, string MeshName);
