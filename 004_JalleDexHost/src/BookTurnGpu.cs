using System.Drawing;
using System.Numerics;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using PointF = System.Drawing.PointF;

namespace JalleDex.Host;

/// <summary>
/// The accelerated path behind a leaf's turn, a volume's opening and its closing.
///
/// Every bitmap is uploaded once, when the frames are prepared, and each frame is composition
/// against pictures the device already holds; a turning leaf is clipped to the silhouette the
/// <see cref="TurningLeafShape"/> outlines.
///
/// A false from any of the draws means nothing was painted, and the caller falls back to the
/// renderer it already has.
/// </summary>
internal sealed class BookTurnGpu : IDisposable
{
    private readonly ID2D1Factory _factory;
    private readonly ID2D1DCRenderTarget _target;
    private readonly ID2D1SolidColorBrush _paper, _gilt;
    /// <summary>
    /// The shadow across the turning leaf: a warm brown at one edge of the leaf fading to nothing
    /// at the other, stronger the flatter the leaf lies.
    /// </summary>
    private readonly ID2D1GradientStopCollection _shadeStops;
    private readonly ID2D1LinearGradientBrush _shade;
    private ID2D1Bitmap _spread, _artBefore, _artAfter, _resting, _face;
    private ID2D1Bitmap _desk, _board, _outside, _inside, _bookmarks, _chrome;
    private readonly ID2D1SolidColorBrush _patina;
    private ID2D1Bitmap _aside;

    // The volume closing: two covers in one slide composition, the rest still.
    private ID2D1Bitmap _kingsCover, _shogunsCover;
    private readonly ID2D1SolidColorBrush _shadow;

    /// <summary>
    /// Any value but "0", including an unset variable, enables the path.
    /// </summary>
    internal static bool Enabled { get; } = Environment.GetEnvironmentVariable(
        "JALLEDEX_BOOK_GPU") != "0";

    private static readonly Vortice.DCommon.PixelFormat Premultiplied = new(
        Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);

    internal BookTurnGpu(Color paper, Color gilt)
    {
        // A single-threaded factory does not serialise access, so every call on this instance must
        // come from one thread.
        _factory = D2D1.D2D1CreateFactory<ID2D1Factory>(FactoryType.SingleThreaded);
        _target = _factory.CreateDCRenderTarget(new RenderTargetProperties
        {
            DpiX = 96,
            DpiY = 96,
            MinLevel = Vortice.Direct2D1.FeatureLevel.Default,
            PixelFormat = new(Vortice.DXGI.Format.B8G8R8A8_UNorm,
                Vortice.DCommon.AlphaMode.Ignore),
            Type = RenderTargetType.Hardware,
            Usage = RenderTargetUsage.None,
        });
        _paper = _target.CreateSolidColorBrush(Colour(paper));
        _gilt = _target.CreateSolidColorBrush(Colour(gilt));
        _patina = _target.CreateSolidColorBrush(new(0.18431373f, 0.11372549f, 0.05882353f, 1f));
        _shadow = _target.CreateSolidColorBrush(new(0f, 0f, 0f, 1f));
        _shadeStops = _target.CreateGradientStopCollection(
        [
            new(0, new Color4(0.23137255f, 0.14117648f, 0.06666667f, 1f)),
            new(1, new Color4(0f, 0f, 0f, 0f)),
        ]);
        _shade = _target.CreateLinearGradientBrush(
            new() { StartPoint = Vector2.Zero, EndPoint = Vector2.UnitX }, _shadeStops);
    }

    internal bool Prepared => _spread is not null;

    /// <summary>
    /// Must be called before any draw, and again whenever the device context or size changes.
    /// </summary>
    internal void Bind(nint deviceContext, Size size) =>
        _target.BindDC(deviceContext, new(0, 0, size.Width, size.Height));

