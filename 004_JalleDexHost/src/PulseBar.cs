using System.Drawing.Drawing2D;

namespace JalleDex.Host;

// The introduction's progress bar. A real control, so it is in the layout and has its own animation.
//
// It is sized like the rest of the page, in the same logical pixels.
internal sealed class PulseBar : BookControl
{
    private static readonly Color Gold = BookTheme.Gilt;
    private static readonly Color Trough = Color.FromArgb(196, 175, 136);

    private readonly float _scale;
    private readonly System.Windows.Forms.Timer _tick;
    private double _fraction;
    private float _sheen;

    internal PulseBar(float scale, int width)
    {
        _scale = scale;
        BackColor = BookTheme.Paper;
        DoubleBuffered = true;
        TabStop = false;
        Width = width;
        // This is a 10 px logical strip with a 7 px bar centred in it.
        Height = (int)Px(10);

        // Idle whenever the control is hidden: OnVisibleChanged starts and stops it.
        _tick = new System.Windows.Forms.Timer { Interval = 60 };
        // The band advances 0.02 per 60 ms tick, so one sweep takes 50 ticks, about 3 seconds.
        _tick.Tick += (_, _) => { _sheen = (_sheen + 0.02f) % 1f; Invalidate(); };
    }

    /// <summary>
    /// Sizes never drop below one pixel, so borders and thin lines survive a small scale.
    /// </summary>
    private float Px(float atSixSixty) => Math.Max(1f, atSixSixty * _scale);

    internal void Set(double fraction)
    {
        // The fraction is clamped into 0..1, so the fill never runs past the track.
        _fraction = Math.Min(1d, Math.Max(0d, fraction));
        Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            _tick.Start();
        }
        else
        {
            _tick.Stop();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        float barHeight = Px(7);
        float barTop = (Height - barHeight) / 2f;
        var trackBounds = new RectangleF(0, barTop, Width, barHeight);
        using (var track = new SolidBrush(Trough))
        {
            graphics.FillRectangle(track, trackBounds);
        }

        float filled = (float)(Width * _fraction);
        // A fill under a pixel wide is not drawn, and neither is the sheen.
        if (filled > 1f)
        {
            var fillBounds = new RectangleF(0, barTop, filled, barHeight);
            using (var fill = new SolidBrush(Color.FromArgb(210, Gold)))
            {
                graphics.FillRectangle(fill, fillBounds);
            }

            // The sheen: a soft pale band that travels along the fill, so the bar says something is happening even
            // in the long stages where the fraction climbs. Confined to the filled part - a band running out past
            // the front of it would read as the bar having got ahead of itself.
            float bandWidth = Math.Max(Px(24), filled * 0.18f);
            // With filled = 200 and scale 1, bandWidth = max(24, 36) = 36. Sheen 0 puts the band
            // at -36, wholly left of the fill. Sheen 0.5 puts it at 82. Near 1 it reaches 200,
            // just past the end, and the intersect trims it away.
            float bandLeft = (filled + bandWidth) * _sheen - bandWidth;
            var band = RectangleF.Intersect(fillBounds, new RectangleF(bandLeft, barTop, bandWidth, barHeight));
            if (band.Width > 1f)
            {
                // A third stop holds the pale level in the middle of the band and leaves both falloffs soft.
                using var sheenBrush = new LinearGradientBrush(
                    new RectangleF(band.X - 1, band.Y, band.Width + 2, band.Height),
                    Color.FromArgb(0, 255, 240, 200), Color.FromArgb(0, 255, 240, 200), 0f)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(0, 255, 240, 200), Color.FromArgb(90, 255, 240, 200), Color.FromArgb(0, 255, 240, 200) },
                        Positions = new[] { 0f, 0.5f, 1f }
                    }
                };
                graphics.FillRectangle(sheenBrush, band);
            }
        }

        using var border = new Pen(Color.FromArgb(110, Gold), Px(1));
        // The border is drawn one pixel narrower because DrawRectangle puts its right edge at x +
        // width, which lies outside the client area.
        graphics.DrawRectangle(border, trackBounds.X, trackBounds.Y, trackBounds.Width - 1, trackBounds.Height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tick.Stop();
            _tick.Dispose();
        }

        base.Dispose(disposing);
    }
}
