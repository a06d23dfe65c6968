/*
 * Builds square RGBA atlases from decoded DDS heraldry textures, one per atlas plan, in ascending
 * AtlasIndex order. Render indexes the plan's assets by kind and texture name and decodes each
 * source file at most once for the whole call. It then hands every mask to RenderMask, which
 * bilinearly resamples the source into one cell of a four-by-four grid through Sample,
 * Interpolate, Pixel and Lerp. The mask's channel choice decides which source channels feed the
 * red, green and alpha bytes of that cell. Progress is reported after each finished atlas as a
 * completed count over the total.
 */
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// Renders CK3 heraldry masks into square four-by-four atlases, one RGBA image per atlas plan.
/// The computed mask value is written to the alpha channel; the blue channel stays zero.
/// </summary>
public static class Ck3HeraldryAtlasRenderer
{
    /// <summary>
    /// Default edge length in pixels; with four cells per side, 512 yields 128-pixel cells.
    /// </summary>
    public const int DefaultAtlasSize = 512;

    /// <summary>
    /// Identifies a source texture by asset kind plus texture name, so the same name under two
    /// kinds maps to separate assets and separate decodes.
    /// </summary>
    private readonly record struct SourceKey(Ck3HeraldryAssetKind Kind, string Texture);

    /// <summary>
    /// Compares texture names ordinally, so keys that differ only in letter case are distinct; the
    /// hash uses the same ordinal comparer so that it agrees with Equals.
    /// </summary>
    private sealed class SourceKeyComparer : IEqualityComparer<SourceKey>
    {
        public static readonly SourceKeyComparer Instance = new();
        public bool Equals(SourceKey left, SourceKey right)
            => left.Kind == right.Kind && string.Equals(left.Texture, right.Texture, StringComparison.Ordinal);
        public int GetHashCode(SourceKey value)
            => HashCode.Combine(value.Kind, StringComparer.Ordinal.GetHashCode(value.Texture));
    }

    /// <summary>
    /// Returns the atlases in ascending AtlasIndex order. Failures surface as exceptions:
    /// InvalidDataException for unresolved or undecodable textures and bad mask allocations, and
    /// ArgumentOutOfRangeException for the size.
    /// </summary>
    public static IReadOnlyList<Ck3HeraldryRenderedAtlas> Render(
        Ck3HeraldryAssetPackPlan plan,
        int atlasSize = DefaultAtlasSize,
        IProgress<Ck3HeraldryProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The size must split evenly into four cells per side; for example 514 is rejected, while
        // 512 gives a cellSize of 128.
        if (atlasSize <= 0 || atlasSize % 4 != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(atlasSize), atlasSize,
                "The heraldry atlas size must be positive and divisible by four.");
        }

        // ToDictionary throws ArgumentException if two assets share the same kind and texture
        // name, so each key must be unique in the plan.
        var planByTexture = plan.Assets.ToDictionary(
            asset => new SourceKey(asset.Kind, asset.Texture), asset => asset,
            SourceKeyComparer.Instance);
        // This decode cache is shared across all atlases, so a texture used by several masks is
        // read from disk only once.
        var decoded = new Dictionary<SourceKey, DdsImage>(SourceKeyComparer.Instance);
        int cellSize = atlasSize / 4;
        var result = new List<Ck3HeraldryRenderedAtlas>(plan.Atlases.Count);