    internal void Prepare(Bitmap spread, Bitmap artBefore, Bitmap artAfter, Bitmap resting,
        Bitmap face)
    {
        // Forget releases the bitmaps of every composition, so only one of the three is ever
        // prepared and the other Prepared flags read false.
        Forget();
        _spread = Upload(spread);
        _artBefore = Upload(artBefore);
        _artAfter = Upload(artAfter);
        _resting = Upload(resting);
        _face = Upload(face);
    }

    internal bool Draw(Rectangle artLeaf, Rectangle readingLeaf, bool forward,
        TurningLeafShape? leaf, float bookUnit)
    {
        // A draw that finds a bitmap already gone returns false like any other frame that cannot
        // be painted, and the caller draws it its own way.
        if (_spread is null || _artBefore is null || _artAfter is null || _resting is null
            || _face is null)
        {
            return false;
        }

        // The transform is reset each frame so one left by another draw cannot move this one.
        _target.BeginDraw();
        _target.Transform = Matrix3x2.Identity;
        _target.DrawBitmap(_spread, 1f);
        _target.DrawBitmap(forward ? _artAfter : _artBefore, Box(artLeaf));
        _target.DrawBitmap(_resting, Box(readingLeaf));

        if (leaf is { } shape)
        {
            using var sheet = Sheet(shape);
            _target.PushLayer(new()
            {
                ContentBounds = new(shape.Left, shape.Corners[0].Y, shape.Left + shape.Width,
                    shape.Corners[2].Y),
                GeometricMask = sheet,
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1f,
            }, null);
            // With a positive Projection the leaf shows _face; otherwise it shows the art opposite
            // to the one laid beneath it.
            var face = shape.Projection > 0 ? _face : forward ? _artBefore : _artAfter;
            // A bow under 0.01 counts as flat: one draw into the leaf's rectangle instead of
            // strips.
            if (shape.Bow < 0.01f)
            {
                _target.DrawBitmap(face, Box(shape.Projection > 0 ? readingLeaf : artLeaf));
            }
            else
            {
                var pixels = face.PixelSize;
                // Each strip maps a slice of the face's pixels onto its own destination, which
                // gives the bend.
                foreach (var (destination, source) in shape.Strips(
                    new(pixels.Width, pixels.Height)))
                {
                    _target.DrawBitmap(face, Box(destination),
                        1f, BitmapInterpolationMode.Linear, Box(source));
                }
            }
            // The gradient runs horizontally in frame coordinates, brown at Corners[1].X fading to
            // clear at Corners[0].X, so it is re-aimed every frame.
            _shade.StartPoint = new(shape.Corners[1].X, 0);
            _shade.EndPoint = new(shape.Corners[0].X, 0);
            // Strongest when the leaf lies flat: at Projection 0 the opacity is 100/255 ≈ 0.39, at
            // 0.5 it is about 0.20, and at ±1 it is nothing.
            _shade.Opacity = (1 - Math.Abs(shape.Projection)) * 100f / 255;
            _target.FillGeometry(sheet, _shade);
            _target.PopLayer();
            // Drawn after the layer is popped so the mask cannot clip the gilt edge.
            _target.DrawLine(Point(shape.Corners[0]), Point(shape.Corners[2]), _gilt, bookUnit);
        }

        // A failed EndDraw returns false, so the caller draws the frame itself.
        return _target.EndDraw().Success;
    }

    internal bool OpeningPrepared => _desk is not null;

    internal void PrepareOpening(Bitmap desk, Bitmap board, Bitmap outside, Bitmap inside,
        Bitmap bookmarks, Bitmap chrome, Bitmap? aside = null)
    {
        // Prepare the opening after the turn and Draw returns false until the turn is prepared
        // again.
        Forget();
        _desk = Upload(desk);
        _board = Upload(board);
        _outside = Upload(outside);
        _inside = Upload(inside);
        // A null bookmarks leaves _bookmarks null, and DrawOpening skips the scroll.
        _bookmarks = bookmarks is null ? null : Upload(bookmarks);
        _chrome = Upload(chrome);
        _aside = aside is null ? null : Upload(aside);
    }

