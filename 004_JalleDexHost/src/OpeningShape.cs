using System.Drawing;

namespace JalleDex.Host;

/// <summary>
/// Where the double page's opening has put the board, the three corners of the cover's face and
/// the aside card, whether the outside of the cover is the face showing, and how strongly the
/// patina and the bookmarks scroll are drawn.
/// </summary>
internal readonly record struct OpeningShape(RectangleF Board, PointF[] Corners, bool Outside,
    float Patina, float Bookmarks, RectangleF? Aside = null);
