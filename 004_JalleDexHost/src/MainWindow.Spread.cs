using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

/// <summary>BATTLE SETTINGS over two pages: the facing page on the art leaf, its bands kept level with the reading leaf's and one scroll for both;
/// and the OPTIONS and ABOUT pages.</summary>
internal sealed partial class MainWindow
{
    /// <summary>The width of one page's settings, the same on both leaves.</summary>
    private int BattleSettingsContentWidth => ContentWidth;

    /// <summary>Whether BATTLE SETTINGS is open over both leaves now.</summary>
    private bool BattleSettingsSpreadVisible =>
        _settings.SplitBattleSettingsOverTwoPages && !_prologue && !_centreFoldOpen && _battleSettingsRightPage is not null
        && _pages.TryGetValue("BATTLE SETTINGS", out var page) && page.Visible;

    private void UpdateBattleSettingsRightVisibility()
    {
        bool shown = BattleSettingsSpreadVisible;
        if (!shown && _battleSettingsRight.ContainsFocus) ActiveControl = null;
        _battleSettingsRight.Visible = shown;
        if (shown) _battleSettingsRight.BringToFront();
    }

    /// <summary>The facing page stands on the art leaf as the reading leaf's page stands on its own, mirrored about the spine.</summary>
    private void LayoutBattleSettingsRight()
    {
        // The reading leaf's viewport is the page host, docked inside the content panel.
        var left = _pageHost is null ? _content.Bounds
            : new Rectangle(_content.Left + _pageHost.Left, _content.Top + _pageHost.Top, _pageHost.ClientSize.Width, _pageHost.ClientSize.Height);
        _battleSettingsRight.SetBounds((2 * Spine) - left.Right, left.Top, left.Width, left.Height);
        if (_battleSettingsRightPage is { } page)
        {
            var size = _battleSettingsRight.ClientSize;
            page.SetBounds(0, 0, size.Width + SystemInformation.VerticalScrollBarWidth + 2, size.Height);
        }
        if (_battleSettingsRightBar is { } bar)
        {
            int width = Math.Max(6, (int)Px(9)), inset = (int)Px(6);
            bar.SetBounds(_battleSettingsRight.ClientSize.Width - width - inset, inset, width, Math.Max(1, _battleSettingsRight.ClientSize.Height - (2 * inset)));
            bar.BringToFront();
        }
        _battleSettingsScroll?.Reconcile();
    }

    /// <summary>Takes the facing page away, so a rebuild starts from the reading leaf alone.</summary>
    private void ClearBattleSettingsRight()
    {
        _battleSettingsBands.Clear();
        foreach (Control control in _battleSettingsRight.Controls.Cast<Control>().ToArray()) control.Dispose();
        _battleSettingsRight.Controls.Clear();
        _battleSettingsRight.Visible = false;
        _battleSettingsRightPage = null;
        _battleSettingsLeftRows = _battleSettingsRightRows = null;
        _battleSettingsScroll = null;
        _battleSettingsRightBar = null;
    }

