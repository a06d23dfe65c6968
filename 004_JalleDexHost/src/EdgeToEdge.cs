using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalleDex.Host;

/// How a cover's pictures are laid onto the screen: unscaled pictures on
/// whole pixels, and cover art scaled to fill the screen.
internal static class EdgeToEdge
{
    /// Sets a half-pixel offset until the returned token is disposed, which
    /// puts the graphics state back.
    internal static IDisposable WholePixels(Graphics g)
    {
        GraphicsState before = g.Save();
        // Half offset puts pixel centres on whole coordinates, so an unscaled draw is not smeared
        // across neighbours.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        return new Restore(g, before);
    }

    /// A picture at a whole-pixel position, unscaled.
    internal static void Lay(Graphics g, Image picture, int x, int y)
    {
        using (WholePixels(g))
        {
            // This is set inside the saved state, so disposing puts it back.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImageUnscaled(picture, x, y);
        }
    }

    internal static void Lay(Graphics g, Image picture, Point at) => Lay(g, picture, at.X, at.Y);

    /// Cover art scaled to fill the whole area, centred and cropped, its
    /// edges tiled flipped so the resample never blends in a clear border.
    /// Quick draws with high-quality bilinear instead of high-quality bicubic.
    internal static void Cover(Graphics g, Image art, int width, int height,
        bool quick = false)
    {
        // Max fills the area and crops the overflow. For example, 1000×500 art on 1920×1080 scales
        // by 2.16 to 2160×1080, with x at -120.
        float fit = Math.Max((float)width / art.Width, (float)height / art.Height);
        float w = art.Width * fit, h = art.Height * fit;
        float x = (width - w) / 2, y = (height - h) / 2;
        using var wrap = new ImageAttributes();
        wrap.SetWrapMode(WrapMode.TileFlipXY);
        // Unlike Lay, this leaves the interpolation mode changed on g.
        g.InterpolationMode = quick
            ? InterpolationMode.HighQualityBilinear
            : InterpolationMode.HighQualityBicubic;
        // Upper-left, upper-right and lower-left corners of the destination.
        g.DrawImage(art, new[] { new PointF(x, y), new PointF(x + w, y), new PointF(x, y + h) },
            new RectangleF(0, 0, art.Width, art.Height), GraphicsUnit.Pixel, wrap);
    }

    private sealed class Restore(Graphics g, GraphicsState before) : IDisposable
    {
        public void Dispose() => g.Restore(before);
    }
}
