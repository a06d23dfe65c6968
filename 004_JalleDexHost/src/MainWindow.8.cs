/*
 * Paints the chronicle tab's facing page for the chosen battle and holds three self-checks that
 * drive that page as a user would. PaintChronicleLeaf draws the top line, the framed battle
 * picture and the heading straight onto the page, then writes everything below the place line onto
 * a tall off-screen sheet and shows a scrolled window of it. While painting it records where the
 * words begin, how much of them shows, how far they can scroll and where each thumbnail landed.
 * The Exercise methods read those records back after ShowTab, ChooseBattle and Illumination,
 * compare rendered pixels, and in a finally step return to the first battle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Orchestration;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    // Where the chronicle's words are written, shared with the helpers that write them.
    private struct LeafPen
    {
        /// <summary>
        /// Canvas is the page at first and is swapped for the off-screen sheet once the words move
        /// there, so helpers taking the pen by ref draw wherever it currently points.
        /// </summary>
        public Graphics Canvas;
        /// <summary>
        /// U is the book's layout unit; Tu is that unit times the user's text scale and the
        /// chronicle boost, so fonts grow without the page geometry moving.
        /// </summary>
        public float U, Tu;
        /// <summary>
        /// Helpers advance Y and return it, and callers stop adding sections once Y reaches Bottom.
        /// </summary>
        public float X, Right, Bottom, Y;
        public Font Body, Label;
        public Brush Muted, Ink, Rubric;
    }

    /// <summary>
    /// Returns false when another tab is showing or no battle is chosen, leaving the caller to
    /// paint the leaf some other way.
    /// </summary>
    bool PaintChronicleLeaf(Graphics g, int tab)
    {
        int chosen = ChosenIndex();
        if (tab != ChronicleTab || chosen < 0)
            return false;

        var entry = _chronicle[chosen];
        var story = entry.Story;
        RectangleF leaf = ArtLeaf;
        float u = BookUnit;
        // The shogun's book keeps wider margins, 72 units against 64.
        float margin = (_shogunsBook ? 72 : 64) * u;
        float tu = u * (float)_settings.TextScale * ChronicleTextBoost;
        BookTheme theme = PageTheme;
        var pen = new LeafPen { U = u, Tu = tu };

        using var muted = new SolidBrush(BookTheme.Muted);
        using var ink = new SolidBrush(BookTheme.Ink);
        using var rubric = new SolidBrush(BookTheme.Rubric);
        pen.Muted = muted;
        pen.Ink = ink;
        pen.Rubric = rubric;

        using var small = new Font(ScreenText.FontFamily, 9f * tu, FontStyle.Regular, GraphicsUnit.Pixel);
        string topLine = story.IsTournament
            ? ChronicleWords.TournamentTopLine(ScreenText.Language)
            : ChronicleWords.TopLine(entry.War, ScreenText.Language);
        // Letter-spaces each word and puts three spaces between words, so "THE WAR" becomes "T H E
        // W A R".
        string spaced = string.Join("   ", topLine.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => string.Join(" ", word.ToCharArray())));
        // In the shogun's book a narrow leaf, under 600 units wide, sets the line lower; a wider
        // one raises it further as the text scale grows.
        float top = _shogunsBook ? (leaf.Width < 600f * u ? 45f * u : 34f * u - 8f * tu) : 51f * u;
        var topRect = new RectangleF(leaf.Left + margin, leaf.Top + top, leaf.Width - 2f * margin, 16f * tu);
        using (var topBrush = new SolidBrush(entry.War == null ? BookTheme.Muted : BookTheme.Ink))
        {
            float room = _shogunsBook ? Math.Min(topRect.Width, 200f * u) : topRect.Width;
            // Falls back to the plain line when the spaced one is wider than the room.
            string shown = g.MeasureString(spaced, small).Width <= room ? spaced : topLine;
            // Shrinks the font by room over measured width, never enlarging it: with room 200 and
            // a line measuring 250 the size becomes 0.8 of small. Max(1f, …) keeps an empty line
            // from dividing by zero.
            using var fitted = new Font(small.FontFamily,
                small.Size * Math.Min(1f, room / Math.Max(1f, g.MeasureString(shown, small).Width)),
                small.Style, GraphicsUnit.Pixel);
            Centre(g, shown, fitted, topBrush, topRect);
        }

        // The battle's picture, in its frame, with the page's illumination over the gilt.
        float artWidth = leaf.Width - 2f * margin;
        // The picture starts at whichever is lower, a fixed offset from the leaf's top or 6 units
        // under the top line, and its height follows SnipShape.
        var art = new RectangleF(leaf.Left + margin,
            Math.Max(leaf.Top + (_shogunsBook ? 60 : 75) * u, topRect.Bottom + 6f * u),
            artWidth, artWidth * SnipShape);
        using (GraphicsPath frame = IllustrationFrame(art))
        {
            // Clipping to the frame path trims the leather backdrop and the artwork to the frame's
            // shape; the saved state is restored before the gilt is drawn so the outline itself
            // isn't clipped.
            GraphicsState state = g.Save();
            g.SetClip(frame, CombineMode.Intersect);
            using (var leather = new SolidBrush(theme.Leather))
                g.FillRectangle(leather, art);
            // The battle's own snip is preferred; the chapter picture is used only when there is
            // none, and with neither only the leather shows.
            Image snip = SnipOf(entry);
            if (snip != null)
            {
                CoverArt(g, snip, art, true);
            }
            else
            {
                Image chapter = ChapterPicture();
                if (chapter != null)
                    CoverArt(g, chapter, art, false);
            }
            g.Restore(state);

            using var gilt = new Pen(BookTheme.Gilt, 1.4f * u);
            g.DrawPath(gilt, frame);
            // Widening a copy of the frame by the gilt pen and uniting it with the frame lets the
            // illumination reach across the full width of the gilt line as well as the inside.
            using var framed = new Region(frame);
            using var edge = (GraphicsPath)frame.Clone();
            edge.Widen(gilt);
            framed.Union(edge);
            state = g.Save();
            g.SetClip(framed, CombineMode.Intersect);
            BookIllumination.TryPaint(g, leaf, u, _shogunsBook);
            g.Restore(state);
        }

        // The heading sits 6 units under the picture and returns its bottom, which sets where the
        // body text begins.
        float headingBottom = PaintChronicleHeading(g, entry, art.Bottom + 6f * u, u, tu);
        float inset = (_shogunsBook ? 96 : 64) * u;
        pen.X = leaf.Left + inset;
        pen.Right = leaf.Right - inset;
        pen.Bottom = leaf.Bottom - (_shogunsBook ? 92 : 64) * u;
        pen.Y = headingBottom + 5f * u;

        using var body = new Font(ScreenText.FontFamily, 10.5f * tu, FontStyle.Regular, GraphicsUnit.Pixel);
        using var label = new Font(ScreenText.FontFamily, 8.5f * tu, FontStyle.Bold, GraphicsUnit.Pixel);
        using var rule = new Pen(Color.FromArgb(110, BookTheme.Gilt), 0.8f * u);
        pen.Body = body;
        pen.Label = label;
        pen.Canvas = g;

        // The place line is written straight onto the page, above the scrolling sheet, so it never
        // moves with the wheel.
        pen.Y = Para(ChronicleWords.Where(story, ScreenText.Language), body, muted, pen.X, pen.Right - pen.X, ref pen);
        pen.Y += 3f * u;
        // These recorded values let clicks and the self-checks map screen points onto the sheet
        // and know how tall the visible window is.
        float wordsTop = pen.Y;
        _chronicleWordsTop = wordsTop;
        float shownHeight = Math.Max(0f, pen.Bottom - wordsTop);
        float pageLeft = pen.X;
        _chronicleWordsLeft = pen.X;
        _chronicleWordsShown = shownHeight;

        float gap = 10f * u;
        // Each thumbnail gets half the column less the gap, so two fit side by side.
        var thumbnails = Thumbnails(entry.Pictures, (pen.Right - pen.X - gap) / 2f);
        float picturesHeight = 0f;
        for (int i = 0; i < thumbnails.Count; i += 2)
            picturesHeight += thumbnails.Skip(i).Take(2).Max(p => p.Item2.Height) + gap;
        float tablesHeight = ContestTablesHeight(g, entry.Result, pen.Right - pen.X, u, body, label);

        // The words are written on a sheet of their own and shown through the page, scrolled.
        using var words = new Bitmap(
            Math.Max(1, (int)Math.Ceiling(pen.Right - pen.X)),
            Math.Max(1, (int)Math.Ceiling(Math.Max(shownHeight * 6f, 1300f * tu) + tablesHeight + picturesHeight + 24f * u)),
            PixelFormat.Format32bppPArgb);
        using var canvas = Graphics.FromImage(words);
        canvas.SmoothingMode = SmoothingMode.AntiAlias;
        canvas.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // From here everything draws onto the sheet, starting at its left edge and 2 units from
        // its top.
        pen.Canvas = canvas;
        pen.X = 0f;
        pen.Right = words.Width;
        pen.Y = 2f * u;
        pen.Bottom = words.Height;

        StorySide yours = story.Sides.FirstOrDefault(s => s.IsYours);
        StorySide theirs = story.Sides.FirstOrDefault(s => !s.IsYours);
        // The two-column block needs a side for each of yours and theirs; a story lacking either
        // skips it.
        if (yours != null && theirs != null && pen.Y < pen.Bottom)
        {
            pen.Canvas.DrawLine(rule, pen.X, pen.Y, pen.Right, pen.Y);
            pen.Y += 5f * u;
            // Each column is half the width less a 16-unit gutter, and the divider is drawn down
            // the gutter's middle.
            float half = (pen.Right - pen.X - 16f * u) / 2f;
            float sidesTop = pen.Y;
            float yoursBottom = SideHeading(yours, story.IsDuel ? ScreenText.L("YOU") : ScreenText.L("YOUR SIDE"),
                entry.Yours, pen.X, half, ref pen);
            // A defending side in a siege is labelled as the garrison; duels use the personal
            // words.
            float theirsBottom = SideHeading(theirs,
                story.IsSiege && theirs.Role == SideRole.Defender ? ScreenText.L("THE GARRISON")
                : story.IsDuel ? ScreenText.L("THEM") : ScreenText.L("THEIR SIDE"),
                entry.Theirs, pen.X + half + 16f * u, half, ref pen);
            // Each stage starts both columns at the lower of their two bottoms, so headings,
            // details and tallies line up across the gutter.
            pen.Y = Math.Max(yoursBottom, theirsBottom);
            float rollTop = pen.Y;
            pen.Y = Math.Max(SideDetails(yours, pen.X, half, rollTop, ref pen),
                SideDetails(theirs, pen.X + half + 16f * u, half, rollTop, ref pen));
            pen.Y = Math.Max(SideTally(yours, entry.Yours, pen.X, half, pen.Y, ref pen),
                SideTally(theirs, entry.Theirs, pen.X + half + 16f * u, half, pen.Y, ref pen)) + 5f * u;
            pen.Canvas.DrawLine(rule, pen.X + half + 8f * u, sidesTop, pen.X + half + 8f * u, pen.Y - 5f * u);
        }

        StoryWar war = entry.War;
        if (war != null && pen.Y < pen.Bottom)
        {
            pen.Y = Field(ScreenText.L("THE WAR"),
                ChronicleWords.WarName(war, story.Player?.Handle, yours?.YourRealm?.Name, ScreenText.Language), ref pen);
            pen.Y = Para(ChronicleWords.WarSides(war, ScreenText.Language), body, muted, pen.X, pen.Right - pen.X, ref pen);
            // The war's text depends on whether the story was staged since this run began.
            pen.Y = Para(ChronicleWords.OnTheWar(war, story.StagedUtc >= RunBegan, ScreenText.Language),
                body, ink, pen.X, pen.Right - pen.X, ref pen);
            string before = ChronicleWords.WarBefore(war, ScreenText.Language);
            if (!string.IsNullOrEmpty(before))
                pen.Y = Para(ScreenText.F($"When it began: {before}"), body, muted, pen.X, pen.Right - pen.X, ref pen);
        }

        if (entry.Result.MostKills.Count > 0 && pen.Y < pen.Bottom)
        {
            // At most four names are listed, the player's own entry written as "you".
            pen.Y = Field(ScreenText.L("MOST KILLS"), string.Join(", ", entry.Result.MostKills.Take(4)
                .Select(k => ScreenText.F($"{(k.IsYou ? ScreenText.A("you") : k.Name)} {k.Kills:N0}"))), ref pen);
        }

        List<string> endings = entry.Result.Fates.Select(f => StoryNarration.Fate(f, ScreenText.Language)).ToList();
        IReadOnlyList<int> untouched = entry.Result.Untouched;
        // Only the first count in Untouched is read, and a zero adds no line.
        if (untouched.Count > 0 && untouched[0] > 0)
        {
            endings.Add(untouched[0] == 1
                ? ScreenText.L("One of your champions was never knocked down.")
                : ScreenText.F($"{untouched[0]:N0} of your champions were never knocked down."));
        }
        endings.AddRange(ChronicleTournament.Afterwards(story, ScreenText.Language));

        StoryTournamentWinner winner = ChronicleTournament.WinnerOf(story);
        if (winner != null && pen.Y < pen.Bottom)
        {
            pen.Y = Field(ScreenText.L("WINNER"), winner.Name, ref pen);
            if (winner.Team && winner.Contestants.Count > 0)
                pen.Y = Para(string.Join(", ", winner.Contestants), body, ink, pen.X, pen.Right - pen.X, ref pen);
        }

        // The contest tables always run; their own bottom limit decides how much they draw.
        pen.Y = PaintContestTables(pen.Canvas, entry.Result, pen.X, pen.Right, pen.Y, pen.Bottom, u, body, label, ink, muted, rule);

        if (endings.Count > 0 && pen.Y < pen.Bottom)
        {
            // The first ending goes under the field label and the rest follow as paragraphs until
            // the sheet is full.
            pen.Y = Field(story.IsDuel || story.IsTournament ? ScreenText.L("HOW IT ENDED") : ScreenText.L("THE CHAMPIONS"),
                endings[0], ref pen);
            foreach (string ending in endings.Skip(1))
            {
                if (pen.Y >= pen.Bottom)
                    break;
                pen.Y = Para(ending, body, ink, pen.X, pen.Right - pen.X, ref pen);
            }
        }

        // The fight's pictures, two to a row, remembered for clicks.
        _chroniclePictures.Clear();
        if (thumbnails.Count > 0 && pen.Y < pen.Bottom)
        {
            pen.Y += 10f * u;
            pen.Canvas.DrawLine(rule, pen.X, pen.Y, pen.Right, pen.Y);
            pen.Y += 10f * u;
            using var border = new Pen(Color.FromArgb(150, BookTheme.Gilt), 0.8f * u);
            using var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0));
            for (int row = 0; row < thumbnails.Count; row += 2)
            {
                float rowHeight = 0f;
                for (int column = 0; column < 2 && row + column < thumbnails.Count; column++)
                {
                    var (path, thumbnail) = thumbnails[row + column];
                    var place = new RectangleF(pen.X + column * (thumbnail.Width + gap), pen.Y, thumbnail.Width, thumbnail.Height);
                    // A faint shadow offset 2 units down and right sits under each picture before
                    // the picture and its gilt border.
                    pen.Canvas.FillRectangle(shadow, place.Left + 2f * u, place.Top + 2f * u, place.Width, place.Height);
                    pen.Canvas.DrawImage(thumbnail, place);
                    pen.Canvas.DrawRectangle(border, place.Left, place.Top, place.Width, place.Height);
                    _chroniclePictures.Add((place, path));
                    rowHeight = Math.Max(rowHeight, place.Height);
                }
                pen.Y += rowHeight + gap;
            }
        }

        float wordsHeight = pen.Y;
        // The scroll limit is how far the written words overrun the window: 900 written in a 400
        // window allows 500. Clamping keeps an old scroll valid when a shorter battle is chosen.
        _chronicleScrollMax = Math.Max(0f, wordsHeight - shownHeight);
        _chronicleScroll = Math.Clamp(_chronicleScroll, 0f, _chronicleScrollMax);
        // The two flags tell ShowScrolled whether words lie hidden above and below the window.
        ShowScrolled(g, words, new RectangleF(pageLeft, wordsTop, words.Width, shownHeight), _chronicleScroll,
            _chronicleScroll > 0f, _chronicleScroll < _chronicleScrollMax, 18f * u);
        return true;
    }

    internal void ExerciseChronicleScroll(Action<string> save)
    {
        // Picks the battle with the most fates, counting a war as four more, as the likeliest to
        // overflow. Casting to int? makes an empty chronicle yield null instead of battle 0, and
        // the stable sort lets the earliest battle win ties.
        int? busiest = Enumerable.Range(0, _chronicle.Count)
            .OrderByDescending(i => _chronicle[i].Result.Fates.Count + (_chronicle[i].War == null ? 0 : 4))
            .Cast<int?>()
            .FirstOrDefault();
        if (busiest is not int battle)
            return;

        ShowTab(ChronicleTab, false, false);
        ChooseBattle(battle);
        // A copy keeps the page as it was before scrolling for the pixel comparisons below.
        var before = (Bitmap)Illumination(ChronicleTab).Clone();
        try
        {
            // A battle whose words fit has nothing to scroll, so the check ends without failing.
            if (_chronicleScrollMax <= 0f)
                return;
            Point middle = Point.Round(new PointF(ArtLeaf.Left + ArtLeaf.Width / 2f, ArtLeaf.Top + ArtLeaf.Height / 2f));
            // A negative wheel delta scrolls down, so the scroll offset must rise above zero.
            if (!ScrollChronicle(middle, -360) || _chronicleScroll <= 0f)
                throw new InvalidOperationException(ScreenText.L("The wheel did not scroll the chronicle's facing page."));
            save("battles-scrolled");
            Bitmap after = Illumination(ChronicleTab);

            // Above the words nothing may move.
            int above = (int)(_chronicleWordsTop - ArtLeaf.Top) - 2;
            for (int y = 4; y < above; y += 7)
            {
                for (int x = 4; x < before.Width - 4; x += 11)
                {
                    if (before.GetPixel(x, y) != after.GetPixel(x, y))
                        throw new InvalidOperationException(ScreenText.F($"Scrolling the chronicle's words moved the page above them, at {x}, {y}."));
                }
            }

            // The words themselves must.
            int wordsFrom = (int)(_chronicleWordsTop - ArtLeaf.Top) + 4;
            int wordsTo = Math.Min(before.Height - 4, wordsFrom + (int)(40f * BookUnit));
            int changed = 0;
            for (int y = wordsFrom; y < wordsTo; y += 3)
            {
                for (int x = 4; x < before.Width - 4; x += 5)
                {
                    if (before.GetPixel(x, y) != after.GetPixel(x, y))
                        changed++;
                }
            }
            if (changed == 0)
                throw new InvalidOperationException(ScreenText.L("Scrolling the chronicle's words left its two sides where they were."));

            // A delta far past any scroll range scrolls up to the limit, and the clamp must land
            // exactly on the top.
            ScrollChronicle(middle, 120000);
            if (_chronicleScroll != 0f)
                throw new InvalidOperationException(ScreenText.L("The wheel did not bring the chronicle's facing page back to its top."));
        }
        finally
        {
            before.Dispose();
            // Going back to battle 0 leaves the chronicle on its first entry whatever the check
            // did.
            ChooseBattle(0);
        }
    }

    internal string ExerciseChroniclePictures(Action<string> save, Func<Bitmap> frame)
    {
        // Finds the first battle that kept pictures, or -1 when none did.
        int withPictures = Enumerable.Range(0, _chronicle.Count).FirstOrDefault(i => _chronicle[i].Pictures.Count > 0, -1);

        // Whether the screen shows the picture inside the given bounds, sampled on a ten by ten grid.
        static bool Shows(Bitmap shown, Image picture, RectangleF bounds)
        {
            using var original = new Bitmap(picture);
            long difference = 0L;
            for (int row = 1; row < 10; row++)
            {
                for (int column = 1; column < 10; column++)
                {
                    Color onScreen = shown.GetPixel((int)(bounds.Left + bounds.Width * column / 10f), (int)(bounds.Top + bounds.Height * row / 10f));
                    Color inPicture = original.GetPixel(original.Width * column / 10, original.Height * row / 10);
                    difference += Math.Abs(onScreen.R - inPicture.R) + Math.Abs(onScreen.G - inPicture.G) + Math.Abs(onScreen.B - inPicture.B);
                }
            }
            // Nine by nine samples of three channels make 243 differences, so this passes when the
            // average channel differs by less than 16.
            return difference / 243d < 16d;
        }

        if (withPictures < 0)
            return ScreenText.L("Chronicle pictures: no fight kept any, so none was opened.\n");

        ShowTab(ChronicleTab, false, false);
        ChooseBattle(withPictures);
        try
        {
            IReadOnlyList<string> pictures = _chronicle[withPictures].Pictures;
            Illumination(ChronicleTab);
            // One click rectangle must exist for each kept picture, which holds only if the sheet
            // had room for all of them.
            if (_chroniclePictures.Count != pictures.Count)
                throw new InvalidOperationException(ScreenText.F($"The chronicle's page drew {_chroniclePictures.Count} of the {pictures.Count} pictures its fight kept."));

            Point middle = Point.Round(new PointF(ArtLeaf.Left + ArtLeaf.Width / 2f, ArtLeaf.Top + ArtLeaf.Height / 2f));
            // Scrolling far down puts the last row of pictures inside the window before it is
            // clicked.
            ScrollChronicle(middle, -120000);
            Illumination(ChronicleTab);
            save("battles-pictures");

            int last = _chroniclePictures.Count - 1;
            RectangleF drawn = _chroniclePictures[last].Item1;
            // Maps the last picture's centre from sheet coordinates onto the screen by adding the
            // words' left and top and taking away the scroll.
            Point click = Point.Round(new PointF(_chronicleWordsLeft + drawn.Left + drawn.Width / 2f,
                _chronicleWordsTop + drawn.Top + drawn.Height / 2f - _chronicleScroll));
            if (ChroniclePictureAt(click) != last)
                throw new InvalidOperationException(ScreenText.F($"The last picture is not under {click}, where the page drew it."));

            if (!BookClick(click) || _pictureView is not { Visible: true } view)
                throw new InvalidOperationException(ScreenText.L("A click on the chronicle's last picture did not show it over the book."));
            // The opened picture must be at least twice as wide as its thumbnail.
            if (view.PictureBounds.Width < drawn.Width * 2f)
                throw new InvalidOperationException(ScreenText.F($"The picture over the book is {view.PictureBounds.Width:0} wide, not much bigger than its {drawn.Width:0} on the page."));

            using (Bitmap shown = frame())
            using (Image picture = LoadPicture(pictures[last]))
            {
                if (picture == null || !Shows(shown, picture, view.PictureBounds))
                    throw new InvalidOperationException(ScreenText.L("What is over the book is not the picture that was clicked."));
            }
            save("battles-picture-open");

            // A left click at (10, 10) on the opened picture.
            SendMessage(view.Handle, 0x0201, 1, 655370);
            SendMessage(view.Handle, 0x0202, IntPtr.Zero, 655370);
            if (view.Visible)
                throw new InvalidOperationException(ScreenText.L("A click on the picture over the book did not put it away."));

            // The picture is opened again so Escape can be tried as the second way to close it.
            BookClick(click);
            Message escape = Message.Create(view.Handle, 0x0100, (nint)Keys.Escape, IntPtr.Zero);
            view.PreProcessMessage(ref escape);
            // The main window must stay visible, so Escape closes only the picture.
            if (view.Visible || !Visible)
                throw new InvalidOperationException(ScreenText.L("Escape did not put the picture away, or took the window with it."));

            return ScreenText.F($"Chronicle pictures: {pictures.Count} drawn under the champions of {_chronicle[withPictures].Story.Title}; the last opened over the book ")
                + $"{view.PictureBounds.Width:0} wide (on the page {drawn.Width:0}), put away by a click and by Escape.\n";
        }
        finally
        {
            // Closing the picture in finally leaves nothing over the book if a check threw.
            CloseChroniclePicture();
            ChooseBattle(0);
        }
    }

    internal string ExerciseChronicleTextSize(Action<string> save)
    {
        if (_chronicle.Count == 0)
            return ScreenText.L("Chronicle text size: no battle to read.\n");

        // The user's scale is kept so finally can put it back whatever happens.
        double scale = _settings.UiTextScale;
        ShowTab(ChronicleTab, false, false);
        ChooseBattle(0);
        Illumination(ChronicleTab);
        float before = _chronicleWordsTop;
        try
        {
            // Raises the text by 0.3, but never beyond 1.8 times.
            _settings.UiTextScale = Math.Min(1.8, _settings.TextScale + 0.3);
            // Resettling relays out the book for the new scale before the page is painted again.
            Resettle(true);
            ShowTab(ChronicleTab, false, false);
            ChooseBattle(0);
            Illumination(ChronicleTab);
            float after = _chronicleWordsTop;
            // Larger type pushes down the top line, heading and place line, so the words must
            // start at least 10 units lower.
            if (after < before + 10f * BookUnit)
                throw new InvalidOperationException(ScreenText.F($"The facing page's words did not grow with the text: under the place at {after:0} at {_settings.TextScale:0.##} times, {before:0} at {scale:0.##}."));
            save("battles-text-bigger");
            return $"Chronicle text size: the words under the place begin at {after:0} at {_settings.TextScale:0.##} times the text, {before:0} at {scale:0.##}.\n";
        }
        finally
        {
            _settings.UiTextScale = scale;
            Resettle(true);
            ChooseBattle(0);
        }
    }
}
