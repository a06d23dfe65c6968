using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using JalleDex.Core;
using JalleDex.Orchestration;
using System.Text.Json;
using System.Windows.Forms;

namespace JalleDex.Host;

/// <summary>
/// The launcher window, drawn as a book: a leather or lacquer binding carrying the chapter tabs, the fold
/// tab and the window controls, with chapter headings on the reading leaf, illuminations on the art leaf
/// and leaves that bend about the binding as they turn.
/// </summary>
internal sealed partial class MainWindow : Form, IMessageFilter
{
	private void PaintChapter(Graphics g)
	{
		RectangleF leaf = ReadingLeaf;
		float u = BookUnit;
		float left = leaf.Left + (_shogunsBook ? 105 : 59) * u;
		using var rubric = new SolidBrush(BookTheme.Rubric);
		using var muted = new SolidBrush(BookTheme.Muted);
		using var index = new Font(LocalizedFontFamily, 10 * u, GraphicsUnit.Pixel);
		float center = left + 14 * u;
		string label = _prologue ? T("book.prologue") : T("book.chapter", [("number", Numerals[_tab])]);
		float indexTop = leaf.Top + (_shogunsBook ? 54 : 52) * u;
		if (_shogunsBook)
		{
			// the Shogun's Blade sets its chapter label at the indent, the heading close beneath it.
			g.DrawString(label, index, rubric, center, indexTop);
		}
		else
		{
			// The other cover's chapter label centres over the reading leaf instead of indenting.
			using var centredLabel = new StringFormat { Alignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip };
			g.DrawString(label, index, rubric,
				new RectangleF(leaf.Left, indexTop, leaf.Width, 15 * u), centredLabel);
			float labelWidth = g.MeasureString(label, index).Width;
			// This records where the centred label actually falls, measured with the same font.
			_chapterLine = new(leaf.Left + (leaf.Width - labelWidth) / 2, indexTop,
				labelWidth, index.GetHeight(g));
		}
		PaintChapterTitle(g, _prologue ? PrologueChapterTitle(_prologueChapter) : TranslatedChapter(_tab),
			new RectangleF(center - 2 * u, leaf.Top + (_shogunsBook ? 70 : 58) * u,
				leaf.Width - (_shogunsBook ? 166 : 112) * u, (_shogunsBook ? 43 : 70) * u), u);

		float rulerY = leaf.Top + (_shogunsBook ? 118 : 137) * u;
		using (var thin = new Pen(Color.FromArgb(105, BookTheme.Gilt), 0.8f * u))
			g.DrawLine(thin, center, rulerY, Binding - 35 * u, rulerY);

		// the colophon reads the book's name, letter-spaced, with the folio numeral centred on the same line...
		float footerTop = leaf.Bottom - (_shogunsBook ? 72 : 60) * u;
		// Joining the characters with spaces gives the letter-spacing.
		g.DrawString(string.Join(" ", BookName.ToUpperInvariant().ToCharArray()), index, muted, center, footerTop);
		Centre(g, Numerals[Leaf], index, muted, new RectangleF(leaf.Left, footerTop, leaf.Width, 15 * u));
		// ...and the leaf turns by the ‹ › marks set beside the binding, dimmed at either end of the book.
		float gutter = _shogunsBook ? 30 * u : 0;  // the Shogun's Blade keeps a wider gutter
		_previousPage = new(Binding - 95 * u - gutter, footerTop - 6 * u, 27 * u, 24 * u);
		_nextPage = new(Binding - 63 * u - gutter, footerTop - 6 * u, 27 * u, 24 * u);
		using var pageFont = new Font(ScreenText.FontFamily, 17 * u, GraphicsUnit.Pixel);
		using var spent = new SolidBrush(Color.FromArgb(70, BookTheme.Muted));
		// Each mark dims at its end of the book: ‹ at the first leaf, › at the last.
		Centre(g, "‹", pageFont, Leaf == 0 ? spent : muted, _previousPage);
		Centre(g, "›", pageFont, Leaf == LeafCount - 1 ? spent : muted, _nextPage);
	}

