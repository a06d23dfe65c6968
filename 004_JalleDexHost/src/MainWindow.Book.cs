using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalleDex.Host;

/// <summary>The window's paint of the book and the motions between its states, joined from the painters of the shelf, the covers, the spread and the turning leaf.</summary>
internal sealed partial class MainWindow
{
    /// <summary>The whole window: the shelf, a cover swinging open or shut, or the open spread with a leaf turning over it.</summary>
    private void PaintManuscript(Graphics graphics)
    {
        switch (_motion)
        {
            case Motion.Closed or Motion.Shelving:
                if (PaintShelfOnTheGpu(graphics)) return;
                EdgeToEdge.Lay(graphics, BookSurface(), 0, 0);
                PaintBookShelf(graphics);
                using (var chrome = OpeningChrome()) graphics.DrawImageUnscaled(chrome, 0, 0);
                return;
            case Motion.Opening or Motion.Closing:
                PaintOpening(graphics);
                return;
            case Motion.Turning when PaintTurnOnTheGpu(graphics):
                return;
        }
        EdgeToEdge.Lay(graphics, _centreFoldOpen ? CentreFoldSurface() : BookSurface(true), 0, 0);
        PaintBookTabs(graphics);
        PaintBookChrome(graphics);
        if (!_centreFoldOpen)
        {
            PaintChapter(graphics);
            // The art leaf comes from the illumination kept for it, painted once per leaf.
            if (Illumination(Leaf) is { } art)
            {
                var state = graphics.Save();
                graphics.SetClip(Rectangle.Round(ArtLeaf));
                graphics.DrawImageUnscaled(art, 0, 0);
                graphics.Restore(state);
            }
        }
        if (_motion == Motion.Turning) PaintTurningLeaf(graphics);
    }

