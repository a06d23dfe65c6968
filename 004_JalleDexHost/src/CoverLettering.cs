using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using JalleDex.Core;
using JalleDex.Core.Localization;

namespace JalleDex.Host;

/// The lettering used on the covers: a font bundled in the app's assets,
/// with a fallback family when it cannot be loaded, and a serif for the
/// characters the bundled font does not carry.
internal sealed class CoverLettering : IDisposable
{
    /// The gap letters are pushed apart by, in ems.
    private const float LetterSpacing = 0.030273438f;

    private readonly PrivateFontCollection _fonts = new();
    private readonly HashSet<int> _characters = new();

    internal CoverLettering(string file, string fallback)
    {
        // Resolved against the app's base directory, not the working directory.
        string path = Path.Combine(AppContext.BaseDirectory, "assets", "book", "fonts", file);
        try
        {
            _fonts.AddFontFile(path);
            // Which characters the file draws, read from its own tables.
            _characters = FontCharacters.Read(File.ReadAllBytes(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or ArgumentException or OutOfMemoryException
                                       or FormatException)
        {
            // The cover falls back to the given family.
        }
        // Bundled means the family loaded, even when reading its character tables failed.
        Bundled = _fonts.Families.Length > 0;
        _family = _fonts.Families.FirstOrDefault() ?? new FontFamily(fallback);
    }

    /// Whether the bundled family is actually loaded.
    internal bool Bundled { get; }

    private readonly FontFamily _family;

    internal FontFamily Family => _family;

    /// Bold if the family carries it, regular otherwise.
    internal FontStyle Style => _family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold
        : FontStyle.Regular;

    /// A font of this face and size - the one the caller must dispose.
    internal Font Create(float size) => new(_family, size, Style, GraphicsUnit.Pixel);

    /// A name's graphics path, fit to the box.
    internal GraphicsPath NamePath(string text, RectangleF box)
    {
        var path = new GraphicsPath(FillMode.Winding);
        // The em size only sets the outline's resolution; Fitted rescales it to the box.
        path.AddString(text, Family, (int)Style,
                        emSize: 200f,
                        origin: PointF.Empty,
                        StringFormat.GenericTypographic);
        return Fitted(path, box);
    }

    /// A title's graphics path, fit to the box.
    internal GraphicsPath TitlePath(string text, RectangleF box, Graphics measure, string serif)
        => Fitted(TitlePath(text, 200f, measure, serif, apart: false), box);

    private static GraphicsPath Fitted(GraphicsPath path, RectangleF box)
    {
        RectangleF ink = path.GetBounds();
        // Text with no ink (empty or only spaces) comes back unscaled at the origin.
        if (ink.Width <= 0 || ink.Height <= 0) return path;
        // Uniform scale keeps the aspect. For example, ink 400×100 in a 200×80 box scales by 0.5
        // to 200×50, placed 15 down.
        float scale = Math.Min(box.Width / ink.Width, box.Height / ink.Height);
        using var fit = new Matrix();
        fit.Translate(box.Left + (box.Width - ink.Width * scale) / 2,
                      box.Top + (box.Height - ink.Height * scale) / 2);
        // Matrix calls prepend, so the path is first moved to its ink origin (line below), then
        // scaled, then placed in the box.
        fit.Scale(scale, scale);
        fit.Translate(-ink.Left, -ink.Top);   // the ink's own origin, not the advance box's
        path.Transform(fit);
        return path;
    }

    /// A word's path with its letters pushed apart. Each letter's points are
    /// found by drawing the word's prefixes and matching them against the
    /// whole; when they do not match, the word comes back unspaced.
    internal GraphicsPath WordPath(string text, float size, Graphics measure)
    {
        var whole = new GraphicsPath(FillMode.Winding);
        whole.AddString(text, Family, (int)Style, size, PointF.Empty, StringFormat.GenericTypographic);
        if (whole.PointCount == 0) return whole;
        var points = whole.PathPoints;
        var types = whole.PathTypes;

        // Each letter's own run of points within the whole.
        var runs = new List<(int ch, int first, int last)>();
        int done = 0;
        // This relies on each prefix drawing its earlier letters' points first and unchanged. Any
        // shift (kerning, shaping) returns the whole word unspaced.
        for (int ch = 0; ch < text.Length; ch++)
        {
            using var alone = new GraphicsPath();
            alone.AddString(text[..(ch + 1)], Family, (int)Style, size,
                             PointF.Empty, StringFormat.GenericTypographic);
            // Letters with no outline, such as spaces, get no run, so their neighbours are not
            // counted as adjacent below.
            if (alone.PointCount == 0) continue;
            var prefix = alone.PathPoints;
            // Keeps the comparison below from indexing past the whole word's points.
            if (prefix.Length > points.Length) return whole;
            for (int i = done; i < prefix.Length; i++)
                if (Math.Abs(prefix[i].X - points[i].X) > 0.01f
                    || Math.Abs(prefix[i].Y - points[i].Y) > 0.01f) return whole;
            // Runs are half-open: last is one past the letter's final point.
            if (prefix.Length > done) runs.Add((ch, done, prefix.Length));
            done = prefix.Length;
        }
        var parts = runs.Select(r => new GraphicsPath(points.Skip(r.first).Take(r.last - r.first).ToArray(), types.Skip(r.first).Take(r.last - r.first).ToArray(),
                                                      FillMode.Winding)).ToList();
        try
        {
            var regions = new List<(float left, float right, bool joins)>();
            for (int k = 0; k < parts.Count; k++)
            {
                RectangleF bounds = parts[k].GetBounds();
                bool joins = false;
                // Overlap is tested only between letters that are next to each other in the text.
                if (k + 1 < parts.Count && runs[k + 1].ch == runs[k].ch + 1)
                {
                    using var both = new Region(parts[k]);
                    both.Intersect(parts[k + 1]);
                    joins = !both.IsEmpty(measure);
                }
                regions.Add((bounds.Left, bounds.Right, joins));
            }
            // The gap is in the path's units: at size 200 it is about 6.05.
            var shifts = LettersApart.Shifts(regions, LetterSpacing * size);
            for (int k = 0; k < runs.Count; k++)
                for (int i = runs[k].first; i < runs[k].last; i++)
                    points[i].X += shifts[k];
        }
        finally { foreach (var p in parts) p.Dispose(); }
        // The early returns above hand whole itself back instead of disposing it.
        whole.Dispose();
        return new GraphicsPath(points, types, FillMode.Winding);
    }

    /// A title's path: runs the bundled font carries are drawn in it (their
    /// letters pushed apart when apart is set), the rest in the serif.
    internal GraphicsPath TitlePath(string text, float size, Graphics measure,
                                     string serif, bool apart)
    {
        // When the bundled font loaded but its tables were not read, every character is treated as
        // carried.
        var titleRuns = Bundled && _characters.Count > 0
            ? ChapterLettering.Runs(text, _characters)
            : [new TitleRun(text, Lettered: true)];
        // A title entirely in the bundled font's characters.
        if (titleRuns.Count == 1 && titleRuns[0].Lettered)
            return LetteredRun(text);

        using var serifFamily = new FontFamily(serif);
        FontStyle serifStyle = serifFamily.IsStyleAvailable(FontStyle.Bold)
            ? FontStyle.Bold : FontStyle.Regular;
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

        // Each run drops by the difference in its ascent, so all runs share
        // the bundled font's baseline.
        float Ascent(FontFamily family, FontStyle style)
            => size * family.GetCellAscent(style) / family.GetEmHeight(style);

        // For example, size 200 with a cell ascent of 1854 in a 2048 em gives 181.05.
        float baseline = Ascent(Family, Style);
        var path = new GraphicsPath(FillMode.Winding);
        float x = 0;
        foreach (var piece in titleRuns)
        {
            var run = piece.Lettered ? Family : serifFamily;
            var runStyle = piece.Lettered ? Style : serifStyle;
            using var path2 = piece.Lettered
                ? LetteredRun(piece.Text)
                : new GraphicsPath(FillMode.Winding);
            if (!piece.Lettered)
            {
                path2.AddString(piece.Text, run, (int)runStyle, size, PointF.Empty, format);
            }
            using (var drop = new Matrix())
            {
                // A run whose family rises less is moved down by the difference, so its baseline
                // meets the bundled one.
                drop.Translate(x, baseline - Ascent(run, runStyle));
                path2.Transform(drop);
            }
            path.AddPath(path2, false);
            using var atRun = new Font(run, size, runStyle, GraphicsUnit.Pixel);
            // Trailing spaces are measured so the gap between runs survives.
            float width = x + measure.MeasureString(piece.Text, atRun,
                                                     PointF.Empty, format).Width;
            var ink = path2.GetBounds();
            // Spaced letters can reach past the measured advance; the next run then starts at
            // least one gap past the ink.
            if (ink.Width > 0 && piece.Lettered && apart)
                width = Math.Max(width, ink.Right + LetterSpacing * size);
            x = width;
        }
        return path;

        // A run in the bundled font, its letters pushed apart when asked.
        GraphicsPath LetteredRun(string stretch)
        {
            if (apart)
                return WordPath(stretch, size, measure);
            var plain = new GraphicsPath(FillMode.Winding);
            plain.AddString(stretch, Family, (int)Style, size, PointF.Empty, StringFormat.GenericTypographic);
            return plain;
        }
    }

    public void Dispose()
    {
        _family.Dispose();
        _fonts.Dispose();
    }
}
