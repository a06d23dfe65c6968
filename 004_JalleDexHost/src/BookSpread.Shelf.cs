using System.Drawing;

namespace JalleDex.Host;

/// <summary>
/// The still half of a spread: the page behind, the page in front, which of
/// the two is the king's, and how much shade lies over it.
/// </summary>
internal readonly record struct ShelfShape(RectangleF Back, RectangleF Front, bool BackIsKings, float Shade);
