using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Orchestration;

namespace JalleDex.Host
{
    internal sealed partial class MainWindow : Form, IMessageFilter
    {
        /// <summary>
        /// Checks the chronicle's list of rulers: the newest dynasty heads it, its first ruler's
        /// battles are open under him, a click on him shuts them and a second click opens them
        /// again, and a click on one of his battles chooses it. The first battle is chosen again
        /// at the end.
        /// </summary>
        /// <param name="save">Keeps a picture of the window under the given name.</param>
        internal string ExerciseChronicleRulers(Action<string> save)
        {
            // The click goes to the middle of the line, so it lands inside it whatever the line's
            // height.
            void Click(Rectangle line) => _chronicleList.ClickAt(line.Top + line.Height / 2);

            // Starting from the first battle with the list shown from its top gives every check
            // the same starting state. The finally block returns to that state even when a check
            // fails.
            ShowTab(ChronicleTab, false, false);
            ChooseBattle(0);
            _chronicleList.Show(_chronicle, 0);
            try
            {
                var shelves = ChronicleRulers.Of(_chronicle);
                var opened = _chronicleList.Lines;
                if (shelves.Dynasties.Count == 0)
                {
                    // With no dynasties, the list must be flat: exactly one battle line for each
                    // entry.
                    if (opened.Count != _chronicle.Count || opened.Any(line => line.Kind != "Battle"))
                        throw new InvalidOperationException(ScreenText.L("With no ruler kept, the list is not the battles one under another as it was."));
                    return ScreenText.L("Chronicle rulers: none kept, and the list is the battles one under another as it was.\n");
                }
                var first = shelves.Dynasties[0];
                if (opened[0].Kind != "Heading" || opened[0].Text != ChronicleWords.DynastyHeading(first.Name, ScreenText.Language))
                    throw new InvalidOperationException($"The list does not open with its newest dynasty's name: \"{opened[0].Text}\".");
                var ruler = first.Rulers[0];
                var named = ChronicleWords.Ruler(ruler, ScreenText.Language);
                var named_at = opened.ToList().FindIndex(line => line.Kind == "Ruler" && line.Text == named);
                // All of the next Entries.Count lines must be his battles.
                if (named_at < 0
                    || opened.Skip(named_at + 1).Take(ruler.Entries.Count).Count(line => ruler.Entries.Contains(line.Entry)) != ruler.Entries.Count)
                    throw new InvalidOperationException(ScreenText.F($"{named} is not open with his {ruler.Entries.Count} battles under him, the newest being his."));
                save("battles-rulers");

                Click(opened[named_at].Line);
                var shut = _chronicleList.Lines;
                // The list must shrink by exactly his battles, and none of them may remain.
                if (shut.Count != opened.Count - ruler.Entries.Count || shut.Any(line => line.Kind == "Battle" && ruler.Entries.Contains(line.Entry)))
                    throw new InvalidOperationException(ScreenText.F($"A click on {named} did not shut his battles."));
                // Shutting removes only lines after the ruler, so he keeps his index and
                // shut[named_at] is still his line.
                Click(shut[named_at].Line);
                var reopened = _chronicleList.Lines;
                if (reopened.Count != opened.Count)
                    throw new InvalidOperationException(ScreenText.F($"A second click on {named} did not open his battles again."));

                // His battles fill named_at + 1 through named_at + count, so this picks the last
                // line under him.
                var kept = reopened[named_at + ruler.Entries.Count];
                Click(kept.Line);
                if (_chosenBattle != _chronicle[kept.Entry].Story.BattleId)
                    throw new InvalidOperationException(ScreenText.F($"A click on {_chronicle[kept.Entry].Story.Title} under {named} did not choose it."));

                Illumination(ChronicleTab);
                save("battles-ruler-chosen");
                return ScreenText.F($"Chronicle rulers: {shelves.Dynasties.Count} {(shelves.Dynasties.Count == 1 ? ScreenText.A("dynasty") : ScreenText.A("dynasties"))}, ")
                    + ScreenText.F($"{shelves.Dynasties.Sum(d => d.Rulers.Count)} ruler(s), {shelves.Earlier.Count} earlier battle(s); ")
                    + $"{named} shut and opened by a click, and {_chronicle[kept.Entry].Story.Title} chosen from under him.\n";
            }
            finally
            {
                ChooseBattle(0);
                _chronicleList.Show(_chronicle, 0);
            }
        }