	// The chapter title is painted once into a bitmap and reused until its text, binding or size changes.
	private void PaintChapterTitle(Graphics g, string text, RectangleF area, float u)
	{
		// the cache keys on the text, the binding and the size.
		var key = (text, _shogunsBook, area.Size);
		// The key is compared by value, including the float size, so any change in the area's size
		// repaints the title.
		if (_chapterTitle is null || _chapterTitleKey != key)
		{
			// The previous title bitmap is released before it is replaced.
			_chapterTitle?.Dispose();
			// A Bitmap needs both sides to be at least 1, and the size is rounded up so no
			// fractional edge is cut off. The cached bitmap matches the area one to one, so the
			// draw below copies it unscaled.
			_chapterTitle = new(Math.Max(1, (int)Math.Ceiling(area.Width)), Math.Max(1, (int)Math.Ceiling(area.Height)), PixelFormat.Format32bppPArgb);
			using var painted = Graphics.FromImage(_chapterTitle);
			painted.SmoothingMode = SmoothingMode.AntiAlias;
			painted.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
			DrawChapterTitle(painted, text, new(PointF.Empty, area.Size), u);
			_chapterTitleKey = key;
		}
		g.DrawImage(_chapterTitle, area, new(PointF.Empty, area.Size), GraphicsUnit.Pixel);
	}

	private void DrawChapterTitle(Graphics g, string text, RectangleF area, float u)
	{
		// Every exit restores this saved state, which also undoes the clip.
		var save = g.Save();
		g.IntersectClip(area);
		if (_shogunsBook)
		{
			// The Shogun's Blade sets its chapter titles in its own lettering, pushed to the left of the area.
			using var ink = new SolidBrush(LacquerFoot);
			using var characters = _shogunsLettering.TitlePath(text, new RectangleF(area.Left, area.Top + 4 * u, area.Width, 31 * u), g, LocalizedFontFamily);
			using var placed = new Matrix();
			// The title path is moved so its left edge sits exactly on the area's left.
			placed.Translate(area.Left - characters.GetBounds().Left, 0);
			characters.Transform(placed);
			g.FillPath(ink, characters);
			g.Restore(save);
			return;
		}
		// The first letter is set as a capital in a framed tab; the rest of the title follows in the
		// cover's lettering.
		using var titlePath = _coverLettering.TitlePath(text[1..], 64 * u, g, LocalizedFontFamily, apart: true);
		var titleBounds = titlePath.GetBounds();
		// "Home" gets a wider capital tab and a taller title.
		bool boldTitle = text == "Home";
		// The capital tab and the title shrink together to fit the area, but never grow past full
		// size. For example, with u = 1, an area 300 wide and a title 250 wide (not "Home"): 300 /
		// (65 + 250) ≈ 0.95.
		float titleScale = Math.Min(1f, area.Width / Math.Max(1f, ((boldTitle ? 78 : 65) * u) + titleBounds.Width));
		float tabHeight = 68f * u * titleScale;
		var tab = new RectangleF(area.Left, area.Bottom - tabHeight - u, (boldTitle ? 68 : 55) * u * titleScale, tabHeight);
		using var tabFill = new SolidBrush(Color.FromArgb(33, 77, 48));
		using var scriptRound = new SolidBrush(BookTheme.LightGold);
		using var scriptEdge = new Pen(BookTheme.Gilt, 2f * Math.Max(0.4f, 0.45f * u * titleScale));
		using var scriptMark = new Pen(BookTheme.LightGold, Math.Max(0.6f, 0.6f * u * titleScale));
		g.FillRectangle(tabFill, tab);
		DrawFrame(g, tab, BookTheme.Gilt, 1.1f * u * titleScale);
		using var capital = new Font(ScreenText.FontFamily, 60 * u, FontStyle.Bold, GraphicsUnit.Pixel);
		using var drawnCapital = new GraphicsPath();
		drawnCapital.AddString(text[..1], capital.FontFamily, (int)capital.Style, capital.Size, PointF.Empty, StringFormat.GenericTypographic);
		var drawnBounds = drawnCapital.GetBounds();
		var box = RectangleF.Inflate(tab, -4 * u * titleScale, -4 * u * titleScale);
		float drawnScale = Math.Min(box.Width / drawnBounds.Width, box.Height / drawnBounds.Height);
		using (var placed = new Matrix())
		{
			// Matrix calls prepend by default, so points go through these steps in reverse: first
			// the glyph's bounds move to the origin, then they are scaled, then they are centred
			// in the box. Reordering the calls moves the capital.
			placed.Translate(box.Left + (box.Width - (drawnBounds.Width * drawnScale)) / 2, box.Top + (box.Height - (drawnBounds.Height * drawnScale)) / 2);
			placed.Scale(drawnScale, drawnScale);
			placed.Translate(-drawnBounds.Left, -drawnBounds.Top);
			drawnCapital.Transform(placed);
		}
		g.FillPath(scriptRound, drawnCapital);
		g.DrawPath(scriptMark, drawnCapital);
		using var place = new Matrix();
		float extraBold = boldTitle ? 1.28f : 1f;
		// With the scale set after the translate, the title is scaled first and then placed. Its
		// scaled left edge sits 6u right of the tab, and its scaled bottom sits on the tab's
		// bottom.
		place.Translate(tab.Right + (6 * u * titleScale) - (titleBounds.Left * titleScale), tab.Bottom - (titleBounds.Bottom * titleScale * extraBold));
		place.Scale(titleScale, titleScale * extraBold);
		titlePath.Transform(place);
		// The outline is stroked before the fill, so the fill covers the inner half of the stroke
		// and only a gilt rim shows outside the letters. Swapping these two lines would paint the
		// gilt over the lettering.
		g.DrawPath(scriptEdge, titlePath);
		g.FillPath(tabFill, titlePath);
		g.Restore(save);
	}

