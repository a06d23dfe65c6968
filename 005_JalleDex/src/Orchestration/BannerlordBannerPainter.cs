/*
 * Turns a banner code into an RGBA picture. TryParse splits the code into layers. TryPaint then
 * fills a float RGB buffer at twice the target size with the field colour and hands each emblem
 * layer to PaintLayer, which samples its atlas cell through Sample and blends it over what is
 * already painted. Finally each two-by-two block is averaged into one byte pixel. The art object
 * supplies every colour and atlas, and the buffer lives only for the one call.
 */
using System.Globalization;

namespace JalleDex.Orchestration;

/// <summary>Paints one reviewed banner code into a Bannerlord banner picture.</summary>
/// <remarks>
/// The field is filled with the background layer's colour. Each further layer is a rectangle of its chosen size
/// at its chosen position and rotation, sampling its mesh's cell of the heraldry atlas bilinearly. A plain emblem
/// covers by its green mask in the first colour; a stroked emblem blends the second colour by its red mask and the
/// first by its green. The layers composite one upon another at twice the final size, and each two-by-two block is
/// then averaged down to the given picture size.
/// </remarks>
public static class BannerlordBannerPainter
{
    /// <summary>The default picture size.</summary>
    public const int DefaultSize = 256;

    /// <summary>How many sub-pixels wide each final pixel is painted, before averaging.</summary>
    private const int Supersample = 2;

    /// <summary>The left edge of the drawing canvas, in the drawn pixels a layer's position numbers measure.</summary>
    private const double CanvasLeft = 508;

    /// <summary>The blank emblem: size one by one, and the banner paints nothing.</summary>
    private static bool IsBlankEmblem(BannerlordBannerLayer layer) =>
        layer.MeshId == 503 && layer.SizeX == 1 && layer.SizeY == 1;

    /// <summary>
    /// Paints <paramref name="code"/> at <paramref name="size"/> by <paramref name="size"/> pixels, where
    /// <paramref name="art"/> resolves each colour and each heraldry symbol.
    /// </summary>
    public static bool TryPaint(string code, IBannerlordBannerArt art, int size, out DdsImage? picture, out string problem)
    {
        // A null art object throws instead of returning false. The size is checked before the
        // code, so an out-of-range size is reported even when the code is also bad.
        ArgumentNullException.ThrowIfNull(art);
        picture = null;
        if (size is < 8 or > 2048)
        {
            problem = $"a banner picture of {size} pixels is out of range";
            return false;
        }
        // A successful parse always yields at least one layer. A non-blank code splits into at
        // least one field, and the count must be a multiple of ten, so layers[0] exists.
        if (!TryParse(code, out var layers, out problem))
            return false;
        // Only the field's colour is painted; its mesh id is never looked up here.
        var field = layers[0];
        if (field.ColorId != field.ColorId2)
        {
            problem = $"its field has two colours ({field.ColorId} and {field.ColorId2}), which no layer JalleDex makes has";
            return false;
        }
        if (!art.TryColor(field.ColorId, out var ground))
        {
            problem = $"its field colour {field.ColorId} is not in Bannerlord's palette";
            return false;
        }
        // For example, size 256 gives a span of 512 and a buffer of 512 × 512 × 3 floats. The
        // checked product throws OverflowException instead of wrapping.
        var span = size * Supersample;
        var paint = new float[checked(span * span * 3)];
        for (var index = 0; index < paint.Length; index += 3)
        {
            paint[index] = ground.Red / 255f;
            paint[index + 1] = ground.Green / 255f;
            paint[index + 2] = ground.Blue / 255f;
        }
        // Layers paint in code order, so each later layer covers the ones before it.
        for (var index = 1; index < layers.Count; index++)
        {
            var layer = layers[index];
            // A blank emblem is skipped before any lookup, so its mesh need not exist in the art.
            if (IsBlankEmblem(layer))
                continue;
            if (!art.TryIcon(layer.MeshId, out var atlas, out var textureIndex))
            {
                problem = $"its icon {layer.MeshId} is not in JalleDex's heraldry pack";
                return false;
            }
            // The second colour must resolve only for a stroked layer. Only stroked layers read
            // color2, so an unstroked layer never uses an unresolved one.
            if (!art.TryColor(layer.ColorId, out var color1)
                || layer.DrawStroke && !art.TryColor(layer.ColorId2, out _))
            {
                problem = $"icon {layer.MeshId}'s colours ({layer.ColorId}, {layer.ColorId2}) are not both in Bannerlord's palette";
                return false;
            }
            art.TryColor(layer.ColorId2, out var color2);
            // The atlas must be square with a width divisible by four, and the slot must be 0 to
            // 15. For example, a width of 1024 gives cells of 256 pixels.
            if (atlas.Width != atlas.Height || atlas.Width % 4 != 0 || textureIndex is < 0 or > 15)
            {
                problem = $"icon {layer.MeshId}'s atlas is not four by four square cells";
                return false;
            }
            PaintLayer(paint, span, layer, atlas, textureIndex, color1, color2);
        }
        // Four bytes per pixel; alpha is always written as 255.
        var picture8 = new byte[checked(size * size * 4)];
        for (var row = 0; row < size; row++)
        {
            for (var column = 0; column < size; column++)
            {
                float red = 0, green = 0, blue = 0;
                for (var sub = 0; sub < Supersample; sub++)
                {
                    for (var column2 = 0; column2 < Supersample; column2++)
                    {
                        // With span 512, row 1, column 2, sub 1 and column2 0 give ((2+1)×512 +
                        // 4)×3 = 4620.
                        var offset = ((row * Supersample + sub) * span + column * Supersample + column2) * 3;
                        red += paint[offset];
                        green += paint[offset + 1];
                        blue += paint[offset + 2];
                    }
                }
                var target = (row * size + column) * 4;
                // Each channel is the mean of its four sub-samples.
                picture8[target] = ToByte(red / (Supersample * Supersample));
                picture8[target + 1] = ToByte(green / (Supersample * Supersample));
                picture8[target + 2] = ToByte(blue / (Supersample * Supersample));
                picture8[target + 3] = 255;
            }
        }
        picture = new DdsImage(size, size, picture8);
        problem = string.Empty;
        return true;
    }

