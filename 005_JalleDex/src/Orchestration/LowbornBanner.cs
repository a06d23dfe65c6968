namespace JalleDex.Orchestration;

/// <summary>
/// A valid lowborn handoff. The shield remains in the neutral cloth field rather than borrowing the
/// lord's charge. Its only inherited content is Bannerlord's no-data shield; it contains no CK3 bytes.
/// Examples: brother-as-lieutenant, reforge-as-sworn-sibling, named smith, and adopted orphan.
/// </summary>
public static class LowbornBanner
{
    public static readonly BannerlordRgb Cloth = new(129, 118, 110); // Reviewed mid-grey/black-brown. Byrhtnoth's CK3 dark brown gives no hue guidance.

    /// <summary>
    /// Returns false with a reason at the first missing prerequisite, leaving code empty.
    /// </summary>
    public static bool TryCode(BannerlordBannerCatalog? bannerlord, out string code, out string problem)
    {
        code = string.Empty;
        if (bannerlord is null)
        {
            problem = "Bannerlord's banner catalogue is unavailable";
            return false;
        }
        // The solid field must resolve as a pattern and exist in the installed Bannerlord
        // resources.
        if (!Ck3BannerTextureSemantics.TryResolve("pattern_solid.dds", out var solid)
            || solid.Role != BannerlordBannerAssetRole.Background
            || !solid.TryValidateInstalledResource(bannerlord, out _))
        {
            problem = "Bannerlord's reviewed solid field is unavailable";
            return false;
        }
        if (!bannerlord.Icons.ContainsKey(503))
        {
            problem = $"Bannerlord's minimum fallback emblem {503} is not installed";
            return false;
        }
        // The shield uses the palette colour nearest to Cloth.
        if (!bannerlord.TryNearestColor(Cloth, out var color))
        {
            problem = "Bannerlord's banner palette has no colours";
            return false;
        }
        // Both layers use the one matched colour id in both colour slots, so the emblem adds no
        // contrasting colour.
        var layers = new[]
        {
            BannerlordBannerGeometry.Background(solid.BannerlordId, color.Id, color.Id, true),
            new BannerlordBannerLayer(503, color.Id, color.Id, 1, 1, 0, 0, false, false, 0)
        };
        return BannerlordBannerCompiler.TrySerialize(bannerlord, layers, out code, out problem);
    }
}
