namespace JalleDex.Host;

using System.Drawing.Drawing2D;

/// <summary>The book's scrollbar: nothing on the page but the page, and an edge.</summary>
/// <remarks>
/// No arrows, no track: a gilt hairline down the middle, and one thumb -- a
/// capsule filled in Muted and outlined in Gilt. Drawn rather than created as a
/// native scrollbar: the sheet is three panels, and the Legend is a textbox, and
/// this one bar serves either through <see cref="IScrolls"/>.
/// </remarks>
internal sealed class BookScrollBar : Control
{
    private IScrolls? _source;
    /// <summary>
    /// The last snapshot painted; Look repaints only when a fresh one differs from it.
    /// </summary>
    private (int Position, int Most, int Shown) _drawn;
    private bool _hot;
    private int? _grip;

    // position and extent are only known by the things they scroll.
    private readonly System.Windows.Forms.Timer _look = new() { Interval = 120 };

    internal BookScrollBar()
    {
        BackColor = BookTheme.Paper;
        DoubleBuffered = true;
        // It never takes the focus from the page it scrolls, and repaints whole
        // as it is resized.
        SetStyle(ControlStyles.Selectable, false);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        // The scrollbar stays out of the tab order: every panel of the book has
        // its own, and the shortcut for them is the wheel.
        TabStop = false;
        Cursor = Cursors.Hand;

        _look.Tick += (_, _) => Look();
        _look.Start();
    }

    /// <summary>
    /// How far a page scrolls: its content plus its own padding less its room.
    /// </summary>
    internal static int ScrollRange(System.Windows.Forms.ScrollableControl page) =>
        Math.Max(0, page.DisplayRectangle.Height + page.Padding.Vertical - page.ClientSize.Height);

    internal IScrolls? Source
    {
        get => _source;
        set { _source = value; Look(); }
    }

    internal RectangleF Thumb => ThumbOf(_drawn);

    /// <summary>Asks where the scrolled thing is, a tick sooner than it looks.</summary>
    internal void Follow() => Look();

    protected override void OnPaintBackground(PaintEventArgs e) => BookPaper.Paint(this, e.Graphics);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        float cx = Width / 2f;
        using (var line = new Pen(Color.FromArgb(70, BookTheme.Gilt), Math.Max(1, Width / 10f)))
            g.DrawLine(line, cx, Width / 2f, cx, Height - Width / 2f);

        var thumb = Thumb;
        if (thumb.Height <= 0) return; // nothing to show, nothing to grab

