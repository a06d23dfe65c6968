/*
 * Draws and drives a borderless book window: loading and tinting pictures, painting the background
 * art and chrome buttons, reacting to mouse and keys, letting the window be resized from its
 * edges, and building and switching the pages shown in the content panel. A size change either
 * rebuilds at once through Resettle, when the window state changed, or restarts the _resettle
 * timer. Resettle disposes every content control and runs BuildInterior, which lays out _content,
 * builds all pages into _pages and shows the current one through ShowTab. ShowTab and the mouse
 * handlers share _motion, _tab, _prologueChapter, _scale and the button rectangles, so the motion
 * state decides whether a request runs now or is queued.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using JalleDex.Orchestration;
using System.Text.Json;
using System.Linq;
using Font = System.Drawing.Font;

namespace JalleDex.Host;

// The book window: tabs and inked marks on the book, presses and drags on the chrome,
// maximise by a double-click on the chrome, and a borderless window resized from its edge.
internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// For a Bitmap, raises every pixel whose alpha is 240 or more to fully opaque, changing the
    /// bitmap in place and returning the same object. Any other Image, or null, is returned
    /// untouched. For example, alpha 245 becomes 255, while alpha 239 is kept.
    /// </summary>
    private static Image? Solid(Image? picture)
    {
        if (picture is not Bitmap bitmap) return picture;
        var bits = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadWrite,
            PixelFormat.Format32bppArgb);
        try
        {
            int[] row = new int[bitmap.Width];
            for (int y = 0; y < bitmap.Height; y++)
            {
                // Rows are reached by Stride, which can be wider than Width * 4 bytes, and each
                // copy moves Width ints, which is one row of 32-bit pixels.
                nint start = bits.Scan0 + y * bits.Stride;
                System.Runtime.InteropServices.Marshal.Copy(start, row, 0, row.Length);
                for (int x = 0; x < row.Length; x++)
                    if ((uint)row[x] >> 24 >= 240) row[x] |= unchecked((int)0xFF000000);
                System.Runtime.InteropServices.Marshal.Copy(row, 0, start, row.Length);
            }
        }
        finally { bitmap.UnlockBits(bits); }
        return picture;
    }

    /// <summary>
    /// Returns null for a missing file or for the listed IO, access, format and memory exceptions;
    /// any other exception propagates. The bytes are read into memory and the decoded image is
    /// copied into a new Bitmap, because GDI+ needs its source stream for the image's whole life
    /// and this stream is disposed on return.
    /// </summary>
    private static Image? LoadPicture(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var original = Image.FromStream(stream);
            return new Bitmap(original);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                               or ArgumentException or OutOfMemoryException) { return null; }
    }

    private static Image? LoadLogo()
    {
        // The loaded picture is only a source and is disposed here; the caller owns the returned
        // bitmap.
        using var logo = LoadPicture(Path.Combine(AppContext.BaseDirectory, "assets", "cyrera-softworks.png"));
        if (logo is null) return null;
        var inked = new Bitmap(logo.Width, logo.Height);
        using var graphics = Graphics.FromImage(inked);
        using var fades = new ImageAttributes();
        // The matrix sets red, green and blue to zero and alpha to 0.8 of the source alpha, so a
        // pixel with alpha 200 comes out black at alpha 160.
        fades.SetColorMatrix(new ColorMatrix(new[]
        {
            // Ink over the transparency of the picture, so the marks fade by their own alpha.
            new float[] { 0, 0, 0, 0, 0 },
            new float[] { 0, 0, 0, 0, 0 },
            new float[] { 0, 0, 0, 0, 0 },
            new float[] { 0, 0, 0, 0.8f, 0 },
            new float[] { 0, 0, 0, 0, 1 }
        }));
        graphics.DrawImage(logo, new Rectangle(0, 0, logo.Width, logo.Height),
            0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, fades);
        return inked;
    }

    /// <summary>
    /// Scales a length by the current _scale and never returns less than one pixel; at scale 1.5,
    /// Px(60f) is 90, and at scale 1, Px(0.5f) is 1.
    /// </summary>
    private float Px(float atSixSixty) => Math.Max(1f, atSixSixty * _scale);

    /// <summary>
    /// Sets anti-aliasing and ClearType before PaintManuscript, so everything it draws gets these
    /// settings.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        PaintManuscript(graphics);
    }

    private void PaintArt(Graphics graphics)
    {
        // With _shogunsBook set, prefers _shogunsIllustration and falls back to _art; otherwise
        // uses _art. With neither picture, nothing is painted.
        Image? picture = _shogunsBook ? _shogunsIllustration ?? _art : _art;
        if (picture is null) return;
        using (EdgeToEdge.WholePixels(graphics))
        {
            EdgeToEdge.Cover(graphics, picture, Width, Height, true);
            // The darkening runs left to right at angle 0, from alpha 238 at the left edge to
            // clear at 72% of the width.
            float right = Width * 0.72f;
            using (LinearGradientBrush fade = Fade(new RectangleF(0, 0, right, Height),
                Color.FromArgb(238, 8, 8, 10), Color.FromArgb(0, 8, 8, 10), 0))
                graphics.FillRectangle(fade, 0, 0, right, Height);
            // A second band, Px(120) tall, darkens the top from alpha 200 to clear, downwards at
            // angle 90.
            float band = Px(120f);
            using (LinearGradientBrush cap = Fade(new RectangleF(0, 0, Width, band),
                Color.FromArgb(200, 8, 8, 10), Color.FromArgb(0, 8, 8, 10), 90))
                graphics.FillRectangle(cap, 0, 0, Width, band);
        }
    }

    // A screen brush from one transparency to another, stretched a pixel beyond what it
    // covers so its last colour cannot leak into the pixel it ends at.
    private static LinearGradientBrush Fade(RectangleF area, Color from, Color to, float angle)
    {
        RectangleF bounds = RectangleF.Inflate(area, 1, 1);
        // TileFlipXY mirrors the gradient past its bounds instead of restarting it, so an edge
        // pixel outside the inflated rectangle does not jump back to the first colour.
        return new LinearGradientBrush(bounds, from, to, angle) { WrapMode = WrapMode.TileFlipXY };
    }

    /// <summary>
    /// Hover is read from the live mouse position at paint time, so a glyph changes only when its
    /// area is repainted; OnMouseMove repaints the chrome band for this.
    /// </summary>
    private void PaintGlyph(Graphics graphics, RectangleF box, Glyph glyph)
    {
        // Every glyph but Close is gentle: its hover wash is faint (alpha 40) and light, while
        // Close gets a stronger, darker red wash at alpha 90.
        bool gentle = glyph != Glyph.Close;
        bool hot = box.Contains(PointToClient(MousePosition));
        using Pen pen = new(hot ? Color.FromArgb(242, 224, 188) : Color.FromArgb(164, 146, 116), BookUnit * 1.4f);
        if (hot)
        {
            using SolidBrush wash = new(Color.FromArgb(gentle ? 40 : 90, gentle ? 255 : 190, 90, 80));
            graphics.FillRectangle(wash, box);
        }
        // The icon keeps 30% of the box width clear on each side, so in a 30-pixel box a line runs
        // from 9 to 21.
        float inset = box.Width * 0.3f;
        switch (glyph)
        {
            case Glyph.Minimise:
                graphics.DrawLine(pen, box.Left + inset, box.Bottom - inset, box.Right - inset, box.Bottom - inset);
                return;
            case Glyph.Maximise:
                // When maximised, a restore mark is drawn: a front square shifted down and left by
                // 12% of the width, plus two lines forming the corner of a square behind it,
                // shifted up and right.
                if (WindowState == FormWindowState.Maximized)
                {
                    float offset = box.Width * 0.12f;
                    graphics.DrawRectangle(pen, box.Left + inset - offset, box.Top + inset + offset,
                        box.Width - 2 * inset, box.Height - 2 * inset);
                    graphics.DrawLine(pen, box.Left + inset + offset, box.Top + inset - offset,
                        box.Right - inset + offset, box.Top + inset - offset);
                    graphics.DrawLine(pen, box.Right - inset + offset, box.Top + inset - offset,
                        box.Right - inset + offset, box.Bottom - inset - offset);
                    return;
                }
                graphics.DrawRectangle(pen, box.Left + inset, box.Top + inset, box.Width - 2 * inset, box.Height - 2 * inset);
                return;
            case Glyph.Sound:
            case Glyph.Muted:
                // Every speaker point is a fraction of the box width, used for both axes, so the
                // shape keeps its proportions only in a square box.
                float size = box.Width;
                using (GraphicsPath speaker = new())
                {
                    speaker.AddPolygon(new[]
                    {
                        new PointF(box.Left + size * 0.22f, box.Top + size * 0.41f),
                        new PointF(box.Left + size * 0.34f, box.Top + size * 0.41f),
                        new PointF(box.Left + size * 0.5f, box.Top + size * 0.27f),
                        new PointF(box.Left + size * 0.5f, box.Top + size * 0.73f),
                        new PointF(box.Left + size * 0.34f, box.Top + size * 0.59f),
                        new PointF(box.Left + size * 0.22f, box.Top + size * 0.59f)
                    });
                    graphics.DrawPath(pen, speaker);
                }
                if (glyph == Glyph.Sound)
                {
                    // Both sound waves span -50° to +50° around a centre near x 0.52–0.56 and y
                    // 0.5 of the box, the smaller arc inside the larger.
                    graphics.DrawArc(pen, box.Left + size * 0.42f, box.Top + size * 0.4f, size * 0.2f, size * 0.2f, -50f, 100f);
                    graphics.DrawArc(pen, box.Left + size * 0.36f, box.Top + size * 0.3f, size * 0.4f, size * 0.4f, -50f, 100f);
                    return;
                }
                // Muted replaces the waves with a cross from x 0.6 to 0.78 and y 0.41 to 0.59.
                graphics.DrawLine(pen, box.Left + size * 0.6f, box.Top + size * 0.41f, box.Left + size * 0.78f, box.Top + size * 0.59f);
                graphics.DrawLine(pen, box.Left + size * 0.6f, box.Top + size * 0.59f, box.Left + size * 0.78f, box.Top + size * 0.41f);
                return;
            // Close, and any glyph not matched above, is drawn as a diagonal cross over the inset
            // square.
            default:
                graphics.DrawLine(pen, box.Left + inset, box.Top + inset, box.Right - inset, box.Bottom - inset);
                graphics.DrawLine(pen, box.Right - inset, box.Top + inset, box.Left + inset, box.Bottom - inset);
                return;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Depends on the Motion enum order: the cover counts as shown for every value from Closed
        // up to, but not including, Opening.
        bool coverShown = _motion is >= Motion.Closed and < Motion.Opening;
        bool tabHot = !coverShown && _centreFoldTab.Contains(e.Location);
        // The tooltip and repaints change only when the hover state flips; the tip is set on both
        // the form and _animation, because _animation can lie over the form.
        if (tabHot != _centreFoldHot)
        {
            _centreFoldHot = tabHot;
            _centreFoldHint.SetToolTip(this, tabHot ? ScreenText.L("Centre fold (Ctrl+0)") : null);
            _centreFoldHint.SetToolTip(_animation, tabHot ? ScreenText.L("Centre fold (Ctrl+0)") : null);
            Invalidate(); _animation.Invalidate();
        }
        // The first tab whose bounds contain the point wins; -1 means no tab.
        int hot = -1;
        for (int i = 0; i < _tabBounds.Length; i++)
            if (_tabBounds[i].Contains(e.Location)) { hot = i; break; }
        // A change of hovered tab repaints and returns before the cursor and chrome updates below,
        // so those wait for the next mouse move.
        if (hot != _hotTab)
        {
            _hotTab = hot;
            Invalidate();
            return;
        }
        bool pressable = tabHot || hot >= 0 ||
                         (!coverShown && (OnTheLogo(e.Location) || _booksLink.Contains(e.Location))) ||
                         _previousPage.Contains(e.Location) || _nextPage.Contains(e.Location) ||
                         _sound.Contains(e.Location) || _motion is Motion.Opening or Motion.Closing ||
                         (coverShown && OverShelfBook(e.Location));
        // Reads as pressable, or else the fold is closed and a chronicle picture lies under the
        // pointer; either case shows the hand cursor.
        Cursor = pressable || !_centreFoldOpen && ChroniclePictureAt(e.Location) is not null
            ? Cursors.Hand : Cursors.Default;
        // Hovering in the top Px(60) band repaints the chrome so the glyph highlights follow the
        // pointer.
        if (e.Y < Px(60f)) InvalidateChrome();
    }

    /// <summary>
    /// Repaints from 4 pixels left of the sound button across to past the right edge, Px(60) tall;
    /// _animation is repainted as well when visible, since it may cover the chrome.
    /// </summary>
    private void InvalidateChrome()
    {
        Rectangle chrome = new((int)_sound.Left - 4, 0, Width, (int)Px(60f));
        Invalidate(chrome);
        if (_animation.Visible) _animation.Invalidate(chrome);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // A double-click on a tab or the chrome's buttons is two presses, not a double press of the
        // window: it toggles nothing.
        if (e.Button != MouseButtons.Left || e.Y >= 58f * BookUnit)
            return;
        if (_close.Contains(e.Location) || _minimise.Contains(e.Location) || _sound.Contains(e.Location)
            || _maximise.Contains(e.Location) || _tabBounds.Any(b => b.Contains(e.Location))
            || OnTheLogo(e.Location) || _booksLink.Contains(e.Location))
            return;
        ToggleMaximised();
    }

    /// <summary>
    /// The checks run in order: sound, close, maximise, minimise, book clicks, tabs, and finally
    /// dragging, so the first match takes the press.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        if (_sound.Contains(e.Location))
        {
            ToggleMusic();
            return;
        }
        if (_close.Contains(e.Location))
        {
            // Close only hides the window; outside preview it first calls _host.BeginWatching, as
            // a minimise does in OnSizeChanged.
            if (!_preview) _host.BeginWatching();
            Hide();
            return;
        }
        if (_maximise.Contains(e.Location)) { ToggleMaximised(); return; }
        if (_minimise.Contains(e.Location)) { WindowState = FormWindowState.Minimized; return; }
        // BookClick returning true means the book used the press, so neither the tabs nor a window
        // drag see it.
        if (BookClick(e.Location)) return;
        for (int i = 0; i < _tabBounds.Length; i++)
            if (_tabBounds[i].Contains(e.Location)) { ShowTab(i); return; }
        // This is the same 58-BookUnit band that OnMouseDoubleClick treats as chrome.
        if (e.Y < 58f * BookUnit)
        {
            // The chrome is the real window's title bar: drag it to move.
            NativeWindows.DragWindow(Handle);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While a gesture draws, Enter, Escape and Space skip it.
        bool skip = _animation.Visible && e.KeyCode is Keys.Enter or Keys.Escape or Keys.Space;
        if (skip)
        {
            FinishMotion(true, true);
            // Marking the key handled and returning early keeps it from the base handler and from
            // the Escape-to-hide below.
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Hide();
    }

    /// <summary>
    /// Places _content inside ReadingLeaf with margins in BookUnit, wider for _shogunsBook, and at
    /// least 200 by 100 pixels. With unit 1 and an 800-wide leaf, the normal book gets left +35 and
    /// width 722.
    /// </summary>
    private void LayoutPanel()
    {
        RectangleF leaf = ReadingLeaf;
        float unit = BookUnit;
        _content.SetBounds((int)(leaf.Left + (_shogunsBook ? 55 : 35) * unit),
            (int)(leaf.Top + (_shogunsBook ? 129 : 141) * unit),
            Math.Max(200, (int)(leaf.Width - (_shogunsBook ? 98 : 78) * unit)),
            Math.Max(100, (int)(leaf.Height - 201f * unit)));
        LayoutBattleSettingsRight();
    }

    /// <summary>
    /// Content width less a Px(48) margin and the system scroll bar width, never under Px(220);
    /// with width 600, scale 1 and a 17-pixel bar, it is 535.
    /// </summary>
    private int ContentWidth =>
        Math.Max((int)Px(220f), _content.Width - (int)Px(48f) - SystemInformation.VerticalScrollBarWidth);

    /// <summary>
    /// LayoutPanel must run first so _content has its final size before _wrap is taken from
    /// ContentWidth and the pages are built to that width.
    /// </summary>
    private void BuildInterior()
    {
        LayoutPanel();
        _wrap = ContentWidth;
        BuildPages();
        BuildFooter();
        ShowTab(Leaf, false);
    }

    /// <summary>
    /// Does nothing while minimised. The motion and fold state is read before FinishMotion ends the
    /// current motion, so the matching view (cover, opening, centre fold or plain reveal) can be
    /// restored after the rebuild.
    /// </summary>
    private void Resettle(bool reveal = true)
    {
        if (WindowState == FormWindowState.Minimized) return;
        CloseChroniclePicture();
        bool opening = _motion == Motion.Opening;
        bool foldStaged = _centreFoldOpen;
        // Parses as (>= Closed and < Opening) or Closing.
        bool standsApart = _motion is >= Motion.Closed and < Motion.Opening or Motion.Closing;
        FinishMotion(false, false);
        _scale = ScaleNow();
        SuspendLayout();
        ClearBattleSettingsRight();
        // Controls are copied out and removed before they are disposed, so disposal never alters
        // the collection being enumerated.
        Control[] stale = _content.Controls.Cast<Control>().ToArray();
        _content.Controls.Clear();
        _pages.Clear();
        foreach (Control disposable in stale) disposable.Dispose();
        // True only when _animation is visible, covers the whole client area and was last painted
        // at the current client size.
        _rebuiltBeneathTheBook = _animation.Visible && _animation.Bounds == ClientRectangle &&
                                 _animation.PaintedAt == ClientSize;
        BuildInterior();
        ResumeLayout(true);
        if (standsApart) ShowCover();
        else if (opening) OpenBook();
        else if (foldStaged) ShowCentreFold(false);
        else if (Visible && reveal) FinishMotion(false, true);
        Invalidate();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        CloseChroniclePicture();
        // Minimising, outside preview, calls _host.BeginWatching just as the close button does.
        if (WindowState == FormWindowState.Minimized && !_preview) _host.BeginWatching();
        // Only a final size is worth a rebuild; a change of window state rebuilds at once.
        _resettle?.Stop();
        // Minimising never counts as a state change, so it neither rebuilds nor moves
        // _settledState back into a rebuild later.
        bool stateChanged = WindowState != _settledState && WindowState != FormWindowState.Minimized;
        _settledState = WindowState;
        // An immediate rebuild also needs the timer to exist and the window to have a handle and
        // be shown; otherwise the timer path is taken.
        if (stateChanged && _resettle is not null && IsHandleCreated && Visible)
        {
            CoverForTheRebuild();
            Resettle();
            return;
        }
        _resettle?.Start();
    }

    /// <summary>
    /// Acts only when no motion is running or the book is closed: shows _animation on top and
    /// paints it at once with Refresh, so it is on screen before the controls beneath are torn
    /// down.
    /// </summary>
    private void CoverForTheRebuild()
    {
        if (_motion != default && _motion != Motion.Closed) return;
        if (!_animation.Visible)
        {
            _animation.Visible = true;
            _animation.BringToFront();
        }
        _animation.Refresh();
    }

    private void RememberPlace()
    {
        if (_preview) return;
        bool maximised = WindowState == FormWindowState.Maximized;
        // When maximised, RestoreBounds holds the normal-size place, so that is what is saved.
        Rectangle place = maximised ? RestoreBounds : Bounds;
        // A place smaller than Smallest is never saved, and an unchanged place skips Save.
        if (place.Width < Smallest.Width || place.Height < Smallest.Height) return;
        if (_settings.WindowLeft == place.Left && _settings.WindowTop == place.Top &&
            _settings.WindowWidth == place.Width && _settings.WindowHeight == place.Height &&
            _settings.WindowMaximised == maximised) return;
        _settings.WindowLeft = place.Left;
        _settings.WindowTop = place.Top;
        _settings.WindowWidth = place.Width;
        _settings.WindowHeight = place.Height;
        _settings.WindowMaximised = maximised;
        _settings.Save();
    }

    /// <summary>
    /// Flips the setting; saving and logging happen only outside preview. Turning off always stops
    /// the music, while turning on plays it only outside preview, with the book closed and the
    /// window shown.
    /// </summary>
    private void ToggleMusic()
    {
        bool opening = !_settings.OpeningMusic;
        _settings.OpeningMusic = opening;
        if (!_preview) { _settings.Save(); HostLog.Message($"Setting changed — Music when JalleDex opens: {(opening ? ScreenText.A("on") : ScreenText.A("off"))}"); }
        if (!opening) _music.Stop();
        else if (!_preview && _motion == Motion.Closed && Visible)
        {
            _musicPlayed = true;
            _music.Play();
        }
        // The mark follows the setting on-screen too, not only the next launch.
        _musicRow?.Reflect(opening);
        InvalidateChrome();
    }

    private void ToggleMaximised()
    {
        WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal : FormWindowState.Maximized;
        Invalidate();
    }

    // Resizing a borderless window from its edges.
    protected override void WndProc(ref Message m)
    {
        // The base handler runs first; its result is replaced only when it reports HTCLIENT and
        // the window is not maximised, so real non-client areas keep their own answers.
        base.WndProc(ref m);
        if (m.Msg != WmNcHitTest || WindowState == FormWindowState.Maximized) return;
        if ((int)m.Result != 1 /* HTCLIENT */) return;
        Point cursor = PointToClient(Control.MousePosition);
        // Within Px(7) of an edge, corners win over sides: at (3, 3) with a 7-pixel edge the
        // result is top-left.
        int edge = (int)Px(7f);
        bool left = cursor.X <= edge, right = cursor.X >= ClientSize.Width - edge;
        bool top = cursor.Y <= edge, bottom = cursor.Y >= ClientSize.Height - edge;
        int hit = left ? top ? HtTopLeft : bottom ? HtBottomLeft : HtLeft
            : right ? top ? HtTopRight : bottom ? HtBottomRight : HtRight
            : top ? HtTop : bottom ? 15 /* HTBOTTOM */ : 1 /* HTCLIENT */;
        if (hit != 1 /* HTCLIENT */) m.Result = (nint)hit;
    }

    private void ShowTab(int index, bool animate = true, bool leavePrologue = false)
    {
        // While the prologue is showing, tabs address its chapters.
        bool prologueShowing = _prologue && !leavePrologue;
        // The prologue has four chapters, so there the index clamps to 0–3; an index of 7 becomes
        // 3.
        index = Math.Clamp(index, 0, (prologueShowing ? 4 : Tabs.Length) - 1);
        // While a motion runs, an animated request is queued in _queuedTab and any queued centre
        // fold is dropped.
        if (animate && _motion != default) { _queuedCentreFold = false; _queuedTab = index; return; }
        // A non-animated request during a page turn ends the turn first.
        if (!animate && _motion == Motion.Turning) FinishMotion(false, true);
        bool fromFold = _centreFoldOpen;
        int fromPage = Leaf;
        bool turning = animate && Visible &&
                       (fromFold || index != fromPage || leavePrologue) && _content.Visible &&
                       (_renderingFrames || BookTheme.AnimationsEnabled);
        // The turn goes forward when leaving the prologue or moving past the current page; from
        // the centre fold, tabs 3 and above go forward and 0–2 go back.
        if (turning) BeginPageTurn(leavePrologue || index > (fromFold ? 2.5 : fromPage));
        if (leavePrologue)
        {
            _prologue = false;
            _prologueChapter = 0;
            if (_footer is not null) _footer.Visible = true;
            ShowRebuild();
        }
        _centreFoldOpen = false;
        // In the prologue the index picks a chapter and _tab is reset to 0.
        if (prologueShowing)
        {
            _prologueChapter = index;
            _tab = 0;
        }
        else _tab = index;
        // Focus inside the content is cleared before the pages are hidden and restored to
        // KeyboardHome afterwards, so it does not stay on a hidden control.
        bool keyboardHere = !_animation.Visible && (_content.ContainsFocus || _battleSettingsRight.ContainsFocus);
        if (keyboardHere) ActiveControl = null;
        _content.SuspendLayout();
        foreach (Control page in _pages.Values) page.Visible = false;
        if (_pages.TryGetValue(ShownPage, out Control? current))
        {
            current.Visible = true;
            _content.ScrollControlIntoView(current);
            _content.AutoScrollPosition = Point.Empty;
            // The custom scroll bar follows the battle settings spread, the log text, or a page
            // with AutoScroll; otherwise it has no source.
            _scrollBar.Source = BattleSettingsSpreadVisible ? _battleSettingsScroll
                : ShownPage == "LOG" ? new BookScrollBar.TextScroll(_log)
                : current as ScrollableControl is { AutoScroll: true } scrolling
                    ? new BookScrollBar.PageScroll(scrolling) : null;
        }
        _content.ResumeLayout(true);
        UpdateBattleSettingsRightVisibility();
        // Leaving the fold without a turn and with no motion hides the animation layer.
        if (fromFold && !turning && _motion == default) _animation.Visible = false;
        if (keyboardHere)
        {
            Control? destination = KeyboardHome();
            if (destination is not null && destination.CanFocus) destination.Focus();
        }
        Refresh(true);
        if (turning) RunPageTurn();
        Invalidate();
    }

    /// <summary>
    /// Returns null when the shown page is missing or hidden; the log page sends focus to its _log
    /// control instead of the page.
    /// </summary>
    private Control? KeyboardHome()
    {
        if (!_pages.TryGetValue(ShownPage, out Control? page) || !page.Visible) return null;
        return ShownPage == "LOG" ? _log : page;
    }

    private void BuildPages()
    {
        _royalWeaponsViews.Clear();
        _pageHost = new()
        {
            Dock = DockStyle.Fill,
            BackColor = PanelFace
        };
        _scrollBar = new();
        _pageHost.Controls.Add(_scrollBar);
        // Every resize of the host relays the pages and the scroll bar.
        _pageHost.Resize += (_, _) => LayoutPages();
        _pages["HOME"] = BuildHome();
        _pages["BATTLES"] = BuildChronicle();
        _pages["BATTLE SETTINGS"] = BuildBattleSettings();
        _pages["OPTIONS"] = BuildOptions();
        _pages["LOG"] = BuildLog();
        _pages["ABOUT"] = BuildAbout();
        Panel[] prologuePages = BuildPrologue();
        Panel[] kingsPages = BuildKingsPrologue();
        // Both prologue builders must return at least four chapter pages, one for each chapter
        // key.
        for (int chapter = 0; chapter < 4; chapter++)
        {
            _pages[PrologueChapterPage(true, chapter)] = prologuePages[chapter];
            _pages[PrologueChapterPage(false, chapter)] = kingsPages[chapter];
        }
        // Every page starts hidden and undocked in _pageHost; LayoutPages sizes them and ShowTab
        // shows one.
        foreach (Control page in _pages.Values)
        {
            page.Visible = false;
            page.Dock = DockStyle.None;
            _pageHost.Controls.Add(page);
        }
        // Brought to front so the custom scroll bar draws over the pages.
        _scrollBar.BringToFront();
        _content.Controls.Add(_pageHost);
        LayoutPages();
    }

    /// <summary>
    /// Each page is wider than the host by the scroll bar width plus 2, so its own vertical scroll
    /// bar falls past the host's right edge. At scale 1 a 500×400 host gets a 9-wide bar at x 485,
    /// y 6, 388 tall.
    /// </summary>
    private void LayoutPages()
    {
        Size panel = _pageHost.ClientSize;
        foreach (Control page in _pages.Values)
            page.SetBounds(0, 0, panel.Width + SystemInformation.VerticalScrollBarWidth + 2, panel.Height);
        int scrollWidth = Math.Max(6, (int)Px(9));
        int scrollInset = (int)Px(6);
        _scrollBar.SetBounds(panel.Width - scrollWidth - scrollInset, scrollInset,
            scrollWidth, Math.Max(1, panel.Height - 2 * scrollInset));
        LayoutBattleSettingsRight();
    }

    /// <summary>
    /// A docked, padded page that scrolls itself; ShowTab uses its AutoScroll to pick it as a
    /// scroll bar source.
    /// </summary>
    private Panel Page() => new BookPanel
    {
        Dock = DockStyle.Fill, BackColor = PanelFace,
        Padding = new Padding((int)Px(24)),
        AutoScroll = true
    };

    /// <summary>
    /// A top-docked single column that stacks children downward and grows or shrinks to fit them.
    /// </summary>
    private FlowLayoutPanel Column() => new BookFlowLayoutPanel
    {
        Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown,
        WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        BackColor = PanelFace
    };

    private static TableLayoutPanel SideBySide(Control left, Control right, int gutter) =>
        SideBySide(new[] { (left, right) }, gutter);

    /// <summary>
    /// Lays out rows in three columns: left and right take 50% each around a fixed gutter, every
    /// row sizes to its content, and the margins of each pair are cleared.
    /// </summary>
    private static TableLayoutPanel SideBySide(IReadOnlyList<(Control Left, Control Right)> rows, int gutter)
    {
        BookTableLayoutPanel grid = new()
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 3, RowCount = rows.Count, BackColor = PanelFace, Margin = Padding.Empty
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, gutter));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (int i = 0; i < rows.Count; i++)
        {
            (Control left, Control right) = rows[i];
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.Margin = Padding.Empty;
            right.Margin = Padding.Empty;
            grid.Controls.Add(left, 0, i);
            grid.Controls.Add(right, 2, i);
        }
        return grid;
    }

    /// <summary>
    /// Like Column, but undocked and without a margin, for nesting inside other layouts.
    /// </summary>
    private FlowLayoutPanel Block() => new BookFlowLayoutPanel
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        BackColor = PanelFace, Margin = Padding.Empty
    };
}
