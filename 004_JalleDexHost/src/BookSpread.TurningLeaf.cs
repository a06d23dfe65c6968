using System.Drawing;
using System.Drawing.Drawing2D;

namespace JalleDex.Host;

/// <summary>
/// Where the leaf that is turning over lies on screen, as one shape: its
/// corners, its left edge and projected width, how far it bows, and the
/// unit its outline is drawn in.
///
/// This is the counterpart of <see cref="ShelfShape"/> for the half that is
/// rotating. It is kept on its own so that every geometry question about it
/// can be asked with nothing else in the way.
/// </summary>
internal readonly record struct TurningLeafShape(
	PointF[] Corners, PointF Fourth,
	float Left, float Width, float Projection, float Bow, float Unit)
{
	/// <summary>
	/// One strip per half unit of bow, between 32 and 128: a bow of 40 gives 80 strips.
	/// </summary>
	private int StripCount => Math.Clamp((int)Math.Ceiling(Bow * 2), 32, 128);

	private static float Curve(float t) => t * t * (3f - 2f * t);

	/// <summary>
	/// The leaf's outline, squeezed to its projected width and bowed by the
	/// leaf's curve.
	/// </summary>
	internal PointF[] Outline()
	{
		float height = Fourth.Y - Corners[1].Y;
		// Laid out unprojected and squeezed back below: Width 120 at Projection 0.5 lays out 240
		// wide.
		var rectangle = new RectangleF(Left, Corners[1].Y, Width / Math.Abs(Projection), height);
		using GraphicsPath path = BookSpread.LeafOutline(rectangle, Unit, Projection < 0);
		path.Flatten(null, .25f);
		PointF[] points = path.PathPoints;
		float spine = (Corners[1].Y + Fourth.Y) / 2;
		for (int i = 0; i < points.Length; i++) {
			float position = (points[i].X - rectangle.Left) / rectangle.Width;
			float raised = Bow * Curve(Projection > 0 ? 1 - position : position);
			// The top and bottom edges each move out by raised, as Strips does, so the picture and
			// the outline agree.
			points[i] = new PointF(Left + Width * position, spine + (points[i].Y - spine) * (1 + 2 * raised / height));
		}
		return points;
	}

	/// <summary>
	/// The picture on the leaf: narrow strips of it, each stretched by as much
	/// as the leaf bows at its middle.
	/// </summary>
	internal IEnumerable<(RectangleF Destination, RectangleF Source)> Strips(SizeF picture)
	{
		for (int i = 0; i < StripCount; i++) {
			float from = (float)i / StripCount;
			// Reaches half a unit into the next strip so no seam shows, and is held at 1 at the
			// right edge.
			float to = Math.Min(1, (float)(i + 1) / StripCount + .5f / Width);
			float across = (from + to) / 2;
			float raised = Bow * Curve(Projection > 0 ? 1 - across : across);
			PointF[] pointsOfTheStrip = [
				new PointF(Left + Width * from, Corners[1].Y - raised), new PointF(Left + Width * to, Corners[1].Y - raised),
				new PointF(Left + Width * to, Fourth.Y + raised), new PointF(Left + Width * from, Fourth.Y + raised),
			];
			yield return (RectangleF.FromLTRB(pointsOfTheStrip[0].X, pointsOfTheStrip[0].Y, pointsOfTheStrip[2].X, pointsOfTheStrip[2].Y),
				new RectangleF(picture.Width * from, 0, picture.Width * (to - from), picture.Height));
		}
	}
}
