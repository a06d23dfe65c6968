using System.Runtime.InteropServices;
using JalleDex.Core;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

/// <summary>The JalleDex window — one page, the whole story.
///
/// <para><b>One surface</b>, not a window that opens over the icon. The first version had a small
/// pop-up of its own for the progress bar, and that was the wrong call: it covered the launcher the
/// reader had been pressing, it had to be dragged out of the way, and every other path made a second
/// thing come to the front. Now the icon <i>becomes</i> the window — left-click the tray square and it
/// fills the picture frame it already lives in — so there is nowhere else for the words to be.</para>
///
/// <para><b>Only declarative WinForms</b> — panels, labels and owner-drawn buttons — and no software
/// rendering anywhere. The window was once screen-shot by Windows <c>PrintWindow</c>, which cannot
/// composite hardware-accelerated windows and kept coming back white; that capture test has been
/// replaced by a true checker that asks each control to paint itself into a canvas we own
/// (see the <c>--preview</c> mode in Program.cs and <c>tools/render-preview.ps1</c>).</para>
///
/// <para>The log behind the words is the same one on disk, because a symptom can be disowned:
/// "compatible" got printed as the reason a third-party mod was blacklisted for eight months, while
/// the file said the opposite. Now both surfaces read one source.</para></summary>
internal sealed partial class MainWindow : Form, IMessageFilter
{
    private bool _shogunsBook;

    /// <summary>Rows of a two-column layout — one list per column, kept together, each row the height
    /// of its taller side (DYN-008 part 3's "two columns, 10px above" model).</summary>
    private Control InRows(IReadOnlyList<(int Above, List<Control> Left, List<Control> Right)> rows,
        bool wide, int gutter)
    {
        if (!wide)
        {
            var narrow = Column();
            foreach (var (above, left, right) in rows)
            {
                // In the narrow layout, a row's left list is stacked above its right list in a
                // single column.
                var block = left.Concat(right).ToArray();
                // Setting Margin replaces the whole margin of the row's first control, not just
                // its top. A row with no controls on either side adds no gap at all.
                if (block.Length > 0) block[0].Margin = new Padding(0, above, 0, 0);
                narrow.Controls.AddRange(block);
            }
            return narrow;
        }
        return SideBySide(rows.Select(row => (SectionColumn(row.Above, row.Left), SectionColumn(row.Above, row.Right))).ToArray(),
            gutter);
    }

    private Label Heading(string text) => new BookLabel
    {
        Text = text,
        AutoSize = true,
        ForeColor = Gold,
        BackColor = PanelFace,
        Font = new Font(ScreenText.FontFamily, Px(13), FontStyle.Bold, GraphicsUnit.Pixel),
        Margin = new Padding(0, (int)Px(22), 0, (int)Px(4)),
    };

    private Panel Rule() => new BookPanel
    {
        Height = Math.Max(1, (int)Px(1)),
        Width = _wrap,
        BackColor = Color.FromArgb(190, 168, 128),
        Margin = new Padding(0, 0, 0, (int)Px(8)),
    };

    private void Section(Control column, string text, float above = 22)
    {
        var heading = Heading(text);
        // Only the top margin changes here. The value is in unscaled pixels, while the heading's
        // own bottom margin is kept as it was.
        heading.Margin = new Padding(0, (int)Px(above), 0, heading.Margin.Bottom);
        column.Controls.Add(heading);
        column.Controls.Add(Rule());
    }

    private Label Body(string text, Color? colour = null) => new BookLabel
    {
        Text = text,
        UseMnemonic = false,
        AutoSize = true,
        MaximumSize = new Size(_wrap, 0),
        ForeColor = colour ?? Ink,
        BackColor = PanelFace,
        Font = new Font(ScreenText.FontFamily, Px(12), FontStyle.Regular, GraphicsUnit.Pixel),
        Margin = new Padding(0, (int)Px(2), 0, (int)Px(2)),
    };

