using JalleDex.Orchestration;

namespace JalleDex.Host;

/// <summary>The chronicle leaf's writing helpers, joined from the side, speech and unit drawers and the heading's sides.</summary>
internal sealed partial class MainWindow
{
    /// <summary>The height of a chronicle snip for each unit of its width.</summary>
    private const float SnipShape = 0.5f;

    /// <summary>The chosen entry's drawing state, as the side, speech and unit drawers read it, from the leaf's pen.</summary>
    private ChronicleDraw Chronicle(in LeafPen pen, float y)
    {
        var entry = _chronicle[ChosenIndex()];
        return new ChronicleDraw
        {
            canvas = pen.Canvas, entry = entry, story = entry.Story, label = pen.Label, body = pen.Body,
            ink = pen.Ink, muted = pen.Muted, rubric = pen.Rubric, u = pen.U, tu = pen.Tu, y = y, bottom = pen.Bottom,
        };
    }

    private float SideHeading(StorySide side, string heading, StoryLoss? loss, float left, float wide, ref LeafPen pen)
    {
        var chronicle = Chronicle(pen, pen.Y);
        return DrawChronicleSide(side, heading, loss!, left, wide, ref chronicle);
    }

    private float SideDetails(StorySide side, float left, float wide, float top, ref LeafPen pen)
    {
        var chronicle = Chronicle(pen, top);
        return DrawCommanderSpeech(side, left, wide, top, ref chronicle);
    }

    private float SideTally(StorySide side, StoryLoss? loss, float left, float wide, float top, ref LeafPen pen)
    {
        var chronicle = Chronicle(pen, top);
        return DrawChronicleUnits(side, loss!, left, wide, top, ref chronicle);
    }

    /// <summary>A paragraph at the pen, wrapped to <paramref name="wide"/>; the pen's new place below it.</summary>
    private static float Para(string text, Font font, Brush brush, float left, float wide, ref LeafPen pen)
    {
        if (string.IsNullOrEmpty(text)) return pen.Y;
        var high = pen.Canvas.MeasureString(text, font, (int)Math.Max(1, wide)).Height;
        pen.Canvas.DrawString(text, font, brush, new RectangleF(left, pen.Y, wide, high));
        return pen.Y + high + (3f * pen.U);
    }

    /// <summary>A field of the entry: its label small and muted, the words beneath it.</summary>
    private static float Field(string label, string text, ref LeafPen pen)
    {
        pen.Y += 4f * pen.U;
        var high = pen.Canvas.MeasureString(label, pen.Label).Height;
        pen.Canvas.DrawString(label, pen.Label, pen.Muted, pen.X, pen.Y);
        pen.Y += high;
        return Para(text, pen.Body, pen.Ink, pen.X, pen.Right - pen.X, ref pen);
    }

    private static bool ReportsDead(ChronicleUnit unit) => unit.Died > 0;
    private static bool ShowsDead(ChronicleUnit unit) => unit.Died is not null;
    private static int ContestantsOf(StoryRealm realm) => realm.Contestants?.Count ?? 0;
    private static bool SpokenFor(StorySpeech speech, StorySide side) => new SideFilter { side = side }.SpokenBySide(speech);

    /// <summary>One side of the chronicle heading: its shield and its name.</summary>
    private void PaintChronicleSide(Graphics g, ChronicleEntry entry, StorySide? side, float x, bool right, float top, float height,
        float sideHeight, float u, float sideWidth, float shieldWidth, float shieldHeight, float nameWidth, bool stackedSides,
        Font nameFont, SolidBrush ink, StringFormat centred) =>
        new ChronicleSides
        {
            g = g, window = this, entry = entry, top = top, height = height, sideHeight = sideHeight, u = u, sideWidth = sideWidth,
            shieldWidth = shieldWidth, shieldHeight = shieldHeight, nameWidth = nameWidth, stackedSides = stackedSides,
            nameFont = nameFont, ink = ink, centred = centred,
        }.DrawSide(side!, x, right);

    /// <summary>How tall a side's name stands in the heading, wrapped as it will be drawn.</summary>
    private static float SideBannerHeight(StorySide side, float sideWidth, float shieldHeight, Font nameFont, Font measured, float u, bool stackedSides)
    {
        using var sheet = new Bitmap(1, 1);
        using var g = Graphics.FromImage(sheet);
        return new ChronicleSides
        {
            g = g, nameFont = measured, stackedSides = stackedSides, sideWidth = sideWidth,
            nameWidth = Math.Max(1, sideWidth - (shieldHeight / 1.46f) - (6 * u)),
        }.MeasureName(side);
    }
}