        /// <summary>
        /// Draws a sheet, scrolled by <paramref name="scroll"/>, into <paramref name="to"/>, fading its
        /// top and bottom edges in eight bands where <paramref name="fadeTop"/> and
        /// <paramref name="fadeBottom"/> ask for it.
        /// </summary>
        private static void ShowScrolled(Graphics g, Bitmap sheet, RectangleF to, float scroll, bool fadeTop, bool fadeBottom, float fade)
        {
            void Band(float from, float until, float alpha)
            {
                // Bands of no height are skipped. This happens when a fade is off or the fade is
                // zero.
                if (until - from <= 0)
                    return;
                using var faded = new ImageAttributes();
                // A new ColorMatrix is the identity, so setting Matrix33 scales only the alpha.
                faded.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
                // The source is taken 1:1 from the sheet at scroll + from, so the source rectangle
                // has the destination's width and height.
                g.DrawImage(sheet, Rectangle.Round(new RectangleF(to.Left, to.Top + from, to.Width, until - from)),
                    0, scroll + from, to.Width, until - from, GraphicsUnit.Pixel, faded);
            }
            // Nothing is drawn under one pixel tall.
            if (to.Height < 1)
                return;
            // The fade is capped at a third of the height, so the two fades leave at least a third
            // at full strength. For example, a height of 90 with a fade of 40 fades 30 at each
            // end.
            fade = Math.Min(fade, to.Height / 3);
            var state = g.Save();
            // Nearest-neighbour sampling with a half-pixel offset keeps the 1:1 copy from blurring
            // at the band joins.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            var fadeTop_ = fadeTop ? fade : 0;
            var fadeBottom_ = fadeBottom ? fade : 0;
            Band(fadeTop_, to.Height - fadeBottom_, 1);
            for (var k = 0; k < 8; k++)
            {
                // Band k spans fade * k / 8 to fade * (k + 1) / 8 at alpha (k + 0.5) / 8. With a
                // fade of 24, that gives 3-pixel bands running from 0.0625 at the edge to 0.9375
                // beside the full band.
                if (fadeTop) Band(fade * k / 8, fade * (k + 1) / 8, (k + 0.5f) / 8f);
                // The same bands, mirrored up from the bottom edge.
                if (fadeBottom) Band(to.Height - fade * (k + 1) / 8, to.Height - fade * k / 8, (k + 0.5f) / 8f);
            }
            g.Restore(state);
        }

        /// <summary>The plain plural: the word, with an "s" unless the count is one.</summary>
        private static string Plural(int count, string word) => count == 1 ? word : word + "s";

        /// <summary>
        /// The archery table's columns, as shares of the width: the number's column is as wide as
        /// its heading or two figures need, within a twentieth and a fifth.
        /// </summary>
        private static float[] ArcheryColumns(Graphics canvas, float width, float unit, Font body, Font label)
        {
            // The 6 units are the same inset PaintTable takes from each cell's width.
            var number = Math.Max(canvas.MeasureString(ScreenText.L("No."), label).Width, canvas.MeasureString("88", body).Width) + 6 * unit;
            // The number's share is clamped between 0.05 and 0.2, and the other edges stay fixed.
            // For example, 30 pixels in a width of 400 gives 0.075. There is one edge more than
            // there are cells.
            return [
                0, System.Math.Min(0.2f, System.Math.Max(0.05f, number / width)), 0.49f, 0.61f, 0.8f, 1,
            ];
        }

        private static string[] ArcheryHeaders() => [
                ScreenText.L("No."), ScreenText.L("Contestant"), ScreenText.L("Hits / 12"), ScreenText.L("Shoot-offs"),
                ScreenText.L("Shooting time"),
            ];

        private static string[] ArcheryCells(StoryArcheryStanding row, int index) => [
                (index + 1).ToString(), row.Name, row.Points.ToString(),
                row.ShootOffScores.Count == 0 ? "—" : string.Join(" · ", row.ShootOffScores),
                ChronicleArchery.ShootingTime(row.ShootingSeconds),
            ];