    /// <summary>The page both games are tracked on. A plain page rather than a tab control — WinForms'
    /// own tabs are opaque-styled and cannot be made to look like the page (DYN-008 +A).</summary>
    private Panel BuildHome()
    {
        var page = Page();
        // Two games ask twice as much stacked up. And the shogun's book — its own architecture, its own
        // white rules — asks a third of this page's width and far less height: the cover and the figure
        // above it were cropped, the panel overflowed the bottom of the face, and centring a figure that
        // is smaller than the face wastes the work, because the page reads as empty space around it in
        // all four corners.
        page.Padding = new Padding(page.Padding.Left, (int)Px(_shogunsBook ? 4 : 8), page.Padding.Right, page.Padding.Bottom);
        var column = Column();
        // The version warnings start hidden and bold, above the first heading, so they push the
        // page down only when they are made visible.
        _moduleVersionLine = Body("", Bad);
        _moduleVersionLine.Font = new Font(_moduleVersionLine.Font, FontStyle.Bold);
        _moduleVersionLine.Visible = false;
        column.Controls.Add(_moduleVersionLine);
        _gameVersionLine = Body("", Bad);
        _gameVersionLine.Font = new Font(_gameVersionLine.Font, FontStyle.Bold);
        _gameVersionLine.Visible = false;
        column.Controls.Add(_gameVersionLine);

        Section(column, ScreenText.L("THE TWO GAMES"), above: _shogunsBook ? 4 : 6);
        _ck3Line = Body(ScreenText.L("Crusader Kings III — checking…"));
        _bannerlordLine = Body(ScreenText.L("Bannerlord — checking…"));
        _readerLine = Body(ScreenText.L("Reading CK3 — checking…"), Faded);
        _battleLine = Body("", Gold);
        column.Controls.Add(_ck3Line);
        column.Controls.Add(_bannerlordLine);
        column.Controls.Add(_readerLine);
        _scanBar = new PulseBar(_scale, _wrap)
        {
            Margin = new Padding(0, (int)Px(6), 0, (int)Px(2)),
            Visible = false,
        };
        column.Controls.Add(_scanBar);
        // The scan bar is added before the battle line, so it sits between the reader line and the
        // battle line.
        column.Controls.Add(_battleLine);
        _heartbeatLine = Body("", Faded);
        _heartbeatLine.Font = new Font("Consolas", Px(10.5f), FontStyle.Regular, GraphicsUnit.Pixel);
        _heartbeatLine.Margin = new Padding(0, (int)Px(_shogunsBook ? 4 : 8), 0, 0);
        column.Controls.Add(_heartbeatLine);

        Section(column, ScreenText.L("START THEM"), above: 4);
        column.Controls.Add(Body(
            ScreenText.L("Start Bannerlord here and JalleDex patches it for performance and large battles."),
            Faded));
        column.Controls.Add(Body(
            ScreenText.L("Freeze Bannerlord pauses the game while you play CK3, to save resources."), Faded));
        // Wrapping is limited by the column width, so the start buttons move onto a new line
        // instead of widening the page.
        var tiles = new BookFlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            MaximumSize = new Size(_wrap, 0),
            BackColor = PanelFace,
            Margin = new Padding(0, (int)Px(4), 0, (int)Px(4)),
        };
        _startCk3 = Action(ScreenText.L("Start Crusader Kings III"),
            (_, _) => _host.StartGameFromWindow(InstalledGame.Ck3));
        _startBannerlord = Action(ScreenText.L("Start Bannerlord"),
            (_, _) => _host.StartGameFromWindow(InstalledGame.Bannerlord));
        _holdBannerlord = Action(ScreenText.L("Freeze Bannerlord"), (_, _) => ToggleBannerlordHold());
        tiles.Controls.Add(_startCk3);
        tiles.Controls.Add(_startBannerlord);
        tiles.Controls.Add(_holdBannerlord);
        column.Controls.Add(tiles);
        _culturePacksLine = Body("", Bad);
        _culturePacksLine.Visible = false;
        column.Controls.Add(_culturePacksLine);

