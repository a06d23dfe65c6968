using JalleDex.Orchestration;

namespace JalleDex.Host;

/// <summary>
/// The chronicle's list of battles in the book's hand: under each dynasty its rulers, each
/// ruler's battles beneath him (a click on a ruler shuts or opens them), then the battles fought
/// before any ruler was kept. A click on a battle chooses it.
/// </summary>
internal sealed class ChronicleList : BookControl
{
    private readonly Func<float, float> _px;
    private readonly Func<string> _language;
    private readonly HashSet<int> _shut = [];
    private IReadOnlyList<ChronicleEntry> _entries = [];
    private int _chosen = -1;
    private List<(string Kind, string Text, int Entry, Rectangle Line)> _lines = [];

    internal ChronicleList(Func<float, float> px, Func<string> language)
    {
        _px = px;
        _language = language;
        ForeColor = BookTheme.Ink;
        Cursor = Cursors.Hand;
        Font = new Font(ScreenText.FontFamily, px(12), FontStyle.Regular, GraphicsUnit.Pixel);
    }

    /// <summary>The index into the entries of the battle clicked.</summary>
    internal event Action<int>? Chose;

    /// <summary>Each line as laid out: Heading, Ruler or Battle, its words, the entry it stands for (-1 for none) and where it is.</summary>
    internal IReadOnlyList<(string Kind, string Text, int Entry, Rectangle Line)> Lines => _lines;

    internal void Show(IReadOnlyList<ChronicleEntry> entries, int chosen)
    {
        if (!ReferenceEquals(entries, _entries)) _shut.Clear();
        _entries = entries;
        _chosen = chosen;
        Lay();
    }

    internal void ClickAt(int y)
    {
        var hit = _lines.FindIndex(line => y >= line.Line.Top && y < line.Line.Bottom);
        if (hit < 0) return;
        var (kind, _, entry, _) = _lines[hit];
        if (kind == "Ruler")
        {
            if (!_shut.Remove(entry)) _shut.Add(entry);
            Lay();
        }
        else if (kind == "Battle")
        {
            _chosen = entry;
            Invalidate();
            Chose?.Invoke(entry);
        }
    }

    private void Lay()
    {
        string language = _language();
        var words = new List<(string Kind, string Text, int Entry, int Indent)>();
        void Battle(int index, int indent) => words.Add(("Battle", StoryNarration.TitleOnPage(_entries[index].Story, language), index, indent));
        var shelves = ChronicleRulers.Of(_entries);
        if (shelves.Dynasties.Count == 0)
        {
            for (int index = 0; index < _entries.Count; index++) Battle(index, 0);
        }
        else
        {
            foreach (var dynasty in shelves.Dynasties)
            {
                words.Add(("Heading", ChronicleWords.DynastyHeading(dynasty.Name, language), -1, 0));
                foreach (var ruler in dynasty.Rulers)
                {
                    // A ruler is keyed by his first battle, which no other ruler shares.
                    words.Add(("Ruler", ChronicleWords.Ruler(ruler, language), ruler.Entries[0], 1));
                    if (!_shut.Contains(ruler.Entries[0]))
                        foreach (var index in ruler.Entries) Battle(index, 2);
                }
            }
            if (shelves.Earlier.Count > 0)
            {
                words.Add(("Heading", ChronicleWords.EarlierHeadingInLanguage(language), -1, 0));
                foreach (var index in shelves.Earlier) Battle(index, 1);
            }
        }
        _lines = [];
        int top = 0;
        using var graphics = CreateGraphics();
        foreach (var (kind, text, entry, indent) in words)
        {
            int left = (int)_px(14 * indent);
            int height = (int)Math.Ceiling(graphics.MeasureString(text, Font, Math.Max(1, Width - left)).Height + _px(6));
            _lines.Add((kind, text, entry, new Rectangle(left, top, Math.Max(1, Width - left), height)));
            top += height;
        }
        Height = Math.Max(1, top);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var ink = new SolidBrush(ForeColor);
        using var muted = new SolidBrush(BookTheme.Muted);
        using var rubric = new SolidBrush(BookTheme.Rubric);
        using var bold = new Font(Font, FontStyle.Bold);
        foreach (var (kind, text, entry, line) in _lines)
        {
            var brush = kind == "Heading" ? muted : kind == "Battle" && entry == _chosen ? rubric : ink;
            g.DrawString(text, kind == "Battle" ? Font : bold, brush, line);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) ClickAt(e.Y);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_entries.Count > 0) Lay();
    }
}