    /// <summary>The desk alone (<paramref name="book"/> false) or with the open book's boards and blank leaves on it, kept until the window's size changes.</summary>
    private Bitmap BookSurface(bool book = false)
    {
        var size = new Size(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        var kept = book ? _bookSurface : _deskSurface;
        if (kept is not null && kept.Size == size) return kept;
        kept?.Dispose();
        var surface = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(surface))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(BackColor);
            PaintArt(graphics);
            if (book)
            {
                graphics.DrawImage(ActiveBoards, BookBounds);
                using var paper = new SolidBrush(PanelFace);
                using (var reading = TurnOutline(false)) graphics.FillPath(paper, reading);
                using (var art = TurnOutline(true)) graphics.FillPath(paper, art);
                using var fold = new Pen(Color.FromArgb(70, BookTheme.Ink), BookUnit);
                graphics.DrawLine(fold, Spine, ReadingLeaf.Top, Spine, ReadingLeaf.Bottom);
            }
        }
        if (book) _bookSurface = surface;
        else _deskSurface = surface;
        return surface;
    }

    /// <summary>Both boards of a volume in its binding's leather: the picture stretched over them, or the plain leather when there is none.</summary>
    private static Bitmap BoardsOf(Image? binding)
    {
        var boards = new Bitmap(1400, 1000, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(boards);
        using (var leather = new SolidBrush(BookTheme.Default.Leather)) graphics.FillRectangle(leather, 0, 0, 1400, 1000);
        if (binding is not null) graphics.DrawImage(binding, new Rectangle(0, 0, 1400, 1000));
        using var spine = new LinearGradientBrush(new Rectangle(640, 0, 120, 1000), Color.FromArgb(120, 0, 0, 0), Color.Transparent, 0f) { WrapMode = WrapMode.TileFlipX };
        graphics.FillRectangle(spine, 640, 0, 120, 1000);
        return boards;
    }

    /// <summary>The cover in premultiplied pixels, the form the swinging cover is drawn from every frame.</summary>
    private static Bitmap CoverSquares(Bitmap cover) => (Bitmap)Premultiplied(cover)!;

    /// <summary>The window's controls alone, on a clear sheet the size of the window.</summary>
    private Bitmap OpeningChrome()
    {
        var chrome = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(chrome);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        PaintBookChrome(graphics);
        return chrome;
    }

    /// <summary>How far the cover has swung open, 0 shut to 1 open; a closing runs back from where it began.</summary>
    private float OpeningElapsed
    {
        get
        {
            if (_previewProgress is { } shown) return shown;
            float elapsed = _motionClock.ElapsedMilliseconds / 1900f;
            return _motion == Motion.Closing ? Math.Max(0, _closingFrom - elapsed) : Math.Min(1, elapsed);
        }
    }

    /// <summary>Where the opening has put the board and the cover's face at this instant.</summary>
    private OpeningShape Opening()
    {
        float open = Smooth(OpeningElapsed);
        double angle = open * Math.PI;
        float cosine = (float)Math.Cos(angle);
        float width = RightBoard.Width * cosine;
        float lift = (float)Math.Sin(angle) * 24 * BookUnit;
        var board = RightBoardPixels;
        float spine = Spine, top = board.Top, bottom = board.Bottom;
        PointF[] corners = cosine >= 0
            ? [new(spine, top), new(spine + width, top - lift), new(spine, bottom)]
            : [new(spine + width, top - lift), new(spine, top), new(spine + width, bottom + lift)];
        return new(board, corners, cosine >= 0, 0.35f * (1 - Math.Abs(cosine)), open, AsideAt(OpeningElapsed));
    }

    /// <summary>The cover swinging on its spine over the desk, the other volume leaving the shelf beside it.</summary>
    private void PaintOpening(Graphics graphics)
    {
        var frame = Opening();
        EdgeToEdge.Lay(graphics, BookSurface(), 0, 0);
        PaintSideBookLeaving(graphics);
        if (_openingRight is not null) graphics.DrawImage(_openingRight, frame.Board);
        var face = frame.Outside ? _coverSquares ?? _cover : _openingLeft;
        if (face is not null)
        {
            var corners = frame.Corners;
            graphics.DrawImage(face, corners);
            using var patina = new SolidBrush(Color.FromArgb((int)(frame.Patina * 255), 47, 29, 15));
            using var path = new GraphicsPath();
            path.AddPolygon([corners[0], corners[1], new PointF(corners[1].X + corners[2].X - corners[0].X, corners[1].Y + corners[2].Y - corners[0].Y), corners[2]]);
            graphics.FillPath(patina, path);
        }
        if (_openingBookmarks is not null && frame.Bookmarks > 0)
        {
            using var fade = new ImageAttributes();
            fade.SetColorMatrix(new ColorMatrix { Matrix33 = frame.Bookmarks });
            graphics.DrawImage(_openingBookmarks, new Rectangle(Point.Empty, _openingBookmarks.Size), 0, 0, _openingBookmarks.Width, _openingBookmarks.Height, GraphicsUnit.Pixel, fade);
        }
        using var chrome = OpeningChrome();
        graphics.DrawImageUnscaled(chrome, 0, 0);
    }

    /// <summary>
    /// Ends the motion under way. <paramref name="land"/> is a motion's own end, after which a tab or fold chosen meanwhile is
    /// shown; <paramref name="keepLanded"/> shows the book as the motion left it, unless it is being held shut.
    /// </summary>
    private void FinishMotion(bool land = true, bool keepLanded = true)
    {
        var motion = _motion;
        _motionTimer.Stop();
        _motion = Motion.Still;
        foreach (var capture in new[] { _arrivingArt, _departingArt, _arrivingPage, _departingPage }) capture?.Dispose();
        _arrivingArt = _departingArt = _arrivingPage = _departingPage = null;
        _gpu?.Forget();
        if (motion is Motion.Opening or Motion.Closing)
        {
            foreach (var capture in new[] { _openingLeft, _openingRight, _openingBookmarks }) capture?.Dispose();
            _openingLeft = _openingRight = _openingBookmarks = null;
        }
        if (motion == Motion.Closing) { ShowBookShelf(); return; }
        if (!keepLanded || _keepShut) return;
        _animation.Visible = _centreFoldOpen;
        UpdateBattleSettingsRightVisibility();
        Invalidate();
        _animation.Invalidate();
        if (!land) return;
        if (_queuedCentreFold) { _queuedCentreFold = false; ShowCentreFold(true); }
        else if (_queuedTab is { } tab) { _queuedTab = null; ShowTab(tab, true, false); }
    }

    /// <summary>The leaf a turn departs from.</summary>
    private int _turnFrom;

    /// <summary>Keeps the leaves as they stand before a turn: the page and the art that are leaving.</summary>
    private void BeginPageTurn(bool forward)
    {
        FinishMotion(false, false);
        _turnForward = forward;
        _turnFrom = Leaf;
        _departingPage = CaptureBoard(ReadingPixels, true, true);
        _departingArt = CaptureBoard(ArtLeaf, false, true);
    }

    /// <summary>Keeps the leaves that arrive and sets the leaf turning between the two.</summary>
    private void RunPageTurn()
    {
        _content.PerformLayout();
        _arrivingPage = CaptureBoard(ReadingPixels, true, true);
        _arrivingArt = CaptureBoard(ArtLeaf, false, true);
        _motion = Motion.Turning;
        _animation.Visible = true;
        _animation.BringToFront();
        _motionClock.Restart();
        _motionTimer.Start();
        _animation.Invalidate();
    }

    /// <summary>The art a turning leaf shows on its art side: the leaving art, or the arriving.</summary>
    private Bitmap? TurnArt(bool departing) => departing ? _departingArt : _arrivingArt;

    /// <summary>One leaf or board as it stands: the book's surface, the chapter or its illumination, and with <paramref name="live"/> the controls over it.</summary>
    private Bitmap CaptureBoard(RectangleF area, bool reading, bool live)
    {
        var pixels = Rectangle.Round(area);
        var capture = new Bitmap(Math.Max(1, pixels.Width), Math.Max(1, pixels.Height), PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(capture))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.TranslateTransform(-pixels.Left, -pixels.Top);
            graphics.DrawImageUnscaled(_centreFoldOpen ? CentreFoldSurface() : BookSurface(true), 0, 0);
            if (!_centreFoldOpen)
            {
                if (reading) PaintChapter(graphics);
                else PaintIllumination(graphics, Leaf);
            }
        }
        if (!live || _centreFoldOpen) return capture;
        foreach (Control shown in new Control[] { _content, _battleSettingsRight })
        {
            if (!shown.Visible || shown.Width <= 0 || shown.Height <= 0 || !shown.Bounds.IntersectsWith(pixels)) continue;
            using var controls = new Bitmap(shown.Width, shown.Height);
            shown.DrawToBitmap(controls, new Rectangle(Point.Empty, shown.Size));
            using var graphics = Graphics.FromImage(capture);
            graphics.DrawImageUnscaled(controls, shown.Left - pixels.Left, shown.Top - pixels.Top);
        }
        return capture;
    }

    /// <summary>A chapter's illumination for the art leaf, painted once and kept.</summary>
    private Bitmap? Illumination(int tab)
    {
        var kept = _prologue ? _prologueIlluminations : _illuminations;
        if (kept[tab] is { } painted && painted.Size == ClientSize) return painted;
        kept[tab]?.Dispose();
        var art = Rectangle.Round(ArtLeaf);
        var picture = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(picture))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.SetClip(art);
            graphics.DrawImageUnscaled(BookSurface(true), 0, 0);
            PaintIllumination(graphics, tab);
        }
        return kept[tab] = picture;
    }

    /// <summary>Drops every kept illumination, of the chapters and the prologue alike.</summary>
    private void ForgetIlluminations()
    {
        for (int tab = 0; tab < Tabs.Length; tab++) ForgetLeaf(tab);
    }

    private void ForgetLeaf(int tab)
    {
        _illuminations[tab]?.Dispose();
        _illuminations[tab] = null;
        _prologueIlluminations[tab]?.Dispose();
        _prologueIlluminations[tab] = null;
    }

    /// <summary>What a click on the book does, true when it did something: on the shelf it picks a volume, during a motion it lands it,
    /// on the logo or BOOKS it shuts the book, on the fold's tab it presses it, on a chronicle picture it shows it over the book.</summary>
    private bool BookClick(Point location)
    {
        if (_motion == Motion.Closed)
        {
            for (int index = 0; index < 2; index++)
                if (ShelfBookBounds(index).Contains(location)) { ChooseShelfBook(index); return true; }
            return false;
        }
        if (_motion == Motion.Shelving) { FinishShelving(); return true; }
        if (_motion is Motion.Opening or Motion.Closing) { FinishMotion(true, true); return true; }
        if (OnTheLogo(location) || _booksLink.Contains(location)) { CloseBook(); return true; }
        if (_centreFoldTab.Contains(location)) { PressCentreFoldTab(); return true; }
        if (_nextPage.Contains(location)) { ShowTab(Leaf + 1); return true; }
        if (_previousPage.Contains(location)) { ShowTab(Leaf - 1); return true; }
        if (!_centreFoldOpen && ChroniclePictureAt(location) is { } picture) { ShowChroniclePicture(picture); return true; }
        return false;
    }
}