    /// <summary>Reads a banner code back into its layers.</summary>
    public static bool TryParse(string? code, out IReadOnlyList<BannerlordBannerLayer> layers, out string problem)
    {
        layers = Array.Empty<BannerlordBannerLayer>();
        if (string.IsNullOrWhiteSpace(code))
        {
            problem = "there is no banner code";
            return false;
        }
        // Split keeps empty pieces, so a code like "1..2" yields an empty field that then fails to
        // parse.
        var fields = code.Split('.');
        // Twenty fields make two layers; fifteen fail here.
        if (fields.Length % 10 != 0)
        {
            problem = $"its code has {fields.Length} numbers, not ten to a layer";
            return false;
        }
        var numbers = new int[fields.Length];
        for (var index = 0; index < fields.Length; index++)
        {
            // Only a leading sign is allowed: whitespace, thousands separators, decimal points and
            // values outside the int range all fail.
            if (!int.TryParse(fields[index], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out numbers[index]))
            {
                problem = $"its code's number {index + 1} ('{fields[index]}') is not an integer";
                return false;
            }
        }
        var result = new List<BannerlordBannerLayer>(fields.Length / 10);
        for (var index = 0; index < numbers.Length; index += 10)
        {
            // Any nonzero stroke or mirror field counts as true. Ids and sizes are not checked
            // here, so parsing alone does not validate a code.
            result.Add(new(numbers[index], numbers[index + 1], numbers[index + 2], numbers[index + 3],
                           numbers[index + 4], numbers[index + 5], numbers[index + 6],
                           numbers[index + 7] != 0, numbers[index + 8] != 0, numbers[index + 9]));
        }
        layers = result;
        problem = string.Empty;
        return true;
    }

