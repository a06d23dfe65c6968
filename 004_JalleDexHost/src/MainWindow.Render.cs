using JalleDex.Orchestration;

namespace JalleDex.Host;

/// <summary>The --render-book checks' own measures of what the window paints.</summary>
internal sealed partial class MainWindow
{
    private ScreenCheck Check => new() { auz = this, folder = string.Empty };

    private ci Look => new() { auz = this, folder = string.Empty };

    /// <summary>The window's outermost lines against those inside them: the worst side's distance, and the distance between the next two in.</summary>
    private static (double Plate, double Edge) TheBorderLines(Bitmap frame)
    {
        var sampler = new EdgeSampler { w = frame.Width, h = frame.Height, pixels = Pixels(frame, new Rectangle(Point.Empty, frame.Size)) };
        var sides = new[]
        {
            (sampler.Difference(sampler.w, x => x, sampler.SecondRow), sampler.Difference(sampler.w, sampler.SecondRowAgain, sampler.ThirdRow)),
            (sampler.Difference(sampler.h, sampler.FirstColumn, sampler.SecondColumn), sampler.Difference(sampler.h, sampler.SecondColumnAgain, sampler.ThirdColumn)),
            (sampler.Difference(sampler.h, sampler.LastColumn, sampler.SecondLastColumn), sampler.Difference(sampler.h, sampler.SecondLastColumnAgain, sampler.ThirdLastColumn)),
            (sampler.Difference(sampler.w, sampler.LastRow, sampler.SecondLastRow), sampler.Difference(sampler.w, sampler.SecondLastRowAgain, sampler.ThirdLastRow)),
        };
        var worst = sides.OrderByDescending(side => side.Item1 - side.Item2).First();
        if (worst.Item1 > Math.Max(1.0, 2.0 * worst.Item2))
            throw new InvalidOperationException($"The window's edge is a line of its own: {worst.Item1:0.0} from the line inside it against {worst.Item2:0.0}.");
        return worst;
    }

    private void CheckShelf() => new cb { atx = this }.CheckShelf();

    private string SettleCheck(string what, bool fresh) => Check.ReportRendererAhead(what, fresh);

    private (double Around, float Solid) ClickCovers() => Check.MeasureOpening();

    private void RunAnimation(int milliseconds) => Check.Pump(milliseconds);

    private void RunAnimationRealTime(int milliseconds) => Check.Pump(milliseconds);

    private bool LeafColoursAt(int chapter) => Check.ArtMatches(chapter);

    private Color RibbonColour(int tab) => Look.TabColour(tab);

    private double OpenFront() => Look.LopsidedOpenBook();

    private double LoadingFront(LoadingWindow.Look look) => Look.LopsidedBoards(look);

    private int VinesInChapterBand() => Look.ChapterLineGreen();

    /// <summary>The frame shows the leather of the book being read, not another's.</summary>
    private void CheckSharedTheme()
    {
        using var frame = Capture();
        var box = Rectangle.Intersect(Rectangle.Round(BookBounds), new Rectangle(Point.Empty, frame.Size));
        if (box.Width <= 0 || box.Height <= 0) return;
        var leather = PageTheme.Leather;
        int near = Pixels(frame, box).Count(p => Math.Abs((p >> 16 & 0xFF) - leather.R) + Math.Abs((p >> 8 & 0xFF) - leather.G) + Math.Abs((p & 0xFF) - leather.B) < 60);
        if (near == 0)
            throw new InvalidOperationException($"{BookName}'s frame shows none of its own leather.");
    }

    /// <summary>The paintings a book has to illuminate its chapters with.</summary>
    private string TreasuresLine(string book)
    {
        var paintings = BookPainting.InFolder(book == "ShōgunsBlade" ? BookPainting.ShogunsBlade : BookPainting.JalleDex);
        return $"{book}'s paintings to choose from: {paintings.Count}.\n";
    }

    /// <summary>The book open now holds only its own battles.</summary>
    private string SieveLine(string book)
    {
        bool shoguns = book == "ShōgunsBlade";
        int strays = _chronicle.Count(entry => string.Equals(entry.Story.Book, "ShogunsBlade", StringComparison.OrdinalIgnoreCase) != shoguns);
        if (strays > 0) throw new InvalidOperationException($"{book}'s chronicle holds {strays} battles of the other book.");
        return $"{book}'s chronicle holds its own {_chronicle.Count} battles and none of the other's.\n";
    }

    /// <summary>ABOUT fits its leaf: nothing on it scrolls sideways.</summary>
    private string AboutFits()
    {
        var about = (ScrollableControl)_pages["ABOUT"];
        if (about.HorizontalScroll.Visible)
            throw new InvalidOperationException("ABOUT is wider than its leaf.");
        return $"ABOUT fits its leaf, {about.ClientSize.Width} wide.\n";
    }

    /// <summary>The seal on the book's head is painted: its box differs from the bare paper.</summary>
    private string BattleSeals(Action<string> frame)
    {
        ShowTab(1);
        frame("battle-seal");
        using var shot = Capture();
        var box = Rectangle.Intersect(Rectangle.Round(_seal), new Rectangle(Point.Empty, shot.Size));
        int inked = box.Width > 0 && box.Height > 0
            ? Pixels(shot, box).Count(p => Math.Abs((p >> 16 & 0xFF) - BookTheme.Paper.R) + Math.Abs((p >> 8 & 0xFF) - BookTheme.Paper.G) + Math.Abs((p & 0xFF) - BookTheme.Paper.B) > 60)
            : 0;
        if (inked == 0) throw new InvalidOperationException("The seal on the book's head was not painted.");
        return $"The seal painted on BATTLES: {inked} of its pixels off the paper.\n";
    }

    /// <summary>Every battle in the book has a title to put on its page.</summary>
    private string StoriesToHand(string folder)
    {
        var untitled = _chronicle.Where(entry => string.IsNullOrWhiteSpace(StoryNarration.TitleOnPage(entry.Story, ScreenText.Language))).ToList();
        if (untitled.Count > 0)
            throw new InvalidOperationException($"{untitled.Count} battles have no title on their page.");
        File.WriteAllLines(Path.Combine(folder, "stories.txt"), _chronicle.Select(entry => StoryNarration.TitleOnPage(entry.Story, ScreenText.Language)));
        return $"All {_chronicle.Count} battles at hand with their titles.\n";
    }

    /// <summary>The book runs with no game host behind it: HOME is shown without one.</summary>
    private string HostsGone(Action<string> frame)
    {
        if (_host is not null) throw new InvalidOperationException("The book was rendered with a game host behind it.");
        ShowTab(0);
        frame("home-without-host");
        return "HOME shown with no game host behind the book.\n";
    }

    /// <summary>After the real-clock runs, a resettle leaves the book at rest on its live page.</summary>
    private string SettleRegression()
    {
        Resettle();
        if (_motion != Motion.Idle || !_content.Visible || _animation.Visible)
            throw new InvalidOperationException("Resettling after the real-clock runs left the book in a transition.");
        return "Resettling after the real-clock runs left the book at rest.\n";
    }
}