    /// <summary>Lays the rows out over both leaves: each row's left sections on the reading leaf, its right ones facing them, band by band.</summary>
    private void BuildBattleSettingsSpread(Panel page, List<(int Pair, List<Control> Left, List<Control> Right)> rows, bool spread, int gap)
    {
        ClearBattleSettingsRight();
        var rightPage = Page();
        var layout = new BattleSettingsLayout { window = this, page = page, rightPage = rightPage, wide = spread, gutter = gap };
        BookTableLayoutPanel Table() => new()
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, RowCount = rows.Count, BackColor = PanelFace, Margin = Padding.Empty,
        };
        var leftRows = Table();
        var rightRows = Table();
        for (int index = 0; index < rows.Count; index++)
        {
            var (apart, left, right) = rows[index];
            var leftBand = layout.Build(left, apart);
            var rightBand = layout.Build(right, apart);
            leftRows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightRows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftRows.Controls.Add(leftBand, 0, index);
            rightRows.Controls.Add(rightBand, 0, index);
            _battleSettingsBands.Add((leftBand, rightBand));
        }
        page.Controls.Add(leftRows);
        rightPage.Controls.Add(rightRows);
        layout.followPage = layout.FollowPage;
        layout.followRightPage = layout.FollowRightPage;
        page.Scroll += (sender, _) => layout.followPage(sender, EventArgs.Empty);
        rightPage.Scroll += (sender, _) => layout.followRightPage(sender, EventArgs.Empty);
        page.Layout += layout.PageLayout;
        rightPage.Layout += layout.RightPageLayout;
        _battleSettingsRightPage = rightPage;
        _battleSettingsLeftRows = leftRows;
        _battleSettingsRightRows = rightRows;
        _battleSettingsScroll = new BattleSettingsScroll(page, rightPage);
        _battleSettingsRightBar = new BookScrollBar { Source = _battleSettingsScroll };
        _battleSettingsRight.Controls.Add(_battleSettingsRightBar);
        _battleSettingsRight.Controls.Add(rightPage);
        LayoutBattleSettingsRight();
    }

    /// <summary>Gives each band of the two pages the height of the taller of the pair, so facing bands start level.</summary>
    private void SynchronizeBattleSettingsRows()
    {
        if (_battleSettingsLeftRows is not { } left || _battleSettingsRightRows is not { } right) return;
        for (int index = 0; index < _battleSettingsBands.Count && index < left.RowStyles.Count && index < right.RowStyles.Count; index++)
        {
            var (leftBand, rightBand) = _battleSettingsBands[index];
            var proposed = new Size(BattleSettingsContentWidth, 0);
            float height = Math.Max(leftBand.Visible ? leftBand.GetPreferredSize(proposed).Height : 0,
                rightBand.Visible ? rightBand.GetPreferredSize(proposed).Height : 0);
            foreach (var table in new[] { left, right })
            {
                var style = table.RowStyles[index];
                if (style.SizeType != SizeType.Absolute || style.Height != height)
                    table.RowStyles[index] = new RowStyle(SizeType.Absolute, height);
            }
        }
        _battleSettingsScroll?.Reconcile();
    }

    /// <summary>Fits a section of the spread to its width; a wide section puts its rows side by side in two columns.</summary>
    private void ArrangeBattleSettingsSection(FlowLayoutPanel section, int width, bool wide, int gutter)
    {
        section.MinimumSize = new Size(width, 0);
        section.MaximumSize = new Size(width, 0);
        int inner = wide ? (width - gutter) / 2 : width;
        foreach (Control control in section.Controls)
            if (control is Label label) label.MaximumSize = new Size(inner, 0);
    }

    /// <summary>OPTIONS: the languages, the culture packs, how JalleDex starts and sounds, the logs and the resets.</summary>
    private Panel BuildOptions()
    {
        var page = Page();
        var column = Column();
        BuildGameLanguages(column);
        Section(column, ScreenText.L("WHERE THE GAMES ARE"), 22);
        _whereCk3 = Body(string.Empty, Faded);
        _whereBannerlord = Body(string.Empty, Faded);
        column.Controls.Add(_whereCk3);
        column.Controls.Add(_whereBannerlord);
        RefreshWhere();
        AddCulturePacks(column);
        Section(column, ScreenText.L("JALLEDEX"), 22);
        Add(column, ScreenText.L("Start with Windows"), () => _settings.StartWithWindows,
            value => { _settings.StartWithWindows = value; if (!_preview) StartWithWindows.Set(value); },
            ScreenText.L("Starts JalleDex in the tray when you sign in."));
        Add(column, ScreenText.L("Open the book when JalleDex starts"), () => _settings.OpenJalleDexBookOnStart,
            value => _settings.OpenJalleDexBookOnStart = value,
            ScreenText.L("Opens the JalleDex book as the window first shows."));
        _musicRow = Add(column, ScreenText.L("Music when JalleDex opens"), () => _settings.OpeningMusic,
            value => { _settings.OpeningMusic = value; if (!value) _music.Stop(); },
            ScreenText.L("Plays the opening music once as the window first shows."));
        _shogunsRow = Add(column, ScreenText.F($"{ShogunsBladeName} on the shelf"), () => _settings.ShogunsBladeEnabled,
            value => _settings.ShogunsBladeEnabled = value,
            ScreenText.L("Keeps the second book, for CK3's Japan, beside the JalleDex."));
        Add(column, ScreenText.L("Battle settings over two pages"), () => _settings.SplitBattleSettingsOverTwoPages,
            value => _settings.SplitBattleSettingsOverTwoPages = value,
            ScreenText.L("Lays BATTLE SETTINGS over both leaves of the open book."));
        if (_shogunsBook) AddRebuild(column);
        Section(column, ScreenText.L("LOGS"), 22);
        AddGatherLogs(column);
        AddResets(column);
        page.Controls.Add(column);
        return page;
    }

    private Label? _whereCk3, _whereBannerlord;

    /// <summary>Where each game was found, or that it was not.</summary>
    private void RefreshWhere()
    {
        foreach (var (line, game, name) in new[] { (_whereCk3, InstalledGame.Ck3, "Crusader Kings III"), (_whereBannerlord, InstalledGame.Bannerlord, "Bannerlord") })
        {
            if (line is null || line.IsDisposed) continue;
            var found = _preview ? null : _host.Located(game);
            Say(line, found is null ? ScreenText.F($"{name}: not found yet.") : ScreenText.F($"{name}: {found.Root}"), found is null ? Faded : Ink);
        }
    }

    /// <summary>ABOUT: the version, and the credits painted on the facing leaf.</summary>
    private Panel BuildAbout()
    {
        var page = Page();
        var column = Column();
        Section(column, ScreenText.L("ABOUT"), 22);
        column.Controls.Add(Body(VersionLine()));
        column.Controls.Add(Body(ScreenText.L("JalleDex fights your Crusader Kings III battles in Mount & Blade II: Bannerlord and writes what happened back into your game."), Faded));
        var links = new BookFlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = PanelFace, Margin = new Padding(0, (int)Px(12), 0, 0),
        };
        foreach (var (picture, name) in new[] { (_discordMark, "Discord"), (_patreonMark, "Patreon") })
            if (picture is not null) links.Controls.Add(new PictureLink(picture, name) { Size = new Size((int)Px(36), (int)Px(36)), Margin = new Padding(0, 0, (int)Px(10), 0) });
        column.Controls.Add(links);
        page.Controls.Add(column);
        return page;
    }

    /// <summary>The ABOUT tab's facing leaf: the maker's mark and the credits, fitted to the leaf. False on any other leaf.</summary>
    private bool PaintAboutLeaf(Graphics g, int tab)
    {
        if (_prologue || tab != AboutTab) return false;
        var room = ClearMiddle();
        if (_logo is not null)
        {
            float side = Math.Min(room.Width, room.Height) * 0.3f;
            g.DrawImage(_logo, new RectangleF(room.Left + ((room.Width - side) / 2), room.Top, side, side));
            room = RectangleF.FromLTRB(room.Left, room.Top + side + (12 * BookUnit), room.Right, room.Bottom);
        }
        using var muted = new SolidBrush(BookTheme.Muted);
        PaintCredits(g, room, muted);
        return true;
    }
}