        Section(column, ScreenText.L("REALM BANNERS"), 4);
        _realmBannerLine = Body(ScreenText.L("Realm banners — checking for a prebuilt pack…"), Faded);
        column.Controls.Add(_realmBannerLine);
        _bannerBar = new PulseBar(_scale, _wrap)
        {
            Margin = new Padding(0, (int)Px(6), 0, (int)Px(2)),
            Visible = false,
        };
        column.Controls.Add(_bannerBar);
        _generateRealmBanners = Action(ScreenText.L("Generate / refresh realm banners"),
            (_, _) => _host.GenerateRealmBannersFromWindow());
        // This replaces the margin the button was made with, giving it room above and below.
        _generateRealmBanners.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
        column.Controls.Add(_generateRealmBanners);
        page.Controls.Add(column);
        return page;
    }

    /// <summary>
    /// Only this exact id, compared ordinally, gets the translated name. Every other id falls back
    /// to the module folder's display name.
    /// </summary>
    private static string CulturePackName(string id) =>
        string.Equals(id, "JalleDexLateCultures", StringComparison.Ordinal)
            ? ScreenText.L("Late culture packs")
            : BannerlordModuleFolder.DisplayName(id);


    /// <summary>The buttons, pinned to the bottom of the window so they stay on every tab. Five of them
    /// as one row already overflowed a ~452-physical-pixel content width (96 px each, biggest first,
    /// restructure spec 0.8-DYN16/17); a WinForms <see cref="FlowLayoutPanel"/> with
    /// <c>WrapContents</c> would instead wrap to two per row for the same Dock-Bottom-AutoSize reason
    /// the tabs are laid out manually, so this is a fixed grid of five, three or two columns chosen by
    /// the content width instead (DYN-017/DYN-018).</summary>
    private void BuildFooter()
    {
        // Five buttons held three columns: the grid grew to two rows and the pinned panel to 119 px —
        // and 119 px of pinned content leaves 321 over for the whole log, which then overflowed the
        // window. The narrowest the words can sit sets the columns the footer wants.
        int columns = ContentWidth / _scale >= 440 ? 5 : ContentWidth / _scale >= 300 ? 3 : 2;
        // Five buttons fill ceil(5 / columns) rows: one row at five columns, two at three columns
        // (3 + 2), three at two columns (2 + 2 + 1).
        int rows = (int)Math.Ceiling(5d / columns);
        var footer = new BookTableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = columns,
            RowCount = rows,
            BackColor = PanelFace,
            Padding = new Padding((int)Px(24), (int)Px(12), (int)Px(24), (int)Px(16)),
        };
        // Every column gets an equal share of the width, about 33.3% each at three columns, so the
        // buttons line up whatever their text.
        for (int column = 0; column < columns; column++)
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
        for (int row = 0; row < rows; row++)
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _watchButton = Action(ScreenText.L("Stop watching"), (_, _) => ToggleWatching());
        var buttons = new[]
        {
            _watchButton,
            Action(ScreenText.L("Un-freeze CK3"), (_, _) => _host.ThawFromWindow()),
            Action(ScreenText.L("Fight again"), (_, _) => _host.FightAgainFromWindow()),
            Action(ScreenText.L("Clear cache"), (_, _) => _host.ClearCacheFromWindow()),
            Action(ScreenText.L("Open the log"), (_, _) => _host.OpenLogFromWindow()),
        };
        int gap = (int)Px(5);
        for (int i = 0; i < buttons.Length; i++)
        {
            var button = buttons[i];
            // With AutoSize off and Dock Fill, each button takes its cell's width rather than the
            // width of its own text.
            button.AutoSize = false;
            button.Dock = DockStyle.Fill;
            button.Height = (int)Px(26);
            // Left and right margins both use the gap, so neighbouring buttons sit two gaps apart.
            // The bottom gap only exists when there is a second row to separate.
            button.Margin = new Padding(gap, 0, gap, rows > 1 ? gap : 0);
            // Buttons go in row by row. At three columns, button 3 lands in column 0 of row 1 and
            // button 4 in column 1.
            footer.Controls.Add(button, i % columns, i / columns);
        }
        _content.Controls.Add(footer);
        _footer = footer;
        // The footer's visibility follows the prologue flag as it stands when the footer is built.
        footer.Visible = !_prologue;

    }

    /// <summary>Buttons do nothing in the screenshot presets — painting the screen is the whole point,
    /// and a preview must never start a game or open a folder.</summary>
    private ActionButton Action(string text, EventHandler onClick)
    {
        var button = new ActionButton(text, _scale) { AutoSize = true };
        // The preview flag is checked on every click, not when the button is made, so a button
        // built before preview mode is set still does nothing in a preview.
        button.Click += (sender, args) => { if (!_preview) onClick(sender, args); };
        return button;
    }

    private void ToggleWatching()
    {
        _host.SetWatching(!_host.Watching);
        Refresh(true);
    }

    /// <summary>Between hold and thaw there is no resume file — so this goes straight to the work
    /// instead of recording a pending command a watcher would act on five seconds later (which was sent
    /// kingdoms to war the instant their windows came back, with nobody watching).</summary>
    private void ToggleBannerlordHold()
    {
        _host.ToggleBannerlordHoldFromWindow();
        Refresh(true);
    }

    /// <summary>What JalleDex has done, newest at the bottom — the same file the disk keeps. Lives in
    /// the window's <b>Log</b> tab (DYN-008 part 3 of <c>docs/UI_REDESIGN_BRIEF.md</c>). The host draws
    /// its own scrollbar over it (the glass one, not the 2007 grey
    /// <c>ScrollBarRenderer</c> thumb) and suppresses WinForms' own one — both because a normal control
    /// would not match the others and because it poisoned the cover capture
    /// (DYN-009 of <c>docs/UI_STATE_MACHINE_SPEC.md</c>).</summary>
    private Panel BuildLog()
    {
        var page = Page();
        var column = Column();
        Section(column, ScreenText.L("WHAT HAS HAPPENED"), 22);
        column.Controls.Add(Body(
            ScreenText.L("Newest at the bottom. The full log is on disk — Open the log."), Faded));
        _log = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.None,
            WordWrap = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = BookTheme.Blend(PanelFace, Color.White, 0.12f),
            ForeColor = Ink,
            Font = new Font("Consolas", Px(11), FontStyle.Regular, GraphicsUnit.Pixel),
        };
        _log.MouseWheel += (_, e) =>
        {
            _scrollBar.Wheel(e.Delta);
            // Marking the wheel event handled keeps the TextBox from scrolling itself, so only the
            // drawn scrollbar moves.
            if (e is HandledMouseEventArgs handled) handled.Handled = true;
        };
        page.AutoScroll = false;
        page.Controls.Add(_log);
        page.Controls.Add(column);
        return page;
    }
}