        private static string[] JoustHeaders() => [
                ScreenText.L("Rider"), ScreenText.L("Lance hits / 3"), ScreenText.L("Unhorsed"), ScreenText.L("Knocked out"),
                ScreenText.L("Disqualified"),
            ];

        private static string[] JoustCells(StoryJoustRider rider) => [
                rider.Name, rider.Points.ToString(), Yes(rider.Unhorsed), Yes(rider.KnockedOut), Yes(rider.Disqualified),
            ];

        /// <summary>The answer to a question: a yes, or a dash.</summary>
        private static string Yes(bool yes) => yes ? ScreenText.L("yes") : "—";

        /// <summary>
        /// One of the old battle's little tables' rows: as tall as its tallest cell's text asks.
        /// </summary>
        private static float TableRowHeight(Graphics canvas, IReadOnlyList<string> text, Font font, float width, float unit, IReadOnlyList<float> columns)
        {
            var height = font.GetHeight(canvas);
            for (var i = 0; i < text.Count; i++)
            {
                // Cell i runs between columns[i] and columns[i + 1], so columns needs one entry
                // more than text. The 6 units match the width DrawRow draws into.
                var column = width * (columns[i + 1] - columns[i]) - 6 * unit;
                // A width of at least 1 keeps a narrow column from asking MeasureString for zero
                // or negative room.
                height = Math.Max(height, canvas.MeasureString(text[i], font, Math.Max(1, (int)column)).Height);
            }
            // The 8 units are 4 above the text and 4 below it, as DrawRow places it.
            return height + 8 * unit;
        }

        /// <summary>
        /// The height the old battle's tables take: its archery standings and its joust's scores,
        /// where it has them.
        /// </summary>
        private static float ContestTablesHeight(Graphics canvas, StoryResult result, float width, float unit, Font body, Font label)
        {
            var height = 0f;
            // A missing or empty list adds nothing. These conditions must match
            // PaintContestTables.
            if (result.ArcheryStandings is { Count: > 0 } archery)
                height += TableHeight(canvas, null, ArcheryHeaders(),
                    [.. archery.Select(ArcheryCells)],
                    ArcheryColumns(canvas, width, unit, body, label), width, unit, body, label);
            if (result.Joust is { Riders.Count: > 0 } joust)
                height += TableHeight(canvas, ChronicleJoust.Decided(joust, ScreenText.Language), JoustHeaders(),
                    [.. joust.Riders.Select(JoustCells)], JoustColumns, width, unit, body, label);
            return height;
        }

        /// <summary>
        /// Paints the old battle's tables (<see cref="ContestTablesHeight"/>) and returns where they end.
        /// </summary>
        private static float PaintContestTables(Graphics canvas, StoryResult result, float x, float right,
            float y, float bottom, float unit, Font body, Font label, Brush ink, Brush muted, Pen rule)
        {
            if (result.ArcheryStandings is { Count: > 0 } archery)
                y = PaintTable(canvas, ScreenText.L("ARCHERY STANDINGS"), null, ArcheryHeaders(),
                    [.. archery.Select(ArcheryCells)], ArcheryColumns(canvas, right - x, unit, body, label), x, right, y, bottom, unit, body, label, ink, muted, rule);
            if (result.Joust is { Riders.Count: > 0 } joust)
                y = PaintTable(canvas, ScreenText.L("JOUST SCORES"), ChronicleJoust.Decided(joust, ScreenText.Language), JoustHeaders(),
                    [.. joust.Riders.Select(JoustCells)], JoustColumns, x, right, y, bottom, unit, body, label, ink, muted, rule);
            return y;
        }