    internal bool ShelfPrepared => _kingsCover is not null;

    internal void PrepareShelf(Bitmap desk, Bitmap kings, Bitmap shoguns, Bitmap chrome)
    {
        // The shelf shares _desk and _chrome with the opening, so this leaves DrawOpening unable
        // to paint.
        Forget();
        _desk = Upload(desk);
        _kingsCover = Upload(kings);
        _shogunsCover = Upload(shoguns);
        _chrome = Upload(chrome);
    }

    /// <summary>
    /// The closing's volume alone, specialised the way <see cref="DrawOpening"/> is: two covers
    /// drawn into rectangles over the desk, with no clip and no perspective. A frame that is not
    /// ready returns false and the caller falls back to the GDI+ path it has.
    /// </summary>
    internal bool DrawShelf(ShelfShape frame)
    {
        if (_desk is null || _kingsCover is null || _shogunsCover is null || _chrome is null)
        {
            return false;
        }
        var back = frame.BackIsKings ? _kingsCover : _shogunsCover;
        var front = frame.BackIsKings ? _shogunsCover : _kingsCover;
        _target.BeginDraw();
        _target.Transform = Matrix3x2.Identity;
        _target.DrawBitmap(_desk, 1f);
        // The back cover, filtered bilinearly as it is fitted to its rectangle.
        _target.DrawBitmap(back, Box(frame.Back), 1f, BitmapInterpolationMode.Linear);
        if (frame.Shade > 0)
        {
            // The same dark settled over the art only: its own opacity mask, so the shade cannot
            // reach past the cover onto the desk that has not left its place.
            _shadow.Opacity = frame.Shade;
            var edges = _target.AntialiasMode;
            // FillOpacityMask fails unless the target is aliased, so the mode is switched for this
            // call and then restored.
            _target.AntialiasMode = AntialiasMode.Aliased;
            // The back cover's alpha is the mask, so the dark falls only where the cover is
            // opaque, at Shade's strength.
            _target.FillOpacityMask(back, _shadow, OpacityMaskContent.Graphics, Box(frame.Back));
            _target.AntialiasMode = edges;
        }
        _target.DrawBitmap(front, Box(frame.Front), 1f, BitmapInterpolationMode.Linear);
        _target.DrawBitmap(_chrome);
        return _target.EndDraw().Success;
    }

    internal bool DrawOpening(OpeningShape frame)
    {
        if (_desk is null || _board is null || _outside is null || _inside is null
            || _chrome is null)
        {
            return false;
        }

        _target.BeginDraw();
        _target.Transform = Matrix3x2.Identity;
        _target.DrawBitmap(_desk, 1f);
        // The aside card behind the volume, beneath the board, when the opening has one to show.
        if (_aside is not null && frame.Aside is { } card)
        {
            _target.DrawBitmap(_aside, Box(card), 1f, BitmapInterpolationMode.Linear);
        }
        // The map of the board, filtered bilinearly the same way the cover is.
        _target.DrawBitmap(_board, Box(frame.Board), 1f, BitmapInterpolationMode.Linear);

        // The face of the cover that is showing, mapped onto its three corners, under its patina.
        if (frame.Corners is { } corners)
        {
            var source = frame.Outside ? _outside : _inside;
            var size = source.PixelSize;
            // Maps the face's pixel space onto the parallelogram from corners[0] along corners[1]
            // and corners[2]: pixel (0,0) lands on corners[0], (width,0) on corners[1] and
            // (0,height) on corners[2]. A 400×600 face with corners (10,20), (210,20) and (10,320)
            // is scaled by 0.5 on both axes and moved to (10,20).
            _target.Transform = new(
                (corners[1].X - corners[0].X) / size.Width,
                (corners[1].Y - corners[0].Y) / size.Width,
                (corners[2].X - corners[0].X) / size.Height,
                (corners[2].Y - corners[0].Y) / size.Height,
                corners[0].X, corners[0].Y);
            _target.DrawBitmap(source, 1f, BitmapInterpolationMode.Linear);
            _patina.Opacity = frame.Patina;
            // Filled under the same transform, the patina covers exactly the face and nothing
            // outside it.
            _target.FillRectangle(new(0, 0, size.Width, size.Height), _patina);
            // Reset before the bookmarks and chrome, which are drawn in frame coordinates.
            _target.Transform = Matrix3x2.Identity;
        }

        // Bookmarks is the scroll's opacity; at zero nothing is drawn.
        if (_bookmarks is not null && frame.Bookmarks > 0)
        {
            // The bookmarks scroll, drawn at the opacity the opening has reached.
            _target.DrawBitmap(_bookmarks, frame.Bookmarks);
        }
        _target.DrawBitmap(_chrome);
        return _target.EndDraw().Success;
    }

