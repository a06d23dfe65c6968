using System.Drawing;
using System.Drawing.Drawing2D;

namespace JalleDex.Host;

/// <summary>The leaves of an open spread: each half of the book inset from its board, and a leaf's outline.</summary>
internal static class BookSpread
{
	internal static RectangleF LeftLeaf(RectangleF book, float unit)
	{
		float spine = book.Left + (book.Width * 0.5f);
		return RectangleF.FromLTRB(book.Left + (14 * unit), book.Top + (10 * unit), Math.Max(book.Left + (14 * unit) + 1, spine - (3 * unit)), Math.Max(book.Top + (10 * unit) + 1, book.Bottom - (12 * unit)));
	}

	internal static RectangleF RightLeaf(RectangleF book, float unit)
	{
		float spine = book.Left + (book.Width * 0.5f);
		return RectangleF.FromLTRB(spine + (3 * unit), book.Top + (10 * unit), Math.Max(spine + (3 * unit) + 1, book.Right - (14 * unit)), Math.Max(book.Top + (10 * unit) + 1, book.Bottom - (12 * unit)));
	}

	/// The leaf's edge: square at the spine, its two outer corners rounded; right says the spine is on the left.
	internal static GraphicsPath LeafOutline(RectangleF leaf, float unit, bool right)
	{
		float r = Math.Max(0.5f, Math.Min(6 * unit, Math.Min(leaf.Width, leaf.Height) / 4));
		var path = new GraphicsPath();
		if (right)
		{
			path.AddLine(leaf.Left, leaf.Top, leaf.Right - r, leaf.Top);
			path.AddArc(leaf.Right - (2 * r), leaf.Top, 2 * r, 2 * r, 270, 90);
			path.AddArc(leaf.Right - (2 * r), leaf.Bottom - (2 * r), 2 * r, 2 * r, 0, 90);
			path.AddLine(leaf.Right - r, leaf.Bottom, leaf.Left, leaf.Bottom);
		}
		else
		{
			path.AddLine(leaf.Right, leaf.Bottom, leaf.Left + r, leaf.Bottom);
			path.AddArc(leaf.Left, leaf.Bottom - (2 * r), 2 * r, 2 * r, 90, 90);
			path.AddArc(leaf.Left, leaf.Top, 2 * r, 2 * r, 180, 90);
			path.AddLine(leaf.Left + r, leaf.Top, leaf.Right, leaf.Top);
		}
		path.CloseFigure();
		return path;
	}
}
