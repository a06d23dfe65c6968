using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalleDex.Host;

// The loading screen: the book open over the screen, a painting on its spread and a line saying what is
// being done. Its painting is shared with the main window's book.
internal static class LoadingWindow
{
    internal enum Look { JalleDex, ShogunsBlade, Scroll, Shogun, Standard, Straight, Imitation }

    // A shown loading window; disposing it (any number of times) takes it down on the thread that put it up.
    internal sealed class Shown : IDisposable
    {
        readonly Action<Action> _onUi;
        int _disposed;

        internal Shown(Action<Action> onUi, Form window)
        {
            _onUi = onUi;
            Window = window;
        }

        internal Form Window { get; }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _onUi(() =>
            {
                Window.Close();
                Window.Dispose();
            });
        }
    }

    internal static Shown Show(Action<Action> onUi, string text, Look look, HostSettings? settings = null)
    {
        Form? window = null;
        onUi(() =>
        {
            window = new LoadingForm(text, look, BookArtworkImage.Choose(settings, persist: false));
            window.Show();
        });
        return new Shown(onUi, window!);
    }

    // The artwork beneath the loading screen's panel, at the size asked, as a PNG.
    internal static void ExportPreview(string path, int width, int height)
    {
        using var art = BookArtworkImage.Choose(null, persist: false);
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            PaintScreen(g, bitmap.Size, Look.Scroll, null, art);
        }
        string? folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        bitmap.Save(path, ImageFormat.Png);
    }

    static bool Shoguns(Look look) => look is Look.ShogunsBlade or Look.Shogun or Look.Straight;

    // The open book's place on a surface of this size, and its unit (a thousandth of its width).
    internal static (RectangleF Book, float Unit) BookOn(Size size)
    {
        const float aspect = 1.45f;
        float width = Math.Min(size.Width * 0.8f, size.Height * 0.8f * aspect);
        float height = width / aspect;
        var book = new RectangleF((size.Width - width) / 2, (size.Height - height) / 2, width, height);
        return (book, width / 1000f);
    }

    // Where the painting goes on the spread: inside the pages, leaving room below for a line.
    internal static RectangleF PictureBox(RectangleF book, float unit, bool shoguns)
    {
        float margin = (shoguns ? 110 : 90) * unit;
        var box = RectangleF.Inflate(book, -margin, -margin);
        box.Height -= 70 * unit;
        return box;
    }

    internal static void PaintBoards(Graphics g, RectangleF book, float unit, Look look, bool hanging = false)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (hanging)
        {
            using var shadow = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
            using var drop = Rounded(new RectangleF(book.X + 8 * unit, book.Y + 14 * unit, book.Width, book.Height), 18 * unit);
            g.FillPath(shadow, drop);
        }
        using (var boards = Rounded(book, 18 * unit))
        using (var leather = new SolidBrush(Shoguns(look) ? Color.FromArgb(58, 20, 18) : Color.FromArgb(90, 58, 34)))
        {
            g.FillPath(leather, boards);
        }
        var pages = RectangleF.Inflate(book, -30 * unit, -30 * unit);
        using (var paper = new SolidBrush(Color.FromArgb(239, 228, 200)))
        {
            g.FillRectangle(paper, pages);
        }
        // The fold down the middle of the spread.
        var fold = new RectangleF(book.X + book.Width / 2 - 24 * unit, pages.Y, 48 * unit, pages.Height);
        using var spine = new LinearGradientBrush(fold, Color.FromArgb(0, 60, 40, 20), Color.FromArgb(0, 60, 40, 20), LinearGradientMode.Horizontal)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb(0, 60, 40, 20), Color.FromArgb(90, 60, 40, 20), Color.FromArgb(0, 60, 40, 20)],
                Positions = [0f, 0.5f, 1f],
            },
        };
        g.FillRectangle(spine, fold);
    }

    // The painting printed on the spread, with its gilt frame, the fold's shade over it, its captions and the line below.
    internal static void PaintBookPicture(Graphics g, RectangleF book, float unit, Look look, string? text,
        bool captions, bool hanging, bool frame, bool shade, BookArtworkImage? painting)
    {
        var box = PictureBox(book, unit, Shoguns(look));
        if (hanging)
        {
            using var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0));
            g.FillRectangle(shadow, box.X + 4 * unit, box.Y + 6 * unit, box.Width, box.Height);
        }
        if (painting != null) Cover(g, painting.Image, box);
        if (frame)
        {
            using var gilt = new Pen(Color.FromArgb(184, 146, 62), Math.Max(1f, 4 * unit));
            g.DrawRectangle(gilt, box.X, box.Y, box.Width, box.Height);
        }
        if (shade)
        {
            var fold = new RectangleF(box.X + box.Width / 2 - 16 * unit, box.Y, 32 * unit, box.Height);
            using var over = new SolidBrush(Color.FromArgb(50, 40, 26, 12));
            g.FillRectangle(over, fold);
        }
        using var ink = new SolidBrush(Color.FromArgb(60, 40, 24));
        if (captions && painting != null)
        {
            using var small = new Font(FontFamily.GenericSerif, Math.Max(6f, 14 * unit), FontStyle.Italic, GraphicsUnit.Pixel);
            var below = new RectangleF(box.X, box.Bottom + 6 * unit, box.Width / 2, 24 * unit);
            g.DrawString(painting.Artwork.LeftCaption, small, ink, below, new StringFormat { Alignment = StringAlignment.Center });
            below.X += box.Width / 2;
            g.DrawString(painting.Artwork.RightCaption, small, ink, below, new StringFormat { Alignment = StringAlignment.Center });
        }
        if (!string.IsNullOrEmpty(text))
        {
            using var line = new Font(FontFamily.GenericSerif, Math.Max(8f, 24 * unit), FontStyle.Bold, GraphicsUnit.Pixel);
            var where = new RectangleF(box.X, box.Bottom + 32 * unit, box.Width, 40 * unit);
            g.DrawString(text, line, ink, where, new StringFormat { Alignment = StringAlignment.Center });
        }
    }

    // A painting from the app's assets, or null when it is not there or will not open.
    internal static Image? LoadBackdrop(string image)
    {
        foreach (string path in new[]
        {
            image,
            Path.Combine(AppContext.BaseDirectory, "assets", "centre-folds", "jalledex", image),
            Path.Combine(AppContext.BaseDirectory, "assets", image),
        })
        {
            try
            {
                if (File.Exists(path)) return Image.FromFile(path);
            }
            catch (Exception ex) when (ex is OutOfMemoryException or IOException or ArgumentException or UnauthorizedAccessException)
            {
                return null;
            }
        }
        return null;
    }

    static void PaintScreen(Graphics g, Size size, Look look, string? text, BookArtworkImage? art)
    {
        g.Clear(Color.FromArgb(20, 16, 12));
        if (art != null)
        {
            Cover(g, art.Image, new RectangleF(0, 0, size.Width, size.Height));
            using var dim = new SolidBrush(Color.FromArgb(150, 10, 8, 6));
            g.FillRectangle(dim, 0, 0, size.Width, size.Height);
        }
        var (book, unit) = BookOn(size);
        PaintBoards(g, book, unit, look, hanging: true);
        PaintBookPicture(g, book, unit, look, text, captions: true, hanging: true, frame: true, shade: true, art);
    }

    // The image fills the box, cut at its sides or top and bottom to keep its shape.
    static void Cover(Graphics g, Image image, RectangleF box)
    {
        float scale = Math.Max(box.Width / image.Width, box.Height / image.Height);
        var source = new RectangleF((image.Width - box.Width / scale) / 2, (image.Height - box.Height / scale) / 2,
            box.Width / scale, box.Height / scale);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(image, box, source, GraphicsUnit.Pixel);
    }

    static GraphicsPath Rounded(RectangleF box, float radius)
    {
        var path = new GraphicsPath();
        float d = radius * 2;
        path.AddArc(box.X, box.Y, d, d, 180, 90);
        path.AddArc(box.Right - d, box.Y, d, d, 270, 90);
        path.AddArc(box.Right - d, box.Bottom - d, d, d, 0, 90);
        path.AddArc(box.X, box.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    // The window itself: over the whole screen, on top, its line's dots turning while it waits.
    sealed class LoadingForm : Form
    {
        readonly string _text;
        readonly Look _look;
        readonly BookArtworkImage? _art;
        readonly System.Windows.Forms.Timer _turn = new() { Interval = 400 };
        int _dots;

        internal LoadingForm(string text, Look look, BookArtworkImage? art)
        {
            _text = text.TrimEnd('.');
            _look = look;
            _art = art;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1280, 720);
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            Text = "JalleDex";
            _turn.Tick += (_, _) => { _dots = (_dots + 1) % 4; Invalidate(); };
            _turn.Start();
        }

        protected override void OnPaint(PaintEventArgs e) =>
            PaintScreen(e.Graphics, ClientSize, _look, _text + new string('.', _dots), _art);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _turn.Dispose();
                _art?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