        using var body = Capsule(thumb);
        // A dragged thumb reads strongest, a hovered one next.
        using var thumbBrush = new SolidBrush(Color.FromArgb(_grip.HasValue ? 205 : _hot ? 170 : 125, BookTheme.Muted));
        using var stroke = new Pen(Color.FromArgb(_hot || _grip.HasValue ? 190 : 120, BookTheme.Gilt), Math.Max(1, Width / 12f));
        g.FillPath(thumbBrush, body);
        g.DrawPath(stroke, body);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hot = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || _source is null || _drawn.Most <= 0) return;

        // A press off the thumb pages by Shown − 1, keeping one unit of the old view in sight: a
        // 30-line textbox moves 29 lines.
        var thumb = Thumb;
        if (e.Y >= thumb.Top && e.Y <= thumb.Bottom)
        {
            // How far down the thumb the press landed, so dragging keeps that point under the
            // pointer.
            _grip = (int)(e.Y - thumb.Top);
            Capture = true;
        }
        else
        {
            // The track hurries it, by one screenful a press.
            _source.ScrollTo(Math.Clamp(_source.Position + (e.Y < thumb.Top ? -1 : 1) * Math.Max(1, _source.Shown - 1), 0, _source.Most));
        }
        Look();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_grip is not int grip || _source is not { } source) return;

        // Where the thumb's top is meant to be: the pointer, less where on the
        // thumb it was gripped.
        var thumb = Thumb;
        // The thumb's travel is the track less its length, the inverse of ThumbOf; a thumb longer
        // than its track cannot be dragged.
        float travel = Height - Width - thumb.Height;
        if (travel <= 0) return;

        // Removes the half-width inset at the track's top before mapping back onto 0..Most.
        float t = Math.Clamp((e.Y - grip - Width / 2f) / travel, 0, 1);
        source.ScrollTo((int)Math.Round(t * _drawn.Most));
        Look();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _grip = null;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Wheel(e.Delta);
    }

    /// <summary>The wheel, for the hosts that relay it from across the window.</summary>
    internal void Wheel(int delta)
    {
        if (_source is null || _drawn.Most <= 0) return;

        // Three twentieths of the view a notch: the book turns, it does not skim.
        int lines = Math.Max(1, _source.Shown / 20) * 3;
        // Only the sign of the delta counts, so a small high-resolution delta moves as far as a
        // full notch: a 400-pixel page moves 60 pixels, a 10-line textbox 3 lines.
        _source.ScrollTo(Math.Clamp(_source.Position - Math.Sign(delta) * lines, 0, _source.Most));
        Look();
    }

    protected override void Dispose(bool disposing)
    {
        // The polling timer goes with the bar, so it stops ticking once the bar is disposed.
        if (disposing) _look.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Snapshots the source with Most at least 0 and Shown at least 1; no source reads as nothing
    /// to scroll and hides the bar.
    /// </summary>
    private void Look()
    {
        (int Position, int Most, int Shown) at = _source is { } s
            ? (s.Position, Math.Max(0, s.Most), Math.Max(1, s.Shown))
            : (0, 0, 1);

        // Nothing to scroll means nothing to grab: the bar steps away rather than
        // showing on every page that has nothing beyond it.
        bool shown = at.Most > 0;
        if (Visible != shown) Visible = shown;

        if (at.Position == _drawn.Position && at.Most == _drawn.Most && at.Shown == _drawn.Shown) return;

        _drawn = at;
        Invalidate();
    }

    private RectangleF ThumbOf((int Position, int Most, int Shown) at)
    {
        if (at.Most <= 0) return RectangleF.Empty;

        // The track runs half the bar's width in from either end; the thumb is
        // never shorter than two and a half widths.
        int track = Height - Width;
        // A 500-high, 12-wide bar has a 488 track; Shown 400 and Most 1200 give a 122 thumb, never
        // under 30, and Position 600 puts its top at 6 + 366 × 0.5 = 189.
        float length = Math.Max(Width * 2.5f, (float)(track * at.Shown) / (at.Shown + at.Most));
        float top = Width / 2f + (track - length) * Math.Clamp((float)at.Position / at.Most, 0f, 1f);
        float breadth = Width * 0.62f;
        return new RectangleF((Width - breadth) / 2f, top, breadth, length);
    }

    /// <summary>A pill standing on its end: straight sides, round heads, no
    /// trigonometry -- two arcs and two edges cost less than joining sixteen
    /// points drawn at every scroll tick.</summary>
    private static GraphicsPath Capsule(RectangleF r)
    {
        var path = new GraphicsPath();
        float arc = Math.Min(r.Width, r.Height);
        // The upper arc sweeps 180° to 360° and the lower 0° to 180°; CloseFigure joins them with
        // the straight sides.
        path.AddArc(r.Left, r.Top, arc, arc, 180, 180);
        path.AddArc(r.Left, r.Bottom - arc, arc, arc, 0, 180);
        path.CloseFigure();
        return path;
    }

    internal sealed class PageScroll(System.Windows.Forms.ScrollableControl page) : IScrolls
    {
        /// <summary>
        /// AutoScrollPosition reads negative once scrolled down, hence the sign flip; setting it
        /// takes the positive distance.
        /// </summary>
        public int Position => -page.AutoScrollPosition.Y;
        /// <summary>
        /// Reports nothing to scroll while WinForms hides its own vertical bar, which hides this
        /// one too.
        /// </summary>
        public int Most => page.VerticalScroll.Visible ? ScrollRange(page) : 0;
        public int Shown => page.ClientSize.Height;
        public void ScrollTo(int position) => page.AutoScrollPosition = new Point(0, Math.Max(0, position));
    }

    internal sealed class TextScroll(TextBox box) : IScrolls
    {
        private const int EmGetFirstVisibleLine = 0x00CE, EmLineScroll = 0x00B6, EmGetLineCount = 0x00BA;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

        /// <summary>
        /// Counted in lines, not pixels; before the handle exists position and line count read 0,
        /// so Most is 0 and the bar stays hidden.
        /// </summary>
        public int Position => box.IsHandleCreated ? (int)SendMessage(box.Handle, EmGetFirstVisibleLine, 0, 0) : 0;
        public int Most => Math.Max(0, Lines - Shown);
        /// <summary>
        /// Whole lines that fit: a 300-pixel box in a 15-pixel font shows 20.
        /// </summary>
        public int Shown => Math.Max(1, box.ClientSize.Height / Math.Max(1, box.Font.Height));
        public void ScrollTo(int position)
        {
            // EM_LINESCROLL scrolls relatively, so the target becomes a line count from where the
            // box is now.
            if (box.IsHandleCreated) SendMessage(box.Handle, EmLineScroll, 0, position - Position);
        }
        private int Lines => box.IsHandleCreated ? (int)SendMessage(box.Handle, EmGetLineCount, 0, 0) : 0;
    }

    internal interface IScrolls
    {
        int Position { get; }
        int Most { get; }
        int Shown { get; }
        void ScrollTo(int position);
    }
}