    private static void PaintLayer(float[] paint, int span, BannerlordBannerLayer layer, DdsImage atlas,
                                   int textureIndex, BannerlordRgb color1, BannerlordRgb color2)
    {
        // Zero or negative sizes paint nothing, which also keeps the divisions by width and height
        // below away from zero.
        if (layer.SizeX <= 0 || layer.SizeY <= 0)
            return;
        var cell = atlas.Width / 4;
        // Slots run row by row, so textureIndex 6 gives column 2 and row 1: cellLeft is 2 × cell
        // and cellTop is 1 × cell.
        var cellLeft = textureIndex % 4 * cell;
        var cellTop = textureIndex / 4 * cell;
        var radians = layer.Rotation * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var width = (double)layer.SizeX;
        var height = (double)layer.SizeY;
        var centerX = (double)layer.PositionX;
        var centerY = (double)layer.PositionY;
        // These are the half extents of the rotated rectangle's upright bounding box. For example,
        // 100 × 50 at 90 degrees gives halfWidth 25 and halfHeight 50.
        var halfWidth = Math.Abs(cos) * width / 2 + Math.Abs(sin) * height / 2;
        var halfHeight = Math.Abs(sin) * width / 2 + Math.Abs(cos) * height / 2;
        // Positions are in drawn units measured from CanvasLeft on both axes, and 512 of them span
        // the buffer. A span of 512 gives scale 1.0, and a span of 1024 gives 2.0.
        var scale = span / 512.0;
        // The box is clamped to the buffer. A layer wholly off the canvas leaves left above right,
        // or top below bottom, so the loops do not run.
        var left = Math.Max(0, (int)Math.Floor((centerX - halfWidth - CanvasLeft) * scale));
        var right = Math.Min(span - 1, (int)Math.Ceiling((centerX + halfWidth - CanvasLeft) * scale));
        var top = Math.Max(0, (int)Math.Floor((centerY - halfHeight - CanvasLeft) * scale));
        var bottom = Math.Min(span - 1, (int)Math.Ceiling((centerY + halfHeight - CanvasLeft) * scale));
        var fill1 = color1.Red / 255f;
        var fill1g = color1.Green / 255f;
        var fill1b = color1.Blue / 255f;
        var fill2 = color2.Red / 255f;
        var fill2g = color2.Green / 255f;
        var fill2b = color2.Blue / 255f;
        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                // Each pixel centre maps back to drawn units relative to the layer centre. Y is
                // negated so that up is positive.
                var drawnX = CanvasLeft + (x + 0.5) / scale - centerX;
                var drawnY = centerY - (CanvasLeft + (y + 0.5) / scale);
                // This rotates the offset backwards into the layer's own axes. Mirroring then
                // flips it across the layer's vertical axis, after rotation.
                var localX = drawnX * cos + drawnY * sin;
                var localY = drawnY * cos - drawnX * sin;
                if (layer.Mirror)
                    localX = -localX;
                // The local position is normalized to 0..1 across the layer. Corners of the
                // bounding box that fall outside the rotated rectangle are skipped.
                var across = localX / width + 0.5;
                var down = localY / height + 0.5;
                if (across < 0 || across > 1 || down < 0 || down > 1)
                    continue;
                // Down is inverted because local Y grows upward while atlas rows run downward.
                Sample(atlas, cellLeft, cellTop, cell, across, 1 - down, out var red, out var green, out var alpha);
                float coverage, mixRed, mixGreen, mixBlue;
                if (layer.DrawStroke)
                {
                    // When stroked, red weights the second colour and green the first, and their
                    // sum capped at 1 scales the alpha. For example, red 0.25 and green 0.75 mix
                    // 25% second colour with 75% first at full alpha coverage.
                    var mask = red + green;
                    if (mask <= 0)
                        continue;
                    coverage = alpha * Math.Min(1, mask);
                    mixRed = (red * fill2 + green * fill1) / mask;
                    mixGreen = (red * fill2g + green * fill1g) / mask;
                    mixBlue = (red * fill2b + green * fill1b) / mask;
                }
                else
                {
                    // When plain, the green mask alone decides how much of the first colour
                    // covers.
                    coverage = alpha * green;
                    mixRed = fill1;
                    mixGreen = fill1g;
                    mixBlue = fill1b;
                }
                if (coverage <= 0)
                    continue;
                var target = (y * span + x) * 3;
                // Each channel moves toward the mixed colour by the coverage: 1 replaces it, and
                // 0.5 goes halfway.
                paint[target] += (mixRed - paint[target]) * coverage;
                paint[target + 1] += (mixGreen - paint[target + 1]) * coverage;
                paint[target + 2] += (mixBlue - paint[target + 2]) * coverage;
            }
        }
    }

    /// <summary>Bilinear sampling of one cell's mask and alpha bytes, normalized.</summary>
    private static void Sample(DdsImage atlas, int cellLeft, int cellTop, int cell, double across, double down,
                               out float red, out float green, out float alpha)
    {
        // Texel centres sit at half-integer positions. Clamping to the cell keeps every tap, and
        // x1 and y1, inside this slot, so neighbouring cells never bleed in.
        var x = Math.Clamp(across * cell - 0.5, 0, cell - 1);
        var y = Math.Clamp(down * cell - 0.5, 0, cell - 1);
        var x0 = (int)x;
        var y0 = (int)y;
        var x1 = Math.Min(x0 + 1, cell - 1);
        var y1 = Math.Min(y0 + 1, cell - 1);
        var fx = (float)(x - x0);
        var fy = (float)(y - y0);
        var pixels = atlas.RgbaPixels;
        // The atlas is RGBA, so one row is four bytes per pixel wide.
        var stride = atlas.Width * 4;
        var topLeft = (cellTop + y0) * stride + (cellLeft + x0) * 4;
        var topRight = (cellTop + y0) * stride + (cellLeft + x1) * 4;
        var bottomLeft = (cellTop + y1) * stride + (cellLeft + x0) * 4;
        var bottomRight = (cellTop + y1) * stride + (cellLeft + x1) * 4;
        // Interpolates across in X on both rows, then between them in Y, and scales the result to
        // 0..1.
        float Mix(int channel)
        {
            var top = pixels[topLeft + channel] + (pixels[topRight + channel] - pixels[topLeft + channel]) * fx;
            var bottom = pixels[bottomLeft + channel] + (pixels[bottomRight + channel] - pixels[bottomLeft + channel]) * fx;
            return (top + (bottom - top) * fy) / 255f;
        }
        red = Mix(0);
        green = Mix(1);
        // Blue is never read; only the red and green masks and alpha matter.
        alpha = Mix(3);
    }

    /// <summary>
    /// Values are rounded half away from zero, then clamped: 0.5 gives 127.5, which becomes 128.
    /// </summary>
    private static byte ToByte(float value) => (byte)Math.Clamp((int)Math.Round(value * 255f, MidpointRounding.AwayFromZero), 0, 255);
}