	private void PaintIllumination(Graphics g, int tab)
	{
		if (_prologue)
		{
			var prologuePainting = ChapterPainting(tab);
			if (prologuePainting is not null) BookPainting.Paint(g, prologuePainting, ClearMiddle());
			return;
		}
		// When battle settings are split over two pages, their leaf carries no illumination.
		if (_settings.SplitBattleSettingsOverTwoPages && Tabs[tab] == "BATTLE SETTINGS") return;
		// The Chronicle and About leaves paint themselves.
		if (PaintChronicleLeaf(g, tab) || PaintAboutLeaf(g, tab)) return;
		var painting = ChapterPainting(tab);
		if (painting is not null) BookPainting.Paint(g, painting, ClearMiddle());
	}

	/// <summary>The illumination's kept middle: the art leaf's frame, inset on every side — by
	/// <paramref name="sides"/> at the left and right when given.</summary>
	private RectangleF ClearMiddle(float? sides = null)
	{
		var frame = BookIllumination.Frame(ArtLeaf, BookUnit);
		float side = sides ?? (_shogunsBook ? 0.13f : 0.095f);
		// Only the sides take the override; the top and bottom always use the cover's own inset.
		// For example, a frame 400 wide with an inset of 0.095 loses 38 on each side.
		return RectangleF.Inflate(frame, -frame.Width * side, -frame.Height * (_shogunsBook ? 0.13f : 0.095f));
	}

