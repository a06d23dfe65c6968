using System.Drawing.Drawing2D;

namespace JalleDex.Host;

// A small picture that stands as a link.
//
// The artwork is drawn into the client area rather than lined up with a transparent button on top.
internal sealed class PictureLink : BookControl
{
    private readonly Image _picture;

    internal PictureLink(Image picture, string name)
    {
        _picture = picture;
        Cursor = Cursors.Hand;
        AccessibleName = name;
        AccessibleRole = AccessibleRole.Link;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = CompositingQuality.HighQuality;

        // Fit the artwork inside the square, keeping its own proportions rather than stretching it.
        float scale = Math.Min(
            ClientSize.Width / (float)_picture.Width,
            ClientSize.Height / (float)_picture.Height);
        // A 96×64 picture in a 48×48 square gets scale min(0.5, 0.75) = 0.5. It is drawn at 48×32
        // with 8 px spare above and below.
        float width = _picture.Width * scale;
        float height = _picture.Height * scale;
        // The rectangle is centred, so the unused band is split evenly on both sides.
        graphics.DrawImage(_picture, new RectangleF(
            (ClientSize.Width - width) / 2f, (ClientSize.Height - height) / 2f, width, height));
    }
}
