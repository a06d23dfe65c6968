/*
 * Part of the main window that paints the credits page, turns a host snapshot into the status
 * lines and button states on each refresh, shows the log, builds the culture pack flavour setup
 * section and releases the window's resources. Refresh has two paths. In preview it shows fixed
 * text and never reads the host. When live it takes one snapshot and then sets the buttons through
 * a run of checks, where a later check replaces the text and enabled state set by an earlier one,
 * so the order of those checks is their priority. PaintCredits measures every row at natural size,
 * lets AboutCredits.Fit choose a type scale and spacing share for the room, and then draws with
 * them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

/// <summary>The host's window: the book open on the desk, its pages showing
///     the games' status, their setup and the log.</summary>
internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// Builds the rows as text, size, style, brush and pixel spacing before and after: the heading,
    /// then a name row and a "For" row for each credit, then a closing line. It sums their natural
    /// heights and draws each row centred in the room, with a short rule under the heading.
    /// </summary>
    private void PaintCredits(System.Drawing.Graphics g, System.Drawing.RectangleF room, System.Drawing.Brush muted)
    {
        using var heading = new SolidBrush(Gold);
        using var work = new SolidBrush(Ink);
        var rows = new List<(string Text, float Size, FontStyle Style, Brush Ink, int Before, int After)> { ("CREDITS", 13f, FontStyle.Bold, heading, 0, 0) };
        foreach (var credit in JalleDex.Core.AboutCredits.All)
        {
            // True only for the first credit, because at that point the list holds just the
            // heading.
            var first = rows.Count == 1;
            // The first credit gets wider spacing, Px(12) before and Px(24) after, than later ones
            // at Px(6) and Px(16). The spacing sits on the name row and the "For" row has none.
            rows.Add((credit.Name, 12, FontStyle.Regular, work, (int)Px(first ? 12 : 6), (int)Px(first ? 24 : 16)));
            rows.Add((credit.For, 11, FontStyle.Regular, muted, 0, 0));
        }
        rows.Add(("Inspired by the original Crusader Blade and by quill512’s Early Troops and High Middle Ages.", 11, FontStyle.Regular, muted, (int)Px(10), (int)Px(26)));
        using var centred = new StringFormat { Alignment = StringAlignment.Center };
        // Measure at the room's actual width, not an assumed one: a row
        // wider than the room is wrapped in more lines than an unwrapping
        // measure counts, and what it then draws overlaps its neighbour.
        var width = (int)room.Width;
        // One TitleDraw holds the graphics, width and format, and both local helpers pass it by
        // reference to the measuring and font methods.
        var title = new TitleDraw { g = g, width = width, centred = centred };
        float Measured(string text, System.Drawing.Font font) => MeasureTitleLine(text, font, ref title);
        System.Drawing.Font Font((string, float, FontStyle, Brush, int, int) row, double type) => TitleLineFont(row, type, ref title);
        int natural = 0;
        foreach (var row in rows)
        {
            // Type scale 1 gives the natural size, and the font is disposed at the end of each
            // pass.
            using var measured = Font(row, 1);
            // Each row is rounded up to whole pixels, as the drawing loop also does, so the
            // natural total given to Fit matches what is later advanced.
            natural += (int)Math.Ceiling(Measured(row.Text, measured));
        }
        // Fit gets the room height, the natural text height and the summed before and after
        // spacing, and returns the type scale and spacing share used below.
        var fit = JalleDex.Core.AboutCredits.Fit((int)room.Height, natural, rows.Sum(row => row.Before), rows.Sum(row => row.After));
        // The clip is narrowed to the room so rows that still overflow are cut off, and it is
        // restored afterwards so later painting is not clipped.
        var s = g.Save();
        g.IntersectClip(room);
        var y = room.Top;
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            using var painted = Font(row, fit.Type);
            // The gap before each row comes from its own before and after values scaled by the
            // fitted share, so it shrinks or grows with the room.
            y += JalleDex.Core.BookSpacing.Between(row.Before, row.After, fit.Share);
            // Re-measured at the fitted font, since the scaled type can wrap differently from the
            // natural measure.
            var height = (float)Math.Ceiling(Measured(row.Text, painted));
            g.DrawString(row.Text, painted, row.Ink, new RectangleF(room.Left, y, room.Width, height), centred);
            y += height;
            if (index == 0)
                using (var rule = new Pen(Color.FromArgb(190, 168, 128), Math.Max(1, Px(1))))
                {
                    // Half of 20% of the width on each side, so the rule spans the middle 40% of
                    // the room.
                    var half = room.Width * 0.2f;
                    // The rule sits 3 scaled pixels below the heading, inside the next row's gap,
                    // because y is not advanced for it.
                    var line = y + Px(3);
                    g.DrawLine(rule, room.Left + room.Width / 2 - half, line, room.Left + room.Width / 2 + half, line);
                }
        }
        g.Restore(s);
    }

    /// <summary>The Crusader Kings III builds the host names, or none if its layouts cannot be read.</summary>
    private static IReadOnlyList<string>? Ck3Builds()
    {
        try
        {
            // ToList runs the query inside the try, so a layout file error raised while
            // enumerating is caught here as well. Layouts marked Dropped are left out.
            return Ck3Layout.Supported.Where(layout => !layout.Dropped).Select(layout => layout.Version).ToList();
        }
        catch (Ck3LayoutFileException)
        {
            // Null, not an empty list, so callers can tell unreadable layouts from no builds.
            return null;
        }
    }

    /// <summary>The version this program was built as, told as far as the publishing said:
    ///     for a published beta the tag, with the revision it stands for after it.</summary>
    private static string VersionLine()
    {
        var assembly = typeof(MainWindow).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The build value comes from the metadata attribute keyed "JalleDexBuild". Either value
        // may be null, and both go to HostVersion.Describe as they are.
        var build = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(metadata => metadata.Key == "JalleDexBuild")?.Value;
        return HostVersion.Describe(informational, build);
    }

    /// <summary>
    /// Does nothing unless the refresh is live and the window is visible.
    /// </summary>
    private void Refresh(bool live)
    {
        if (!live || !Visible) return;
        // When ResolveWindowLanguage reports true, stopping and then starting the resettle timer
        // restarts its countdown, so repeated changes push the resettle back.
        if (!_preview && ResolveWindowLanguage())
        {
            _resettle.Stop();
            _resettle.Start();
        }

        // Preview shows fixed pictures and text and gives every section refresh false for a
        // running Bannerlord. It returns before any host state is read.
        if (_preview)
        {
            RefreshKingsPrologueDemo();
            Show(_moduleVersionLine, false);
            Show(_gameVersionLine, false);
            Show(_culturePacksLine, false);
            // No games running, no recording — just the pictures.
            _ck3Line.Text = ScreenText.L("Crusader Kings III — not running");
            _bannerlordLine.Text = ScreenText.L("Bannerlord — not running");
            _readerLine.Text = ScreenText.L("Open both games to begin your chronicle.");
            _battleLine.Visible = false;
            _heartbeatLine.Text = ScreenText.L("JalleDex · UI preview");
            _watchButton.Text = ScreenText.L("Start watching");
            _realmBannerLine.Text = ScreenText.L("Realm banners — ready to generate from your game installation.");
            // The kings prologue demo replaces the banner line with the demo pack's own status.
            if (_kingsPrologueDemo)
                _realmBannerLine.Text = _previewKingsSetupBannersReady
                    ? ScreenText.L("Realm banners — demo pack ready.")
                    : _previewKingsSetupBannerStatus ?? ScreenText.L("Realm banners — generate a demo pack in the setup prologue.");
            ShowLog(ScreenText.L("Your battles will be recorded here.\r\n\r\nEach encounter becomes a chapter in your campaign."));
            RefreshShogunsBlade(false);
            RefreshKingsPrologue(false);
            RefreshRoyalWeapons(false);
            RefreshLateCultures(false);
            RefreshCultureFlavour(false);
            RefreshRbmCulturePacks(false);
            RefreshEditor(false);
            return;
        }

        // One snapshot feeds every status line, so all of them describe the same moment.
        var status = _host.Snapshot();
        RefreshBattleCapacity();
        Say(_moduleVersionLine, _host.ModuleVersionWarning() ?? string.Empty, Bad);
        Say(_gameVersionLine, _host.GameVersionWarning() ?? string.Empty, Bad);
        _ck3Line.Text = status.Ck3;
        _ck3Line.ForeColor = status.Ck3Running ? Good : Bad;
        _bannerlordLine.Text = status.Bannerlord;
        _bannerlordLine.ForeColor = status.BannerlordRunning ? Good : Bad;
        _readerLine.Text = status.Reader;
        // Three states: ready is Good, still reading is Waiting, anything else is Faded.
        _readerLine.ForeColor = status.Ready ? Good : status.Reading ? Waiting : Faded;
        // The scan bar shows only while the snapshot has a scan fraction, and it is hidden only if
        // it is currently shown.
        if (status.ScanFraction is { } scan)
        {
            _scanBar.Visible = true;
            _scanBar.Set(scan);
        }
        else if (_scanBar.Visible)
            _scanBar.Visible = false;
        _battleLine.Text = status.Battle;
        _battleLine.Visible = status.Battle.Length > 0;
        _heartbeatLine.Text = Pulse(status) + "  " + status.Heartbeat;
        _watchButton.Text = _host.Watching ? ScreenText.L("Stop watching") : ScreenText.L("Start watching");
        _holdBannerlord.Text = _host.BannerlordHoldWanted ? ScreenText.L("Un-freeze Bannerlord") : ScreenText.L("Freeze Bannerlord");
        // The start buttons get their base state first. RefreshStart re-enables them on every
        // refresh, so each blocking check below must come after it.
        RefreshStart(_startCk3, InstalledGame.CrusaderKings3, status.Ck3Running, "Crusader Kings III");
        RefreshStart(_startBannerlord, InstalledGame.Bannerlord, status.BannerlordRunning, "Bannerlord");
        // An empty list clears the culture packs warning. Otherwise it names every pack still to
        // prepare.
        var criminals = _host.CulturePacksToPrepareNow();
        var names = string.Join(", ", criminals.Select(CulturePackName));
        Say(_culturePacksLine, criminals.Count == 0
            ? string.Empty
            : ScreenText.F($"Culture packs — out of date or not prepared: {names}. Prepare them in JalleDex's Prologue (OPTIONS, Open setup prologue) before your next fight."), Bad);
        _realmBannerLine.Text = _host.RealmBannerStatus;
        _realmBannerLine.ForeColor = _host.GeneratingRealmBanners ? Waiting : _host.RealmBannersReady ? Good : Bad;
        if (_host.GeneratingRealmBanners)
        {
            _bannerBar.Visible = true;
            _bannerBar.Set(_host.RealmBannerProgress);
        }
        else if (_bannerBar.Visible)
            _bannerBar.Visible = false;
        // Only the first matching reason sets the generate button: generating, then Bannerlord
        // starting, a battle running, Bannerlord open, and the two builds.
        if (_host.GeneratingRealmBanners)
        {
            _generateRealmBanners.Text = ScreenText.L("Generating realm banners…");
            _generateRealmBanners.Enabled = false;
            // While Bannerlord runs its start button keeps the "Show" text from RefreshStart. It
            // is blocked only when the game is not yet running.
            if (!status.BannerlordRunning)
            {
                _startBannerlord.Text = ScreenText.L("Waiting for realm banners…");
                _startBannerlord.Enabled = false;
            }
        }
        else if (_host.Starting(InstalledGame.Bannerlord))
        {
            _generateRealmBanners.Text = ScreenText.L("Waiting for Bannerlord to start…");
            _generateRealmBanners.Enabled = false;
        }
        else if (_host.BattleOperationActive)
        {
            _generateRealmBanners.Text = ScreenText.L("Finish the current battle to refresh banners");
            _generateRealmBanners.Enabled = false;
        }
        else if (status.BannerlordRunning)
        {
            _generateRealmBanners.Text = ScreenText.L("Close Bannerlord to refresh banners");
            _generateRealmBanners.Enabled = false;
        }
        else if (_host.BuildingShogunsBlade)
        {
            _generateRealmBanners.Text = ScreenText.F($"Waiting for {ShogunsBladeName} to be built…");
            _generateRealmBanners.Enabled = false;
        }
        else if (_host.BuildingShogunateEdition)
        {
            _generateRealmBanners.Text = ScreenText.F($"Waiting for {SengokuPacksName} to be built…");
            _generateRealmBanners.Enabled = false;
        }
        else
        {
            _generateRealmBanners.Text = ScreenText.L("Generate / refresh realm banners");
            _generateRealmBanners.Enabled = true;
        }
        // These checks stand apart, not in the chain above, so when several hold, the last true
        // one gives the start button's text, e.g. shaders over a build.
        if (_host.BuildingShogunsBlade && !status.BannerlordRunning)
        {
            _startBannerlord.Text = ScreenText.F($"Waiting for {ShogunsBladeName}…");
            _startBannerlord.Enabled = false;
        }
        if (_host.BuildingShogunateEdition && !status.BannerlordRunning)
        {
            _startBannerlord.Text = ScreenText.F($"Waiting for {SengokuPacksName}…");
            _startBannerlord.Enabled = false;
        }
        if (_host.PreparingShaders && !status.BannerlordRunning)
        {
            _startBannerlord.Text = ScreenText.L("Waiting for the shaders…");
            _startBannerlord.Enabled = false;
        }

        // Each section refreshes with whether Bannerlord runs. The blocking checks after them set
        // the final text for both buttons within this method.
        RefreshShogunsBlade(status.BannerlordRunning);
        RefreshKingsPrologue(status.BannerlordRunning);
        RefreshRoyalWeapons(status.BannerlordRunning);
        RefreshLateCultures(status.BannerlordRunning);
        RefreshCultureFlavour(status.BannerlordRunning);
        RefreshRbmCulturePacks(status.BannerlordRunning);
        RefreshEditor(status.BannerlordRunning);
        if (_host.BuildingRoyalWeapons && !status.BannerlordRunning)
        {
            _startBannerlord.Text = ScreenText.L("Waiting for royal weapons…");
            _startBannerlord.Enabled = false;
            _generateRealmBanners.Text = ScreenText.L("Waiting for royal weapons…");
            _generateRealmBanners.Enabled = false;
        }
        if (_host.PreparingCulturePacks && !status.BannerlordRunning)
        {
            // One text goes to both buttons: removing packs comes before flavour, and flavour
            // comes before late packs.
            _startBannerlord.Text = _generateRealmBanners.Text = _host.RemovingCulturePacks ? ScreenText.L("Removing culture packs...") : _host.BuildingCultureFlavour ? ScreenText.L("Preparing Culture Pack Flavour…") : ScreenText.L("Waiting for late culture packs…");
            _startBannerlord.Enabled = _generateRealmBanners.Enabled = false;
        }
        if (_host.PreparingRbmCulturePacks && !status.BannerlordRunning)
        {
            _startBannerlord.Text = ScreenText.L("Waiting for RBM culture packs…");
            _startBannerlord.Enabled = false;
            _generateRealmBanners.Text = ScreenText.L("Waiting for RBM culture packs…");
            _generateRealmBanners.Enabled = false;
        }
        if (_host.PreparingVlandianLances && !status.BannerlordRunning)
        {
            _startBannerlord.Text = ScreenText.L("Waiting for tournament lances…");
            _startBannerlord.Enabled = false;
            _generateRealmBanners.Text = ScreenText.L("Waiting for tournament lances…");
            _generateRealmBanners.Enabled = false;
        }
        // Tab-specific content refreshes only while its tab is shown.
        if (OnTab("BATTLE SETTINGS")) RefreshPlayerDamage(status.BannerlordRunning);
        if (OnTab("OPTIONS"))
        {
            RefreshWhere();
            RefreshGameLanguages();
        }
        if (OnTab("BATTLES")) RefreshChronicle();
        if (OnTab("LOG"))
            ShowLog(string.Join(Environment.NewLine, HostLog.Shown(400)));
    }

    /// <summary>Show the log's text scrolled to its end, rewriting the box
    ///     only when the text has changed.</summary>
    private void ShowLog(string text)
    {
        // An unchanged text leaves the box alone, so its scroll position is not reset on every
        // refresh.
        if (_log.Text == text) return;
        _log.Text = text;
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    /// <summary>
    /// While the game is starting the button is disabled and says so. Otherwise it is enabled and
    /// offers "Show" for a running game or "Start" for one that is not.
    /// </summary>
    private void RefreshStart(ActionButton button, InstalledGame game, bool running, string name)
    {
        if (_host.Starting(game))
        {
            button.Text = ScreenText.F($"Starting {name}...");
            button.Enabled = false;
        }
        else
        {
            button.Enabled = true;
            button.Text = running ? ScreenText.F($"Show {name}") : ScreenText.F($"Start {name}");
        }
    }

    /// <summary>A heart that beats while anything is happening, still when nothing is.</summary>
    private string Pulse(TrayHost.HostStatus status)
    {
        // When idle it returns two spaces, keeping the heartbeat text the same width, and leaves
        // _beat as it is so the heart resumes where it stopped.
        if (!status.Reading && status.ScanFraction is null) return "  ";
        // Cycles through 0 to 3, so after 3 it wraps to 0 and shows the full dot again.
        _beat = (_beat + 1) % 4;
        return _beat switch { 0 => "● ", 1 => "◕ ", 2 => "◑ ", _ => "◔ " };
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // _content is null until the panel has been built, and resizes can arrive before that.
        if (_content is not null) LayoutPanel();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The filter is removed first, since Application would otherwise keep routing messages
            // to a disposed window.
            Application.RemoveMessageFilter(this);
            _resettle?.Dispose();
            _refresh?.Dispose();
            _motionTimer.Dispose();
            _departingArt?.Dispose();
            _arrivingArt?.Dispose();
            _departingPage?.Dispose();
            _arrivingPage?.Dispose();
            _cover?.Dispose();
            _openingLeft?.Dispose();
            _openingRight?.Dispose();
            _openingBookmarks?.Dispose();
            _centreFoldSurface?.Dispose();
            _centreFoldPainting?.Dispose();
            _centreFoldHint.Dispose();
            _joustAiTrainingHint.Dispose();
            _bookSurface?.Dispose();
            _deskSurface?.Dispose();
            _bindingArt?.Dispose();
            _shogunsBinding?.Dispose();
            _shogunateCover?.Dispose();
            _shogunsIllustration?.Dispose();
            _kingsShelfCover?.Dispose();
            _shogunsShelfCover?.Dispose();
            _shogunsSeal?.Dispose();
            _bindingShadow?.Dispose();
            _kingsBoards?.Dispose();
            _shogunsBoards?.Dispose();
            // Every cached shadow sheet is disposed along with the other images.
            foreach (var sheet in _shadowSheets.Values) sheet.Dispose();
            _chosenSnip?.Dispose();
            ForgetChronicleBanners();
            ForgetThumbnails();
            _gpu?.Dispose();
            // The pending GPU task is not waited on. Its result is disposed when the task ends, on
            // the default scheduler.
            _gpuAhead?.ContinueWith(made => made.Result?.Dispose(), TaskScheduler.Default);
            _coverLettering.Dispose();
            _shogunsLettering.Dispose();
            _art?.Dispose();
            _logo?.Dispose();
            _discordMark?.Dispose();
            _patreonMark?.Dispose();
            _music.Dispose();
            ForgetPages();
        }

        // The base form is disposed last, after the window's own resources.
        base.Dispose(disposing);
    }

    private void AddCultureFlavour(Control column)
    {
        // Views whose Build control has been disposed are dropped first, so a rebuilt section does
        // not leave stale entries behind.
        _cultureFlavourViews.RemoveAll(view => view.Build.IsDisposed);
        Section(column, ScreenText.L("CULTURE PACK FLAVOUR"), 22f);
        column.Controls.Add(Body(ScreenText.L("Adds kits from these mods beside the ones troops wear, war elephants for every army that has them, and Burning Empires' battlefields, arenas and castles beside Bannerlord's. Prepare with Bannerlord closed."), Faded));
        var downloads = new List<ActionButton>();
        // One download button per mod that has a flavour pack. Each lambda captures its own mod,
        // since a foreach variable is fresh on every pass.
        foreach (var mod in JalleDexSetup.Mods.Where(mod => mod.FlavourPack is not null))
        {
            var button = KingsSetupAction(ScreenText.F($"Install {mod.Name} from the download…"), (_, _) => ChooseCultureFlavourDownloads(mod.Name));
            downloads.Add(button);
            AddKingsSetupMod(column, mod, 2, false, button);
        }
        // Keyed by folder ignoring case. Add throws if two add-on folders differ only in case.
        var missing = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        var first = true;
        foreach (var folder in BannerlordModuleFolder.CultureFlavourAddOns)
        {
            var line = Body(BannerlordModuleFolder.DisplayName(folder), Faded);
            // Only the first folder line gets the larger top margin, which sets the list apart
            // from the mod rows above it.
            if (first) line.Margin = new Padding(0, (int)Px(10), 0, (int)Px(2));
            first = false;
            missing.Add(folder, line);
            column.Controls.Add(line);
        }
        var result = Body(string.Empty, Faded);
        column.Controls.Add(result);
        // The progress bar starts hidden.
        var bar = new PulseBar(_scale, _wrap) { Visible = false };
        column.Controls.Add(bar);
        // Both prepare buttons do nothing in preview. False asks for the normal build and true,
        // below, for the full one.
        var prepare = KingsSetupAction(ScreenText.L("Prepare Culture Pack Flavour"), (_, _) => { if (!_preview) _host.BuildCultureFlavourFromWindow(false); });
        prepare.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
        column.Controls.Add(prepare);
        var full = KingsSetupAction(ScreenText.L("Prepare full Culture Pack Flavour"), (_, _) => { if (!_preview) _host.BuildCultureFlavourFromWindow(true); });
        full.Margin = new Padding(0, (int)Px(2), 0, (int)Px(4));
        column.Controls.Add(full);
        // The recorded view keeps the missing-folder labels, result line, bar and buttons so later
        // refreshes can update them.
        _cultureFlavourViews.Add(new(missing, result, bar, downloads, prepare, full));
    }

    private void ChooseCultureFlavourDownloads(string name)
    {
        // Does nothing in preview or while culture flavour is already building.
        if (_preview || _host.BuildingCultureFlavour) return;
        using var picker = new OpenFileDialog
        {
            Title = ScreenText.F($"Choose the {name} files you downloaded from Nexus Mods"),
            Filter = "Downloaded archives (*.zip;*.rar;*.7z)|*.zip;*.rar;*.7z",
            CheckFileExists = true,
            Multiselect = true,
            RestoreDirectory = true
        };
        // Only a confirmed choice installs, and every selected archive path is passed on together.
        if (picker.ShowDialog(this) == DialogResult.OK)
            _host.InstallCultureFlavourSourcesFromWindow(picker.FileNames);
    }
}