	private void PaintBookTabs(Graphics g)
	{
		var r = BookBounds;
		float u = BookUnit;
		float width = 34;
		float gutter = _prologue ? 0 : 25 * u;
		// The tabs share the book's width less a 34u margin on each side and the fold tab's
		// gutter. For example, with u = 1, a width of 1000 and a gutter of 25: (1000 − 68 − 25) /
		// LeafCount.
		float tabWidth = (r.Width - 2 * width * u - gutter) / LeafCount;
		// the tabs after the third open a gap for the fold tab; in the prologue there is none, so the
		// tabs close their ranks again.
		var all = new RectangleF[LeafCount];
		for (int i = 0; i < all.Length; i++)
		{
			// No chapter tab shows as selected while the centre fold is open.
			bool selected = !_centreFoldOpen && i == Leaf;
			// Tabs after index 2 shift right by the gutter. Each tab is 5u narrower than its slot,
			// which leaves the gap between tabs.
			var d = new RectangleF(r.Left + width * u + tabWidth * i + (i > 2 ? gutter : 0), r.Top - 23 * u, tabWidth - 5 * u, 29 * u);
			using var shape = TabShape(d, u);
			var theme = _shogunsBook ? ShogunsTheme : BookTheme.Default;
			using var fill = new SolidBrush(selected ? theme.Ribbon : BookTheme.Blend(theme.Leather, Color.Black, 0.23f));
			g.FillPath(fill, shape);
			using var edge = new Pen(Color.FromArgb(selected || i == _hotTab ? 190 : 85, BookTheme.LightGold), 0.8f * u);
			g.DrawPath(edge, shape);
			string label = Numerals[i] + "   " + (_prologue ? PrologueChapterTab(i) : TranslatedTab(i));
			var size = RectangleF.Inflate(d, -3 * u, -3 * u);
			float ts = 11 * u; using (var tf = new Font(LocalizedFontFamily, ts, selected ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
			{
				float width2 = g.MeasureString(label, tf).Width;
				// The label shrinks in proportion to the space it has, but never below 60%. For
				// example, a 120-wide label in a 90-wide box gives 11u × 0.75 = 8.25u.
				if (width2 > size.Width) ts *= Math.Max(.6f, size.Width / width2);
			}
			using var font = new Font(LocalizedFontFamily, ts, selected ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
			using var text = new SolidBrush(selected || i == _hotTab ? Color.FromArgb(241, 222, 181) : Color.FromArgb(174, 154, 120));
			Centre(g, label, font, text, size);
			all[i] = d;
		}
		// the fold tab sits in the gap after the third tab; the prologue has none.
		_tabBounds = all;
		// The fold tab is emptied in the prologue, so no bounds from an earlier paint remain.
		if (_prologue) { _centreFoldTab = RectangleF.Empty; return; }
		// The fold tab starts 5u after the third tab and takes the gutter kept for it.
		_centreFoldTab = new(all[2].Right + 5 * u, all[2].Top, FoldTabWidth * u, all[2].Height);
		PaintFoldTab(g, _centreFoldTab, u);
	}

	private static GraphicsPath TabShape(RectangleF r, float u)
	{
		var path = new GraphicsPath();
		// The shape is a pentagon whose foot is notched 5u upward at its middle.
		path.AddPolygon(new PointF[] { new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left + r.Width / 2, r.Bottom - 5 * u), new(r.Left, r.Bottom) });
		return path;
	}

	/// <summary>The fold tab: the crossed-swords or torii glyph in a ribbon with a notched foot, in the
	/// fold's gap — its edge and glyph brighten while the fold is open or hovered.</summary>
	private void PaintFoldTab(Graphics g, RectangleF r, float u)
	{
		bool lit = _centreFoldOpen || _centreFoldHot;
		var theme = _shogunsBook ? ShogunsTheme : BookTheme.Default;
		using (var shape = TabShape(r, u))
		{
			using (var fill = new SolidBrush(_centreFoldOpen ? theme.Ribbon : BookTheme.Blend(theme.Leather, Color.Black, 0.23f)))
				g.FillPath(fill, shape);
			using var edge = new Pen(Color.FromArgb(lit ? 190 : 85, BookTheme.LightGold), 0.8f * u);
			g.DrawPath(edge, shape);
		}
		var inner = RectangleF.FromLTRB(r.Left + 2.5f * u, r.Top + 3 * u, r.Right - 2.5f * u, r.Bottom - 6 * u);
		var center = new PointF(inner.Left + inner.Width / 2, inner.Top + inner.Height / 2);
		var ink = lit ? Color.FromArgb(241, 222, 181) : Color.FromArgb(174, 154, 120);
		if (_shogunsBook) Torii(g, center, Math.Min(inner.Width, inner.Height / .875f), ink, BookTheme.Blend(ink, Color.Black, .3f));
		else Swords(g, center, Math.Min(inner.Width, inner.Height) / 1.77f, ink);
	}

	private void PaintBookChrome(Graphics g)
	{
		float u = BookUnit;
		using var brass = new SolidBrush(BindingMetal);
		using var banner = new Font(ScreenText.FontFamily, 10 * u, GraphicsUnit.Pixel);
		using var wordmark = _shogunsBook ? _shogunsLettering.Create(FoldTabWidth * u) : _coverLettering.Create(26 * u);
		var wordmarkPoint = _shogunsBook ? new PointF(77 * u, 12 * u) : new PointF(75.5f * u, 6 * u);
		var tagline = new PointF(79 * u, 37 * u);
		_seal = new(29 * u, 15 * u, 40 * u, 37 * u);
		// the Shogun's Blade stamps its own seal; the King's keeps its crossed swords.
		if (_shogunsBook)
		{
			g.DrawImage(ShogunsSeal(), _seal);
		}
		else
		{
			Swords(g, new PointF(_seal.Left + 17 * u, _seal.Top + 17 * u), 13 * u, BindingMetal);
		}
		g.DrawString(BookName, wordmark, brass, wordmarkPoint);
		var wordSize = g.MeasureString(BookName, wordmark);
		// The wordmark's height is capped at the gap above the tagline, which is 31u for the
		// King's cover.
		_wordmark = new(wordmarkPoint.X, wordmarkPoint.Y, wordSize.Width, Math.Min(wordSize.Height, tagline.Y - wordmarkPoint.Y));
		_booksLink = new RectangleF(322 * u, 21 * u, 66 * u, 24 * u);
		using (var rule = new Pen(Color.FromArgb(115, BindingMetal), .8f * u))
			g.DrawRectangle(rule, _booksLink.X, _booksLink.Y, _booksLink.Width, _booksLink.Height);
		Centre(g, ScreenText.L("BOOKS"), banner, brass, _booksLink);
		using var muted = new SolidBrush(Color.FromArgb(162, 145, 119));
		g.DrawString(ScreenText.L("A chronicle of crowns & conquest"), banner, muted, tagline);
		float controlSize = 25 * u;
		// The window controls are laid out right to left from Close, 7u apart.
		_close = new(Width - controlSize - 23f * u, 21f * u, controlSize, controlSize);
		_maximise = new(_close.Left - controlSize - 7 * u, 21 * u, controlSize, controlSize);
		_minimise = new(_maximise.Left - controlSize - 7 * u, 21 * u, controlSize, controlSize);
		_sound = new(_minimise.Left - controlSize - 7 * u, 21 * u, controlSize, controlSize);
		PaintGlyph(g, _sound, _settings.OpeningMusic ? Glyph.Sound : Glyph.Mute);
		PaintGlyph(g, _minimise, Glyph.Minimise);
		PaintGlyph(g, _maximise, Glyph.Maximise);
		PaintGlyph(g, _close, Glyph.Close);
	}

	private Bitmap RenderCover(bool? shoguns = null, float wear = 1f)
	{
		// the board and its ink are painted apart at the cover's fixed size, then aged together.
		var page = new Bitmap(700, 1000);
		using var canvas = new Bitmap(700, 1000, PixelFormat.Format32bppArgb);
		CoverWear coverWear;
		// Both Graphics objects are disposed before CoverAging reads the bitmaps, so all their
		// drawing is complete first.
		using (var gg = Graphics.FromImage(page))
		using (var ink = Graphics.FromImage(canvas))
		{
			gg.SmoothingMode = SmoothingMode.AntiAlias;
			gg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
			ink.SmoothingMode = SmoothingMode.AntiAlias;
			if (shoguns ?? _shogunsBook) { PaintShogunsCover(gg, ink, ShogunateCoverShown()); coverWear = CoverWear.Lacquer; }
			else
			{
				PaintKingsCover(gg, ink);
				// the King's gilt ages as the lacquer does; only the wear differs.
				coverWear = CoverWear.Gilt;
			}
		}
		CoverAging.Lay(page, canvas, coverWear.Times(wear));
		return page;
	}

	private void PaintKingsCover(Graphics g, Graphics ink)
	{
		if (_bindingArt is not null)
		{
			g.DrawImage(_bindingArt, new Rectangle(0, 0, 700, 1000));
			using var wash = new SolidBrush(Color.FromArgb(27, _bookTheme.Ribbon));
			g.FillRectangle(wash, 66, 86, 586, 828);
		}
		else PaintDrawnBoard(g);
		// The cover title is set in the cover's own lettering.
		using var blackletter = _coverLettering.Create(96);
		using var title = new GraphicsPath();
		using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
		title.AddString("JalleDex", blackletter.FontFamily, (int)blackletter.Style, blackletter.Size, new RectangleF(80, 273, 560, 155), format);
		// The title is pressed twice: an offset shadow into the board, and the gilt foil on the ink layer.
		using var foilBed = (GraphicsPath)title.Clone();
		using var shade = new Matrix();
		// The shadow copy is offset 2 pixels right and 3 down. It is pressed into the board layer,
		// while the foil goes onto the ink layer, so the two age apart.
		shade.Translate(2, 3);
		foilBed.Transform(shade);
		using (var pressing = new SolidBrush(Color.FromArgb(180, 16, 9, 5))) g.FillPath(pressing, foilBed);
		using (var foil = new LinearGradientBrush(new Rectangle(80, 273, 560, 155), Color.FromArgb(237, 213, 154), Color.FromArgb(155, 110, 45), 90))
			ink.FillPath(foil, title);
		using (var grain = new Pen(Color.FromArgb(155, 241, 216, 161), .65f)) ink.DrawPath(grain, title);
		Flourish(ink, new(355, 455), 126, BookTheme.LightGold);
		Swords(ink, new(355, 641), 36, BookTheme.LightGold);
	}

	private void PaintDrawnBoard(Graphics g)
	{
		using var leather = new LinearGradientBrush(new Rectangle(0, 0, 700, 1000), BookTheme.Blend(_bookTheme.Leather, Color.White, .09f), BookTheme.Blend(_bookTheme.Leather, Color.Black, .28f), 25);
		g.FillRectangle(leather, 0, 0, 700, 1000);
		// The fixed seed draws the same grain on every render, so a redrawn board matches the last
		// one.
		var random = new Random(43);
		using var grain = new Pen(Color.FromArgb(23, 207, 171, 115), .7f);
		for (int i = 0; i < 17_000; i++) { int x = random.Next(700), y = random.Next(1000); g.DrawLine(grain, x, y, x + random.Next(1, 4), y + 1); }
		using (var joint = new LinearGradientBrush(new Rectangle(0, 0, 45, 1000), Color.FromArgb(170, 0, 0, 0), Color.Transparent, 0f)) g.FillRectangle(joint, 0, 0, 45, 1000);
		foreach (int y in new[] { 120, 265, 735, 880 }) using (var tooling = new Pen(Color.FromArgb(100, BookTheme.LightGold), 3)) g.DrawLine(tooling, 8, y, 36, y);
		// Band 47 is the bright 2-pixel frame; the other three are faint 1-pixel rules.
		foreach (int band in new[] { 22, 29, 47, 53 }) DrawFrame(g, new RectangleF(band, band, 700 - (band * 2), 1000 - (band * 2)), Color.FromArgb(band == 47 ? 185 : 105, BookTheme.LightGold), band == 47 ? 2 : 1);
		Corner(g, 48, 48, 1, 1, 73, BookTheme.LightGold); Corner(g, 652, 48, -1, 1, 73, BookTheme.LightGold); Corner(g, 48, 952, 1, -1, 73, BookTheme.LightGold); Corner(g, 652, 952, -1, -1, 73, BookTheme.LightGold);
	}

	/// <summary>The leaf mid-turn: the departing or arriving page, bent about the binding in strips and
	/// shaded as it turns; a flat leaf is drawn unscaled.</summary>
	private void PaintTurningLeaf(Graphics g)
	{
		if (_departingPage is null || TurningLeaf() is not { } leaf) return;
		var corners = leaf.Corners;
		// While the projection is positive, the captured page snapshots are drawn. Otherwise the
		// art comes from TurnArt for the turn's direction.
		var art = leaf.Projection > 0 ? (_turnForward ? _arrivingPage : _departingPage) : TurnArt(_turnForward);
		if (art is null) return;
		using var shape = new GraphicsPath();
		shape.AddPolygon(leaf.Outline());
		var before = g.Save();
		g.SetClip(shape, CombineMode.Intersect);
		g.InterpolationMode = InterpolationMode.Bilinear;
		g.PixelOffsetMode = PixelOffsetMode.Half;
		// A leaf that is barely bowed is copied unscaled at its leaf's position instead of being
		// drawn strip by strip.
		if (leaf.Bow < .01f) g.DrawImageUnscaled(art, Rectangle.Round(leaf.Projection > 0 ? ReadingLeaf : ArtLeaf).Location);
		else using (var wrap = new ImageAttributes())
		{
			// Flip-tiling makes bilinear sampling at a strip's edge read mirrored pixels instead
			// of transparency, so no seams show between the strips.
			wrap.SetWrapMode(WrapMode.TileFlipXY);
			foreach (var (dest, source) in leaf.Strips(art.Size))
				g.DrawImage(art, new[] { dest.Location, new PointF(dest.Right, dest.Top), new PointF(dest.Left, dest.Bottom) }, source, GraphicsUnit.Pixel, wrap);
		}
		// The alpha is (1 − |Projection|) × 100. It is 100 when the leaf stands upright and 0 when
		// it lies flat; a projection of 0.5 gives 50.
		using (var shading = new LinearGradientBrush(new PointF(corners[1].X, 0), new PointF(corners[0].X, 0), Color.FromArgb((int)((1 - MathF.Abs(leaf.Projection)) * 100), 59, 36, 17), Color.Transparent)) g.FillPath(shading, shape);  // shade deepens at mid-turn
		g.Restore(before);
		// The gilt edge is drawn after the clip is restored, so the leaf outline does not cut it
		// off.
		using var edge = new Pen(Color.FromArgb(130, BookTheme.Gilt), BookUnit); g.DrawLine(edge, corners[0], corners[2]);
	}
}
