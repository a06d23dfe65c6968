using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalleDex.Host;

/// <summary>
/// A labelled toggle in the book's hand. A small ruled square with a Gold tick when on and a
/// Gold outline either way, with the <b>plain-words caption on the right</b> and the reason
/// beneath it, so the left edge lines up down the page. The whole row is the control: click,
/// Enter or Space toggles it, and a faint gold wash marks hover and focus.
/// No system checkbox anywhere.
/// </summary>
internal sealed class ToggleRow : BookControl
{
    private static readonly Color Ink = BookTheme.Ink;
    private static readonly Color Gold = BookTheme.Gilt;
    private static readonly Color Faded = BookTheme.Muted;

    private readonly string _why;
    private readonly Action<bool> _write;
    private bool _on, _hot;

    internal ToggleRow(string text, string why, bool on, Action<bool> write, float scale, int width)
    {
        _why = why;
        _on = on;
        _write = write;
        Sizing = scale;
        Text = text;
        BackColor = BookTheme.Paper;
        ForeColor = Ink;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        TabStop = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        Width = width;
        Font = new Font(ScreenText.FontFamily, Px(12), FontStyle.Bold, GraphicsUnit.Pixel);   // 9pt at 96dpi
        // Measure reads Width, Font and Sizing, so it has to run after all three are set. That is
        // also why Sizing is assigned before Font.
        Height = Measure();
    }

    /// <summary>The generation's sizing factor. The rhythm holds at every size, only the absolute
    /// measure grows — the box, the column, and the two-line sizing all read it.</summary>
    internal float Sizing { get; }

    /// <summary>Called when the form's client width changes after construction, so the row still
    /// meets both margins. The height re-measures against the new wrap.</summary>
    internal void FitWidth(int width)
    {
        Width = width;
        Height = Measure();
    }

    internal bool On
    {
        get => _on;
        private set
        {
            if (_on == value) return;
            _on = value;
            // Runs only on a real change, so toggling never writes the same value twice. Reflect
            // below updates the display without calling it.
            _write(value);
            Invalidate();
        }
    }

    /// <summary>Put the displayed state back without writing.</summary>
    internal void Reflect(bool on)
    {
        if (_on == on) return;
        _on = on;
        Invalidate();
    }

    // --- measurement ------------------------------------------------------

    private float Px(float atSixSixty) => Math.Max(1f, atSixSixty * Sizing);            // physical pixels at this generation
    private float BoxSize => Px(15f);                                                   // a ruled square at every size

    /// <summary>Whether the caption and the reason fit the row's height at the generation's own
    /// sizing, measured with the control's own graphics: caption from <c>Px(8)</c>, then
    /// <c>Px(3)</c>, then the reason's full height.</summary>
    internal bool WordsFit
    {
        get
        {
            using var graphics = CreateGraphics();
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var reasonFont = new Font(ScreenText.FontFamily, Px(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
            float wrapWidth = TextWrap;
            float caption = graphics.MeasureString(Text, Font, (int)wrapWidth).Height;
            float reason = graphics.MeasureString(_why, reasonFont, new SizeF(wrapWidth, 100000f)).Height;
            // Compares against the top offset the paint uses, Px(8), not the Px(10) padding in
            // Measure.
            return Px(8) + caption + Px(3) + reason <= Height;   // the painted text's extent, unrounded
        }
    }

    private float TextLeft => Px(2) + BoxSize + Px(12);          // caption + reason, right of the box
    /// <summary>
    /// At scale 1 and width 300, TextLeft is 2 + 15 + 12 = 29 and the wrap width is 300 - 29 - 8 =
    /// 263. The 40-pixel floor keeps a very narrow row from wrapping to nothing.
    /// </summary>
    private float TextWrap => Math.Max(40f, Width - TextLeft - Px(8));   // wrap width for caption and reason

    private int Measure()
    {
        using var graphics = CreateGraphics();
        using var reasonFont = new Font(ScreenText.FontFamily, Px(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
        float wrapWidth = TextWrap;
        float captionHeight = graphics.MeasureString(Text, Font, (int)wrapWidth).Height;
        float reasonHeight = graphics.MeasureString(_why, reasonFont, (int)wrapWidth).Height;
        // The result is truncated to whole pixels, so a fractional text height loses up to one
        // pixel here.
        return (int)(Px(10) + captionHeight + Px(3) + reasonHeight + Px(10));   // padding above and below
    }

    // --- painting ---------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Focus / hover: a faint gold wash over the whole row — book-ish, not a Windows box.
        if (_hot || Focused)
        {
            // Hover gets a stronger wash (alpha 26) than focus alone (18).
            using var wash = new SolidBrush(Color.FromArgb(_hot ? 26 : 18, 198, 160, 84));
            using (EdgeToEdge.WholePixels(g))
            g.FillRectangle(wash, 0, 0, Width, Height);
        }

        // The box: a ruled square, full Gold when hovered or focused.
        var box = new RectangleF(Px(2), Px(11), BoxSize, BoxSize);
        float textLeft = TextLeft, textWrap = TextWrap;
        using (var rule = new Pen(_hot || Focused ? Gold : Color.FromArgb(150, Gold), Px(1.4f)))
            g.DrawRectangle(rule, box.X, box.Y, box.Width, box.Height);

        // The tick points are fractions of the box, so the tick scales with BoxSize.
        if (_on)
        {
            // The tick — two short Gold strokes in fixed proportions off the box.
            using var tick = new Pen(Gold, Px(2.4f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            g.DrawLines(tick, new[] { new PointF(box.Left + box.Width * 0.20f, box.Top + box.Height * 0.52f),
                                      new PointF(box.Left + box.Width * 0.43f, box.Top + box.Height * 0.76f),
                                      new PointF(box.Left + box.Width * 0.82f, box.Top + box.Height * 0.24f) });
        }

        // When off, the caption is drawn at alpha 200 so the row reads as inactive.
        using var captionBrush = new SolidBrush(_on ? Ink : Color.FromArgb(200, Ink.R, Ink.G, Ink.B));
        using var reasonBrush = new SolidBrush(Faded);
        using var reasonFont = new Font(ScreenText.FontFamily, Px(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
        float wrapWidth = textWrap;
        var captionSize = g.MeasureString(Text, Font, (int)wrapWidth);
        g.DrawString(Text, Font, captionBrush, new RectangleF(textLeft, Px(8), wrapWidth, captionSize.Height));
        // The reason starts Px(3) below the measured caption height, the same spacing Measure
        // allows for.
        g.DrawString(_why, reasonFont, reasonBrush, new RectangleF(textLeft, Px(8) + captionSize.Height + Px(3), wrapWidth, Height));
    }

    // --- behaviour --------------------------------------------------------

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }
    /// <summary>
    /// Focus is taken before toggling so the focus wash shows right after a click. Only the left
    /// button toggles.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); On = !On; } }
    /// <summary>
    /// Returning true for Enter and Space sends them to OnKeyDown instead of letting the form treat
    /// them as dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys key) => key == Keys.Enter || key == Keys.Space || base.IsInputKey(key);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { On = !On; e.Handled = true; }
    }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    /// <summary>
    /// Setting Height raises Resize again, but Measure reads only Width, the fonts and the text, so
    /// the second pass sets the same height and the loop stops there.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Height = Measure(); }
}