        /// <summary>
        /// The 19 units are the 8 above the heading, the 6 under it and the 5 after the table in
        /// PaintTable, and a note adds its 4 units below it. Each step here must match a step
        /// there, or the measured height will not match the painted one.
        /// </summary>
        private static float TableHeight(Graphics canvas, string? note, IReadOnlyList<string> headers, IReadOnlyList<string[]> rows,
            IReadOnlyList<float> columns, float width, float unit, Font body, Font label) =>
            19 * unit + label.GetHeight(canvas)
            + (note is null ? 0 : canvas.MeasureString(note, body, Math.Max(1, (int)width)).Height + 4 * unit)
            + TableRowHeight(canvas, headers, label, width, unit, columns)
            + rows.Sum(row => TableRowHeight(canvas, row, body, width, unit, columns));

        /// <summary>
        /// Paints one of the chronicle's tables under its heading, with its note if it has one,
        /// stops at the first row that starts below <paramref name="bottom"/>, and returns where
        /// it ends.
        /// </summary>
        private static float PaintTable(Graphics canvas, string heading, string? note, IReadOnlyList<string> headers, IReadOnlyList<string[]> rows,
            IReadOnlyList<float> columns, float x, float right, float y, float bottom, float unit, Font body, Font label, Brush ink, Brush muted, Pen rule)
        {
            var width = right - x;
            // What one row shows, cut within it rather than taken into the next.
            void DrawRow(IReadOnlyList<string> text, Font font, Brush brush)
            {
                // The last row is cut at the bottom rather than run past it.
                var height = Math.Min(TableRowHeight(canvas, text, font, width, unit, columns), bottom - y);
                // Text that does not fit ends in an ellipsis at a word.
                using var cut = new StringFormat { Trimming = StringTrimming.EllipsisWord };
                for (var i = 0; i < text.Count; i++)
                {
                    var column = new RectangleF(x + width * columns[i], y + 4 * unit,
                        Math.Max(1, width * (columns[i + 1] - columns[i]) - 6 * unit), Math.Max(1, height - 8 * unit));
                    canvas.DrawString(text[i], font, brush, column, cut);
                }
                y += height;
            }
            y += 8 * unit;
            canvas.DrawString(heading, label, muted, x, y);
            y += label.GetHeight(canvas) + 6 * unit;
            if (note is not null && y < bottom)
            {
                var height = Math.Min(canvas.MeasureString(note, body, Math.Max(1, (int)width)).Height, bottom - y);
                canvas.DrawString(note, body, ink, new RectangleF(x, y, width, height));
                y += height + 4 * unit;
            }
            DrawRow(headers, label, muted);
            canvas.DrawLine(rule, x, y, right, y);
            foreach (var line in rows)
            {
                // No row starts at or below the bottom.
                if (y >= bottom)
                    break;
                DrawRow(line, body, ink);
                canvas.DrawLine(rule, x, y, right, y);
            }
            return y + 5 * unit;
        }

        /// <summary>Forgets the old battles' banners, disposing them.</summary>
        private void ForgetChronicleBanners()
        {
            // Entries may be null for banners that could not be had.
            foreach (var image in _chronicleBanners.Values)
                image?.Dispose();
            _chronicleBanners.Clear();
        }

        /// <summary>
        /// The chronicle's banner for a side: read from the file the entry keeps for it, or, in
        /// the preview, painted from the story's own banner; none where there is neither. The
        /// answer is kept until the banners are forgotten.
        /// </summary>
        private System.Drawing.Image? ChronicleBanner(ChronicleEntry entry, SideRole role)
        {
            var key = entry.File + "|" + role;
            if (_chronicleBanners.TryGetValue(key, out var image)) return image;
            System.Drawing.Image? made = null;
            if (entry.Banners.TryGetValue(role, out var file))
                made = ReadChronicleBanner(file, ScreenText.F($"{role} banner"));
            else if (_preview)
            {
                if (entry.Story.Sides.FirstOrDefault(side => side.Role == role)?.Banner is { } banner)
                    made = ChronicleBannerPainting.PaintNow(banner);
            }
            // A null answer is stored too, so a missing or unreadable banner is not read again
            // until the banners are forgotten.
            _chronicleBanners[key] = made;
            return made;
        }

