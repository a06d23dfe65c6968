using System;

namespace JalleDex.Orchestration;

/// <summary>
/// One Bannerlord Background or Emblem element. Positions are in banner
/// coordinates whose centre is 764/764; emblem sizes are scaled against a
/// 512-unit canvas.
/// </summary>
public readonly record struct BannerlordBannerLayer(
    int MeshId,
    int ColorId,
    int ColorId2,
    int SizeX,
    int SizeY,
    int PositionX,
    int PositionY,
    bool DrawStroke,
    bool Mirror,
    int Rotation);

public static class BannerlordBannerGeometry
{
    /// <summary>
    /// Background layers use the full 1536 size centred at 764, so they cover the whole banner.
    /// </summary>
    public const int Center = 764;
    public const int Canvas = 512;
    public const int BackgroundSize = 1536;

    public static BannerlordBannerLayer Background(
        int backgroundId,
        int colorId,
        int colorId2,
        bool drawStroke = true) =>
        new(
            backgroundId,
            colorId,
            colorId2,
            BackgroundSize,
            BackgroundSize,
            Center,
            Center,
            drawStroke,
            Mirror: false,
            Rotation: 0);

    /// <summary>
    /// Maps a normalized design-space transform (centre at 0.5/0.5) into
    /// Bannerlord. A negative scale on one axis toggles the mirror flag,
    /// a negative vertical scale also adds 180°, the rotation sign is
    /// inverted, and all values round away from zero.
    /// </summary>
    public static bool TryEmblemFromNormalized(
        int iconId,
        int colorId,
        int colorId2,
        double x,
        double y,
        double scaleX,
        double scaleY,
        double rotation,
        out BannerlordBannerLayer layer,
        out string problem,
        bool drawStroke = false,
        bool mirror = false)
    {
        layer = default;
        if (!double.IsFinite(x) || !double.IsFinite(y) ||
            !double.IsFinite(scaleX) || !double.IsFinite(scaleY) ||
            !double.IsFinite(rotation))
        {
            problem = "the emblem transform contains a non-finite value";
            return false;
        }
        if (scaleX == 0.0 || scaleY == 0.0)
        {
            problem = "the emblem scale cannot be zero";
            return false;
        }

        // The sign is inverted before the 180° is added. For example, rotation -90 with a negative
        // vertical scale gives 90 + 180 = 270. The result is not wrapped into 0–359.
        rotation = -rotation;
        var scaleXNegative = scaleX < 0.0;
        var scaleYNegative = scaleY < 0.0;
        // Two negative scales leave the mirror flag as it was but add 180°, because flipping both
        // axes equals a half turn.
        mirror ^= scaleXNegative ^ scaleYNegative;
        if (scaleYNegative)
            rotation += 180.0;

        // For example, x = 0.75 and scaleX = 0.25 give positionX 764 + 128 = 892 and sizeX 128.
        if (!TryRound(
                Math.Abs(scaleX) * Canvas,
                out var sizeX) ||
            !TryRound(
                Math.Abs(scaleY) * Canvas,
                out var sizeY) ||
            !TryRound(
                Center + ((x - 0.5) * Canvas),
                out var positionX) ||
            !TryRound(
                Center + ((y - 0.5) * Canvas),
                out var positionY) ||
            !TryRound(rotation, out var bannerRotation))
        {
            problem = "the emblem transform is outside Bannerlord's integer coordinate range";
            return false;
        }

        // A non-zero scale that rounds to zero would give an empty layer.
        if (sizeX <= 0 || sizeY <= 0)
        {
            problem = "the emblem scale rounds to an empty layer";
            return false;
        }

        layer = new BannerlordBannerLayer(
            iconId,
            colorId,
            colorId2,
            sizeX,
            sizeY,
            positionX,
            positionY,
            drawStroke,
            mirror,
            bannerRotation);
        problem = string.Empty;
        return true;
    }

    private static bool TryRound(double value, out int rounded)
    {
        // Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3. The range is checked
        // first because casting an out-of-range double to int gives an unspecified value.
        var result = Math.Round(value, MidpointRounding.AwayFromZero);
        if (result < int.MinValue || result > int.MaxValue)
        {
            rounded = 0;
            return false;
        }
        rounded = (int)result;
        return true;
    }
}