        foreach (Ck3HeraldryAtlasPlan atlasPlan in plan.Atlases.OrderBy(value => value.AtlasIndex))
        {
            // Each atlas gets a fresh zeroed buffer, so cells that no mask covers stay zero in
            // every byte, alpha included. The checked product throws OverflowException instead of
            // wrapping for very large sizes; 512, for example, needs 1,048,576 bytes.
            byte[] rgba = new byte[checked(atlasSize * atlasSize * 4)];
            foreach (Ck3HeraldryMaskPlan mask in atlasPlan.Masks)
            {
                var key = new SourceKey(mask.SourceKind, mask.SourceTexture);
                // A mask whose texture is absent from the asset list, or whose asset has a blank
                // SourcePath, stops the whole render.
                if (!planByTexture.TryGetValue(key, out var assetPlan)
                    || string.IsNullOrWhiteSpace(assetPlan.SourcePath))
                {
                    throw new InvalidDataException(
                        $"CK3 heraldry texture '{mask.SourceTexture}' has no resolved source file.");
                }
                if (!decoded.TryGetValue(key, out DdsImage? image))
                {
                    // Only decode-format errors are rewrapped with the path; other exceptions,
                    // such as file I/O errors, propagate unchanged.
                    try { image = DdsCodec.ReadFile(assetPlan.SourcePath); }
                    catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
                    {
                        throw new InvalidDataException(
                            $"CK3 heraldry texture '{assetPlan.SourcePath}' could not be decoded: {ex.Message}", ex);
                    }
                    decoded.Add(key, image);
                }
                // Masks are drawn in list order, so a later mask assigned the same cell overwrites
                // an earlier one.
                RenderMask(image, mask, rgba, atlasSize, cellSize);
            }

            result.Add(new Ck3HeraldryRenderedAtlas(
                atlasPlan.AtlasIndex, atlasPlan.MaterialName,
                new DdsImage(atlasSize, atlasSize, rgba)));
            // The count reaches plan.Atlases.Count on the last atlas.
            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.Atlas, result.Count, plan.Atlases.Count));
        }
        return result;
    }

    /// <summary>
    /// Writes one mask into its cell, setting all four bytes of every pixel in the cell.
    /// </summary>
    private static void RenderMask(
        DdsImage source,
        Ck3HeraldryMaskPlan mask,
        byte[] atlas,
        int atlasSize,
        int cellSize)
    {
        // TextureIndex must be the row-major cell number. Row 2, column 1 must carry index 9, and
        // that cell starts at (128, 256) when cellSize is 128.
        if (mask.AtlasColumn is < 0 or >= 4
            || mask.AtlasRow is < 0 or >= 4
            || mask.TextureIndex
                != mask.AtlasRow * 4 + mask.AtlasColumn)
        {
            throw new InvalidDataException(
                $"Heraldry icon {mask.IconId} has an invalid four-by-four atlas allocation.");
        }

        int originX = mask.AtlasColumn * cellSize;
        int originY = mask.AtlasRow * cellSize;
        for (int y = 0; y < cellSize; y++)
        {
            for (int x = 0; x < cellSize; x++)
            {
                // The source is resampled to the cell size whatever its own dimensions are.
                Sample(source, x, y, cellSize, out byte red, out byte green, out byte blue, out byte alpha);
                byte r, g, b;
                switch (mask.Channel)
                {
                    // Pattern channels give red 0 and green 255; the chosen source channel, scaled
                    // by source alpha, becomes the mask value.
                    case Ck3HeraldryMaskChannel.PatternGreenChannelColor2:
                        (r, g, b) = (0, 255, Multiply(alpha, green));
                        break;
                    case Ck3HeraldryMaskChannel.PatternBlueChannelColor3:
                        (r, g, b) = (0, 255, Multiply(alpha, blue));
                        break;
                    // Colored emblem 1 and 2 moves source green to red and its complement to
                    // green, so green 200 gives (200, 55). Source alpha is the mask value,
                    // unscaled.
                    case Ck3HeraldryMaskChannel.ColoredEmblemColor1And2:
                        (r, g, b) = (green, (byte)(255 - green), alpha);
                        break;
                    case Ck3HeraldryMaskChannel.ColoredEmblemRedChannelColor3:
                        (r, g, b) = (0, 255, Multiply(alpha, red));
                        break;
                    default:
                        throw new InvalidDataException(
                            $"Heraldry icon {mask.IconId} has unknown mask channel {mask.Channel}.");
                }
                // This is the row-major RGBA offset into the whole atlas. With cell origin (128,
                // 256), pixel (3, 0) and size 512: (256*512 + 131)*4 = 524,812.
                int target = ((originY + y) * atlasSize + originX + x) * 4;
                atlas[target] = r;
                atlas[target + 1] = g;
                atlas[target + 2] = 0;
                atlas[target + 3] = b;
            }
        }
    }

    /// <summary>
    /// Multiplies two 0..255 values as fractions of 255, rounding to nearest: 200 and 128 give
    /// (25600 + 127) / 255 = 100, and 255 and 255 stay 255.
    /// </summary>
    private static byte Multiply(byte left, byte right)
        => (byte)((left * right + 127) / 255);

    private static void Sample(
        DdsImage source,
        int destinationX,
        int destinationY,
        int destinationSize,
        out byte red,
        out byte green,
        out byte blue,
        out byte alpha)
    {
        // Maps destination pixel centers to source pixel centers. Downscaling 256 to 128, x = 0
        // gives 0.5, which blends source pixels 0 and 1 equally. Upscaling 64 to 128, x = 0 gives
        // -0.25, which clamps to pixel 0 with weight 0.
        double sourceX = ((destinationX + 0.5) * source.Width / destinationSize) - 0.5;
        double sourceY = ((destinationY + 0.5) * source.Height / destinationSize) - 0.5;
        // Clamping keeps the indices inside the image at the borders; x1 and y1 repeat the last
        // row or column rather than reading past it.
        int x0 = Math.Clamp((int)Math.Floor(sourceX), 0, source.Width - 1);
        int y0 = Math.Clamp((int)Math.Floor(sourceY), 0, source.Height - 1);
        int x1 = Math.Min(x0 + 1, source.Width - 1);
        int y1 = Math.Min(y0 + 1, source.Height - 1);
        // The weights come from the clamped coordinate, so they stay within 0..1 even where
        // sourceX lies outside the image.
        double tx = Math.Clamp(sourceX, 0, source.Width - 1) - x0;
        double ty = Math.Clamp(sourceY, 0, source.Height - 1) - y0;

        red = Interpolate(source, x0, y0, x1, y1, tx, ty, 0);
        green = Interpolate(source, x0, y0, x1, y1, tx, ty, 1);
        blue = Interpolate(source, x0, y0, x1, y1, tx, ty, 2);
        alpha = Interpolate(source, x0, y0, x1, y1, tx, ty, 3);
    }

    private static byte Interpolate(
        DdsImage image, int x0, int y0, int x1, int y1, double tx, double ty, int channel)
    {
        // Blends horizontally on both rows, then vertically, and rounds halves up, so 127.5
        // becomes 128.
        double top = Lerp(Pixel(image, x0, y0, channel), Pixel(image, x1, y0, channel), tx);
        double bottom = Lerp(Pixel(image, x0, y1, channel), Pixel(image, x1, y1, channel), tx);
        return (byte)Math.Clamp(
            Math.Round(Lerp(top, bottom, ty), MidpointRounding.AwayFromZero), 0, 255);
    }

    /// <summary>
    /// Assumes tightly packed row-major RGBA with four bytes per pixel.
    /// </summary>
    private static byte Pixel(DdsImage image, int x, int y, int channel)
        => image.RgbaPixels[((y * image.Width) + x) * 4 + channel];

    private static double Lerp(double left, double right, double amount)
        => left + ((right - left) * amount);
}