        /// <summary>
        /// The chronicle's banner for one of a side's realms: read from the file the entry keeps
        /// for it, or, in the preview, painted from the story's own realm banner; none where there
        /// is neither. The answer is kept until the banners are forgotten.
        /// </summary>
        private System.Drawing.Image? ChronicleRealmBanner(ChronicleEntry entry, SideRole role, int realm)
        {
            var key = entry.File + "|" + role + "|" + realm;
            if (_chronicleBanners.TryGetValue(key, out var image)) return image;
            System.Drawing.Image? made = null;
            if (entry.RealmBanners.TryGetValue((role, realm), out var file))
                made = ReadChronicleBanner(file, ScreenText.F($"{role} realm {realm} banner"));
            else if (_preview)
            {
                var realms = entry.Story.Sides.FirstOrDefault(side => side.Role == role)?.Realms;
                if (realms is not null && realm < realms.Count && realms[realm].Banner is { } banner)
                    made = ChronicleBannerPainting.PaintNow(banner);
            }
            _chronicleBanners[key] = made;
            return made;
        }

        private static System.Drawing.Image? ReadChronicleBanner(string file, string what)
        {
            try
            {
                // Files over 4 << 20 bytes (4 MiB) are not read, and no banner is shown for them.
                if (new FileInfo(file).Length <= 4 << 20)
                {
                    // The bytes are copied into memory so the file is not held open. The image is
                    // copied into a new Bitmap because an image read from a stream needs that
                    // stream for its whole life, and this one is disposed on return.
                    using var stream = new MemoryStream(File.ReadAllBytes(file));
                    using var image = System.Drawing.Image.FromStream(stream);
                    return new System.Drawing.Bitmap(image);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException)
            {
                HostLog.Debug($"The chronicle's {what} could not be read: {error.Message}");
            }
            return null;
        }

        /// <summary>
        /// The old battle's heading: its title, its date and its verdict centred between the two
        /// sides with their shields, and where it ends.
        /// </summary>
        /// <param name="top">Where the heading begins.</param>
        private float PaintChronicleHeading(Graphics g, ChronicleEntry entry, float top, float u, float tu)
        {
            var page = ArtLeaf;
            var margin = (_shogunsBook ? 72 : 64) * u;
            var left = page.Left + margin;
            var width = page.Width - 2 * margin;
            // Each side takes 29% of the width, and the centre takes the rest less a 5-unit gap on
            // each side. For example, a width of 500 gives sides of 145 and a centre of 200.
            var sideWidth = width * 0.29f;
            var centreWidth = width - 2 * sideWidth - 10 * u;
            var centre = new RectangleF(left + sideWidth + 5 * u, top, centreWidth, 1);
            // The shield is at most 48 units wide and under half its side. Its height is 1.46
            // times that, so 48 gives 70.08.
            var shieldWidth = Math.Min(48 * u, sideWidth * 0.47f);
            var shieldHeight = shieldWidth * 1.46f;
            var nameWidth = Math.Max(1, sideWidth - shieldWidth - 6 * u);
            // Where a side's name has too little room beside its shield, it goes above it.
            var stackedSides = nameWidth < 70 * tu;

            using var nameFont = new Font(ScreenText.FontFamily, 10 * tu, FontStyle.Regular, GraphicsUnit.Pixel);
            using var title = new Font(ScreenText.FontFamily, 14 * tu, FontStyle.Italic, GraphicsUnit.Pixel);
            using var dateFont = new Font(LocalizedFontFamily, 9 * tu, FontStyle.Regular, GraphicsUnit.Pixel);
            using var outcome = new Font(ScreenText.FontFamily, 10 * tu, FontStyle.Bold, GraphicsUnit.Pixel);
            using var ink = new SolidBrush(BookTheme.Ink);
            using var muted = new SolidBrush(BookTheme.Muted);
            using var mark = new SolidBrush(entry.Won ? Good : BookTheme.Rubric);
            using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            var story = entry.Story;
            var yours = story.Sides.FirstOrDefault(side => side.IsYours);
            var theirs = story.Sides.FirstOrDefault(side => !side.IsYours);

            var headingTitle = StoryNarration.TitleOnPage(story, ScreenText.Language);
            // The text is measured at the centre's width so it wraps as it will when drawn.
            var heading = g.MeasureString(headingTitle, title, (int)centre.Width).Height;
            var date = story.DateInLanguage(_languageText.Language) ?? ScreenText.L("the day is not known");
            var dateHeight = g.MeasureString(date, dateFont, (int)centre.Width).Height;
            var verdictHeight = outcome.GetHeight(g);
            // The 7 units are the 3 and 4 added after the title and the date below.
            var centreHeight = heading + dateHeight + verdictHeight + 7 * u;
            // DefaultIfEmpty makes the height 0 when there are no sides, where Max alone would
            // throw.
            var sideHeight = (new[] { yours, theirs }).Where(side => side is not null)
                .Select(side => SideBannerHeight(side!, sideWidth, shieldHeight, nameFont, nameFont, u, stackedSides)).DefaultIfEmpty().Max();
            // Stacked names sit above the shield, so its height and a 5-unit gap are added.
            if (stackedSides)
                sideHeight += shieldHeight + 5 * u;
            // The heading is as tall as its tallest part, plus 16 text units.
            var height = Math.Max(Math.Max(shieldHeight, sideHeight), centreHeight) + 16 * tu;

            // The title, the date and the verdict, centred in the middle column.
            var shownTop = top + (height - centreHeight) / 2;
            g.DrawString(headingTitle, title, ink, new RectangleF(centre.Left, shownTop, centre.Width, heading), centred);
            shownTop += heading + 3 * u;
            g.DrawString(date, dateFont, muted, new RectangleF(centre.Left, shownTop, centre.Width, dateHeight), centred);
            shownTop += dateHeight + 4 * u;
            g.DrawString(entry.Won ? ScreenText.L("VICTORY") : ScreenText.L("DEFEAT"), outcome, mark, new RectangleF(centre.Left, shownTop, centre.Width, verdictHeight), centred);

            PaintChronicleSide(g, entry, yours, left, false, top, height, sideHeight, u, sideWidth, shieldWidth, shieldHeight, nameWidth, stackedSides, nameFont, ink, centred);
            // The other side takes the right-hand column.
            PaintChronicleSide(g, entry, theirs, left + width - sideWidth, true, top, height, sideHeight, u, sideWidth, shieldWidth, shieldHeight, nameWidth, stackedSides, nameFont, ink, centred);
            return top + height;
        }

        /// <summary>
        /// A shield's outline, rimmed in gilt, with the banner clipped into it, or a question mark
        /// where there is none.
        /// </summary>
        private static void PaintChronicleShield(Graphics g, System.Drawing.Image? image, RectangleF box, float u)
        {
            using var path = new GraphicsPath();
            path.AddLine(box.Left, box.Top, box.Right, box.Top);
            path.AddBezier(box.Right, box.Top, box.Right, box.Top + box.Height * .65f, box.Right - box.Width * .1f, box.Bottom - box.Height * .2f, box.Left + box.Width / 2, box.Bottom);
            path.AddBezier(box.Left + box.Width / 2, box.Bottom, box.Left + box.Width * .1f, box.Bottom - box.Height * .2f, box.Left, box.Top + box.Height * .65f, box.Left, box.Top);
            path.CloseFigure();
            // The faint gilt ground lies under the banner, so it shows through any transparent
            // part.
            using var ground = new SolidBrush(System.Drawing.Color.FromArgb(24, BookTheme.Gilt));
            // The rim is fainter where there is no banner.
            using var rim = new Pen(System.Drawing.Color.FromArgb(image is null ? 85 : 190, BookTheme.Gilt), 1 * u);
            g.FillPath(ground, path);
            if (image is not null)
            {
                var state = g.Save();
                // Intersecting keeps the banner inside both the shield and any clip already set.
                g.SetClip(path, CombineMode.Intersect);
                g.DrawImage(image, box);
                g.Restore(state);
            }
            else
                using (var no = new Font(ScreenText.FontFamily, 13 * u, FontStyle.Italic, GraphicsUnit.Pixel))
                using (var muted = new SolidBrush(System.Drawing.Color.FromArgb(100, BookTheme.Muted)))
                using (var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString("?", no, muted, box, centred);
            // The rim is drawn last so it covers the banner's edges.
            g.DrawPath(rim, path);
        }
    }
}