    internal void Forget()
    {
        _spread?.Dispose();
        _artBefore?.Dispose();
        _artAfter?.Dispose();
        _resting?.Dispose();
        _face?.Dispose();
        _spread = _artBefore = _artAfter = _resting = _face = null;
        _desk?.Dispose();
        _board?.Dispose();
        _outside?.Dispose();
        _inside?.Dispose();
        _bookmarks?.Dispose();
        _chrome?.Dispose();
        _desk = _board = _outside = _inside = _bookmarks = _chrome = null;
        _aside?.Dispose();
        _kingsCover?.Dispose();
        _shogunsCover?.Dispose();
        _aside = _kingsCover = _shogunsCover = null;
    }

    /// <summary>
    /// The turning leaf's outline as one closed, filled path: the clip the leaf's layer is drawn
    /// through and the shape its shadow fills.
    /// </summary>
    private ID2D1PathGeometry Sheet(TurningLeafShape shape)
    {
        var geometry = _factory.CreatePathGeometry();
        using var sink = geometry.Open();
        var outline = shape.Outline();
        // The outline needs at least one point; the figure is closed back to it.
        sink.BeginFigure(Point(outline[0]), FigureBegin.Filled);
        sink.AddLines(outline.Skip(1).Select(Point).ToArray());
        sink.EndFigure(FigureEnd.Closed);
        sink.Close();
        return geometry;
    }

    /// <summary>
    /// Premultiplied, as the render target expects; GDI+ is asked for the premultiplied kind when
    /// the bits are locked, so the conversion is not done per pixel in managed code.
    /// </summary>
    private ID2D1Bitmap Upload(Bitmap picture)
    {
        var locked = picture.LockBits(new(System.Drawing.Point.Empty, picture.Size),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            return _target.CreateBitmap(new(picture.Width, picture.Height), locked.Scan0,
                (uint)locked.Stride,
                new(Premultiplied, 96, 96));
        }
        finally
        {
            // Unlocked in finally, so the picture is released even when CreateBitmap throws.
            picture.UnlockBits(locked);
        }
    }

    /// <summary>
    /// Scales each 0–255 channel to 0–1: 128 becomes about 0.502.
    /// </summary>
    private static Color4 Colour(Color colour) => new(colour.R / 255f, colour.G / 255f,
        colour.B / 255f, colour.A / 255f);

    private static RawRectF Box(RectangleF r) => new(r.Left, r.Top, r.Right, r.Bottom);

    private static System.Numerics.Vector2 Point(PointF p) => new(p.X, p.Y);

    public void Dispose()
    {
        Forget();
        _patina.Dispose();
        _shadow.Dispose();
        _shade.Dispose();
        _shadeStops.Dispose();
        _gilt.Dispose();
        _paper.Dispose();
        // Everything made from the target is released before it, and the target before the
        // factory.
        _target.Dispose();
        _factory.Dispose();
    }
}
